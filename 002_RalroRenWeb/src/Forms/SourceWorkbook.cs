/*
 * Reads the first worksheet of an XLSX workbook from raw bytes into rectangular text rows, and
 * returns them either as a Pascal table or as semicolon-separated CSV. Read follows the workbook's
 * first sheet entry through its relationship to the sheet part, resolves shared and inline
 * strings, and pads the gaps left by skipped rows and cells. Every failure becomes an HTTP 422
 * ApiException. SourceWorkbookDataSet exposes such a table to Pascal scripts read-only: a field
 * count, indexed fields read through AsString, and Free.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>XLSX reader that turns the first sheet into a table or CSV text.</summary>
internal static partial class SourceWorkbook {
    internal static PascalTableObject Table(byte[] bytes, CancellationToken ct = default) {
        var rows = Read(bytes, ct);
        // The first row supplies the column names, so a sheet with no rows, or with an empty first
        // row, is refused.
        if (rows.Count == 0 || rows[0].Length == 0) throw Failure("Brakuje wiersza nazw kolumn w pierwszym arkuszu.");
        // The distinct check that follows catches names that only collide after Header normalizes
        // them, ignoring case.
        string[] names = rows[0].Select((name, index) => SourceCsvTable.Header(name, index, Failure)).ToArray();
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw Failure("Nagłówek zawiera powtarzające się nazwy po usunięciu polskich znaków i formatowania.");
        // Every data row has names.Length cells, because Read pads each row to the widest row.
        for (int r = 1; r < rows.Count; r++) for (int c = 0; c < names.Length; c++)
            if (rows[r][c].Length > 255) throw Failure($"Wiersz {r + 1}, kolumna {c + 1}: przekroczono 255 znaków pola natywnego TTable.");
        return new(names, rows.Skip(1).ToList(), "", null, true, null, null);
    }

    internal static string Csv(byte[] bytes, CancellationToken ct = default) {
        var text = new StringBuilder();
        foreach (string[] row in Read(bytes, ct)) {
            ct.ThrowIfCancellationRequested();
            // Every cell, including the last, is followed by ';', and each row ends with CRLF.
            // Cells are not quoted or escaped.
            foreach (string cell in row) text.Append(cell).Append(';');
            text.Append("\r\n");
            // The limit is checked after each row is appended, so the row that crosses 500000
            // characters raises the failure.
            if (text.Length > 500000) throw Failure("Wynik CSV przekracza limit 500 000 znaków.");
        }
        return text.ToString();
    }

    private const long MaximumPartCharacters = 50_000_000;
    private const int MaximumRows = 100_000, MaximumColumns = 1_000;
    private static readonly System.Xml.Linq.XNamespace Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly System.Xml.Linq.XNamespace Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly System.Xml.Linq.XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// The first sheet's cells as text rows, each as wide as the widest row; gaps left by empty
    /// cells are empty texts. Shared, inline and formula strings are read as text, numbers and
    /// booleans as they are stored.
    /// </summary>
    private static List<string[]> Read(byte[] bytes, CancellationToken ct) {
        // Compares the first four bytes with the ZIP local file header signature, so non-ZIP input
        // fails before the archive is opened.
        if (bytes.Length < 4 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x04034B50)
            throw Failure("Plik nie jest skoroszytem XLSX.");
        try {
            using var zip = new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read);
            var workbook = Part(zip, "xl/workbook.xml") ?? throw Failure("Skoroszyt nie zawiera arkuszy.");
            var first = workbook.Descendants(Sheet + "sheet").FirstOrDefault() ?? throw Failure("Skoroszyt nie zawiera arkuszy.");
            var relation = (string?)first.Attribute(Relationships + "id");
            // If the relationship part or the matching entry is missing, the path
            // worksheets/sheet1.xml is assumed.
            var target = Part(zip, "xl/_rels/workbook.xml.rels")?.Descendants(PackageRelationships + "Relationship")
                .FirstOrDefault(item => (string?)item.Attribute("Id") == relation)?.Attribute("Target")?.Value ?? "worksheets/sheet1.xml";
            // Relative targets resolve under xl/, while absolute ones become package paths without
            // the leading '/'.
            var path = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            var sheet = Part(zip, path) ?? throw Failure("Nie znaleziono pierwszego arkusza skoroszytu.");
            // Each shared string joins all of its t elements, so rich-text runs become one text.
            var shared = Part(zip, "xl/sharedStrings.xml")?.Root?.Elements(Sheet + "si")
                .Select(item => string.Concat(item.Descendants(Sheet + "t").Select(text => text.Value))).ToArray() ?? [];
            var rows = new List<string[]>();
            foreach (var row in sheet.Descendants(Sheet + "row")) {
                ct.ThrowIfCancellationRequested();
                // Row numbers are one-based, and a row without one goes next. For example, r="5"
                // after two rows gives index 4 and adds two empty rows. An index below rows.Count
                // means a row is repeated or out of order.
                var index = int.TryParse((string?)row.Attribute("r"), out var number) ? number - 1 : rows.Count;
                if (index < rows.Count || index >= MaximumRows) throw Failure("Arkusz przekracza limit 100 000 wierszy lub ma nieprawidłową kolejność wierszy.");
                while (rows.Count < index) rows.Add([]);
                var cells = new List<string>();
                foreach (var cell in row.Elements(Sheet + "c")) {
                    // A missing or letterless cell reference appends the cell. "C3" after one cell
                    // gives column 2 and pads one empty cell.
                    var column = Column((string?)cell.Attribute("r")) ?? cells.Count;
                    if (column < cells.Count || column >= MaximumColumns) throw Failure("Arkusz przekracza limit 1000 kolumn lub ma nieprawidłową kolejność komórek.");
                    while (cells.Count < column) cells.Add("");
                    var value = (string?)cell.Element(Sheet + "v") ?? "";
                    // Shared-string cells must index an existing string, and inline strings join
                    // their t texts. Every other type keeps its raw v text, or an empty text when
                    // there is none.
                    cells.Add((string?)cell.Attribute("t") switch {
                        "s" => int.TryParse(value, out var item) && item >= 0 && item < shared.Length ? shared[item] : throw Failure("Komórka wskazuje nieistniejący tekst skoroszytu."),
                        "inlineStr" => string.Concat(cell.Descendants(Sheet + "t").Select(text => text.Value)),
                        _ => value,
                    });
                }
                rows.Add(cells.ToArray());
            }
            // Blank rows inserted above are padded to full width like every other row.
            var width = rows.Count == 0 ? 0 : rows.Max(row => row.Length);
            return rows.Select(row => row.Length == width ? row : [.. row, .. Enumerable.Repeat("", width - row.Length)]).ToList();
        }
        catch (Exception error) when (error is InvalidDataException or System.Xml.XmlException) {
            throw Failure("Skoroszyt XLSX jest uszkodzony.");
        }
    }

    private static System.Xml.Linq.XDocument? Part(ZipArchive zip, string path) {
        var entry = zip.GetEntry(path);
        if (entry is null) return null;
        // The check uses the entry's uncompressed length before parsing. A missing part returns
        // null, and each caller then picks a default or a failure.
        if (entry.Length > MaximumPartCharacters) throw Failure("Arkusz skoroszytu przekracza limit rozmiaru.");
        using var stream = entry.Open();
        return System.Xml.Linq.XDocument.Load(stream);
    }

    /// <summary>The zero-based column of a cell reference: "A1" is 0, "AB7" is 27.</summary>
    private static int? Column(string? reference) {
        if (reference is null) return null;
        var column = 0;
        // Letters read as base 26: "AB" gives 1*26+2=28, which is returned as 27. Digits are
        // ignored, and a reference without leading letters gives null.
        foreach (var character in reference.TakeWhile(char.IsAsciiLetter))
            column = column * 26 + char.ToUpperInvariant(character) - 'A' + 1;
        return column == 0 ? null : column - 1;
    }

    private static ApiException Failure(string message)
        => new(422, "source_workbook", message, null);
}

/// <summary>The predeclared `TWorkbookDataSet` result of `TXLSFile.GetExcelData`.</summary>
internal sealed class SourceWorkbookDataSet(PascalTableObject table) : IPascalHostObject {
    internal const string TypeName = "TWorkbookDataSet", FieldTypeName = "TWorkbookField";
    /// <summary>
    /// Fields is typed as the dataset itself, and its index type is the field type, so Fields[i]
    /// resolves through GetIndex.
    /// </summary>
    internal static PascalHostObjectSignature Signature { get; } = new(
        new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase) {
            ["FieldCount"] = new("integer", 0, 0, true, false, false),
            ["Fields"] = new(TypeName, 0, 0, true, false, false),
            ["Free"] = new("void", 0, 0, true, false, true),
        }, FieldTypeName, false);
    internal static PascalHostObjectSignature FieldSignature { get; } = new(
        new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase) {
            ["AsString"] = new("string", 0, 0, true, false, false),
        }, null, false);
    public string PascalType => TypeName;
    public object GetMember(string name) => name.ToLowerInvariant() switch {
        "fieldcount" => table.Columns.Count,
        "fields" => this,
        _ => throw Unsupported(),
    };
    public object GetIndex(IReadOnlyList<object> indexes) {
        // Exactly one index is accepted, and it must convert to a valid column number. Any other
        // input maps to -1 and fails.
        int index = indexes.Count == 1 ? PascalDatabaseHost.Integer(indexes[0], -1) : -1;
        return index >= 0 && index < table.Columns.Count ? new Field(table, index) : throw Unsupported();
    }
    public object InvokeMember(string name, IReadOnlyList<object> args) {
        // Only a parameterless Free is passed on to the underlying table.
        if (!name.Equals("Free", StringComparison.OrdinalIgnoreCase) || args.Count != 0) throw Unsupported();
        return table.InvokeMember(name, args);
    }
    public void SetMember(string name, object value) => throw Unsupported();
    public void SetIndex(IReadOnlyList<object> indexes, object value) => throw Unsupported();
    private sealed class Field(PascalTableObject table, int index) : IPascalHostObject {
        public string PascalType => FieldTypeName;
        public object GetMember(string name) => name.Equals("AsString", StringComparison.OrdinalIgnoreCase)
            ? table.Cell(index) : throw Unsupported();
        public void SetMember(string name, object value) => throw Unsupported();
        public object GetIndex(IReadOnlyList<object> indexes) => throw Unsupported();
        public void SetIndex(IReadOnlyList<object> indexes, object value) => throw Unsupported();
        public object InvokeMember(string name, IReadOnlyList<object> args) => throw Unsupported();
    }
    /// <summary>
    /// Every unsupported member or index shares this one Pascal runtime error.
    /// </summary>
    private static PascalRuntimeException Unsupported()
        => PascalDatabaseHost.Failure("Skoroszyt udostępnia odczyt istniejących pól oraz zwolnienie zestawu danych.");
}
