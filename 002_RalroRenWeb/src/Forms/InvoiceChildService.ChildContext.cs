/*
 * Opens the context for one invoice child row inside a running parent session, and builds the
 * keyed event request used to save that row. OpenChildContextAsync checks scope and the saved
 * parent, resolves an optional licensed layout, writes the draft snapshot to the database, reads
 * back the chosen row's values and opens the child plan over them. CurrentRow finds the draft row
 * a child state points at. SaveEventRequest turns state, snapshot and request into a fingerprinted
 * event name.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
    /// <summary>
    /// Returns the opened context and a stored print version, which stays null unless the row has a
    /// stored version and the parent layout offers a print action. With a null row the open uses
    /// relation id 0 and null values, giving a blank record.
    /// </summary>
    private async Task<(PascalExecutionContext Context, string? StoredPrintVersion)> OpenChildContextAsync(
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        CancellationToken token,
        string module,
        string key,
        string? parentId,
        FormSessionScope scope,
        FormSessions.Lease lease,
        FormLifecyclePlan plan,
        RalroRen.Web.Licensing.LicenseStatus? license,
        PascalExecutionContext parent,
        XmlForm childForm,
        InvoiceDraftSnapshot snapshot,
        InvoiceDraftRow? row,
        List<HookRun> runs,
        IReadOnlyList<SourceRecordPlugin> clearPlugins,
        long rowId)
    {
        // Both checks run before the snapshot is materialized, so nothing is written for a request
        // outside the form scope.
        await database.RequireFormScopeAsync(c, tx, info, module, key, parentId, scope, token);
        await RequireCurrentSavedParentAsync(c, tx, info, lease, token, true);

        LegacyFormLayout? childLayout = null;
        // Without licenses no licensed layout is resolved and the open receives none.
        if (licenses is not null)
        {
            var childLayoutService = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(forms), database, licenses);
            var parentLayout = plan.Layout;
            var parentLicense = license;
            var navigationPermissions = await database.GetNavigationPermissionContextAsync(c, tx, info, token,
                LegacyFormLayoutService.RequiredConditions(plan.Layout), plan.Form.Table, null);
            childLayout = childLayoutService.Resolve(parentLayout, parentLicense, navigationPermissions);
        }

        // The parent's host is attached with no parent of its own, while the child's host,
        // attached in the open callback below, receives this parent.
        AttachPositionHost(parent, c, tx, info, lease.Plan, token, license, null);
        // Materialization maps each draft row id to a database relation id, and rows deleted along
        // the way go to InvoiceSavedDeletion together with the parent context.
        var relationIds = await MaterializeSnapshotAsync(c, tx, info, childForm, snapshot,
            scope, token,
            deleted => InvoiceSavedDeletion.Run(forms, pascal, database, lease.Plan,
                parent, scope, c, tx, info, deleted, token), null);
        var relationId = row is null ? 0L : relationIds[row.Id];
        var values = row is null ? null : await ReadMaterializedAsync(c, tx, info, relationId, token);
        string? storedPrintVersion = null;
        if (row?.StoredVersion is not null && plan.Layout.Actions.Any(action =>
                SourceObjectCommands.Kind(action.Handler, action.Attributes) == "print"))
        {
            storedPrintVersion = await FormService.ReadStoredPrintVersionAsync(c, tx, info.Database, childForm.Table,
                relationId.ToString(CultureInfo.InvariantCulture), token);
        }

        // The clear callback exists only when there are plugins to run, so an empty list opens
        // without one.
        Func<PascalExecutionContext, Task>? clearRecord = clearPlugins.Count != 0
            ? cleared => FormService.RunRecordPluginsAsync(clearPlugins, cleared, runs, "fonClearRecord")
            : null;
        var context = await plan.OpenWithCancellationAsync(
            relationId.ToString(CultureInfo.InvariantCulture),
            values,
            runs, token, null, parent.LoginIdentity,
            native => { NormalizeNoSelections(childForm, native.Values);
                // An existing document gets no draft relation id, while a new document carries the
                // snapshot's relation id.
                var childContext = native;
                childContext.DraftRelationId = snapshot.ExistingDocument
                    ? null : snapshot.RelationId;
                return AttachPositionHost(native, c, tx, info, plan, token, license, parent);
            },
            licenses is null ? null : childLayout,
            false,
            clearRecord);

        // Set after the open so that the snapshot's relation id replaces whatever the loaded
        // values held under this key.
        context.Values["id_dokumentu"] = snapshot.RelationId.ToString(CultureInfo.InvariantCulture);
        // This applies only to a new row whose parent has id_dt "0" and id_dl "3". Any other
        // combination keeps the stawka_vat value the open produced.
        if (row is null && parent.Values.GetValueOrDefault("id_dt") == "0"
            && parent.Values.GetValueOrDefault("id_dl") == "3")
            context.Values["stawka_vat"] = "0";
        // Runs again because the values changed after the open callback had already normalized
        // them.
        NormalizeNoSelections(childForm, context.Values);
        // RecordId takes the caller's rowId, not the relation id passed to the open. For example,
        // the record may open at relation 57 but report record id 3.
        context.RecordId = rowId.ToString(CultureInfo.InvariantCulture);
        return (context, storedPrintVersion);
    }

    /// <summary>
    /// Returns null when no draft row matches, and SingleOrDefault throws if two rows share the id.
    /// </summary>
    private static InvoiceDraftRow? CurrentRow(InvoiceDraftSnapshot snapshot, ChildState state) =>
        snapshot.Rows.SingleOrDefault(row => row.Id == state.RowId);

    // The save event is keyed by a fingerprint of the row, the draft rows, the prepared
    // scripts and the parent values, so a changed draft never reuses an older session.
    private static FormEventRequest SaveEventRequest(
        ChildState state,
        InvoiceDraftSnapshot snapshot,
        InvoiceChildSaveRequest request)
    {
        // Sorting the keys case-insensitively makes equal content in a different dictionary order
        // hash to the same SHA-256 hex string.
        var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            state.RowId,
            state.Version,
            state.SourceIdentity,
            snapshot.RelationId,
            Rows = snapshot.Rows.Select(row => new { row.Id, row.Version }),
            RemovedRows = snapshot.RemovedRows.Select(row => new { row.Id, row.Version }),
            SourceHashes = state.Plan.Scripts
                .SelectMany(script => script.Script.SourceHashes)
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase),
            ParentValues = request.ParentValues
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
        })));
        // The event name is "$invoice-child-save/" plus the 64-character hex fingerprint. Besides
        // that name, only the session id, values, confirmation and input answers come from the
        // request.
        return new FormEventRequest(request.ChildSessionId, request.Values, null, null, null,
            "$invoice-child-save/" + fingerprint, null, null, null,
            request.ConfirmationToken, request.ConfirmationAnswer, null, null, null, null,
            false, null, null, null, request.InputAnswer, request.InputCancelled, 0)
        {
            DynamicValues = request.DynamicValues
        };
    }
}
