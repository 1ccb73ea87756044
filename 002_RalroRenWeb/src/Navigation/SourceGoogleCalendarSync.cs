/*
 * Lets a list script start Google Calendar synchronisation against a calendar status and calendar
 * list captured when the host is built. The script's calls set Range, OpenSettings and Refresh,
 * which the caller reads after the script finishes. GoogleCalendarSourceRange turns the script's
 * two text timestamps into a half-open local-time interval.
 */
namespace RalroRen.Web.Navigation;

using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Pascal;
using System.Text.Json;

internal sealed record GoogleCalendarSourceRange(DateTimeOffset From, DateTimeOffset Until)
{
    /// <summary>
    /// Both strings must match "yyyy-MM-dd HH:mm:ss" exactly, start must be before end, end may not
    /// fall in year 9999, and neither may lie in a local clock-change gap. The year check keeps the
    /// added second below from overflowing.
    /// </summary>
    internal static GoogleCalendarSourceRange Read(string from, string until)
    {
        if (!DateTime.TryParseExact(
                from,
                "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var start)
            || !DateTime.TryParseExact(
                until,
                "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var end)
            || start >= end
            || end.Year == DateTime.MaxValue.Year
            || TimeZoneInfo.Local.IsInvalidTime(start)
            || TimeZoneInfo.Local.IsInvalidTime(end))
        {
            throw SourceGoogleCalendarSyncHost.Invalid();
        }

        // The inclusive end becomes exclusive: an until of 23:59:59 becomes 00:00:00 on the next
        // day.
        end = end.AddSeconds(1);
        // Each end takes the local offset at its own instant, so the two offsets differ when the
        // range spans a daylight-saving change.
        return new(
            new DateTimeOffset(start, TimeZoneInfo.Local.GetUtcOffset(start)),
            new DateTimeOffset(end, TimeZoneInfo.Local.GetUtcOffset(end)));
    }
}

internal sealed class SourceGoogleCalendarSyncHost(
    PascalExecutionContext context,
    GoogleCalendarStatus status,
    IReadOnlyList<GoogleCalendarListItem> calendars) : IPascalHost
{
    readonly PascalExecutionContext executionContext = context;
    readonly GoogleCalendarStatus calendarStatus = status;
    readonly IReadOnlyList<GoogleCalendarListItem> calendarList = calendars;

    internal static readonly PascalHostCapabilities Capabilities =
        NavigationPascalHost.Capabilities.Snapshot(
            new Dictionary<string, PascalHostFunctionSignature>(
                StringComparer.OrdinalIgnoreCase)
            {
                ["GoogleCalendarLogin"] = new("boolean", 0, 0, true),
                ["GoogleCalendarIsLogin"] = new("boolean", 0, 0, true),
                ["GoogleCalendarGetCalendars"] = new("string", 0, 0, true),
                ["GoogleCalendarSynchronize"] = new("boolean", 2, 2, true),
            });

    /// <summary>
    /// Covers the sync toggle, and also the mnGoogle handler on either list that the logout option
    /// accepts.
    /// </summary>
    internal static bool Matches(NavigationItem list, NavigationContextAction action) =>
        MatchesToggle(list, action)
        || (action.Handler.Equals("mnGoogle", StringComparison.OrdinalIgnoreCase)
            && SourceGoogleCalendarLogout.MatchesSource(list));

    internal static bool MatchesToggle(NavigationItem list, NavigationContextAction action) =>
        action.Handler.Equals("mnGoogleCalendarSync", StringComparison.OrdinalIgnoreCase)
        && list.Module == "02_zaplanowane_zadania" && list.Table == "dk_planner"
        && list.ListScripts.Count == 1 && list.ListScripts[0].Module == list.Module
        && list.ListScripts[0].File == "zadania_list.pas";

    /// <summary>
    /// True for every option handled by this host or the logout host.
    /// </summary>
    internal static bool SelectionOptional(NavigationItem list, NavigationContextAction action) =>
        Matches(list, action) || SourceGoogleCalendarLogout.Matches(list, action);

    internal GoogleCalendarSourceRange? Range { get; private set; }
    internal bool OpenSettings { get; private set; }
    internal bool Refresh { get; private set; }

    public object? GetGlobal(string name) =>
        throw Invalid();

    public object? Invoke(string name, IReadOnlyList<object?> args)
    {
        // Lowercasing makes the names case-insensitive. A wrong argument count, or a failed guard,
        // reaches the throw below.
        switch (name.ToLowerInvariant())
        {
            case "googlecalendarlogin" when args.Count == 0:
                // When events are not allowed, the script receives false and the caller is told to
                // open the settings.
                OpenSettings = !calendarStatus.EventsAllowed;
                return calendarStatus.EventsAllowed;
            case "googlecalendarislogin" when args.Count == 0:
                return calendarStatus.EventsAllowed;
            case "googlecalendargetcalendars" when args.Count == 0:
                // With no calendars the script gets an empty string rather than "[]". Otherwise it
                // gets JSON with web naming.
                return calendarList.Count == 0 ? "" :
                    JsonSerializer.Serialize(calendarList, JsonSerializerOptions.Web);
            // Accepted only once per host and only while events are allowed. A bad range throws
            // from Read.
            case "googlecalendarsynchronize"
                when args.Count == 2 && calendarStatus.EventsAllowed && Range is null:
                Range = GoogleCalendarSourceRange.Read(
                    PascalEvaluator.Text(args[0]),
                    PascalEvaluator.Text(args[1]));
                return true;
            case "refreshactivetable" when args.Count == 0:
                Refresh = true;
                return PascalNil.Instance;
            case "showmessage" when args.Count == 1:
                executionContext.Messages.Add(new PascalMessage(
                    "info",
                    PascalEvaluator.Text(args[0])));
                return PascalNil.Instance;
            // If the indicator helper declines the call, control falls through to the error.
            case "showwait" or "hidewait" when args.Count == 0
                && SourceIndicators.TryInvoke(executionContext, name, args,
                    out var indicator):
                return indicator;
        }

        throw Invalid();
    }

    internal static ApiException Invalid() =>
        new(422, "google_calendar_source",
            "Opcja źródłowa nie odpowiada adapterowi synchronizacji Kalendarza Google.");
}
