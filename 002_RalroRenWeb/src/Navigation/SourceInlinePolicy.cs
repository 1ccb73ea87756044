/*
 * Decides which columns and fields a list may edit inline.
 */
namespace RalroRen.Web.Navigation;

using RalroRen.Web.Forms;

public static class SourceInlinePolicy
{
    /// <summary>
    /// Columns kept up by the system; they are never writable inline.
    /// </summary>
    static readonly HashSet<string> ManagedColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "add_time",
        "add_id_users",
        "modyf_time",
        "modyf_id_users",
    };

    public static bool WritableColumn(string column) =>
        FormCatalog.ValidIdentifier(column) && !ManagedColumns.Contains(column);

    /// <summary>
    /// Every flag must allow editing, and the physical column must be a valid identifier outside
    /// the managed set.
    /// </summary>
    public static bool Editable(NavigationField field) =>
        field.InlineEditor && field.Visible && !field.Computed && !field.ReadOnly
        && field.FieldRules.Enabled && WritableColumn(field.PhysicalColumn);
}
