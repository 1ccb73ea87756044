/*
 * Turns one list definition XML element into a flat list of context actions linked by parent keys,
 * and then filters that list for a given license and permission context. Read collects the actions
 * in a fixed order: envelope and label printing entries first, then menu items placed by their
 * position attribute, then toolbar buttons with their sub-items. It then repairs the tree: missing
 * parents are cleared, handlerless parents become groups, and any entry whose ancestry holds a
 * duplicate key or a loop is marked unsupported. Context takes Read's output and recomputes
 * Visible so that an entry shows only when it and every ancestor pass their conditions.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Navigation;

/// <summary>Definitions read literally from Meteoryt menu XML.</summary>
public static class NavigationContextMenus
{
    /// <summary>
    /// Kind values that AttachmentAction returns; Read stores them as an item's Kind ahead of the
    /// xml-update and pascal kinds.
    /// </summary>
    internal const string AttachmentArchive = "attachment-archive", AttachmentMail = "attachment-mail";

    /// <summary>True only for the toolbar photo collector action.</summary>
    internal static bool IsPhotoCollector(NavigationContextAction action) =>
        action.Toolbar && action.Handler.Equals("multiaddPhotoRecord", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Recognises only a direct item of a menu named menu1 that sits right under the list, when the
    /// list's query table is dk_dokumenty_ks or dk_pliki. The item must have no child elements,
    /// must not be hidden, and neither it nor that menu may carry an if-attribute. For example,
    /// name="mny8" with onclick=" %PobierzWszystkieZalaczniki " is trimmed and lowercased to a
    /// match and returns AttachmentArchive; any other name or onclick pair returns null.
    /// </summary>
    private static string? AttachmentAction(XElement list, XElement item)
    {
        if ((string?)list.Attribute("menu") != "false" && (string?)list.Element("query")?.Attribute("table") is string table &&
            (table == "dk_dokumenty_ks" || table == "dk_pliki") &&
            item.Parent is { Name.LocalName: "menu" } parent && parent.Parent == list &&
            (string?)parent.Attribute("name") == "menu1" && !item.HasElements &&
            (string?)item.Attribute("visible") != "false" &&
            !parent.Attributes().Concat(item.Attributes()).Any(attribute => attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal)))
        {
            string name = (string?)item.Attribute("name") ?? "";
            string? onclick = ((string?)item.Attribute("onclick"))?.Trim().ToLowerInvariant();
            return name switch { "mny8" when onclick is "%pobierzwszystkiezalaczniki" => AttachmentArchive,
                "mny9" when onclick is "%wyslijwszystkiezalaczniki" => AttachmentMail, _ => null };
        }
        return null;
    }

    /// <summary>
    /// Looks only at item elements that are direct children of the list's menus, so nested items
    /// never count; a null list gives false.
    /// </summary>
    internal static bool HasAttachmentAction(XElement? list, string kind) => list is not null &&
        list.Elements("menu").Elements("item").Any(item => AttachmentAction(list, item) == kind);

    /// <summary>
    /// Reads the envelope, menu and toolbar button actions of a list definition.
    /// </summary>
    public static IReadOnlyList<NavigationContextAction> Read(XElement list)
    {
        List<NavigationContextAction> result = [];
        // The envelope block is read only when exactly one envelope element exists; none or
        // several produce no envelope entries.
        if (list.Elements("envelope").ToArray() is [var envelope])
        {
            (string query, string function, NavigationCondition[] conditions, string? reason) =
                (((string?)envelope.Attribute("query")) ?? "", ((string?)envelope.Attribute("function")) ?? "",
                    envelope.Attributes().Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                        .Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).ToArray(), null);
            // One unknown if-condition makes every envelope entry unsupported, because Add passes
            // the same reason to all of them.
            reason = conditions.Any(c => !NavigationConditions.Known(c)) ? "Warunek wydruku etykiet wymaga adaptera hosta." : null;
            // Without a query or a function there is nothing to print from, so no envelope entries
            // are added.
            if (query.Length > 0 || function.Length > 0)
            {
                NavigationEnvelope definition = new(query, function,
                    ((string?)envelope.Attribute("templatelabel")) ?? "", ((string?)envelope.Attribute("template")) ?? "",
                    ((string?)envelope.Attribute("fieldid")) ?? "id");
                // Every envelope entry starts visible and shares the conditions and definition.
                // LabelSourcePreview is set only on the sheet labels entry when the data comes
                // from a function and not a query.
                void Add(string key, string caption, string? parent, string kind = "group", string? format = null) => result.Add(new(key, caption, parent, true,
                    reason is null, reason, conditions) { Kind = kind, PrintFormat = format, Envelope = definition,
                    LabelSourcePreview = kind == "labels" && format == "sheet" && query.Length == 0 && function.Length > 0,
                    LabelTemplateAvailable = definition.LabelTemplate.Length > 0 || definition.Template.Length > 0 });
                Add("$envelope", "Drukowanie kopert i etykiet", null);
                // envtype "2" drops the envelope branch and "1" drops the labels branch; any other
                // value or no attribute keeps both.
                if ((string?)envelope.Attribute("envtype") != "2")
                {
                    Add("$envelope/envelopes", "Drukuj koperty", "$envelope");
                    Add("$envelope/envelopes/dedicated", "Drukuj na dedykowanej drukarce", "$envelope/envelopes", "envelopes", "dedicated");
                    // Adds one entry per configured format, and the caption lists height before
                    // width; width 110 and height 220 give "… — 220 × 110 mm".
                    foreach ((string format, (decimal width, decimal height)) in SourceObjectCommands.Envelopes)
                        Add($"$envelope/envelopes/{format}", $"{format} — {height} × {width} mm", "$envelope/envelopes", "envelopes", format);
                }
                if ((string?)envelope.Attribute("envtype") != "1")
                {
                    Add("$envelope/labels", "Drukuj etykiety", "$envelope");
                    Add("$envelope/labels/dedicated", "Drukuj na drukarce etykiet", "$envelope/labels", "labels", "dedicated");
                    Add("$envelope/labels/sheet", "Drukuj na zwykłej drukarce", "$envelope/labels", "labels", "sheet");
                }
            }
        }
        // Descendants walks items at any depth, so nested items are flattened here and linked back
        // through their parent keys.
        foreach (XElement menu in list.Elements("menu"))
            foreach (XElement node in menu.Descendants("item"))
        {
            string identifier = (string?)node.Attribute("name") ?? "";
            // Keys are "menuName/itemName"; two items with the same name in one menu get equal
            // keys and are later marked ambiguous.
            string key = $"{(string?)menu.Attribute("name")}/{identifier}";
            // Items without a caption are dropped completely, and children that point to them end
            // up top-level once the orphan pass runs.
            if (((string?)node.Attribute("caption")) is not { Length: > 0 } caption) continue;
            // An explicit target wins over the enclosing item; both are plain names and get the
            // menu prefix when the entry is built.
            string? requestedParent = (string?)node.Attribute("target") ?? (node.Parent?.Name == "item" ? (string?)node.Parent.Attribute("name") : null);
            string handler = (((string?)node.Attribute("onclick")) ?? "").Trim().TrimStart('%');
            // Holds the elements from the menu down to this item, so conditions and
            // visible="false" set on any ancestor apply to the item too.
            XElement[] path = [.. node.AncestorsAndSelf().Reverse().SkipWhile(e => !ReferenceEquals(e, menu))];
            var conditions = path.SelectMany(e => e.Attributes()).Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                .Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).ToArray();
            // Only the first reason found is kept: an invalid name comes first, then an unknown
            // condition, then a native '*' handler.
            string? reason =
                !FormCatalog.ValidIdentifier(identifier) ? "Niepoprawna nazwa źródłowej opcji." : null;
            if (conditions.Any(c => !NavigationConditions.Known(c)) && reason is null) reason = "Warunek opcji wymaga adaptera hosta.";
            if (handler.StartsWith('*') && reason is null) reason = $"Natywna akcja „{handler}” wymaga adaptera EXE; nie jest funkcją Pascala.";
            XElement[] eventActions = node.Elements("event").ToArray();
            string[] sqlStatements = [.. eventActions.SelectMany(e => e.Elements()).Where(e => e.Name.LocalName == "sql").Select(e => e.Value)];
            // Counts as an XML update only with no onclick handler and exactly one event whose
            // only attribute is action="onclick". That event must hold 1 to 100 plain sql
            // children, each at most 32 768 characters and starting with UPDATE followed by
            // whitespace.
            bool xmlUpdate = handler.Length == 0 && eventActions.Length == 1 &&
                string.Equals((string?)eventActions[0].Attribute("action"), "onclick", StringComparison.OrdinalIgnoreCase) &&
                eventActions[0].Attributes().All(a => a.Name.LocalName == "action") &&
                sqlStatements is { Length: > 0 and <= 100 } && eventActions[0].Elements().All(e => e.Name.LocalName == "sql" && !e.HasAttributes && !e.HasElements) &&
                sqlStatements.All(s => s.Length <= 32_768 && Regex.IsMatch(s, @"\A\s*UPDATE\s", RegexOptions.IgnoreCase));
            // An onclick that is not a valid identifier, or any event block that failed the XML
            // update test, makes the item unsupported.
            if ((handler.Length > 0 && !handler.StartsWith('*') && !FormCatalog.ValidIdentifier(handler)) || (eventActions.Length > 0 && !xmlUpdate))
                reason ??= "Ta opcja zawiera kod XML wymagający osobnego adaptera.";
            string? keyField = (string?)list.Element("query")?.Attribute("fieldid");
            // The key counts as native when the query's fieldid is neither "id" nor "<table>.id".
            bool nativeXml = keyField is not null && !keyField.Trim().Equals("id", StringComparison.OrdinalIgnoreCase) &&
                !keyField.Trim().Equals($"{(string?)list.Element("query")?.Attribute("table")}.id", StringComparison.OrdinalIgnoreCase);
            string edit = (((string?)list.Element("query")?.Attribute("tableedit")) ?? "").Trim();
            // A tableedit that differs from the query table also counts, but only when some
            // statement updates exactly that tableedit table.
            nativeXml |= edit.Length > 0 && !edit.Equals((string?)list.Element("query")?.Attribute("table"), StringComparison.OrdinalIgnoreCase) &&
                sqlStatements.Any(statement => SourceNativeXmlUpdate.Target(statement)?.Equals(edit, StringComparison.OrdinalIgnoreCase) == true);
            // Each statement must pass the check for its key mode; one failing statement marks the
            // whole item unsupported.
            if (xmlUpdate && sqlStatements.Any(statement => !(nativeXml ? SourceNativeXmlUpdate.Supports(statement) :
                    SourceSelectedRowsWritePolicy.SupportsXmlTemplate(statement, true) || SourceNativeXmlUpdate.GuardedPhysical(statement) is not null || SourceRelatedXmlUpdate.Read(statement) is not null)))
                reason ??= $"Polecenie SQL XML nie jest prostą aktualizacją zaznaczonego rekordu przez WHERE {(nativeXml ? "klucz" : "id")}=:id:. Wymaga odrębnego adaptera transakcyjnego.";
            NavigationContextAction entry = new(key, caption, requestedParent is null ? null : $"{(string?)menu.Attribute("name")}/{requestedParent}",
                path.All(e => (string?)e.Attribute("visible") != "false"), reason is null, reason, conditions)
            {
                // An attachment kind wins over xml-update and pascal, and SQL statements are kept
                // only for xml-update entries.
                Handler = handler, Kind = AttachmentAction(list, node) ?? (xmlUpdate ? "xml-update" : "pascal"), SqlStatements = xmlUpdate ? sqlStatements : [],
                Confirmation = (string?)node.Attribute("confirm") ?? (string?)node.Attribute("confirmation") ?? "",
                XmlSource = RalroRen.Web.Diagnostics.XmlDiagnosticContext.Describe(node)
            };
            // The source position is a zero-based offset among the siblings sharing the same parent.
            entry = entry with { Position = int.TryParse((string?)node.Attribute("position"), out int position) && position >= 0
                ? position : null };
            // Siblings are counted only among entries already added with the same, not yet
            // repaired, parent key.
            int siblingCount = result.Where(e => e.Parent == entry.Parent).ToArray().Length;
            // A position from 1 to siblingCount-1 inserts before the sibling now at that index; 0,
            // negative, too large or missing values append. With siblings A, B, C, position 1
            // gives A, new, B, C.
            int insert = int.TryParse((string?)node.Attribute("position"), out int native)
                && native > 0 && native < siblingCount
                ? result.IndexOf(result.Where(e => e.Parent == entry.Parent).ToArray()[native])
                : result.Count;
            result.Insert(insert, entry);
        }
        // Counts buttons groups, so buttons with the same name in different groups still get
        // different keys.
        int buttons = 0;
        foreach (XElement group in list.Elements("buttons"))
        {
            foreach (XElement node in group.Elements("button"))
            {
                string identifier = (string?)node.Attribute("name") ?? "";
                // A standard add, edit, del, print or select button with no child elements and no
                // onclick produces no entry.
                if (node.HasElements || !string.IsNullOrWhiteSpace((string?)node.Attribute("onclick")) ||
                    identifier.Trim().ToLowerInvariant() is not ("add" or "edit" or "del" or "print" or "select"))
                {
                    string key = $"$buttons/{buttons}/{identifier}";
                    XElement[] children = [.. node.Elements("item")];
                    // The button's path starts with its group, so conditions and disabled or
                    // hidden flags on the group apply to every button inside it.
                    result.Add(ReadToolbarAction(node, key, null, children.Length > 0, [group, node]));
                    foreach (XElement child in children)
                        result.Add(ReadToolbarAction(child, $"{key}/{(string?)child.Attribute("name")}", key, false, [group, node, child]));
                }
            }
            buttons++;
        }

        // Actions whose parent is missing become top-level; supported parents without a handler become groups.
        for (int index = 0; index < result.Count; index++) if (result[index].Parent is { } parent && result.All(e => e.Key != parent)) result[index] = result[index] with { Parent = null };
        // Collected after the orphan pass, so only keys that existing entries really point to
        // count as parents.
        HashSet<string> groups = result.Where(entry => entry.Parent is not null).Select(entry => entry.Parent!).ToHashSet(StringComparer.Ordinal);
        // Unsupported handlerless parents stay pascal and keep their reason.
        for (int index = 0; index < result.Count; index++) if ((NavigationContextAction?)result[index] is { Kind: "pascal", Handler: { Length: 0 }, Supported: true } group && groups.Contains(group.Key)) result[index] = group with { Kind = "group" };

        // Keys that occur more than once, which can happen in menus and in toolbar sub-items.
        HashSet<string> duplicates = result.GroupBy(e => e.Key, StringComparer.Ordinal).Where(g => g.Count() != 1).Select(g => g.Key).ToHashSet();
        // Walks up from the entry and returns true if any key on the chain is duplicated, if the
        // chain loops back to a key it already visited, or if a parent key does not match exactly
        // one entry.
        bool Ambiguous(NavigationContextAction entry)
        {
            HashSet<string> seen = new(StringComparer.Ordinal);
            NavigationContextAction? current = entry;
            while (current is not null)
            {
                string? parent = current.Parent;
                if (!seen.Add(current.Key) || duplicates.Contains(current.Key)) return true;
                if (parent is not null && result.Count(e => e.Key == parent) != 1) return true;
                // SingleOrDefault cannot throw here because the line above already checked for
                // exactly one match.
                current = parent is null ? null : result.SingleOrDefault(e => e.Key == parent);
            }
            return false;
        }
        // Ambiguous entries stay in the list and keep Visible, but any earlier reason is replaced
        // by the ambiguity reason.
        NavigationContextAction[] final = [.. result.Select(e => Ambiguous(e) ?
            e with { Supported = false, UnsupportedReason = "Niejednoznaczna struktura źródłowego menu." } : e)];
        return final;
    }

    private static NavigationContextAction ReadToolbarAction(XElement node, string key, string? parent, bool hasMenu, IReadOnlyList<XElement> path)
    {
        string identifier = (string?)node.Attribute("name") ?? "";
        string handler = (((string?)node.Attribute("onclick")) ?? "").Trim().TrimStart('%');
        // A button acts as a group only when it has item children and no onclick handler.
        bool group = hasMenu && handler.Length == 0;
        // Unlike menu items, buttons pick their conditions through IsSourceCondition and store
        // them under the name SourceConditionName gives.
        var conditions = path.SelectMany(element => element.Attributes())
            .Where(attribute => NavigationConditions.IsSourceCondition(attribute.Name.LocalName))
            .Select(attribute => new NavigationCondition(NavigationConditions.SourceConditionName(attribute.Name.LocalName), attribute.Value)).ToArray();
        // Skip(1) leaves the group element out, so only the button and sub-item names need to be
        // valid; the handler needs to be valid only when the entry is not a group.
        string? reason = path.Skip(1).Any(element => !FormCatalog.ValidIdentifier((string?)element.Attribute("name"))) || !group && !FormCatalog.ValidIdentifier(handler)
            ? "Przycisk wymaga nazwy i funkcji Pascala w onclick." : null;
        // A sub-item, built with hasMenu false, may have no child elements at all; a top button
        // may have item children only.
        if (node.Elements().Any(element => !hasMenu || element.Name != "item") && reason is null) reason = "Przycisk zawiera nieobsługiwane polecenie XML.";
        if (conditions.Any(condition => !NavigationConditions.Known(condition)) && reason is null)
            reason = "Warunek przycisku wymaga adaptera.";
        // enabled="false" on the group, button or sub-item makes the entry unsupported but does
        // not hide it.
        if (path.Any(element => (string?)element.Attribute("enabled") == "false") && reason is null) reason = "Przycisk jest wyłączony w definicji XML.";
        // A missing caption falls back to the name attribute.
        return new(key, (string?)node.Attribute("caption") ?? identifier, parent, path.All(element => (string?)element.Attribute("visible") != "false"),
            reason is null, reason, conditions)
        {
            Handler = handler, Toolbar = true, Kind = group ? "group" : "pascal", ColorType = (string?)node.Attribute("colortype"),
            Confirmation = (string?)node.Attribute("confirm") ?? (string?)node.Attribute("confirmation") ?? "",
            XmlSource = RalroRen.Web.Diagnostics.XmlDiagnosticContext.Describe(node)
        };
    }

    /// <summary>Apply source edition and permission rows while retaining every menu definition.</summary>
    public static IReadOnlyList<NavigationContextAction> Context(IReadOnlyList<NavigationContextAction> source,
        LicenseStatus license, NavigationPermissionContext permissions)
    {
        // An entry that is already hidden stays hidden; otherwise it is visible only when
        // Rejection finds nothing against the license and permissions.
        NavigationContextAction[] result = [.. source.Select(e => e with { Visible = e.Visible && NavigationConditions.Rejection(e.Conditions, license, permissions) is null })];
        // An entry is shown only when every entry on its parent chain is visible and present and
        // the chain has no loop; unlike Ambiguous, FirstOrDefault accepts duplicate parent keys.
        bool Shown(NavigationContextAction entry)
        {
            HashSet<string> seen = new(StringComparer.Ordinal);
            NavigationContextAction? current = entry;
            while (current is not null)
            {
                string? parent = current.Parent;
                if (!current.Visible || !seen.Add(current.Key)) return false;
                if (parent is not null && !result.Any(e => e.Key == parent)) return false;
                current = parent is null ? null : result.FirstOrDefault(e => e.Key == parent);
            }
            return true;
        }
        // Uses the condition results from the first pass, so a parent hidden by its conditions
        // also hides all its descendants.
        return [.. result.Select(e => e with { Visible = Shown(e) })];
    }
}
