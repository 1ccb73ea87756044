using RalroRen.Web.Database;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Names a list field's result column. A field of the list's own table is read under its bare
/// name ("dk_x.nazwa" and "nazwa" both give "nazwa"); a field of another table keeps its
/// qualifier ("dk_y.nazwa"), so it can never shadow a physical column of the list table.
/// </summary>
public static class NavigationColumnIdentity
{
    public static string Output(string table, string name)
    {
        name = name.Trim();
        return name.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase) ? name[(table.Length + 1)..] : name;
    }

    /// <summary>
    /// The quoted SQL reference of a field that is a physical column of the table, spelt as the
    /// schema spells it; null for a missing name or one the table does not hold.
    /// </summary>
    public static string? ResolveOutput(string table, IEnumerable<string> columns, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var output = Output(table, name);
        var column = columns.FirstOrDefault(column => column.Equals(output, StringComparison.OrdinalIgnoreCase));
        return column is null ? null : DatabaseSession.Identifier(table) + "." + DatabaseSession.Identifier(column);
    }
}
