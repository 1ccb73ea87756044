/*
 * Decides whether a child table may be edited before its parent record is saved, using the table's
 * enabled_nosave attributes, adapter and parent link. Require rejects unsaved-parent edits unless
 * the parent is a user cart or the table is independent.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public static class SourceUnsavedChildren
{
    /// <summary>
    /// Matches ":id:", ":relid:" or ":form.id:", optionally preceded by "$", or "%selfid%", in any
    /// letter case.
    /// </summary>
    private static readonly Regex ParentIdentity = new(@"\$?:(?:id|relid|form\.id):|%selfid%", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking | RegexOptions.CultureInvariant);

    /// <summary>
    /// Requires enabled_nosave_clear, a named column, and a parent link with neither query nor read
    /// query whose child field equals that column.
    /// </summary>
    internal static bool RetainsStoredRows(LegacyFormShowTable source) =>
        source.Attributes.ContainsKey("enabled_nosave_clear") && Column(source) is { } column && source.ParentLink is { Query: null, ReadQuery: null } parent && parent.ChildField == column;

    internal static string? Column(LegacyFormShowTable source)
    {
        if (source?.Adapter == "source-read" && source.ParentLink is { DraftRead: null }) return null;
        string value = source.Attributes.GetValueOrDefault("enabled_nosave", "").Trim().ToLowerInvariant();
        // Example: " Parent_Id " becomes "parent_id"; empty, "@", "true" and "false" name no
        // column.
        return value is "" or "@" or "true" or "false" ? null : value;
    }

    // An "@" child counts as independent only when none of its query attributes refer to the parent's identity.
    public static bool Independent(LegacyFormShowTable source) =>
        source.Attributes.GetValueOrDefault("enabled_nosave", "").Trim() == "@" && source.Adapter is "source-records" or "source-context" or "source-query" && source.ParentLink is not null && !source.QueryAttributes.Values.Any(ParentIdentity.IsMatch);

    internal static void Require(string parentId, XmlForm? parent, LegacyFormShowTable source)
    {
        // A parentId of "0" means the parent is unsaved, and then the edit proceeds only for a
        // user-cart parent or an independent table.
        if (parentId == "0" && !SourceOperationalForms.UserCart(parent!) && !Independent(source)) throw new ApiException(422, "child_parent_unsaved", "Najpierw zapisz rekord rodzica. Ta tabela nie udostępnia niezależnej edycji przed zapisem.");
    }
}
