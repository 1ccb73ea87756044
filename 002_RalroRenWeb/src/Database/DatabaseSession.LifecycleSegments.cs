/*
 * Sets up one lifecycle event as a scope, a flow and a host that share one connection and one
 * transaction, then commits or rolls back from the result and the host's values. They must be
 * built in that order: the flow takes the scope's context factory, and the host takes the flow's
 * context. The capability set depends on the event: both maintenance events share one set, while
 * cron and exception events each get their own.
 */
using System.Data;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Runs the module hook of one lifecycle event in its own write transaction on a new connection
    /// of the session (the callers already hold the session gate). LifecycleSettingsScope
    /// (DatabaseSession.LifecycleScopes) carries the run: its flow runs the hook and records the source hashes.
    /// The work commits when the hook ran, was absent or only vetoed; a failed run, a requested
    /// rollback or a transaction left open is rolled back and reported uncommitted. A question the
    /// hook asks stops the run, since no one can answer it during a lifecycle event.
    /// </summary>
    private async Task<LifecycleSegmentOutcome> ExecuteLifecycleSegmentsAsync(
        ModuleLifecycleEvent operation, ApplicationLoginResult? identity, ConnectionInfo info, CancellationToken ct,
        object?[] args, MaintenanceSaveSource? maintenanceSave, Action<ModuleLifecycleProgress>? progress,
        Action<bool>? rowStatusMigration)
    {
        // A missing identity fails with 401 before any connection is opened.
        var login = identity ?? throw new ApiException(401, "lifecycle_login_required", "Zaloguj się do aplikacji, aby uruchomić zdarzenie.");
        // Null arguments become empty strings, so the scope only ever sees non-null text.
        var scope = new LifecycleSettingsScope(this, maintenanceSave, login, info, operation,
            args.Select(static value => value ?? "").ToArray())
        {
            Values = _lifecycleValues,
            Epoch = ct,
            Program = _programs?.SelectedId,
            Token = ct,
            QuickMaintenance = operation == ModuleLifecycleEvent.QuickMaintenance,
            OnException = operation == ModuleLifecycleEvent.OnException,
            Capabilities = operation switch
            {
                ModuleLifecycleEvent.QuickMaintenance or ModuleLifecycleEvent.MaintenanceSave => ModuleLifecycleDatabaseHost.MaintenanceCapabilities,
                ModuleLifecycleEvent.Cron => ModuleLifecycleDatabaseHost.CronCapabilities,
                ModuleLifecycleEvent.OnException => ModuleLifecycleDatabaseHost.ExceptionCapabilities,
                _ => ModuleLifecycleDatabaseHost.Capabilities
            }
        };
        // The flow is disposed when the method returns, after the commit or rollback below.
        using var flow = new SourceListInputFlow(ct, scope.CreateExecutionContext);
        scope.Flow = flow;
        await using var connection = await OpenAsync(info, ct);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // The scope is created before the connection exists, so its connection and transaction are
        // attached here.
        scope.Connection = connection;
        scope.Transaction = transaction;
        // A role of 0 is passed to the host as a separate flag as well as the role itself.
        var role = await RequireBusinessReadIdentityAsync(connection, transaction, info.Database, login.User.Id, ct, false);
        scope.Role = role;
        // With no licence service the licence stays null, so the host gets edition 0, no developer
        // flag and a program id taken from the selected program or else 63.
        var license = _licenses is null ? null : await _licenses.StatusAsync(ct, false);
        var host = new ModuleLifecycleDatabaseHost(connection, transaction, info, flow.Context, role == 0, role,
            scope.Program ?? license?.Product ?? 63, license?.EffectiveEdition ?? 0, license?.Developer ?? false,
            _schemaConfiguration?["LegacyProgramVersion"] ?? RalroRen.Web.Programs.PascalProgramInfo.BuildVersion,
            ct, null, _automaticBackup is not null, CommandTimeoutSeconds, null, progress, _schemaConfiguration, license)
        {
            Buffers = SourceBuffers,
            StartupFormsEnabled = operation == ModuleLifecycleEvent.OpenDatabase,
            BioSysCronEnabled = operation == ModuleLifecycleEvent.Cron,
            OpenDatabaseMigrationEnabled = operation == ModuleLifecycleEvent.OpenDatabase,
            RowStatusMigrationProgress = rowStatusMigration,
            StageMaintenanceUpdate = scope.DeferMaintenanceMarker,
            MaintenanceFormValues = maintenanceSave is not null,
            LegacyDocumentCleanupDeferred = scope.RecordLegacyDocumentCleanupWarning
        };
        // The host is attached before the flow starts, so the hook sees it from its first step.
        flow.Context.Host = host;
        bool committed = false;
        using (ModuleSqlAccess.Bind(table => RequireLifecycleTable(table, ct), scope.IsTableAllowed))
        {
            flow.Start(scope.StartSettingsAsync);
            // A non-null input means the hook is waiting for an answer; the throw leaves the
            // transaction uncommitted, and its disposal rolls it back.
            var input = await flow.UntilBoundaryAsync();
            if (input is not null)
                throw new ApiException(422, "lifecycle_input_context", "Zdarzenie bazy zadało pytanie, na które nie można odpowiedzieć w tym miejscu. Zmiany wycofano.");
            // The run is awaited inside the Bind block, so the table rules apply to every query of
            // the hook.
            await flow.Execution;
        }
        var result = scope.Result ?? throw new ApiException(500, "lifecycle_result_missing", "Brak wyniku zdarzenia bazy.");
        // An absent depth counts as closed; any present value other than "0" means a transaction
        // the hook opened is still open.
        var rollback = flow.Context.HostValues.GetValueOrDefault("database:rollbackRequired") == "true"
            || flow.Context.HostValues.TryGetValue("database:sourceTransactionDepth", out var depth) && depth != "0";
        // For example, a run that did not execute, gave no notice and left one diagnostic is
        // rolled back, while one with no diagnostics commits.
        if ((result.Executed || result.Notice || result.Diagnostics.Count == 0) && !rollback)
        {
            await transaction.CommitAsync(ct);
            committed = true;
        }
        else await transaction.RollbackAsync(ct);
        // The host is returned so callers can read what the run recorded on it.
        return new LifecycleSegmentOutcome(result, host, committed);
    }
}
