using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using RalroRen.Web.Tools;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// Tells the page, once it has loaded, whether required fields are switched off in the local
    /// settings, so it can show that they are not enforced.
    /// </summary>
    private void PostRequiredPreferenceHint()
    {
        if (_application is null || _browser.CoreWebView2 is not { } browser) return;
        var disabled = _application.Services.GetRequiredService<LocalPreferences>().Current.DisableRequiredFields == true;
        browser.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "desktop-required-fields", disabled }));
    }

    /// <summary>
    /// Files the page downloads from this host: each is saved where the user chooses in a save dialog.
    /// A download opened as a new window is fetched by a hidden browser of the same session.
    /// </summary>
    private static class DesktopUserFiles
    {
        /// <summary>A GET download of this host: a path under /api/ that ends in /download.</summary>
        internal static bool IsLocalDownloadUri(Uri uri, Uri application) =>
            uri.IsAbsoluteUri && uri.UserInfo.Length == 0 &&
            uri.GetLeftPart(UriPartial.Authority) == application.GetLeftPart(UriPartial.Authority) &&
            uri.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal) &&
            uri.AbsolutePath.EndsWith("/download", StringComparison.Ordinal);

        internal static async void Download(CoreWebView2Environment environment, Uri uri, DesktopWindow owner)
        {
            try
            {
                var options = environment.CreateCoreWebView2ControllerOptions();
                // The same private session as the window's browser, so the request carries its login.
                options.IsInPrivateModeEnabled = true;
                var controller = await environment.CreateCoreWebView2ControllerAsync(owner.Handle, options);
                controller.IsVisible = false;
                var core = controller.CoreWebView2;
                var started = false;
                core.DownloadStarting += (_, download) =>
                {
                    started = true;
                    DownloadStarting(download, owner);
                    download.DownloadOperation.StateChanged += (_, _) =>
                    {
                        if (download.DownloadOperation.State != CoreWebView2DownloadState.InProgress) controller.Close();
                    };
                };
                // A page that is not a file ends the hidden browser at once.
                core.NavigationCompleted += (_, _) => { if (!started) controller.Close(); };
                core.Navigate(uri.AbsoluteUri);
            }
            catch (Exception error)
            {
                if (!owner.IsDisposed && !owner._shutdownInProgress) owner.LogWindowError(error, "desktop_download");
            }
        }

        /// <summary>
        /// The save dialog replaces WebView2's download bar; a dismissed dialog cancels the download.
        /// </summary>
        internal static void DownloadStarting(CoreWebView2DownloadStartingEventArgs download, DesktopWindow owner)
        {
            var deferral = download.GetDeferral();
            owner.BeginInvoke(() =>
            {
                using (deferral)
                {
                    try
                    {
                        if (owner._shutdownInProgress || owner.IsDisposed)
                        {
                            download.Cancel = true;
                            return;
                        }
                        using var dialog = new SaveFileDialog
                        {
                            Title = "Zapisz plik",
                            FileName = Path.GetFileName(download.ResultFilePath),
                            Filter = "Wszystkie pliki (*.*)|*.*",
                            OverwritePrompt = true,
                            RestoreDirectory = true
                        };
                        if (dialog.ShowDialog(owner) == DialogResult.OK)
                        {
                            download.ResultFilePath = dialog.FileName;
                            download.Handled = true;
                        }
                        else download.Cancel = true;
                    }
                    catch (Exception error)
                    {
                        download.Cancel = true;
                        owner.LogWindowError(error, "desktop_download");
                    }
                }
            });
        }
    }
}
