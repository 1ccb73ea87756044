using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

/// <summary>
/// What the access profiles (dk_permopt rows "moduleaccess", "pages" and "menuaccess") can hide:
/// the modules, menus and list entries of the navigation catalogue, with the main tables behind
/// them. A hidden module blocks its main tables unless a visible module uses them too.
/// </summary>
public sealed class ModuleAccessCatalog(NavigationCatalog navigation)
{
    /// <summary>The catalogue a resolved profile was built from; a new read gives a new revision.</summary>
    public sealed record SourceRevision(IReadOnlyList<NavigationMenu> Menus);

    public SourceRevision CurrentSourceRevision() => new(navigation.Menus());

    /// <summary>The key of a menu, or of one entry of it, as "menuaccess" rows store it.</summary>
    public static string MenuKey(string module, string menu, string? item = null)
        => item is null ? module + "/" + menu : module + "/" + menu + "/" + item;

    /// <summary>Each module once, with the caption of its first menu.</summary>
    public IEnumerable<(string, string)> Modules() => navigation.Menus()
        .GroupBy(menu => menu.Module, StringComparer.OrdinalIgnoreCase)
        .Select(group => (group.Key, group.OrderBy(menu => menu.Position).First().Caption));

    public IReadOnlyList<string> MainTables(string module) => Tables(navigation.Menus()
        .Where(menu => menu.Module.Equals(module, StringComparison.OrdinalIgnoreCase))
        .SelectMany(menu => NavigationCatalog.Descendants(menu.Items)));

    /// <summary>
    /// A legacy "pages" row names a module without its two-digit prefix ("faktury" for
    /// "04_faktury") or in full.
    /// </summary>
    public IEnumerable<string> LegacyModules(string page) => Modules().Select(module => module.Item1)
        .Where(module => module.Equals(page, StringComparison.OrdinalIgnoreCase)
            || module.Length > 3 && char.IsAsciiDigit(module[0]) && char.IsAsciiDigit(module[1]) && module[2] == '_'
               && module[3..].Equals(page, StringComparison.OrdinalIgnoreCase));

    /// <summary>The menus and, with items, every list entry below them.</summary>
    public IEnumerable<MenuAccessEntry> MenuEntries(bool items)
    {
        foreach (var menu in navigation.Menus())
        {
            var key = MenuKey(menu.Module, menu.Name);
            var entries = NavigationCatalog.Descendants(menu.Items).ToArray();
            yield return new MenuAccessEntry(key, menu.Module, menu.Name, null!, menu.Module, menu.Caption, Tables(entries));
            if (!items) continue;
            foreach (var item in entries)
                yield return new MenuAccessEntry(MenuKey(menu.Module, menu.Name, item.Name), menu.Module, menu.Name,
                    item.Name, key, item.Caption, Tables([item]));
        }
    }

    public ModuleAccessSnapshot Resolve(IEnumerable<string> hiddenModules)
    {
        var hidden = hiddenModules.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var visible = Modules().Select(module => module.Item1).Where(module => !hidden.Contains(module))
            .SelectMany(MainTables).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var blocked = hidden.SelectMany(MainTables).Where(table => !visible.Contains(table))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new ModuleAccessSnapshot(hidden, blocked);
    }

    /// <summary>
    /// Adds hidden menus and entries to a resolved profile; a table then stays open only while a
    /// visible entry of a visible module still lists it.
    /// </summary>
    public ModuleAccessSnapshot ResolveMenuAccess(ModuleAccessSnapshot access, IEnumerable<string> hiddenKeys)
    {
        var entries = MenuEntries(true).ToArray();
        var known = entries.Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);
        var hidden = access.HiddenMenuEntries.Concat(hiddenKeys).Where(known.Contains).ToHashSet(StringComparer.Ordinal);
        bool Hidden(MenuAccessEntry entry) => access.HiddenModules.Contains(entry.Module) || hidden.Contains(entry.Key)
            || entry.Item is not null && hidden.Contains(entry.ParentKey);
        var items = entries.Where(entry => entry.Item is not null).ToArray();
        var visible = items.Where(entry => !Hidden(entry)).SelectMany(entry => entry.MainTables).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var blocked = access.BlockedTables.Concat(items.Where(Hidden).SelectMany(entry => entry.MainTables)
            .Where(table => !visible.Contains(table))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new ModuleAccessSnapshot(access.HiddenModules, blocked) { HiddenMenuEntries = hidden };
    }

    /// <summary>
    /// Tables a form may offer as a source: the main tables (the menus' own lists) or every table
    /// of the entries, of the modules the filter lets through.
    /// </summary>
    public IEnumerable<SourceTableChoice> SourceTables(bool mainTables, Func<string, bool> module)
        => navigation.Menus().Where(menu => module(menu.Module))
            .SelectMany(menu => (mainTables ? menu.Items : NavigationCatalog.Descendants(menu.Items))
                .Where(item => item.Table.Length > 0)
                .Select(item => new SourceTableChoice(menu.Module, item.Table, item.Caption)))
            .DistinctBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);

    private static IReadOnlyList<string> Tables(IEnumerable<NavigationItem> items) => items
        .Select(item => item.Table).Where(table => table.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
}
