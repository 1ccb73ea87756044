/*
 * Shows a web page from a SourceBrowserDocument in a WebView2 window sized to the document but
 * kept within the primary screen's working area. The browser is initialised only once the form is
 * shown, using the supplied environment, and then locked down: web messages, host objects,
 * autofill and password saving are turned off, navigation is limited to absolute http and https
 * URLs, and new windows, permission requests and downloads are refused. If startup fails, the
 * error is logged, the user is told, and the window closes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RalroRen.Web.Forms;

namespace RalroRen.Desktop;

internal sealed class SourceBrowserWindow : Form {
  private readonly WebView2 _view = new() { Dock = DockStyle.Fill };
  private readonly CoreWebView2Environment _environment;
  private readonly SourceBrowserDocument _document;

  public SourceBrowserWindow(SourceBrowserDocument document, CoreWebView2Environment environment) {
    _document = document;
    _environment = environment;
    Text = document.Caption;
    StartPosition = FormStartPosition.CenterParent;
    MinimizeBox = DesktopWindow.WindowMinimizingEnabled;
    // Falls back to 1024x768 when no primary screen is reported; the subtracted margins leave room
    // for the window frame.
    var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
    ClientSize = new Size(
      Math.Min(document.Width, area.Width - 40), Math.Min(document.Height, area.Height - 80));
    MinimumSize = new Size(300, 250);
    Controls.Add(_view);
    Shown += LoadPage;
  }

  private async void LoadPage(object? sender, EventArgs e) {
    try {
      await _view.EnsureCoreWebView2Async(_environment);
      // The form may have been closed while initialisation was awaited.
      if (IsDisposed)
        return;
      var core = _view.CoreWebView2;
      core.Settings.IsWebMessageEnabled = false;
      core.Settings.AreHostObjectsAllowed = false;
      core.Settings.IsGeneralAutofillEnabled = false;
      core.Settings.IsPasswordAutosaveEnabled = false;
      // Cancels any navigation whose target is not an absolute URL with an http or https scheme.
      core.NavigationStarting += (_, request) => {
        request.Cancel = !Uri.TryCreate(request.Uri, UriKind.Absolute, out var uri)
          || uri.Scheme is not ("http" or "https");
      };
      // Marking the request handled without supplying a window suppresses popups.
      core.NewWindowRequested += (_, request) => request.Handled = true;
      core.PermissionRequested += (_, request) =>
        request.State = CoreWebView2PermissionState.Deny;
      core.DownloadStarting += (_, request) => {
        request.Cancel = true;
        request.Handled = true;
      };
      core.Navigate(_document.Url);
    } catch (Exception error) {
      // A window closed during initialisation drops the error silently instead of showing a
      // dialog.
      if (IsDisposed || Disposing)
        return;
      DesktopErrors.Log(error, "source_browser");
      DesktopMessageDialog.Show(
        this, "Nie udało się otworzyć strony w oknie programu. Sprawdź połączenie z Internetem i spróbuj otworzyć stronę ponownie.",
        Text, false, true, false);
      Close();
    }
  }

  protected override void Dispose(bool disposing) {
    if (disposing)
      _view.Dispose();
    base.Dispose(disposing);
  }
}
