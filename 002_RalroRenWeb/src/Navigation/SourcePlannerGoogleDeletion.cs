/*
 * Guards the Google Calendar delete call made by the planner task list's Pascal script. Matches
 * recognises that one list setup: table dk_planner in module 02_zaplanowane_zadania, with a single
 * list script zadania_list.pas. Capabilities is a snapshot of the navigation host's capabilities
 * that adds GoogleCalendarDeleteItem, which takes exactly two arguments and returns boolean.
 * Invoke checks each call against the stored row before it yields a delete target.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Integrations;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal static class SourcePlannerGoogleDeletion
{
    internal static readonly PascalHostCapabilities Capabilities =
        NavigationPascalHost.Capabilities.Snapshot(new Dictionary<string, PascalHostFunctionSignature>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["GoogleCalendarDeleteItem"] = new PascalHostFunctionSignature("boolean", 2, 2, true)
        });

    internal static bool Matches(NavigationItem list) =>
        list.Module == "02_zaplanowane_zadania" && list.Table == "dk_planner"
        && list.ListScripts.Count == 1 && list.ListScripts[0].Module == list.Module
        && list.ListScripts[0].File == "zadania_list.pas";

    internal static bool Linked(IReadOnlyDictionary<string, string> row) =>
        !string.IsNullOrWhiteSpace(row.GetValueOrDefault("gid"));

    internal static GoogleCalendarDeleteTarget? Invoke(
        PascalExecutionContext context,
        IReadOnlyList<object?> arguments,
        IReadOnlyDictionary<string, string> row)
    {
        var site = context.ActiveHostCallSite;
        // The call must come from the fondelete routine of unit dk_planner_list and pass two
        // arguments; any other call is rejected with 422.
        if (site is null || !site.UnitName.Equals("dk_planner_list", StringComparison.OrdinalIgnoreCase)
            || !site.Routine.Equals("fondelete", StringComparison.OrdinalIgnoreCase)
            || arguments.Count != 2) throw new ApiException(422, "google_calendar_delete_source",
                "Wywołanie Google nie należy do źródłowego usunięcia zadania.", null);
        var eventId = row.GetValueOrDefault("gid") ?? "";
        var calendarId = row.GetValueOrDefault("gcid") ?? "";
        // The arguments are the calendar id, then the event id. They must equal the row's gcid and
        // gid, with missing values taken as empty text; otherwise the call fails with 409.
        if (eventId != PascalEvaluator.Text(arguments[1]) || calendarId != PascalEvaluator.Text(arguments[0]))
            throw new ApiException(409, "google_calendar_delete_identity",
                "Identyfikatory Google z Pascala różnią się od zapisanych w zadaniu.", null);
        // A row with a blank gid yields null instead of a target.
        return string.IsNullOrWhiteSpace(eventId) ? null
            : new GoogleCalendarDeleteTarget(context.RecordId, calendarId, eventId);
    }
}
