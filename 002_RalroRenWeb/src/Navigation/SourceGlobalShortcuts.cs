/*
 * Reads keyboard shortcut declarations from the menu elements under each mainmenu of a module XML
 * document and turns them into SourceGlobalShortcut entries. Each entry gets a key built from the
 * module and a hash of its element path, an action looked up from its onclick command, visibility
 * and enabled flags, and conditions. Read enforces size limits by throwing a 422 ApiException, and
 * it disables every entry whose key collides with another. Resolve later filters that list for one
 * request by login, module access, visibility and conditions, then narrows Enabled by license
 * state.
 */
namespace RalroRen.Web.Navigation;

using System.Text.RegularExpressions;
using System.Xml.Linq;

public static class SourceGlobalShortcuts
{
    /// <summary>
    /// Matches the final key segment only, after Valid has lowercased it: a single letter or digit,
    /// F1 to F24, or one of the named keys. The anchors require the whole segment to match.
    /// </summary>
    static readonly Regex Key = new(
        @"\A(?:[a-z0-9]|f(?:[1-9]|1[0-9]|2[0-4])|ins|insert|del|delete|esc|escape|return|enter|tab|space|pgup|pgdn|pageup|pagedown|home|end|up|down|left|right)\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Maps the trimmed onclick text, ignoring case, to an action name. A command missing from this
    /// table yields a null action, which disables the shortcut and gives it a diagnostic.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> Commands = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["wdb:acDodajRekord"] = "add",
        ["wdb:acEdytujRekord"] = "edit",
        ["wdb:acUsunRekord"] = "delete",
        ["wdb:acZaznaczWszystko"] = "select-all",
        ["wdb:acDrukujTabele"] = "print",
        ["execute:%path%Asystent.chm"] = "help-file",
    };

    /// <summary>
    /// For example, "Ctrl + Shift+F5" becomes ["ctrl","shift","f5"]: f5 matches Key, and the two
    /// modifiers are distinct and allowed, so the result is true. "Ctrl+Ctrl+A" fails the distinct
    /// check. Empty input, or input over 60 characters before trimming, is rejected.
    /// </summary>
    internal static bool Valid(string shortcut)
    {
        if (shortcut.Length is 0 or > 60)
        {
            return false;
        }

        // TrimEntries allows spaces around '+'. Input with no '+' gives one part, so both modifier
        // checks pass on an empty prefix.
        var parts = shortcut.Trim().ToLowerInvariant().Split('+', StringSplitOptions.TrimEntries);
        return Key.IsMatch(parts[^1])
            && parts[..^1].Distinct(StringComparer.Ordinal).Count() == parts.Length - 1
            && parts[..^1].All(static part => part is "ctrl" or "alt" or "shift");
    }

