/*
 * Prepares and runs an optional Pascal planner callback that receives a time range and a resource
 * ID. Prepare resolves the definition's script, authorizes its module, and returns a plan only
 * when the hook exists with exactly three parameters. Execute validates and formats its arguments
 * through Arguments before invoking that plan, and treats a missing plan as approval.
 */
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using System.Globalization;

namespace RalroRen.Web.Navigation;

internal static class SourceResourcePlannerHook
{
    internal const string Name = "fonaddplanner";

    internal static PascalPreparedScript? Prepare(SourceResourcePlannerDefinition definition,
        ModuleStartupRuntime startup, Action<string> authorizeModule)
    {
        if (definition.Script.Length == 0) return null;
        var reference = NavigationCatalog.ReadListScript(
            definition.Module, definition.Script)
            ?? throw SourceResourcePlannerDefinition.Bad(
                "Niepoprawna ścieżka src callbacka planera: " + definition.Script + ".");
        authorizeModule(reference.Module);
        var plan = startup.PrepareList(reference.Module, reference.File, [Name]);
        // A null plan here means the hook is absent from the script's uses, which Execute treats
        // as allowing the range; any other search outcome goes on to Signature.
        if (!plan.HookSignatures.ContainsKey(Name)
            && plan.DescribeHookSearch(Name).Status == "missing-in-uses") return null;
        var signature = SourceListInvocation.Signature(plan, Name);
        if (signature.ArgumentCount != 3) throw new PascalRuntimeException([
            new("resource_planner_hook_arguments",
                "fonaddplanner wymaga trzech argumentów: początek, koniec i ID zasobu.",
                0, 0, signature.Name, signature.UnitName)
            {
                MinimumArguments = 3,
                MaximumArguments = 3,
                ActualArguments = signature.ArgumentCount
            }
        ]);
        return plan;
    }

    internal static string[] Arguments(DateTime start, DateTime end, string resource)
    {
        // The end is exclusive: subtracting one tick lets a range end exactly at the next
        // midnight, so 09:00 to midnight passes while 09:00 to 00:00:01 the next day fails.
        if (start.Year < 1901 || start.Year > 9998 || end.Year < 1901
            || end.Year > 9998 || end <= start || start.Date != end.AddTicks(-1).Date
            || start.TimeOfDay.Ticks % TimeSpan.TicksPerSecond != 0
            || end.TimeOfDay.Ticks % TimeSpan.TicksPerSecond != 0)
        {
            throw SourceResourcePlannerDefinition.Bad(
                "Wybierz przedział planera w jednym dniu, z dokładnością do sekundy.");
        }
        // NumberStyles.None plus the round-trip comparison accepts only canonical digits: "42"
        // passes, while "042", "+42" and " 42" are rejected.
        if (!long.TryParse(resource, NumberStyles.None,
            CultureInfo.InvariantCulture, out var id) || id <= 0
            || id.ToString(CultureInfo.InvariantCulture) != resource)
        {
            throw SourceResourcePlannerDefinition.Bad(
                "Wybierz poprawny dodatni ID zasobu.");
        }
        return [start.ToOADate().ToString("G15", CultureInfo.InvariantCulture),
            end.ToOADate().ToString("G15", CultureInfo.InvariantCulture), resource];
    }

    internal static bool Execute(PascalPreparedScript? plan,
        PascalExecutionContext context, DateTime start, DateTime end, string resource)
    {
        // Arguments runs before the null check, so invalid input throws even when no callback is
        // prepared; only the exact result "false" refuses the range.
        var arguments = Arguments(start, end, resource);
        return plan is null || SourceListInvocation.Execute(plan, Name, context,
            arguments) != "false";
    }
}
