/*
 * Turns a planner XML element from a menu into an immutable resource planner definition. Any
 * attribute that is out of range, malformed or repeated raises a 422 ApiException. Read gathers
 * the planner's attributes and those of its optional single items and query children, then applies
 * defaults and checks identifiers and limits. It ends by hashing module, menu and the serialized
 * element into a fingerprint. The shared Labels regex validates the resource label pattern during
 * parsing and later drives ResourceTitle substitution and ResourceLabelFields.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

internal sealed record SourceResourcePlannerDefinition(
    string Module,
    string Menu,
    string Name,
    string Caption,
    SourceResourcePlannerDisplay Display,
    SourceResourcePlannerItems Resources,
    string Table,
    string ParentField,
    string DescriptionField,
    string Variant,
    bool AutoAdd,
    string Defaults,
    string Script,
    SourceResourcePlannerQuery Events,
    string Fingerprint)
{
    /// <summary>
    /// Matches #name# placeholders whose name starts with a letter or underscore; the captured name
    /// is looked up as a row field.
    /// </summary>
    private static readonly Regex Labels = new("#(?<name>[A-Za-z_][A-Za-z0-9_]*)#", RegexOptions.CultureInvariant);

    internal string StartField => "termin_start";
    internal string EndField => "termin_koniec";
    internal string IdField => "id";

    internal static SourceResourcePlannerDefinition Read(string module, string menu, XElement source)
    {
        // The parent pattern rejects only an element that has a parent not named menu, so a
        // parentless planner element is accepted.
        if (!FormCatalog.ValidIdentifier(module) || !FormCatalog.ValidIdentifier(menu) ||
            source.Name.LocalName != "planner" ||
            source.Parent is { Name.LocalName: not "menu" })
            throw Bad("Oczekiwano samodzielnego elementu planner w menu, odrębnego od kalendarza listy.");
        var attrs = Attributes(source);
        var name = Attr("name");
        if (!FormCatalog.ValidIdentifier(name)) throw Bad("Planer wymaga jednoznacznej nazwy.");
        // Each Int returns its fallback when the attribute is absent; a present value must parse
        // as an invariant integer within the inclusive bounds, so displayend="2000" throws.
        var display = new SourceResourcePlannerDisplay(
            Int("displaystart", 0, 0, 1440), Int("displayend", 95, 0, 1440),
            Int("displayscale", 24, 1, 1024), Int("displaytext", 0, 0, 1440),
            Int("displayunit", 15, 1, 1440), Int("activestart", 32, 0, 1440),
            Int("activeend", 80, 0, 1440), Int("displayfrom", 30, 0, 1440),
            Int("itemswidth", 200, 0, 4096), Int("itemsheight", 40, 1, 4096));
        // Only the start-before-end ordering of both ranges is enforced; the other display values
        // are checked just against their own bounds.
        if (display.Start > display.End || display.ActiveStart > display.ActiveEnd)
            throw Bad("Początek zakresu planera jest późniejszy niż koniec.");
        var itemsElement = Single("items");
        var items = itemsElement is null ? new Dictionary<string, string>() : Attributes(itemsElement);
        var table = Identifier(items.GetValueOrDefault("table", ""), "items/table", true);
        var pattern = items.GetValueOrDefault("pattern", "");
        // Placeholder names are counted case-insensitively, so #Name# and #name# use one of the 64
        // slots.
        if (pattern.Length > 4096 || pattern.Contains('\0') ||
            Labels.Matches(pattern).Select(m => m.Groups["name"].Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 64)
            throw Bad("Wzorzec etykiety zasobu przekracza limit 4096 znaków lub 64 pól.");
        var resources = new SourceResourcePlannerItems(table,
            SourceResourcePlannerQuery.Read(items.GetValueOrDefault("query", ""), false), pattern);
        var queryElement = Single("query");
        var queryData = queryElement is null ? new Dictionary<string, string>() : Attributes(queryElement);
        // Without a query element the table defaults to dk_users; a query element lacking a table
        // attribute yields an empty name, which the optional check lets through.
        var dataTable = Identifier(queryElement is null ? "dk_users" : QueryAttr("table", ""), "query/table", true);
        // Parentfield is required to be a valid identifier, so an explicit empty value throws
        // while an absent one falls back to id_opiekun.
        var parentField = Identifier(QueryAttr("parentfield", "id_opiekun"), "parentfield");
        var descriptionField = Identifier(QueryAttr("descriptionfield", "opis"), "descriptionfield", true);
        var variant = QueryAttr("idname", "");
        if (variant.Length > 0 && !FormCatalog.ValidIdentifier(variant)) throw Bad("Niepoprawny wariant formularza planera.");
        // The default uses the already validated parent field, giving for example
        // termin_start=#start#;termin_koniec=#end#;id_opiekun=#parentid#.
        var defaults = QueryAttr("default", $"termin_start=#start#;termin_koniec=#end#;{parentField}=#parentid#");
        var relativeScript = Attr("src", "");
        if (defaults.Length > 16000 || relativeScript.Length > 1024 || defaults.Contains('\0') || relativeScript.Any(char.IsControl))
            throw Bad("Parametry formularza lub ścieżka skryptu planera przekraczają limit.");
        // The hash covers the element serialized without formatting, so any change to its
        // attributes or children yields a different uppercase hex fingerprint.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(module + "/" + menu + "/" + source.ToString(SaveOptions.DisableFormatting))));
        // AutoAdd is enabled only by the exact lowercase value true, which is also the default
        // when the attribute is missing.
        return new SourceResourcePlannerDefinition(module, menu, name, Attr("caption", name), display,
            resources, dataTable, parentField, descriptionField, variant,
            QueryAttr("autoadd", "true") == "true", defaults, relativeScript,
            SourceResourcePlannerQuery.Read(QueryAttr("query", ""), true), fingerprint);

        string Attr(string key, string fallback = "") => attrs.GetValueOrDefault(key, fallback);
        int Int(string key, int fallback, int min, int max)
        {
            if (!attrs.TryGetValue(key, out var raw)) return fallback;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ||
                number < min || number > max)
                throw Bad($"Niepoprawna wartość {key}; zakres {min}–{max}.");
            return number;
        }
        XElement? Single(string key)
        {
            // Taking two matches is enough to detect a duplicate without enumerating every child.
            var matches = source.Elements(key).Take(2).ToArray();
            if (matches.Length > 1) throw Bad($"Planer zawiera więcej niż jeden element {key}.");
            return matches.SingleOrDefault();
        }
        string QueryAttr(string key, string fallback = "") => queryData.GetValueOrDefault(key, fallback);
    }

    internal string ResourceTitle(IReadOnlyDictionary<string, string> values)
    {
        // Copying into a case-insensitive map lets #Name# match a name key; among keys differing
        // only in case, the first one enumerated wins.
        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values)
            row.TryAdd(pair.Key, pair.Value);
        var title = new StringBuilder(Resources.Pattern.Length);
        var last = 0;
        foreach (Match match in Labels.Matches(Resources.Pattern))
        {
            Append(Resources.Pattern.AsSpan(last, match.Index - last));
            // Unknown placeholders stay literal: pattern "#imie# #x#" with row {imie: Jan}
            // produces "Jan #x#".
            Append(row.TryGetValue(match.Groups["name"].Value, out var label) ? label : match.Value);
            last = match.Index + match.Length;
        }
        Append(Resources.Pattern.AsSpan(last));
        return title.ToString().Trim();

        void Append(ReadOnlySpan<char> value)
        {
            // Comparing against the remaining space before appending keeps the title at most 16000
            // characters and avoids an overflowing sum.
            if (value.Length > 16000 - title.Length)
                throw Bad("Wynik wzorca pattern dla zasobu przekracza 16000 znaków.");
            title.Append(value);
        }
    }

    /// <summary>
    /// Returns distinct placeholder names in order of first appearance, ignoring case.
    /// </summary>
    internal IReadOnlyList<string> ResourceLabelFields =>
        Labels.Matches(Resources.Pattern).Select(m => m.Groups["name"].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static Dictionary<string, string> Attributes(XElement source)
    {
        var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // XML already forbids exact duplicate attributes; this rejects names that differ only in
        // case, which the case-insensitive lookups would otherwise conflate.
        foreach (var attr in source.Attributes())
            if (!attrs.TryAdd(attr.Name.LocalName, attr.Value))
                throw Bad($"Powtórzony atrybut różniący się wielkością liter: {attr.Name.LocalName}.");
        return attrs;
    }

    private static string Identifier(string value, string name, bool optional = false)
    {
        if (optional && value == "") return value;
        if (!FormCatalog.ValidIdentifier(value))
            throw Bad($"Atrybut {name} wymaga nazwy, bez SQL i odwołania do innej tabeli.");
        return value;
    }
    /// <summary>
    /// Only builds the exception; callers throw it, and every message carries the same prefix and
    /// error code.
    /// </summary>
    internal static ApiException Bad(string reason)
        => new(422, "resource_planner_definition", "Planer zasobów: " + reason, null);
}
