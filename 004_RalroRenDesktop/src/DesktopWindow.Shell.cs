using System.Net;
using Microsoft.AspNetCore.Http;
using RalroRen.Web;
using RalroRen.Web.Database;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    private void ActivateFromRequest() => BringToFromSecondInstance();

    /// <summary>A close asked for by the page or the program, which hiding in the tray never replaces.</summary>
    private void CloseExplicitly()
    {
        _explicitCloseRequested = true;
        Close();
    }

    private ValueTask CloseProgramWindowAsync(CancellationToken ct)
    {
        if (!_shutdownInProgress && !IsDisposed) CloseExplicitly();
        return ValueTask.CompletedTask;
    }

    /// <summary>The document windows of this window close without asking.</summary>
    private void CloseWindowsSilently()
    {
        if (_shutdownInProgress || IsDisposed) return;
        foreach (Form owned in OwnedForms) owned.Close();
        _printPreview = null;
    }

    /// <summary>Only the application page itself: this host's origin and its root path.</summary>
    private bool IsAllowedApplicationUri(Uri target) =>
        target.IsAbsoluteUri && target.UserInfo.Length == 0 &&
        target.GetLeftPart(UriPartial.Authority) == _applicationUri.GetLeftPart(UriPartial.Authority) &&
        target.AbsolutePath == "/";

    /// <summary>Whether a page address belongs to this window's host.</summary>
    private bool IsClaimedApplicationOrigin(Uri? source) =>
        source is { IsAbsoluteUri: true } &&
        source.GetLeftPart(UriPartial.Authority) == _applicationUri.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// The desktop's own endpoints answer only this window's page: a loopback caller that names this
    /// host, and, when the browser sends an origin, this host's origin. Other requests pass on.
    /// </summary>
    private Task GuardLocalApi(HttpContext context, RequestDelegate next)
    {
        if (context.Request.Path.StartsWithSegments("/api/desktop"))
        {
            var origin = context.Request.Headers.Origin.ToString();
            if (context.Connection.RemoteIpAddress is not { } remote || !IPAddress.IsLoopback(remote) ||
                !string.Equals(context.Request.Host.Value, _applicationUri.Authority, StringComparison.OrdinalIgnoreCase) ||
                origin.Length > 0 && !string.Equals(origin, _applicationUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                throw new ApiException(403, "desktop_request_origin", "Ta operacja jest dostępna tylko w oknie programu.");
        }
        return next(context);
    }

    /// <summary>
    /// The window leaves the taskbar for an icon in the notification area; the icon brings it back
    /// or closes the program.
    /// </summary>
    private void HideInTray()
    {
        if (_tray is null)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Otwórz", null, (_, _) => ShowFromTray());
            menu.Items.Add("Zamknij program", null, (_, _) => CloseExplicitly());
            _tray = new NotifyIcon { Icon = _applicationIcon, Text = ProductIdentity.Brand.DisplayName, ContextMenuStrip = menu };
            _tray.DoubleClick += (_, _) => ShowFromTray();
        }
        _tray.Visible = true;
        Hide();
    }

    private void ShowFromTray()
    {
        if (_tray is not null) _tray.Visible = false;
        Show();
        BringToFromSecondInstance();
    }
}
