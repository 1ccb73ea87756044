using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

internal static class SourceChildXmlUpdate
{
    // Legacy chooser statements receive one SELECTED_ROW_ID; a full parent-link list is not enough.
    internal static IReadOnlySet<string> UnlinkFields(LegacyFormShowTable source, IReadOnlyList<SourceNativeXmlUpdate> statements)
    {
        // Each SET clause must be exactly one bare field assigned NULL or 0, for example
        // "`parent_id` = NULL"; anything else fails the match.
        var matches = statements.Select(plan => Regex.Match(plan.Set, @"\A\s*`?(?<field>[a-z_][a-z0-9_]*)`?\s*=\s*(?:NULL|0)\s*\z",
            RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)).ToArray();
        // With no statements, or with any statement that sets something other than a single
        // cleared field, no field may be unlinked.
        if (matches.Length == 0 || matches.Any(match => !match.Success)) return new HashSet<string>();

        var link = source.ParentLink;
        // The literal root id is identity, not a field the form can clear through this branch.
        var permitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An empty child field adds nothing, so only query parent fields for the child table can
        // grant.
        if (link.ChildField != "id" && link.ChildField.Length > 0) permitted.Add(link.ChildField);
        permitted.UnionWith(link.Query?.ParentFields.Where(field => field.Item1 == link.ChildTable).Select(field => field.Item2) ?? Array.Empty<string>());
        // A source-proven input default can switch this same branch to required linking; its opposite switch is the grant.
        var defaults = source.QueryAttributes.GetValueOrDefault("default", "");
        try
        {
            var enabled = SourceContextRelation.Defaults(defaults, "1", new Dictionary<string, string>(), false);
            var disabled = SourceContextRelation.Defaults(defaults, "2", new Dictionary<string, string>(), false);
            // A key is granted only when mode "1" yields "1" and mode "2" yields "2" for it; any
            // other pair leaves it out.
            permitted.UnionWith(enabled.Where(pair => pair.Value == "1" && disabled.GetValueOrDefault(pair.Key) == "2").Select(pair => pair.Key));
        }
        catch (ApiException) { }
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var match in matches)
        {
            // Every statement must clear a permitted field; a single unpermitted one rejects the
            // whole set.
            if (!permitted.Contains(match.Groups["field"].Value)) return new HashSet<string>();
            fields.Add(match.Groups["field"].Value);
        }
        return fields;
    }

    // Only the table's literal primary key is row identity; keyed child SQL needs its legacy VKEY/input slot.
    internal static bool HasSelectedKey(LegacyFormShowTable source, NavigationContextAction action)
    {
        var link = source.ParentLink;
        // Confirmed actions and actions with no SQL are never treated as row-targeted.
        if (link is null || action.SqlStatements.Count == 0 || action.Confirmation.Length > 0) return false;
        // A missing fieldid means "id"; an empty value after trimming is also accepted as the
        // plain key.
        var key = source.QueryAttributes.GetValueOrDefault("fieldid", "id").Trim();
        if (key.Length > 0 && !key.Equals("id", StringComparison.OrdinalIgnoreCase) &&
            !key.Equals(link.ChildTable + ".id", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // Every statement must write the child table; a guarded hide is refused when the link
            // runs through row_status.
            return action.SqlStatements.Select(SourceNativeXmlUpdate.ReadPhysical)
                .All(plan => plan.Table.Equals(link.ChildTable, StringComparison.OrdinalIgnoreCase) &&
                    (!plan.GuardedHide || !link.ChildField.Equals("row_status", StringComparison.OrdinalIgnoreCase)));
        }
        catch (ApiException) { return false; }
    }
}
