/*
 * Holds an optional callback that switches startup on or off, and Available reports whether one
 * was registered.
 */
using System.Threading.Tasks;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

public sealed class LocalDesktopPreferences
{
    private Func<bool, Task>? _startup;

    public bool Available => _startup != null;

    public void Register(Func<bool, Task> startup) => _startup = startup;

    internal Task SetStartupAsync(bool value)
    {
        // Without a registered callback the call fails with a 422 error instead of silently doing
        // nothing.
        return _startup?.Invoke(value)
            ?? throw new ApiException(422, "desktop_settings_required",
                "Autostart można zmienić w aplikacji Windows.");
    }
}
