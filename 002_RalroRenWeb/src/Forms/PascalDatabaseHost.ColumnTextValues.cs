/*
 * Streams the first column of a cursor as text, decoding binary cells through the table.column
 * encoding named by the first two arguments and advancing the cursor after each yield.
 */
using AngleSharp;
using AngleSharp.Dom;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost
{
    private IEnumerable<string> ColumnTextValues(PascalTableObject rows, IReadOnlyList<object?> args)
    {
        while (!rows.End)
        {
            var bytes = rows.BinaryCell(0);
            yield return bytes is not null
                ? SqlTextValue.Value(bytes, Text(args[0]) + "." + Text(args[1]), "database_text_encoding")
                : rows.Cell(0);
            rows.InvokeMember("Next", Array.Empty<object?>());
        }
    }
}
