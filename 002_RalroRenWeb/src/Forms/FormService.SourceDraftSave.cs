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
    internal async Task<InvoiceChildResult> SaveSourceDraftChildAsync(
        string module,
        string key,
        string parentId,
        InvoiceChildSaveRequest request,
        CancellationToken ct,
        bool keepParentDraft)
    {
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, parentId);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        // Linking both continuation tokens lets the lease or the service cancel this save while it
        // runs; every later await uses the linked token.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, lease.SourceContinuationCancellation, _database.SourceContinuationCancellation);
        ct = lifetime.Token;
        var draft = SourceDraft(lease);
        var state = SourceDraftState(request.ChildSessionId, lease);
        // RowId 0 marks an item not yet in the draft, so the definition is resolved for "add"; any
        // other id resolves it for "edit".
        var source = SourceDraftDefinition(lease, draft, state.Identity, state.RowId == 0 ? "add" : "edit");
        var table = draft.Table(source);
        using var sourceTrace = XmlDiagnosticContext.Bind(source.Source, module, null, null, source.Caption, table.ChildTable);
        // Checks the row against the version the client sent; the next check also requires the
        // open window's own version to match, so a stale child window gets 409 even if the row
        // exists.
        RequireDraftRow(table, state.RowId, request.Version);
        if (state.Version != request.Version)
            throw new ApiException(409, "source_draft_row_changed", "Wersja nie odpowiada otwartemu oknu pozycji.");
        // Hooks run on a copy, so a thrown failure or question leaves state.Context untouched.
        var child = FormSessions.Clone(state.Context, cancellation: ct);
        ValidateRequest(state.Plan.Form, request.Values);
        FormLifecyclePlan.NormalizeSourceInput(state.Plan.Form, request.Values);
        if (IsReadOnlyForm(child)) throw ReadOnlyFormFailure();
        // The relation field ties the item to its parent; a value other than the draft's relation
        // id is rejected, and leaving it out is allowed.
        if (request.Values.TryGetValue(table.RelationField, out var requestedRelation) && requestedRelation != RowId(draft.RelationId))
            throw new ApiException(422, "child_record_scope", "Nie można zmienić prywatnej relacji pozycji.");
        ValidateRequest(lease.Plan.Form, request.ParentValues);
        FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form, request.ParentValues);
        // The hash covers the child's stored values, globals and host values plus the parent
        // values sorted by ordinal key, so map order cannot change it. Because it is part of the
        // question key, a confirmation answer only matches a save started from the same inputs.
        var fingerprint = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            state.Context.Values,
            state.Context.Globals,
            state.Context.HostValues,
            ParentValues = request.ParentValues.OrderBy(pair => pair.Key, StringComparer.Ordinal)
        }))));
        // The key combines the child session and the fingerprint, so each child window and input
        // state gets its own confirmation slot.
        var questionRequest = new FormEventRequest(
            request.ChildSessionId, request.Values, null, null, null,
            $"$source-draft-save/{request.ChildSessionId}/{fingerprint}",
            ConfirmationToken: request.ConfirmationToken,
            ConfirmationAnswer: request.ConfirmationAnswer,
            InputAnswer: request.InputAnswer,
            InputCancelled: request.InputCancelled)
        { DynamicValues = request.DynamicValues };
        // Take returns null when no earlier question is being answered; otherwise the reply's HTTP
        // effects are carried into this run.
        var reply = _confirmations.Take(questionRequest, lease);
        var effects = reply?.HttpEffects ?? new SourceHttpEffects();
        ReceiveRelatedValues(lease, request.ParentValues);
        // The parent is also a copy; it replaces the lease context only through lease.Commit after
        // success.
        var parent = FormSessions.Clone(lease.Context, cancellation: ct);
        AfterAddParentSave? parentSave = null;
        try
        {
            var result = await _database.MutateAsync<(SaveTransactionResult Saved, SourceFormDraft? Draft, long RowId)>(
                _configuration,
                async (connection, transaction, info, token) =>
                {
                    // Button availability is only checked when a licence and _licenses are both present;
                    // without them the button is not resolved against the layout.
                    if (request.Button is { } sourceButton && license is not null && _licenses is not null)
                    {
                        var context = await _database.GetNavigationPermissionContextAsync(connection, transaction, info, token,
                            LegacyFormLayoutService.RequiredConditions(state.Plan.Layout), state.Plan.Form.Table);
                        var layout = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog), _database, _licenses)
                            .Resolve(state.Plan.Layout, license, context with { CurrentTable = state.Plan.Form.Table, FieldValues = child.Values });
                        SourceXmlButtons.RequireAvailable(sourceButton, request.ButtonItem, layout);
                    }
                    // The position and its logical parent are saved in this transaction by the
                    // related-parent save, which also captures the draft that remains.
                    return await SavePositionRelatedParentAsync(lease, state, draft, source, parent, child, request,
                        table, scope, effects, reply, connection, transaction, info, keepParentDraft, license, token);
                }, true, ct, IsolationLevel.ReadCommitted);
            var relatedChildList = result.Saved.RelatedChildList;
            // A save that also wrote the parent document commits it as an after-add parent save.
            parentSave = relatedChildList?.SavedParent;
            var parentResult = parentSave is null ? null : CommitAfterAddParent(lease, parent, parentSave);
            if (parentSave is null)
                lease.Commit(parent);
            if (relatedChildList?.State is { } rows)
                lease.CommitChildList(relatedChildList.SourceIdentity, rows);
            // Removing the child session after success means a repeated save with the same child
            // session id no longer finds its state.
            _sourceDraftChildren.TryRemove(request.ChildSessionId, out _);
            // Without a draft the version comes from the stored record; with one it is the row
            // version inside the draft table.
            var version = result.Draft is null
                ? Version(result.Saved.Stored)
                : SourceFormDraft.RowVersion(result.Draft.Table(source), result.RowId);
            return new InvoiceChildResult(true, result.RowId, version,
                SourceDraftValues(state.Plan.Form, result.Saved.Context, result.Saved.Stored),
                SourceDraftValues(lease.Plan.Form, parent, null), result.Saved.Runs, result.Saved.Messages)
            {
                ParentSaved = parentResult,
                ParentHostEffects = FormHostEffects.Project(parent, true),
                HostEffects = FormHostEffects.Project(result.Saved.Context, true),
                ScriptButtons = state.Plan.Buttons(result.Saved.Context)
            };
        }
        catch (NativeFormConfirmation confirmation)
        {
            // A raised question returns the unchanged state and version and issues a confirmation.
            // The lease is not committed, so the client can answer and resend the same request.
            return new InvoiceChildResult(false, state.RowId, state.Version,
                SourceDraftValues(state.Plan.Form, state.Context, null), SourceDraftValues(lease.Plan.Form, lease.Context, null),
                [], [])
            {
                ConfirmationRequested = _confirmations.Issue(questionRequest, lease, confirmation.Question, reply, httpEffects: effects)
            };
        }
    }
}
