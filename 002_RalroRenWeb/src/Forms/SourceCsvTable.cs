using System.Globalization;
using System.Text;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// LoadTableFromCSV of the scripts: a ';' separated file whose first row names the columns, read
/// into the same table object as a workbook's first sheet.
/// </summary>
internal static class SourceCsvTable
{
    private const int MaximumRows = 100_000;

    internal static PascalTableObject Read(byte[] bytes, CancellationToken ct = default)
    {
        var rows = Rows(Text(bytes), ct);
        if (rows.Count == 0 || rows[0].Length == 0) throw Failure("Brakuje wiersza nazw kolumn w pliku CSV.");
        var names = rows[0].Select((name, index) => Header(name, index, Failure)).ToArray();
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw Failure("Nagłówek zawiera powtarzające się nazwy po usunięciu polskich znaków i formatowania.");
        // Short rows are padded and cells past the header dropped, so every row has the header's
        // width; 255 characters is the native TTable field size.
        var data = rows.Skip(1).Select((row, r) => names.Select((_, c) =>
        {
            var cell = c < row.Length ? row[c] : "";
            return cell.Length <= 255 ? cell
                : throw Failure($"Wiersz {r + 2}, kolumna {c + 1}: przekroczono 255 znaków pola natywnego TTable.");
        }).ToArray()).ToList();
        return new(names, data, "", null, true, null, null);
    }

    /// <summary>
    /// A column name without Polish letters, spaces or punctuation ("Cena brutto (zł)" becomes
    /// "Cena_brutto_zl"); an empty one is named after its position (Pole1, Pole2 ...).
    /// </summary>
    internal static string Header(string name, int index, Func<string, ApiException> failure)
    {
        var plain = name.Trim().Replace('ł', 'l').Replace('Ł', 'L').Normalize(NormalizationForm.FormD);
        var text = new StringBuilder();
        foreach (var character in plain)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            if (character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_') text.Append(character);
            else if (text.Length > 0 && text[^1] != '_') text.Append('_');
        }
        var result = text.ToString().Trim('_');
        if (result.Length == 0) result = "Pole" + (index + 1).ToString(CultureInfo.InvariantCulture);
        if (char.IsDigit(result[0])) result = "_" + result;
        return result.Length <= 64 ? result
            : throw failure($"Kolumna {index + 1}: nazwa jest dłuższa niż 64 znaki.");
    }

    /// <summary>
    /// UTF-8 with or without its mark; text that is no valid UTF-8 is read as Windows-1250.
    /// </summary>
    private static string Text(byte[] bytes)
    {
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1250).GetString(bytes);
        }
    }

    /// <summary>
    /// Cells are separated by ';' and rows by line breaks; a cell in double quotes may hold both,
    /// with "" standing for one quote. Blank lines are skipped.
    /// </summary>
    private static List<string[]> Rows(string text, CancellationToken ct)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false, started = false;
        void EndRow()
        {
            row.Add(cell.ToString()); cell.Clear();
            if (row.Count > 1 || row[0].Length > 0 || started) rows.Add(row.ToArray());
            row.Clear(); started = false;
            if (rows.Count > MaximumRows) throw Failure("Plik CSV przekracza limit 100 000 wierszy.");
            ct.ThrowIfCancellationRequested();
        }
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            if (quoted)
            {
                if (character != '"') cell.Append(character);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (character == '"' && cell.Length == 0) { quoted = true; started = true; }
            else if (character == ';') { row.Add(cell.ToString()); cell.Clear(); started = true; }
            else if (character is '\r' or '\n')
            {
                if (character == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRow();
            }
            else cell.Append(character);
        }
        if (quoted) throw Failure("Plik CSV zawiera niezamknięty cudzysłów.");
        if (cell.Length > 0 || row.Count > 0 || started) EndRow();
        return rows;
    }

    private static ApiException Failure(string message) => new(422, "source_csv", message, null);
}
