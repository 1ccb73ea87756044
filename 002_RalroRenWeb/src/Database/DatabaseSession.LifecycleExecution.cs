/*
 * Runs module lifecycle events and multi-stage background scripts against the session's current
 * database connection. The lifecycle path checks that the target may run the event and executes
 * its segments. It then turns what the script requested through the host into an execution record:
 * a backup, a structure rebuild, a report, startup forms or a BioSys cron. It also closes the
 * progress indicators and keeps a short history. The thread path runs a script stage by stage,
 * each in its own transaction, and publishes pending input between stages. It reports when a
 * failure leaves earlier stages committed.
 */
using System.Data;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.AI;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Failures come back as a record with status "failed", diagnostics and an error reference, not
    /// as an exception. Only cancellation requested through ct propagates. If there is no
    /// connection, or the target may not run the event, the status stays "not_authorized".
    /// </summary>
    private async Task<DatabaseLifecycleExecution> ExecuteLifecycleCoreAsync(
        ModuleLifecycleEvent operation,
        ApplicationLoginResult? identity,
        CancellationToken ct,
        object?[] args,
        MaintenanceSaveSource? maintenanceSave,
        DatabasePreparationJournal.Operation? loginProgress)
    {
        // The connection is captured before any await so that the finally block and the history
        // step can tell by reference whether the session switched connections meanwhile; if it
        // did, both are skipped.
        ConnectionInfo? info = _connectionInfo;
        // Progress goes to the login journal only for a tracked operation; otherwise the
        // session-wide callback receives it.
        DatabasePreparationJournal.Operation? tracked = loginProgress is { IsTracked: true } ? loginProgress : null;
        Action<ModuleLifecycleProgress>? progress = tracked is not null
            ? tracked.ReportLifecycle : _lifecycleProgress;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        using IDisposable operationTrace = OperationTrace.Measure("lifecycle." + operation.ToString().ToLowerInvariant());
        string status = "not_authorized";
        bool committed = false;
        string? errorReference = null;
        string? backupFile = null;
        bool backupQueued = false;
        string? vetoMessage = null;
        bool exceptionHandled = false;
        bool structureRebuilt = false;
        bool reportRequested = false;
        IReadOnlyList<PascalDiagnostic> diagnostics = [];
        IReadOnlyList<FormOpenCommand> startup = [];
        bool bioSysRequested = false;
        try
        {
            ConnectionInfo? current = _connectionInfo;
            if (current is not null && _connectionString is not null &&
                (operation == ModuleLifecycleEvent.OnException
                    ? ExceptionTargetAllowed(current) : LifecycleTargetAllowed(current, operation)))
            {
                var outcome = await ExecuteLifecycleSegmentsAsync(
                    operation, identity, current, ct, args, maintenanceSave, progress,
                    tracked is null ? null : tracked.ReportRowStatusMigration).ConfigureAwait(false);
                ModuleLifecycleResult result = outcome.Result;
                ModuleLifecycleDatabaseHost host = outcome.Host;
                // Cancellation is reported as "cancelled", except for OnException, which keeps the
                // script's own status.
                status = result.Cancelled && operation != ModuleLifecycleEvent.OnException ? "cancelled" : result.Status;
                diagnostics = result.Diagnostics;
                committed = outcome.Committed;
                // Toasts are published only when the cron ran for the session's current login; the
                // check compares references.
                if (operation == ModuleLifecycleEvent.Cron && _applicationSession == identity)
                {
                    PublishCronToasts(result.Messages, committed);
                }
                if (operation == ModuleLifecycleEvent.BeforeOpenDatabase && result.Cancelled)
                {
                    // The veto shown to the user is the last message that is neither
                    // developer-only nor blank, passed through redaction.
                    string? message = result.Messages.LastOrDefault(static message =>
                        !message.DeveloperOnly && !string.IsNullOrWhiteSpace(message.Text))?.Text;
                    vetoMessage = ErrorRedaction.Text(message);
                }

                if (committed)
                {
                    // An exception counts as handled only if the OnException run committed and its
                    // result is "true" in any case, e.g. "TRUE".
                    exceptionHandled = operation == ModuleLifecycleEvent.OnException && string.Equals(
                        result.Result, "true", StringComparison.OrdinalIgnoreCase);
                    structureRebuilt = host.StructureRebuilt;
                    reportRequested = host.ReportRequested;
                    if (host.BackupRequested)
                    {
                        // Backup runs in the background only when the script asked for that, the
                        // event is not CloseDatabase, and both a source backup and an owner exist.
                        // Otherwise BeforeBackup runs first and the backup is taken inline.
                        if (host.BackgroundBackupRequested && operation != ModuleLifecycleEvent.CloseDatabase &&
                            _sourceAutomaticBackup is { } backup &&
                            CurrentBackupOwner() is { } owner)
                        {
                            backupQueued = QueueSourceBackup(owner, backup, _sourceBackupEpoch.Token);
                        }
                        else
                        {
                            DatabaseLifecycleExecution before = await ExecuteLifecycleAsync(
                                ModuleLifecycleEvent.BeforeBackup, identity, ct, 0).ConfigureAwait(false);
                            // This throw lands in the catch below, so the event's status becomes
                            // "failed" and it carries the BeforeBackup diagnostics.
                            if (!before.Completed)
                            {
                                throw new PascalRuntimeException(before.Diagnostics.Count > 0 ? before.Diagnostics :
                                [
                                    new PascalDiagnostic("beforebackup_failed", "Źródłowe przygotowanie kopii nie zostało zatwierdzone.", 0, 0)
                                ]);
                            }
                            string file = await _automaticBackup!(SessionSettings(current), current, ct).ConfigureAwait(false);
                            backupFile = file;
                        }
                    }
                    // Startup forms and the BioSys request are taken from the host only after a
                    // commit.
                    startup = host.StartupForms.ToArray();
                    bioSysRequested = host.BioSysCronRequested;
                }
                else if (diagnostics.Count > 0)
                {
                    // An uncommitted run with diagnostics is logged under "lifecycle/" plus the
                    // event name, and the returned id becomes the error reference.
                    errorReference = _errors?.RecordPascalDiagnostics("lifecycle/" + operation, diagnostics).Id;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            status = "failed";
            // Pascal errors keep their own diagnostics. An API error contributes its code.
            // Anything else becomes "lifecycle_failed".
            diagnostics = exception is PascalRuntimeException pascal ? pascal.Diagnostics :
                [new(exception is ApiException api ? api.Code : "lifecycle_failed", "Zdarzenie nie zostało zatwierdzone; szczegóły są w errors.", 0, 0)];
            errorReference = _errors?.RecordException(exception, "lifecycle", operation.ToString()).Id;
        }
        finally
        {
            if (ReferenceEquals(_connectionInfo, info))
            {
                // Both indicators are hidden whatever the outcome, so an aborted run does not
                // leave a progress or wait overlay open.
                _lifecycleValues["progress:Visible"] = "false";
                _lifecycleValues["wait:Visible"] = "false";
                try
                {
                    progress?.Invoke(new ModuleLifecycleProgress(false, 0, 100, 50, "Proszę czekać...", "", "progress"));
                    progress?.Invoke(new ModuleLifecycleProgress(false, 0, 100, 50, "Proszę czekać...", "", "wait"));
                }
                catch (Exception exception) { _errors?.RecordException(exception, "lifecycle", "progress-close"); }
            }
        }
        var execution = new DatabaseLifecycleExecution(operation, status, committed,
            stopwatch.Elapsed.TotalMilliseconds, diagnostics, errorReference)
        {
            ExceptionHandled = exceptionHandled,
            StructureRebuilt = structureRebuilt,
            ReportRequested = reportRequested,
            BackupFile = backupFile,
            BackupQueued = backupQueued,
            StartupForms = startup,
            BioSysRequested = bioSysRequested,
            VetoMessage = vetoMessage
        };
        if (ReferenceEquals(_connectionInfo, info))
        {
            _lifecycleExecutions.Add(execution);
            // The history holds at most 40 entries: adding a 41st removes the oldest.
            if (_lifecycleExecutions.Count > 40) { _lifecycleExecutions.RemoveAt(0); }
        }
        return execution;
    }

    /// <summary>
    /// Runs a background script one stage at a time until a stage returns no pending navigation,
    /// then returns the execution and its result buffers. A logged-in application session is
    /// required. Stages that committed stay committed if a later one fails.
    /// </summary>
    internal async Task<SourceThreadExecutionResult> ExecuteSourceThreadSegmentsAsync(
        PascalBackgroundCall plan, string[] parameters, string module, int? program, CancellationToken ct,
        Func<bool> currentSources, Func<CancellationToken, Task<ReferenceCurrencyImportResult>>? import,
        Action? committed, Action<PascalRoutineExecution>? observer, SourceThreadCollector? collector,
        Action<ModuleLifecycleProgress>? progress, Action<PascalMessage>? notify)
    {
        var identity = _applicationSession
            ?? throw new ApiException(401, "thread_login_required", "Zaloguj się do aplikacji, aby uruchomić zadanie.");
        // Each stage runs one segment of the script (DatabaseSession.ModuleLifecycleRun).
        var run = new ModuleLifecycleRun
        {
            Identity = identity, Observer = observer, Collector = collector, CurrentSources = currentSources,
            Session = this, Module = module, Program = program, Progress = progress, Notify = notify,
            Import = import, Plan = plan, Parameters = parameters
        };
        // Disposing the flow at the end of the method ends the input context. Stages observe the
        // flow's cancellation token rather than ct directly.
        using var flow = new SourceListInputFlow(ct, run.CreateContext);
        run.Flow = flow;
        CancellationToken cancellation = flow.Context.Cancellation;
        var committedSegments = 0;
        var committedCurrency = false;
        try
        {
            // Each pass runs one stage. A non-null navigation means the script is waiting for
            // input, so the loop publishes it and continues with the next stage.
            for (;;)
            {
                // In read-only form preview a stage only queries; otherwise each stage commits
                // under ReadCommitted.
                NavigationInput? pendingNavigation = ReadOnlyFormPreview
                    ? await QueryAsync((c, tx, info, token) => run.RunStepAsync(c, tx!, info, token), cancellation).ConfigureAwait(false)
                    : await MutateAsync(_schemaConfiguration!, (c, tx, info, token) => run.RunStepAsync(c, tx!, info, token),
                        true, cancellation, IsolationLevel.ReadCommitted, afterCommit: committed).ConfigureAwait(false);
                // This counts only stages that finished. If the third stage throws, the count is
                // 2, and the warning reports two completed stages.
                committedSegments++;
                if (pendingNavigation is null) break;
                // Pending input is published before the optional reference import, so the script's
                // request is visible while the import runs.
                flow.Publish();
                try
                {
                    ReferenceCurrencyImportResult? currency = import is null ? null : await import(cancellation).ConfigureAwait(false);
                    // The flag is set only if the import updated at least one currency. The
                    // warning then adds that the rates update was committed separately.
                    committedCurrency |= (currency?.Currencies?.Updated ?? 0) > 0;
                }
                catch (ApiException exception) when (exception.Code.StartsWith("reference_data_", StringComparison.Ordinal))
                {
                    // The next segment hands the failure to the waiting script.
                    run.ReferenceFailure = exception;
                }
            }
        }
        catch (Exception exception)
        {
            // The warning is raised only if a stage actually committed. Pascal and API errors are
            // rethrown with an extra "thread_partial_commit" diagnostic and the original exception
            // as inner; any other exception is rethrown unchanged.
            if (flow.HasCommittedSegment)
            {
                string message = $"Przed przerwaniem zakończono {committedSegments} etapów zadania. Wcześniejsze zatwierdzone zmiany nie zostały cofnięte."
                    + (committedCurrency ? " Aktualizację kursów zatwierdzono oddzielnie." : "");
                notify?.Invoke(new PascalMessage("warning", message));
                IReadOnlyList<PascalDiagnostic>? diagnostics = exception switch
                {
                    PascalRuntimeException pascal => pascal.Diagnostics,
                    ApiException api => [new PascalDiagnostic(api.Code, api.Message, 0, 0)],
                    _ => null
                };
                if (diagnostics is not null)
                {
                    throw new PascalRuntimeException(
                        diagnostics.Append(new PascalDiagnostic("thread_partial_commit", message, 0, 0)).ToArray(),
                        exception);
                }
            }
            throw;
        }

        // A finished loop without a recorded execution is reported as a 500 error rather than
        // returned empty.
        return new SourceThreadExecutionResult(
            run.Execution ?? throw new ApiException(500, "thread_execution_missing", "Brak wyniku wykonanego zadania."),
            run.ResultBuffers!);
    }
}
