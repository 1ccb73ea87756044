/*
 * Runs a button press on a child table whose action selects or adds rows, and runs the table's
 * onafteradd hook in the same database transaction as the write. SubmitChildEventAsync first
 * checks the request shape, the parent and draft state, the license, the host enable flags and
 * that the layout definition is unchanged. It then builds the selection target and, inside
 * MutateAsync, calls SelectWdbChildAsync and then RunWdbAfterAddAsync. Without a reply the result
 * carries a selection question, and a NativeFormConfirmation raised in the transaction becomes a
 * confirmation question. WdbAfterAddScripts picks the scripts the hook runs in, and AfterAddScope
 * gives the hook's natives the lease, draft and confirmation replay.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// All changes are made on a clone of the lease context. The lease is committed only at the
    /// end, and only when a reply was supplied, so an early throw, a rollback, a confirmation
    /// question or a selection question leaves the session state as it was.
    /// </summary>
    internal async Task<FormEventResult> SubmitChildEventAsync(
        FormSessions.Lease lease, LegacyFormShowTable source, FormEventRequest request,
        SourceWdbTableSelect? command, NativeSelectionSessions.Reply? reply,
        NativeConfirmationSessions.Reply? confirmation, CancellationToken ct)
    {
        using var bound = XmlDiagnosticContext.Bind(source.Source is null ? null :
            XmlDiagnosticContext.Describe(source.Source, lease.Scope.Module,
                table: lease.Plan.Form.Table));
        // The hook name only labels error messages. An action whose $table-action is "add" is
        // reported as onadd, and any other action, or none, as onselect.
        var action = SourceTableSelect.Action(lease.Plan.Layout, request.Button);
        var hookName = action?.Attributes.GetValueOrDefault("$table-action") == "add"
            ? "onadd" : "onselect";
        LegacyChildTableService.ValidateRelation(lease.Plan.Layout, source);
        // The command is taken as non-null. A record id of "0" marks an unsaved parent and is
        // passed to Matches. Any field that belongs to another kind of event (button item, field,
        // page, print, resume token, key code and so on) rejects the request with 422 before
        // anything is written.
        if (!command!.Matches(source, lease.Scope.RecordId == "0") ||
            request is { ButtonItem: not null } or { Field: not null } or { Page: not null } or
            { Section: not null } or { Lifecycle: not null } or { Print: true } or
            { ResumeToken: not null } or { EventKind: not null } or { KeyCode: not null } or
            { CaretStart: not null })
        {
            throw new ApiException(422, "child_select_command",
                $"Ten wariant {hookName} wymaga osobnego adaptera. Nie wykonano zmian.");
        }

        // A draft buffer is read only for an unsaved parent. For a saved parent draft stays null,
        // and later checks use that to tell the two cases apart.
        var draft = lease.Scope.RecordId == "0" ? SourceFormDraft.Get(lease.Context) : null;
        var nativeParentId = SourceNavigationFormIdentity.ParentValue(lease.Context);
        // The navigation parent value wins over the lease record id when both exist.
        var storedOwnerId = nativeParentId ?? lease.Scope.RecordId;
        var junction = command.Junction(source);
        // A source-read list accepts changes only while the parent is unsaved and a draft exists.
        if (source.Adapter == "source-read" && draft is null)
        {
            throw new ApiException(403, "child_select_read_only",
                "Ta lista źródłowego SELECT jest tylko do odczytu po zapisaniu rodzica.");
        }

        // An unsaved parent can be linked only when its draft declares a table for this source.
        if (lease.Scope.RecordId == "0" && draft?.Table(source) is null)
        {
            throw new ApiException(422, "child_parent_required",
                "Powiązanie wymaga zapisanego rodzica albo zadeklarowanego bufora pozycji.");
        }

        if (IsReadOnlyForm(lease.Context)) throw ReadOnlyFormFailure();
        var afterAdd = WdbAfterAddScripts(lease, source);
        var runs = new List<HookRun>();
        // True only in one configuration: inserting into dk_karta_pracy from dk_rejestr_zgloszen
        // through idr, with onafteradd set to fafteradd and a parent fafteradd that calls
        // InputBox. Only then does the after-add host get an InputBox handler.
        var workCardInput = draft is null && command.Insert &&
            lease.Plan.Form.Table == "dk_rejestr_zgloszen" &&
            command.WriteTable == "dk_karta_pracy" && command.ParentField == "idr" &&
            command.Values.GetValueOrDefault("tabela") == "dk_rejestr_zgloszen" &&
            source.QueryAttributes.GetValueOrDefault("onafteradd", "").Trim()
                .TrimStart('%').Equals("fafteradd", StringComparison.OrdinalIgnoreCase) &&
            afterAdd.Parents.Any(script => script.Script.InspectNativeCalls(["fafteradd"])
                .Any(call => call.Name.Equals("InputBox", StringComparison.OrdinalIgnoreCase)));
        // The license is checked after the cheap request checks, and a read-only license refuses
        // the write.
        var license = await RequireLicense(ct) ??
            throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
        if (license.ReadOnly) throw LicenseService.ReadOnlyFailure();

        var context = FormSessions.Clone(lease.Context);
        // Posted values overwrite the cloned values, and a null value is stored as an empty
        // string.
        foreach (var pair in request.Values) context.Values[pair.Key] = pair.Value ?? "";
        FormSessions.ValidateState(context);
        var hostValues = context.HostValues;
        // A host flag of "false" or "0" disables the action: the whole form's Enabled flag, or the
        // pressed button's Enabled or Visible flag.
        if (hostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0" ||
            hostValues.GetValueOrDefault($"button:{request.Button}:Enabled") is "false" or "0" ||
            hostValues.GetValueOrDefault($"button:{request.Button}:Visible") is "false" or "0")
        {
            throw new ApiException(403, "child_select_disabled",
                $"Źródłowy skrypt wyłączył formularz lub akcję {hookName}.");
        }

        var current = SourceTableSelect.Source(
            new LegacyFormLayoutCatalog(_catalog).Get(lease.Scope.Module, lease.Scope.FormKey),
            request.Button);
        // The layout is reloaded from the catalog and compared as XML with the definition the
        // session was opened with. A missing or changed definition gives 409.
        if (current is null || ChildTrainingXml(current) != ChildTrainingXml(source))
        {
            throw new ApiException(409, "child_source_changed",
                $"Definicja {hookName} zmieniła się. Otwórz formularz ponownie.");
        }
        var (selection, target) = WdbSelectionTarget(
            lease.Scope.Module, source, command, license);
        // WdbOwnerKeys is set for every non-insert and for every junction. WdbRowKeys is set only
        // for a plain insert whose target query asks for flat navigation. Both, plus the
        // fingerprint, travel with the selection question.
        selection = selection with
        {
            TargetFingerprint = target.Fingerprint,
            PageName = target.PageName,
            Tabbed = target.Tabs.Count > 1,
            WdbOwnerKeys = !command.Insert || junction,
            WdbRowKeys = command.Insert && !junction && SourceFlatNavigation.Requested(
                target.Query.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)),
        };
        // A reply is checked against the same selection it answers. A chosen key never comes from
        // unvalidated client input.
        var chosen = reply is null ? null : selection.ValidateAnswer(reply.Answer(selection));
        // A positive tab switches to that tab's target, which must still point at the selection
        // table.
        if (reply?.Tab is > 0)
            target = SelectionTarget(selection, license, reply.Tab, false);
        if (target.Table != selection.Table)
        {
            throw new ApiException(422, "child_select_identity",
                $"Ta zakładka wskazuje inną tabelę niż klucz powiązania {hookName}.");
        }

        // Owner rows are used when owner keys are requested and the target has no physical row
        // identity.
        var ownerRows = selection.WdbOwnerKeys && !PhysicalSelectionIdentity(target);
        if (junction && target.Table != source.ParentLink.ChildTable)
        {
            throw SelectionUnsupported("Lista powiązań wskazuje inną tabelę niż źródłowe złączenie.");
        }
        // An update that does not go through owner rows, or that targets a table other than the
        // write table, needs a physical row identity.
        if (!command.Insert &&
            (!ownerRows || target.Table != command.WriteTable))
        {
            RequirePhysicalSelectionIdentity(target, command.WriteTable, draft is not null);
        }

        // A leading 'j' marks a joined key, and it must agree with ownerRows. For example, a
        // chosen key of "42" while ownerRows is true throws Changed. A null key or "0" skips the
        // check.
        if (selection.WdbOwnerKeys && chosen is not null and not "0" && chosen.StartsWith('j') != ownerRows)
        {
            throw JoinedSelectionKey.Changed();
        }

        ChildListState? changedChildState = null;
        AfterAddParentSave? parentSave = null;
        string? adapterState = null;
        try
        {
            await _database.MutateAsync(_configuration, async (c, tx, info, mutateCt) =>
            {
                var selected = await SelectWdbChildAsync(lease, source, command, request, context,
                    selection, target, chosen, storedOwnerId, junction, ownerRows, draft, license,
                    confirmation, workCardInput, c, tx, info, mutateCt);
                // adapterState is captured before the after-add hook runs, so a confirmation
                // thrown later can still hand it to Issue.
                adapterState = selected.State;
                changedChildState = selected.ChildList;
                var outcome = await RunWdbAfterAddAsync(lease, source, afterAdd, context, draft,
                    confirmation, c, tx, info, license, selected.MaterializedIds, null,
                    selected.Parent, selected.Before, workCardInput, runs, mutateCt);
                // A child list state produced by the hook replaces the one from the selection
                // step.
                if (outcome?.State is not null) changedChildState = outcome.State;
                parentSave = outcome?.SavedParent;
                // A confirmation answer that the rerun never consumed means the save path differs from
                // the one that was confirmed, so the request is refused and nothing is applied.
                if (confirmation is not null && !confirmation.Used)
                {
                    throw new ApiException(409, "form_confirmation_changed",
                        "Przebieg zapisu rodzica zmienił się.");
                }
                return true;
            }, true, ct, IsolationLevel.ReadCommitted, () => runs.Count == 0);
        }
        catch (NativeFormConfirmation failure)
        {
            // Only the invoice host's native database is read. Its registry reads and HTTP effects
            // are stored with the confirmation. The returned result has no values and no runs, and
            // it keeps the old lease version.
            var database = context.Host is InvoiceFormPascalHost ? NativeDatabase(context) : null;
            return new FormEventResult(lease.Id, new Dictionary<string, string>(),
                Array.Empty<PascalMessage>(), Array.Empty<HookRun>(), lease.Plan.Buttons(lease.Context))
            {
                Version = lease.Version,
                ConfirmationRequested = _confirmations.Issue(request, lease, failure.Question,
                    confirmation, database?.CepikReads, database?.RegistryReads, database?.HttpEffects,
                    reply, null, adapterState),
            };
        }
        // The parent saved by the hook is committed only after the transaction succeeded.
        RelatedParentVersion? saved = null;
        if (parentSave is not null)
            saved = CommitAfterAddParent(lease, context, parentSave);
        // There are pending changes when reports are queued or the draft holds rows, whether
        // counted or stored.
        var result = new FormEventResult(lease.Id,
            context.Values.ToDictionary(p => p.Key, p => p.Value), context.Messages.ToArray(), runs,
            lease.Plan.Buttons(context))
        {
            Version = lease.Version, RecordId = saved?.RecordId, SavedForm = saved,
            CloseRequested = saved?.CloseRequested ?? false, PrintDocument = saved?.PrintDocument,
            HostEffects = FormHostEffects.Project(context, true),
            HasPendingChanges = context.PendingReports.Count > 0
                || SourceFormDraft.Get(context) is { } pendingDraft
                && (pendingDraft.RowCount > 0 || pendingDraft.StoredRows.Count > 0),
        };
        // Without a reply the result asks the client to choose, and the lease keeps its old
        // context.
        if (reply is null)
        {
            return result with { SelectionRequested = _selections.Issue(request, lease, selection) };
        }

        // The child list is committed before the context. When the parent was saved,
        // CommitAfterAddParent has already handled the context, so lease.Commit is skipped.
        if (changedChildState is not null)
            lease.CommitChildList(source.SourceIdentity, changedChildState);
        if (parentSave is null) lease.Commit(context);
        return result;
    }

    /// <summary>
    /// The onafteradd declaration of a child table: SaveForm() saves the parent; a function name
    /// runs in every parent script that declares it and in the table's own script when that
    /// declares it. No declaration runs nothing.
    /// </summary>
    private WdbAfterAddPlan WdbAfterAddScripts(FormSessions.Lease lease, LegacyFormShowTable source)
    {
        var hook = source.QueryAttributes.GetValueOrDefault("onafteradd", "").Trim();
        if (hook.Length == 0) return new([], null);
        if (SourceTableActions.SavesParent(hook)) return new([], null, true);
        var name = hook.TrimStart('%');
        if (!FormCatalog.ValidIdentifier(name))
            throw new ApiException(422, "child_afteradd_unsupported", "Deklaracja onafteradd wymaga obsługi źródłowej komendy lub sygnatury.");
        // Each plan script is narrowed to this hook and kept only when it declares a signature for
        // it.
        FormPreparedScript[] parents = [.. lease.Plan.Scripts
            .Select(script => script with { Script = script.Script.ForHooks([name]) })
            .Where(script => script.Script.HookSignatures.ContainsKey(name))];
        FormPreparedScript? child = null;
        if (SourceChildMenuActions.Script(source) is { Length: > 0 } file)
        {
            // The child script is resolved from the form's module and kept only when it declares
            // the hook.
            var prepared = _childPascal.Prepare(_catalog.ResolveScript(lease.Plan.Form.Module, file), [name]);
            if (prepared.HookSignatures.ContainsKey(name)) child = new(file, prepared);
        }
        // A function name found in no script is refused with 422 rather than silently skipped.
        if (parents.Length == 0 && child is null)
            throw new ApiException(422, "child_afteradd_missing", "Nie znaleziono źródłowej funkcji onafteradd: " + name);
        return new(parents, child);
    }

    /// <summary>
    /// The after-add natives of one selection: fafteradd's assignee writes are scoped to this
    /// parent on the given host (SourceAssigneeScope of FormService.SourceWriteScopes).
    /// </summary>
    private static void BindAfterAddNatives(FormSessions.Lease lease, LegacyFormShowTable source,
        SourceFormDraft? draft, PascalExecutionContext context, NativeConfirmationSessions.Reply? confirmation,
        string parentTable, PascalExecutionContext callerContext, PascalDatabaseHost database)
        => AfterAddScope(lease, source, draft, context, confirmation, parentTable)
            .ScopeAssigneeWrites(callerContext, database);

    /// <summary>
    /// The work card's InputBox from fafteradd: answered from the confirmation replay, or handed
    /// to the client as a question.
    /// </summary>
    private static string WorkCardInputBox(FormSessions.Lease lease, LegacyFormShowTable source,
        SourceFormDraft? draft, PascalExecutionContext context, NativeConfirmationSessions.Reply? confirmation,
        string parentTable, IReadOnlyList<object> args)
        => AfterAddScope(lease, source, draft, context, confirmation, parentTable).AnswerInputBox(args);

    /// <summary>
    /// A fresh scope is built on every call, so BindAfterAddNatives and WorkCardInputBox each see
    /// the current lease, draft, confirmation and parent table.
    /// </summary>
    private static SourceAssigneeScope AfterAddScope(FormSessions.Lease lease, LegacyFormShowTable source,
        SourceFormDraft? draft, PascalExecutionContext context, NativeConfirmationSessions.Reply? confirmation,
        string parentTable)
        => new() { lease = lease, source = source, draft = draft, context = context, confirmation = confirmation, parentTable = parentTable };

    /// <summary>
    /// Must run inside the caller's transaction, because a throw here rolls back the selection
    /// write too. Returns null when no hook is declared, and an outcome with SavedParent for
    /// SaveForm(). Otherwise it returns an outcome whose child state is set only when an
    /// initialized child list was rerun.
    /// </summary>
    private async Task<WdbAfterAddOutcome?> RunWdbAfterAddAsync(
        FormSessions.Lease lease, LegacyFormShowTable source, WdbAfterAddPlan scripts,
        PascalExecutionContext context, SourceFormDraft? draft,
        NativeConfirmationSessions.Reply? confirmation, DbConnection c, DbTransaction tx,
        ConnectionInfo info, LicenseStatus license, IReadOnlyList<long> materializedIds,
        PascalExecutionContext? caller, Dictionary<string, string> parent,
        Dictionary<string, Dictionary<string, string>> before, bool workCardInput,
        List<HookRun> runs, CancellationToken ct)
    {
        if (scripts.SaveParent)
        {
            // The SaveForm() path saves the parent directly and runs no script.
            var saved = await SaveAfterAddParentAsync(lease, context, c, tx, info, license, ct,
                draft, materializedIds, confirmation, caller, null, false);
            return new WdbAfterAddOutcome(null, saved);
        }
        if (scripts.Parents.Count == 0 && scripts.Child is null) return null;

        ChildListState? changedChildState = null;
        var childTable = source.ParentLink.ChildTable;
        // One write policy restricts both the parent database and the child host.
        var writePolicy = await PrepareChildCallbackAsync(license, info, ct, lease, context, c, tx, null, before,
            draft, source, parent, false, false);
        var parentHost = AttachNativeHost(lease.Plan, context, c, tx, info, lease.Scope.RecordId,
            ct, license, null, null, false, null);
        var parentDatabase = NativeDatabase(context);
        parentDatabase.RestrictWrites(writePolicy);
        var parentTable = lease.Plan.Form.Table;
        BindAfterAddNatives(lease, source, draft, context, confirmation, parentTable,
            context, parentDatabase);
        // The context host is wrapped for the hook, and the finally block restores parentHost even
        // on throw. The InputBox handler exists only for the work-card case.
        context.Host = new WdbAfterAddHost(parentHost, parentDatabase, false, false,
            workCardInput
                ? new Func<IReadOnlyList<object>, string>(args =>
                    WorkCardInputBox(lease, source, draft, context, confirmation, parentTable, args))
                : null,
            "onafteradd");
        try
        {
            // The key exists here because an empty declaration has already returned.
            var hookName = source.QueryAttributes["onafteradd"].Trim().TrimStart('%');
            // The table's own script runs before any parent script.
            if (scripts.Child is { } child)
            {
                var childListState = lease.ChildList(source.SourceIdentity);
                // A rerun against an initialized list is refused with 409 when that list's script
                // fingerprint no longer matches.
                if (childListState is not null &&
                    childListState.Fingerprint != ChildScriptFingerprint(source, child.Script))
                {
                    throw new ApiException(409, "child_initialize_changed",
                        "Skrypt zainicjalizowanej tabeli zmienił się. Otwórz formularz ponownie.");
                }
                // An initialized list reuses a clone of its own context. Otherwise a fresh "List"
                // context shares the parent's login, clock and variables.
                var childContext = childListState is not null
                    ? FormSessions.Clone(childListState.Context, "0", "List")
                    : new PascalExecutionContext(new Dictionary<string, string>(),
                        "0", childTable, "List")
                    {
                        LoginIdentity = context.LoginIdentity,
                        LocalNow = context.LocalNow,
                        Variables = context.Variables,
                        VariablesReadKeys = context.VariablesReadKeys,
                        Cancellation = ct,
                    };
                var childHost = new NavigationPascalHost(childContext,
                    c, tx, info, [], true, ct, null, null, _configuration, license, null, null, null, null, 200)
                    { ParentControls = parentHost };
                // A draft binds the child host to the private list rows under the draft's relation
                // id.
                if (draft is not null) childHost.BindPrivateListDraft(
                    childTable, draft.Table(source).RelationField, draft.RelationId);
                childHost.RestrictWrites(writePolicy);
                BindAfterAddNatives(lease, source, draft, context, confirmation, parentTable,
                    childContext, childHost.Database);
                childContext.Host = new WdbAfterAddHost(childHost, parentDatabase, true,
                    license.Developer, null, "onafteradd");
                var signature = child.Script.HookSignatures[hookName];
                var beforeMessages = childContext.Messages.Count;
                // A hook that declares parameters is called with one empty string, and a hook
                // without parameters gets none.
                var childResult = child.Script.Execute(hookName, childContext,
                    signature.Parameters.Count == 0 ? [] : [""]);
                runs.Add(new(hookName, child.Name, childResult.Result));
                // The child and parent native databases must both be completed before the result
                // is trusted.
                RequireCompletedNativeDatabase(childContext);
                RequireCompletedNativeDatabase(context);
                // A result of "false", in any case, rejects the choice. Only messages produced
                // after this run started are shown, and the throw rolls back the transaction.
                if (childResult.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    throw ApiUserMessages.HookRejected(
                        childContext.Messages.Skip(beforeMessages),
                        "Funkcja onafteradd tabeli zablokowała wybór. Zmiany wycofano.");
                }
                context.Messages.AddRange(childContext.Messages);
                // A refresh requested by the child host is forwarded to the parent as
                // RefreshAllTables.
                if (childHost.Refresh)
                    parentHost.Invoke("RefreshAllTables", Array.Empty<object>());
                if (childListState is not null)
                {
                    // The new child state carries the context after the run and is validated
                    // against the lease, not committed yet.
                    changedChildState = childListState with { Context = childContext };
                    lease.ValidateChildList(source.SourceIdentity, changedChildState);
                }
            }
            // Parent scripts run in plan order on the parent context, and the first "false" stops
            // the loop.
            foreach (var prepared in scripts.Parents)
            {
                var signature = prepared.Script.HookSignatures[hookName];
                var beforeMessages = context.Messages.Count;
                var result = prepared.Script.Execute(hookName, context,
                    signature.Parameters.Count == 0 ? [] : [""]);
                runs.Add(new(hookName, prepared.Name, result.Result));
                if (result.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    throw ApiUserMessages.HookRejected(
                        context.Messages.Skip(beforeMessages),
                        "Funkcja onafteradd zablokowała wybór. Zmiany wycofano.");
                }
            }
            // The plain host is restored before the completion check and field validation.
            context.Host = parentHost;
            RequireCompletedNativeDatabase(context);
            lease.Plan.ValidateFields(context);
            // Every row recorded in before must still exist after the hook. The draft-read path
            // checks all keys in one call; otherwise each key is checked against the draft or the
            // saved parent.
            if (draft is not null && source.ParentLink.DraftRead is not null)
            {
                await _database.RequireDraftReadChildrenAsync(c, tx, info, source, context,
                    draft.RelationId, before.Keys.ToArray(), ct);
            }
            else
            {
                foreach (var key in before.Keys)
                {
                    if (draft is not null)
                        await RequireSourceDraftRowAsync(source, key, context, draft, c, tx, info, ct);
                    else
                        await RequireChildRowAsync(source, lease.Scope.RecordId, key, parent, c, tx, info, ct,
                            SourceNavigationFormIdentity.ParentValue(lease.Context));
                }
            }
            FormSessions.ValidateState(context);
            return new WdbAfterAddOutcome(changedChildState, null);
        }
        finally
        {
            context.Host = parentHost;
        }
    }
}
