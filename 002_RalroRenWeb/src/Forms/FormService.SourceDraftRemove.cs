using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public async Task RemoveSourceDraftChildAsync(
        string module,
        string key,
        string parentId,
        SourceDraftRemoveRequest request,
        CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, parentId);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, lease.SourceContinuationCancellation, _database.SourceContinuationCancellation);
        ct = lifetime.Token;
        ReceiveRelatedValues(lease, request.ParentValues);
        var draft = SourceDraft(lease);
        var source = SourceDraftDefinition(lease, draft, request.SourceIdentity, "delete");
        var table = draft.Table(source);
        using var sourceTrace = XmlDiagnosticContext.Bind(source.Source, module, null, null, source.Caption, table.ChildTable);
        // Only negative ids are accepted, since removal works on logical draft rows; zero or a
        // positive id is a 400.
        if (request.RowId >= 0)
            throw new ApiException(400, "source_draft_row_invalid", "Podaj logiczny numer pozycji szkicu.");
        RequireDraftRow(table, request.RowId, request.Version);
        var parent = FormSessions.Clone(lease.Context, cancellation: default);
        // The private rows are materialized in a transaction that is always rolled back: the row
        // is deleted there and the draft is captured back without it, so only the session changes.
        var remaining = await _database.RollbackInvoiceDraftAsync(_configuration, async (connection, transaction, info, token) =>
        {
            await RequireDraftSourceAsync(lease, draft, source, parent, connection, transaction, info, license, token);
            var ids = await MaterializeFormDraftAsync(draft, connection, transaction, info, license, token);
            var native = RowId(SourceDraftNativeId(draft, table, request.RowId, ids));
            await RequireSourceDraftRowAsync(source, native, parent, draft, connection, transaction, info, token);
            await using (var delete = DatabaseSession.Command(connection, transaction,
                "DELETE FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table.ChildTable) + " WHERE id=@id"))
            {
                Database.Providers.BusinessDb.AddWithValue(delete.Parameters, "@id", native);
                await delete.ExecuteNonQueryAsync(token);
            }
            var captured = await CaptureFormDraftAsync(draft, connection, transaction, info, token, ids);
            // Exactly the removed row must be gone; any other difference is a concurrent change.
            if (captured.RowCount != draft.RowCount - 1)
                throw SourceFormDraft.Failure("Zestaw pozycji szkicu zmienił się podczas usuwania.");
            return captured;
        }, ct);
        remaining.Bind(parent);
        // The parent context is replaced only after the removal transaction returned without
        // throwing.
        lease.Commit(parent);
    }
}
