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

// Another version's source-draft child save: its MutateAsync body (ApplySourceAsync, SaveDatabaseAsync,
// SaveTail, ExportedSourceDraftsAsync, SaveLinkedDraftsAsync ... exist nowhere) returns a lifecycle value
// where the caller wants (Saved, Draft, RowId). Kept out of the build; this version saves the position
// through FormService.PositionParentSave SavePositionRelatedParentAsync.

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
                    string? question = null;
                    await LoadFormValuesAsync(source, parent, connection, transaction, info, license, token, table.ParentPolicy);
                    await RequireDraftSourceAsync(lease, draft, source, parent, connection, transaction, info, license, token);
                    RequireProgramAccess(state.Plan.Form, license);
                    var nativeIds = await MaterializeFormDraftAsync(draft, connection, transaction, info, license, token);
                    var native = SourceDraftNativeId(draft, table, state.RowId, nativeIds);
                    // A native id of 0 means the row has no physical record yet, so there is
                    // nothing to check in the database.
                    if (native != 0) await RequireSourceDraftRowAsync(source, RowId(native), parent, draft, connection, transaction, info, token);
                    child.RecordId = RowId(native);
                    var columns = await Columns(connection, transaction, info.Database, state.Plan.Form.Table, token);
                    BindPhysicalKey(child, FormPhysicalKey(state.Plan.Form, columns));
                    BindStorageTypes(state.Plan.Form, columns, child);
                    await _database.RequireFormScopeAsync(connection, transaction, info, state.Plan.Form.Module, state.Plan.Form.Key, RowId(native), scope with
                    {
                        Module = state.Plan.Form.Module,
                        FormKey = state.Plan.Form.Key,
                        RecordId = RowId(native)
                    }, token);
                    // The parent host is attached with record id "0"; the child gets the resolved
                    // native id and the parent as its host.
                    AttachNativeHost(lease.Plan, parent, connection, transaction, info, "0", token, license);
                    AttachNativeHost(state.Plan, child, connection, transaction, info, RowId(native), token, license, parent);
                    NativeDatabase(child).HttpEffects = effects;
                    BindSaveQuestions(child, reply);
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
                    // BeforePost runs before the parent is written, so the hooks can still change
                    // the child values that get saved.
                    await FormLifecyclePlan.RunAsync(state.Plan.Scripts, "BeforePost", child, [], []);
                    // With keepParentDraft the parent stays a draft and only the source draft
                    // state, tagged with this fingerprint, is applied; otherwise the whole parent
                    // form is saved.
                    if (keepParentDraft)
                    {
                        await ApplySourceAsync(source, draft.SetSourceDraftState(RowId(state.RowId), fingerprint), parent, false,
                            connection, transaction, info, license, token, table.ParentPolicy);
                    }
                    else
                    {
                        await SaveDatabaseAsync(lease.Plan, parent, connection, transaction, info, license, token, documentDraft: draft);
                    }
                    // A missing host database, or one that differs from the parent form's
                    // database, fails with 409 after the hooks ran.
                    if (string.IsNullOrWhiteSpace(child.Host?.Database) || child.Host.Database != lease.Plan.Form.Database)
                        throw new ApiException(409, "form_host_database", $"Okno FW nie zgłosiło aktywnej bazy obsługiwanej przez formularz {lease.Plan.Form.Key}.xml.");
                    state.Plan.ValidateFields(child);
                    // Related values are only enforced when the parent stays a draft.
                    if (keepParentDraft)
                        state.Plan.RequireRelatedValues(child, lease.Plan.Form, RowId(draft.RelationId));
                    if (reply is not null)
                    {
                        await RunAfterSaveConfirmationAsync(reply, state.Plan, lease.Plan, child, parent, RowId(native), 0L,
                            license, info, question, null, connection, transaction, token);
                        if (keepParentDraft)
                        {
                            // The host is cleared and the record id reset to the logical draft row
                            // before the host transaction is kept, so the stored context refers to
                            // the draft row, not the native one.
                            child.Host = null;
                            child.RecordId = RowId(state.RowId);
                            (child.Host, _) = await _database.KeepHostTransactionAfterSuccessAsync(
                                connection, transaction, info, child.Host, token, null);
                            await _database.RequireFormScopeAsync(connection, transaction, info,
                                state.Plan.Form.Module, state.Plan.Form.Key, RowId(native), scope, token);
                        }
                        // An answer that was not consumed means the hooks no longer asked the same
                        // question; the save fails with 409 instead of applying an answer to a
                        // different prompt.
                        if (!reply.Used)
                            throw new ApiException(409, "form_confirmation_changed", "Przebieg pytania zmienił się.");
                        if (keepParentDraft)
                        {
                            // The lease is committed inside the transaction callback, and "" is
                            // returned as the lifecycle value on this path.
                            state.Context = FormSessions.Clone(child, cancellation: default);
                            state.Used = DateTimeOffset.UtcNow;
                            lease.Commit(parent, state.Plan);
                            return "";
                        }
                    }
                    else
                    {
                        // Each pass re-runs AfterPost, validation, the scope check and the tail
                        // saves. The loop ends when no question is raised, or once a reply is
                        // already held, so at most one extra pass follows a newly taken reply.
                        while (true)
                        {
                            await FormLifecyclePlan.RunAsync(state.Plan.Scripts, "AfterPost", child, []);
                            state.Plan.ValidateFields(child);
                            await _database.RequireFormScopeAsync(connection, transaction, info, state.Plan.Form.Module, state.Plan.Form.Key, RowId(native), scope, token);
                            question = await SaveTail(
                                Tail(lease.Plan, parent, "ArchiveParent", license, table.ParentPolicy),
                                Tail(state.Plan, child, "ArchiveChild", license, table.ChildPolicy),
                                child, connection, transaction, info, license, token);
                            if (question is null) break;
                            if (reply is not null) break;
                            reply = _confirmations.Take(ConfirmationRequest(request.ChildSessionId, question), lease);
                            // Recording the question as answered lets the next pass get past it.
                            NativeDatabase(child).AnsweredSaveQuestions.Add(question);
                        }
                    }
                    var runs = await _database.ExportedSourceDraftsAsync(connection, transaction, info, new XmlDocument(source.Source.Document!), _configuration, token);
                    // Single throws unless exactly one exported run belongs to this source.
                    var sourceResult = runs.Single(run => run.Module == source.SourceIdentity);
                    if (keepParentDraft)
                    {
                        // A lifecycle value wrapped as a dictionary is unwrapped to its "data"
                        // entry before linked drafts are saved.
                        object? saved = sourceResult.Lifecycle.Value is Dictionary<string, object?> wrapper
                            ? wrapper["data"]
                            : sourceResult.Lifecycle.Value;
                        foreach (var related in await SaveLinkedDraftsAsync(source, lease, parent,
                            sourceResult.Changes, saved, connection, transaction, info, license,
                            request.ConfirmationToken, request.ConfirmationAnswer,
                            request.InputAnswer, request.InputCancelled, token))
                            runs.Add(related);
                    }
                    return sourceResult.Lifecycle.Value;
                }, true, ct, IsolationLevel.ReadCommitted);
            var relatedChildList = result.Saved.RelatedChildList;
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
