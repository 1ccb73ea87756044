using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Tools;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    private const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The local settings page switches starting the program with Windows through this window.</summary>
    private void RegisterLocalPreferences() =>
        _application!.Services.GetRequiredService<LocalDesktopPreferences>().Register(SetWindowsStartupAsync);

    /// <summary>Starting with Windows is the program's entry in the current user's Run key.</summary>
    private static Task SetWindowsStartupAsync(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(StartupKey);
        if (enabled)
            run.SetValue(ProductIdentity.Brand.Name, "\"" + (Environment.ProcessPath
                ?? Path.Combine(AppContext.BaseDirectory, ProductIdentity.DesktopExecutable)) + "\"");
        else
            run.DeleteValue(ProductIdentity.Brand.Name, false);
        return Task.CompletedTask;
    }

    /// <summary>A module's lifecycle asks for its settings: the message is shown over this window.</summary>
    private Task ShowLifecycleSettingsAsync(string message, CancellationToken ct)
    {
        if (_shutdownInProgress || IsDisposed) return Task.CompletedTask;
        return InvokeAsync(() => DesktopMessageDialog.Show(this, message, "Ustawienia modułu"), ct);
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record MachineProfileRequest([property: JsonRequired] int ProfileId, bool Remove = false);

    /// <summary>
    /// On a machine-wide installation a connection is shared with every user of the computer, or
    /// withdrawn, through an elevated copy of the program.
    /// </summary>
    private void MapMachineDatabaseProfiles(WebApplication app)
    {
        if (!_windows.MachineInstall) return;
        app.MapPost("/api/desktop/database-profiles/machine", async (HttpContext context, MachineProfileRequest request,
            DatabaseProfiles profiles, CancellationToken ct) =>
        {
            RequireEmbeddedQuery(context);
            var profile = (await profiles.GetAsync(ct)).FirstOrDefault(item => item.Id == request.ProfileId)
                ?? throw new ApiException(404, "profile_not_found", "Nie znaleziono połączenia. Odśwież listę baz.");
            await DesktopMachineInstallation.ChangeSharedProfileAsync(profile, request.Remove, ct);
            return Results.Json(new { ok = true, profileId = profile.Id, shared = !request.Remove });
        });
    }
}
