/*
 * Pascal host that accepts exactly one GoogleCalendarSync call with no arguments and records it in
 * Requested. A repeat call, any other call, or any global read throws the sync host's 422 error.
 */
namespace RalroRen.Web.Navigation;

using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

internal sealed class SourceGoogleCalendarToggleHost : IPascalHost
{
    internal static readonly PascalHostCapabilities Capabilities =
        NavigationPascalHost.Capabilities.Snapshot(
            new Dictionary<string, PascalHostFunctionSignature>(
                StringComparer.OrdinalIgnoreCase)
            {
                ["GoogleCalendarSync"] = new("boolean", 0, 0, true),
            });

    internal bool Requested { get; private set; }

    public object? GetGlobal(string name) =>
        throw SourceGoogleCalendarSyncHost.Invalid();

    public object? Invoke(string name, IReadOnlyList<object?> args)
    {
        if (!name.Equals("GoogleCalendarSync", StringComparison.OrdinalIgnoreCase)
            || args.Count != 0 || Requested)
        {
            throw SourceGoogleCalendarSyncHost.Invalid();
        }

        // The script always sees false, and the caller acts on Requested instead.
        Requested = true;
        return false;
    }
}
