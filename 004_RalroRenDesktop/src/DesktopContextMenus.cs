/*
 * Replaces WebView2's own context menu with a WinForms ContextMenuStrip built from the core's
 * command items, filtered to a fixed set of labelled commands. The developer delegate is consulted
 * repeatedly: a 500 ms timer and each menu request copy it into the core's DevTools setting, and
 * it decides whether inspector entries appear and may run. Each request takes a deferral that a
 * one-shot finish action completes; pending finishes are tracked so Dispose can release them. A
 * NativeWindow hooked onto the view's handle closes an open menu when a matching click message
 * arrives.
 */
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalroRen.Desktop;

// The desktop host supplies its own command set instead of WebView2's native context menus.
internal sealed class DesktopContextMenus : IDisposable
{
    /// <summary>
    /// Only commands whose names appear here are shown, so this dictionary is also the allow-list.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["undo"] = "Cofnij", ["redo"] = "Ponów", ["cut"] = "Wytnij", ["copy"] = "Kopiuj", ["paste"] = "Wklej",
        ["pasteAndMatchStyle"] = "Wklej jako tekst", ["selectAll"] = "Zaznacz wszystko",
        ["inspectElement"] = "Zbadaj ᵈᵉᵛᵉˡᵒᵖᵉʳ", ["inspect"] = "Zbadaj ᵈᵉᵛᵉˡᵒᵖᵉʳ"
    };
    // The shortened "inspect" name is the developer shortcut and must never bypass this gate.
    private static bool IsInspector(string name) => name is "inspectElement" or "inspect";

    /// <summary>
    /// Scales by dpi/96; at 144 dpi the scale is 1.5, so (10, 21) becomes (15, 32) because 31.5
    /// rounds away from zero.
    /// </summary>
    internal static System.Drawing.Point DeviceLocation(System.Drawing.Point point, int dpi)
    {
        var scale = dpi / 96.0;
        return new((int)Math.Round(point.X * scale, MidpointRounding.AwayFromZero), (int)Math.Round(point.Y * scale, MidpointRounding.AwayFromZero));
    }
    private readonly WebView2 _view;
    private readonly Func<bool> _developer;
    private readonly Action<Exception>? _error;
    /// <summary>
    /// Non-null while a menu is open; RefreshDeveloper skips work during that time.
    /// </summary>
    private ContextMenuStrip? _menu;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    private readonly ClickWindow _clickWindow;
    /// <summary>
    /// Holds each request's finish action until it runs, so Dispose can complete deferrals for
    /// menus that never closed.
    /// </summary>
    private readonly HashSet<Action> _pending = [];
    private bool _disposed;

    internal DesktopContextMenus(WebView2 view, Func<bool> developer, Action<Exception>? error = null)
    {
        _view = view;
        _developer = developer;
        _error = error;
        _clickWindow = new ClickWindow(view.Handle, () => _menu?.Close(ToolStripDropDownCloseReason.AppClicked));
        view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        RefreshDeveloper();
        view.CoreWebView2.ContextMenuRequested += Requested;
        _timer.Tick += (_, _) => RefreshDeveloper();
        _timer.Start();
    }

    /// <summary>
    /// Writes the setting only when it differs from the delegate. It does nothing while a menu is
    /// open or once the view or this object is gone.
    /// </summary>
    internal void RefreshDeveloper()
    {
        if (_disposed || _menu is not null || _view.IsDisposed || _view.CoreWebView2 is not { } core) return;
        var developer = _developer();
        if (core.Settings.AreDevToolsEnabled != developer) core.Settings.AreDevToolsEnabled = developer;
    }

    private void OpenInspector()
    {
        try
        {
            // The delegate is checked again here, so turning developer mode off between click and
            // close prevents opening.
            if (_disposed || !_developer() || _view.IsDisposed) return;
            _view.CoreWebView2.OpenDevToolsWindow();
        }
        catch (Exception exception)
        {
            if (!_disposed) _error?.Invoke(exception);
        }
    }
    private void Requested(object? sender, CoreWebView2ContextMenuRequestedEventArgs request)
    {
        // Closing a previous menu runs its Closed handler, which posts that menu's own finish.
        _menu?.Close();
        RefreshDeveloper();
        // Setting Handled suppresses the native menu, including when the method returns early
        // below.
        request.Handled = true;
        var items = Commands(request.MenuItems)
            .Where(item => Labels.ContainsKey(item.Name) && (!IsInspector(item.Name) || _developer()))
            .ToArray();
        if (items.Length == 0 && !_developer()) return;
        var deferral = request.GetDeferral();
        var point = DeviceLocation(request.Location, _view.DeviceDpi);
        var menu = new ContextMenuStrip();
        _menu = menu;
        var inspectFallback = false;
        var completed = false;
        Action? finish = null;
        // The completed flag makes finish idempotent, because Closed, the disposed check before
        // Show, and Dispose can each call it.
        finish = () =>
        {
            if (completed) return;
            completed = true;
            _pending.Remove(finish!);
            deferral.Complete();
            menu.Dispose();
        };
        _pending.Add(finish);
        foreach (var item in items)
        {
            var commandId = item.CommandId;
            var inspect = IsInspector(item.Name);
            if (inspect && menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
            // ShortcutKeyDisplayString changes only the label; native accelerators stay disabled.
            var entry = new ToolStripMenuItem(Labels[item.Name])
            {
                Name = item.Name,
                Enabled = item.IsEnabled,
                ShortcutKeyDisplayString = item.ShortcutKeyDescription
            };
            entry.Click += (_, _) =>
            {
                // The developer delegate is checked at click time, so an inspector item opened in
                // developer mode does nothing if the mode has since turned off.
                if (!inspect || _developer()) request.SelectedCommandId = commandId;
                // Developer tools stay optional even when the core enables them.
            };
            menu.Items.Add(entry);
        }
        // Other core versions may expose neither inspector command. Add only
        // the object-aware fallback; the WebView2 key accelerator remains separate.
        if (_developer() && !items.Any(item => IsInspector(item.Name)))
        {
            if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
            var entry = new ToolStripMenuItem(Labels["inspectElement"]) { Name = "inspectElement" };
            // Only records the choice; the DevTools window is opened after the menu closes and the
            // deferral completes.
            entry.Click += (_, _) => inspectFallback = _developer();
            menu.Items.Add(entry);
        }
        menu.Closed += (_, _) =>
        {
            // A newer request may already have replaced _menu, so only this menu's own reference
            // is cleared.
            if (ReferenceEquals(_menu, menu)) _menu = null;
            // Complete after the selected command's own script has entered the queue.
            _view.BeginInvoke(() =>
            {
                finish();
                RefreshDeveloper();
                if (inspectFallback) OpenInspector();
            });
        };
        _view.BeginInvoke(() =>
        {
            // If disposal happens before the posted call runs, the deferral is completed without
            // showing anything.
            if (_disposed || _view.IsDisposed) { finish(); return; }
            menu.Show(_view, point);
        });
    }
    /// <summary>
    /// Flattens submenus recursively and yields only Command items, dropping every other kind.
    /// </summary>
    private static IEnumerable<CoreWebView2ContextMenuItem> Commands(IEnumerable<CoreWebView2ContextMenuItem> items)
    {
        foreach (var item in items)
            if (item.Kind == CoreWebView2ContextMenuItemKind.Command) yield return item;
            else if (item.Kind == CoreWebView2ContextMenuItemKind.Submenu)
                foreach (var child in Commands(item.Children)) yield return child;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // The timer goes first so no tick calls RefreshDeveloper during teardown.
        _timer.Dispose();
        _menu?.Close();
        _clickWindow.ReleaseHandle();
        // Iterates a copy because each finish removes itself from _pending.
        foreach (var finish in _pending.ToArray()) finish();
        if (!_view.IsDisposed && _view.CoreWebView2 is { } core)
        {
            core.ContextMenuRequested -= Requested;
        }
    }

    private sealed class ClickWindow : NativeWindow
    {
        private readonly Action _clicked;
        internal ClickWindow(nint handle, Action clicked)
        {
            _clicked = clicked;
            AssignHandle(handle);
        }
        protected override void WndProc(ref Message message)
        {
            // Every message still reaches base.WndProc, so the view's normal handling is kept;
            // only the menu close is added.
            if (message.Msg == 0x210 && (message.WParam.ToInt64() & 0xffff) == 0x0201) _clicked();
            base.WndProc(ref message);
        }
    }
}
