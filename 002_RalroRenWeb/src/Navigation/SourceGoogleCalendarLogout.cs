/*
 * Pascal host for a source list option that logs out of Google Calendar. Matches and MatchesSource
 * recognise the mnGoogleOff handler on one of two fixed module, table and list-script
 * combinations. Invoke accepts a single GoogleCalendarLogout call, which sets Requested for the
 * caller to read afterwards, and passes ShowMessage text into the execution context's messages.
 * Any other call or global read throws a 422 error.
 */
namespace RalroRen.Web.Navigation;

using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

internal sealed class SourceGoogleCalendarLogout(PascalExecutionContext context) : IPascalHost
{
    readonly PascalExecutionContext executionContext = context;

    internal static readonly PascalHostCapabilities Capabilities =
        NavigationPascalHost.Capabilities.Snapshot(
            new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["GoogleCalendarLogout"] = new("boolean", 0, 0, true),
            });

    internal static bool Matches(NavigationItem list, NavigationContextAction action) =>
        action.Handler.Equals("mnGoogleOff", StringComparison.OrdinalIgnoreCase) && MatchesSource(list);
    /// <summary>
    /// Requires exactly one list script, and that script must belong to the list's own module.
    /// </summary>
    internal static bool MatchesSource(NavigationItem list) =>
        list.ListScripts.Count == 1 && ((list.Module == "02_instalacje" &&
            list.Table == "dk_instalacje" && list.ListScripts[0].File ==
            "dk_instalacje_list.pas")
        || (list.Module == "02_zaplanowane_zadania_markpro" &&
            list.Table == "dk_planner" && list.ListScripts[0].File ==
            "zadania_list.pas")) && list.ListScripts[0].Module == list.Module;
    internal bool Requested { get; private set; }

    /// <summary>
    /// The script may not read any global through this host.
    /// </summary>
    public object? GetGlobal(string name) =>
        throw Invalid();

    public object? Invoke(string name, IReadOnlyList<object?> args)
    {
        // A second logout call finds Requested already set and falls through to the error.
        if (name.Equals("GoogleCalendarLogout", StringComparison.OrdinalIgnoreCase)
            && args.Count == 0 && !Requested)
        {
            Requested = true;
            return true;
        }

        if (name.Equals("ShowMessage", StringComparison.OrdinalIgnoreCase) && args.Count == 1)
        {
            executionContext.Messages.Add(new PascalMessage("info", PascalEvaluator.Text(args[0])));
            return PascalNil.Instance;
        }

        throw Invalid();
    }

    internal static ApiException Invalid() =>
        new(422, "google_calendar_logout_source",
            "Źródłowa opcja wylogowania nie odpowiada lokalnemu połączeniu Kalendarza Google.");
}