    public static IReadOnlyList<SourceGlobalShortcut> Read(
        XDocument source,
        string module,
        string sourcePath)
    {
        // A document whose root is not module yields no shortcuts rather than an error.
        if (source.Root?.Name != "module")
        {
            return [];
        }

        var result = new List<SourceGlobalShortcut>();
        foreach (var menu in source.Root.Elements("mainmenu"))
        {
            foreach (var item in menu.Descendants("menu").Where(static node => node.Attribute("shortcut") is not null))
            {
                // The check runs before each add, so at most 1000 entries are built and the 1001st
                // declaration throws.
                if (result.Count >= 1000)
                {
                    throw new Database.ApiException(
                        422,
                        "global_shortcuts_limit",
                        "Moduł przekracza limit 1000 deklaracji skrótów globalnego menu.");
                }

                // Walks from the item upward and stops below the root. Take(65) lets a chain
                // deeper than 64 be detected without walking all of it. Reverse puts the outermost
                // element first.
                var nodes = item.AncestorsAndSelf()
                    .TakeWhile(node => node != source.Root)
                    .Take(65)
                    .Reverse()
                    .ToArray();
                if (nodes.Length > 64 || nodes.Any(static node =>
                    ((string?)node.Attribute("name"))?.Length > 128))
                {
                    throw new Database.ApiException(
                        422,
                        "global_shortcuts_limit",
                        "Skrót globalnego menu przekracza limit głębokości lub długości nazwy.");
                }
                // Each segment is localName:name, or the index among earlier same-named siblings
                // when name is missing, e.g. "mainmenu:0/menu:File/menu:2". The key stays the same
                // only while those names and positions do.
                var path = string.Join('/', nodes.Select(static node =>
                    node.Name.LocalName + ":" +
                    (((string?)node.Attribute("name")) ??
                        node.ElementsBeforeSelf(node.Name).Count().ToString(
                            System.Globalization.CultureInfo.InvariantCulture))));
                var key = module + "/global/" + Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(path))).ToLowerInvariant();
                var shortcut = (string?)item.Attribute("shortcut") ?? "";
                var command = ((string?)item.Attribute("onclick") ?? "").Trim();
                var action = Commands.GetValueOrDefault(command);
                var validShortcut = Valid(shortcut);
                // Gathers every attribute whose name starts with "if" from the whole path, so
                // conditions on ancestor menus also apply. Taking 257 is enough to detect the 256
                // limit.
                var attributes = nodes.SelectMany(static node => node.Attributes()
                    .Where(static attribute => attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal))).Take(257).ToArray();
                if (attributes.Length > 256 || attributes.Any(static attribute =>
                    attribute.Name.LocalName.Length > 64 || attribute.Value.Length > 4096))
                {
                    throw new Database.ApiException(
                        422,
                        "global_shortcuts_limit",
                        "Warunki skrótu globalnego menu przekraczają limit metadanych.");
                }
                // Repeats are removed using NavigationCondition's own equality.
                var conditions = attributes
                    .Select(attribute => new NavigationCondition(attribute.Name.LocalName, attribute.Value))
                    .Distinct()
                    .ToArray();
                // A visible or enabled value of "false", in any case, on any element along the
                // path hides or disables the shortcut.
                var visible = nodes.All(static node =>
                    !string.Equals((string?)node.Attribute("visible"), "false", StringComparison.OrdinalIgnoreCase));
                var enabled = nodes.All(static node =>
                    !string.Equals((string?)node.Attribute("enabled"), "false", StringComparison.OrdinalIgnoreCase));
                // An invalid shortcut takes precedence over a missing action. Either reason forces
                // Enabled to false below.
                var reason = !validShortcut
                    ? "Niepoprawny zapis skrótu globalnego menu."
                    : action is null ? "Polecenie globalnego menu wymaga adaptera." : null;
                result.Add(new SourceGlobalShortcut(
                    key,
                    module,
                    (string?)item.Attribute("caption") ?? (string?)item.Attribute("name") ?? "",
                    shortcut,
                    action,
                    visible,
                    enabled && reason is null,
                    conditions,
                    sourcePath,
                    reason)
                {
                    Sources = Modules.XmlSourceLocations.Find(item.Attribute("shortcut")),
                });
            }
        }

        // Two items get the same key when their paths are equal, for example unnamed siblings at
        // the same index under equally named parents. Every entry in such a group is disabled, not
        // only the later ones.
        var duplicates = result
            .GroupBy(static item => item.Key, StringComparer.Ordinal)
            .Where(static group => group.Count() > 1)
            .Select(static group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        return result.Select(item => duplicates.Contains(item.Key)
            ? item with { Enabled = false, Diagnostic = "Niejednoznaczna tożsamość skrótu globalnego menu." }
            : item).ToArray();
    }

    /// <summary>
    /// Returns nothing for anonymous users. Otherwise it keeps visible entries in allowed,
    /// non-hidden modules whose conditions raise no rejection. Enabled then also requires a usable
    /// license, and under a read-only license it excludes the add and delete actions.
    /// </summary>
    internal static IReadOnlyList<SourceGlobalShortcut> Resolve(
        IReadOnlyList<SourceGlobalShortcut> source,
        Licensing.LicenseStatus license,
        NavigationPermissionContext permissions,
        Func<string, bool> moduleAllowed)
    {
        if (!permissions.LoggedIn)
        {
            return [];
        }

        return source
            .Where(item => moduleAllowed(item.Module) && !permissions.ModuleAccess.HiddenModules.Contains(item.Module))
            .Where(item => item.Visible && NavigationConditions.Rejection(
                item.Conditions,
                license,
                permissions) is null)
            .Select(item => item with
            {
                Enabled = item.Enabled && license.CanUse && (!license.ReadOnly ||
                    item.Action is not ("add" or "delete")),
            }).ToArray();
    }
}
