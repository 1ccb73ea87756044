/*
 * Holds the state objects and small predicates that `DatabaseSession` uses during module lifecycle
 * work. A wrapper runs a cron tick and turns its own cancellation or any failure into `false`.
 * `LifecycleSettingsScope` captures the connection, identity, program and source hashes for one
 * lifecycle settings run. Its `IsCurrent` compares these against the session's live state so that
 * later schema rebuilds and payment resets refuse stale work. `ExecuteSettingsAsync` must store
 * `Hashes` before any `IsCurrent` check can pass. `NativeListScope` and `MenuAccessScope` carry
 * lookup state for validating a list action and a menu access edit.
 */
#pragma warning disable CS8632

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Schema;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Returns true only when the tick produced a value. Cancellation is swallowed only when this
    /// same token source was cancelled; any other `OperationCanceledException` falls to the general
    /// catch and is recorded.
    /// </summary>
    private async Task<bool> TryRunSourceBioSysCronTickAsync(FormSessionScope owner, CancellationTokenSource cancellation, bool sourceCron)
    {
        try
        {
            var result = await RunSourceBioSysCronTickAsync(owner, cancellation.Token, sourceCron);
            // A null result means the tick ran but yielded nothing, which also reports false.
            return result.HasValue;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            // When `_errors` is null, the exception is dropped without a record and the method
            // still returns false.
            _errors?.RecordException(
                exception,
                "lifecycle",
                "cron/biosys",
                null);
            return false;
        }
    }

    /// <summary>
    /// A toast shows only when its text is not blank and the change was committed, or the toast is
    /// developer-only. For example, an uncommitted run still shows developer-only toasts but hides
    /// all others.
    /// </summary>
    private static bool IsVisibleToast(PascalMessage m, bool committed)
    {
        return m.Kind == "toast"
            && (committed || m.DeveloperOnly)
            && !string.IsNullOrWhiteSpace(m.Text);
    }

    /// <summary>
    /// True when the key is absent from `sources` or its hash differs. Keys present only in
    /// `sources` are not seen by this check.
    /// </summary>
    private static bool SourceHashChanged(IReadOnlyDictionary<string, string> sources, KeyValuePair<string, string> p)
    {
        return !sources.TryGetValue(p.Key, out var value) || value != p.Value;
    }

    /// <summary>
    /// Mutable state bag for one lifecycle settings run. Only the six constructor values are
    /// seeded; `Values`, `Flow`, `Connection`, `Token` and the rest must be assigned by the caller
    /// before the methods that read them.
    /// </summary>
    private sealed class LifecycleSettingsScope(
        DatabaseSession session,
        MaintenanceSaveSource? maintenanceSave,
        ApplicationLoginResult identity,
        ConnectionInfo info,
        ModuleLifecycleEvent operation,
        object[] args)
    {
        public DatabaseSession Session { get; } = session;
        public MaintenanceSaveSource? MaintenanceSave { get; set; } = maintenanceSave;
        public ApplicationLoginResult Identity { get; set; } = identity;
        public ConnectionInfo Info { get; set; } = info;
        public ModuleLifecycleEvent Operation { get; set; } = operation;
        public object[] Args { get; set; } = args;
        public Dictionary<string, string> Values { get; set; }
        public SourceListInputFlow Flow { get; set; }
        public bool DeferredMaintenanceMarker { get; set; }
        public CancellationToken Epoch { get; set; }
        /// <summary>
        /// Compared with the session's selected program id, so null matches only when no program is
        /// selected.
        /// </summary>
        public int? Program { get; set; }
        /// <summary>
        /// Stays null until the `ExecuteSettingsAsync` callback accepts the source hashes; until
        /// then `IsCurrent` always returns false.
        /// </summary>
        public IReadOnlyDictionary<string, string>? Hashes { get; set; }
        public PascalHostCapabilities Capabilities { get; set; }
        public CancellationToken Token { get; set; }
        public DbConnection Connection { get; set; }
        public DbTransaction? Transaction { get; set; }
        public bool MaintenanceRebuild { get; set; }
        public bool QuickMaintenance { get; set; }
        public SourceSchemaRebuild? SchemaRebuild { get; set; }
        public ModuleLifecycleResult? Result { get; set; }
        public bool OnException { get; set; }
        public int Role { get; set; }

        public bool IsTableAllowed(string table)
        {
            // Any table not in the session's blocked set is allowed.
            return !Session._moduleAccess.BlockedTables.Contains(table);
        }

        public void RecordLegacyDocumentCleanupWarning()
        {
            Session._errors?.RecordLegacyDocumentCleanupWarning(Info.Database);
        }

        public PascalExecutionContext CreateExecutionContext(CancellationToken cancellation)
        {
            // The second argument is "" when there is no maintenance save and "0" otherwise. The
            // table name comes from the save's form, or "" without one.
            return new PascalExecutionContext(Values, MaintenanceSave == null ? "" : "0", MaintenanceSave?.Form.Table ?? "", "lifecycle")
            {
                LoginIdentity = new PascalLoginIdentity(Identity.User.Id, Identity.Branch?.Id),
                Cancellation = cancellation,
            };
        }

        public bool IsQuickMaintenanceSchemaRebuild()
        {
            // Matches the unit and routine names case-insensitively; with no active call site, the
            // result is false.
            return Flow.Context.ActiveHostCallSite is { } callSite
                && callSite.UnitName.Equals("konserwacja", StringComparison.OrdinalIgnoreCase)
                && callSite.Routine.Equals("szybkakonserwacja", StringComparison.OrdinalIgnoreCase);
        }

        public bool DeferMaintenanceMarker(string key)
        {
            // Deferral applies only to the "szybkakonserwacja" key and only while a maintenance
            // save is attached.
            if (MaintenanceSave == null || !key.Equals("szybkakonserwacja", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // It also requires that the call comes from functions_wspolne.SetUpdate; other callers
            // write the marker normally.
            if (Flow.Context.ActiveHostCallSite is not { } callSite
                || !callSite.UnitName.Equals("functions_wspolne", StringComparison.OrdinalIgnoreCase)
                || !callSite.Routine.Equals("SetUpdate", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The flag records the deferral for the caller, and true tells the host not to write
            // the marker now.
            DeferredMaintenanceMarker = true;
            return true;
        }

        public bool IsCurrent(bool hidden)
        {
            // The connection info must be the very same instance, so an equal but replaced object
            // counts as stale. A cancelled epoch, a changed program or missing hashes also make
            // the run stale.
            if (Epoch.IsCancellationRequested
                || !ReferenceEquals(Session._connectionInfo, Info)
                || Session._programs?.SelectedId != Program
                || Hashes == null)
            {
                return false;
            }
            // Hidden mode accepts only `BeforeOpenDatabase` while settings are still pending and
            // before any application session exists. Normal mode needs the session's application
            // session to be this scope's identity.
            if (hidden
                ? Operation != ModuleLifecycleEvent.BeforeOpenDatabase || !Session._lifecycleSettingsPending || Session._applicationSession != null
                : Session._applicationSession != Identity)
            {
                return false;
            }
            var current = Session._startup.LifecycleSourceHashes(Operation, Capabilities);
            // Both counts and each value must match. With captured {a:1,b:2}, a current {a:1,b:3}
            // fails on value and a current {a:1,b:2,c:4} fails on count.
            return Hashes.Count == current.Count && Hashes.All(p => current.TryGetValue(p.Key, out var actual) && actual == p.Value);
        }

        public bool IsCurrent()
        {
            return IsCurrent(false);
        }

        public bool IsCurrentHidden()
        {
            return IsCurrent(true);
        }

        public void RequireLifecycleTable(string table)
        {
            Session.RequireLifecycleTable(table, Token);
        }

        public bool CheckPermission(int op, string table, string id)
        {
            // Blocks the calling thread until the async permission check finishes, and throws when
            // no lifecycle transaction is active.
            return Session.CheckPascalPermissionAsync(
                Connection,
                Transaction ?? throw new InvalidOperationException("No active lifecycle segment."),
                Info,
                op,
                table,
                id,
                Token).GetAwaiter().GetResult();
        }

        public ValueTask<string> AskAsync(NativeSourceQuestion question)
        {
            // A question with no default value is offered "basic" as its default.
            return Flow.Wait(new NavigationInput(
                question.Caption,
                question.Text,
                question.DefaultValue ?? "basic",
                []) { Kind = "settings" });
        }

        public ValueTask<string> AskCurrencyImportAsync()
        {
            return Flow.Wait(new NavigationInput(
                "Import kursów walut",
                "",
                "",
                []) { Kind = "reference-data" });
        }

        public Task<string> StartSettingsAsync()
        {
            // Runs the settings on the thread pool. The token only prevents a start that has not
            // yet begun.
            return Task.Run<string>(ExecuteSettingsAsync, Token);
        }

        public async Task<string> ExecuteSettingsAsync()
        {
            // The outcome is kept in `Result`; callers read it there, since the returned string is
            // always empty.
            Result = await Session._startup.ExecuteSettingsAsync(
                Operation,
                Flow.Context,
                Capabilities,
                sourceHashes =>
                {
                    if (MaintenanceSave != null)
                    {
                        var save = MaintenanceSave;
                        // Accepts the hashes only when the save form's first script, or the same
                        // path with a .mts extension, is among the hashed sources. For example,
                        // script "x.pas" is satisfied by a key "x.mts". Otherwise it throws and
                        // `Hashes` stays unset.
                        if (!sourceHashes.ContainsKey(save.Form.Scripts[0])
                            && !sourceHashes.ContainsKey(Path.ChangeExtension(save.Form.Scripts[0], ".mts")))
                        {
                            throw SourceMaintenanceTableRebuild.Invalid("Skrypt zapisu nie odpowiada otwartemu formularzowi.");
                        }
                    }
                    // Setting the hashes is what lets `IsCurrent` succeed from now on.
                    Hashes = sourceHashes;
                },
                Args);
            return "";
        }

        public Task AuthorizeSchemaStepAsync(DbTransaction tx, IReadOnlyCollection<string> tables, CancellationToken cancellation)
        {
            return Session.AuthorizeSchemaStepAsync(Connection, Info, Session._schemaConfiguration, cancellation, Identity.User, tx, tables);
        }

        public ValueTask<string> SelectSchemaRebuild(SourceSchemaRebuild request)
        {
            // Only role 0 with administrative write access may rebuild; everyone else gets 403.
            if (Role != 0 || !Session.AdministrationWriteAllowed(Session._schemaConfiguration, Info))
            {
                throw new ApiException(403, "schema_rebuild_access", "Bieżąca sesja nie ma prawa odbudować struktury.");
            }
            // The setting defaults to enabled when it is absent from the configuration.
            if (!Session._schemaConfiguration.GetValue("SchemaSynchronizationEnabled", true))
            {
                throw new ApiException(403, "schema_rebuild_disabled", "Odbudowa struktury jest wyłączona w konfiguracji programu.");
            }
            // Recomputed on every request, so a rebuild counts as maintenance only when quick
            // maintenance is on and the call comes from konserwacja.szybkakonserwacja.
            MaintenanceRebuild = QuickMaintenance && IsQuickMaintenanceSchemaRebuild();
            if (Operation == ModuleLifecycleEvent.QuickMaintenance || MaintenanceRebuild)
            {
                // Quick maintenance allows only a whole-program Tables or Views rebuild. A named
                // table or any other mode is rejected with 422.
                if (request.Table != null || request.Mode is not (SchemaRebuildMode.Tables or SchemaRebuildMode.Views))
                {
                    throw new ApiException(422,
                        "quick_maintenance_scope",
                        "Szybka konserwacja obsługuje odbudowę tabel lub widoków całego programu.");
                }
            }
            if (request.Table != null)
            {
                RequireLifecycleTable(request.Table);
            }
            // The request is stored before waiting so that whoever resumes the flow can read
            // `SchemaRebuild`.
            SchemaRebuild = request;
            return Flow.WaitSchemaRebuild();
        }

        public async Task RestorePaymentDefaultsAsync(CancellationToken cancellation)
        {
            // Staleness is checked before permissions, so an outdated run also gets 403 here
            // rather than 409.
            if (!IsCurrent() || Role != 0 || !Session.AdministrationWriteAllowed(Session._schemaConfiguration, Info))
            {
                throw new ApiException(403, "schema_payment_reset_access", "Bieżąca sesja nie może przywrócić form płatności.");
            }
            // The same transaction is used for the restore and for each authorization step inside
            // it.
            var owningTransaction = Transaction ?? throw new InvalidOperationException("Missing payment reset transaction.");
            await Session._moduleSchemaSynchronization.RestorePaymentDefaultsAsync(
                Connection,
                owningTransaction,
                Info,
                async ct =>
                {
                    // Checked again before each step, so a source change during the restore aborts
                    // it with 409.
                    if (!IsCurrent())
                    {
                        throw new ApiException(409, "schema_rebuild_source", "Źródło odtworzenia form płatności zmieniło się.");
                    }
                    await Session.AuthorizeSchemaStepAsync(Connection, Info, Session._schemaConfiguration, ct, Identity.User, owningTransaction, ["dk_forma_platnosci"]);
                },
                cancellation);
        }

        public async Task AuthorizeSchemaRebuildAsync(SourceSchemaRebuild request, CancellationToken cancellation)
        {
            // Quick maintenance and exception runs need an active developer licence; a missing
            // license service also fails this check.
            if (QuickMaintenance | OnException)
            {
                if (Session._licenses?.DeveloperEnabled != true) throw new ApiException(403, "quick_maintenance_access", "Sesja developera wygasła przed odbudową struktury.");
            }
            if (!IsCurrent())
            {
                throw new ApiException(409, "schema_rebuild_source", "Zmieniono źródło lub właściciela odbudowy struktury.");
            }
            // Authorizes the rebuild as a whole, with no transaction and no table list; a named
            // table gets a further check below.
            await Session.AuthorizeSchemaStepAsync(Connection, Info, Session._schemaConfiguration, cancellation, Identity.User, null, null);
            if (request.Table != null)
            {
                await Session.RequireTableAllowedAsync(request.Table, cancellation, true);
            }
        }
    }

    /// <summary>
    /// Per-request state for validating one native list action; callers fill the properties before
    /// calling the methods.
    /// </summary>
    private sealed class NativeListScope(DatabaseSession session)
    {
        public DatabaseSession Session { get; } = session;
        public NavigationContextAction? Action { get; set; }
        public NavigationItem List { get; set; }
        public DbConnection Connection { get; set; }
        public DbTransaction Transaction { get; set; }
        public ConnectionInfo Info { get; set; }
        public CancellationToken Token { get; set; }
        public IReadOnlyDictionary<string, NavigationPanelValue> Panels { get; set; }
        public LicenseStatus License { get; set; }
        public NavigationPermissionContext Permissions { get; set; }
        public NavigationPredicatePlan Predicate { get; set; }
        public HashSet<string> Found { get; set; }

        public bool IsRequestedAction(NavigationContextAction candidate)
        {
            // `Action` must already be set, because its key is read unconditionally.
            return candidate.Key == Action.Key;
        }

        public bool IsFieldRejected(NavigationField field)
        {
            // Checks the conditions against a copy of the permissions whose current table is this
            // list's table; any non-null rejection counts as rejected.
            return NavigationConditions.Rejection(field.Conditions, License, Permissions with { CurrentTable = List.Table }) != null;
        }

        public bool IsMissing(string id)
        {
            return !Found.Contains(id);
        }

        public async Task RequireFirstRowAsync(string key)
        {
            // The key is "id" or "id|rest", split at the first '|'. For example, "17|a|b" gives id
            // "17" and remainder "a|b".
            var separator = key.IndexOf('|');
            var id = separator < 0 ? key : key.Substring(0, separator);
            // The row must both exist and pass the list's own predicate, so a row filtered out of
            // the list also fails.
            await using (var command = CreateCommand(
                Connection,
                Transaction,
                "SELECT id FROM " + Qualified(Info.Database, List.Table)
                    + " WHERE id=@sourceFirst"
                    + (Predicate.Sql.Length == 0 ? "" : " AND (" + Predicate.Sql + ")")
                    + " LIMIT 1"))
            {
                BusinessDb.AddWithValue(command.Parameters, "@sourceFirst", id);
                foreach (var parameter in Predicate.Parameters)
                {
                    // Null predicate values are sent as `DBNull`.
                    BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
                }
                // No row gives a null scalar, which is reported as a 409 conflict asking for a
                // refresh.
                if (await command.ExecuteScalarAsync(Token) == null)
                {
                    throw new ApiException(
                        409,
                        "list_tree_first_changed",
                        "Pierwszy wiersz zmienił się lub nie należy do bieżącej listy. Odśwież dane.");
                }
            }
            // When the key has a remainder, the row is also checked through the source list
            // validation with that remainder.
            if (separator >= 0)
            {
                await Session.RequireSourceListRowsAsync(
                    Connection,
                    Transaction,
                    Info,
                    List,
                    [new SourceListRow(id, key.Substring(separator + 1))],
                    Panels,
                    License,
                    Token,
                    false,
                    null,
                    false,
                    null);
            }
        }
    }

    /// <summary>
    /// Lookup state for validating a menu access change: known entries, the selected keys, and the
    /// available utility columns.
    /// </summary>
    private sealed class MenuAccessScope
    {
        public Dictionary<string, MenuAccessEntry> Known { get; set; }
        public HashSet<string> Selected { get; set; }
        public Dictionary<string, UtilityColumn> Columns { get; set; }
        public bool Administrator { get; set; }

        public bool IsUnknown(string key)
        {
            return !Known.ContainsKey(key);
        }

        public bool IsLockedAndUnselected(MenuAccessEntry entry)
        {
            // A locked entry must remain selected; this flags locked entries the request leaves
            // out.
            return entry.Locked && !Selected.Contains(entry.Key);
        }

        public bool IsMissingColumn(string field)
        {
            return !Columns.ContainsKey(field);
        }

        public bool IsAllowedRow((string, string, string) row)
        {
            // A row passes only when its second item is a known key and either the session is an
            // administrator or its first item is "menuaccessself".
            return Known.ContainsKey(row.Item2) && (Administrator || row.Item1 == "menuaccessself");
        }

        public bool IsUnlocked(string key)
        {
            // The indexer throws for unknown keys, so call `IsUnknown` first.
            return !Known[key].Locked;
        }
    }
}
