/*
 * Runs the editing windows for invoice lines that are opened from a parent invoice form session.
 * OpenAsync builds a script plan for the line's child form and runs the open against the draft
 * lines inside a rolled-back transaction. It then stores the resulting ChildState in a
 * lock-guarded dictionary under a random id. SearchHintsAsync and SelectHintAsync look that state
 * up by id. A search keeps its result rows on the state for five minutes, and a selection applies
 * one of those rows only if the child and parent values still match. Both go through
 * HintOperation, and each public call commits the parent context only on success and disposes its
 * lease in finally.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;


public sealed partial class InvoiceChildService(
    FormCatalog forms,
    DatabaseSession database,
    IConfiguration configuration,
    PascalRuntime pascal,
    FormSessions sessions,
    InvoiceDraftRows drafts,
    LicenseService? licenses = null,
    ProgramSelection? programs = null,
    FormService? sourceForms = null
)
{
    /// <summary>
    /// Questions raised by hint-selection scripts. SelectHintAsync takes any client reply from here
    /// before running scripts and issues a new question here when the scripts need one.
    /// </summary>
    private readonly NativeConfirmationSessions _hintConfirmations = new();
    /// <summary>
    /// Guards _children; KeepAliveAsync and OpenAsync read and change the dictionary only while
    /// holding this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Open child windows keyed by the 48-character hex id made in OpenAsync, compared ordinally so
    /// the id must match exactly.
    /// </summary>
    private readonly Dictionary<string, ChildState> _children = new(StringComparer.Ordinal);
    private readonly NativeConfirmationSessions _saveQuestions = new();
    private readonly NativeConfirmationSessions _pickerQuestions = new();
    private readonly NativeConfirmationSessions _productQuestions = new();

    /// <summary>
    /// Runs the source hint search for one prompt field of an open child window and remembers the
    /// rows so SelectHintAsync can accept only one of them.
    /// </summary>
    public async Task<SourceHintChoices> SearchHintsAsync(
        string module,
        string key,
        string parentId,
        InvoiceChildProductSearchRequest request,
        CancellationToken ct
    )
    {
        // The query is measured after trimming, so "  ab " passes with length 2, while a
        // whitespace-only or 101-character query is rejected.
        if (
            request.Values is null
            || request.ParentValues is null
            || request.Field is null
            || !FormCatalog.ValidIdentifier(request.Field)
            || request.Query is null
            || request.Query.Trim().Length is < 1 or > 100
        )
        {
            throw new ApiException(
                400,
                "source_hint_query",
                "Podaj pole i od 1 do 100 znaków wyszukiwania."
            );
        }
        // License and program access are checked before the parent session lease is taken.
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license);
        var scope = await ParentScope(module, key, parentId, ct);
        var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        try
        {
            var state = State(request.ChildSessionId, request.SessionId, scope);
            // The parent's form and the child's form must both be accessible under the license,
            // not just the module.
            RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license);
            RequireMutationAllowed(lease.Context, state.SourceIdentity);
            RequireMutationAllowed(state.Context, null);
            var parent = Parent(lease, request.ParentValues);
            // The scripts work on a clone, so a thrown error leaves state.Context as it was; the
            // clone is stored only at the end.
            var context = FormSessions.Clone(state.Context);
            Apply(state.Plan.Form, context, request.Values);
            var prompt = SourceAutoHints.ReadPrompt(state.Plan, context, request.Field);
            var query = request.Query.Trim();
            // The search text must equal the prompt field's current trimmed value, so results
            // always belong to text the form actually holds.
            if (context.Values.GetValueOrDefault(prompt.Field)?.Trim() != query)
            {
                throw ChildHintChanged();
            }
            // Both identities are captured before the search so that SelectHintAsync can later
            // refuse a choice made against other values.
            var values = SourceAutoHints.ValuesIdentity(context);
            var parentValues = SourceAutoHints.ValuesIdentity(parent);
            var rows = await HintOperation(
                lease,
                state,
                parent,
                context,
                prompt,
                license,
                async _ =>
                {
                    var result = SourceAutoHints.Search(state.Plan, context, prompt, query);
                    // A search that changed the parent's values is treated as stale and aborted.
                    if (SourceAutoHints.ValuesIdentity(parent) != parentValues)
                    {
                        throw ChildHintChanged();
                    }
                    return await Task.FromResult(result);
                },
                readOnly: true,
                ct
            );
            state.Context = context;
            // Keeping the rows on the state is what lets a later choice be checked against them;
            // after five minutes SelectHintAsync rejects the choice.
            state.HintSelection = new ChildHintSelection(
                prompt,
                query,
                values,
                parentValues,
                rows,
                DateTimeOffset.UtcNow.AddMinutes(5)
            );
            lease.Commit(parent);
            // The flag is true when 20 or more rows came back; for example, 20 rows gives true and
            // 19 gives false.
            return new SourceHintChoices(
                [.. rows.Select(row => row.Public)],
                rows.Count >= 20
            );
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Applies one remembered hint row to the child window, possibly after a round trip in which
    /// the scripts ask the client a question.
    /// </summary>
    public async Task<InvoiceChildResult> SelectHintAsync(
        string module,
        string key,
        string parentId,
        SourceChildHintSelectRequest request,
        CancellationToken ct
    )
    {
        // A choice id must be exactly 48 hex digits; a malformed id gets the same 409 as a stale
        // one.
        if (
            request.Values is null
            || request.ParentValues is null
            || request.ChoiceId is null
            || request.ChoiceId.Length != 48
            || !request.ChoiceId.All(Uri.IsHexDigit)
        )
        {
            throw ChildHintChanged();
        }
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license);
        var scope = await ParentScope(module, key, parentId, ct);
        var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        try
        {
            var state = State(request.ChildSessionId, request.SessionId, scope);
            RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license);
            RequireMutationAllowed(lease.Context, state.SourceIdentity);
            RequireMutationAllowed(state.Context, null);
            var selection = state.HintSelection;
            if (selection is null || selection.Expires <= DateTimeOffset.UtcNow)
            {
                throw ChildHintChanged();
            }
            // The choice must be one of the rows of the last search; a duplicate or missing match
            // throws instead of picking one.
            var choice =
                selection
                    .Rows.SingleOrDefault(row => row.Public.Id == request.ChoiceId)
                ?? throw ChildHintChanged();
            var parent = Parent(lease, request.ParentValues);
            var context = FormSessions.Clone(state.Context);
            Apply(state.Plan.Form, context, request.Values);
            // The prompt, the child values and the parent values must all be as they were at
            // search time, otherwise the user must search again.
            if (
                SourceAutoHints.ReadPrompt(state.Plan, context, selection.Prompt.Field)
                    != selection.Prompt
                || SourceAutoHints.ValuesIdentity(context) != selection.Values
                || SourceAutoHints.ValuesIdentity(parent) != selection.ParentValues
            )
            {
                throw ChildHintChanged();
            }
            var runs = new List<HookRun>();
            // EventKind carries the child session and choice id, so a stored question and its
            // reply stay tied to this exact selection.
            var confirmationRequest = new FormEventRequest(
                request.SessionId,
                request.Values,
                selection.Prompt.Field,
                ConfirmationToken: request.ConfirmationToken,
                ConfirmationAnswer: request.ConfirmationAnswer,
                InputAnswer: request.InputAnswer,
                InputCancelled: request.InputCancelled,
                EventKind: $"child-hint:{request.ChildSessionId}:{request.ChoiceId}"
            );
            var confirmation = _hintConfirmations.Take(confirmationRequest, lease);
            try
            {
                await HintOperation(
                    lease,
                    state,
                    parent,
                    context,
                    selection.Prompt,
                    license,
                    _ =>
                    {
                        SourceAutoHints.Select(state.Plan, context, selection.Prompt, choice, runs);
                        return Task.FromResult(true);
                    },
                    readOnly: false,
                    ct,
                    confirmation
                );
            }
            catch (NativeFormConfirmation native)
            {
                // When the scripts ask a question, no values are returned and nothing is
                // committed; the hint selection stays on the state so the same choice can be
                // replayed with the answer.
                return new InvoiceChildResult(
                    false,
                    state.RowId,
                    state.Version,
                    new Dictionary<string, string>(),
                    new Dictionary<string, string>(),
                    [],
                    []
                )
                {
                    ConfirmationRequested = _hintConfirmations.Issue(
                        confirmationRequest,
                        lease,
                        native.Question,
                        confirmation
                    ),
                };
            }
            // Clearing the selection after a successful apply means the same choice cannot be
            // applied twice.
            state.Context = context;
            state.HintSelection = null;
            lease.Commit(parent);
            // The result carries the child and parent values after the scripts, the hook runs and
            // any script messages.
            return new InvoiceChildResult(
                false,
                state.RowId,
                state.Version,
                Values(context),
                Values(parent),
                runs,
                context.Messages.ToArray()
            )
            {
                HostEffects = FormHostEffects.Project(context),
                ScriptButtons = state.Plan.Buttons(context),
            };
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Runs a hint search or selection against the draft written to the database. The parent and
    /// child contexts get hosts bound to the transaction, and these are detached when it ends.
    /// </summary>
    private async Task<T> HintOperation<T>(
        FormSessions.Lease lease,
        ChildState state,
        PascalExecutionContext parent,
        PascalExecutionContext context,
        SourceAutoHints.Prompt prompt,
        LicenseStatus license,
        Func<Action<bool>, Task<T>> action,
        bool readOnly,
        CancellationToken ct,
        NativeConfirmationSessions.Reply? confirmation = null
    )
    {
        // The draft rows of the parent session are read now and are written inside the transaction
        // below.
        var snapshot = drafts.Snapshot(lease.Id, lease.Scope);
        // A relation id is set only for a new document; for an existing document it is null. The
        // parent shares the same value.
        context.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        parent.DraftRelationId = context.DraftRelationId;
        // The scripts run against the document's lines written in a transaction that is always
        // rolled back, as for the line's other events; the row id maps to the written line.
        var result = await database.RollbackInvoiceDraftAsync(
            configuration,
            async (connection, transaction, info, token) =>
            {
                await database.RequireFormScopeAsync(connection, transaction, info, lease.Scope.Module,
                    lease.Scope.FormKey, lease.Scope.RecordId, lease.Scope, token);
                // The last argument is true only when the operation is not read-only, that is for
                // a selection but not a search.
                await RequireCurrentSavedParentAsync(connection, transaction, info, lease, token, !readOnly);
                AttachPositionHost(parent, connection, transaction, info, lease.Plan, token, license);
                // The returned map links each draft row id to the id of the line written in this
                // transaction; the callback handles saved lines that are deleted in the draft.
                var rowMap = await MaterializeSnapshotAsync(connection, transaction, info, state.Plan.Form,
                    snapshot, lease.Scope, token, row => InvoiceSavedDeletion.Run(forms, pascal, database,
                        lease.Plan, parent, lease.Scope, connection, transaction, info, row, token));
                // Row id 0 is a new line and stays 0; otherwise the draft id must be in the map,
                // for example 3 mapped to 1057 gives RecordId "1057". A draft row that is no
                // longer present raises the stale-hint 409.
                var rowId = state.RowId == 0 ? 0L : rowMap.TryGetValue(state.RowId, out var mapped) ? mapped
                    : throw ChildHintChanged();
                context.RecordId = rowId.ToString(CultureInfo.InvariantCulture);
                // Question hooks are installed only when the attached host is an
                // InvoiceFormPascalHost.
                if (AttachPositionHost(context, connection, transaction, info, state.Plan, token, license, parent)
                    is InvoiceFormPascalHost host)
                {
                    // A question asked by the hint scripts is answered from the client's reply, or
                    // raised to the client when there is none yet.
                    host.ConfirmSourceAction = arguments =>
                    {
                        var question = NativeSourceQuestion.Read(arguments, context.ActiveHostCallSite);
                        // With no reply, the question is thrown as NativeFormConfirmation, which
                        // SelectHintAsync turns into a question for the client.
                        return (confirmation ?? throw new NativeFormConfirmation(question)).Answer(question);
                    };
                    host.BindSourceInputs(question =>
                        (confirmation ?? throw new NativeFormConfirmation(question)).AnswerInput(question));
                }
                // The action is handed a callback that does nothing.
                var value = await action(_ => { });
                RequireCompletedSourceOperation(context, parent);
                return value;
            },
            ct
        );
        // The hosts belong to the finished transaction, so they are detached, and RecordId goes
        // back to the draft row id.
        context.Host = null;
        parent.Host = null;
        context.RecordId = state.RowId.ToString(CultureInfo.InvariantCulture);
        return result;
    }

    /// <summary>
    /// The shared 409 error for any stale or mismatched hint search, choice or line.
    /// </summary>
    private static ApiException ChildHintChanged() =>
        new(
            409,
            "source_hint_changed",
            "Podpowiedzi lub pozycja zmieniły się. Wyszukaj i wybierz ponownie."
        );

    /// <summary>
    /// Refreshes LastUsed on every child window of one parent session and scope, presumably so that
    /// Purge keeps them.
    /// </summary>
    public async Task KeepAliveAsync(
        string module,
        string key,
        string id,
        string sessionId,
        CancellationToken ct
    )
    {
        // Without a connected database and an application session there is no scope to match, so
        // the call does nothing.
        var status = await database.GetStatusSnapshotAsync(ct);
        if (!status.Connected || status.ApplicationSession is null)
        {
            return;
        }

        var scope = FormSessionScope.From(status, module, key, id);
        lock (_gate)
        {
            // Purge runs under the lock before the matching children are touched.
            Purge();

            foreach (
                var child in _children.Values.Where(child =>
                    child.ParentSession == sessionId && child.Scope == scope
                )
            )
            {
                child.LastUsed = DateTimeOffset.UtcNow;
            }
        }
    }

    /// <summary>
    /// Opens an invoice line window and returns its record and layout together with the id that
    /// later child calls use.
    /// </summary>
    public async Task<InvoiceChildRecord> OpenAsync(
        string module,
        string key,
        string parentId,
        InvoiceChildOpenRequest request,
        CancellationToken ct
    )
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license);
        var scope = await ParentScope(module, key, parentId, ct);
        var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        try
        {
            var parent = Parent(lease, request.ParentValues);
            var definition = Definition(lease.Plan, request.SourceIdentity, parent);
            // On a purchase correction, the line definition must allow the "edit" action before
            // any window opens.
            if (IsPurchaseCorrection(parent) && !LegacyChildActions.Allows(definition, "edit"))
            {
                throw new ApiException(
                    403,
                    "child_edit_disabled",
                    "Źródłowy XML nie udostępnia edycji tej pozycji."
                );
            }
            RequireMutationAllowed(lease.Context, definition.SourceIdentity);
            // The child form key comes from the definition's idname attribute, with "default" when
            // it is absent.
            var childForm = forms.Get(
                module,
                "dk_faktury_pr:"
                    + definition.QueryAttributes.GetValueOrDefault("idname", "default")
            );
            var source = forms.ReadFormConfig(childForm);
            RequireProgramAccess(lease.Plan.Form, childForm, license);
            var runtime = InvoiceFormPascalHost.CreateRuntime(pascal);
            var plan = new FormLifecyclePlan(childForm, source, runtime);
            // A plan the script runtime does not support is rejected with at most five of its
            // diagnostics.
            if (!plan.Supported)
            {
                throw new ApiException(
                    422,
                    "pascal_unsupported",
                    string.Join(" ", plan.Diagnostics.Take(5))
                );
            }
            var snapshot = drafts.Snapshot(request.SessionId, scope);
            // On an existing document, adding a line (row id 0) requires the snapshot to allow
            // saved adds.
            if (snapshot.ExistingDocument && request.RowId == 0 && !snapshot.AllowSavedAdd)
            {
                throw new ApiException(
                    422,
                    "invoice_saved_add_unsupported",
                    "Dodanie pozycji zapisanej korekty wymaga osobnej obsługi powiązania z podstawą."
                );
            }
            if (request.RowId == 0 && !LegacyChildTableService.SourceAllowsAdd(definition))
            {
                throw new ApiException(
                    403,
                    "child_add_disabled",
                    "Źródłowy formularz nie pozwala dodawać pozycji."
                );
            }
            parent.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
            // Row id 0 means a new line; any other id must match exactly one draft row, otherwise
            // 404.
            InvoiceDraftRow? row =
                request.RowId == 0
                ? null
                : snapshot.Rows.SingleOrDefault(item => item.Id == request.RowId)
                    ?? throw new ApiException(
                        404,
                        "invoice_draft_missing",
                        "Nie znaleziono tej pozycji w otwartej fakturze."
                    );
            var runs = new List<HookRun>();
            // With no FormService there are no clear-record plugins to run.
            var clearPlugins =
                sourceForms?.PrepareRecordPlugins(childForm, license, null, "fonClearRecord")
                ?? [];
            var childLayout = plan.Layout;
            // Open hooks run in a rolled-back transaction, which yields the child context and the
            // stored print version.
            var (context, storedPrintVersion) = await database.RollbackInvoiceDraftAsync(
                configuration,
                (connection, transaction, info, token) => OpenChildContextAsync(connection, transaction,
                    info, token, module, key, parentId, scope, lease, plan, license, parent, childForm,
                    snapshot, row, runs, clearPlugins, request.RowId),
                ct
            );
            // The hosts belong to the finished transaction and must not outlive it.
            context.Host = null;
            parent.Host = null;
            // 24 random bytes give a 48-character hex id.
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            var state = new ChildState(
                request.SessionId,
                scope,
                plan,
                source,
                context,
                request.RowId,
                row?.Version,
                definition.SourceIdentity
            )
            {
                StoredPrintVersion = storedPrintVersion,
            };
            // Product selection availability is computed once here and returned to the client.
            var productSelectionSupported = ProductSelectionAvailable(state, license);
            lock (_gate)
            {
                Purge();
                // Expired windows are purged first, and at most 128 may stay open; the 129th open
                // gets a 429.
                if (_children.Count >= 128)
                {
                    throw new ApiException(
                        429,
                        "invoice_child_limit",
                        "Zamknij wcześniejsze okna pozycji przed otwarciem następnego."
                    );
                }
                _children.Add(id, state);
            }
            // The parent context is committed only after the child state has been stored.
            lease.Commit(parent);
            // The record lists each hook available in the plan's scripts once, ignoring case.
            var record = new FormRecord(
                childForm,
                request.RowId.ToString(CultureInfo.InvariantCulture),
                Values(context),
                row?.Version,
                true,
                [],
                [.. plan.Scripts.SelectMany(script => script.Script.Analysis.AvailableHooks).Distinct(StringComparer.OrdinalIgnoreCase)]
            )
            {
                SessionId = id,
                LifecycleHooks = runs,
                Messages = context.Messages.ToArray(),
                HostEffects = FormHostEffects.Project(context),
                NativeHost = true,
                ScriptButtons = plan.Buttons(context),
                EventBindings = plan.Events(context),
            };
            // Parent values are returned through SourcePrivateFields.Project for the parent form.
            return new InvoiceChildRecord(id, record, childLayout, request.RowId, row?.Version)
            {
                ProductSelectionSupported = productSelectionSupported,
                ParentValues = SourcePrivateFields.Project(
                    lease.Plan.Form,
                    Values(parent)
                ),
            };
        }
        finally
        {
            // The lease is disposed on every path, including the limit and validation errors
            // above.
            lease.Dispose();
        }
    }

}
