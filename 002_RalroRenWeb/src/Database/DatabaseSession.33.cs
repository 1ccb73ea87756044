using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using BusinessDb = RalroRen.Web.Database.Providers.BusinessDb;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private void SignalSourceThreadState(SourceThreadWork work)
    {
        // The version advances on every call, even a throttled one. The delayed signal compares it
        // with ProgressSignaledVersion to tell whether a change is still unpublished.
        work.ProgressVersion++;
        var now = Environment.TickCount64;
        // Intermediate progress is signalled at most once per 100 ms; a change inside
        // that interval is published later by a single delayed signal.
        if (work.ProgressSignalAt == 0 || now - work.ProgressSignalAt >= 100)
        {
            work.ProgressSignalAt = now;
            work.ProgressSignaledVersion = work.ProgressVersion;
            SourceThreadChanged();
            return;
        }

        // A delayed signal is already scheduled and will pick up this change, so at most one is
        // pending per work item.
        if (work.ProgressSignalPending)
        {
            return;
        }

        work.ProgressSignalPending = true;
        // The delayed signal must not carry the caller's execution context.
        if (ExecutionContext.IsFlowSuppressed())
        {
            _ = Task.Run(() => SignalSourceThreadProgressLaterAsync(work));
            return;
        }
        // ExecutionContext.SuppressFlow throws InvalidOperationException when flow is already
        // suppressed, so the check above is required. Disposing the returned handle restores flow
        // for the caller once the task is queued.
        using var flow = ExecutionContext.SuppressFlow();
        _ = Task.Run(() => SignalSourceThreadProgressLaterAsync(work));
    }

    private async Task SignalSourceThreadProgressLaterAsync(SourceThreadWork work)
    {
        await Task.Delay(100);
        lock (_sourceThreadQueueGate)
        {
            // The pending flag is cleared before the checks, so a change made after this point can
            // schedule a new delayed signal.
            work.ProgressSignalPending = false;
            // Nothing is sent for work that has left the running state, or when an immediate
            // signal has already published this version.
            if (work.State != "running" || work.ProgressSignaledVersion == work.ProgressVersion)
            {
                return;
            }
            // Publishing here also restarts the 100 ms window, so the next change within it is
            // delayed again rather than sent at once.
            work.ProgressSignalAt = Environment.TickCount64;
            work.ProgressSignaledVersion = work.ProgressVersion;
            SourceThreadChanged();
        }
    }

    private void ResetSourceThreadStatus()
    {
        // Drop finished results and signal a change so no earlier snapshot is
        // replayed under a new identity.
        lock (_sourceThreadQueueGate)
        {
            _sourceThreadFinished.Clear();
            SourceThreadChanged();
        }
    }

    private void RequireThreadStatusScope(string scope)
    {
        // The scope must be exactly 64 ASCII hex digits, the length of a hex-encoded SHA-256
        // value. Null, empty or other input is a 400.
        if (string.IsNullOrEmpty(scope) || scope.Length != 64 || scope.Any(static c => !char.IsAsciiHexDigit(c)))
        {
            throw new ApiException(400, "thread_status_scope", "Niepoprawna sesja zadań.");
        }
        // A well-formed scope from an earlier connection or login is a 409, so a client never
        // mixes results across sessions.
        if (scope != DatabaseStatus.ThreadScopeFor(_connectionInfo, _applicationSession))
        {
            throw new ApiException(409, "thread_status_expired",
                "Zmieniono sesję aplikacji. Wyniki wcześniejszych zadań zostały pominięte.");
        }
    }

    internal async Task<SourceThreadStatusSnapshot> SourceThreadsStatusAsync(string scope, long after,
        bool wait, CancellationToken ct)
    {
        RequireThreadStatusScope(scope);
        if (after < 0)
        {
            throw new ApiException(400, "thread_status_revision", "Niepoprawna wersja stanu zadań.");
        }
        if (wait)
        {
            Task? pending = null;
            lock (_sourceThreadQueueGate)
            {
                // The caller waits only when nothing newer than its revision exists. With after =
                // 5 and revision 5 it waits; with revision 6 it returns at once. The task is taken
                // under the lock so a change cannot slip in between the check and the read.
                if (_sourceThreadRevision <= after)
                {
                    pending = _sourceThreadChanged.Task;
                }
            }
            if (pending is not null)
            {
                // At most 32 long polls may wait at the same time. A caller over the limit undoes
                // its own increment before it is rejected with 429.
                if (Interlocked.Increment(ref _sourceThreadStatusWaiters) > 32)
                {
                    Interlocked.Decrement(ref _sourceThreadStatusWaiters);
                    throw new ApiException(429, "thread_status_waiters", "Za dużo równoczesnych odczytów postępu.");
                }
                try
                {
                    // The wait is bounded; on timeout the current snapshot is returned.
                    await pending.WaitAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }
                finally
                {
                    // The counter is released on success, timeout and cancellation alike.
                    // Cancellation through ct still propagates to the caller.
                    Interlocked.Decrement(ref _sourceThreadStatusWaiters);
                }
            }
        }
        // Observe the revision only after the wait and serialize the snapshot in the
        // same queue critical section.
        return await QueryAsync((connection, transaction, info, token) =>
        {
            // The scope is checked again because the session may have changed during the wait.
            RequireThreadStatusScope(scope);
            var owner = CurrentSourceThreadOwner() ?? throw new ApiException(401, "thread_status_login",
                "Zaloguj się do aplikacji.");
            lock (_sourceThreadQueueGate)
            {
                // Finished results are kept for at most an hour.
                var cutoff = _variableCacheClock.GetUtcNow() - TimeSpan.FromHours(1);
                _sourceThreadFinished.RemoveAll(item => item.At < cutoff);
                // Reserved work is hidden, and only the current owner's items are listed.
                var work = _sourceThreadQueue.Where(w => w.State != "reserved" && w.Collector.Owner == owner).ToArray();
                var items = work.Select(w => ThreadStatus(w))
                    .Concat(_sourceThreadFinished.Where(w => w.Owner == owner).Select(w => w.Item)).ToArray();
                // The flag reports whether any of the owner's queued work is still visible, so a
                // client can stop polling when it is false.
                return Task.FromResult(new SourceThreadStatusSnapshot(scope, _sourceThreadRevision,
                    items, work.Length != 0));
            }
        }, ct).ConfigureAwait(false);
    }

    internal async Task CancelSourceThreadAsync(string id, string scope, CancellationToken ct)
    {
        // The id must be a 32-digit hex Guid without hyphens, which is the "N" format.
        if (!Guid.TryParseExact(id, "N", out _))
        {
            throw new ApiException(400, "thread_status_id", "Niepoprawny identyfikator zadania.");
        }
        await QueryAsync((connection, transaction, info, token) =>
        {
            RequireThreadStatusScope(scope);
            var owner = CurrentSourceThreadOwner() ?? throw new ApiException(401, "thread_status_login",
                "Zaloguj się do aplikacji.");
            CancellationTokenSource? cancellation;
            lock (_sourceThreadQueueGate)
            {
                // An unknown id, another owner's work or reserved work yields no source, and the
                // call still succeeds silently.
                cancellation = _sourceThreadQueue.FirstOrDefault(w => w.Id == id && w.Collector.Owner == owner
                    && w.State != "reserved")?.Cancellation;
            }
            try
            {
                // The work may finish and dispose its source between the lookup and the cancel, so
                // that exception is ignored.
                cancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            return Task.FromResult(true);
        }, ct).ConfigureAwait(false);
    }

    internal async Task<SqlTracePage> AdministrationMonitorAsync(string expectedConnectionId,
        Func<string, SqlTracePage> snapshot, CancellationToken ct, bool allowEmptySnapshot = false)
    {
        // The session fields are captured once. ConnectionStillCurrent compares against these
        // copies to detect a connection or login change during the awaits below.
        var schemaConnection = _connectionInfo;
        var identity = _applicationSession;
        var connectionString = _connectionString;
        var lease = _applicationLease;
        if (schemaConnection is null || connectionString is null)
        {
            throw new ApiException(409, "not_connected", "Połącz się z bazą.");
        }
        if (identity is null)
        {
            throw new ApiException(401, "tools_login_required", "Zaloguj się jako Administrator aplikacji.");
        }
        RequireAdministrationGeneration(schemaConnection, expectedConnectionId);

        // Trace rows are scoped to the active connection and application user.
        var key = SqlTraceKey;
        if (lease?.Ended == true)
        {
            throw lease.EndedError();
        }
        var grant = _monitorGrant;
        // A cached grant is reused only when connection, identity, lease and connection string are
        // all unchanged. It is used only when the caller accepts an empty page.
        if (allowEmptySnapshot && grant is not null && ReferenceEquals(grant.Connection, schemaConnection)
            && ReferenceEquals(grant.Identity, identity) && ReferenceEquals(grant.Lease, lease)
            && grant.ConnectionString == connectionString)
        {
            var grantedView = snapshot(key);
            // Only an empty page is served from the grant. A page with entries always goes through
            // the full database re-check.
            if (grantedView.Entries.Count == 0 && ConnectionStillCurrent())
            {
                return grantedView;
            }
        }

        // ODBC is used only for MSSQL on Windows. Every other case uses MySqlConnector.
        await using DbConnection connection = schemaConnection.Protocol == "MSSQL" && OperatingSystem.IsWindows()
            ? new System.Data.Odbc.OdbcConnection(connectionString)
            : new MySqlConnector.MySqlConnection(connectionString);
        await SqlServerEndpoint.OpenBusinessAsync(connection, schemaConnection, ct).ConfigureAwait(false);
        await using DbTransaction? transaction = await BusinessDb.BeginTransactionAsync(
            connection, System.Data.IsolationLevel.RepeatableRead,
            readOnly: true, ct).ConfigureAwait(false);
        if (lease is not null)
        {
            await lease.ValidateAsync(connection, transaction, ct).ConfigureAwait(false);
        }
        // Any nonzero result means the user no longer holds current Administrator rights.
        if (await RequireCurrentApplicationUserAsync(
                connection, transaction, schemaConnection.Database, identity.User.Id, ct).ConfigureAwait(false) != 0)
        {
            throw new ApiException(403, "tools_admin_required", "Log SQL wymaga bieżących uprawnień Administratora.");
        }
        // The session is checked again after the awaits, because it may have changed while the
        // rights were being verified.
        if (!ConnectionStillCurrent())
        {
            throw new ApiException(409, "administration_connection_changed", "Sesja zmieniła się. Otwórz log ponownie.");
        }
        // The grant is recorded only after every check has passed.
        _monitorGrant = new MonitorGrant(schemaConnection, identity, lease, connectionString);
        // The read-only transaction is not committed; disposing it releases the snapshot.
        return snapshot(key);

        bool ConnectionStillCurrent() => ReferenceEquals(_connectionInfo, schemaConnection)
            && ReferenceEquals(_applicationSession, identity) && ReferenceEquals(_applicationLease, lease)
            && _connectionString == connectionString;
    }

    /// <summary>
    /// The key hashes the connection id, user id and login time in round-trip format. A new login
    /// yields a new key even for the same user. With no connection or login, those parts become
    /// empty text.
    /// </summary>
    internal string SqlTraceKey => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        (_connectionInfo is null ? "" : ConnectionId(_connectionInfo)) + "|" + _applicationSession?.User.Id + "|"
        + _applicationSession?.LoggedInAt.ToString("O"))));

    /// <summary>
    /// With no connection the database name is empty. With no trace, no scope is created and null
    /// is returned.
    /// </summary>
    internal IDisposable? TraceSqlScope() => _sqlTrace?.Scope(SqlTraceKey, _connectionInfo?.Database ?? "");

    private static bool StatisticsMenuVisible(NavigationMenu menu, NavigationPermissionContext permissions)
        => !permissions.ModuleAccess.HiddenModules.Contains(menu.Module) && !permissions.ModuleAccess.HiddenMenuEntries.Contains(
               ModuleAccessCatalog.MenuKey(menu.Module, menu.Name));

    internal Task<IReadOnlyList<StatisticsCatalogueGroup>> StatisticsCatalogueAsync(
        IReadOnlyList<NavigationMenu> menus, CancellationToken ct) => QueryAsync(async (connection, transaction, info, token) =>
    {
        // Modules are de-duplicated case-insensitively before permissions are loaded.
        var menuModules = menus.Select(m => m.Module).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var permissions = await GetNavigationPermissionContextAsync(
            connection, transaction, info, token, menuModules: menuModules).ConfigureAwait(false);
        // A connector's task may schedule a service method before its visible consumer
        // starts (for example the symbol-candidate service). The task token is unpredictable,
        // member-scoped and does not widen read-only service access.
        permissions = permissions with
        {
            CanUseArbitraryTable = permissions.CanUseArbitraryTable || !string.IsNullOrEmpty(StatisticsTaskToken),
            ModuleAccess = ModuleAccessCatalog.WithStatisticsServiceTaskMembers(permissions.ModuleAccess)
        };
        var license = _licenses is null ? LicenseStatus.Denied("Brakuje licencji.")
            : await _licenses.StatusAsync(token).ConfigureAwait(false);
        var result = new List<StatisticsCatalogueGroup>();
        foreach (var menu in menus)
        {
            // Menus without statistics, hidden by module access or not licensed are left out of
            // the catalogue entirely.
            if (menu.SourceStatistics.Count == 0 || !StatisticsMenuVisible(menu, permissions)
                || !AllowsModule(menu.Module, license))
            {
                continue;
            }
            IReadOnlyList<SourceStatistic> reports;
            try { reports = await CurrentStatisticsAsync(connection, transaction, info, menu, token).ConfigureAwait(false); }
            catch (ApiException ex) when (ex.StatusCode is 403 or 422) { continue; }
            var items = new List<StatisticsCatalogueItem>();
            foreach (var report in reports)
            {
                string? unsupported = report.Supported ? null : report.UnsupportedReason;
                if (report.Supported && report.Function.Length == 0)
                {
                    try
                    {
                        // This probe request uses the current year and a limit of 1000. It is only
                        // compiled so that table access can be checked, and is never executed.
                        var request = new StatisticsRequest(report.Id, report.Fingerprint, DateTime.Now.Year, 0,
                            null, null, "0", "0", "0", "", "", 1000, null);
                        // Only the first period is compiled for the check.
                        var plan = SourceStatistics.Compile(report, request, SourceStatistics.Periods(report, request)[0], "@stat");
                        foreach (var table in plan.Source.Tables)
                        {
                            // A denied table turns the report into an unsupported item carrying
                            // the error message instead of failing the listing.
                            await RequireTableAllowedAsync(table, token, plan.Source.PrimaryTables.Contains(table)).ConfigureAwait(false);
                        }
                    }
                    catch (ApiException ex) when (ex.StatusCode is 403 or 422)
                    {
                        unsupported = ex.Message;
                    }
                }
                items.Add(new StatisticsCatalogueItem(menu.Module, menu.Name, menu.Bookmark, report.Id,
                    report.Title, report.Fingerprint,
                    report.ColumnFields.Count + report.RowFields.Count + report.DataFields.Count + report.FilterFields.Count,
                    report.Supported && unsupported is null, unsupported));
            }
            result.Add(new StatisticsCatalogueGroup(menu.Module, menu.Name, menu.Bookmark, items));
        }
        return (IReadOnlyList<StatisticsCatalogueGroup>)result;
    }, ct);

    private async Task<IReadOnlyList<SourceStatistic>> CurrentStatisticsAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, NavigationMenu menu, CancellationToken ct)
    {
        await RequireFormScopeAsync(c, tx, info, menu.Module, menu.Name + "/statistics", "List", null, ct);
        var license = await (_licenses ?? throw new ApiException(403, "license_required", "Brakuje licencji."))
            .StatusAsync(ct).ConfigureAwait(false);

        if (!license.CanUse) throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        if (_programs?.AllowsModule(menu.Module, license, true) == false)
        {
            throw new ApiException(403, "statistics_module", "Program nie udostępnia tego modułu.");
        }
        _programs?.RequireBookmark(menu.Bookmark, license);
        var permissions = await GetNavigationPermissionContextAsync(c, tx, info, ct,
            conditions: [.. menu.SourceStatistics.SelectMany(r => r.Conditions)]);
        if (!StatisticsMenuVisible(menu, permissions)) throw new ApiException(403, "statistics_module", "Menu raportu zostało ukryte dla tego konta.");
        return BindStatisticsScripts(menu, [.. menu.SourceStatistics
            .Where(report => NavigationConditions.Rejection(report.Conditions, license, permissions) is null)]);
    }

    internal Task<IReadOnlyList<SourceStatistic>> StatisticsDefinitionsAsync(NavigationMenu menu, CancellationToken ct)
        => QueryAsync(async (connection, transaction, info, token) =>
    {
        var reports = await CurrentStatisticsAsync(connection, transaction, info, menu, token).ConfigureAwait(false);
        var result = new List<SourceStatistic>();
        foreach (var report in reports)
        {
            // Reports that are already unsupported are returned unchanged, without resolving their
            // fields.
            if (!report.Supported) { result.Add(report); continue; }
            try
            {
                // Script-function reports skip the table probe, because their tables are not known
                // from the definition alone.
                if (report.Function.Length == 0)
                {
                    var request = new StatisticsRequest(report.Id, report.Fingerprint,
                        DateTime.Now.Year, 0, null, null, "0", "0", "0", "", "", 1000, null);
                    var plan = SourceStatistics.Compile(report, request, SourceStatistics.Periods(report, request)[0], "@stat");
                    foreach (var table in plan.Source.Tables) await RequireTableAllowedAsync(table, token, plan.Source.PrimaryTables.Contains(table)).ConfigureAwait(false);
                }
                result.Add(await ResolveStatisticsCombosAsync(connection, transaction, report, null, token).ConfigureAwait(false));
            }
            catch (ApiException ex) when (ex.StatusCode is 403 or 422)
            {
                // Access or validation errors mark only this report unsupported, and the message
                // is kept as its reason.
                result.Add(report with { Supported = false, UnsupportedReason = ex.Message });
            }
        }
        return (IReadOnlyList<SourceStatistic>)result;
    }, ct);

    internal Task<StatisticsResult> GenerateStatisticsAsync(NavigationMenu menu,
        StatisticsRequest request, CancellationToken ct) => QueryAsync(async (connection, transaction, info, token) =>
    {
        var reports = await CurrentStatisticsAsync(connection, transaction, info, menu, token).ConfigureAwait(false);
        var report = reports.FirstOrDefault(r => r.Id == request.ReportId)
            ?? throw new ApiException(404, "statistics_report", "Nie znaleziono raportu.");
        var plan = SourceStatistics.CompileBuild(report, request, "@stat");
        // When the state does not contain the plan's table, the build is compiled again with
        // Recreate set.
        if (!plan.State.Tables.ContainsKey(plan.State.Table))
            plan = SourceStatistics.CompileBuild(report, request with { Recreate = true }, "@stat");
        var elaborationStart = Stopwatch.GetTimestamp();
        var preparationSource = report.PreparationIsolated
            ? CreateIsolatedStatisticsPreparationSource(info, StatisticsTaskToken)
            : null;
        // Report preparation and the request-scoped database read share a session that
        // already owns this transaction. The preparation token deliberately has no HTTP
        // permissions, so grant only the internal, member-scoped current-database access.
        var taskPermissions = await GetTaskNavigationPermissionContextAsync(connection, transaction, info, token).ConfigureAwait(false);
        // Read access granted here is always revoked in the finally block, even when preparation
        // or the query fails.
        preparationSource?.AuthorizeTaskRead(info);
        try
        {
        var highway = new PascalHighway(connection, transaction, info, taskPermissions, this, StatisticsTaskToken!,
            currentDatabaseRead: true) { ApplicationLogin = _applicationSession };
        var preparation = await PrepareSourceStatisticAsync(menu, report, request, highway,
            preparationSource, token).ConfigureAwait(false);
        // The fingerprint after preparation includes the script dependency hashes. Any change
        // since the client opened the report is a 409.
        if (preparation.Fingerprint != request.ReportFingerprint)
        {
            throw new ApiException(409, "statistics_stale",
                "Raport zmienił się po otwarciu. Odśwież listę raportów.");
        }
        report = preparation.Report;
        // The plan is rebuilt because preparation may have replaced the report.
        plan = SourceStatistics.CompileBuild(report, request, "@stat");
        if (!plan.State.Tables.ContainsKey(plan.State.Table))
            plan = SourceStatistics.CompileBuild(report, request with { Recreate = true }, "@stat");
        var periodKey = SourceStatistics.PeriodKey(plan.Request, plan.Request.Periods[plan.Index], plan.Period);
        var compatibility = SourceStatistics.ResultGroup(plan.State, periodKey).Compatibility;
        var table = new System.Data.DataTable();
        BusinessDb.CommandTimeoutSeconds = (int)_connectionInfo!.CommandTimeout.TotalSeconds;
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = plan.Sql;
        SourceStatistics.AddParameters(cmd, plan);
        SourceStatistics.AddSourceParameters(cmd, preparation.State);
        SourceStatistics.AddSourceParameters(cmd, plan.State);
        await ApplyDatabaseDiagnosticIdentityAsync(cmd, info, _applicationSession, token).ConfigureAwait(false);
        await ApplyStatisticsCommunicationLimitAsync(connection, transaction, token).ConfigureAwait(false);
        BusinessDb.CommandTimeoutSeconds = (int)info.CommandTimeout.TotalSeconds;
        var queryStart = Stopwatch.GetTimestamp();
        await using (var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false))
        {
            if (await reader.ReadAsync(token).ConfigureAwait(false)
                && await reader.ReadAsync(token).ConfigureAwait(false))
            {
                table.Load(reader);
            }
        }
        var queryMilliseconds = ElapsedMilliseconds(queryStart);
        var groups = SourceStatistics.ResultGroups(plan.State, SourceStatistics.PeriodKey(plan.Request, plan.Request.Periods[plan.Index], plan.Request.Periods[plan.Index]));
        groups.Add(plan.State.Pivot.Rows.Count == 0 && plan.State.Groups.Count > 0 ? plan.State.Groups[0]
            : new SourceStatisticResultGroup(plan.PeriodKey, new(plan.Period.Key, plan.Period.Label, table), compatibility, null));
        return new StatisticsResult(report.Id, plan.PeriodKey, plan.Period.Label,
            SourceStatistics.Periods(report, plan.Request), plan.Period.Table, table, [.. plan.State.Conditions.Select(c => c.Message)], compatibility,
            plan.State.ExtendedSearchFields.ToArray(),
            report.Timing.Metrics with
            {
                ScheduleMilliseconds = report.Arguments.ScheduleMilliseconds,
                ElaborationMilliseconds = ElapsedMilliseconds(elaborationStart),
                QueryMilliseconds = queryMilliseconds
            }, plan.State.RecreatedTableNames.ToArray(),
            [.. groups], [.. plan.State.ChartConfigurations], report,
            preparation.State, preparation.DatabaseWrites);
        }
        finally { preparationSource?.RevokeTaskReadAuthorization(info); }
    }, ct);

    private async Task<SourceStatistic> ResolveStatisticsCombosAsync(DbConnection connection,
        DbTransaction transaction, SourceStatistic report, StatisticsRequest? request, CancellationToken token)
    {
        var clock = Stopwatch.GetTimestamp();
        var editors = new EditorCollection(Key.Statistics(report.Id));
        // Warehouse parameter values from the request apply only to reports with neither a script
        // nor a function. Names match case-insensitively.
        var values = request is not null && report.Script.Length == 0 && report.Function.Length == 0
            ? request.WarehouseParameters.ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase)
            : null;
        var errors = editors.ApplyRows(report.Parameters, request?.Periods ?? [], values);
        foreach (var field in report.FilterFields)
        {
            if (field.HasChoices) continue;
            // Single assumes exactly one editor per field id.
            var editor = editors.Single(EditorKey.Property(field.Id));
            errors += editor.Resolve(field.Choices, null, null);
            if (editor.LazySqlChoicesAreValid)
            {
                errors += editor.ResolveLazySelection(field.Choices, null, null);
            }
        }
        var lazySelections = editors.Select(editor => new PreparedLazySqlSelection(editor.Key,
            editor.Id, editor.LazySqlChoice.Sql, editor.LazySqlChoice.Parameters,
            editor.LazySqlChoicesAreValid ? editor.LazySqlChoices
                : [.. editor.GetDisplayOptions("").Select(option => new SvcToDXSelectListItem(option.Id, option.Text))], PrepareValue(editor.LazySqlValue),
            editor.LazySqlChoicesAreValid)).ToArray();
        // Lazy source states are read before the cached choices are cleared below.
        var lazySourceStates = await editors.SourceStatesAsync(connection, transaction, token);
        editors.ClearLazySqlChoices();
        var fields = report.Parameters.Cast<StatisticsFieldDefinition>().Concat(report.FilterFields).Select(field => new SourceStatisticField(
            field.Id, field.ArgumentName, field.Label, field.Placeholder,
            field.HasConfiguredCondition, field.ConditionStaticValues, field.ConditionStaticRef,
            field.FilterConfiguration, field.OwnerIndex, field.LookupId, field.ChoicesPresent,
            editors.Single(EditorKey.Property(field.Id)).GetDisplayOptions(""), field.Defaults,
            editors.Single(EditorKey.Property(field.Id)).Value, field.ShowDatesFilter, field.ShowValuesFilter,
            field.ShowInputFilter, field.FirstReference,
            editors.Single(EditorKey.Property(field.Id)).TextValue, field.Choices,
            null, editors.Single(EditorKey.Property(field.Id)).SearchParameter, field.Placeholder,
            field.ChoiceMinimumSearchLength));
        var prepared = report with
        {
            Parameters = fields.Take(report.Parameters.Count).ToArray(),
            FilterFields = fields.Skip(report.Parameters.Count).ToArray(),
            LazySqlSelections = [.. (report.LazySqlSelections ?? []).Concat(lazySelections)],
            LazySourceStates = [.. (report.LazySourceStates ?? []).Concat(lazySourceStates)],
            Errors = [.. (report.Errors ?? []).Concat(errors)]
        };
        return prepared with { Timing = prepared.Timing with { ComboMilliseconds = ElapsedMilliseconds(clock) } };
    }

    internal Task<StatisticsChoices> StatisticsChoicesAsync(NavigationMenu menu,
        string kind, string? search, CancellationToken ct) => QueryAsync(async (connection, transaction, info, token) =>
    {
        // The kinds "warehouses" and "warehouse" select the warehouse report. Any other kind
        // selects the summary report.
        var request = new StatisticsRequest(kind is "warehouses"
            or "warehouse"
            ? "WhsWarehousesReport" : "WhsWarehouseSummaryReport", "",
            DateTime.Now.Year, 0, null, null, "0", "0", "0", "", "", 1000);
        var report = (await CurrentStatisticsAsync(connection, transaction, info, menu, token).ConfigureAwait(false))
            .FirstOrDefault(i => i.Id == request.ReportId)?? throw new ApiException(404, "statistics_report", "Brak raportu.");
        var plan = SourceStatistics.CompileChoices(report, request, kind, search);
        BusinessDb.CommandTimeoutSeconds = (int)info.CommandTimeout.TotalSeconds;
        var cmd = connection.CreateCommand();
        cmd.Transaction = transaction; cmd.CommandText = plan.Sql;
        SourceStatistics.AddParameters(cmd, plan);
        await ApplyStatisticsCommunicationLimitAsync(connection, transaction, token).ConfigureAwait(false);
        var values = new List<LookupOption>();
        await using (var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false))
            while (await reader.ReadAsync(token).ConfigureAwait(false))
                values.Add(new(ReadText(reader, 0)?.Trim() ?? "", ReadText(reader, 1)?.Trim() ?? ""));
        return new StatisticsChoices(kind, search, values);
    }, ct);

    private IReadOnlyList<SourceStatistic> BindStatisticsScripts(
        NavigationMenu menu, IReadOnlyList<SourceStatistic> reports)
    {
        // When no report has a script, the list is returned as is and no configuration is
        // required.
        if (reports.All(r => r.Script.Length == 0)) return reports;
        var configuration = _schemaConfiguration
            ?? throw new ApiException(422, "statistics_script", "Brakuje konfiguracji źródeł raportu.");
        using var catalog = new FormCatalog(configuration);
        // The runtime is built once and then reused. Blank module roots are dropped, and
        // duplicates are removed case-insensitively.
        _statisticsRuntime ??= new PascalRuntime(new PascalRuntimeOptions
        {
            ModuleRoots = [.. new[] {
                configuration["MergedModulesPath"], configuration["LegacyModulesPath"],
                configuration["LegacyScriptFallbackPath"] }
                .Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => path!).Distinct(StringComparer.OrdinalIgnoreCase)],
            HostCapabilities = StatisticsPascalHost.Capabilities
        });
        return [.. reports.Select(report =>
        {
            if (!report.Supported || report.Script.Length == 0)
            {
                return report;
            }
            try
            {
                var source = catalog.ResolveScript(menu.Module, report.Script);
                var prepared = _statisticsRuntime.Prepare(source,
                    [.. new[] { "fonShowStatsBefore", report.Function }.Where(name => name.Length > 0)]);
                if (!prepared.Analysis.IsSupported)
                {
                    throw new ApiException(422, "statistics_script",
                        "Nie można przygotować skryptu raportu: "
                        + Path.GetFileName(report.Script) + " ("
                        + string.Join(", ", prepared.Analysis.Diagnostics.Select(d => d.Code + ":" + d.Routine + ":" + d.Line + ":" + d.Column).Distinct()) + ").");
                }
                // Hook names are looked up in lowercase.
                if (report.Function.Length > 0 && !prepared.HookSignatures.ContainsKey(report.Function.ToLowerInvariant()))
                {
                    throw new ApiException(422, "statistics_script", "W skrypcie raportu brakuje funkcji: " + report.Function + ".");
                }
                // Source hashes are sorted by ordinal key so the fingerprint does not depend on
                // dictionary order. Changing any script source changes the fingerprint.
                var dependencies = string.Join('|', prepared.SourceHashes
                    .OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(pair => pair.Key + "=" + pair.Value));
                return report with
                {
                    PreparedScript = prepared,
                    Fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        Encoding.UTF8.GetBytes(report.Fingerprint + "|" + dependencies)))
                };
            }
            catch (ApiException ex)
            {
                // A failure to prepare marks only this report unsupported, and the rest of the
                // list is still returned.
                return report with { Supported = false, UnsupportedReason = ex.Message };
            }
            catch (Exception ex) when (ex is ArgumentException or IOException)
            {
                // A missing or unreadable script file shows only its file name, not its full path.
                return report with
                {
                    Supported = false,
                    UnsupportedReason = "Nie można odczytać pliku źródłowego raportu: " + Path.GetFileName(report.Script) + "."
                };
            }
        })];
    }
}
