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

// Another version's draft row removal, moved whole from FormService.SourceDraftRemove.cs: it exports
// the draft through a per-row state (SourceDraftState, SourceDraftPolicy, SourceFormDraft.Draft,
// ExportDatabaseAsync) that exists in none of the parts. This version's RemoveSourceDraftChildAsync
// stands in FormService.SourceDraftRemove.cs. It stays out of the build.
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
        var runs = new List<HookRun>();
        await _database.RollbackInvoiceDraftAsync(_configuration, async (connection, transaction, info, token) =>
        {
            await RequireDraftSourceAsync(lease, draft, source, parent, connection, transaction, info, license, token);
            // The version column is built here so the draft state can carry the client's version
            // for the row being removed.
            var versionColumn = new SourceColumn("versionAttr", "Version", "", "i8", true, true, false, false, false, [], [], "", "", "", false, false);
            object?[] drafts =
            [
                new SourceDraftState(draft.Draft(
                    table,
                    table.FromRowId(request.RowId),
                    null,
                    versionColumn,
                    request.Version,
                    draft.ParentPolicy == SourceDraftPolicy.DeclaredAuto ? SourceDraftPolicy.None : draft.ParentPolicy,
                    SourceDraftState(request.ChildSessionId, lease).Identity))
            ];
            var sourceResult = await _database.ExportDatabaseAsync(table.ChildTable ?? "", table.Where(parent), parent,
                new XmlDocument(source.Source.Document!), connection, transaction, info, _configuration, token, drafts);
            // Single throws unless exactly one run belongs to this source.
            runs.Add(sourceResult.Runs.Single(run => run.Module == source.SourceIdentity));
            return true;
        }, ct);
        // The parent context is replaced only after the removal transaction returned without
        // throwing.
        lease.Commit(parent);
    }
}
