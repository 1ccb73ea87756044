/*
 * Turns creator table designs into XML for the classic module format: Build packs a whole module
 * into a zip, Structure returns one table's definition, Navigation returns its menu item, and
 * ValidateDraft only runs the checks. Each of these goes through Table, which validates the fields
 * and walks them by parent from the root "main" into pages, categories, panels and leaf fields,
 * while filling a separate list-view item element. Field maps each leaf kind to a storage type and
 * parses its option text. Every rejection is an ApiException with status 422.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Creator;

internal static class LegacyCreatorXml
{
    /// <summary>
    /// Build accepts from 1 to this many tables.
    /// </summary>
    internal const int MaximumTables = 32;
    /// <summary>
    /// Limits both the fields in one table and the options in one field.
    /// </summary>
    internal const int MaximumFields = 512;

    internal static bool ValidModule(string value) => value.StartsWith("50_own_", StringComparison.OrdinalIgnoreCase) && FormCatalog.ValidIdentifier(value);
    internal static bool ValidTable(string value) => value.StartsWith("dk_own", StringComparison.OrdinalIgnoreCase) && FormCatalog.ValidIdentifier(value);

    /// <summary>
    /// All validation failures share status 422 and one error code; only the message differs.
    /// </summary>
    private static ApiException Invalid(string reason) => new(422, "creator_legacy_xml", reason);

    /// <summary>
    /// Table names must be unique ignoring case and ids unique exactly, because names become entry
    /// paths in the zip and ids become item names.
    /// </summary>
    internal static LegacyCreatorArchive Build(string module, string caption, IReadOnlyList<LegacyCreatorTable> tables)
    {
        if (!ValidModule(module) || tables.Count is 0 or > MaximumTables || tables.Any(table => !ValidTable(table.Name) || table.Id.Length is > 19 or 0 || !table.Id.All(char.IsAsciiDigit)) || tables.Select(table => table.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != tables.Count || tables.Select(table => table.Id).Distinct(StringComparer.Ordinal).Count() != tables.Count)
            throw Invalid("Projekt ma niepoprawną nazwę modułu lub tabelę o powtarzającej się nazwie.");
        using var stream = new MemoryStream();
        // The archive is created with leaveOpen true and disposed before ToArray, so the zip's
        // closing records are written while the stream is still readable.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true, Encoding.UTF8))
        {
            Write("config.xml", Module(new XElement("requires"), new XElement("tables", new XAttribute("name", "tables1"), tables.Select(table => new XElement("include", "tables/" + table.Name + ".xml")))));
            Write("menu.xml", Module(new XElement("menu", new XAttribute("name", "menu1"), new XAttribute("caption", caption), tables.Select(table => new XElement("include", "items/" + table.Name + ".xml")))));
            foreach (var table in tables)
            {
                var (definition, items) = Table(table);
                Write("tables/" + table.Name + ".xml", definition);
                Write("items/" + table.Name + ".xml", items);
            }

            void Write(string file, XElement root)
            {
                // Every entry sits under a folder named after the module, for example
                // "50_own_x/tables/dk_own_y.xml".
                using var output = archive.CreateEntry(module + "/" + file, CompressionLevel.Fastest).Open();
                new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(output);
            }
        }
        return new(module + ".zip", stream.ToArray());

        XElement Module(params object[] content) => new(
            "module",
            new XAttribute("name", module),
            new XAttribute("caption", caption),
            content);
    }

    internal static void ValidateDraft(LegacyCreatorTable table) => Table(table, true);

    internal static XDocument Structure(LegacyCreatorTable table) => new(new XElement("module", new XAttribute("name", "99_creator"), new XAttribute("creator_id", table.Id), new XElement("tables", Table(table).definition)));

    /// <summary>
    /// Returns the table definition (hidden audit columns, tree of fields, form, optional numbering
    /// hook) and the list item (visible audit columns, list fields, query). With allowEmpty, a
    /// table with no leaf fields still passes.
    /// </summary>
    private static (XElement definition, XElement items) Table(LegacyCreatorTable table, bool allowEmpty = false)
    {
        if (table.Fields.Count > MaximumFields || table.Fields.Any(field => !FormCatalog.ValidIdentifier(field.Name) || !FormCatalog.ValidIdentifier(field.Parent) || field.Name.Equals("main", StringComparison.OrdinalIgnoreCase) || field.Name.Equals("id", StringComparison.OrdinalIgnoreCase)) || table.Fields.Select(field => field.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != table.Fields.Count)
            throw Invalid("Tabela " + table.Name + " ma niepoprawne lub powtarzające się pola.");
        // Fields are grouped by the parent they name; Walk reads these groups starting from
        // "main".
        var groups = table.Fields.ToLookup(field => field.Parent, StringComparer.OrdinalIgnoreCase);
        // Seeded with the four audit column names, so a user field using one of those names fails
        // in Walk as a duplicate.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var definition = new XElement("table", new XAttribute("name", table.Name), new XAttribute("caption", table.Caption), new XAttribute("maintable", "true"));
        var items = new XElement("item", new XAttribute("name", "item" + table.Id), new XAttribute("caption", table.Caption));
        foreach (var (name, caption, type, mtype) in new[] { ("add_id_users", "Dodający", "int", "add_idusers"), ("add_time", "Data dodania", "datetime", "add_time"), ("modyf_id_users", "Modyfikujący", "int", "modyf_idusers"), ("modyf_time", "Data modyfikacji", "datetime", "modyf_time") })
        {
            var itemField = new XElement("field", new XAttribute("name", name), new XAttribute("caption", caption), new XAttribute("type", type), new XAttribute("mtype", mtype));
            // The item gets a copy made before "visible" is set, so the audit columns show on the
            // list but are hidden in the definition.
            items.Add(new XElement(itemField));
            itemField.Add(new XAttribute("visible", "false"));
            definition.Add(itemField);
            visited.Add(name);
        }
        var form = new XElement("form", new XAttribute("name", "form1"), new XAttribute("caption", table.Caption), new XAttribute("title", table.Caption), new XAttribute("description", table.Description), new XAttribute("width", 1000), new XAttribute("height", 700));
        var section = new XElement("section", new XAttribute("name", "main"), new XAttribute("pagestyle", "right"), new XAttribute("pagestylewidth", 160));
        form.Add(section);
        LegacyCreatorField? numbering = null;
        var fields = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        Walk("main", definition, "main", 0);
        // Walk only reaches fields whose parent chain ends at "main". If the visited count differs
        // from the field count plus the four audit columns, some field was never reached. That
        // happens when a parent name matches no container, or when a leaf's children are skipped
        // because the leaf itself failed.
        if (!allowEmpty && fields.Count == 0 || visited.Count != table.Fields.Count + 4) throw Invalid("Projekt " + table.Name + " nie ma pól albo zawiera elementy odłączone od układu.");
        // A "main" page is added at the front when the user defined no pages, or when some element
        // was placed directly at the root and so targets "main".
        if (!section.HasElements || definition.Descendants().Any(node => (string?)node.Attribute("target") == "main"))
            section.AddFirst(new XElement("page", new XAttribute("name", "main"), new XAttribute("caption", table.Caption), new XAttribute("showtitle", "false")));
        definition.Add(form);
        // A single varchar_nrdok field registers a numbering row in dk_symbols named after the
        // table. Its Default text is used as the number format instead of a default value.
        if (numbering is not null)
            definition.Add(new XElement("oncreate", new XAttribute("name", "o1"), new XAttribute("unique_field", "nazwa"), new XElement("query", new XAttribute("name", "query1"), new XAttribute("type", "add"), new XAttribute("table", "dk_symbols"), new XAttribute("nazwa", table.Name), new XAttribute("caption", numbering.Caption), new XAttribute("format", numbering.Default), new XAttribute("typ", 0))));
        // Only leaf fields reach the dictionary, so page and wrapper entries marked OnList are
        // ignored. Each copy keeps just the name, caption, type and mtype attributes plus the
        // options.
        foreach (var field in table.Fields.Where(field => field.OnList && fields.ContainsKey(field.Name)))
        {
            var target = fields[field.Name];
            items.Add(new XElement("field", target.Attributes().Where(attribute => attribute.Name.LocalName is "name" or "caption" or "type" or "mtype"), target.Elements("option").Select(option => new XElement(option))));
        }
        items.Add(new XElement("query", new XAttribute("name", "query1"), new XAttribute("table", table.Name)));
        return (definition, items);

        // target is the element that children are appended to, and page is the page name written
        // into "target" attributes. A page resets target to the definition root, so a page inside
        // a wrapper still places its contents at the top level.
        void Walk(string parent, XElement target, string page, int depth)
        {
            // Depth grows by one for each nested container; a chain deeper than 16 levels is
            // rejected.
            if (depth > 16) throw Invalid("Zbyt głębokie zagnieżdżenie pól w tabeli " + table.Name + ".");
            var offset = 0;
            LegacyCreatorField? previous = null;
            foreach (var field in groups[parent])
            {
                if (!visited.Add(field.Name)) throw Invalid("Powtarzająca się definicja pola " + field.Name + ".");
                switch (field.Kind)
                {
                    case "page":
                        section.Add(new XElement("page", new XAttribute("name", field.Name), new XAttribute("caption", field.Caption), new XAttribute("showtitle", "false")));
                        Walk(field.Name, definition, field.Name, depth + 1);
                        continue;
                    case "wrapper":
                    {
                        var category = new XElement("field", new XAttribute("name", field.Name), new XAttribute("type", "category"), new XAttribute("target", page));
                        target.Add(category);
                        Walk(field.Name, category, page, depth + 1);
                        continue;
                    }
                    case "wrapperpanel":
                    {
                        var panel = new XElement("panel", new XAttribute("name", field.Name), new XAttribute("caption", field.Caption), new XAttribute("showtitle", "false"));
                        // Only containers at the root need a page target; nested ones inherit
                        // their placement from the enclosing element.
                        if (ReferenceEquals(target, definition)) panel.Add(new XAttribute("target", page));
                        target.Add(panel);
                        Walk(field.Name, panel, page, depth + 1);
                        continue;
                    }
                }
                // Leaf fields cannot be parents. Rejecting this here keeps their children from
                // being reported only later as disconnected.
                if (groups[field.Name].Any()) throw Invalid("Pole " + field.Name + " nie może zawierać zakładek ani pól.");
                var node = Field(field, table.Name);
                if (ReferenceEquals(target, definition)) node.Add(new XAttribute("target", page));
                // The left offset builds up along a run of same-line fields. With widths 200 then
                // 150, the first same-line field gets 200+20=220 and the next gets 220+150+10=380.
                // If the previous width is zero or SameLine is false, the run restarts at 0.
                if (field.SameLine && previous is not null && previous.Width > 0)
                {
                    offset += previous.Width + (offset == 0 ? 20 : 10);
                    node.Add(new XAttribute("top", -1), new XAttribute("left", offset));
                }
                else offset = 0;
                // previous only tracks leaf fields, because containers continue the loop before
                // reaching this point.
                previous = field;
                if (field.Kind == "varchar_nrdok")
                {
                    if (numbering is not null) throw Invalid("Tabela " + table.Name + " zawiera kilka pól automatycznej numeracji.");
                    numbering = field;
                }
                target.Add(node);
                fields.Add(field.Name, node);
            }
        }
    }

    internal static NavigationItem Navigation(LegacyCreatorTable table)
    {
        // Builds the whole table only to get its item element; invalid fields throw here as well.
        var items = Table(table).items;
        var module = new XElement("menu", new XAttribute("name", "legacy"), new XAttribute("caption", "Klasyczne moduły"), items);
        // Building these elements attaches items under a menu inside a module named 99_creator
        // before ReadCurrentItem reads them.
        new XElement("module", new XAttribute("name", "99_creator"), module);
        return NavigationCatalog.ReadCurrentItem("99_creator", "legacy", items);
    }

    private static XElement Field(LegacyCreatorField field, string table)
    {
        // Unknown kinds throw. Container kinds never get here because Walk handles them first.
        var (type, mtype) = field.Kind switch
        {
            "radio" or "select" => ("int", field.Kind),
            "checkbox" => ("smallint", field.Kind),
            "varchar" or "selectedit" or "varchar_nip" or "varchar_woj" or "varchar_pow" or "varchar_email" or "varchar_pesel" or "varchar_regon" => ("text", field.Kind),
            "varchar_nrdok" => ("varchar", "#symbols#" + table),
            "longtext" or "htmlwysiwyg" => ("longtext", field.Kind),
            "double" or "datetime" or "date" or "int" => (field.Kind, field.Kind),
            _ => throw Invalid("Pole " + field.Name + " używa nieobsługiwanego rodzaju " + field.Kind + ".")
        };
        var node = new XElement("field", new XAttribute("name", field.Name), new XAttribute("caption", field.Caption), new XAttribute("type", type), new XAttribute("mtype", mtype), new XAttribute("anchor_right", "true"));
        if (field.Kind == "varchar_nrdok") node.Add(new XAttribute("size", 100), new XAttribute("createindex", "true"));
        else if (field.Default.Length > 0) node.Add(new XAttribute("default", field.Default));
        if (field.Help.Length > 0) node.Add(new XAttribute("help", field.Help));
        // Widths and heights outside 1 to 10000 are left out silently rather than rejected.
        if (field.Width is > 0 and <= 10000) node.Add(new XAttribute("width", field.Width));
        if (field.Height is > 0 and <= 10000) node.Add(new XAttribute("height", field.Height));
        // The separator is chosen by priority: any '|' wins, then any ';', otherwise line breaks.
        // So "a;b|c" splits only on '|'.
        var lines = field.Options.Contains('|') ? field.Options.Split('|') : field.Options.Contains(';') ? field.Options.Split(';') : field.Options.Replace("\r\n", "\n").Split('\n');
        int option = 0;
        // Blank entries are skipped and do not use up an option number.
        foreach (var raw in lines.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            var line = raw.Trim();
            // Only the first '=' splits, so "1=a=b" gives id "1" and text "a=b".
            var parts = line.Split('=', 2);
            if (++option > MaximumFields) throw Invalid("Pole " + field.Name + " przekracza limit 512 opcji.");
            // An option text of "#" becomes a non-breaking space, which gives an entry that looks
            // empty.
            var entry = new XElement("option", new XAttribute("name", "o" + option), parts[^1] == "#" ? "\u00A0" : parts[^1]);
            // An explicit id is kept as written. Without one, int-type fields such as select or
            // radio get the running number, so "Tak;Nie" gives ids 1 and 2, while other types get
            // no id.
            if (parts.Length == 2) entry.Add(new XAttribute("id", parts[0]));
            else if (type == "int") entry.Add(new XAttribute("id", option.ToString(CultureInfo.InvariantCulture)));
            node.Add(entry);
        }
        return node;
    }
}
