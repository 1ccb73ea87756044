/*
 * Expands an XML form definition with additional fields whose definitions are read from the
 * database, and later confirms that those definitions have not changed. ExpandAsync loads the
 * form's source XML and finds its single addons object. ReadAsync turns each stored definition
 * whose column exists into a field element. Each field goes into a uniquely named catalog panel or
 * into a generated g5_addons panel. The returned form carries the definition version for
 * VerifyAsync and the incompatible columns for OmitEmptyInsertValues.
 */
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Forms;

internal static class SourceAdditionalFields
{
    /// <summary>
    /// A form without recorded names yields an empty case-insensitive set, so callers can test
    /// membership without a null check.
    /// </summary>
    internal static IReadOnlySet<string> Names(XmlForm form) =>
        form.AdditionalFieldNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Offers only panels whose name occurs exactly once in both layouts, that are not hidden, and
    /// that sit on a visible page of a visible section. For example, a name listed twice in layout
    /// is dropped, which matches ExpandAsync placing a field only into a panel whose name is
    /// unique.
    /// </summary>
    internal static IReadOnlyList<AdditionalFieldPanel> PanelChoices(
        LegacyFormLayout layout, LegacyFormLayout opened)
    {
        // ToDictionary throws if two pages share a SourceIdentity.
        var pages = layout.Sections.SelectMany(section => section.Pages.Select(page => (section, page)))
            .ToDictionary(item => item.page.SourceIdentity, StringComparer.Ordinal);
        // Keeps panel names that appear exactly once in the opened layout.
        var existingPanels = opened.Panels.Where(panel => panel.Kind == "panel").Select(panel => panel.Name)
            .GroupBy(name => name, StringComparer.Ordinal).Where(group => group.Count() == 1)
            .Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        return layout.Panels
            .Where(panel => panel.Kind == "panel" && NamedPanel(panel.Name) && existingPanels.Contains(panel.Name))
            .GroupBy(panel => panel.Name, StringComparer.Ordinal).Where(group => group.Count() == 1)
            .Select(group => group.Single())
            .Where(panel => !panel.Hidden && panel.PageIdentity is { } pageIdentity
                && pages.TryGetValue(pageIdentity, out var page) && !page.section.Hidden && !page.page.Hidden)
            .Select(panel =>
            {
                // A blank caption falls back to the panel name.
                var caption = string.IsNullOrWhiteSpace(panel.Caption) ? panel.Name : panel.Caption;
                var pageCaption = pages[panel.PageIdentity!].page.Caption;
                // Page caption "Dane" and panel caption "Adres" give "Dane → Adres"; a blank page
                // caption, or one equal to the panel caption, leaves just the panel caption.
                return new AdditionalFieldPanel(panel.Name,
                    string.IsNullOrWhiteSpace(pageCaption) || pageCaption == caption
                        ? caption : pageCaption + " → " + caption);
            })
            .ToArray();
    }

    /// <summary>
    /// Rejects blank names, the generated g5_addons name, names over 200 characters and names
    /// containing control characters.
    /// </summary>
    private static bool NamedPanel(string name) => !string.IsNullOrWhiteSpace(name)
        && name != "g5_addons" && name.Length <= 200 && !name.Any(char.IsControl);
    /// <summary>
    /// Yields named panels at any depth. Because &amp;&amp; binds tighter than ||, it descends into
    /// every panel and into fields of type category.
    /// </summary>
    private static IEnumerable<XElement> SourcePanels(XElement parent)
    {
        foreach (var child in parent.Elements())
        {
            // A missing name attribute casts to null, which NamedPanel rejects through its blank
            // check.
            if (child.Name == "panel" && NamedPanel((string?)child.Attribute("name")!)) yield return child;
            if (child.Name == "panel" || child.Name == "field"
                && (string?)child.Attribute("type") == "category")
                foreach (var nested in SourcePanels(child)) yield return nested;
        }
    }

