/*
 * Parses two text flags: a navigation item attribute and a variable value.
 */
namespace RalroRen.Web.Navigation;

internal static class SourceNumericSearch
{
    /// <summary>
    /// Only an attribute that parses to exactly 1 counts, so " 1" and "01" pass while "true" fails.
    /// </summary>
    internal static bool Requested(NavigationItem item) =>
        item.FilterAttributes.TryGetValue("forceclearsearch", out var text)
        && int.TryParse(
            text,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out int numeric)
        && numeric == 1;

    /// <summary>
    /// The comparison is case-sensitive, so "False" still counts as enabled.
    /// </summary>
    internal static bool Enabled(string variable) => variable != "false";
}
