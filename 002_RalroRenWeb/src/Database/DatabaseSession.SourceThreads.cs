/*
 * Manages the background source threads a session runs and the list windows that collect them, all
 * tied to a connection-and-login owner. A list window is found by its random token or by its
 * owner-scoped key, and a closed key is remembered so it cannot be reopened. Starting a thread
 * first reserves a work item in a queue of at most 16. Publishing that reservation moves it to the
 * thread pool, where it waits for an execution slot and runs on a separate worker session. Every
 * state change runs under the queue lock, bumps a revision and completes a waitable signal, and
 * finished items leave receipts and status entries capped at 64.
 */
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using MailKit.Net.Smtp;
using MailKit;
using MailKit.Security;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.FileProviders;
using System.Drawing.Imaging;
using System.Collections.Immutable;
using System.Buffers;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Diagnostics.CodeAnalysis;
using FluentFTP;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>The currency import that a thread's stages run between them; none without a host.</summary>
    private ReferenceCurrencyImport? _lifecycleReferenceCurrencies => _referenceCurrencies?.Invoke();
    /// <summary>The module whose background plan this session compiled last (ReserveSourceThreadCore).</summary>
    private string? _sourceVariablesCompiledSource;
    /// <summary>Raised after each committed thread stage: reference currencies read for sources before it are stale.</summary>
    private long _sourceReferenceCurrenciesCacheEpoch;

    /// <summary>The variable cache this session reads through, with its epoch (0 without a cache).</summary>
    internal (SourceVariableCache? Cache, long Epoch) AsSourceVariableSnapshot() => (_sourceVariables, _sourceVariables?.Epoch ?? 0);

    /// <summary>
    /// Przepływ: DatabaseSession.RemoveSourceListWindow.
    /// Struktura: ograniczona kolekcja service-scoped usunięta przez kontrolowany cleanup.
    /// </summary>
    private void RemoveSourceListWindow(SourceThreadListWindow window)
    {
        // Cells go first, then the collector is closed, then both indexes are cleared, so no
        // lookup by token or by key can still return a window whose collector is closed.
        _sourceListCells.RemoveOwner(window);
        window.Collector.Close();
        _sourceListWindows.Remove(window.Token);
        _sourceListWindowInstances.Remove(window.Key);
        // The closed time is recorded so SourceListWindow rejects a later open of the same key.
        // Past 512 entries the entry with the oldest close time is evicted, so a very old key
        // could be opened again.
        _sourceListWindowClosed[window.Key] = _variableCacheClock.GetUtcNow();
        if (_sourceListWindowClosed.Count > 512) _sourceListWindowClosed.Remove(_sourceListWindowClosed.MinBy(p => p.Value).Key);
    }

    /// <summary>
    /// Przepływ: DatabaseSession.ClearSourceListWindows.
    /// Struktura: ograniczona kolekcja service-scoped usunięta przez kontrolowany cleanup.
    /// Błędy: brak lokalnych ścieżek wyjątków; wywołujący przekazuje szczegóły wyżej.
    /// </summary>
    private void ClearSourceListWindows()
    {
        // The closed-key map is cleared as well, so once windows are cleared, any earlier instance
        // key can be opened again.
        _sourceListCells.Clear();
        foreach (SourceThreadListWindow window in _sourceListWindows.Values) window.Collector.Close();
        _sourceListWindows.Clear();
        _sourceListWindowInstances.Clear();
        _sourceListWindowClosed.Clear();
    }

    internal async Task<SourceThreadListWindow?> SourceListWindowAsync(NavigationItem definition, string? token, string? instance, bool create, CancellationToken ct, string? scope = null)
    {
        // With neither a token nor an instance there is nothing to find or create, so no window is
        // bound and this is not an error.
        if (token is null && instance is null) return null;
        ThreadWindowToken(token);
        instance = ThreadWindowInstance(instance);
        await _gate.WaitAsync(ct);
        try
        {
            // A lookup by token is checked against the window's own key in SourceListWindow.
            // Opening by instance alone, or any call that sends a scope, must match the current
            // thread scope, so a page from an older connection or login gets 409.
            if (scope is not null || token is null)
                if (scope != DatabaseStatus.ThreadScopeFor(_connectionInfo, _applicationSession))
                    throw new ApiException(409, "thread_window_scope", "Sesja widoku listy zmieniła się. Otwórz listę ponownie.");
            return SourceListWindow(definition, token, instance, create);
        }
        finally { _gate.Release(); }
    }

    private SourceThreadListWindow? SourceListWindow(NavigationItem definition, string? token, string? instance, bool create)
    {
        // Without both a connection and a logged-in application session there is no owner, and
        // windows cannot be found or made.
        SourceThreadOwner owner = CurrentSourceThreadOwner() ?? throw new ApiException(401, "thread_window_login", "Zaloguj się do aplikacji przed otwarciem listy.");
        RequireAvailableConnection();
        PurgeSourceListWindows();
        SourceThreadListWindow? window = null;
        if (token is not null)
        {
            // An unknown token means the window was removed or purged, and the caller must reopen
            // the list.
            if (!_sourceListWindows.TryGetValue(token, out window)) throw ListWindowExpired();
            // When no instance is given, the window's own instance is used, so only the owner,
            // module, menu and item are compared. A token from another user, branch or login fails
            // here.
            SourceThreadListWindowKey requested = ListWindowKey(owner, definition.Module, definition.Menu, definition.Name, instance ?? window.Key.Instance);
            if (window.Key != requested) throw new ApiException(409, "thread_window_scope", "To okno należy do innej listy, instancji lub sesji.");
        }
        else if (instance is not null)
        {
            SourceThreadListWindowKey key = ListWindowKey(owner, definition.Module, definition.Menu, definition.Name, instance);
            // An instance that was explicitly closed stays closed even when create is set, which
            // stops a late request from bringing back a window the user shut.
            if (_sourceListWindowClosed.ContainsKey(key)) throw ListWindowExpired();
            if (!_sourceListWindowInstances.TryGetValue(key, out window))
            {
                if (!create) throw ListWindowExpired();
                // At most 128 windows can be open per session. The check counts windows by token,
                // and the two indexes grow together.
                if (_sourceListWindows.Count >= 128) throw new ApiException(429, "thread_window_limit", "Zamknij nieużywane widoki list przed otwarciem kolejnych.");
                // The token is 24 random bytes written as 48 hex characters. The collector is tied
                // to the owner and module, so threads it gathers are checked against the same
                // owner later.
                window = new SourceThreadListWindow(key, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), new SourceThreadCollector(owner, definition.Module), _variableCacheClock.GetUtcNow());
                _sourceListWindows.Add(window.Token, window);
                _sourceListWindowInstances.Add(key, window);
            }
        }
        // A window whose collector was cancelled counts as expired even though it is still
        // indexed.
        if (window is null || window.Collector.Cancellation.IsCancellationRequested) throw ListWindowExpired();
        // The use time is refreshed each time the window is resolved.
        window.Used = _variableCacheClock.GetUtcNow();
        return window;
    }

    internal void BindSourceListWindow(PascalExecutionContext context, NavigationItem definition, SourceThreadListWindow? window)
    {
        SourceThreadListWindow? bound = RequireCurrentSourceListWindow(definition, window);
        if (bound is not null) context.ThreadCollector = bound.Collector;
    }

    /// <summary>
    /// Validation reuses the token path with create off, so the bound window must still exist,
    /// match this list and owner, and be uncancelled. Otherwise it throws instead of returning
    /// null.
    /// </summary>
    internal SourceThreadListWindow? RequireCurrentSourceListWindow(NavigationItem definition, SourceThreadListWindow? window) =>
        window is null ? null : SourceListWindow(definition, window.Token, window.Key.Instance, false);

    internal async Task CloseSourceListWindowAsync(string module, string menu, string item, SourceThreadListWindowRequest request, CancellationToken ct)
    {
        ThreadWindowToken(request.ThreadWindow);
        string? instance = ThreadWindowInstance(request.WindowInstance);
        // Closing needs either a token or an instance, unlike opening, where missing both just
        // returns null.
        if (request.ThreadWindow is null && instance is null) throw new ApiException(400, "thread_window_close", "Brak identyfikatora zamykanego widoku.");
        await _gate.WaitAsync(ct);
        try
        {
            SourceThreadOwner? owner = CurrentSourceThreadOwner();
            // A close after logout or a scope change is ignored without error, since those windows
            // belong to an owner that no longer applies.
            if (owner is null) return;
            if (request.ThreadScope is not null && request.ThreadScope != DatabaseStatus.ThreadScopeFor(_connectionInfo, _applicationSession)) return;
            PurgeSourceListWindows();
            SourceThreadListWindow? window = null;
            if (request.ThreadWindow is not null) _sourceListWindows.TryGetValue(request.ThreadWindow, out window);
            if (window is not null)
            {
                // A token that exists but belongs to another list or owner is refused, so one page
                // cannot close another user's window.
                if (window.Key != ListWindowKey(owner, module, menu, item, instance ?? window.Key.Instance)) throw new ApiException(409, "thread_window_scope", "Nie można zamknąć okna innej listy lub sesji.");
                RemoveSourceListWindow(window);
            }
            else if (instance is not null)
            {
                SourceThreadListWindowKey key = ListWindowKey(owner, module, menu, item, instance);
                if (_sourceListWindowInstances.TryGetValue(key, out window)) RemoveSourceListWindow(window);
                else
                {
                    // Closing an instance that was never opened still records it as closed. An
                    // open request that arrives late for that instance is then rejected instead of
                    // creating a window.
                    _sourceListWindowClosed[key] = _variableCacheClock.GetUtcNow();
                    if (_sourceListWindowClosed.Count > 512) _sourceListWindowClosed.Remove(_sourceListWindowClosed.MinBy(p => p.Value).Key);
                }
            }
        }
        finally { _gate.Release(); }
    }

    private static ApiException ListWindowExpired() => new(409, "thread_window_expired", "Okno listy zostało zamknięte lub sesja się zmieniła. Otwórz listę ponownie.");

    internal void RegisterSourceThreadRuntime(PascalRuntime runtime) => _sourceThreadRuntime = runtime.WithHostCapabilities(ModuleLifecycleDatabaseHost.Capabilities);

    /// <summary>
    /// Owner equality is record-style over connect time, login time, user and branch, so
    /// reconnecting, logging in again or switching branch gives a different owner.
    /// </summary>
    private SourceThreadOwner? CurrentSourceThreadOwner() =>
        _connectionInfo is { } connection && _applicationSession is { } app
            ? new(connection.ConnectedAt, app.LoggedInAt, app.User.Id, app.Branch?.Id)
            : null;

    private SourceThreadOperation BindSourceThreadOperation()
    {
        SourceThreadOwner? owner = CurrentSourceThreadOwner();
        PascalRuntime? runtime = _sourceThreadRuntime;
        CancellationToken epoch = _sourceThreadEpoch.Token;
        // Owner, runtime and epoch are captured once at binding. If any is missing or the epoch is
        // already cancelled, the operation is bound with no collector factory and no admission.
        if (owner is null || runtime is null || epoch.IsCancellationRequested)
            return SourceThreadOperation.Bind(null, null);
        // The collector factory checks the module identifier and name before a collector exists.
        // The admission closure reuses the captured owner and epoch, so a later re-login makes
        // ReserveSourceThread refuse it.
        return SourceThreadOperation.Bind(module =>
        {
            if (!FormCatalog.ValidIdentifier(module)) throw new ApiException(422, "thread_module", "Niepoprawny moduł kolektora zadania.");
            CheckModuleName(module);
            return new SourceThreadCollector(owner, module);
        }, (collector, request) => ReserveSourceThread(collector, request, owner, runtime, epoch));
    }

    private SourceThreadAdmission? ReserveSourceThread(SourceThreadCollector collector, SourceThreadRequest request, SourceThreadOwner owner, PascalRuntime runtime, CancellationToken epoch)
    {
        // A null result means silent refusal: the epoch was invalidated, the collector was
        // cancelled, or the collector's owner or the session's current owner differs from the one
        // captured.
        if (epoch.IsCancellationRequested || collector.Cancellation.IsCancellationRequested || collector.Owner != owner || CurrentSourceThreadOwner() != owner) return null;
        CheckModuleName(collector.Module);
        // On a worker session this delegate is set by ExecuteSourceThreadAsync, so child threads
        // are queued in the parent session's queue and not in the worker's.
        if (_sourceThreadParentAdmission is { } parent) return parent(collector, request);
        return ReserveSourceThreadCore(collector, request, owner, runtime, epoch);
    }

    private SourceThreadAdmission? ReserveSourceThreadCore(SourceThreadCollector collector, SourceThreadRequest request, SourceThreadOwner owner, PascalRuntime runtime, CancellationToken epoch)
    {
        if (epoch.IsCancellationRequested || collector.Cancellation.IsCancellationRequested || collector.Owner != owner) return null;
        lock (_sourceThreadQueueGate)
        {
            // A second request with the same name from the same collector, ignoring case, gets an
            // admission with no publish or discard callbacks, so it does not start twice.
            if (_sourceThreadQueue.Any(a => ReferenceEquals(a.Collector, collector) && a.Request.Name.Equals(request.Name, StringComparison.OrdinalIgnoreCase))) return new(null, null);
            // The limit of 16 counts reserved, queued and running work together, so unpublished
            // reservations also take up capacity.
            if (_sourceThreadQueue.Count >= 16) throw new ApiException(429, "thread_queue_capacity", "Kolejka zadań jest pełna. Zaczekaj na zakończenie bieżących zadań.");
            // The request is snapshotted and its plan prepared and bound now, under the lock, so
            // later changes to the caller's request do not affect the queued work.
            SourceThreadRequest snapshot = request.Snapshot();
            PascalBackgroundCall plan = runtime.PrepareBackgroundCall(snapshot.Reference);
            plan.Bind(snapshot.Arguments);
            // This records the module most recently compiled for background work.
            // ExecuteSourceThreadAsync compares it with its own module when deciding on the
            // variable cache.
            _sourceVariablesCompiledSource = collector.Module;
            SourceThreadWork work = new(collector, snapshot, runtime, plan, epoch);
            _sourceThreadQueue.Add(work);
            // The caller either publishes or discards. Both callbacks act only on a reserved item,
            // so the first one to run wins and the second does nothing.
            return new(() => PublishSourceThread(work), () => DiscardSourceThread(work));
        }
    }

    private void DiscardSourceThread(SourceThreadWork work)
    {
        lock (_sourceThreadQueueGate)
        {
            // Only a reservation can be discarded. Queued or running work is left to
            // RunSourceThreadWorkAsync, which owns its cleanup.
            if (work.State != "reserved") return;
            work.State = "discarded";
            _sourceThreadQueue.Remove(work);
            work.Cancellation.Dispose();
            work.Completed.TrySetResult();
        }
    }

    private void PublishSourceThread(SourceThreadWork work)
    {
        lock (_sourceThreadQueueGate)
        {
            // Repeated or late publish calls are ignored, so the work is started at most once.
            if (work.State != "reserved") return;
            work.State = "queued";
            SourceThreadChanged();
        }
        // Execution context flow is suppressed so the background run does not inherit the caller's
        // async-local state. When flow is already suppressed, the run starts directly because
        // SuppressFlow would throw.
        if (ExecutionContext.IsFlowSuppressed()) _ = Task.Run(() => RunSourceThreadWorkAsync(work));
        else using (ExecutionContext.SuppressFlow()) _ = Task.Run(() => RunSourceThreadWorkAsync(work));
    }

    /// <summary>
    /// Przepływ: DatabaseSession.RunSourceThreadWorkAsync.
    /// Błędy: przerwa, limit i błąd wykonania domykają operację przez finally oraz publikację statusu.
    /// </summary>
    private async Task RunSourceThreadWorkAsync(SourceThreadWork work)
    {
        bool entered = false;
        string state = "completed";
        string? code = null;
        string? errorId = null;
        using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(work.Epoch, work.Collector.Cancellation, work.Cancellation.Token);
        // One hour is a deadlock/leak backstop, not a supported transaction SLA.
        lifetime.CancelAfter(TimeSpan.FromHours(1));
        // The work's token is linked to the session epoch, the window collector and the work's own
        // source, and capped at one hour. Any of these moves the work to cancelled.
        CancellationToken ct = lifetime.Token;
        try
        {
            // Execution slots limit how many works run at once. Cancellation while waiting ends
            // the work as cancelled without taking a slot, which is why entered is tracked.
            await _sourceThreadSlots.WaitAsync(ct);
            entered = true;
            lock (_sourceThreadQueueGate) { work.State = "running"; SourceThreadChanged(); }
            SourceThreadExecutionResult result = await ExecuteSourceThreadAsync(
                work.Runtime, work.Plan, work.Request, work.Collector.Module, ct, null, work.Collector.Owner, work.Collector,
                p => SourceThreadProgress(work, p), m => SourceThreadMessage(work, m));
            // Messages returned at the end are added while the state is still running.
            // SourceThreadMessage keeps only the last 8 of these together with live ones.
            foreach (PascalMessage message in result.Execution.Messages) SourceThreadMessage(work, message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { state = "cancelled"; code = "thread_cancelled"; }
        catch (Exception ex)
        {
            state = "failed";
            // An ApiException keeps its code, and a Pascal runtime error takes its first
            // diagnostic code or thread_source_failed. Anything else, including cancellation not
            // caused by this work's token, becomes thread_failed.
            code = ex is ApiException api
                ? api.Code
                : ex is PascalRuntimeException pascal
                    ? pascal.Diagnostics.FirstOrDefault()?.Code ?? "thread_source_failed"
                    : "thread_failed";
            errorId = _errors?.RecordException(ex, "pascal", "StartThread/RunCode", code).Id;
        }
        finally
        {
            // The slot is released only if it was taken, so a cancellation during the wait does
            // not raise the slot count.
            if (entered) _sourceThreadSlots.Release();
            lock (_sourceThreadQueueGate)
            {
                work.State = state;
                _sourceThreadQueue.Remove(work);
                // Receipts and finished statuses each keep the 64 newest entries by dropping the
                // oldest. Completion is signalled last, after the item leaves the queue, so
                // waiters see it gone.
                _sourceThreadReceipts.Add(new(work.Request.Name, state, code, errorId));
                if (_sourceThreadReceipts.Count > 64) _sourceThreadReceipts.RemoveAt(0);
                _sourceThreadFinished.Add(new(work.Collector.Owner, ThreadStatus(work, code, errorId), _variableCacheClock.GetUtcNow()));
                if (_sourceThreadFinished.Count > 64) _sourceThreadFinished.RemoveAt(0);
                work.Cancellation.Dispose();
                SourceThreadChanged();
                work.Completed.TrySetResult();
            }
        }
    }

    internal async Task<IReadOnlyList<SourceThreadReceipt>> WaitForSourceThreadsAsync(CancellationToken ct = default)
    {
        while (true)
        {
            Task[] tasks;
            lock (_sourceThreadQueueGate)
            {
                // Completion tasks are collected under the lock and awaited outside it. Running
                // work can then take the lock to finish or to admit children.
                tasks = _sourceThreadQueue.Select(w => w.Completed.Task).ToArray();
                if (tasks.Length == 0) return _sourceThreadReceipts.ToArray();
            }
            // After waiting, the queue is checked again because child threads may have been
            // admitted meanwhile. Receipts are returned only once the queue is empty.
            await Task.WhenAll(tasks).WaitAsync(ct);
        }
    }

    internal CancellationToken SourceContinuationCancellation => _sourceThreadEpoch.Token;

    private void InvalidateSourceThreads()
    {
        // The new epoch is installed before the old one is cancelled, so callbacks fired by Cancel
        // that read the current epoch already get the live token.
        CancellationTokenSource retired = _sourceThreadEpoch;
        _sourceThreadEpoch = new();
        retired.Cancel();
        ResetSourceThreadStatus();
        retired.Dispose();
    }

    internal async Task<SourceThreadExecutionResult> ExecuteSourceThreadAsync(PascalRuntime runtime, PascalBackgroundCall plan, SourceThreadRequest request, string sourceModule, CancellationToken ct, Action<PascalRoutineExecution>? routineObserver = null, SourceThreadOwner? expectedOwner = null, SourceThreadCollector? windowCollector = null, Action<ModuleLifecycleProgress>? progress = null, Action<PascalMessage>? notify = null)
    {
        DatabaseSession? worker = null;
        CancellationTokenSource? lifetime = null;
        SourceRuntimeBuffers.ThreadShare? sharedBuffers = null;
        string currencyScope;
        int? program;
        await _gate.WaitAsync(ct);
        try
        {
            RequireAvailableConnection();
            // Background work needs this session's own SQL connection string. A session using
            // external settings is refused.
            if (_connectionString is null || _connectionInfo is null || _externalSettings is not null)
                throw new ApiException(409, "thread_connection", "Zadanie wymaga aktywnego połączenia SQL aplikacji.");
            if (_applicationSession is null || _schemaConfiguration is null)
                throw new ApiException(401, "thread_login", "Zadanie wymaga zalogowanego użytkownika aplikacji.");
            if (expectedOwner is not null && CurrentSourceThreadOwner() != expectedOwner)
                throw new ApiException(409, "thread_owner_changed", "Sesja zadania zmieniła się przed rozpoczęciem wykonania.");
            // Owner, currency scope, epoch and selected program are read under the gate so that
            // the worker and its child callbacks use a consistent view of the parent.
            SourceThreadOwner? parentOwner = CurrentSourceThreadOwner();
            currencyScope = ReferenceImportScope(_connectionInfo);
            CancellationToken parentEpoch = _sourceThreadEpoch.Token;
            program = _programs?.SelectedId;
            // The worker's lifetime ends when the caller cancels or this session's epoch is
            // invalidated.
            lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, _sourceThreadEpoch.Token);
            sharedBuffers = SourceBuffers.BorrowForThread(lifetime.Token);
            // The worker shares the parent's application session and lease without owning them. It
            // gets its own copy of the connection info, and the variable cache is created on the
            // parent if missing so both read through it.
            worker = new(null, null, _schemaConfiguration, _programs, _licenses, _errors, null, null, _thumbnails, _variableCacheClock, _moduleAccessCatalog)
            {
                _connectionString = _connectionString,
                _sqlServerSettings = _sqlServerSettings,
                _connectionInfo = _connectionInfo with { },
                // The worker reads variables through the owning session's cache.
                _sourceVariables = _sourceVariables ??= new(this),
                _applicationSession = _applicationSession,
                _applicationLease = _applicationLease,
                _ownsApplicationLease = false,
                _deferApplicationLeaseWriteLock = true,
                SourceBuffers = sharedBuffers.View
            };
            if (windowCollector is not null)
            {
                worker._sourceThreadRuntime = runtime;
                // Children started inside the worker are admitted into this parent's queue with
                // the owner and epoch captured at start, and a refused admission becomes a 409
                // instead of a silent null.
                worker._sourceThreadParentAdmission = (target, child) =>
                {
                    // Child jobs may only be admitted while the parent's owner is still equal to
                    // the owner captured at start. A re-login produces a new owner and
                    // blocks children.
                    if (target.Owner != parentOwner) throw new ApiException(409, "thread_owner_changed", "Sesja rodzicielska zadania zmieniła się przed rozpoczęciem potomnego.");
                    SourceThreadAdmission? admission = ReserveSourceThread(target, child, parentOwner!, runtime, parentEpoch);
                    if (admission is null) throw new ApiException(409, "thread_parent_stopped", "Zadanie rodzicielskie zakończyło działanie przed rejestracją potomnego.");
                    return admission;
                };
                // Finished backup works are pruned first. A new backup admission is offered only
                // when fewer than 8 remain or this backup owner already has one.
                _sourceBackupWorks.RemoveAll(work => work.Task.IsCompleted);
                SourceAutomaticBackupWriter? writer = _sourceAutomaticBackup;
                DatabaseSession.BackupOwner? backupOwner = writer is null ? null : CurrentBackupOwner();
                if (backupOwner is not null && Interlocked.CompareExchange(ref _sourceBackupDisposed, 0, 0) == 0)
                    if (_sourceBackupWorks.Count < 8 || _sourceBackupWorks.Any(work => work.Owner == backupOwner))
                    {
                        CancellationToken backupEpoch = _sourceBackupEpoch.Token, workerToken = lifetime.Token;
                        // Any failure while starting the backup thread, under the backup gate, is
                        // reported as a 409 about the backup owner changing.
                        worker._sourceBackupParentAdmission = () =>
                        {
                            lock (_sourceBackupGate)
                            {
                                try
                                {
                                    _ = StartBackupThread(backupOwner, writer!, backupEpoch, workerToken);
                                }
                                catch { throw new ApiException(409, "thread_backup_owner_changed", "Sesja kopii zmieniła się przed rozpoczęciem potomnego zadania."); }
                            }
                            return ValueTask.CompletedTask;
                        };
                    }
            }
            // An embedded local target created by this session is registered on the worker too.
            if (IsCreatedLocalTarget(_connectionInfo.Host, _connectionInfo.Port, _connectionInfo.Database, _connectionInfo.Username))
                worker.RegisterOwnedEmbeddedTarget(_connectionInfo.Host, _connectionInfo.Port, _connectionInfo.Database, _connectionInfo.Username);
            // Both caches are bound to the worker's copy of the connection info before its pool is
            // created from the same connection string.
            SourceVariableCache.Bind(worker._connectionInfo, worker._sourceVariables);
            SourceExistenceCache.Bind(worker._connectionInfo, worker._sourceExistence);
            worker.CreateSessionPool(worker._connectionString);
            Interlocked.Increment(ref _sourceThreadWorkers);
        }
        catch { sharedBuffers?.Dispose(); lifetime?.Dispose(); if (worker is not null) await worker.DisposeAsync(); throw; }
        finally { _gate.Release(); }
        // From here the using declarations own the buffers, token source and worker, and dispose
        // them when execution ends. The worker count goes up inside the gate and down in this
        // finally.
        try
        {
            using SourceRuntimeBuffers.ThreadShare ownedBuffers = sharedBuffers;
            using CancellationTokenSource ownedLifetime = lifetime;
            await using DatabaseSession ownedWorker = worker;
            CancellationToken token = lifetime.Token;
            token.ThrowIfCancellationRequested();
            // Arguments are copied into an array here, so the run uses a fixed parameter list.
            string[] parameters = request.Arguments.ToArray();
            // A plan prepared for another source reference is rejected before any segment runs.
            if (plan.Reference != request.Reference) throw new ApiException(422, "thread_plan", "Plan zadania nie odpowiada zgłoszonemu źródłu.");
            // Currency import is offered only when a host supplies one. It runs through the worker
            // with the scope captured under the gate.
            Func<CancellationToken, Task<ReferenceCurrencyImportResult>>? import = _lifecycleReferenceCurrencies is null ? null : tk => _lifecycleReferenceCurrencies!.ImportActiveAsync(ownedWorker, currencyScope, tk);
            // The predicate is true only while this session last compiled the same module and the
            // parent's variable cache epoch still equals the worker's. The increment callback
            // raises the reference currency epoch.
            return await ownedWorker.ExecuteSourceThreadSegmentsAsync(plan, parameters, sourceModule, program, token,
                () => _sourceVariablesCompiledSource == sourceModule
                    && ((DatabaseSession)_sourceVariables.Owner).AsSourceVariableSnapshot().Epoch == ownedWorker.AsSourceVariableSnapshot().Epoch,
                import, () => Interlocked.Increment(ref _sourceReferenceCurrenciesCacheEpoch),
                routineObserver, windowCollector, progress, notify);
        }
        finally { Interlocked.Decrement(ref _sourceThreadWorkers); }
    }

    internal int SourceThreadStatusWaiterCount => Volatile.Read(ref _sourceThreadStatusWaiters);

    internal long SourceThreadSignalVersion
    {
        get
        {
            lock (_sourceThreadQueueGate)
            {
                // Zero means no signal: nothing is queued or finished, no owner is logged in, or
                // only other owners' work or bare reservations exist.
                if (_sourceThreadQueue.Count == 0 && _sourceThreadFinished.Count == 0) return 0L;
                SourceThreadOwner? owner = CurrentSourceThreadOwner();
                return owner is not null
                    && (_sourceThreadQueue.Any(work => work.State != "reserved" && work.Collector.Owner == owner)
                        || _sourceThreadFinished.Any(finished => finished.Owner == owner))
                    ? _sourceThreadRevision
                    : 0L;
            }
        }
    }

    private void SourceThreadChanged()
    {
        // The old completion source is swapped out before being completed, so woken waiters find a
        // fresh one to wait on. Its continuations run asynchronously, outside the queue lock held
        // by callers.
        TaskCompletionSource previous = _sourceThreadChanged;
        _sourceThreadRevision++;
        _sourceThreadChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
        previous.TrySetResult();
    }

    /// <summary>
    /// Text longer than AttachmentRebuildLimit is cut to that many characters, which bounds each
    /// status payload.
    /// </summary>
    private static string ThreadText(string text) =>
        text.Length > AttachmentRebuildLimit ? text.Substring(0, AttachmentRebuildLimit) : text;

    /// <summary>
    /// The messages are copied into an array, so the status item does not change when the work adds
    /// more.
    /// </summary>
    private static SourceThreadStatusItem ThreadStatus(SourceThreadWork work, string? errorCode = null, string? errorId = null) =>
        new(work.Id, work.Request.Name, ThreadText(work.Request.Description), work.State, work.Progress, errorCode, errorId, work.Messages.ToArray());

    private void SourceThreadProgress(SourceThreadWork work, ModuleLifecycleProgress progress)
    {
        lock (_sourceThreadQueueGate)
        {
            // Reports from work that is not running, or whose epoch or collector was cancelled,
            // are dropped so stale updates do not reach the status.
            if (work.State != "running" || work.Epoch.IsCancellationRequested || work.Collector.Cancellation.IsCancellationRequested) return;
            ModuleLifecycleProgress bounded = progress with { Title = ThreadText(progress.Title), Info = ThreadText(progress.Info) };
            // A progress equal to the current one, after truncation, triggers no signal and no
            // revision bump.
            if (work.Progress == bounded) return;
            work.Progress = bounded;
            SignalSourceThreadState(work);
        }
    }

    private void SourceThreadMessage(SourceThreadWork work, PascalMessage message)
    {
        lock (_sourceThreadQueueGate)
        {
            if (work.State != "running" || work.Epoch.IsCancellationRequested || work.Collector.Cancellation.IsCancellationRequested) return;
            work.Messages.Add(message with
            {
                Text = ThreadText(message.Text),
                Title = message.Title is { } title ? ThreadText(title) : null
            });
            // Only the 8 newest messages are kept. For example, a ninth message drops the first.
            if (work.Messages.Count > 8) work.Messages.RemoveAt(0);
            SignalSourceThreadState(work);
        }
    }
}
