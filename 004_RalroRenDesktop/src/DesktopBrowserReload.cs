using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.WinForms;

namespace RalroRen.Desktop;

/// <summary>
/// F5 and Ctrl+R reload the page of a window's browser. The key handler is shared by every browser;
/// it finds the reload of the browser that raised the key.
/// </summary>
internal sealed class DesktopBrowserReload : IDisposable
{
    private static readonly ConditionalWeakTable<WebView2, DesktopBrowserReload> Registered = new();
    private readonly WebView2 _browser;
    private readonly Action<Exception> _failed;

    internal DesktopBrowserReload(WebView2 browser, Action<Exception> failed)
    {
        _browser = browser;
        _failed = failed;
        Registered.AddOrUpdate(browser, this);
    }

    internal static void HandleKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.KeyData is not (Keys.F5 or (Keys.Control | Keys.R))) return;
        if (sender is not WebView2 browser || !Registered.TryGetValue(browser, out var reload)) return;
        args.Handled = true;
        args.SuppressKeyPress = true;
        reload.Reload();
    }

    private void Reload()
    {
        try { _browser.CoreWebView2?.Reload(); }
        catch (Exception error) when (error is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            _failed(error);
        }
    }

    public void Dispose() => Registered.Remove(_browser);
}
