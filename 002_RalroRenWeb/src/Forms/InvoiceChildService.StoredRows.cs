using System.Data.Common;
using System.Globalization;
using MySqlConnector;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
    /// <summary>
    /// A stored column value as record text: null for SQL NULL, dates in invariant form (an invalid
    /// MySQL date keeps its zero fields), binary values as Base64, anything else invariant.
    /// </summary>
    internal static string? ReadStoredValue(object? value) => value switch
    {
        null or DBNull => null,
        MySqlDateTime d => d.IsValidDateTime ? d.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : $"{d.Year:D4}-{d.Month:D2}-{d.Day:D2} {d.Hour:D2}:{d.Minute:D2}:{d.Second:D2}",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        byte[] binary => Convert.ToBase64String(binary),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// True when the document's saved lines, read again under lock, are the given rows in the same
    /// order and with the same values.
    /// </summary>
    internal static async Task<bool> RowsHaveDigestsAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        string documentId, IReadOnlyList<Dictionary<string, string>> rows, CancellationToken ct) =>
        (await ReadSavedRowsAsync(c, tx, info, documentId, true, ct)).Select(InvoiceDraftRows.Digest)
            .SequenceEqual(rows.Select(InvoiceDraftRows.Digest));
}
