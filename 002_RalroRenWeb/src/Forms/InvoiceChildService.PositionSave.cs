using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
    /// <summary>
    /// Saves one invoice line. Without record plugins the line is worked out in a rolled-back
    /// transaction and lands in the draft rows; with plugins the transaction commits only when
    /// the invoice header was saved during the call. keepParentDraft refuses a header save, so the
    /// caller must confirm the document save in the form.
    /// </summary>
    internal async Task<InvoiceChildResult> SaveAsync(string module, string key, string parentId,
        InvoiceChildSaveRequest request, CancellationToken ct, bool keepParentDraft)
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license!);
        var scope = await ParentScope(module, key, parentId, ct);
        using var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        var state = State(request.ChildSessionId, request.SessionId, scope);
        RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license!);
        RequireMutationAllowed(lease.Context, state.SourceIdentity);
        RequireMutationAllowed(state.Context);
        // The line must still be the version the child window opened.
        if (request.Version != state.Version)
        {
            throw new ApiException(409, "invoice_draft_changed", "Pozycja zmieniła się od otwarcia. Odśwież listę pozycji.");
        }
        var snapshot = drafts.Snapshot(request.SessionId, scope);
        var parent = Parent(lease, request.ParentValues);
        var context = FormSessions.Clone(state.Context);
        SourceDynamicControls.Receive(context, request.DynamicValues,
            context.HostValues.GetValueOrDefault("field:$form:Enabled") != "false");
        context.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        parent.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        Apply(state.Plan.Form, context, request.Values);
        var questionRequest = SaveEventRequest(state, snapshot, request);
        var confirmation = _saveQuestions.Take(questionRequest, lease);
        var effects = confirmation?.HttpEffects ?? new SourceHttpEffects();
        var save = new PositionSave
        {
            owner = this, database = database, catalog = forms, settings = configuration,
            layouts = licenses, programs = programs, sourceForms = sourceForms, pascal = pascal,
            module = module, key = key, parentId = parentId, scope = scope, lease = lease,
            state = state, parent = parent, context = context, license = license!,
            snapshot = snapshot, request = request, confirmation = confirmation, effects = effects,
            keepParentDraft = keepParentDraft,
            plugins = sourceForms?.PrepareRecordPlugins(state.Plan.Form, license, effects) ?? [],
            // A line added by hand to a saved document (a correction) starts unlinked.
            correctionAddition = state.RowId == 0 && snapshot.ExistingDocument,
            fixedRate = InvoiceDocumentPolicy.FixedLineRate(parent.Values.GetValueOrDefault("id_dl"))
        };
        Dictionary<string, string?> values;
        try
        {
            values = save.plugins.Count == 0
                ? await database.RollbackInvoiceDraftAsync(configuration, save.SaveAsync, ct)
                : await database.MutateAsync(configuration, (c, tx, info, token) => save.SaveAsync(c, tx!, info, token),
                    true, ct, IsolationLevel.ReadCommitted, () => save.committed is not null);
        }
        catch (NativeFormConfirmation question)
        {
            // A raised question leaves the line and the draft unchanged; the client answers and
            // sends the same save again.
            return new InvoiceChildResult(false, state.RowId, state.Version, Values(state.Context), Values(lease.Context),
                [], [])
            {
                ConfirmationRequested = _saveQuestions.Issue(questionRequest, lease, question.Question, confirmation,
                    httpEffects: effects)
            };
        }
        context.Host = null;
        parent.Host = null;
        if (save.committed is { } committed)
        {
            lock (_gate) _children.Remove(request.ChildSessionId);
            return committed with { ParentSaved = sourceForms!.CommitInvoiceParentFromChild(lease, parent, save.parentSaved!) };
        }
        // The line goes into the draft rows under its logical id; the written row id lived only
        // in the rolled-back transaction.
        var row = drafts.Put(request.SessionId, scope,
            values.ToDictionary(pair => pair.Key, pair => pair.Value ?? "", StringComparer.OrdinalIgnoreCase),
            save.runs, state.RowId, state.RowId == 0 ? null : state.Version);
        lock (_gate) _children.Remove(request.ChildSessionId);
        lease.Commit(parent);
        return new InvoiceChildResult(true, row.Id, row.Version, Values(context), Values(parent), save.runs,
            context.Messages.ToArray())
        {
            HostEffects = FormHostEffects.Project(context, true),
            ScriptButtons = state.Plan.Buttons(context)
        };
    }

    /// <summary>The state of one line save, handed to its transaction.</summary>
    private sealed partial class PositionSave
    {
        internal InvoiceChildService owner = null!;
        internal DatabaseSession database = null!;
        internal FormCatalog catalog = null!;
        internal IConfiguration settings = null!;
        internal LicenseService? layouts;
        internal ProgramSelection? programs;
        internal FormService? sourceForms;
        internal PascalRuntime pascal = null!;
        internal string module = "", key = "", parentId = "";
        internal FormSessionScope scope = null!;
        internal FormSessions.Lease lease = null!;
        internal ChildState state = null!;
        internal PascalExecutionContext parent = null!, context = null!;
        internal LicenseStatus license = null!;
        internal InvoiceDraftSnapshot snapshot = null!;
        internal InvoiceChildSaveRequest request = null!;
        internal NativeConfirmationSessions.Reply? confirmation;
        internal SourceHttpEffects effects = null!;
        internal IReadOnlyList<SourceRecordPlugin> plugins = [];
        internal bool correctionAddition, keepParentDraft;
        internal InvoiceDocumentPolicy.LineRatePolicy? fixedRate;
        internal readonly List<HookRun> runs = [];
        // Set when a plugin (or the existing-document path) saved the invoice header; committed
        // then carries the saved line and header.
        internal FormService.AfterAddParentSave? parentSaved;
        internal InvoiceChildResult? committed;

        /// <summary>
        /// Saves the invoice header from inside the line save (the plugin's ParentSave): the line
        /// as written under its temporary id replaces its logical row in the header's lines.
        /// </summary>
        private async ValueTask<string> SaveParentFromPluginAsync(DbConnection connection, DbTransaction transaction,
            ConnectionInfo info, long temporaryId, long logicalId, IReadOnlyDictionary<long, long> actualRowIds,
            CancellationToken token)
        {
            if (parentSaved is not null) return parentSaved.RecordId;
            if (keepParentDraft)
            {
                throw new ApiException(422, "assistant_position_parent_save",
                    "Ta pozycja wymaga zatwierdzenia zapisu dokumentu w formularzu.") { IsUserNotice = true };
            }
            if (sourceForms is null)
            {
                throw new ApiException(422, "form_open_host", "Brak wspólnego serwisu zapisu formularzy.");
            }
            InvoiceChildService.RequireCompletedSourceOperation(context, parent);
            var values = await ReadMaterializedAsync(connection, transaction, info, temporaryId, token)
                ?? throw new ApiException(409, "invoice_rows_changed", "Nie zapisano pozycji dokumentu.");
            var line = new InvoiceDraftRow(logicalId, "", values, [])
            {
                Changed = true,
                StoredVersion = snapshot.Rows.SingleOrDefault(row => row.Id == logicalId)?.StoredVersion
            };
            var lines = snapshot with { Rows = snapshot.Rows.Where(row => row.Id != logicalId).Append(line).ToArray() };
            parentSaved = await sourceForms.SaveInvoiceParentFromChildAsync(lease, parent, connection, transaction, info,
                license, token, confirmation!, context, new FormService.MaterializedInvoiceSave(lines, actualRowIds));
            // Once the header exists the line points at the saved document, not the draft relation.
            context.DraftRelationId = null;
            context.Values["id_dokumentu"] = parentSaved.RecordId;
            runs.AddRange(parentSaved.Saved.Runs);
            return parentSaved.RecordId;
        }
    }
}
