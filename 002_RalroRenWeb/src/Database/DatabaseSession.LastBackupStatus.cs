/*
 * Reads the newest backup time for the open database and records it, and runs the exception
 * lifecycle event for a source failure that still belongs to the current session. Both methods
 * hold _gate while they touch session state. The backup time comes either from an external
 * relational source or from a read-committed transaction on the session's own SQL Server
 * connection. Expected read failures return the stored status flagged ReadFailed instead of
 * throwing.
 */
using System.Data;
using System.Data.Common;
using System.Threading;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Database
{
    public sealed partial class DatabaseSession : IAsyncDisposable
    {
        public async Task<DatabaseBackupStatus> LastBackupStatusAsync(
            DatabaseBackupHistory history,
            CancellationToken ct)
        {
            await _gate.WaitAsync(ct);
            try
            {
                RequireAvailableConnection();
                var origin = _connectionInfo ??
                             throw new ApiException(409, "not_connected", "Najpierw otwórz bazę danych.");
                // The stored status is fetched first so every failure path below can return it
                // flagged as failed.
                var status = await history.GetAsync(origin, ct);
                try
                {
                    using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The linked source lets caller cancellation through and adds a timeout: 10
                    // seconds on the session connection, GlobalSearchPerTable seconds on an
                    // external source.
                    cancellation.CancelAfter(TimeSpan.FromSeconds(_externalSettings is null ? 10 : GlobalSearchPerTable));
                    using var trace = TraceSqlScope();
                    long? unixSeconds;
                    if (_externalSettings is { } settings)
                    {
                        await using var source = await RelationalReadSource.OpenAsync(settings, cancellation.Token);
                        unixSeconds = await source.LastBackupUnixAsync(cancellation.Token);
                    }
                    else
                    {
                        await using DbConnection connection = SessionConnection();
                        await SqlServerEndpoint.OpenBusinessAsync(connection, _connectionInfo, cancellation.Token);
                        await using DbTransaction readTransaction = await Providers.BusinessDb.BeginTransactionAsync(
                            connection,
                            IsolationLevel.ReadCommitted,
                            true,
                            cancellation.Token);
                        unixSeconds = await RelationalReadSource.LastBackupUnixAsync(
                            connection, readTransaction, origin.Protocol, cancellation.Token);
                    }

                    DateTimeOffset? completedAt = null;
                    // 253402300799 is 9999-12-31T23:59:59Z, the largest value FromUnixTimeSeconds
                    // accepts; zero or negative means no usable backup time.
                    if (unixSeconds is > 0L and <= 253402300799L)
                    {
                        // The stored seconds are read as local wall-clock time, not UTC. For
                        // example, 3600 becomes 1970-01-01 01:00 with the local offset, such as
                        // +01:00.
                        var local = DateTime.SpecifyKind(DateTimeOffset.FromUnixTimeSeconds(unixSeconds.Value).DateTime, DateTimeKind.Unspecified);
                        completedAt = new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
                    }
                    // A value that is present but out of range, or a time more than five minutes
                    // in the future, flags the read as failed without recording. Otherwise the
                    // result is recorded, with null when no backup exists.
                    return unixSeconds.HasValue && !completedAt.HasValue
                           || completedAt is { } confirmedAt && confirmedAt > DateTimeOffset.UtcNow.AddMinutes(5)
                        ? status with { ReadFailed = true }
                        : await history.RecordAsync(origin, completedAt, "legacy", ct);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Only the internal timeout reaches here, because caller cancellation is
                    // excluded by the filter and propagates.
                    return status with { ReadFailed = true };
                }
                catch (Exception exception) when (exception is DbException or ApiException or IOException or UnauthorizedAccessException or FormatException or OverflowException or ArgumentOutOfRangeException)
                {
                    return status with { ReadFailed = true };
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        internal async Task<DatabaseLifecycleExecution?> HandleSourceExceptionAsync(
            ExceptionOwner owner,
            Exception? failure,
            CancellationToken ct)
        {
            var message = SourceExceptionMessage(failure);
            if (message is null) return null;

            // A failure that arrives while another is being handled is dropped, not queued.
            if (Interlocked.CompareExchange(ref _handlingSourceException, 1, 0) != 0)
            {
                return null;
            }

            try
            {
                await _gate.WaitAsync(ct);
                try
                {
                    // The owner snapshot must still match the live connection, identity and
                    // program by reference, so a failure from a replaced session is ignored.
                    if (!ReferenceEquals(_connectionInfo, owner.Connection) ||
                        !ReferenceEquals(_applicationSession, owner.Identity) ||
                        _programs?.SelectedId != owner.Program ||
                        !ExceptionTargetAllowed(owner.Connection))
                    {
                        return null;
                    }

                    return await ExecuteLifecycleAsync(
                        ModuleLifecycleEvent.OnException,
                        owner.Identity,
                        ct,
                        message);
                }
                finally
                {
                    _gate.Release();
                }
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                // Errors other than caller cancellation are logged and swallowed.
                _errors?.RecordException(exception, "lifecycle", "fonexception");
                return null;
            }
            finally
            {
                // The flag is cleared on every path, including a cancelled gate wait.
                Volatile.Write(ref _handlingSourceException, 0);
            }
        }
    }
}
