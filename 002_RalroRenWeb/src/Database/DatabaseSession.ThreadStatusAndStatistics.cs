/*
 * Tracks background source-thread work so clients can poll its status and cancel it, checks access
 * to the administrator SQL-trace monitor, and prepares statistics report definitions. Each
 * progress change bumps a per-work version and raises SourceThreadChanged, throttled per work
 * item. Pollers in SourceThreadsStatusAsync compare the shared _sourceThreadRevision with the
 * revision they last saw, and read the queue and finished list under _sourceThreadQueueGate.
 * Status and cancel requests must carry a scope that matches the current connection and
 * application session. Statistics reports go through permission, license, script and combo checks,
 * and any report that fails a check is returned as unsupported rather than failing the request.
 */
using System.Data.Common;
using System.Globalization;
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
    /// <summary>
    /// Called on each progress change. Bumping ProgressVersion lets a delayed signal tell whether
    /// any change is still unpublished. Example: a signal at t=0 and a change at t=40 set the
    /// pending flag and schedule a signal for about t=140. A further change at t=70 only bumps the
    /// version, and that scheduled signal publishes both changes.
    /// </summary>
    private void SignalSourceThreadState(SourceThreadWork work)
    {
        work.ProgressVersion++;
        var now = Environment.TickCount64;
        // Intermediate progress is signalled at most once per 100 ms; a change inside
        // that interval is published later by a single delayed signal.
        if (work.ProgressSignalAt == 0 || now - work.ProgressSignalAt >= 100)
        {
            // A zero timestamp means nothing has been signalled yet, so the first change is
            // published at once. Recording the signalled version lets the delayed path skip a
            // redundant signal.
            work.ProgressSignalAt = now;
            work.ProgressSignaledVersion = work.ProgressVersion;
            SourceThreadChanged();
            return;
        }

        // Only one delayed signal per work item is scheduled at a time. It publishes whatever
        // version is current when it fires.
        if (work.ProgressSignalPending)
        {
            return;
        }

        work.ProgressSignalPending = true;
        // The delayed signal must not carry the caller's execution context.
        if (ExecutionContext.IsFlowSuppressed())
        {
            // ExecutionContext.SuppressFlow throws if flow is already suppressed, so this branch
            // starts the task without calling it.
            _ = Task.Run(() => SignalSourceThreadProgressLaterAsync(work));
            return;
        }
        // Disposing the switcher restores flow when the method returns, after Task.Run has started
        // the task under suppressed flow.
        using var flow = ExecutionContext.SuppressFlow();
        _ = Task.Run(() => SignalSourceThreadProgressLaterAsync(work));
    }

    /// <summary>
    /// After the throttle interval it clears the pending flag under the queue gate, so the next
    /// change can schedule another signal. It publishes nothing if the work is no longer running or
    /// if an immediate signal already covered the latest version.
    /// </summary>
    private async Task SignalSourceThreadProgressLaterAsync(SourceThreadWork work)
    {
        await Task.Delay(100);
        lock (_sourceThreadQueueGate)
        {
            work.ProgressSignalPending = false;
            if (work.State != "running" || work.ProgressSignaledVersion == work.ProgressVersion)
            {
                return;
            }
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

    /// <summary>
    /// A scope that is not exactly 64 ASCII hex digits is rejected with 400 before any comparison.
    /// A well-formed scope that differs from the one derived from the current connection and
    /// application session gets 409, telling the client its earlier results were discarded.
    /// </summary>
    private void RequireThreadStatusScope(string scope)
    {
        if (string.IsNullOrEmpty(scope) || scope.Length != 64 || scope.Any(static c => !char.IsAsciiHexDigit(c)))
        {
            throw new ApiException(400, "thread_status_scope", "Niepoprawna sesja zadań.");
        }
        if (scope != DatabaseStatus.ThreadScopeFor(_connectionInfo, _applicationSession))
        {
            throw new ApiException(409, "thread_status_expired",
                "Zmieniono sesję aplikacji. Wyniki wcześniejszych zadań zostały pominięte.");
        }
    }

    /// <summary>
    /// Long-poll read. When wait is set and the revision has not moved past after, it waits on the
    /// current change task and then returns a full snapshot. Example: a client passing after=7
    /// while the revision is 7 waits until that task completes, the token is cancelled, or 15
    /// seconds pass.
    /// </summary>
    internal async Task<SourceThreadStatusSnapshot> SourceThreadsStatusAsync(string scope, long after,
        bool wait, CancellationToken ct)
    {
        RequireThreadStatusScope(scope);
        // Revisions start at zero, so a negative value can only come from a malformed request.
        if (after < 0)
        {
            throw new ApiException(400, "thread_status_revision", "Niepoprawna wersja stanu zadań.");
        }
        if (wait)
        {
            Task? pending = null;
            lock (_sourceThreadQueueGate)
            {
                // The revision and the change task are read under the same gate. If the revision
                // is already newer than after, there is no wait.
                if (_sourceThreadRevision <= after)
                {
                    pending = _sourceThreadChanged.Task;
                }
            }
            if (pending is not null)
            {
                // At most 32 reads may wait at once. The 33rd restores the counter and then gets
                // 429.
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
                    // The decrement sits in finally, so it also runs when the wait is cancelled
                    // through ct.
                    Interlocked.Decrement(ref _sourceThreadStatusWaiters);
                }
            }
        }
        // Observe the revision only after the wait and serialize the snapshot in the
        // same queue critical section.
        return await QueryAsync((connection, transaction, info, token) =>
        {
            // The scope is checked again inside the query because the session may have changed
            // during the wait.
            RequireThreadStatusScope(scope);
            var owner = CurrentSourceThreadOwner() ?? throw new ApiException(401, "thread_status_login",
                "Zaloguj się do aplikacji.");
            lock (_sourceThreadQueueGate)
            {
                // Finished results are kept for at most an hour.
                var cutoff = _variableCacheClock.GetUtcNow() - TimeSpan.FromHours(1);
                _sourceThreadFinished.RemoveAll(item => item.At < cutoff);
                // Reserved entries are never reported. Only work belonging to the caller's owner
                // is listed: queued items first, then finished results.
                var work = _sourceThreadQueue.Where(w => w.State != "reserved" && w.Collector.Owner == owner).ToArray();
                var items = work.Select(w => ThreadStatus(w))
                    .Concat(_sourceThreadFinished.Where(w => w.Owner == owner).Select(w => w.Item)).ToArray();
                // The final flag reports whether any of the caller's work is still in the queue.
                return Task.FromResult(new SourceThreadStatusSnapshot(scope, _sourceThreadRevision,
                    items, work.Length != 0));
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The id must be a GUID in "N" format (32 hex digits, no hyphens). If no owned, non-reserved
    /// work matches, nothing is cancelled and the call still succeeds, so an unknown or finished id
    /// does not fail.
    /// </summary>
    internal async Task CancelSourceThreadAsync(string id, string scope, CancellationToken ct)
    {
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
                cancellation = _sourceThreadQueue.FirstOrDefault(w => w.Id == id && w.Collector.Owner == owner
                    && w.State != "reserved")?.Cancellation;
            }
            // The catch absorbs a cancellation source that was disposed between the lookup and
            // this call.
            try
            {
                cancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            return Task.FromResult(true);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Authorizes a read of the SQL trace for the active connection and user, then returns the page
    /// that snapshot builds for the trace key. With allowEmptySnapshot, a grant stored by an
    /// earlier successful check for the same connection, identity, lease and connection string lets
    /// an empty page return without a database round trip. A non-empty page still goes through the
    /// full check.
    /// </summary>
    internal async Task<SqlTracePage> AdministrationMonitorAsync(string expectedConnectionId,
        Func<string, SqlTracePage> snapshot, CancellationToken ct, bool allowEmptySnapshot = false)
    {
        // These values are captured once so every later check compares against the same objects.
        // ConnectionStillCurrent uses them to notice a replacement that happens during the awaits.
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
        // An ended lease fails before any connection is opened.
        if (lease?.Ended == true)
        {
            throw lease.EndedError();
        }
        var grant = _monitorGrant;
        if (allowEmptySnapshot && grant is not null && ReferenceEquals(grant.Connection, schemaConnection)
            && ReferenceEquals(grant.Identity, identity) && ReferenceEquals(grant.Lease, lease)
            && grant.ConnectionString == connectionString)
        {
            var grantedView = snapshot(key);
            if (grantedView.Entries.Count == 0 && ConnectionStillCurrent())
            {
                return grantedView;
            }
        }

        // ODBC is used only for MSSQL on Windows; every other case, including MSSQL on other
        // systems, uses a MySqlConnector connection.
        await using DbConnection connection = schemaConnection.Protocol == "MSSQL" && OperatingSystem.IsWindows()
            ? new System.Data.Odbc.OdbcConnection(connectionString)
            : new MySqlConnector.MySqlConnection(connectionString);
        await SqlServerEndpoint.OpenBusinessAsync(connection, schemaConnection, ct).ConfigureAwait(false);
        await using DbTransaction? transaction = await BusinessDb.BeginTransactionAsync(
            connection, System.Data.IsolationLevel.RepeatableRead,
            readOnly: true, ct).ConfigureAwait(false);
        if (lease is not null)
        {
            // The lease is validated inside the same read-only transaction as the user check.
            await lease.ValidateAsync(connection, transaction, ct).ConfigureAwait(false);
        }
        // Any nonzero result is treated as lacking current administrator rights and gives 403.
        if (await RequireCurrentApplicationUserAsync(
                connection, transaction, schemaConnection.Database, identity.User.Id, ct).ConfigureAwait(false) != 0)
        {
            throw new ApiException(403, "tools_admin_required", "Log SQL wymaga bieżących uprawnień Administratora.");
        }
        // Checked after all the awaits. If any captured value was replaced meanwhile, no grant is
        // stored and 409 is returned.
        if (!ConnectionStillCurrent())
        {
            throw new ApiException(409, "administration_connection_changed", "Sesja zmieniła się. Otwórz log ponownie.");
        }
        _monitorGrant = new MonitorGrant(schemaConnection, identity, lease, connectionString);
        // The read-only transaction is not committed; disposing it releases the snapshot.
        return snapshot(key);

        // The session objects are compared by reference and the connection string by value, so a
        // rebuilt but equal object still counts as a change.
        bool ConnectionStillCurrent() => ReferenceEquals(_connectionInfo, schemaConnection)
            && ReferenceEquals(_applicationSession, identity) && ReferenceEquals(_applicationLease, lease)
            && _connectionString == connectionString;
    }

    /// <summary>
    /// Hex SHA-256 of the connection id, user id and round-trip login time, joined with "|". A new
    /// login by the same user gives a different key. With no connection or session, those parts are
    /// empty and a key is still produced.
    /// </summary>
    internal string SqlTraceKey => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        (_connectionInfo is null ? "" : ConnectionId(_connectionInfo)) + "|" + _applicationSession?.User.Id + "|"
        + _applicationSession?.LoggedInAt.ToString("O"))));

    /// <summary>
    /// Returns null when no tracer is configured.
    /// </summary>
    internal IDisposable? TraceSqlScope() => _sqlTrace?.Scope(SqlTraceKey, _connectionInfo?.Database ?? "");

    /// <summary>
    /// A menu is visible only if neither its module nor its module-and-name menu key is hidden for
    /// the account.
    /// </summary>
    private static bool StatisticsMenuVisible(NavigationMenu menu, NavigationPermissionContext permissions)
        => !permissions.ModuleAccess.HiddenModules.Contains(menu.Module) && !permissions.ModuleAccess.HiddenMenuEntries.Contains(
               ModuleAccessCatalog.MenuKey(menu.Module, menu.Name));

    internal Task<IReadOnlyList<StatisticsCatalogueGroup>> StatisticsCatalogueAsync(
        IReadOnlyList<NavigationMenu> menus, CancellationToken ct)
        => QueryAsync((connection, transaction, info, token) =>
            LoadStatisticsCatalogueAsync(menus, connection, transaction!, info, token), ct);

    /// <summary>
    /// Checks run in this order: form scope "List" on the menu's statistics entry, license, module,
    /// bookmark, then menu visibility. Permissions are loaded with every report's conditions so
    /// Rejection can evaluate each one.
    /// </summary>
    private async Task<IReadOnlyList<SourceStatistic>> CurrentStatisticsAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info, NavigationMenu menu, CancellationToken ct)
    {
        await RequireFormScopeAsync(c, tx, info, menu.Module, menu.Name + "/statistics", "List", null, ct);
        var license = await (_licenses ?? throw new ApiException(403, "license_required", "Brakuje licencji."))
            .StatusAsync(ct).ConfigureAwait(false);

        if (!license.CanUse) throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        // Comparing with false means a missing _programs skips this check.
        if (_programs?.AllowsModule(menu.Module, license, true) == false)
        {
            throw new ApiException(403, "statistics_module", "Program nie udostępnia tego modułu.");
        }
        _programs?.RequireBookmark(menu.Bookmark, license);
        var permissions = await GetNavigationPermissionContextAsync(c, tx, info, ct,
            requiredConditions: [.. menu.SourceStatistics.SelectMany(r => r.Conditions)]);
        if (!StatisticsMenuVisible(menu, permissions)) throw new ApiException(403, "statistics_module", "Menu raportu zostało ukryte dla tego konta.");
        // Reports whose conditions reject the account are dropped from the list, not marked
        // unsupported. The rest are bound to their scripts.
        return BindStatisticsScripts(menu, [.. menu.SourceStatistics
            .Where(report => NavigationConditions.Rejection(report.Conditions, license, permissions) is null)]);
    }

    /// <summary>
    /// Unsupported reports pass through unchanged. For a supported report without a function, a
    /// trial compile with a default request for the current year and its first period lists the
    /// tables the query reads, and each must be allowed. Combos are then filled. A 403 or 422 from
    /// these steps marks only that report unsupported, with the message as the reason.
    /// </summary>
    internal Task<IReadOnlyList<SourceStatistic>> StatisticsDefinitionsAsync(NavigationMenu menu, CancellationToken ct)
        => QueryAsync(async (connection, transaction, info, token) =>
    {
        var reports = await CurrentStatisticsAsync(connection, transaction, info, menu, token).ConfigureAwait(false);
        var result = new List<SourceStatistic>();
        foreach (var report in reports)
        {
            if (!report.Supported) { result.Add(report); continue; }
            try
            {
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
                result.Add(report with { Supported = false, UnsupportedReason = ex.Message });
            }
        }
        return (IReadOnlyList<SourceStatistic>)result;
    }, ct);

    internal Task<StatisticsResult> GenerateStatisticsAsync(NavigationMenu menu,
        StatisticsRequest request, CancellationToken ct) => RunStatisticsAsync(menu, request, ct);

    /// <summary>
    /// Choice lookups are delegated to a StatisticsContext built for this session, menu, kind and
    /// search text.
    /// </summary>
    internal Task<StatisticsChoices> StatisticsChoicesAsync(NavigationMenu menu,
        string kind, string? search, CancellationToken ct) => QueryAsync((connection, transaction, info, token) =>
            new StatisticsContext { session = this, menu = menu, kind = kind, search = search }
                .LoadChoicesAsync(connection, transaction!, info, token), ct);

    /// <summary>
    /// Fills the choices of the report's SQL filters (comboSQL1..6) from their validated SELECT:
    /// "Wszystkie" (-1) first, then the first column of each row as the value and the second as
    /// its caption. The filter's tables must be allowed for this account.
    /// </summary>
    private async Task<SourceStatistic> ResolveStatisticsCombosAsync(DbConnection connection,
        DbTransaction? transaction, SourceStatistic report, StatisticsRequest? request, CancellationToken token)
    {
        // When no combo has a choice source, the report is returned unchanged, with no query run.
        if (report.Combos.All(combo => combo.ChoiceSource is null)) return report;
        var combos = new List<StatisticsCombo>();
        foreach (var combo in report.Combos)
        {
            if (combo.ChoiceSource is not { } source) { combos.Add(combo); continue; }
            foreach (var table in source.Tables)
                await RequireTableAllowedAsync(table, token, source.PrimaryTables.Contains(table)).ConfigureAwait(false);
            var choices = new List<StatisticsChoice> { combo.Choices[0] };
            await using var command = Command(connection, transaction, source.Sql);
            await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
            while (await reader.ReadAsync(token).ConfigureAwait(false))
            {
                // Checked before each row. Once 1000 values have been added after the first
                // choice, any further row raises 422, even one that would be a duplicate.
                if (choices.Count > 1000)
                    throw new ApiException(422, "statistics_combo", "Filtr raportu " + combo.Caption + " ma zbyt wiele wartości.");
                var value = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "";
                // The caption falls back to the value when the query returns a single column or
                // the second column converts to null.
                var caption = reader.FieldCount > 1 ? Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? value : value;
                // Empty values and repeats are skipped; the first caption seen for a value is
                // kept.
                if (value.Length > 0 && choices.All(choice => choice.Value != value)) choices.Add(new(value, caption));
            }
            combos.Add(combo with { Choices = choices });
        }
        return report with { Combos = combos };
    }

    /// <summary>
    /// Only reports with a script are changed. The Pascal runtime is created on first use and kept
    /// for later calls. Its module roots are the configured paths that are set, with duplicates
    /// removed ignoring case. Each script is resolved through the form catalog and prepared with
    /// fonShowStatsBefore plus the report's function. Its fingerprint is rehashed with the source
    /// hashes from preparation, so a change to any hashed source changes the fingerprint.
    /// </summary>
    private IReadOnlyList<SourceStatistic> BindStatisticsScripts(
        NavigationMenu menu, IReadOnlyList<SourceStatistic> reports)
    {
        if (reports.All(r => r.Script.Length == 0)) return reports;
        var configuration = _schemaConfiguration
            ?? throw new ApiException(422, "statistics_script", "Brakuje konfiguracji źródeł raportu.");
        using var catalog = new FormCatalog(configuration);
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
                // Hook names are looked up in lowercase, so the function name's case in the report
                // does not matter.
                if (report.Function.Length > 0 && !prepared.HookSignatures.ContainsKey(report.Function.ToLowerInvariant()))
                {
                    throw new ApiException(422, "statistics_script", "W skrypcie raportu brakuje funkcji: " + report.Function + ".");
                }
                // Sorting ordinally makes the dependency string, and so the fingerprint,
                // independent of dictionary order.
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
                // A preparation failure marks only this report unsupported; the other reports are
                // still bound.
                return report with { Supported = false, UnsupportedReason = ex.Message };
            }
            catch (Exception ex) when (ex is ArgumentException or IOException)
            {
                // File access errors report just the script's file name, not its full path.
                return report with
                {
                    Supported = false,
                    UnsupportedReason = "Nie można odczytać pliku źródłowego raportu: " + Path.GetFileName(report.Script) + "."
                };
            }
        })];
    }
}
