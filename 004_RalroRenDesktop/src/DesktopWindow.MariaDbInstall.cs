/*
 * Runs one MariaDB installation from start to finish. It holds the shared embedded-operation gate,
 * has the installer prepare a version, then starts and verifies the embedded server, unless a
 * ready server is already running another version. Each progress report passes through one
 * callback. That callback times each stage, maps stage percentages onto one overall scale,
 * replaces the shared install state under _mariaDbStateGate, and logs the report. At the end, a
 * report of the final state and the phase durations is saved, and Busy is cleared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// startup only decides whether progress is also posted to the splash. installationId ties
    /// together every state snapshot and the saved report.
    /// </summary>
    private async Task InstallMariaDbAsync(bool startup)
    {
        var installationId = Guid.NewGuid().ToString("N");
        var clock = Stopwatch.StartNew();
        var phases = new List<object>();
        string? stage = null;
        var phaseStarted = TimeSpan.Zero;
        var splash = new MariaDbProgressReporter { owner = this, startup = startup };
        Action<MariaDbInstallProgress> reportProgress = progress =>
        {
            var now = clock.Elapsed;
            // A phase is closed only when the stage name changes, so repeated reports for the same
            // stage add to one duration rather than splitting it.
            if (!string.Equals(stage, progress.Stage, StringComparison.Ordinal))
            {
                if (stage is not null)
                {
                    phases.Add(new { stage, durationSeconds = (now - phaseStarted).TotalSeconds });
                }
                stage = progress.Stage;
                phaseStarted = now;
            }
            // For example, an unpacking report at 40% becomes 60 + round(40 * 0.25) = 70. Other
            // stages pass their percent through unchanged, and a null percent stays null.
            var overallPercent = progress.Percent is { } activePercent
                ? progress.Stage switch
                {
                    "unpacking" => 60 + (int)Math.Round(activePercent * 0.25),
                    "cleanup" => 85,
                    "initialization" => 86,
                    "verification" => 87,
                    _ => activePercent,
                }
                : progress.Percent;
            // The download block gets the mapped percent too, so the stored state and the splash
            // never show two different numbers.
            var download = progress.Download with
            {
                PercentComplete = overallPercent
            };
            var current = progress with { Percent = overallPercent, Download = download };
            lock (_mariaDbStateGate)
            {
                _mariaDbInstallState = new(installationId, true, false, false, current.Stage,
                    current.Message, overallPercent, _mariaDbSettings.Version,
                    current.Download.BytesDownloaded, current.Download.TotalBytes,
                    current.Download.BytesPerSecond, DateTimeOffset.UtcNow);
            }
            var percent = current.Percent?.ToString() ?? "?";
            System.Diagnostics.Debug.WriteLine(
                $"[MariaDbInstallationUi] Progress: {current.Stage} {percent}% - {current.Message}");
            LogMariaDbInstall(current);
            // The install at window start shows its progress on the splash (_loading and
            // _installationProgress), on the UI thread, since reports arrive on any thread.
            if (splash.startup && IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(new MariaDbProgressUpdate { progress = current, reporter = splash }.Apply));
        };
        // Messages that StartAsync reports are filed under the verification stage when they begin
        // with the "Ponowne otwieranie" prefix, and under initialization otherwise. This stage
        // choice decides how phase durations are split.
        Action<string, int?> startProgress = (startMessage, startPercent) => reportProgress(
            new MariaDbInstallProgress(startMessage.StartsWith("Ponowne otwieranie", StringComparison.Ordinal)
                ? "verification"
                : "initialization", startMessage, startPercent, 0, null));
        var ownsOperation = false;
        MariaDbPrepared? prepared = null;
        // The state is published before waiting on the gate, so callers see an installation in
        // progress even while another embedded operation still holds it.
        lock (_mariaDbStateGate)
        {
            _mariaDbInstallClock = clock;
            _mariaDbInstallState = new(installationId, true, false, false, "configuration",
                "Przygotowywanie instalacji MariaDB…", 0, _mariaDbSettings.Version, 0, null, 0,
                DateTimeOffset.UtcNow);
        }
        try
        {
            await _embeddedOperation.WaitAsync(_lifetime.Token);
            // ownsOperation is set only after the wait succeeds, so the finally block never
            // releases a gate that this call did not acquire.
            ownsOperation = true;
            prepared = await _mariaDbInstaller.PrepareAsync(reportProgress, _lifetime.Token);
            lock (_mariaDbStateGate)
            {
                _mariaDbInstallState = _mariaDbInstallState with
                {
                    Version = prepared.Version
                };
            }

            // If the server is ready but reports a different version, it is left running and
            // nothing is started. The completion message then says the update applies on the next
            // program start.
            var activeStoppedForUpdate = _embeddedDatabase?.Status.Ready == true
                && _embeddedDatabase.Status.Version != prepared.Version;
            if (!activeStoppedForUpdate)
            {
                // A ready server of the same version is reused as it is. An instance that is not
                // ready is disposed and replaced by one built from prepared.
                if (_embeddedDatabase?.Status.Ready != true)
                {
                    if (_embeddedDatabase is not null)
                    {
                        await _embeddedDatabase.DisposeAsync();
                    }
                    _embeddedDatabase = NewEmbeddedDatabase(prepared);
                }

                reportProgress(new MariaDbInstallProgress("initialization", "Uruchamianie MariaDB…", 86, 0, null));
                await _embeddedDatabase.StartAsync(_lifetime.Token, startProgress);

                await _embeddedDatabase.VerifyServerAsync(_lifetime.Token);
            }

            var message = activeStoppedForUpdate
                ? $"MariaDB {prepared.Version} przygotowana. Aktualizacja zostanie zastosowana przy kolejnym uruchomieniu programu."
                : $"MariaDB {prepared.Version} jest gotowa. Możesz otworzyć bazę danych.";
            var success = new MariaDbInstallProgress("completed", message, 100, 0, null);
            reportProgress(success);
            // Succeeded and RestartRequired are set after the completed report, because
            // reportProgress rebuilds the whole state each time and would overwrite them
            // otherwise.
            lock (_mariaDbStateGate)
            {
                _mariaDbInstallState = _mariaDbInstallState with
                {
                    Succeeded = true,
                    RestartRequired = activeStoppedForUpdate
                };
            }
            prepared = null;
        }
        catch (Exception ex)
        {
            LogWindowError(ex, "mariadb_installation");
            // Only ApiException messages reach the user. Any other failure shows generic text with
            // a null percent.
            var failed = new MariaDbInstallProgress("failed", ex is RalroRen.Web.Database.ApiException
                ? ex.Message
                : "Instalacja MariaDB nie powiodła się. Sprawdź szczegóły diagnostyczne instalacji.", null, 0, null);
            reportProgress(failed);
        }
        finally
        {
            // This closes the last open phase, so the saved report also covers the stage that was
            // running at completion or failure.
            if (stage is not null)
            {
                phases.Add(new { stage, durationSeconds = (clock.Elapsed - phaseStarted).TotalSeconds });
            }
            clock.Stop();
            try
            {
                // The snapshot forces Busy to false before the gate is released. A failure to save
                // the report is only logged, so the release and the final state update still run.
                await _mariaDbInstaller.SaveReportAsync(installationId, new
                {
                    state = MariaDbInstallationState() with { Busy = false },
                    phases
                });
            }
            catch (Exception ex)
            {
                LogWindowError(ex, "mariadb_installation_report");
            }
            if (ownsOperation)
            {
                _embeddedOperation.Release();
            }
            // Busy is cleared last, after the gate is released, with a fresh timestamp.
            lock (_mariaDbStateGate)
            {
                _mariaDbInstallState = _mariaDbInstallState with
                {
                    Busy = false,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
            }
        }
    }
}
