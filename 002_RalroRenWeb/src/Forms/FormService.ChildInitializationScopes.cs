/*
 * Holds the per-operation state that FormService uses for three child-table operations: importing
 * rows into a child table, running a child list's foninitialize script, and editing one cell of a
 * child row inline. Each operation fills a scope object with the session lease, the show-table
 * source, the license and the Pascal context. Its instance methods are then handed to the database
 * and script layers as predicates, callbacks or write validators. During initialization, the
 * script's SQL writes are passed to ChildInitializationWrites.ValidateWrite, and rows left in its
 * before map are re-read afterwards for change reports and audit entries. For inline edits, the
 * child list and the saved parent are committed to the session lease only after the database call
 * returns.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Per-batch state for importing child rows: which columns may be written, the parent's values,
    /// the transaction and the hook results collected so far. IsUnknownField and NormalizeValue
    /// match the signatures of the unknownField and normalizeValue delegate fields.
    /// </summary>
    private sealed class ChildImportRows
    {
        /// <summary>
        /// Columns that receive a default value; IsWritable rejects any field named here, so
        /// imported data is not written to them through it.
        /// </summary>
        public Dictionary<string, object?> defaults;
        public HashSet<string> writableColumns;
        public Dictionary<string, Column> physical;
        /// <summary>
        /// Null when the import runs without an explicit transaction; it is passed unchanged to the
        /// row lookups.
        /// </summary>
        public DbTransaction? tx;
        public Dictionary<string, string> parent;
        /// <summary>
        /// Every hook that ran is appended here with its result, including one that vetoes the
        /// batch, because the run is recorded before the veto check.
        /// </summary>
        public List<HookRun> runs;
        public Dictionary<string, FormField> fields;
        public ChildImportScope batch;
        public Func<string, bool> unknownField;
        public Func<KeyValuePair<string, string>, string> normalizeValue;

        public ChildImportRows()
        {
        }

        /// <summary>
        /// A field is writable only if all conditions hold: persisted, editable, rules enabled, not
        /// the id, no default, listed as writable, present in the physical table, and not using a
        /// managed editor, one of the listed editors or a blob type. Example: a field with Editor
        /// "select" is rejected even when its column exists and is writable. A null field returns
        /// false before any member is read.
        /// </summary>
        internal bool IsWritable(FormField field) =>
            field is not null && field.Persist && !field.ReadOnly && field.Rules.Enabled &&
            field.Name != "id" && !defaults.ContainsKey(field.Name) &&
            writableColumns.Contains(field.Name) &&
            physical.ContainsKey(field.Name) &&
            !SourceScalarEditors.Managed(field.Editor) &&
            field.Editor is not ("password" or "file" or "image" or "select" or "selectedit" or "checklist") &&
            !SourceBinaryFields.Blob(field.Type);

        /// <summary>
        /// Without a named draft the row must belong to the child table under the parent, using
        /// relationId for a draft and parentId otherwise; with a named draft the row is looked up
        /// in that draft. The ref parameter is only read, and the returned task is not awaited
        /// here.
        /// </summary>
        internal Task RequireRowAsync(string rowId, ref ChildImportConnection database) =>
            batch.namedDraft is null
                ? batch.service.RequireChildRowAsync(
                    batch.source,
                    batch.isDraft ? batch.relationId : batch.parentId,
                    rowId,
                    parent,
                    database.connection,
                    tx,
                    database.info,
                    database.token,
                    SourceNavigationFormIdentity.ParentValue(batch.lease.Context))
                : batch.service.RequireSourceDraftRowAsync(
                    batch.source,
                    rowId,
                    batch.context,
                    batch.namedDraft,
                    database.connection,
                    tx,
                    database.info,
                    database.token);

        internal void RunHook(int index, params object?[] args)
        {
            // The tuple's script is null when the form has none for that event; then nothing
            // executes, but the native-database check at the end still runs.
            var (eventName, script) = batch.hooks[index];
            if (script != null)
            {
                var signature = script.Script.HookSignatures[eventName];
                // The argument count follows the hook's declared signature: none for a
                // zero-argument hook, otherwise the caller's args. When the caller passed none,
                // one empty string is supplied per declared argument. Example: a two-argument hook
                // called without args receives ["", ""]. Non-empty args are passed as given.
                object?[] values = signature.ArgumentCount == 0
                    ? []
                    : args.Length == 0
                        ? Enumerable.Repeat((object?)"", signature.ArgumentCount).ToArray()
                        : args;
                var result = script.Script.Execute(eventName, batch.context, values);
                runs.Add(new HookRun(eventName, script.Name, result.Result));
                // A result of "false" in any letter case vetoes the import; the error message
                // tells the user that the whole batch was withdrawn.
                if (result.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    throw batch.import.Invalid(
                        "child_import_veto",
                        $"Funkcja {eventName} przerwała import. Wycofano całą partię.");
                }
            }

            // Runs after every call, including when no script was attached to the event.
            RequireCompletedNativeDatabase(batch.context);
        }

        internal bool IsUnknownField(string name) => !fields.ContainsKey(name);

        /// <summary>
        /// The field is looked up with the dictionary indexer, so a key absent from fields throws
        /// KeyNotFoundException; IsUnknownField answers that case.
        /// </summary>
        internal string NormalizeValue(KeyValuePair<string, string> pair) => SourceFieldRules.NormalizeValue(fields[pair.Key], pair.Value);
    }

    // One import batch: its table, parent or draft, session context and the before, row and done
    // hooks (script null when the form has none).
    private sealed class ChildImportScope
    {
        public FormService service = null!;
        public FormSessions.Lease lease = null!;
        public LegacyFormShowTable source = null!;
        public SourceTableImport import = null!;
        public PascalExecutionContext context = null!;
        /// <summary>
        /// Selects the id RequireRowAsync passes as the parent: relationId when true, parentId when
        /// false.
        /// </summary>
        public bool isDraft;
        public string parentId = null!;
        public string relationId = null!;
        /// <summary>
        /// When set, rows are checked against this named draft instead of the parent's child table.
        /// </summary>
        public SourceFormDraft? namedDraft;
        /// <summary>
        /// Indexed by position in RunHook; each entry pairs an event name with its prepared script.
        /// </summary>
        public (string, FormPreparedScript?)[] hooks = null!;
    }

    // The connection an import batch runs on.
    private struct ChildImportConnection
    {
        public DbConnection connection;
        public ConnectionInfo info;
        public CancellationToken token;
    }

    /// <summary>
    /// Inputs and results of one foninitialize run for a child list. selectionParentContext and
    /// allowsForm are filled during the run.
    /// </summary>
    private sealed class ChildInitializationScope
    {
        public SourceChildPreviewRequest request;
        public FormSessions.Lease lease;
        public LegacyFormShowTable source;
        public FormService service;
        public string module;
        public string key;
        public string file;
        public LicenseStatus license;
        /// <summary>
        /// "0" marks a parent document that has not been saved yet; both the run and the write
        /// validation branch on it.
        /// </summary>
        public string parentId;
        public FormSessionScope scope;
        public PascalExecutionContext context;
        public PascalPreparedScript script;
        /// <summary>
        /// Set only when the script asked for a last-modified selection; it then holds a cloned
        /// parent context carrying the copied requests.
        /// </summary>
        public PascalExecutionContext? selectionParentContext;
        public ChildListState state;
        /// <summary>
        /// Assigned from AllowsForm the first time a navigation form is resolved, then reused.
        /// </summary>
        public Func<XmlForm, bool> allowsForm;

        public ChildInitializationScope()
        {
        }

        internal bool MatchesSource(LegacyFormShowTable t) => t.SourceIdentity == request.SourceIdentity;

        /// <summary>
        /// Handles a child list whose initialization script is absent. The list is dropped from the
        /// session, and the error is recorded when an error sink is configured. No rows are
        /// returned; a developer license gets a notice carrying the message, and other licenses get
        /// an empty notice list.
        /// </summary>
        internal ChildInitialization MissingScript(string message)
        {
            lease.RemoveChildList(source.SourceIdentity);
            service._errors?.RecordMissingChildScript(module, key, source.Name, file, message);
            return new(
                [],
                license.Developer
                    ? [new(
                        "pascal-file-missing",
                        message)
                      {
                        Notice = true
                      }]
                    : []);
        }

        internal bool AllowsForm(XmlForm f) => service.ProgramAllows(f.Module, f.Table, license);
    }

    /// <summary>
    /// Runs a child list's foninitialize script on the caller's connection and transaction;
    /// warehouse switches on the extra warehouse-list access checks and write validation.
    /// </summary>
    private sealed class ChildInitializationRun
    {
        public bool warehouse;
        public ChildInitializationScope initialization;

        public ChildInitializationRun()
        {
        }

        /// <summary>
        /// Returns true on every path that does not throw; rejection or missing access surfaces as
        /// an exception.
        /// </summary>
        internal async Task<bool> InitializeAsync(
            DbConnection c,
            DbTransaction tx,
            ConnectionInfo info,
            CancellationToken token)
        {
            // ValidateWrite reads the connection, transaction, parent and before maps from this
            // object, so they are set here before the host is given the validator.
            var writes = new ChildInitializationWrites
            {
                run = this,
                c = c,
                tx = tx,
                info = info,
                token = token
            };
            initialization.service.RequireProgramAccess(initialization.lease.Plan.Form, initialization.license);
            // A saved parent is loaded through ChildParentAsync. An unsaved one (id "0") has no
            // row, so the form scope, resource-planner context and child table are checked first,
            // and the parent starts as a copy of the session context values.
            if (initialization.parentId != "0")
            {
                writes.parent = await initialization.service.
                    ChildParentAsync(initialization.lease, initialization.source, c, tx, info, token, true);
            }
            else
            {
                await initialization.service._database.RequireFormScopeAsync(
                    c,
                    tx,
                    info,
                    initialization.module,
                    initialization.key,
                    initialization.parentId,
                    initialization.scope,
                    token);
                await initialization.service.RequireResourcePlannerContextAsync(
                    initialization.lease.Context,
                    initialization.lease.Plan.Form,
                    c,
                    tx,
                    info,
                    token,
                    !IsReadOnlyForm(initialization.lease.Context));
                await initialization.service._database.
                    RequireTableAllowedAsync(initialization.source.ParentLink.ChildTable, token, true);
                writes.parent = initialization.lease.Context.Values.ToDictionary(p => p.Key, p => p.Value);
            }

            // Session values are laid over the parent, so a value edited in the open form wins
            // over the stored one. Example: stored status "A" and session status "B" leave "B" in
            // parent. For an unsaved parent this rewrites the same values.
            foreach (var keyValuePair in initialization.lease.Context.Values)
            {
                writes.parent[keyValuePair.Key] = keyValuePair.Value;
            }

            // before starts empty and policy unset. ValidateWrite builds the policy on the first
            // ordinary write and hands it before. The rows left in before afterwards are the ones
            // reported and audited below.
            writes.before = [];
            writes.policy = null;
            var host = new NavigationPascalHost(
                initialization.context,
                c,
                tx,
                info,
                [],
                true,
                token,
                null,
                null,
                initialization.service._configuration,
                initialization.license);
            // The warehouse list requires access to its fixed module and tables, and a navigation
            // item that still offers warehouse maintenance. Otherwise the run stops with 409
            // before the script executes.
            if (warehouse)
            {
                SourceFormProgramAccess.Require(
                    initialization.service._configuration,
                    initialization.service._programs,
                    initialization.license,
                    "03_magazyn",
                    "dk_dokumenty",
                    "dk_magazyn_lista",
                    "dk_magazyn_lista_kat_rel");
                var warehouseItem = (initialization.service._navigation ?? new NavigationCatalog(initialization.service._configuration)).
                    GetCurrent("03_magazyn", "menu1", "item2");
                if (!NavigationListActionService.HasWarehouseMaintenance(warehouseItem))
                {
                    throw new ApiException(
                        409,
                        "warehouse_list_scope",
                        "Źródło listy dokumentów magazynowych zmieniło się. Sprawdź przypisanie skryptu inicjalizacji.");
                }

                await initialization.service._database.
                    RequireWarehouseListAccessAsync(c, tx, info, warehouseItem, token);
            }

            // Installed before the script runs, so writes the host reports reach ValidateWrite.
            host.RestrictWrites(writes.ValidateWrite);
            if (initialization.lease.Plan.NativeHost)
            {
                // The native host is given a clone of the lease context rather than the lease
                // context itself.
                var context1 = FormSessions.Clone(initialization.lease.Context);
                host.ParentControls = initialization.service.AttachNativeHost(
                    initialization.lease.Plan, context1, c, tx, info, initialization.parentId, token, initialization.license);
            }

            initialization.context.Host = new ChildButtonHost(host, initialization.context, true);
            // Source variables are populated only when the script reads database variables,
            // statically or dynamically.
            if (initialization.script.DatabaseVariableKeys.Count > 0 || initialization.script.RequiresDynamicDatabaseVariables)
            {
                host.PopulateSourceVariables();
            }

            // Captured before the script runs and passed to each RecordAsync call below.
            var audit = await LegacyRecordAudit.CaptureAsync(
                c, tx, info.Database, token: token);
            var text = SourceListInvocation.Execute(initialization.script, "foninitialize", initialization.context, "");
            RequireCompletedNativeDatabase(initialization.context);
            // The script returns "false" in any letter case to refuse opening the table; this
            // fails with 422, after the native-database check.
            if (text.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiException(
                    422,
                    "child_initialize_rejected",
                    $"foninitialize zablokował otwarcie tabeli: {initialization.source.Name}");
            }

            // The selection requests are copied onto a clone of the parent context, which is
            // validated and kept on the scope.
            if (host.LastModifiedSelectionRequested)
            {
                initialization.selectionParentContext = FormSessions.Clone(initialization.lease.Context);
                SourceLastModifiedSelection.CopyRequests(
                    initialization.context,
                    initialization.selectionParentContext,
                    initialization.lease.Plan.Layout);
                FormSessions.ValidateState(initialization.selectionParentContext);
            }

            initialization.lease.ValidateChildList(initialization.source.SourceIdentity, initialization.state);
            // A navigation form is resolved only when rows were written, using the variant key
            // "table:variant". With no writes, xmlForm stays null and the loop below has nothing
            // to visit.
            var xmlForm = writes.before.Count != 0
                ? initialization.service._catalog.ResolveNavigationForm(
                    initialization.module,
                    initialization.source.ParentLink.ChildTable,
                    $"{initialization.source.ParentLink.ChildTable}:{LegacyChildActions.Variant(
                        initialization.source,
                        null,
                        false)}",
                    initialization.allowsForm ??= initialization.AllowsForm)
                : null;
            // Each touched row is re-read, and a row that disappeared meanwhile fails with 409. A
            // change report is appended only when a form was resolved and the comparison yields
            // text. The audit entry uses the form's variant or "default" and flags whether the
            // row's stored version changed.
            foreach (var entry in writes.before)
            {
                var current = await ReadRecord(
                        c,
                        tx,
                        info.Database,
                        initialization.source.ParentLink.ChildTable,
                        entry.Key,
                        false,
                        token) ?? throw new ApiException(
                        409,
                        "child_initialize_row",
                        "Pozycja zniknęła podczas inicjalizacji.");
                if (xmlForm is not null)
                {
                    string changes = LegacyChangeReports.Changes(
                        xmlForm,
                        entry.Value,
                        current);
                    if (changes.Length > 0)
                    {
                        await LegacyChangeReports.AppendAsync(
                                c,
                                tx,
                                info.Database,
                                initialization.service._database.AdministrationUser,
                                xmlForm.Table,
                                entry.Key,
                                changes,
                                xmlForm.Variant,
                                token);
                    }
                }

                await LegacyRecordAudit.RecordAsync(
                        c,
                        tx,
                        info.Database,
                        audit,
                        initialization.service._database.AdministrationUser,
                        initialization.scope.BranchId,
                        initialization.source.ParentLink.ChildTable,
                        entry.Key,
                        xmlForm?.Variant ?? "default",
                        false,
                        Version(entry.Value) != Version(current),
                        token);
            }

            return true;
        }
    }

    /// <summary>
    /// Write gate for the initialization script, shared by the host callback and the run.
    /// </summary>
    private sealed class ChildInitializationWrites
    {
        public Action<string>? policy;
        public DbConnection c;
        public DbTransaction tx;
        public ConnectionInfo info;
        public Dictionary<string, string> parent;
        public Dictionary<string, Dictionary<string, string>> before;
        public CancellationToken token;
        public ChildInitializationRun run;

        public ChildInitializationWrites()
        {
        }

        /// <summary>
        /// Checks run in a fixed order. A read-only license or form rejects everything, and
        /// update-marker statements need only the system updates program. Warehouse runs validate
        /// through the warehouse rules, an unsaved parent rejects other writes, and the rest go
        /// through the child write policy.
        /// </summary>
        internal void ValidateWrite(string sql)
        {
            if (run.initialization.license.ReadOnly || IsReadOnlyForm(run.initialization.lease.Context))
            {
                throw ReadOnlyFormFailure();
            }

            if (WarehouseListWrites.UpdateMarker(run.initialization.context, sql))
            {
                SourceFormProgramAccess.Require(
                    run.initialization.service._configuration,
                    run.initialization.service._programs,
                    run.initialization.license,
                    "00_system",
                    "dk_updates");
                return;
            }

            if (run.warehouse)
            {
                WarehouseListWrites.Validate(run.initialization.context, sql);
                return;
            }

            if (run.initialization.parentId == "0")
            {
                throw new ApiException(
                    422,
                    "child_initialize_parent",
                    "foninitialize nie zapisuje pozycji niezapisanego dokumentu.");
            }

            // The policy is prepared on the first ordinary write by blocking on the async
            // preparation, then reused for later statements; before is handed to it.
            policy ??= run.initialization.service.
                PrepareChildCallbackAsync(
                    run.initialization.license, info, token, run.initialization.lease, null!,
                    c, tx, null, before, null, run.initialization.source, parent, false, false).GetAwaiter().GetResult();
            policy(sql);
        }
    }

    /// <summary>
    /// Edits one numeric cell of a saved child row inline: without a version it reads the cell and
    /// its version; with one it writes the value, runs the table's and the parent's inline hooks,
    /// saves the parent and commits the child list and the parent to the session.
    /// </summary>
    internal async Task<ChildInlineResult> ChildInlineAsync(string module, string key, string id,
        ChildInlineRequest request, CancellationToken ct)
    {
        // Both the parent id and the row id are validated before any license or session work.
        ValidateId(id);
        ValidateId(request.RecordId);
        var license = await RequireLicense(ct);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        RequireProgramAccess(lease.Plan.Form, license);
        // A null version means a read, which stays allowed for read-only licenses and forms; only
        // writes are refused here.
        if (request.Version is not null && (license.ReadOnly || IsReadOnlyForm(lease.Context)))
            throw ReadOnlyFormFailure();
        // parentContext is a clone taken now and is what CommitAfterAddParent later receives. The
        // source must match exactly one show table: none gives 404, and several make
        // SingleOrDefault throw InvalidOperationException.
        var inline = new ChildInlineScope
        {
            request = request, service = this, lease = lease, license = license, module = module, key = key,
            parentId = id, scope = scope, parentContext = FormSessions.Clone(lease.Context),
            source = lease.Plan.Layout.ShowTables.SingleOrDefault(table => table.SourceIdentity == request.SourceIdentity)
                ?? throw new ApiException(404, "child_source_missing", "Nie znaleziono tabeli pozycji formularza.")
        };
        inline.matchesField = inline.MatchesField;
        inline.allowsForm = inline.AllowsForm;
        // The requested field must be a declared column of the source, matched by exact,
        // case-sensitive name; otherwise the inline edit is disabled.
        inline.declared = inline.source.Columns.SingleOrDefault(inline.matchesField) ?? throw SourceChildInline.Disabled();
        // SaveInlineCellAsync serves both paths; only the write path goes through MutateAsync and
        // the session commits below.
        if (request.Version is null)
            return await _database.QueryAsync(inline.SaveInlineCellAsync, ct);
        var result = await _database.MutateAsync(_configuration, inline.SaveInlineCellAsync, true, ct);
        // The child list and the saved parent reach the session only after the commit.
        if (inline.savedList is not null) lease.CommitChildList(inline.source.SourceIdentity, inline.savedList);
        // When a parent was saved, the returned Parent is replaced by the result of committing it
        // to the lease.
        return inline.savedParent is null ? result
            : result with { Parent = CommitAfterAddParent(lease, inline.parentContext, inline.savedParent) };
    }

    /// <summary>The cell that one inline edit reads and writes.</summary>
    private sealed class ChildInlineCell
    {
        public ChildInlineScope owner = null!;
        public Dictionary<string, string> parent = null!;
        public LegacyFormShowTableColumn visible = null!;
        public string fieldName = "";
        public string id = "";
        public string parentHook = "";
        /// <summary>
        /// Serialized to JSON as the "$scripts" entry of the version, so any change to these pairs
        /// changes it.
        /// </summary>
        public KeyValuePair<string, string>[] scripts = [];
        /// <summary>
        /// Added as the "$source" entry of the version.
        /// </summary>
        public string sourceVersion = "";

        /// <summary>
        /// Case-insensitive, so a field "Qty" matches a fieldName of "qty"; MatchesColumn compares
        /// the same way.
        /// </summary>
        internal bool MatchesField(FormField field) => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase);

        internal bool MatchesColumn(Column column) => column.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Restricts the form's prepared script to the hooks named in parentHook.
        /// </summary>
        internal PascalPreparedScript ParentHookScript(FormPreparedScript script) => script.Script.ForHooks(parentHook);

        /// <summary>
        /// The row's version covers the row, the table's source declaration and the scripts' hashes,
        /// so a change to any of them sends the client back to reopen the editor.
        /// </summary>
        internal string Version(Dictionary<string, string> record) =>
            StoredVersion(new Dictionary<string, string?>(record!, StringComparer.OrdinalIgnoreCase)
            {
                ["$source"] = sourceVersion,
                ["$scripts"] = System.Text.Json.JsonSerializer.Serialize(scripts)
            });
    }

    private sealed partial class ChildInlineScope
    {
        public ChildInlineRequest request;
        public FormService service;
        public FormSessions.Lease lease;
        public LegacyFormShowTable source;
        public PascalExecutionContext parentContext;
        public LicenseStatus license;
        public string module;
        public LegacyFormShowTableColumn declared;
        public string parentId;
        public string key;
        public FormSessionScope scope;
        public ChildListState savedList;
        public AfterAddParentSave savedParent;
        public Func<LegacyFormShowTableColumn, bool> matchesField;
        public Func<XmlForm, bool> allowsForm;

        public ChildInlineScope()
        {
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison, unlike the case-insensitive matching in
        /// ChildInlineCell.
        /// </summary>
        internal bool MatchesField(LegacyFormShowTableColumn column) => column.Name == request.Field;

        /// <summary>
        /// Matches by source identity rather than by name, so it finds the declared column even
        /// where names differ only in case.
        /// </summary>
        internal bool MatchesDeclared(LegacyFormShowTableColumn column) => column.SourceIdentity == declared.SourceIdentity;

        internal bool AllowsForm(XmlForm form) => service.ProgramAllows(form.Module, form.Table, license);
    }
}
