/*
 * Checks and adjusts the arguments of the script calls that open another form. SupportsOptions
 * decides whether a given option combination can be handled and whether it is the old
 * five-argument modal form. SupportsTarget then rejects that modal form when the target's scripts
 * declare a modal hook. NoParent fills in a blank record id before the call goes on.
 */
using System.Diagnostics.CodeAnalysis;

using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
namespace RalroRen.Web.Forms;

internal static class SourceFormOpenArguments
{
    internal static bool SupportsOptions(int count, string special, string closeParent, string file,
        bool returnValues, out bool legacyModal)
    {
        // Legacy modal needs exactly five arguments, no return values and a special option equal
        // to "modal" in any casing.
        legacyModal = !returnValues && count == 5 &&
            special.Equals("modal", StringComparison.OrdinalIgnoreCase);
        // With return values, closeParent may be anything except exactly "true", and the
        // 16-argument cap does not apply. Without return values, closeParent must be empty or
        // "false" in any casing.
        return count >= 4 && (returnValues || count <= 16)
            && (special.Length == 0 || legacyModal) &&
            (returnValues ? closeParent != "true" : closeParent.ToLowerInvariant() is "" or "false") &&
            file is "" or "modal";
    }
    internal static bool SupportsTarget(FormLifecyclePlan plan, bool legacyModal) => !legacyModal ||
        plan.Scripts.All(script => !script.Script.ContainsHookDeclaration("modal"));
    internal static string NormalizeRecordId(string id) =>
        string.IsNullOrWhiteSpace(id) ? "0" : id;
    internal static bool IsNoParent(string name) =>
        name.Equals("OpenFormNoParent", StringComparison.OrdinalIgnoreCase);
    internal static IReadOnlyList<object?> NoParent(IReadOnlyList<object?> arguments)
    {
        if (arguments.Count < 4)
            throw new ApiException(422, "form_open_arguments", "OpenFormNoParent wymaga co najmniej czterech argumentów.");
        // Works on a copy of the first seven arguments, so the caller's list is left as it was. A
        // blank third argument becomes "0".
        var values = arguments.Take(7).ToArray();
        var source = PascalEvaluator.Text(values[2]);
        var normalized = NormalizeRecordId(source);
        if (normalized != source) values[2] = normalized;
        return values;
    }
}
