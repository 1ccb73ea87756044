/*
 * Holds the per-request state objects that the navigation list service uses to refresh a list and
 * to run a calendar import. ListRefreshRun covers one list refresh. RunRefreshHooksAsync checks
 * the licence and module access and binds a Pascal execution context and host to the current
 * connection. It then prepares the list's first script and runs its initialize and refresh hooks,
 * recording each outcome through AddReport. PresentCellsAsync and RunButtonRefreshAsync later
 * reuse the same prepared script and context. ListRefreshConnection lets the host read selected
 * groups on the refresh's own connection, and GoogleCalendarImportRun rechecks its source before
 * authorizing or running an import.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using System.Collections.Concurrent;
using System.Data.Common;
using ConnectionInfo = RalroRen.Web.Database.ConnectionInfo;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    private sealed partial class TaskListReminderQueue
    {
        /// <summary>
        /// Awaits the database call and stores the returned scope in reminderScope, replacing any
        /// earlier value.
        /// </summary>
        internal async Task QueueRemindersAsync() => reminderScope = await aira.aiqx.database.QueueTaskListRemindersAsync(connection, transaction, info, application, host.Database, context, aira.aiqx.configuration, token);
    }
    /// <summary>
    /// Mutable state for one refresh. RunRefreshHooksAsync sets context and scriptPlan, and
    /// RunListHook, PresentCellsAsync and RunButtonRefreshAsync read them, so it must run first.
    /// </summary>
    private sealed class ListRefreshRun
    {
        public NavigationListActionService service = null!;
        /// <summary>
        /// Filled only through AddReport, and only for unsupported or missing reports that are not
        /// notices.
        /// </summary>
        public List<NavigationListScriptWarning> warnings = null!;
        public List<ModuleLifecycleResult> reports = null!;
        public LicenseStatus? license;
        public string module = null!;
        public NavigationItem? definition;
        public UpdateInitialization? updateInitialization;
        public string menu = null!;
        public string item = null!;
        public PascalExecutionContext context = null!;
        public SourceThreadListWindow? threadWindow;
        public NavigationListActionRequest request = null!;
        /// <summary>
        /// When true, RunRefreshHooksAsync stops right after rebinding the host, adding no reports
        /// and running no hooks.
        /// </summary>
        public bool rereadingAfterRefresh;
        /// <summary>
        /// Only whether it has a value matters here: a value causes refreshSession to be created.
        /// </summary>
        public RefreshPolicy? refreshPolicy;
        public FormSessionScope? refreshSession;
        public NavigationItem sourceDefinition = null!;
        /// <summary>
        /// An earlier initialization result. When set, it is reported, and it also stops
        /// foninitialize from running again.
        /// </summary>
        public ModuleLifecycleResult? initialization;
        public PascalPreparedScript scriptPlan = null!;
        internal void AddReport(ModuleLifecycleResult report)
        {
            // Only unsupported or missing reports with at least one diagnostic are recorded, and
            // not when the first code ends in _refresh_write_required; they are logged as a 422
            // exception under "source/hook". If the recorder says it persisted the entry, its
            // receipt id is copied into ErrorId. A null recorder skips the step.
            if (report.Diagnostics.Count > 0 && report.Status is "unsupported" or "missing" && !report.Diagnostics[0].Code.EndsWith("_refresh_write_required", StringComparison.Ordinal) && service.diagnostics?.RecordException(new PascalRuntimeException(report.Diagnostics), "modules", report.Source + "/" + report.Hook, report.Diagnostics[0].Code, 422) is { Persisted: true } receipt) report = report with { ErrorId = receipt.Id };
            if (report.Status is "unsupported" or "missing" && !report.Notice) warnings.Add(DescribeScriptWarning(report));
            reports.Add(report);
        }
        /// <summary>
        /// Returns false only when fonrefresh runs and returns exactly "false". An absent hook, a
        /// failing hook or a failed preparation returns "" or reports the problem, and the result
        /// is true.
        /// </summary>
        internal async Task<bool> RunRefreshHooksAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, ApplicationLoginResult application, CancellationToken token)
        {
            var selection = new ListRefreshConnection(connection, transaction, info, token, this);
            LicenseStatus license = await service.licenses.StatusAsync(selection.token, false);
            this.license = license;
            // The access check runs before the product check, so a program-access failure surfaces
            // before the 422 unsupported error.
            SourceFormProgramAccess.Require(service.configuration, service.product, license, module, [definition!.Table]);
            if (service.product?.AllowsModule(module, license, true) == false)
                throw new ApiException(422, "navigation_item_unsupported", "Wybrana wersja programu nie udostępnia tej listy.");
            // Compares the initialization's scope by value with one built from the current
            // connection and login. For menu "m" and item "i" the key is "m/i". Any difference
            // gives 409.
            if (updateInitialization is not null && updateInitialization.Scope != new FormSessionScope(selection.info.ConnectedAt, application.User.Id, application.Branch?.Id, application.LoggedInAt, module, menu + "/" + item, "List"))
                throw new ApiException(409, "list_initialization_scope", "Połączenie lub użytkownik zmienił się podczas otwierania listy. Otwórz ją ponownie.");
            // Reuses the context prepared during update initialization. Otherwise it creates one
            // with record id "0" and mode "List" for the definition's table.
            context = updateInitialization?.Context ?? new PascalExecutionContext(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), "0", definition.Table, "List")
            {
                LoginIdentity = new PascalLoginIdentity(application.User.Id, application.Branch?.Id)
            };
            service.database.BindSourceListWindow(context, definition, threadWindow);
            var host = new NavigationPascalHost(context, selection.connection, selection.transaction, selection.info, Array.Empty<string>(), false, selection.token, null, null, service.configuration, license, null, null, null, null, 200)
            {
                Buffers = service.database.SourceBuffers,
                ListBannerAvailable = true
            };
            // Bound to selection, so group reads during script execution use this refresh's
            // connection, transaction and token.
            host.ReadSelectedGroups = selection.ReadSelectedGroups;
            // An existing NavigationPascalHost on a reused context is rebound rather than
            // replaced, so the context keeps its host object.
            if (context.Host is NavigationPascalHost existing) existing.Rebind(host);
            else context.Host = host;
            // Stored as the strings "true" or "false", because HostValues holds strings.
            context.HostValues["list:developer"] = license.Developer ? "true" : "false";
            if (rereadingAfterRefresh) return true;
            if (refreshPolicy.HasValue) refreshSession = RefreshSession(sourceDefinition, selection.info, application);
            if (initialization is not null) AddReport(initialization);
            // Each lifecycle message becomes one diagnostic at position 0,0 inside a single
            // unsupported report, and no script runs.
            if (definition.ListLifecycleDiagnostics.Count != 0)
            {
                AddReport(new("unsupported", module + "/" + item, "onrefresh", "", definition.ListLifecycleDiagnostics.Select(message => new PascalDiagnostic("list_lifecycle_unsupported", message, 0, 0)).ToArray(), Array.Empty<PascalMessage>()));
                return true;
            }
            if (definition.ListScripts.Count == 0)
            {
                AddReport(new("hook_absent", module + "/" + item, "fonrefresh", "", Array.Empty<PascalDiagnostic>(), Array.Empty<PascalMessage>()));
                return true;
            }
            // Only the first list script is used here and in RunListHook and PresentCellsAsync.
            NavigationScriptReference source = definition.ListScripts[0];
            // The script's own module must be configured and allowed, which is checked apart from
            // the list's module above.
            if (!ProgramSelection.ConfiguredModule(service.configuration, source.Module)
                || service.product?.AllowsModule(source.Module, license, false) == false)
            {
                AddReport(new("unsupported", source.Module + "/" + source.File, "fonrefresh", "", new[] { new PascalDiagnostic("list_script_program_restriction", "Wybrany program nie udostępnia źródłowego modułu skryptu listy.", 0, 0) }, Array.Empty<PascalMessage>()));
                return true;
            }
            try
            {
                scriptPlan = service.PrepareScript(definition, "fonrefresh", license, null);
                // foninitialize runs only when the request asks for it, no earlier initialization
                // exists and the prepared script declares it.
                if (request.Initialize && initialization is null && scriptPlan.ForHooks(["foninitialize"]).HookSignatures.ContainsKey("foninitialize")) RunListHook("foninitialize");
                // A read action stops after initialization and never calls fonrefresh.
                if (request.Action == "read") return true;
                return RunListHook("fonrefresh", "false") != "false";
            }
            catch (PascalRuntimeException exception)
            {
                // A source_missing diagnostic anywhere makes the status "missing". Every other
                // preparation failure is "unsupported".
                string status = exception.Diagnostics.Any(diagnostic => diagnostic.Code == "source_missing") ? "missing" : "unsupported";
                AddReport(new(status, source.Module + "/" + source.File, "prepare", "", exception.Diagnostics, Array.Empty<PascalMessage>()));
                return true;
            }
        }
        /// <summary>
        /// Failures never propagate. An absent hook or a PascalRuntimeException returns "" and is
        /// added as a report.
        /// </summary>
        internal string RunListHook(string hook, params string[] args)
        {
            NavigationScriptReference source = definition!.ListScripts[0];
            if (!scriptPlan.ForHooks([hook]).HookSignatures.ContainsKey(hook))
            {
                AddReport(new("hook_absent", source.Module + "/" + source.File, hook, "", Array.Empty<PascalDiagnostic>(), Array.Empty<PascalMessage>()));
                return "";
            }
            // Marks where this hook's messages begin, so the report carries only messages added
            // during this call.
            int messageStart = context.Messages.Count;
            try
            {
                string value = NavigationListActionService.ExecuteHook(scriptPlan, hook, context, args);
                AddReport(new("executed", source.Module + "/" + source.File, hook, value, Array.Empty<PascalDiagnostic>(), context.Messages.Skip(messageStart).ToArray()));
                return value;
            }
            catch (PascalRuntimeException exception)
            {
                AddReport(new("unsupported", source.Module + "/" + source.File, hook, "", exception.Diagnostics, Array.Empty<PascalMessage>()));
                return "";
            }
        }
        /// <summary>
        /// Runs synchronously and returns a completed task. Data comes back unchanged when there
        /// are no rows or RunRefreshHooksAsync has not set a script and context.
        /// </summary>
        internal Task<RowPreview> PresentCellsAsync(RowPreview data, CancellationToken token)
        {
            if (data.Rows.Count == 0 || scriptPlan is null || context is null) return Task.FromResult(data);
            using var presentation = OperationTrace.Measure("navigation.present-cells");
            Dictionary<string, int> columns = new(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first index when two columns share a name, ignoring case.
            for (int index = 0; index < data.Columns.Count; index++) columns.TryAdd(data.Columns[index], index);
            string[]? rowContexts = null;
            List<NavigationCellText> texts = new(data.CellText);
            HashSet<string> unavailable = new(StringComparer.OrdinalIgnoreCase);
            foreach (var field in definition!.Fields.Where(field => field.Visible))
            {
                string column = field.DataColumn ?? field.PhysicalColumn ?? field.Name;
                if (!columns.TryGetValue(column, out int position)) continue;
                // Field "a.b:c" gives hook "fongetcell_a_bgetc": dots become underscores, ":"
                // becomes "get" and "@" becomes "at".
                string hook = "fongetcell_" + field.Name.Replace('.', '_').Replace(":", "get").Replace("@", "at");
                if (!DeclaresAvailable(hook))
                {
                    // Falls back to the part after the last dot. "a.b:c" gives "fongetcell_bgetc".
                    // A name without a dot yields the same hook and is skipped.
                    string simple = field.Name[(field.Name.LastIndexOf('.') + 1)..];
                    string alternate = "fongetcell_" + simple.Replace(":", "get").Replace("@", "at");
                    if (alternate.Equals(hook, StringComparison.OrdinalIgnoreCase) || !DeclaresAvailable(alternate)) continue;
                    hook = alternate;
                }
                // Allocated only once some field has a hook. Each row's context string is then
                // built once and shared by all fields.
                rowContexts ??= new string[data.Rows.Count];
                // After a hook fails once, it is skipped for the remaining rows of this field.
                for (int row = 0; row < data.Rows.Count && !unavailable.Contains(hook); row++)
                {
                    token.ThrowIfCancellationRequested();
                    IReadOnlyList<object?> values = data.Rows[row];
                    // Joins every column as "name=value" followed by the "!@#" separator,
                    // formatting values with the invariant culture.
                    string rowContext = rowContexts[row] ??= string.Concat(data.Columns.Select((name, i) => name + "=" + Convert.ToString(values[i], System.Globalization.CultureInfo.InvariantCulture) + "!@#"));
                    try
                    {
                        // The hook receives the default display text, the row context and the
                        // field name as its three arguments.
                        string defaultValue = SourceListDisplay.Text(field, values[position], data, values, null, false);
                        string value = ExecuteHook(scriptPlan, hook, context, new[] { defaultValue, rowContext, field.Name });
                        // Text over 16384 characters is handled like a script failure: it is
                        // reported and the hook is disabled.
                        if (value.Length > 16384) throw new PascalRuntimeException([new PascalDiagnostic("list_cell_limit", "Tekst komórki przekroczył limit.", 0, 0)]);
                        // Replaces any earlier text for this cell, so each row and column pair
                        // keeps one entry.
                        texts.RemoveAll(cell => cell.Row == row && cell.Column.Equals(column, StringComparison.OrdinalIgnoreCase));
                        texts.Add(new(row, column, value));
                    }
                    catch (PascalRuntimeException exception)
                    {
                        unavailable.Add(hook);
                        NavigationScriptReference source = definition.ListScripts[0];
                        AddReport(new("unsupported", source.Module + "/" + source.File, hook, "", exception.Diagnostics, Array.Empty<PascalMessage>()));
                    }
                }
            }
            // Only CellText is replaced in the returned copy, and the rows themselves are
            // untouched.
            return Task.FromResult(data with { CellText = texts });
        }

        /// <summary>
        /// A hook counts only if the script both declares it and has a signature for it after
        /// preparation.
        /// </summary>
        internal bool DeclaresAvailable(string hook) => scriptPlan.ContainsHookDeclaration(hook) && scriptPlan.ForHooks([hook]).HookSignatures.ContainsKey(hook);

        /// <summary>
        /// Uses the context set by RunRefreshHooksAsync. A licence or module restriction becomes a
        /// report rather than an exception.
        /// </summary>
        internal async Task RunButtonRefreshAsync(ConnectionInfo info, ApplicationLoginResult application, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var status = await service.licenses.StatusAsync(token, false);
            license = status;
            if (!status.CanUse || !ProgramSelection.ConfiguredModule(service.configuration, "modules")
                || service.product?.AllowsModule("modules", status, false) == false)
            {
                AddReport(new("unsupported", "modules/refresh.pas", "buttonrefresh", "", new[] { new PascalDiagnostic("list_script_program_restriction", "Wybrany program lub jego licencja nie udostępnia globalnego skryptu odświeżania.", 0, 0) }, Array.Empty<PascalMessage>()));
                return;
            }
            var task = SourceThreadOperation.Current;
            // With no current operation the checkpoint is 0, and nothing is discarded later.
            var taskCheckpoint = task?.Checkpoint() ?? 0;
            var report = service.scripts.Execute(ModuleLifecycleEvent.ButtonRefresh, context, ModuleLifecycleReadOnlyHost.Capabilities, [definition!.Table]);
            // When the global script did not execute, entries the operation recorded after the
            // checkpoint are dropped.
            if (!report.Executed) task?.DiscardFrom(taskCheckpoint);
            AddReport(report);
        }
        /// <summary>
        /// This method and ReplaceDefinition both simply assign definition.
        /// </summary>
        internal void SetDefinition(NavigationItem resolved) => definition = resolved;
        internal void ReplaceDefinition(NavigationItem resolved) => definition = resolved;
        /// <summary>
        /// Calendar sync and contacts actions are always made selection-optional. For ImportujKursy
        /// it depends on resolving a reference entry. Every other action comes back unchanged.
        /// </summary>
        internal NavigationContextAction MarkSelectionOptional(NavigationContextAction action)
        {
            if (SourceGoogleCalendarSyncHost.SelectionOptional(sourceDefinition, action)
                || GoogleContactsListHost.Matches(sourceDefinition, action)) return action with { SelectionOptional = true };
            if (!action.Handler.Equals("ImportujKursy", StringComparison.OrdinalIgnoreCase)) return action;
            // A resolution failure leaves the action as it was instead of propagating.
            try { return action with { SelectionOptional = SourceReferenceListEntry.Resolve(sourceDefinition, action, service.scripts) is not null }; }
            catch (PascalRuntimeException) { return action; }
        }
    }
    /// <summary>
    /// Holds the connection arguments so the host's synchronous ReadSelectedGroups delegate can
    /// reach them.
    /// </summary>
    private sealed class ListRefreshConnection(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, RalroRen.Web.Database.ConnectionInfo info, System.Threading.CancellationToken token, ListRefreshRun run)
    {
        public System.Data.Common.DbConnection connection = connection;
        public System.Data.Common.DbTransaction transaction = transaction;
        public RalroRen.Web.Database.ConnectionInfo info = info;
        public System.Threading.CancellationToken token = token;
        public ListRefreshRun run = run;
        /// <summary>
        /// Blocks the calling thread until the asynchronous group read completes, using the run's
        /// definition and request panels.
        /// </summary>
        internal string ReadSelectedGroups() => SourceSelectedGroups.ReadAsync(connection, transaction, info, run.service.database, run.definition!, run.request.Panels, token).GetAwaiter().GetResult();
    }
    private sealed partial class GoogleCalendarImportRun
    {
        /// <summary>
        /// Snapshot of the list when the action started. current returns the catalog's present
        /// version for comparison.
        /// </summary>
        public NavigationItem list = null!;
        public Func<NavigationItem> current = null!;
        public NavigationListActionService service = null!;
        public NavigationScriptReference source = null!;
        public PascalHostCapabilities capabilities;
        public NavigationContextAction? action;
        public PascalPreparedScript script = null!;
        public Action? requireConfirmation;
        public SourceThreadListWindow? window;
        public NavigationContextRequest request = null!;
        public FormSessionScope scope;
        public LicenseStatus license = null!;
        public bool toggle;
        public Integrations.GoogleCalendarEventBatch? batch;
        public Func<DbConnection, DbTransaction, ConnectionInfo, FormSessionScope, CancellationToken, Task<bool>>? checkImport;
        public Func<DbConnection, DbTransaction, ConnectionInfo, FormSessionScope, CancellationToken, Task<GoogleCalendarImportCount>>? importEvents;
        /// <summary>
        /// Checks, in order, the list source, the script's source hashes, the optional confirmation
        /// and the thread window. Each mismatch throws.
        /// </summary>
        internal void RequireUnchangedSource()
        {
            if (!NavigationCatalog.SameSource(list, current())) throw SourceGoogleCalendarSyncHost.Invalid();
            var refreshed = service.scripts.PrepareList(source.Module, source.File, capabilities, [action!.Handler]);
            // The hash sets match only if their counts are equal and every original key maps to
            // the same value.
            if (refreshed.SourceHashes.Count != script.SourceHashes.Count || script.SourceHashes.Any(item => refreshed.SourceHashes.GetValueOrDefault(item.Key) != item.Value)) throw SourceGoogleCalendarSyncHost.Invalid();
            requireConfirmation?.Invoke();
            service.database.RequireCurrentSourceListWindow(list, window);
        }
        /// <summary>
        /// CheckImportAsync is cached in checkImport on first use and passed as the authorization
        /// callback.
        /// </summary>
        internal Task<bool> AuthorizeImportAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken cancel) => service.database.AuthorizedListScriptAsync(c, tx, info, list, action!, Array.Empty<string>(), request.Panels, scope,
            checkImport ??= CheckImportAsync, cancel);
        internal async Task<bool> CheckImportAsync(DbConnection conn, DbTransaction transaction, ConnectionInfo target, FormSessionScope session, CancellationToken op)
        {
            // Rechecks the source inside the transaction before requiring import access, so a
            // change after the request is still caught.
            RequireUnchangedSource();
            await service.database.RequireGoogleCalendarImportAsync(conn, transaction, target, license, op);
            return true;
        }
        internal string IssueImportInput(string kind, string? stamp = null)
        {
            // Copies the panel dictionary and each Selected array, so later changes to request do
            // not alter the issued input.
            var value = request with { Panels = request.Panels?.ToDictionary(pair => pair.Key, pair => pair.Value with { Selected = pair.Value.Selected?.ToArray() }, StringComparer.Ordinal) };
            // The issued input carries the script hashes and the thread window token, and it
            // expires ten minutes after issue.
            return service.IssueInput(new(value, list, scope, script.SourceHashes, Array.Empty<string>(), DateTimeOffset.UtcNow.AddMinutes(10)) { InputKind = kind, ThreadWindowBinding = window?.Token, GoogleConnectionStamp = stamp });
        }
        /// <summary>
        /// toggle decides whether the result asks only to connect the calendar.
        /// </summary>
        internal NavigationContextResult OpenSyncResult(string kind) => new(false, false, Array.Empty<PascalMessage>(), null, IssueImportInput(kind)) { OpenGoogleCalendarSync = true, ConnectGoogleCalendarOnly = toggle };
        /// <summary>
        /// The import delegate is cached in importEvents on first use and run as a list script
        /// operation.
        /// </summary>
        internal Task<GoogleCalendarImportCount> RunImportAsync(CancellationToken op) => service.database.ListScriptOperationAsync(service.configuration, list, action!, Array.Empty<string>(), request.Panels, scope,
            importEvents ??= ImportEventsAsync, op);
    }
}
