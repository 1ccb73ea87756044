/*
 * Reads an uploaded Excel workbook into its sheet names and the text rows of one chosen sheet.
 * Every failure except cancellation becomes a 422 ApiException with the code "import_workbook" and
 * a Polish message.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using ExcelDataReader;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using HtmlSanitizer = Ganss.Xss.HtmlSanitizer;

namespace RalroRen.Web.Forms;

public sealed record ImportWorkbook(IReadOnlyList<string> Sheets, int Sheet, IReadOnlyList<IReadOnlyList<string>> Rows);

public static class ListImportWorkbook
{
    /// <summary>
    /// This is 2,097,152 bytes, and empty input is rejected as well.
    /// </summary>
    public const int MaximumBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Reads an XLS, XLSX or XLSB workbook: the names of its sheets and every row of the chosen
    /// sheet (0-based) as text, with empty cells as "". At most 10,000 rows of 256 cells are read.
    /// </summary>
    public static ImportWorkbook Read(byte[] content, int sheet, CancellationToken ct)
    {
        if (content.Length is 0 or > MaximumBytes) throw Failure("Wybierz plik Excel XLS lub XLSX, maksymalnie 2 MB.");
        // ExcelDataReader needs the code-page encodings to read older XLS files.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var sheets = new List<string>();
        var rows = new List<IReadOnlyList<string>>();
        try
        {
            using var reader = ExcelReaderFactory.CreateReader(new MemoryStream(content, false));
            do
            {
                // Every sheet is visited so all names are collected. Because a name is added only
                // after its rows, sheets.Count equals the current sheet's index.
                if (sheets.Count == sheet)
                    while (reader.Read())
                    {
                        ct.ThrowIfCancellationRequested();
                        // The check runs before the row is added, so the 10,001st row fails.
                        if (rows.Count >= 10_000 || reader.FieldCount > 256)
                            throw Failure("Arkusz przekracza 10 000 wierszy lub 256 kolumn.");
                        // Values are formatted with the invariant culture, and a midnight date
                        // becomes "yyyy-MM-dd".
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(index => reader.GetValue(index) switch
                        {
                            null => "",
                            DateTime date => date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
                                System.Globalization.CultureInfo.InvariantCulture),
                            var value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
                        }).ToArray());
                    }
                sheets.Add(reader.Name ?? "");
            } while (reader.NextResult());
        }
        catch (Exception error) when (error is not ApiException and not OperationCanceledException)
        {
            throw Failure("Nie można odczytać pliku Excel.");
        }
        // An out-of-range index is detected only after the whole pass, when no rows have been
        // collected.
        if (sheet < 0 || sheet >= sheets.Count) throw Failure("Wybierz istniejący arkusz pliku.");
        return new ImportWorkbook(sheets, sheet, rows);
    }

    private static ApiException Failure(string message) => new(422, "import_workbook", message);
}
