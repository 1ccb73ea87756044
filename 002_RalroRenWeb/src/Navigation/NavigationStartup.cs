/*
 * Chooses which navigation item opens at login from a startup menu id. MenuId reduces a raw value
 * to a valid id or null. Mark matches that id against the source ids of menus and items, keeps
 * only one best match, and flags the first openable list item in the matching visible menu. Any
 * failed or ambiguous step returns the menus unchanged.
 */
namespace RalroRen.Web.Navigation;

internal static class NavigationStartup
{
    internal const int MaximumIdLength = 128;

    internal static string MenuId(object value)
    {
        // Bytes are decoded only if there are at most 128 of them and each is below 128, so the
        // ASCII decode loses nothing. Other value types give null.
        var source = value is string text
            ? text
            : value is byte[] bytes && bytes.Length <= MaximumIdLength && bytes.All(b => b < MaximumIdLength)
                ? System.Text.Encoding.ASCII.GetString(bytes)
                : null;
        // Accepts 1 to 128 ASCII letters, digits, '-' or '_'. For example, "mag-1" passes, while
        // "" or "a b" give null.
        return source is { Length: > 0 and <= MaximumIdLength } && source.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? source
            : null;
    }

    internal static IReadOnlyList<NavigationMenu> Mark(
        IReadOnlyList<NavigationMenu> source,
        NavigationMenu[] visible,
        NavigationPermissionContext permissions)
    {
        var startup = permissions.StartupMenuId;
        var tables = permissions.ExistingTables;
        if (startup is null || tables is null) return visible;
        var matches = new List<(NavigationMenu Menu, NavigationItem Item, int Source)>();
        void Inspect(NavigationMenu menu, NavigationItem item, string? alias)
        {
            if (alias is null) return;
            // Rank 2 means the startup id equals module plus alias. For example, module "mag" with
            // alias "12" matches "mag12".
            if (startup.Equals(menu.Module + alias, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add((menu, item, 2));
                return;
            }
            // Rank 1 applies when the alias itself begins with the module and is either the module
            // alone or continues with a digit, as "mag3" does. Any other equal alias gets rank 0.
            if (startup.Equals(alias, StringComparison.OrdinalIgnoreCase))
                matches.Add((menu, item, alias.StartsWith(menu.Module, StringComparison.OrdinalIgnoreCase)
                    && (alias.Length == menu.Module.Length || char.IsAsciiDigit(alias[menu.Module.Length])) ? 1 : 0));
        }
        foreach (var menu in source)
        {
            // A menu-level match has a null item, so any openable item of that menu can be chosen.
            Inspect(menu, null!, menu.SourceMenuId);
            foreach (var item in NavigationCatalog.Descendants(menu.Items))
                Inspect(menu, item, item.SourceMenuId);
        }
        if (matches.Count == 0) return visible;
        var priority = matches.Max(match => match.Source);
        // Only the top rank counts, and two matches at that rank are treated as ambiguous.
        var found = matches.Where(match => match.Source == priority).Take(2).ToArray();
        if (found.Length != 1) return visible;
        var target = found[0];
        var targetMenu = Array.FindIndex(visible, menu => menu.Module == target.Menu.Module && menu.Name == target.Menu.Name);
        if (targetMenu < 0) return visible;
        bool Openable(NavigationItem item) => item.Supported
            && !item.NavigateOnly
            && item.ViewKind == "list"
            && item.Table is { } table
            && tables.Contains(table)
            && (target.Item is null || item.Name == target.Item.Name);
        var selected = NavigationCatalog.Descendants(visible[targetMenu].Items).FirstOrDefault(Openable);
        if (selected is null) return visible;
        // Records are immutable, so item lists are rebuilt with copies. Childless items are reused
        // as they are.
        NavigationItem Replace(NavigationItem item) => ReferenceEquals(item, selected)
            ? item with { OpenAtLogin = true }
            : item.Children.Count == 0
                ? item
                : item with { Children = item.Children.Select(Replace).ToArray() };
        visible[targetMenu] = visible[targetMenu] with { Items = visible[targetMenu].Items.Select(Replace).ToArray() };
        return visible;
    }
}
