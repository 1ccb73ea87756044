/*
 * Lets Ctrl+Alt+P in the hosted page request a screenshot. AttachAsync injects a script into
 * application documents that catches the keystroke and posts a random per-attachment token to the
 * host, relaying from frames through the top window. The host acts only when the token matches and
 * both the sender and the current page are application documents. IsKeyDown and IsRepeat recognise
 * the same chord in native window messages.
 */
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
namespace RalroRen.Desktop;

internal static class DesktopScreenshotShortcut
{
	internal const Keys Key = Keys.Control | Keys.Alt | Keys.P;

	internal static Task AttachAsync(CoreWebView2 view, Uri application, Func<bool> canRequest,
		Action requestScreenshot)
	{
		// Serialized as JSON so it matches WebMessageAsJson exactly and can be embedded in the
		// script as a string literal.
		var message = JsonSerializer.Serialize("desktop-screenshot:" + Guid.NewGuid().ToString("N"));
		view.Settings.IsWebMessageEnabled = true;
		view.WebMessageReceived += (_, request) =>
		{
			if (!string.Equals(request.WebMessageAsJson, message, StringComparison.Ordinal)) return;
			if (!DesktopScriptDialogs.IsApplicationDocument(application, request.Source)) return;
			if (!DesktopScriptDialogs.IsApplicationDocument(application, view.Source)) return;
			if (canRequest()) requestScreenshot();
		};
		return view.AddScriptToExecuteOnDocumentCreatedAsync(DocumentScript(application, message));
	}

	private static string DocumentScript(Uri application, string message) => $$"""
		(() => {
		  const origin = {{JsonSerializer.Serialize(application.GetLeftPart(UriPartial.Authority))}};
		  if (location.origin !== origin || location.pathname !== "/") return;
		  const message = {{message}};
		  const topLevel = window === window.top;
		  const send = topLevel
		    ? window.chrome?.webview?.postMessage.bind(window.chrome.webview)
		    : value => window.top.postMessage(value, origin);
		  if (!send) return;
		  if (topLevel) window.addEventListener("message", event => {
		    if (event.source !== window && event.origin === origin && event.data === message) send(message);
		  });
		  window.addEventListener("keydown", event => {
		    if (!event.isTrusted || event.isComposing || !event.ctrlKey || !event.altKey || event.shiftKey || event.metaKey
		        || event.getModifierState("AltGraph") || event.code !== "KeyP") return;
		    event.preventDefault();
		    event.stopImmediatePropagation();
		    if (!event.repeat) send(message);
		  }, true);
		})();
		""";

	/// <summary>
	/// 0x100 and 0x104 are the key-down messages, and Alt chords arrive as the system variant.
	/// </summary>
	internal static bool IsKeyDown(Message message, Keys modifiers) =>
		message.Msg is 0x100 or 0x104 && (int)message.WParam.ToInt64() == 'P'
		&& modifiers == (Keys.Control | Keys.Alt);

	/// <summary>
	/// Bit 30 of lParam is set when the key was already down, which marks an auto-repeat.
	/// </summary>
	internal static bool IsRepeat(Message message) => (message.LParam.ToInt64() & 0x4000_0000L) != 0;
}
