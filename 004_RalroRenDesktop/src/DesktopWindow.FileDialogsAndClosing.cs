/*
 * Runs modal file and folder dialogs for asynchronous callers, closes the window in two passes,
 * and runs application update downloads in the background. Each dialog request claims the shared
 * _fileDialogBusy flag, posts the dialog to the UI thread with BeginInvoke, and awaits a
 * TaskCompletionSource that either the dialog or a cancellation resolves. On the first close
 * request, OnFormClosing cancels the close and may hide the window to the tray or ask for
 * confirmation. It then tears down the browser and web host, sets _canClose and calls Close again,
 * so the second pass reaches the base handler. UseAppUpdateAsync records its outcome in
 * _appUpdateProgress under _appUpdateGate and clears the update busy state when it ends.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
    {
        /// <summary>
        /// Returns the chosen image path, or null when the dialog returns null or the token is
        /// cancelled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<string?> ChooseImageFileAsync(CancellationToken ct)
        {
            // The window is checked before the flag is claimed, so a refused call leaves
            // _fileDialogBusy untouched.
            if (_shutdownInProgress || IsDisposed || !IsHandleCreated)
            {
                throw new ApiException(409, "desktop_not_ready", "Okno aplikacji jest zamykane.");
            }
            // CompareExchange sets the flag from 0 to 1 atomically. A concurrent call sees 1 and
            // gets file_dialog_busy, so only one of the three dialog methods can run at a time.
            if (Interlocked.CompareExchange(ref _fileDialogBusy, 1, 0) != 0)
            {
                throw new ApiException(409, "file_dialog_busy", "Zakończ wybieranie pliku w otwartym oknie.");
            }

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // TrySetResult on the UI thread.
            var choice = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancellation completes the task with null instead of throwing. While a modal dialog
            // pumps messages, the posted completion runs during the dialog, so the caller gets
            // null and the dialog's later result is dropped by TrySetResult. The registration is
            // disposed when the method exits.
            using var registration = ct.Register(() =>
            {
                // Once the window is gone BeginInvoke cannot be used, so the task is completed
                // directly.
                if (IsDisposed || !IsHandleCreated || _shutdownInProgress) { choice.TrySetResult(null); return; }
                try
                {
                    BeginInvoke(() =>
                    {
                        try { choice.TrySetResult(null); }
                        catch (Exception exception) { choice.TrySetException(exception); }
                    });
                }
                catch (InvalidOperationException)
                {
                    // BeginInvoke throws InvalidOperationException if the handle disappears
                    // between the check above and the call.
                    choice.TrySetResult(null);
                }
            });
            try
            {
                try
                {
                    // The dialog runs on the UI thread, and any exception it throws is stored in
                    // the task, so the await below rethrows it.
                    BeginInvoke(() =>
                    {
                        try { choice.TrySetResult(ChooseImageFile()); }
                        catch (Exception exception) { choice.TrySetException(exception); }
                    });
                    // The await sits inside the inner try, so an InvalidOperationException from
                    // either BeginInvoke or the dialog becomes desktop_not_ready.
                    return await choice.Task;
                }
                catch (InvalidOperationException)
                {
                    // The finally block clears the flag again, so the flag ends at 0 on every exit
                    // path.
                    Interlocked.Exchange(ref _fileDialogBusy, 0);
                    throw new ApiException(409, "desktop_not_ready", "Okno aplikacji jest zamykane.");
                }
            }
            finally
            {
                Interlocked.Exchange(ref _fileDialogBusy, 0);
            }
        }

        /// <summary>
        /// Follows the same sequence as ChooseImageFileAsync, but runs the caller's select delegate
        /// on the UI thread. The delegate must return a path or null.
        /// </summary>
        private async Task<string?> RunFileDialogAsync(Func<string?> select, CancellationToken ct)
        {
            if (_shutdownInProgress || !IsHandleCreated || IsDisposed)
            {
                throw new ApiException(409, "desktop_not_ready", "Poczekaj na uruchomienie okna aplikacji.");
            }
            if (Interlocked.CompareExchange(ref _fileDialogBusy, 1, 0) != 0)
            {
                throw new ApiException(409, "file_dialog_busy", "Zakończ wybieranie pliku w otwartym oknie.");
            }
            var choice = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = ct.Register(() =>
            {
                if (IsDisposed || !IsHandleCreated || _shutdownInProgress) { choice.TrySetResult(null); return; }
                try
                {
                    BeginInvoke(() =>
                    {
                        try { choice.TrySetResult(null); }
                        catch (Exception exception) { choice.TrySetException(exception); }
                    });
                }
                catch (InvalidOperationException)
                {
                    choice.TrySetResult(null);
                }
            });
            try
            {
                try
                {
                    BeginInvoke(() =>
                    {
                        // Because select runs on the UI thread, it can show dialogs owned by this
                        // form.
                        try { choice.TrySetResult(select()); }
                        catch (Exception exception) { choice.TrySetException(exception); }
                    });
                    return await choice.Task;
                }
                catch (InvalidOperationException)
                {
                    Interlocked.Exchange(ref _fileDialogBusy, 0);
                    throw new ApiException(409, "desktop_not_ready", "Okno aplikacji jest zamykane.");
                }
            }
            finally
            {
                Interlocked.Exchange(ref _fileDialogBusy, 0);
            }
        }

        /// <summary>
        /// Passes kind unchanged to ShowFolderPicker and returns the picked folder, or null on
        /// cancellation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<string?> PickStorageFolderAsync(string kind, CancellationToken ct)
        {
            if (_shutdownInProgress || !IsHandleCreated || IsDisposed)
            {
                throw new ApiException(409, "desktop_not_ready", "Poczekaj na uruchomienie okna aplikacji.");
            }
            if (Interlocked.CompareExchange(ref _fileDialogBusy, 1, 0) != 0)
            {
                throw new ApiException(409, "file_dialog_busy", "Zakończ wybieranie pliku w otwartym oknie.");
            }
            var choice = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = ct.Register(() =>
            {
                if (IsDisposed || !IsHandleCreated || _shutdownInProgress) { choice.TrySetResult(null); return; }
                try
                {
                    BeginInvoke(() =>
                    {
                        try { choice.TrySetResult(null); }
                        catch (Exception exception) { choice.TrySetException(exception); }
                    });
                }
                catch (InvalidOperationException)
                {
                    choice.TrySetResult(null);
                }
            });
            try
            {
                try
                {
                    BeginInvoke(() =>
                    {
                        try { choice.TrySetResult(ShowFolderPicker(kind)); }
                        catch (Exception exception) { choice.TrySetException(exception); }
                    });
                }
                catch (InvalidOperationException)
                {
                    Interlocked.Exchange(ref _fileDialogBusy, 0);
                    throw new ApiException(409, "desktop_not_ready", "Okno aplikacji jest zamykane.");
                }
                // This await is outside the inner try. Only an InvalidOperationException from
                // BeginInvoke becomes desktop_not_ready; one thrown by the picker reaches the
                // caller unchanged.
                return await choice.Task;
            }
            finally
            {
                Interlocked.Exchange(ref _fileDialogBusy, 0);
            }
        }

        /// <summary>
        /// Runs twice per close. The first pass cancels the close and performs the teardown. It
        /// then sets _canClose and calls Close, and the second pass goes straight to the base
        /// handler.
        /// </summary>
        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            if (_canClose)
            {
                base.OnFormClosing(e);
                return;
            }
            // Cancel is set before the first await, because WinForms reads e.Cancel as soon as
            // this async void handler returns to it.
            e.Cancel = true;
            // Close requests that arrive during teardown or while the prompt is open are ignored,
            // and the window stays open.
            if (_shutdownInProgress || _exitPromptOpen)
            {
                return;
            }
            // The preference check needs a built _application. With _application null the
            // comparison is null == true, which is false, so the window closes instead of hiding.
            if (WindowMinimizingEnabled && !_options.SelfTest && !_failureReported && !_explicitCloseRequested && _appUpdateActivation == null
                && !_applySetupOnClose
                && e.CloseReason == CloseReason.UserClosing
                && _application?.Services.GetRequiredService<LocalPreferences>().Current.MinimizeOnClose == true)
            {
                HideInTray();
                return;
            }
            // ConfirmExit != false also holds when _application is null, because null != false is
            // true. A close requested before the host exists is therefore still confirmed.
            var confirmRequired = !_options.SelfTest
                                  && !_failureReported
                                  && _appUpdateActivation == null
                                  && !_applySetupOnClose
                                  && e.CloseReason is CloseReason.UserClosing or CloseReason.ApplicationExitCall
                                  && _application?.Services.GetRequiredService<LocalPreferences>().Current.ConfirmExit != false;
            if (confirmRequired)
            {
                // The flag makes the check above swallow further close requests while the dialog
                // is showing.
                _exitPromptOpen = true;
                try
                {
                    // Any answer other than Yes returns with e.Cancel already set, so the window
                    // stays open.
                    if (DesktopMessageDialog.Show(this, _windows.WindowCount > 1 ? "Czy zamknąć to okno bazy danych?" : "Czy zamknąć program?", "Zamykanie programu", true, false, false) != DialogResult.Yes)
                    {
                        return;
                    }
                }
                finally
                {
                    _exitPromptOpen = false;
                }
            }
            // From here, the dialog methods refuse new requests and their cancellation handlers
            // complete tasks directly.
            _shutdownInProgress = true;
            ErrorJournal.Recorded -= NotifyDesktopError;
            // Cancelling _lifetime ends update operations that use its token; their catch in
            // UseAppUpdateAsync returns without changing progress.
            _lifetime.Cancel();
            Enabled = false;
            try
            {
                try
                {
                    if (_startup is not null)
                    {
                        // Waits for the startup task before _application and its services are used
                        // or stopped.
                        await _startup;
                    }
                    if (_application is not null)
                    {
                        // CancellationToken.None keeps the disconnect from being cut short by the
                        // already cancelled lifetime token.
                        await _application.Services.GetRequiredService<DatabaseSession>().DisconnectAsync(CancellationToken.None);
                    }
                    _printPreview?.Close();
                    _contextMenus?.Dispose();
                    _scriptDialogs?.Dispose();
                    _browserReload?.Dispose();
                    _browser.Dispose();
                    if (_application is not null)
                    {
                        // StopAsync gets at most five seconds. Each step has its own try, so a
                        // failed stop still reaches DisposeAsync, and each failure sets ExitCode
                        // to 1.
                        using var shutdown = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        try { await _application.StopAsync(shutdown.Token); }
                        catch (Exception exception) { ExitCode = 1; LogWindowError(exception, "desktop_window"); }
                        try { await _application.DisposeAsync(); }
                        catch (Exception exception) { ExitCode = 1; LogWindowError(exception, "desktop_window"); }
                        _application = null;
                    }
                }
                catch (Exception exception)
                {
                    // A failure in an earlier step skips the remaining steps in this try, but the
                    // finally block below still runs.
                    ExitCode = 1;
                    LogWindowError(exception, "desktop_window");
                }
            }
            finally
            {
                // The update and database install tasks are awaited so the window does not finish
                // closing under them. Cancellation is expected here because _lifetime was
                // cancelled above.
                if (_appUpdateTask is not null)
                {
                    try { await _appUpdateTask; }
                    catch (OperationCanceledException) { }
                }
                if (_mariaDbInstallTask is not null)
                {
                    try { await _mariaDbInstallTask; }
                    catch (OperationCanceledException) { }
                }
                // Set before Close, so the re-entered OnFormClosing takes the base path.
                _canClose = true;
                try
                {
                    CommitAppActivation();
                }
                catch (Exception exception)
                {
                    ExitCode = 1;
                    LogWindowError(exception, "app_update_selection");
                }
                // ExitCode can be nonzero because of any teardown error, not only the commit. The
                // message therefore appears whenever an update activation is pending and any step
                // failed.
                if (_appUpdateActivation is not null && ExitCode != 0)
                {
                    DesktopMessageDialog.Show(this, "Program zamknięto, lecz aktualizator nie zapisał wyboru wersji. Uruchom program z dotychczasowego skrótu. Szczegóły są w dzienniku błędów.", "Aktualizacja programu", false, true, false);
                }
                Close();
            }
        }

        /// <summary>
        /// A null version refreshes the version list, installer true downloads a setup program, and
        /// anything else downloads that version. The outcome is stored in _appUpdateProgress.
        /// </summary>
        private async Task UseAppUpdateAsync(AppUpdateTransfer? transfer, string? version, bool installer)
        {
            var operationStarted = Stopwatch.StartNew();
            // Uses the transfer's own scope token when there is a transfer, otherwise the window
            // lifetime token.
            var ct = transfer?.Scope.Token ?? _lifetime.Token;
            Exception? operationFailure = null;
            try
            {
                if (version is null)
                {
                    await _appUpdates.RefreshAsync(ct);
                    UpdateAppProgress(new AppUpdateProgress("completed", "Lista wersji jest aktualna.", 0, null));
                }
                else if (installer)
                {
                    var prepared = await _appUpdates.DownloadInstallerAsync(version, value => UpdateAppProgress(value), ct);
                    // Only one prepared setup is kept; the previous one is removed before it is
                    // replaced.
                    lock (_appUpdateGate)
                    {
                        _preparedSetup?.Remove();
                        _preparedSetup = prepared;
                        _appUpdateProgress = new AppUpdateProgress("completed", "Instalator jest gotowy do uruchomienia.", 0, null);
                    }
                }
                else await _appUpdates.DownloadAsync(version, value => UpdateAppProgress(value), ct);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The earlier filter catches shutdown first, so only a cancellation of the
                // transfer itself reaches here and is reported as cancelled.
                lock (_appUpdateGate) _appUpdateProgress = new AppUpdateProgress("cancelled", "Anulowano pobieranie aktualizacji.", 0, null);
            }
            catch (Exception exception) when (AppUpdateManager.InterruptionMessage(exception) is { } interruption)
            {
                operationFailure = exception;
                // A failure that has an interruption message is shown as a notice and is not
                // logged.
                lock (_appUpdateGate) _appUpdateProgress = new AppUpdateProgress("notice", interruption, 0, null);
            }
            catch (Exception exception)
            {
                operationFailure = exception;
                // The log area names the mode, for example a null version logs under
                // app_update_manifest.
                LogWindowError(exception, version is null ? "app_update_manifest" : installer ? "app_update_installer" : "app_update_download");
                // An InvalidDataException's own message is shown as is; other failures get the
                // generic message for the list or the download.
                lock (_appUpdateGate) _appUpdateProgress = new AppUpdateProgress("failed", exception is InvalidDataException ? exception.Message : version is null ? "Nie udało się odczytać listy wersji. Spróbuj sprawdzić aktualizacje ponownie." : "Nie udało się przygotować aktualizacji. Spróbuj pobrać ją ponownie.", 0, null);
            }
            finally
            {
                try
                {
                    // Waits for the transfer's Cancellation task, if it has one, before the timing
                    // is written and the busy state is cleared.
                    if (transfer?.Cancellation is { } owner)
                    {
                        await owner;
                    }
                    // The timing record gets a mode label of check, installer or download, and the
                    // stage currently in _appUpdateProgress.
                    await WriteAppUpdateTimingAsync(version is null ? "check" : installer ? "installer" : "download", version, operationStarted, _appUpdateProgress.Stage, operationFailure);
                }
                catch (Exception exception)
                {
                    LogWindowError(exception, "app_update_cancellation");
                }
                finally
                {
                    // The busy state is cleared under the same lock that guards progress, and the
                    // scope is disposed only after that.
                    lock (_appUpdateGate)
                    {
                        _appUpdateTransfer = null;
                        _appUpdateBusy = false;
                    }
                    transfer?.Scope.Dispose();
                }
            }
        }
    }
