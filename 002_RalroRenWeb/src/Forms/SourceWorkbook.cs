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
        if (rows.Count == 0 || rows[0].Length == 0) throw Failure("Brakuje wiersza nazw kolumn w pierwszym arkuszu.");
        // Headers are normalized before the duplicate check, so names differing only by diacritics
        // or formatting collide.
        string[] names = rows[0].Select((name, index) => SourceCsvTable.Header(name, index, Failure)).ToArray();
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw Failure("Nagłówek zawiera powtarzające się nazwy po usunięciu polskich znaków i formatowania.");
        // Cells are indexed by header width, so each data row must hold at least as many cells as
        // the header. The 255-character limit is the native TTable field size.
        for (int r = 1; r < rows.Count; r++) for (int c = 0; c < names.Length; c++)
            if (rows[r][c].Length > 255) throw Failure($"Wiersz {r + 1}, kolumna {c + 1}: przekroczono 255 znaków pola natywnego TTable.");
        return new(names, rows.Skip(1).ToList(), "", null, true, null, null);
    }

    internal static string Csv(byte[] bytes, CancellationToken ct = default) {
        var text = new StringBuilder();
        // Every cell, including the last, is followed by ';'. Rows end in CRLF, so a row of a,b
        // becomes "a;b;\r\n".
        foreach (string[] row in Read(bytes, ct)) {
            ct.ThrowIfCancellationRequested();
            foreach (string cell in row) text.Append(cell).Append(';');
            text.Append("\r\n");
            // The size is checked after each row is appended, so the text may exceed the limit by
            // one row before failing.
            if (text.Length > 500000) throw Failure("Wynik CSV przekracza limit 500 000 znaków.");
        }
        return text.ToString();
    }

    private static ApiException Failure(string message)
        => new(422, "source_workbook", message, null);
}

/// <summary>The predeclared `TWorkbookDataSet` result of `TXLSFile.GetExcelData`.</summary>
internal sealed class SourceWorkbookDataSet(PascalTableObject table) : IPascalHostObject {
    internal const string TypeName = "TWorkbookDataSet", FieldTypeName = "TWorkbookField";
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
    /// <summary>
    /// Fields returns the data set itself so that Fields[i] is handled by GetIndex.
    /// </summary>
    public object GetMember(string name) => name.ToLowerInvariant() switch {
        "fieldcount" => table.Columns.Count,
        "fields" => this,
        _ => throw Unsupported(),
    };
    public object GetIndex(IReadOnlyList<object> indexes) {
        // A missing, extra or non-integer index becomes -1 and is rejected like an out-of-range
        // one.
        int index = indexes.Count == 1 ? PascalDatabaseHost.Integer(indexes[0], -1) : -1;
        return index >= 0 && index < table.Columns.Count ? new Field(table, index) : throw Unsupported();
    }
    public object InvokeMember(string name, IReadOnlyList<object> args) {
        // Free with no arguments is the only callable member, and it is forwarded to the
        // underlying table.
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
    private static PascalRuntimeException Unsupported()
        => PascalDatabaseHost.Failure("Skoroszyt udostępnia odczyt istniejących pól oraz zwolnienie zestawu danych.");
}
