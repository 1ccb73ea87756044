namespace RalroRen.Web.Forms;

/// <summary>
/// Editors of the form XML that pick their value from a list. The aliases that read their
/// options from the program itself (users, tables, categories) are select editors; any other
/// editor keeps its own name.
/// </summary>
internal static class SourceLookupEditors
{
    internal static string Canonical(string editor) => editor.Trim().ToLowerInvariant() switch
    {
        "usersname" or "maintables" or "tables" or "tablename" or "selectcategory" => "select",
        _ => editor
    };

    /// <summary>
    /// The options of a usersname field: the program's active users by id, shown by login and
    /// name, as the user lists of the forms show them.
    /// </summary>
    internal static LegacyFieldOptionSource Users() =>
        new("users", "dk_users", "id", "#login# #imie# #nazwisko#", "visdel=0 AND status>-1 AND status<10", "login");
}
