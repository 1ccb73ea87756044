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
    /// 2 MiB, that is 2,097,152 bytes.
    /// </summary>
    public const int MaximumBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Import problems surface as status 422 with the import_workbook code.
    /// </summary>
    private static ApiException Failure(string message) => new(422, "import_workbook", message);
}
