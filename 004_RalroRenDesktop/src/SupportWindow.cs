using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RalroRen.Web.Support;

namespace RalroRen.Desktop;

/// <summary>
/// The support system in a window of the program: it opens with the signed launch form posted to
/// the support address, so the user arrives signed in. Links to other sites open in the default
/// browser.
/// </summary>
internal sealed class SupportWindow : Form
{
    private readonly WebView2 _view = new() { Dock = DockStyle.Fill };

    internal SupportWindow(SupportLaunch launch, CoreWebView2Environment environment)
    {
        Text = "System zgłoszeń";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1100, 800);
        MinimumSize = new Size(600, 400);
        MinimizeBox = DesktopWindow.WindowMinimizingEnabled;
        Controls.Add(_view);
        Shown += async (_, _) =>
        {
            try
            {
                await _view.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                var core = _view.CoreWebView2;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                var home = new Uri(SupportLaunch.Destination).GetLeftPart(UriPartial.Authority);
                core.NavigationStarting += (_, navigation) =>
                {
                    if (!Uri.TryCreate(navigation.Uri, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttps)
                        navigation.Cancel = true;
                    else if (target.GetLeftPart(UriPartial.Authority) != home)
                    {
                        navigation.Cancel = true;
                        Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                    }
                };
                core.NewWindowRequested += (_, request) =>
                {
                    request.Handled = true;
                    if (Uri.TryCreate(request.Uri, UriKind.Absolute, out var target) && target.Scheme == Uri.UriSchemeHttps)
                        Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                };
                core.PermissionRequested += (_, request) => request.State = CoreWebView2PermissionState.Deny;
                var form = environment.CreateWebResourceRequest(SupportLaunch.Destination, "POST",
                    new MemoryStream(launch.Encode()), "Content-Type: application/x-www-form-urlencoded");
                core.NavigateWithWebResourceRequest(form);
            }
            catch (Exception error)
            {
                if (IsDisposed || Disposing) return;
                DesktopErrors.Log(error, "support_window");
                DesktopMessageDialog.Show(this, "Nie udało się otworzyć systemu zgłoszeń. Sprawdź połączenie z Internetem i spróbuj ponownie.",
                    Text, false, true, false);
                Close();
            }
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _view.Dispose();
        base.Dispose(disposing);
    }
}
