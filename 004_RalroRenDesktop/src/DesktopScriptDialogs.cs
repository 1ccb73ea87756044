/*
 * Replaces WebView2's built-in alert, confirm, prompt and before-unload dialogs with modal Windows
 * Forms dialogs for pages on one application path. Opening takes a deferral, queues the dialog
 * onto the owner form's message loop and completes the deferral once, accepting only on a positive
 * answer. Dispose unsubscribes, closes any open dialog and completes the deferrals still listed in
 * _pending.
 */
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace RalroRen.Desktop;

internal sealed class DesktopScriptDialogs : IDisposable
{
	private readonly Form _owner;
	private readonly WebView2 _view;
	private readonly Uri _application;
	private readonly Func<CoreWebView2ScriptDialogKind, string, string, (bool Result, string Text)> _show;
	private readonly Action<Exception> _error;
	/// <summary>
	/// Holds the Finish callbacks of dialogs that are queued but not yet finished, so Dispose can
	/// complete their deferrals.
	/// </summary>
	private readonly HashSet<Action> _pending = [];
	private Form? _dialog;
	private bool _disposed;

	internal DesktopScriptDialogs(Form owner, WebView2 view, Uri application, Action<Exception> error,
		Func<CoreWebView2ScriptDialogKind, string, string, (bool Result, string Text)>? show = null)
	{
		_owner = owner;
		_view = view;
		_application = application;
		_error = error;
		_show = show ?? Show;
		view.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
		view.CoreWebView2.ScriptDialogOpening += Opening;
	}

	internal static bool IsApplicationDocument(Uri application, string source) =>
		Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.UserInfo.Length == 0
		&& uri.GetLeftPart(UriPartial.Path).Equals(application.GetLeftPart(UriPartial.Path), StringComparison.Ordinal);

	private void Opening(object? sender, CoreWebView2ScriptDialogOpeningEventArgs request)
	{
		if (_disposed || _owner.IsDisposed || _owner.Disposing || !IsApplicationDocument(_application, request.Uri))
			return;
		var deferral = request.GetDeferral();
		var completed = false;
		// Idempotent, because the queued callback, the catch below and Dispose may each call it
		// for the same deferral.
		void Finish()
		{
			if (completed) return;
			completed = true;
			deferral.Complete();
		}
		try
		{
			_pending.Add(Finish);
			// Queued rather than shown inline, so the event handler returns and the modal dialog
			// runs later on the form's thread.
			_owner.BeginInvoke(() =>
			{
				try
				{
					if (_disposed || completed || _owner.IsDisposed || _owner.Disposing) return;
					var decision = _show(request.Kind, request.Message, request.DefaultText);
					// Rechecked after the modal returns, since Dispose may have closed the dialog
					// and already completed the deferral. Without Accept, the completed deferral
					// declines the dialog.
					if (decision.Result && !_disposed && !_owner.IsDisposed)
					{
						if (request.Kind == CoreWebView2ScriptDialogKind.Prompt) request.ResultText = decision.Text;
						request.Accept();
					}
				}
				catch (Exception exception) { if (!_disposed) _error(exception); }
				finally { _pending.Remove(Finish); Finish(); }
			});
		}
		catch (Exception exception) { _pending.Remove(Finish); Finish(); if (!_disposed) _error(exception); }
	}

	private (bool Result, string Text) Show(CoreWebView2ScriptDialogKind kind, string message, string defaultText)
	{
		// Only one dialog is shown at a time; a request that arrives while one is open is declined
		// with empty text.
		if (_dialog is not null) return (false, "");
		using var dialog = new Form
		{
			Text = kind == CoreWebView2ScriptDialogKind.Alert ? "Informacja" : "Potwierdzenie",
			FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
			ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false,
			AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = new("Segoe UI", 10f)
		};
		var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new(20), Width = 620 };
		// The message box height is the wrapped text height plus 20 px, kept between 70 and 240. A
		// 40 px text gets 70, and a 400 px text gets 240 and scrolls.
		var text = new TextBox
		{
			Text = kind == CoreWebView2ScriptDialogKind.Beforeunload ? "Opuścić formularz? Niezapisane zmiany mogą zostać utracone." : message,
			ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
			BackColor = SystemColors.Control, TabStop = false, Width = 580,
			Height = Math.Clamp(TextRenderer.MeasureText(message, dialog.Font,
				new(560, int.MaxValue), TextFormatFlags.WordBreak).Height + 20, 70, 240)
		};
		panel.Controls.Add(text);
		var input = new TextBox { Width = 580, Text = defaultText, Margin = new(0, 8, 0, 12) };
		if (kind == CoreWebView2ScriptDialogKind.Prompt) panel.Controls.Add(input);
		var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.LeftToRight, Margin = new(0, 12, 0, 0) };
		var ok = new Button { Text = kind == CoreWebView2ScriptDialogKind.Alert ? "OK" : "Tak",
			DialogResult = DialogResult.OK, AutoSize = true, Padding = new(12, 4, 12, 4) };
		var confirmation = kind == CoreWebView2ScriptDialogKind.Prompt;
		if (confirmation) ok.Text = "Zatwierdź";
		var cancel = new Button { Text = confirmation ? "Anuluj" : "Nie", DialogResult = DialogResult.Cancel,
			AutoSize = true, Padding = new(12, 4, 12, 4) };
		buttons.Controls.Add(DesktopMessageDialog.CopyButton(text.Text));
		if (confirmation) buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);
		if (kind != CoreWebView2ScriptDialogKind.Alert && !confirmation) buttons.Controls.Add(cancel);
		// Enter confirms alerts and prompts but picks the declining button for confirm and
		// before-unload dialogs. Escape maps to the cancel button except in alerts, where it is
		// OK.
		dialog.AcceptButton = kind == CoreWebView2ScriptDialogKind.Alert || kind == CoreWebView2ScriptDialogKind.Prompt ? ok : cancel;
		dialog.CancelButton = kind == CoreWebView2ScriptDialogKind.Alert ? ok : cancel;
		panel.Controls.Add(buttons);
		dialog.Controls.Add(panel);
		dialog.Shown += (_, _) =>
		{
			if (kind == CoreWebView2ScriptDialogKind.Prompt) { input.Focus(); input.SelectAll(); }
			else dialog.ActiveControl = (Control)dialog.AcceptButton;
		};
		_dialog = dialog;
		try { return (dialog.ShowDialog(_owner) == DialogResult.OK, input.Text); }
		finally { _dialog = null; }
	}

	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		_view.CoreWebView2.ScriptDialogOpening -= Opening;
		_dialog?.Close();
		foreach (var finish in _pending.ToArray()) finish();
		_pending.Clear();
	}
}