    internal static async Task<XmlForm> ExpandAsync(FormCatalog catalog, XmlForm form,
        System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, ConnectionInfo info,
        CancellationToken ct, XDocument? verifiedSource = null,
        Diagnostics.ErrorJournal? errors = null)
    {
        // A supplied verifiedSource is used in place of reading the config from the catalog.
        var source = verifiedSource is null ? catalog.ReadFormConfig(form)
            : XmlSourceLocations.Clone(verifiedSource);
        // Single throws unless exactly one table matches both name and variant; a missing idname
        // counts as "default".
        var table = source.Descendants("tables").Elements("table").Single(t =>
            (string?)t.Attribute("name") == form.Table
            && ((string?)t.Attribute("idname") ?? "default") == form.Variant);
        var objects = table.Element("form")!.Descendants("object")
            .Where(o => (string?)o.Attribute("type") == "addons").ToArray();
        // Without an addons object the form is returned unchanged and the database is not read.
        if (objects.Length == 0) return form;
        // Two or more addons objects, or a category attribute naming another table, are rejected
        // with 422.
        if (objects.Length != 1
            || objects.Any(o => o.Attribute("category") is { } category
                && category.Value != form.Table))
            throw Unsupported("Pola dodatkowe wymagają jednego obiektu addons powiązanego z bieżącą tabelą.");

        var definitions = await ReadAsync(c, tx, info, form, ct, errors);
        var anchor = objects[0];
        var panel = new XElement("panel",
            new XAttribute("name", "g5_addons"), new XAttribute("caption", "Pola dodatkowe"));
        // Copies the positioning attributes and any attribute starting with "if" from the addons
        // object onto the generated panel.
        foreach (var attr in anchor.Attributes().Where(a => a.Name.LocalName is
            "vertical_target" or "xtarget" or "target" || a.Name.LocalName.StartsWith("if", StringComparison.Ordinal)))
            panel.SetAttributeValue(attr.Name, attr.Value);
        var ownerPage = anchor.Ancestors("page").FirstOrDefault();
        // When no target was copied, xtarget is used, then the owning page's name; with neither,
        // the panel gets no target.
        if (panel.Attribute("target") is null
            && (panel.Attribute("xtarget")?.Value ?? ownerPage?.Attribute("name")?.Value) is { } target)
            panel.SetAttributeValue("target", target);
        // Removes generated panels left by an earlier expansion. ToArray collects them before
        // removal so the XML is not changed during enumeration.
        foreach (var previous in table.Elements("panel")
            .Where(p => (string?)p.Attribute("g5_additional_fields") == "true").ToArray()) previous.Remove();
        // Fields added by an earlier expansion are removed from catalog panels here and from
        // form.Fields below, so expansion starts again from the plain XML fields.
        var previousNames = Names(form);
        var catalogPanels = SourcePanels(table).ToLookup(p =>
            (string)p.Attribute("name")!, StringComparer.Ordinal);
        foreach (var @field in catalogPanels.SelectMany(group =>
            group).SelectMany(p => p.Elements("field"))
            .Where(field => previousNames.Contains((string?)field.Attribute("name") ?? "")).ToArray()) @field.Remove();
        panel.SetAttributeValue("g5_additional_fields", "true");
        var fields = form.Fields.Where(f => !previousNames.Contains(f.Name)).ToList();
        var names = fields.Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var additionalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (@field, panelName) in definitions.Fields)
        {
            var name = (string)@field.Attribute("name")!;
            // A definition column matching an existing field name, ignoring case, rejects the
            // whole form with 422.
            if (!names.Add(name)) throw Unsupported("Definicja pola dodatkowego koliduje z polem XML: " + name);
            // Take(2) is enough to tell a unique panel from a missing or ambiguous one; both of
            // the latter fall back to the generated panel, as does an empty panel name.
            var targets = catalogPanels[panelName].Take(2).ToArray();
            (targets.Length == 1 ? targets[0] : panel).Add(@field);
            additionalNames.Add(name);
            var parsed = FormCatalog.Field(@field, new());
            // Default becomes null when the element has no default_interface, as for select and
            // check-list fields.
            fields.Add(parsed with { Default = (string?)@field.Attribute("default_interface") });
        }
        anchor.SetAttributeValue("caption", "Zarządzaj polami dodatkowymi");
        table.Add(panel);
        // The returned form carries the edited XML as RuntimeSource.
        return form with
        {
            Fields = fields.ToArray(),
            RuntimeSource = source,
            AdditionalFieldsVersion = definitions.Version,
            AdditionalFieldNames = additionalNames,
            IncompatibleAdditionalFields = definitions.Incompatible
        };
    }

    /// <summary>
    /// A form never expanded has no version and is not checked; otherwise the definitions are read
    /// again inside the given transaction and any version difference gives 409.
    /// </summary>
    internal static async Task VerifyAsync(XmlForm form, System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        if (form.AdditionalFieldsVersion is { } version
            && (await ReadAsync(c, tx, info, form, ct)).Version != version)
            throw new ApiException(409, "additional_fields_changed",
                "Definicja pól dodatkowych zmieniła się. Otwórz formularz ponownie przed zapisem.");
    }

    private static async Task<(IReadOnlyList<(XElement Field, string Panel)> Fields, string Version,
        IReadOnlySet<string> Incompatible)> ReadAsync(System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction tx, ConnectionInfo info, XmlForm form, CancellationToken ct,
        Diagnostics.ErrorJournal? errors = null)
    {
        var snapshot = await AdditionalFieldDefinitions.ReadAsync(c, tx, info, form.Table, ct);
        var fields = new List<(XElement, string)>();
        var incompatible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Definitions whose column no longer exists are skipped.
        foreach (var definition in snapshot.State.Fields.Where(d => d.ColumnExists))
        {
            var column = definition.Column;
            var original = snapshot.Columns[column];
            // The base column type is the text before the first '(' or space, lowercased;
            // "varchar(255)" gives "varchar" and "int(11) unsigned" gives "int".
            var mariaType = original.Split('(', ' ')[0].ToLowerInvariant();
            var type = definition.Type.Trim().ToLowerInvariant();
            var @default = definition.Default;
            var panel = definition.PanelName ?? "";
            // Maps the definition type to an XML type and mtype pair. An empty type maps to ("",
            // ""), which is never compatible, so such a field takes the read-only path without a
            // warning. Unknown types raise 422.
            var mapping = type switch
            {
                "" => ("", ""),
                "liczba (int)" or "liczba (całkowita)" or "int" => ("int", "int"),
                "liczba (double)" or "liczba (zmiennoprzecinkowa)" or "double" => ("double", "double"),
                "data" => ("date", "datecheck"),
                "data i czas" => ("datetime", "datetimecheck"),
                "pole checkbox" or "opcja do zaznaczenia" or "checkbox" => ("int", "checkbox"),
                "pole check-list" => ("text", "simpletext"),
                "lista wyboru" => ("text", "select"),
                "ciąg znaków" or "varchar" => ((mariaType is "text" or "mediumtext" or "longtext")
                    ? "text" : "varchar", @default.Contains('|') || @default.Contains(';') ? "select" : "simpletext"),
                _ => throw Unsupported("Pole dodatkowe „" + definition.Name + "” (" + column
                    + ") ma nieobsługiwany typ „" + type + "”. Sprawdź definicję pola w ustawieniach.")
            };
            var text = mariaType is "char" or "varchar" or "tinytext" or "text" or "mediumtext" or "longtext";
            var number = mariaType is "int" or "bigint" or "double" or "mediumint" or "smallint" or "tinyint"
                or "decimal" or "float";
            // Beyond the plain type checks, a checkbox may also sit on a varchar, char or text
            // column. For example, "data" on a varchar column gives date against text and is
            // incompatible.
            var compatible = mapping.Item1 switch
            {
                "int" => number,
                "double" => number,
                "date" => mariaType is "date" or "datetime",
                "datetime" => mariaType is "datetime" or "timestamp",
                "varchar" or "text" => text,
                _ => false
            } || (mapping.Item1 == "int" && mapping.Item2 == "checkbox" && mariaType is "varchar" or "char" or "text");
            // An incompatible column is recorded, and a warning is logged only when a type was
            // given. A read-only, nosave text field is shown only for text, numeric or date-like
            // columns; other column types get no field at all.
            if (!compatible)
            {
                incompatible.Add(column);
                if (type.Length > 0)
                    errors?.RecordAdditionalFieldTypeWarning(info.Database, form.Module, form.Key, form.Table,
                        column, original, AdditionalFieldDefinitions.SqlType(definition.Type), definition.Type.Trim());
                if (text || number || mariaType is "date" or "datetime" or "timestamp")
                    fields.Add((new XElement("field",
                    new XAttribute("name", column), new XAttribute("caption", definition.Name),
                    new XAttribute("type", "text"), new XAttribute("mtype", "simpletext"),
                    new XAttribute("readonly", "true"), new XAttribute("nosave", "true"),
                    new XAttribute("visible", definition.Visible ? "true" : "false")), panel));
                continue;
            }
            var element = new XElement("field",
                new XAttribute("name", column), new XAttribute("caption", definition.Name),
                new XAttribute("type", mapping.Item1), new XAttribute("mtype", mapping.Item2),
                new XAttribute("required", definition.Required ? "true" : "false"),
                new XAttribute("visible", definition.Visible ? "true" : "false"));
            if (type == "pole check-list") element.SetAttributeValue("readonly", "true");
            // Height is clamped, so 10 becomes 24 and 5000 becomes 1200; zero or negative leaves
            // no height.
            if (definition.Height > 0) element.SetAttributeValue("height", Math.Clamp(definition.Height, 24, 1200));
            // Semicolons and bars both separate options. Taking 101 lets the check see 100 options
            // already added when a 101st arrives, and then it throws. An option of "#" is shown as
            // "×".
            if (mapping.Item2 == "select")
                foreach (var option in @default.Replace(';', '|').Split('|').Take(101))
                {
                    if (element.Elements().Count() == 100)
                        throw Unsupported("Lista pola dodatkowego przekracza 100 opcji.");
                    element.Add(new XElement("option", option.Trim() == "#" ? "×" : option.Trim()));
                }
            else if (type != "pole check-list")
                element.SetAttributeValue("default_interface", @default);
            fields.Add((element, panel));
        }
        return (fields, snapshot.State.Version, incompatible);
    }

    /// <summary>
    /// Drops keys of incompatible columns whose value is null or empty. The same dictionary is
    /// returned when there is nothing to drop, when values is null or when it holds over 1000
    /// entries. Otherwise a copy with the same comparer is made.
    /// </summary>
    internal static Dictionary<string, string> OmitEmptyInsertValues(XmlForm form,
        Dictionary<string, string> values)
    {
        var incompatible = form.IncompatibleAdditionalFields;
        if (incompatible is null || incompatible.Count == 0 || values is null || values.Count > 1000
            || !values.Any(pair => string.IsNullOrEmpty(pair.Value) && incompatible.Contains(pair.Key)))
            return values!;
        var result = new Dictionary<string, string>(values, values.Comparer);
        foreach (var pair in values)
            if (string.IsNullOrEmpty(pair.Value) && incompatible.Contains(pair.Key)) result.Remove(pair.Key);
        return result;
    }

    /// <summary>
    /// Every unsupported case uses status 422 with a shared error code.
    /// </summary>
    private static ApiException Unsupported(string message) =>
        new(422, "additional_fields_unsupported", message);
}
