/*
 * Turns a planner or cloud_planner XML element into an immutable calendar source description. Read
 * gathers the attributes case-insensitively, fills in defaults, checks table and field names and
 * builds the optional resource and the status-colour rules. Any rejected input throws a 422
 * ApiException from Bad. The record also carries a SHA-256 fingerprint of the element and the "if"
 * conditions found on the element and its ancestors.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

internal sealed record SourceCalendarDefinition(
    string Identity,
    string Caption,
    string Table,
    string Variant,
    string StartField,
    string EndField,
    string TitleField,
    string DescriptionField,
    string NameTemplate,
    string IdField,
    string BranchField,
    string OwnerField,
    string UserField,
    string StatusField,
    bool ShowUsers,
    int Positions,
    int DefaultPage,
    string Where,
    string GetFields,
    string Defaults,
    SourceCalendarResource Resource,
    string Fingerprint)
{
    internal string Kind { get; init; } = "planner";
    internal SourceCalendarDateStorage? DeclaredDateStorage { get; init; }
    /// <summary>
    /// cloud_planner rows are filtered by UserField and other kinds by OwnerField; for
    /// cloud_planner, Read gives UserField an empty default instead of "wykonawcy".
    /// </summary>
    internal string FilterOwnerField =>
        Kind == "cloud_planner" ? UserField : OwnerField;
    internal IReadOnlyList<NavigationCondition> Conditions { get; init; } = [];
    internal IReadOnlyList<NavigationRule> Rules { get; init; } = [];

    internal static SourceCalendarDefinition Read(XElement source)
    {
        // Only the two planner element names are accepted, and a nested query child is refused
        // even on those.
        if (source.Name.LocalName is not ("planner" or "cloud_planner") ||
            source.Element("query") is not null)
            throw Bad("Ten element wymaga kontraktu planera dziennego z zasobami, odrębnego od kalendarza listy.");
        var attrs = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var attribute in source.Attributes())
        {
            // XML already forbids exact duplicates, but names that differ only in case would
            // collide in this case-insensitive dictionary, so TryAdd failing throws instead of
            // keeping one silently.
            if (!attrs.TryAdd(attribute.Name.LocalName, attribute.Value))
                throw Bad("Powtórzony atrybut kalendarza różniący się wielkością liter: " +
                    attribute.Name.LocalName + ".");
        }
        string Raw(string name, string fallback = "")
        {
            return attrs.GetValueOrDefault(name, fallback);
        }
        // A blank value passes only when optional; otherwise the trimmed value must split on dots
        // into one or two identifiers, so "a.b.c" is refused.
        string Reference(string name, string fallback, bool optional = false)
        {
            var value = Raw(name, fallback).Trim();
            if (value.Length == 0 && optional) return value;
            if (!SourceCalendarDefinition.Reference(value))
                throw Bad("Atrybut " + name + " wymaga nazwy pola, ewentualnie tabela.pole.");
            return value;
        }
        // Missing or unparsable text falls back quietly, but a parsed value out of range throws:
        // with grid_size "abc" the result is 7, while "400" fails against 1–366.
        int Number(string name, int fallback, int minimum, int maximum)
        {
            var value = int.TryParse(Raw(name), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
            if (value < minimum || value > maximum)
                throw Bad("Atrybut " + name + " wymaga wartości " +
                    minimum + "–" + maximum + ".");
            return value;
        }

        var table = Raw("table", "dk_planner").Trim();
        if (!FormCatalog.ValidIdentifier(table))
            throw Bad("Kalendarz wymaga jednej poprawnej nazwy tabeli.");
        // An absent or blank date_type leaves DeclaredDateStorage null, and matching ignores case.
        var dateStorage = Raw("date_type").Trim().ToLowerInvariant() switch
        {
            "" => (SourceCalendarDateStorage?)null,
            "int" => SourceCalendarDateStorage.Unix,
            "datetime" => SourceCalendarDateStorage.DateTime,
            var value => throw Bad(
                "Nieobsługiwany atrybut date_type „" + value +
                "”. Użyj int lub datetime.")
        };
        var itemTable = Raw("itemtable").Trim();
        SourceCalendarResource? resource = null;
        if (itemTable.Length > 0)
        {
            if (!FormCatalog.ValidIdentifier(itemTable))
                throw Bad("Atrybut itemtable wymaga nazwy tabeli zasobów.");
            resource = new(
                itemTable,
                Reference("itemfield", Raw("itemrelation"), optional: false),
                Raw("itemname"),
                Raw("itemlabel"),
                Raw("itemwhere"));
            // Only the call matters here; its return value is not kept.
            SourceCalendarTemplate.Fields(resource.Template);
        }
        var template = Raw("name");
        SourceCalendarTemplate.Fields(template);
        // The id falls back to the table name and is refused when longer than 200 characters or
        // when it holds any control character.
        var id = Raw("id", table);
        if (id.Length > 200 || id.Any(char.IsControl))
            throw Bad("Niepoprawny identyfikator kalendarza.");
        var statusField = Reference("status_field", "", optional: true);
        // The styles, rules and rule children are copied under a new item element, so the edits
        // below never touch source or the fingerprint taken from it.
        var rules = new XElement("item",
            source.Elements()
                .Where(element => element.Name.LocalName is "styles" or "rules" or "rule")
                .Select(element => new XElement(element)));
        if (statusField.Length > 0)
        {
            // ToArray fixes the list before the loop adds attributes, and the loop fills in the
            // status field only on rule and if elements that lack a field.
            var inherited = rules.Descendants().Where(element =>
                element.Name.LocalName is "rule" or "if").ToArray();
            foreach (var element in inherited)
            {
                if (element.Attribute("field") is null)
                    element.SetAttributeValue("field", statusField);
                // A colour given without a background becomes the background, and the text colour
                // then comes from fieldcolor or defaults to black.
                if (element.Attribute("background") is null &&
                    element.Attribute("color") is { } displayColor)
                {
                    element.SetAttributeValue("background", displayColor.Value);
                    element.SetAttributeValue("color",
                        (string?)element.Attribute("fieldcolor") ?? "black");
                }
            }
            // Default colours are added only for plain planner elements with no rule or if of
            // their own: status 1 is green, 2 is red and 3 is yellow.
            if (inherited.Length == 0 && source.Name.LocalName == "planner")
            {
                foreach (var (value, color) in new[]
                {
                    ("1", "green"), ("2", "red"), ("3", "yellow")})
                    rules.Add(new XElement("rule",
                        new XAttribute("field", statusField),
                        new XAttribute("value", value),
                        new XAttribute("background", color),
                        new XAttribute("color", "black")));
            }
        }
        var kind = source.Name.LocalName;
        var filter = Raw("where", "1=1");
        // For table t and where "a=1", the filter becomes "IFNULL(t.row_status,0)=0 AND (a=1)",
        // and a blank where becomes 1=1 inside the brackets.
        if (kind == "cloud_planner")
            filter = "IFNULL(" + table + ".row_status,0)=0 AND (" +
                (string.IsNullOrWhiteSpace(filter) ? "1=1" : filter) + ")";
        // ShowUsers is false only when users_field trims to "false" in any case or to "0". The
        // fingerprint is the uppercase hex SHA-256 of the element's unformatted XML.
        return new SourceCalendarDefinition(
            id,
            Raw("caption", "Plany"),
            table,
            Raw("idname"),
            Reference("date_start", "termin_start"),
            Reference("date_end", "termin_koniec"),
            Reference("title", "tytul", optional: true),
            Reference("description", "opis", optional: true),
            template,
            Reference("idfield", "id"),
            Reference("idoddzial", "id_oddzial", optional: true),
            Reference("idopiekun", "id_opiekun", optional: true),
            Reference("user_field", kind == "cloud_planner" ? "" : "wykonawcy", optional: true),
            statusField,
            !Raw("users_field", "true").Trim()
                .Equals("false", StringComparison.OrdinalIgnoreCase) &&
            Raw("users_field", "true").Trim() != "0",
            Number("grid_size", 7, 1, 366),
            Number("default_page", 0, 0, 2),
            filter,
            Raw("getfields"),
            Raw("default"),
            resource,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                source.ToString(SaveOptions.DisableFormatting)))))
        {
            // Reversing AncestorsAndSelf puts the outermost element's attributes first, and every
            // attribute whose name starts with "if" becomes a condition.
            Kind = kind,
            DeclaredDateStorage = dateStorage,
            Conditions = source.AncestorsAndSelf().Reverse()
                .SelectMany(element => element.Attributes())
                .Where(attr => attr.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                .Select(attr => new NavigationCondition(attr.Name.LocalName, attr.Value))
                .ToArray(),
            Rules = NavigationRules.Read(rules, table)
        };
    }

    internal static bool Reference(string value)
    {
        var parts = value.Split('.');
        return parts.Length is >= 1 and <= 2 &&
            parts.All(FormCatalog.ValidIdentifier);
    }

    /// <summary>
    /// Every validation failure uses status 422 with the code calendar_source.
    /// </summary>
    internal static ApiException Bad(string message) =>
        new(422, "calendar_source", message);
}
