/*
 * Defines an async callback shape that reads a document's data within a supplied connection and
 * transaction.
 */
using System.Data.Common;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Returns a tuple pairing an unnamed string with a RowPreview.
    /// </summary>
    internal delegate Task<(string, RowPreview)> AssistantItemsReader(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        LicenseStatus license,
        long documentId,
        CancellationToken ct);
}
