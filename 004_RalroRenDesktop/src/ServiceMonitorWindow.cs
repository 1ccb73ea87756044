/*
 * Shows a log-monitor page in a window that can be pinned on top, with its WebView2 locked to the
 * one given address. Once shown, it initialises the view and turns off dev tools, context menus,
 * pop-up windows and permission requests. It also cancels any navigation to another URI.
 */
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace RalroRen.Desktop;

internal sealed class ServiceMonitorWindow : Form
{
	private readonly WebView2 _view;
	internal ServiceMonitorWindow(Uri uri, CoreWebView2Environment environment, Icon? icon)
	{
		_view = new() { Dock = DockStyle.Fill };
		Text = "RalroRen — monitor logów";
		Width = 1000;
		Height = 620;
		MinimumSize = new(560, 350);
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = DesktopWindow.WindowMinimizingEnabled;
		if (icon is not null) Icon = (Icon)icon.Clone();
		var pin = new CheckBox { Text = "Zawsze na wierzchu", Dock = DockStyle.Top, Height = 28,
			Padding = new(8, 0, 0, 0) };
		pin.CheckedChanged += (_, _) => TopMost = pin.Checked;
		Controls.Add(_view);
		// Added after the view so it docks first and takes the top strip, leaving the rest to the
		// filled view.
		Controls.Add(pin);
		Shown += async (_, _) =>
		{
			try
			{
				await _view.EnsureCoreWebView2Async(environment);
				// The window may have closed while initialisation was awaited.
				if (IsDisposed) return;
				var view = _view.CoreWebView2;
				view.Settings.AreDevToolsEnabled = false;
				view.Settings.AreDefaultContextMenusEnabled = false;
				view.NewWindowRequested += (_, e) => e.Handled = true;
				view.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
				view.NavigationStarting += (_, e) =>
					{
						if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var requested) || requested != uri) e.Cancel = true;
					};
				view.Navigate(uri.AbsoluteUri);
			}
			catch (Exception) { if (!IsDisposed) Text = "Nie udało się otworzyć monitora — zamknij okno i spróbuj ponownie"; }
		};
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) _view.Dispose();
		base.Dispose(disposing);
	}
}
