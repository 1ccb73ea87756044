/*
 * Describes menu entries and enforces per-profile access rules. A snapshot holds sets of hidden
 * modules and blocked tables, and its checks throw a 403 ApiException when a name is in the
 * matching set.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Navigation;

public sealed record MenuAccessEntry(
    string Key,
    string Module,
    string Menu,
    string Item,
    string ParentKey,
    string Caption,
    IReadOnlyList<string> MainTables,
    bool Hidden = false,
    bool Locked = false);

public sealed record ModuleAccessSnapshot
{
    public IReadOnlySet<string> HiddenModules { get; init; }
    public IReadOnlySet<string> BlockedTables { get; init; }
    public IReadOnlySet<string> HiddenMenuEntries { get; init; }

    public ModuleAccessSnapshot(
        IReadOnlySet<string> HiddenModules,
        IReadOnlySet<string> BlockedTables)
    {
        this.HiddenModules = HiddenModules;
        this.BlockedTables = BlockedTables;
        // Starts empty and case-sensitive, unlike the sets in Empty. It can only be filled through
        // an object initializer or a with-expression.
        HiddenMenuEntries = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Both sets are empty, so every RequireModule and RequireTable call passes.
    /// </summary>
    public static ModuleAccessSnapshot Empty { get; } = new(
        new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Yields only the two constructor sets, so positional patterns ignore HiddenMenuEntries.
    /// </summary>
    public void Deconstruct(
        out IReadOnlySet<string> HiddenModules,
        out IReadOnlySet<string> BlockedTables)
    {
        HiddenModules = this.HiddenModules;
        BlockedTables = this.BlockedTables;
    }

    public void RequireModule(string module)
    {
        // Matching follows the comparer of the set passed in. With case-insensitive sets, "Sales"
        // and "sales" are denied alike.
        if (HiddenModules.Contains(module))
        {
            throw Denied();
        }
    }

    public void RequireTable(string table)
    {
        if (BlockedTables.Contains(table))
        {
            throw Denied();
        }
    }

    /// <summary>
    /// Builds a new exception on each call, with status 403 and code module_access_denied.
    /// </summary>
    private static ApiException Denied() => new(
        StatusCodes.Status403Forbidden,
        "module_access_denied",
        "Moduł został ukryty i zablokowany w uprawnieniach tego profilu użytkownika.",
        null);
}
