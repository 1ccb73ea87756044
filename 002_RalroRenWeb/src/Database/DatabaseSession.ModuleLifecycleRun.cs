/*
 * Builds the statistics catalogue a user may open, and drives one step of a module lifecycle
 * script against the database. LoadStatisticsCatalogueAsync first filters menus by license and
 * program restrictions. It then resolves permissions once for all conditions of the remaining
 * reports and groups the visible menus by module. ModuleLifecycleRun keeps state between steps:
 * the first RunStepAsync call creates the host and starts the script, and later calls move the
 * saved host onto the new connection and resume it. Each step returns the pending input request,
 * or null once the script has finished and the result buffers are captured.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<IReadOnlyList<StatisticsCatalogueGroup>> LoadStatisticsCatalogueAsync(
        IReadOnlyList<NavigationMenu> menus,
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        CancellationToken token)
    {
        // A missing license service and a license whose CanUse is false both end in a 403 with the
        // code license_required.
        var license = await (_licenses ?? throw new ApiException(403, "license_required", "Brakuje licencji.", null))
            .StatusAsync(token, false);
        if (!license.CanUse)
            throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.", null);

        // A menu stays when there is no program list or the list allows its module, and when no
        // restriction rejects its bookmark. A null Restrictions result counts as allowed, because
        // only an explicit false removes the menu.
        var allowedMenus = menus
            .Where(menu => (_programs?.AllowsModule(menu.Module, license, true) ?? true)
                && _programs?.Restrictions?.AllowsBookmark(menu.Bookmark, license) != false)
            .ToArray();
        // Conditions from every report are collected and deduplicated before a single permission
        // lookup, so all reports are checked against one shared context.
        var conditions = allowedMenus
            .SelectMany(menu => menu.SourceStatistics)
            .SelectMany(report => report.Conditions)
            .Distinct()
            .ToArray();
        var permissions = await GetNavigationPermissionContextAsync(connection, transaction, info, token, conditions, null, null);

        // Menus are grouped by module without regard to case, so "Sales" and "sales" form one
        // group captioned from its first menu. Reports whose conditions produce a rejection are
        // dropped, and groups left with no reports are removed.
        return allowedMenus
            .Where(menu => StatisticsMenuVisible(menu, permissions))
            .GroupBy(menu => menu.Module, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var first = group.First();
                var reports = group
                    .SelectMany(menu => menu.SourceStatistics
                        .Where(report => NavigationConditions.Rejection(report.Conditions, license, permissions) == null)
                        .Select(report => StatisticsCatalogueReportFor(menu, report)))
                    .ToArray();
                // CaptionUi takes precedence, and Caption is used only when it is null.
                return new StatisticsCatalogueGroup(first.Module, first.CaptionUi ?? first.Caption, reports);
            })
            .Where(group => group.Reports.Count > 0)
            .ToArray();
    }

    /// <summary>One report of a menu as the catalogue lists it; developer-only when a condition needs it.</summary>
    private static StatisticsCatalogueReport StatisticsCatalogueReportFor(NavigationMenu menu, SourceStatistic report) =>
        new(menu.Name, report.Id, report.Caption, report.Supported, report.UnsupportedReason,
            report.Conditions.Any(static item => NavigationConditions.RequiresDeveloper(item)));

    /// <summary>
    /// The caller sets these fields before the first step and reuses the instance for later steps.
    /// Host, Execution, ReferenceFailure and ResultBuffers carry results from one step to the next.
    /// </summary>
    private sealed class ModuleLifecycleRun
    {
        public ApplicationLoginResult Identity = null!;
        public Action<PascalRoutineExecution>? Observer;
        public SourceThreadCollector? Collector;
        public Func<bool> CurrentSources = null!;
        public DatabaseSession Session = null!;
        public string Module = null!;
        public SourceListInputFlow Flow = null!;
        public int? Program;
        public Action<ModuleLifecycleProgress>? Progress;
        public Action<PascalMessage>? Notify;
        public Func<CancellationToken, Task<ReferenceCurrencyImportResult>>? Import;
        public PascalBackgroundCall Plan = null!;
        public ModuleLifecycleDatabaseHost? Host;
        public string[] Parameters = null!;
        public PascalExecutionResult? Execution;
        public Exception? ReferenceFailure;
        public SourceRuntimeBuffers? ResultBuffers;

        /// <summary>
        /// Each context starts with an empty dictionary and the RunCode entry name, and gets the
        /// login user and the optional branch.
        /// </summary>
        public PascalExecutionContext CreateContext(CancellationToken cancellation)
            => new(new Dictionary<string, string>(), "", "", "RunCode")
            {
                LoginIdentity = new PascalLoginIdentity(Identity.User.Id, Identity.Branch?.Id),
                Cancellation = cancellation,
                RoutineObserver = Observer,
                ThreadCollector = Collector
            };

        public async Task<NavigationInput?> RunStepAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken operationToken)
        {
            // The sources are checked here before any work, and again after the script reaches a
            // boundary.
            CurrentSources();
            var readIdentity = await Session.RequireBusinessReadIdentityAsync(c, tx, info.Database, Identity.User.Id, operationToken, false);
            Session.CheckModuleName(Module);

            // Unlike the catalogue, a session without a license service skips the license check.
            // An unusable license gives a 403 with the code license_expired.
            var license = Session._licenses == null ? null : await Session._licenses.StatusAsync(operationToken, false);
            if (license is not null && !license.CanUse)
                throw new ApiException(403, "license_expired", license.Description, null);

            // A readIdentity of zero sets the flag passed before it. The program number falls back
            // from Program to the license product and then to 63.
            var lifecycleHost = new ModuleLifecycleDatabaseHost(
                c,
                tx,
                info,
                Flow.Context,
                readIdentity == 0,
                readIdentity,
                Program ?? license?.Product ?? 63,
                license?.EffectiveEdition ?? 0,
                license?.Developer ?? false,
                Session._schemaConfiguration?["LegacyProgramVersion"] ?? RalroRen.Web.Programs.PascalProgramInfo.BuildVersion,
                operationToken,
                null,
                false,
                CommandTimeoutSeconds,
                Notify,
                Progress,
                Session._schemaConfiguration,
                license)
            {
                Buffers = Session.SourceBuffers
            };
            // Only when an import callback exists can the host pause the flow with a
            // reference-data question.
            if (Import != null)
                lifecycleHost.ReferenceInput = () => Flow.Wait(
                    new NavigationInput("Import kursów", "", "", Array.Empty<NavigationInputOption>()) { Kind = "reference-data" });

            // While this binding lasts, table access goes through the session: requested tables
            // are validated, and blocked tables are refused.
            using (ModuleSqlAccess.Bind(
                table => Session.RequireLifecycleTable(table, operationToken),
                table => !Session._moduleAccess.BlockedTables.Contains(table)))
            {
                lifecycleHost.PrepareThreadSource(Module, Plan.Script.RequiresDatabaseVariables);
                // On the first step the fresh host is kept and the script is started on the flow.
                // Execution is filled only when the script completes.
                if (Host == null)
                {
                    Host = lifecycleHost;
                    Flow.Context.Host = Host;
                    Flow.Start(async () =>
                    {
                        Execution = await Plan.Script.ExecuteAsync(Plan.Hook, Flow.Context, Plan.Bind(Parameters));
                        return "";
                    });
                }
                else
                {
                    // On later steps the original host is kept but moved onto this step's
                    // connection. It then resumes with any reference failure from the previous
                    // step, which is cleared so it is passed only once.
                    Host.RebindSettingsSegment(lifecycleHost);
                    Host.RequireSettingsAccess();
                    Flow.ResumeReference(ReferenceFailure);
                    ReferenceFailure = null;
                }

                var input = await Flow.UntilBoundaryAsync();
                // A rollback flag, or a transaction depth other than "0", turns the boundary into
                // a failure rather than a question.
                if (Flow.Context.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
                    throw PascalDatabaseHost.SourceAbortFailure(Flow.Context);
                if (Flow.Context.HostValues.TryGetValue("database:sourceTransactionDepth", out var depth) && depth != "0")
                    throw new ApiException(422, "source_transaction_incomplete", "Zadanie pozostawiło otwartą transakcję. Zmiany wycofano.", null);
                // This run can answer only reference-data questions; any other kind of question
                // fails with a 422.
                if (input is not null && input.Kind != "reference-data")
                    throw new ApiException(422, "thread_input_context", "Ten rodzaj pytania wymaga osobnego adaptera zadania.", null);

                CurrentSources();
                // A null input means the script has finished, so the session buffers are captured
                // as the result.
                if (input is null)
                    ResultBuffers = Session.SourceBuffers.SnapshotForResult();
                return input;
            }
        }
    }
}
