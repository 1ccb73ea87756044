/*
 * Handles one field or button event on a child row of a source draft held in a form session lease.
 * The request is checked against the child form and the draft row, then applied to a cloned child
 * context, so the stored state stays unchanged until everything succeeds. The event's hook scripts
 * run inside the delegate passed to _database.RollbackInvoiceDraftAsync, with both parent and
 * child bound to native hosts on that connection. On success, the child clone becomes the new row
 * state and the parent clone is committed to the lease. If a script asks a question, the previous
 * state is returned along with an issued confirmation.
 */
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
    public async Task<InvoiceChildResult> EventSourceDraftChildAsync(
        string module,
        string key,
        string parentId,
        InvoiceChildEventRequest request,
        CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, parentId);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        // Linking the request, lease and database continuation tokens lets any of them stop the
        // work, and reassigning ct makes every later call use the combined token.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, lease.SourceContinuationCancellation, _database.SourceContinuationCancellation);
        ct = lifetime.Token;
        var draft = SourceDraft(lease);
        var state = SourceDraftState(request.ChildSessionId, lease);
        // A RowId of 0 selects the "add" definition and any other value selects "edit".
        var source = SourceDraftDefinition(lease, draft, state.Identity, state.RowId == 0 ? "add" : "edit");
        var table = draft.Table(source);
        using var sourceTrace = XmlDiagnosticContext.Bind(source.Source, module, null, null, source.Caption, table.ChildTable);
        RequireDraftRow(table, state.RowId, state.Version);
        // Changes land only on this clone; state.Context keeps the old values, and the
        // confirmation path below returns those old values.
        var child = FormSessions.Clone(state.Context, cancellation: ct);
        ValidateRequest(state.Plan.Form, request.Values);
        FormLifecyclePlan.NormalizeSourceInput(state.Plan.Form, request.Values);
        ValidateNativePolicy(state.Plan.Form, child, request.Values, null, false);
        ValidateNativeInput(state.Plan.Form, request.Values);
        if (IsReadOnlyForm(child)) throw ReadOnlyFormFailure();
        // The relation field may be sent only if it equals the draft's relation id, so a row
        // cannot be moved to another parent.
        if (request.Values.TryGetValue(table.RelationField, out var requestedRelation) && requestedRelation != RowId(draft.RelationId))
            throw new ApiException(422, "child_record_scope", "Nie można zmienić relacji pozycji.");
        SourceDynamicControls.Receive(child, request.DynamicValues, true);
        // Null values are stored as empty strings.
        foreach (var pair in request.Values) child.Values[pair.Key] = pair.Value ?? "";
        var eventRequest = new FormEventRequest(
            request.ChildSessionId, request.Values, request.Field, null, null,
            request.Button, request.ButtonItem, request.EventKind, request.KeyCode);
        // A field event must name a visible, non-read-only field on the child form whose name is
        // also a valid identifier.
        if (request.Field is { } requestedField && (!state.Plan.Form.Fields.Any(candidate =>
                candidate.Name == requestedField && candidate.Visible && !candidate.ReadOnly) ||
            !FormCatalog.ValidIdentifier(requestedField)))
        {
            throw new ApiException(422, "child_event_unavailable", "Zdarzenie nie odpowiada edytowalnemu polu pozycji.");
        }
        if (request.Button is { } buttonName)
            SourceXmlButtons.RequireCurrentHandler(buttonName, request.ButtonItem, child, state.Plan.Layout);
        var eventPlan = state.Plan.Event(eventRequest, child);
        var runs = new List<HookRun>();
        ValidateRequest(lease.Plan.Form, request.ParentValues);
        FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form, request.ParentValues);
        // SHA-256 hex over the child values, globals, host values and the parent values sorted
        // ordinally, so dictionary order cannot change the hash. Putting it in the button key ties
        // a confirmation answer to this child session, this state and this button.
        var fingerprint = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            state.Context.Values,
            state.Context.Globals,
            state.Context.HostValues,
            ParentValues = request.ParentValues.OrderBy(pair => pair.Key, StringComparer.Ordinal)
        }))));
        var questionRequest = eventRequest with
        {
            Button = $"$source-draft-event/{request.ChildSessionId}/{fingerprint}/{request.Button}",
            ConfirmationToken = request.ConfirmationToken,
            ConfirmationAnswer = request.ConfirmationAnswer,
            InputAnswer = request.InputAnswer,
            InputCancelled = request.InputCancelled,
            DynamicValues = request.DynamicValues
        };
        // Take returns the earlier reply for this exact key, or null on a first attempt, in which
        // case no HTTP effects are replayed.
        var reply = _confirmations.Take(questionRequest, lease);
        var effects = reply?.HttpEffects ?? new SourceHttpEffects();
        // Parent values are received into the lease before cloning, so the clone and the later
        // commit include them.
        ReceiveRelatedValues(lease, request.ParentValues);
        var parent = FormSessions.Clone(lease.Context, cancellation: ct);
        try
        {
            await _database.RollbackInvoiceDraftAsync(_configuration, async (connection, transaction, info, token) =>
            {
                await RequireDraftSourceAsync(lease, draft, source, parent, connection, transaction, info, license, token);
                RequireProgramAccess(state.Plan.Form, license);
                var nativeIds = await MaterializeFormDraftAsync(draft, connection, transaction, info, license, token);
                // A native id of 0 skips the row ownership check; the child's RecordId then
                // becomes RowId(0).
                var native = SourceDraftNativeId(draft, table, state.RowId, nativeIds);
                if (native != 0) await RequireSourceDraftRowAsync(source, RowId(native), parent, draft, connection, transaction, info, token);
                child.RecordId = RowId(native);
                var columns = await Columns(connection, transaction, info.Database, state.Plan.Form.Table, token);
                BindPhysicalKey(child, FormPhysicalKey(state.Plan.Form, columns));
                BindStorageTypes(state.Plan.Form, columns, child);
                await _database.RequireFormScopeAsync(connection, transaction, info, state.Plan.Form.Module, state.Plan.Form.Key, RowId(native),
                    scope with { Module = state.Plan.Form.Module, FormKey = state.Plan.Form.Key, RecordId = RowId(native) }, token);
                // The parent is attached with record id "0", while the child gets its native id
                // and the parent as host.
                AttachNativeHost(lease.Plan, parent, connection, transaction, info, "0", token, license);
                AttachNativeHost(state.Plan, child, connection, transaction, info, RowId(native), token, license, parent);
                NativeDatabase(child).HttpEffects = effects;
                BindSaveQuestions(child, reply);
                // Button availability is checked against the resolved layout only when both a
                // license and the license service exist; otherwise only the handler check above
                // applies.
                if (request.Button is { } sourceButton && license is not null && _licenses is not null)
                {
                    var context = await _database.GetNavigationPermissionContextAsync(connection, transaction, info, token,
                        LegacyFormLayoutService.RequiredConditions(state.Plan.Layout), state.Plan.Form.Table);
                    var layout = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog), _database, _licenses)
                        .Resolve(state.Plan.Layout, license, context with { CurrentTable = state.Plan.Form.Table, FieldValues = child.Values });
                    SourceXmlButtons.RequireAvailable(sourceButton, request.ButtonItem, layout);
                }
                NativeSelectEditLists.ReceiveCaret(child, request.Field, request.CaretStart);
                // Each hook runs only the scripts that declare it, and event arguments are passed
                // only when that hook's signature takes arguments.
                foreach (var hook in eventPlan.Hooks)
                    foreach (var script in eventPlan.Scripts.Where(script => script.Script.HookSignatures.ContainsKey(hook)))
                        await FormLifecyclePlan.RunAsync([script], hook, child, runs,
                            script.Script.HookSignatures[hook].ArgumentCount == 0 ? [] : eventPlan.Arguments);
                state.Plan.ValidateFields(child);
                RequireRelatedChildValues(new RelatedFormBinding(lease.Id, scope, source.SourceIdentity, "")
                {
                    RelationId = RowId(draft.RelationId),
                    AutoRelationField = table.RelationField
                }, child);
                // A reply that was fetched but not consumed means the scripts followed a different
                // question path than the one answered, so the event is rejected with 409.
                if (reply is not null && !reply.Used)
                    throw new ApiException(409, "form_confirmation_changed", "Przebieg pytania zmienił się.");
                return true;
            }, ct);
            // The native host is detached and the record id is reset to the draft row id before
            // storing, so the saved state does not point at this transaction's native id. The
            // clone uses a default token so it does not hold the request's token.
            child.Host = null;
            child.RecordId = RowId(state.RowId);
            state.Context = FormSessions.Clone(child, cancellation: default);
            state.Used = DateTimeOffset.UtcNow;
            // The parent is committed only after the child state has been saved.
            lease.Commit(parent);
            return new InvoiceChildResult(false, state.RowId, state.Version,
                SourceDraftValues(state.Plan.Form, child, null), SourceDraftValues(lease.Plan.Form, parent, null),
                runs, child.Messages.ToArray())
            {
                HostEffects = FormHostEffects.Project(child, true),
                ScriptButtons = state.Plan.Buttons(child)
            };
        }
        catch (NativeFormConfirmation confirmation)
        {
            // No hook runs or messages are returned here, and the confirmation is issued under the
            // same fingerprinted key with the same effects, so answering it can replay this event.
            return new InvoiceChildResult(false, state.RowId, state.Version,
                SourceDraftValues(state.Plan.Form, state.Context, null), SourceDraftValues(lease.Plan.Form, lease.Context, null), [], [])
            {
                ConfirmationRequested = _confirmations.Issue(questionRequest, lease, confirmation.Question, reply, httpEffects: effects)
            };
        }
    }
}
