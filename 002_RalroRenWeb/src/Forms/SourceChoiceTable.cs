/*
 * Turns a Pascal TStringList of semicolon-separated rows into the JSON contract used by the
 * ShowConfirm modal, and reads that JSON back. Capture splits each line into cells and takes the
 * column widths and colours from the '#' suffixes of the first row's cells. It parses each row's
 * first cell as that row's action value. It also enforces limits on row count, total characters,
 * columns per row and serialized size, throwing a 422 ApiException when one is exceeded. Restore
 * deserializes the same JSON, and Allows checks a submitted choice against the fixed actions or
 * the stored row values.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Limit danych przekazywanych przez klienta do ShowConfirm.</summary>
public sealed record SourceChoiceTable(
    IReadOnlyList<SourceChoiceColumn> Columns,
    IReadOnlyList<SourceChoiceRow> Rows)
{
    /// <summary>Działania surowego ShowConfirm dostępne po pierwszej kolumnie.</summary>
    internal static readonly int[] Actions = [0, -1, -2, -3];

    /// <summary>
    /// Omitted from the JSON while false, and Capture never sets it. When true, Allows accepts only
    /// -3 and -2 from the fixed actions, in addition to the row values.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RecordsOnly { get; init; }

    /// <summary>Zapisany wybór może używać tylko działania i wiersza z kontraktu.</summary>
    internal bool Allows(int value) =>
        (RecordsOnly ? value is -3 or -2 : Actions.Contains(value))
        || Rows.Any(row => row.Value == value);

    /// <summary>Zamienia tabelę Pascala na kontrakt modalu bez pośrednich parsów w formularzu.</summary>
    internal static string Capture(object value)
    {
        if (value is not PascalStringList table)
            throw Failure("ShowConfirm wymaga TStringList z rekordami do wyboru.");
        // Count is read as a member and converted, so a non-numeric value throws from Convert
        // rather than producing an ApiException.
        var rows = Convert.ToInt32(table.GetMember("Count"), CultureInfo.InvariantCulture);
        // The row limit is checked before any line is read.
        if (rows > 500) throw Failure("ShowConfirm obsługuje do 500 propozycji. Zawęź warunek wyszukiwania.");
        var columns = new List<SourceChoiceColumn>();
        var result = new List<SourceChoiceRow>();
        var characters = 0;
        for (var rowIndex = 0; rowIndex < rows; rowIndex++)
        {
            var line = (string)table.GetIndex([rowIndex]);
            // The running total covers all lines read so far, so the limit can stop the loop
            // partway through the rows.
            characters += line.Length;
            if (characters > 120_000) throw Failure("Dane ShowConfirm przekraczają limit rozmiaru.");
            var cells = line.Split(';').ToList();
            // A trailing separator leaves an empty last cell, which is dropped: "5;Name;" gives
            // ["5", "Name"]. A line that is just "" keeps its single empty cell.
            if (cells.Count > 1 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
            if (cells.Count > 32) throw Failure("ShowConfirm obsługuje do 32 kolumn.");
            var values = new List<string>();
            foreach (var cell in cells)
            {
                // Splits into at most three parts (value, width, colour), so any further '#' stays
                // inside the colour part: "Name#150#clRed" gives value "Name" and width 150.
                var parts = cell.Split('#', 3);
                values.Add(parts[0]);
                // Only the first row defines columns, and later rows may hold more or fewer cells
                // than the columns list.
                if (rowIndex == 0)
                {
                    // A parsed suffix is clamped to 0..10000, an unparsable suffix gives 100, and
                    // no suffix gives 0 for the first column and 200 for the others. For example,
                    // "Id;Name;X#abc;Y#-5" gives widths 0, 200, 100 and 0.
                    var width = parts.Length > 1
                        ? int.TryParse(parts[1], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var parsedWidth)
                            ? Math.Clamp(parsedWidth, 0, 10_000)
                            : 100
                        : columns.Count == 0 ? 0 : 200;
                    string foreground = null;
                    // A colour that StrToColor rejects is swallowed, and the column keeps a null
                    // foreground.
                    if (parts.Length == 3 && parts[2].Length > 0)
                    {
                        try
                        {
                            foreground = PascalNativeColors.ToCss(PascalNativeColors.StrToColor(parts[2]));
                        }
                        catch (PascalRuntimeException)
                        {
                        }
                    }
                    // The flag is true only for a first column whose width came out as 0.
                    columns.Add(new SourceChoiceColumn(
                        width,
                        columns.Count == 0 && width == 0,
                        foreground));
                }
            }
            // A first cell that is not an integer maps the row to action -2; "abc;..." becomes -2.
            var action = int.TryParse(
                values[0],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsedAction)
                ? parsedAction
                : -2;
            result.Add(new SourceChoiceRow(action, values));
        }
        // Serialized size is limited separately from the character count, because JSON escaping
        // and structure add length.
        var data = System.Text.Json.JsonSerializer.Serialize(new SourceChoiceTable(columns, result));
        if (data.Length > 128_000) throw Failure("Dane ShowConfirm przekraczają limit rozmiaru.");
        return data;
    }

    internal static SourceChoiceTable Restore(string data) =>
        System.Text.Json.JsonSerializer.Deserialize<SourceChoiceTable>(data);

    /// <summary>
    /// Status 422 with code source_choice_unsupported is shared by every limit failure in Capture.
    /// </summary>
    private static ApiException Failure(string text) => new(
        422, "source_choice_unsupported", text);
}
