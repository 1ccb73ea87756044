/*
 * Reads list print templates from navigation XML, filters them by their inherited if-conditions
 * for the current license and permissions, and picks one template by id or default. Adapt rewrites
 * the single argument of the correspondence print routine when it names a selected record.
 */
using System.Text.Json.Serialization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public static class NavigationPrintArguments
{
    /// <summary>
    /// For the dk_ks_koresp print routine, a lone "#id;" argument becomes "#id" only when the id is
    /// valid and among the selected ids, e.g. "#42;" becomes "#42" when "42" is selected. Every
    /// other case returns the arguments unchanged.
    /// </summary>
    public static IReadOnlyList<object?>? Adapt(string table, IReadOnlyList<string> selected,
        string unit, string routine, IReadOnlyList<object?>? arguments) =>
        table != "dk_ks_koresp" || !unit.Equals("dk_ks_koresp", StringComparison.OrdinalIgnoreCase) ||
        !routine.Equals("fonprint", StringComparison.OrdinalIgnoreCase) || arguments is not [string argument] ||
        !argument.StartsWith('#') || !argument.EndsWith(';') ||
        argument[1..^1] is not { } id || !SourceGroups.ValidId(id) || !selected.Contains(id, StringComparer.Ordinal)
            ? arguments
            : ["#" + id];
}

public sealed record NavigationPrintTemplate(string Id, string Caption, bool IsDefault, bool Separator)
{
    /// <summary>
    /// File and Conditions are kept out of JSON, so clients see only id, caption, default flag and
    /// separator.
    /// </summary>
    [JsonIgnore]
    public string File { get; init; } = "";

    [JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = [];
}

public static class NavigationPrintTemplates
{
    public static IReadOnlyList<NavigationPrintTemplate> Read(XElement item, string module)
    {
        // Taking 101 elements detects more than 100 without enumerating the rest.
        var nodes = item.Elements("print").Take(101).ToArray();
        if (nodes.Length > 100)
        {
            throw new ApiException(422, "print_menu_limit", "Zbyt wiele rodzajów wydruku listy w XML.");
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        return nodes.Select((node, index) =>
        {
            // Unnamed nodes get 1-based ids such as $print-3. These still go through the empty,
            // length and duplicate check.
            var id = (string?)node.Attribute("name") ?? $"$print-{index + 1}";
            if (id.Length is > 100 or 0 || !ids.Add(id))
            {
                throw new ApiException(422, "print_menu_identity", "Rodzaje wydruku listy mają niejednoznaczne nazwy w XML.");
            }
            var file = ((string?)node.Attribute("file") ?? "").Replace('\\', '/');
            return new NavigationPrintTemplate(
                id,
                (string?)node.Attribute("caption") ?? id,
                string.Equals((string?)node.Attribute("default"), "true", StringComparison.OrdinalIgnoreCase),
                file.Length > 0 && file.All(character => character == '-'))
            { File = file, Conditions = node.AncestorsAndSelf().Reverse().SelectMany(element => element.Attributes())
                .Where(attribute => attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                .Select(attribute => new NavigationCondition(attribute.Name.LocalName, attribute.Value)).ToArray() };
        }).ToArray();
    }

    public static IReadOnlyList<NavigationPrintTemplate> Resolve(NavigationItem item, LicenseStatus license,
        NavigationPermissionContext permissions) =>
        Resolve(item.PrintTemplates, item.Table, license, permissions);

    internal static IReadOnlyList<NavigationPrintTemplate> Resolve(IReadOnlyList<NavigationPrintTemplate> templates,
        string table, LicenseStatus license, NavigationPermissionContext permissions)
    {
        var visible = templates.Where(entry => NavigationConditions.Rejection(entry.Conditions, license,
            permissions with { CurrentTable = table }) is null).ToArray();
        // The last visible default wins over earlier ones. With no visible default, the first
        // non-separator entry becomes the default.
        var default_entry = visible.LastOrDefault(entry => entry.IsDefault && !entry.Separator) ??
            visible.FirstOrDefault(entry => !entry.Separator);
        var entries = new List<NavigationPrintTemplate>();
        foreach (var entry in visible)
        {
            // Leading and repeated separators are skipped and a trailing one is removed below. For
            // example, [sep, A, sep, sep, B, sep] becomes [A, sep, B].
            if (entry.Separator && (entries.Count == 0 || entries[^1].Separator))
            {
                continue;
            }
            // Because Read keeps ids unique, only the chosen entry keeps IsDefault, and hidden
            // defaults no longer count.
            entries.Add(entry with { IsDefault = entry.Id == default_entry?.Id });
        }
        if (entries.LastOrDefault()?.Separator == true)
        {
            entries.RemoveAt(entries.Count - 1);
        }
        return entries;
    }

    /// <summary>
    /// A null id picks the default. Otherwise the id must name a non-separator entry, and a failed
    /// lookup becomes a 403.
    /// </summary>
    public static NavigationPrintTemplate Select(IReadOnlyList<NavigationPrintTemplate> entries, string? id) =>
        (id is null ? entries.FirstOrDefault(entry => entry.IsDefault && !entry.Separator) :
            entries.FirstOrDefault(entry => entry.Id == id && !entry.Separator)) ??
        throw new ApiException(403, "list_print_template_denied", "Ten rodzaj wydruku nie jest dostępny w źródłowej liście lub bieżącej licencji.");
}
