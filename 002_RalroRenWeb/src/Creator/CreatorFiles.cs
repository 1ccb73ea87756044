/*
 * Parses an uploaded spreadsheet, either an .xlsx package or a UTF-8 CSV, into a CreatorWorkbook
 * whose sheets hold cells in sparse row-to-column dictionaries. Read checks size and extension,
 * then hands off to Xlsx or Csv. Xlsx loads each XML part through Xml, and every part draws on one
 * shared decompressed-byte budget. It resolves shared strings, booleans and date-styled serial
 * numbers into text values. Csv walks the text character by character and passes each completed
 * field to Finish. Every rejection is an ApiException with status 422 built by Invalid.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;

namespace RalroRen.Web.Creator;

public static class CreatorFiles
{
    /// <summary>
    /// All rejections go through this factory, so callers always see status 422 with the code
    /// "creator_file"; Read relies on this exception type passing through its catch unchanged.
    /// </summary>
    private static ApiException Invalid(string message) => new(422, "creator_file", message, null);

    // This parser intentionally does not use OpenXML or a full-workbook Interop API, and it never invokes Excel.
    // Every XML part is given prohibited DTDs, no external resolver, and a decompression limit.
    public static CreatorWorkbook Read(byte[] bytes, string filename, CreatorLimits limits, char separator = ';')
    {
        // An empty array is rejected along with anything above FileBytes, before any parsing
        // starts.
        if (bytes.Length == 0 || bytes.Length > limits.FileBytes) throw Invalid("Plik jest pusty lub przekracza limit rozmiaru.");
        // The extension match ignores case, so "DATA.CSV" also goes to Csv; the separator argument
        // matters only on this path.
        if (Path.GetExtension(filename).Equals(".csv", StringComparison.OrdinalIgnoreCase)) return Csv(bytes, limits, separator);
        if (!Path.GetExtension(filename).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw Invalid("Wybierz plik .xlsx lub .csv (UTF-8).");
        try
        {
            return Xlsx(bytes, limits);
        }
        catch (ApiException) { throw; }
        catch (Exception e) when (e is InvalidDataException or XmlException or FormatException or OverflowException or ArgumentException)
        {
            throw Invalid("Niepoprawny skoroszyt XLSX. Zapisz go ponownie jako .xlsx i sprawdź zakres danych.");
        }
    }

    private static bool IsDateFormat(int id, string code)
    {
        // Built-in date styles and custom formats containing both year and day tokens are treated as dates.
        if (id is >= 14 and <= 22 or >= 45 and <= 47) return true;
        // Only the presence of both letters is tested, case-insensitively, so "DD/MM/YY" counts as
        // a date and "d-mmm" does not.
        bool year = code.Contains('y', StringComparison.OrdinalIgnoreCase), day = code.Contains('d', StringComparison.OrdinalIgnoreCase);
        return year && day;
    }

    /// <summary>
    /// Counts the bytes actually decompressed against the shared remaining budget instead of
    /// trusting the sizes declared in the zip. The budget is passed by ref, so all parts of one
    /// workbook draw on a single limit.
    /// </summary>
    private static XDocument Xml(ZipArchiveEntry entry, CreatorLimits limits, ref long remaining)
    {
        using Stream stream = entry.Open();
        using MemoryStream cumulative = new();
        byte[] buffer = new byte[64 * 1024];
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            remaining -= read;
            if (remaining < 0) throw Invalid("Przekroczony rzeczywisty rozmiar rozpakowanych danych XLSX.");
            cumulative.Write(buffer, 0, read);
        }
        // Rewinds the buffered part so the XmlReader starts parsing from its first byte.
        cumulative.Position = 0;
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = limits.ExpandedBytes
        };
        using XmlReader reader = XmlReader.Create(cumulative, settings);
        return XDocument.Load(reader);
    }

    private static CreatorWorkbook Xlsx(byte[] bytes, CreatorLimits limits)
    {
        using MemoryStream memory = new(bytes);
        using ZipArchive archive = new(memory, ZipArchiveMode.Read);
        // The declared uncompressed lengths are summed as a cheap early check; the real total is
        // enforced later, byte by byte, in Xml.
        if (archive.Entries.Count > 2048 || archive.Entries.Sum(e => e.Length) > limits.ExpandedBytes)
            throw Invalid("Przekroczony limit rozpakowanego skoroszytu.");
        Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.Ordinal);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Names with "..", a backslash or a leading slash reject the whole file, and so does a
            // duplicate name (TryAdd fails). Because the comparer is ordinal, names that differ
            // only in case are kept as separate entries.
            if (entry.FullName.Contains("..") || entry.FullName.Contains('\\') || entry.FullName.StartsWith('/') || !entries.TryAdd(entry.FullName, entry))
                throw Invalid("Nieprawidłowe ścieżki wewnątrz XLSX.");
        }
        long remaining = limits.ExpandedBytes;

        // The local function captures remaining, so every part it loads lowers the same budget; a
        // missing part is reported as a 422.
        XDocument Part(string name)
        {
            if (!entries.TryGetValue(name, out var part)) throw Invalid("Brakuje wymaganej części XLSX.");
            return Xml(part, limits, ref remaining);
        }

        List<string> notes = new();
        // Macro and external-link parts are never loaded; their presence only adds a note.
        if (entries.Keys.Any(n => n.Contains("externalLinks/") || n.EndsWith("vbaProject.bin")))
            notes.Add("Odwołania zewnętrzne i makra są ignorowane.");
        XDocument workbook = Part("xl/workbook.xml");
        bool date1904 = workbook.Descendants().Any(n => n.Name.LocalName == "workbookPr" && (string?)n.Attribute("date1904") is "1" or "true");
        // External relationships are dropped, so a sheet that points outside the package fails the
        // lookup at 118.
        Dictionary<string, string> targets = Part("xl/_rels/workbook.xml.rels").Root!.Elements()
            .Where(n => (string?)n.Attribute("TargetMode") != "External")
            .ToDictionary(n => (string?)n.Attribute("Id")!, n => (string?)n.Attribute("Target")!);
        // Each shared item joins all of its t descendants, which merges rich-text runs; the array
        // position is the index that t="s" cells refer to.
        string[] shared = entries.TryGetValue("xl/sharedStrings.xml", out var sharedEntry)
            ? Xml(sharedEntry, limits, ref remaining).Root!.Elements()
                .Select(n => string.Concat(n.Descendants().Where(t => t.Name.LocalName == "t").Select(t => t.Value))).ToArray()
            : Array.Empty<string>();
        if (shared.Any(s => s.Length > limits.CellCharacters)) throw Invalid("Przekroczona długość komórki.");

        HashSet<int> dateStyles = new();
        if (entries.TryGetValue("xl/styles.xml", out var stylesEntry))
        {
            XDocument styles = Xml(stylesEntry, limits, ref remaining);
            Dictionary<int, string> formats = styles.Descendants().Where(n => n.Name.LocalName == "numFmt")
                .ToDictionary(n => int.Parse((string?)n.Attribute("numFmtId")!), n => (string?)n.Attribute("formatCode") ?? "");
            // A cell's s attribute indexes cellXfs by position. If the third xf uses numFmtId 14,
            // style 2 becomes a date style.
            int index = 0;
            foreach (XElement xf in styles.Descendants().FirstOrDefault(n => n.Name.LocalName == "cellXfs")?.Elements() ?? Array.Empty<XElement>())
            {
                // A missing or unparsable numFmtId counts as 0, which IsDateFormat does not treat
                // as a date.
                int id = int.TryParse((string?)xf.Attribute("numFmtId"), out int parsed) ? parsed : 0;
                if (IsDateFormat(id, formats.GetValueOrDefault(id, ""))) dateStyles.Add(index);
                index++;
            }
        }

        List<CreatorSheet> sheets = new();
        int cells = 0;
        foreach (XElement sheet in workbook.Descendants().Where(n => n.Name.LocalName == "sheet"))
        {
            // The check runs before the sheet is added, so the 33rd sheet element fails.
            if (sheets.Count >= 32) throw Invalid("Skoroszyt ma zbyt wiele arkuszy (maksymalnie 32).");
            string? relation = sheet.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
            if (relation is null || !targets.TryGetValue(relation, out string? target)) throw Invalid("Arkusz nie ma lokalnej zawartości.");
            // Targets with a leading slash are package-absolute; the rest are relative to xl/, so
            // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
            XDocument document = Part(target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target);
            Dictionary<int, Dictionary<int, CreatorCell>> grid = new();
            // Both start at 1, so a sheet without cells still reports a 1x1 extent.
            int lastRow = 1, lastColumn = 1;
            foreach (XElement cell in document.Descendants().Where(n => n.Name.LocalName == "c"))
            {
                (int row, int column) = Address((string?)cell.Attribute("r") ?? "");
                // Rows get 100 rows of slack beyond the limit. The cells counter is not reset per
                // sheet, so the Rows*Columns cap applies to the whole workbook.
                if (row > limits.Rows + 100 || column > limits.Columns || ++cells > limits.Rows * limits.Columns)
                    throw Invalid("Arkusz przekracza limit wierszy lub kolumn. Przygotuj mniejszy plik.");
                string? type = (string?)cell.Attribute("t");
                string? value = cell.Elements().FirstOrDefault(n => n.Name.LocalName == "v")?.Value;
                bool formula = cell.Elements().Any(n => n.Name.LocalName == "f");
                string? error = null;
                string kind = "text";
                // A formula that has a cached v keeps that value; without one, the cell carries an
                // error and a null value.
                if (formula && value is null) error = "Formuła nie ma zapisanego wyniku.";
                if (type == "inlineStr")
                {
                    value = string.Concat(cell.Descendants().Where(n => n.Name.LocalName == "t").Select(n => n.Value));
                }
                else if (type == "s" && value is not null)
                {
                    // A non-numeric index throws FormatException or OverflowException, which Read
                    // turns into a 422.
                    int sharedIndex = int.Parse(value);
                    if (sharedIndex < 0 || sharedIndex >= shared.Length) throw Invalid("Nieprawidłowy tekst współdzielony.");
                    value = shared[sharedIndex];
                }
                else if (type == "e") error = "Komórka zawiera błąd Excela.";
                else if (type == "b")
                {
                    kind = "boolean";
                    if (value is not null)
                    {
                        if (value is not ("0" or "1")) error = "Niepoprawna wartość logiczna XLSX.";
                        else value = value == "1" ? "true" : "false";
                    }
                }
                else if (type == "d") kind = value?.Contains('T') == true ? "datetime" : "date";
                else if ((type is null or "n") && value is not null)
                {
                    kind = "number";
                    // A missing s attribute means style 0, so the cell is a date only if the first
                    // cellXfs entry is date-styled.
                    if (dateStyles.Contains(int.TryParse((string?)cell.Attribute("s"), out int style) ? style : 0))
                    {
                        // Rejects negative, non-finite and over-large serials, plus serial 60 in
                        // the 1900 system, because that serial has no real calendar day there.
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial) || !double.IsFinite(serial)
                            || serial < 0 || serial > 2958465 || !date1904 && serial >= 60 && serial < 61)
                        {
                            error = "Niepoprawna data seryjna Excela.";
                        }
                        else
                        {
                            // In the 1900 system, serials of 61 and above are shifted back by one
                            // day to skip the nonexistent leap day, so serial 61 lands on the day
                            // after serial 59.
                            DateTime date = date1904
                                ? new DateTime(1904, 1, 1).AddDays(serial)
                                : new DateTime(1899, 12, 31).AddDays(serial >= 61 ? serial - 1 : serial);
                            // A fractional serial such as 10.5 leaves a time of 12:00:00, so the
                            // kind becomes datetime and the value gets the T-separated format.
                            kind = date.TimeOfDay == TimeSpan.Zero ? "date" : "datetime";
                            value = date.ToString(kind == "date" ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        }
                    }
                }
                // The length limit covers every source of value: inline text, shared strings, raw
                // numbers and converted dates.
                if (value?.Length > limits.CellCharacters) throw Invalid("Przekroczona długość komórki.");
                if (!grid.TryGetValue(row, out var values)) grid[row] = values = new Dictionary<int, CreatorCell>();
                // A second cell with the same address in one sheet rejects the file instead of
                // overwriting the first.
                if (!values.TryAdd(column, new CreatorCell(value, kind, error, formula))) throw Invalid("Powtórzony adres komórki.");
                lastRow = Math.Max(row, lastRow);
                lastColumn = Math.Max(column, lastColumn);
            }
            // Merge ranges are kept as raw reference strings without parsing them.
            string[] merges = document.Descendants().Where(n => n.Name.LocalName == "mergeCell")
                .Select(n => (string?)n.Attribute("ref") ?? "").ToArray();
            sheets.Add(new CreatorSheet((string?)sheet.Attribute("name") ?? "Arkusz", grid, merges, lastRow, lastColumn));
        }
        if (sheets.Count == 0) throw Invalid("Skoroszyt nie zawiera arkuszy.");
        return new CreatorWorkbook(sheets.ToArray(), notes.ToArray());
    }

    /// <summary>
    /// Only uppercase letters count toward the column. For "AB12": A gives 1, then B gives
    /// 1*26+2=28, and the row is 12. The checked arithmetic throws OverflowException on very long
    /// letter runs.
    /// </summary>
    public static (int Row, int Column) Address(string address)
    {
        int column = 0, index = 0;
        while (index < address.Length && address[index] is >= 'A' and <= 'Z') column = checked(column * 26 + address[index++] - 'A' + 1);
        // Lowercase or missing letters leave column at 0 and are rejected, as is a remainder that
        // does not parse to a row of at least 1.
        if (column == 0 || !int.TryParse(address[index..], out int row) || row < 1) throw Invalid("Nieprawidłowy adres komórki.");
        return (row, column);
    }

    private static CreatorWorkbook Csv(byte[] bytes, CreatorLimits limits, char separator)
    {
        if (separator is not (';' or ',' or '\t')) throw Invalid("Wybierz separator CSV: średnik, przecinek lub tabulator.");
        string text;
        // The throwing decoder rejects invalid UTF-8 instead of substituting characters; GetString
        // keeps a leading BOM, so it is trimmed explicitly.
        try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw Invalid("CSV musi mieć kodowanie UTF-8."); }
        Dictionary<int, Dictionary<int, CreatorCell>> cells = new();
        int row = 1, col = 1, lastCol = 1;
        // closedQuote marks a field whose closing quote has been read; after it only a separator
        // or a line break may follow, and anything else reaches the throw.
        bool quoted = false, closedQuote = false;
        StringBuilder field = new();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // A doubled quote inside a quoted field is one literal quote, so "a""b" yields
                // a"b.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') { quoted = false; closedQuote = true; }
                else field.Append(c);
            }
            else if (c == '"' && field.Length == 0 && !closedQuote) quoted = true;
            else if (c == separator) Finish(cells, limits, ref row, ref col, ref lastCol, field, ref closedQuote);
            else if (c is '\n' or '\r')
            {
                Finish(cells, limits, ref row, ref col, ref lastCol, field, ref closedQuote);
                // CRLF counts as a single break, while a lone CR or LF also ends a record. A blank
                // line still stores an empty cell in column 1.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row++; col = 1;
            }
            else if (!closedQuote && c != '"') field.Append(c);
            else throw Invalid("Niepoprawne cudzysłowy w CSV.");
            // The length check runs after every character, so an oversized field fails early
            // rather than at Finish.
            if (field.Length > limits.CellCharacters) throw Invalid("Przekroczona długość komórki CSV.");
        }
        if (quoted) throw Invalid("Niezamknięty cudzysłów CSV.");
        // Flushes a final record that has no trailing newline. After a newline the field is empty
        // and col is 1, so no extra row appears; a final "" still flushes through closedQuote.
        if (field.Length > 0 || col > 1 || closedQuote) Finish(cells, limits, ref row, ref col, ref lastCol, field, ref closedQuote);
        // lastRow is the highest row key, or 1 when no cells were stored.
        return new CreatorWorkbook(new[] { new CreatorSheet("CSV", cells, Array.Empty<string>(), Math.Max(cells.Keys.DefaultIfEmpty(1).Max(), 1), lastCol) }, new[] { "CSV: numery wierszy odnoszą się do rekordów; wartości nie są wykonywane jako formuły." });
    }

    private static void Finish(Dictionary<int, Dictionary<int, CreatorCell>> cells, CreatorLimits limits, ref int row, ref int col, ref int lastCol, StringBuilder field, ref bool closed)
    {
        // Rows may go one past the limit. Every field, including an empty one, is checked and
        // stored.
        if (row > limits.Rows + 1 || col > limits.Columns || field.Length > limits.CellCharacters) throw Invalid("Przekroczony limit CSV.");
        if (!cells.TryGetValue(row, out var values)) cells[row] = values = new Dictionary<int, CreatorCell>();
        values[col] = new CreatorCell(field.ToString(), "text", null, false);
        // col is incremented after Max reads it, so lastCol records the column just written.
        field.Clear(); lastCol = Math.Max(lastCol, col++); closed = false;
    }
}
