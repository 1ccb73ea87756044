/*
 * Serves an embedded database server to HTTP handlers and drives the window's modal and background
 * helpers. The status, service-change, listing and open handlers each take the
 * `_embeddedOperation` semaphore, so only one of them runs at a time. Each releases the semaphore
 * in a `finally`, even when an awaited call throws. Folder-dialog choices are settled through a
 * `TaskCompletionSource`, and the `_fileDialogBusy` flag is cleared whatever the outcome. Update
 * progress is written under `_appUpdateGate`.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.AspNetCore.Http;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;
using ConnectionInfo = RalroRen.Web.Database.ConnectionInfo;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    private Task RequestCloseAsync()
    {
        RequestClose();
        return Task.CompletedTask;
    }

    private static bool IsDownloadableVersion(AppVersionView v, AppVersionRequest request)
    {
        return v.Version == request.Version && v.CanDownload;
    }

    private static bool IsSelectedProgram(LegacyProgram program, int id)
    {
        return program.Id == id;
    }

    private static bool IsActivatableVersion(AppVersionView v, AppVersionRequest request)
    {
        return v.Version == request.Version && v.CanActivate;
    }

    private void PublishAppUpdateProgress(AppUpdateProgress state, CancellationToken ct)
    {
        // The token is checked inside the lock, so a cancelled update throws to its caller instead
        // of overwriting the stored progress.
        lock (_appUpdateGate)
        {
            ct.ThrowIfCancellationRequested();
            _appUpdateProgress = state;
        }
    }

    private static bool IsRequestedSourceExport(SourceExportDefinition f, SourceExportRequest request)
    {
        return f.Id == request.Id;
    }

    private string? ChooseSmsExportFolder(SmsExportOptions options)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Wybierz folder na pliki XML eksportu SMS",
            UseDescriptionForTitle = true,
            InitialDirectory = SmsExportFolder.InitialDirectory(options.Directory)
        };
        // Cancelling the dialog gives null rather than a path.
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }

    private static void CancelFileDialogChoice(TaskCompletionSource<string?> choice, CancellationToken ct)
    {
        // `TrySetCanceled` leaves a choice that has already completed unchanged.
        choice.TrySetCanceled(ct);
    }

    private void CompleteFileDialogChoice(
        TaskCompletionSource<string?> choice,
        Func<string?> select,
        CancellationToken ct
    )
    {
        try
        {
            // Checking shutdown, disposal and cancellation first means `select` never opens a
            // dialog on a closing window; the caller sees a cancelled task instead.
            if (_shutdownInProgress || IsDisposed || ct.IsCancellationRequested)
            {
                choice.TrySetCanceled();
                return;
            }
            choice.TrySetResult(select());
        }
        catch (Exception ex)
        {
            choice.TrySetException(ex);
        }
        finally
        {
            // Resetting the flag in `finally` lets the next dialog request proceed even after a
            // failure or cancellation.
            Interlocked.Exchange(ref _fileDialogBusy, 0);
        }
    }

    private IResult GetEmbeddedDatabaseStatus()
    {
        return Results.Json(_embeddedDatabase.Status);
    }

    private async Task<IResult> ChangeEmbeddedDatabaseServiceAsync(
        string action,
        HttpContext context,
        DatabaseSession database,
        LicenseService licenses,
        PascalRuntime runtime,
        CancellationToken ct
    )
    {
        RequireEmptyEmbeddedRequest(context);
        // Only these three actions are served, and any other gets 404. The check runs after the
        // empty-request check but before license and runtime validation.
        if (action is not ("start" or "stop" or "recover"))
            return Results.NotFound();
        ValidateEmbeddedServiceAction(action, runtime, licenses);
        // Validation happens before waiting, so rejected requests never queue behind a running
        // operation.
        await _embeddedOperation.WaitAsync(ct);
        try
        {
            // Each `Begin` is paired with the `End` in the `finally` below, so other windows are
            // released even if the change throws.
            _windows.BeginDatabaseServiceChange(this);
            try
            {
                // "start" and "recover" pass true as the running flag, and "stop" passes false.
                // The final flag is true only for "recover", so "recover" passes (true, …, true).
                EmbeddedDatabaseStatus status = await _embeddedDatabase.ChangeServiceAsync(
                    database,
                    action != "stop",
                    token => OnEmbeddedServiceChanging(action, runtime, licenses, token),
                    ct,
                    action == "recover"
                );
                return Results.Json(status);
            }
            finally
            {
                _windows.EndDatabaseServiceChange(this);
            }
        }
        finally
        {
            _embeddedOperation.Release();
        }
    }

    private async Task<IResult> ListEmbeddedDatabasesAsync(
        HttpContext context,
        DatabaseSession database,
        CancellationToken ct
    )
    {
        RequireEmptyEmbeddedRequest(context);
        await _embeddedOperation.WaitAsync(ct);
        try
        {
            await _embeddedDatabase.VerifyServerAsync(ct);
            // The listing goes through the catalog connection, then keeps names with an ordinal
            // "g5_" prefix. For example, "g5_sales" is kept, while "G5_sales" and "postgres" are
            // dropped.
            var names = await database.ListServerDatabasesAsync(_embeddedDatabase.Connection("g5_catalog"), ct);
            return Results.Json(names.Where(n => n.StartsWith("g5_", StringComparison.Ordinal)).ToArray());
        }
        finally
        {
            _embeddedOperation.Release();
        }
    }

    private async Task<IResult> OpenEmbeddedDatabaseAsync(
        EmbeddedDatabaseRequest request,
        HttpContext context,
        DatabaseSession database,
        DatabaseProfiles profiles,
        PrintJobStore jobs,
        CancellationToken ct
    )
    {
        RequireEmbeddedQuery(context);
        await _embeddedOperation.WaitAsync(ct);
        try
        {
            await _embeddedDatabase.VerifyServerAsync(ct);
            DbConnectionRequest connection = _embeddedDatabase.Connection(request.Database);
            // The target is registered as owned before connecting.
            database.RegisterOwnedEmbeddedTarget(connection.Host, connection.Port, connection.Database, connection.Username);
            // Print jobs are cleared before the connection attempt, so they are gone even if
            // connecting fails.
            jobs.Clear();
            ConnectionInfo info = await database.ConnectAsync(connection, ct);
            // The profile is marked opened only after `ConnectAsync` succeeds.
            await profiles.MarkOpenedAsync(info, ct, connection.Database);
            return Results.Json(info);
        }
        finally
        {
            _embeddedOperation.Release();
        }
    }
}
