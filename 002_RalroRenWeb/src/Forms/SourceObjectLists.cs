/*
 * Turns legacy button handlers of the form wdb:show_table(...) into nested popup showtable
 * definitions inside the form's XML, then checks popup requests against the live form. Read parses
 * a handler into a Command. View strips earlier generated popups and looks up the named list in
 * the form's module, falling back to 00_system. Each tab whose query targets the command's table
 * is copied into a fingerprinted showtable with a combined where clause. RequireAvailable later
 * compares the stored fingerprint and handler with the current plan and button state.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Forms;

internal static class SourceObjectLists
{
    /// <summary>
    /// Values are stored unescaped: doubled quotes are already collapsed to one.
    /// </summary>
    internal sealed record Command(string Table, string List, string Caption, string Where, string Defaults);

    internal static Command? Read(string? code)
    {
        // The whole trimmed string must match: five quoted arguments and an empty sixth, and the
        // table must carry a leading '@' that is not captured. For example,
        // wdb:show_table('@orders','l1','A''b','x="1"','','') yields table orders, caption A'b and
        // where x='1'.
        var match = Regex.Match((code ?? "").Trim(),
            @"\Awdb:show_table\(\s*'@(?<table>[A-Za-z_][A-Za-z0-9_]*)'\s*,\s*'(?<list>[A-Za-z_][A-Za-z0-9_]*)'\s*,\s*'(?<caption>(?:[^']|'')*)'\s*,\s*'(?<where>(?:[^']|'')*)'\s*,\s*'(?<defaults>(?:[^']|'')*)'\s*,\s*''\s*\)\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        string Value(string key) => match.Groups[key].Value.Replace("''", "'", StringComparison.Ordinal);
        // Double quotes in the where argument become single quotes, and a non-matching string
        // yields null.
        return match.Success ? new(Value("table"), Value("list"), Value("caption"),
            Value("where").Replace('"', '\''), Value("defaults")) : null;
    }

    internal static XDocument View(FormCatalog catalog, XmlForm form, XDocument document) =>
        View(catalog, form, document, out _);

    internal static XDocument View(FormCatalog catalog, XmlForm form, XDocument document, out bool hasPopup)
    {
        // Single throws when no table node, or more than one, matches; a missing idname counts as
        // "default".
        var node = document.Descendants("tables").Elements("table").Single(found =>
            (string?)found.Attribute("name") == form.Table
            && ((string?)found.Attribute("idname") ?? "default") == form.Variant);
        // Removing earlier generated popups first keeps repeated View calls from stacking
        // duplicates.
        node.Elements("source-popup").Where(found => (string?)found.Attribute("_g5_generated") == "true").Remove();
        // Checked after that removal, so only authored onclick handlers count; leading whitespace
        // and case are ignored.
        hasPopup = node.Descendants().Any(found =>
            ((string?)found.Attribute("onclick"))?.TrimStart().StartsWith(
                "wdb:show_table(", StringComparison.OrdinalIgnoreCase) == true);
        if (!hasPopup) return document;
        var layout = LegacyFormLayoutCatalog.Parse(document, form.Module, form.Table, form.Variant);
        // Module configs are read at most once per call; the form's own document is reused only if
        // it has lists_tables.
        var documents = new Dictionary<string, XDocument>(StringComparer.Ordinal);
        if (document.Descendants("lists_tables").Any())
            documents[form.Module] = document;
        foreach (var action in layout.Actions.Where(action => action.Kind is "xml-button" or "xml-button-item" or "xml-field-button"
            && Read(action.Handler ?? "") is not null).ToArray())
        {
            var command = Read(action.Handler!)!;
            XElement? sourceTable = null;
            string? sourceModule = null;
            // The current module wins, while 00_system is the shared fallback.
            foreach (var moduleName in new[] { form.Module, "00_system" }.Distinct(StringComparer.Ordinal))
            {
                // A module whose config read throws ApiException is skipped and the next candidate
                // is tried.
                if (!documents.TryGetValue(moduleName, out var moduleDocument))
                {
                    try { moduleDocument = catalog.ReadConfig(moduleName); }
                    catch (ApiException) { continue; }
                    documents[moduleName] = moduleDocument;
                }
                // A list matches by caption or name; Take(2) is enough to tell one match from an
                // ambiguous one, and only a single match is accepted.
                var matches = moduleDocument.Descendants("lists_tables").Elements("list")
                    .Where(node => (string?)node.Attribute("caption") == command.List
                        || (string?)node.Attribute("name") == command.List).Take(2).ToArray();
                if (matches.Length == 1) { sourceTable = matches[0]; sourceModule = moduleName; break; }
            }
            // Without a resolvable list the action gets no popup.
            if (sourceTable is null) continue;
            // An item's index is its position among items of the same $button sorted by Order;
            // items with Order 5, 2 and 9 give the Order-5 item index 1.
            var item = action.Kind == "xml-button-item"
                ? layout.Actions.Where(candidate => candidate.Kind == "xml-button-item"
                        && candidate.Attributes.GetValueOrDefault("$button") == action.Attributes.GetValueOrDefault("$button"))
                    .OrderBy(candidate => candidate.Order).ToList().IndexOf(action) : (int?)null;
            string button = item is null ? action.Name : action.Attributes["$button"];
            string group = "source_popup_" + action.Order;
            // A list without tab children is treated as one tab.
            var tabs = sourceTable.Elements("tab").Any() ? sourceTable.Elements("tab").ToArray()
                : new[] { sourceTable };
            foreach (var (source, index) in tabs.Select((tab, index) => (tab, index)))
            {
                // SingleOrDefault throws on a tab with several query elements; tabs querying
                // another table are skipped.
                var query = source.Elements("query").SingleOrDefault();
                if (query is null || (string?)query.Attribute("table") != command.Table) continue;
                var generated = new XElement("showtable",
                    new XAttribute("name", group + "_" + index),
                    new XAttribute("caption", (string?)source.Attribute("caption") ?? command.Caption),
                    new XAttribute("showbiglabel", "false"),
                    new XAttribute("_g5_popup_group", group),
                    new XAttribute("_g5_popup_button", button),
                    new XAttribute("_g5_popup_item", item?.ToString() ?? ""),
                    new XAttribute("_g5_popup_handler", action.Handler!),
                    new XAttribute("_g5_popup_caption", command.Caption),
                    // Keep the source window's filter panel under the synthetic
                    // nested showtable; its plugin controls must not inherit the
                    // opener's module or form context.
                    source.Elements().Select(node => new XElement(node)));
                generated.SetAttributeValue("width", SourceWindowSize.Read(source, sourceTable).Width);
                generated.SetAttributeValue("_g5_popup_module", sourceModule!);
                // An explicit "false" on either the list or the tab disables the option; menu
                // flags below follow the same rule.
                if ((string?)sourceTable.Attribute("sortable") == "false"
                    || (string?)source.Attribute("sortable") == "false")
                    generated.SetAttributeValue("sortable", "false");
                foreach (var name in new[] { "menu", "menu_manage" })
                    if ((string?)sourceTable.Attribute(name) == "false"
                        || (string?)source.Attribute(name) == "false")
                        generated.SetAttributeValue(name, "false");
                // The fingerprint hashes the unformatted list XML plus the JSON of the action and
                // its button source, so RequireAvailable can detect a changed definition.
                generated.SetAttributeValue("_g5_popup_fingerprint", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceTable
                    .ToString(SaveOptions.DisableFormatting) + "\n" + JsonSerializer.Serialize(new { button = action, 
                    source = SourceXmlButtons.ObjectSource(button, null, layout) })))));
                // The query child exists because the source's children were copied and its query
                // was checked above.
                var nestedQuery = generated.Element("query")!;
                string nestedWhere = (string?)nestedQuery.Attribute("where") ?? "";
                // For example, a tab where "a=1" and command where "b=2" give "(a=1) AND (b=2)";
                // an empty tab where gives "(1=1) AND (b=2)".
                nestedQuery.SetAttributeValue("where", "(" + (nestedWhere.Trim().Length == 0 ? "1=1" : nestedWhere)
                    + ") AND (" + command.Where + ")");
                // The popup is attached only when the nested query links to the form's table.
                if (SourceJoinedRelation.TryLink(form.Table, nestedQuery.Attributes()
                    .ToDictionary(attribute => attribute.Name.LocalName, attribute => attribute.Value)) is not null)
                {
                    // Buttons may be split by commas or semicolons; any value besides edit, del or
                    // print drops this tab, and the rest is rejoined with semicolons.
                    var buttons = (((string?)nestedQuery.Attribute("buttons")) ?? "").Replace(';', ',')
                        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    if (buttons.Any(value => value is not ("edit" or "del" or "print"))) continue;
                    nestedQuery.SetAttributeValue("buttons", string.Join(';', buttons));
                    // Script paths are made relative to the source module's folder.
                    foreach (var script in generated.Elements("script"))
                        if (script.Attribute("src") is { } src)
                            src.Value = "../" + sourceModule + "/" + src.Value;
                    var wrappedPopup = generated;
                    // Each condition attribute gets its own wrapper; action conditions come first,
                    // then "if" attributes from the list's and tab's ancestors, so the last
                    // attribute ends up outermost.
                    foreach (var attribute in action.Conditions.Select(condition => new XAttribute(condition.Attribute, condition.Value))
                        .Concat(sourceTable.AncestorsAndSelf().Concat(source.AncestorsAndSelf()).Distinct().SelectMany(node => node.Attributes())
                            .Where(attribute => attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal)).Select(attribute =>
                                new XAttribute(attribute))).ToArray())
                        wrappedPopup = new XElement("source-popup", attribute, wrappedPopup);
                    // The _g5_generated marker is what lets the next View call remove this
                    // element.
                    node.Add(new XElement("source-popup", new XAttribute("_g5_generated", "true"), wrappedPopup));
                }
            }
        }
        // The input document is changed in place and returned.
        return document;
    }

    internal static void RequireAvailable(FormSessions.Lease lease, LegacyFormShowTable source)
    {
        // Showtables not generated as popups need no check.
        if (!source.Attributes.TryGetValue("_g5_popup_button", out var button)) return;
        // A missing current table or a different fingerprint means the list changed since the form
        // was opened.
        var current = lease.Plan.Layout.ShowTables.SingleOrDefault(table => table.SourceIdentity == source.SourceIdentity);
        if (current?.Attributes.GetValueOrDefault("_g5_popup_fingerprint")
            != source.Attributes.GetValueOrDefault("_g5_popup_fingerprint"))
            throw new ApiException(409, "object_list_changed", "Definicja listy zmieniła się. Otwórz formularz ponownie.");
        // An empty or non-numeric item index means the whole button rather than one of its items.
        int? selected = int.TryParse(source.Attributes.GetValueOrDefault("_g5_popup_item"), out var value) ? value : null;
        var definition = SourceXmlButtons.ObjectButton(button, selected, lease.Context, lease.Plan.Layout);
        // Single throws if the stored item index no longer exists on the button.
        var handler = selected is { } index
            ? definition.Items.Single(item => item.Index == index).Handler : definition.Handler;
        // Rejects the request when the handler differs, host values disable or hide the button, or
        // the dynamicvisible rule of the item or the button evaluates false.
        if (handler != source.Attributes.GetValueOrDefault("_g5_popup_handler")
            || lease.Context.HostValues.GetValueOrDefault("button:" + button + ":Enabled") is "false" or "0"
            || lease.Context.HostValues.GetValueOrDefault("button:" + button + ":Visible") is "false" or "0"
            || !SourceXmlButtons.DynamicVisible(
                SourceXmlButtons.ObjectSource(button, selected, lease.Plan.Layout)?.Attributes.GetValueOrDefault("dynamicvisible"), lease.Context.Values)
            || !SourceXmlButtons.DynamicVisible(
                SourceXmlButtons.ObjectSource(button, null, lease.Plan.Layout)?.Attributes.GetValueOrDefault("dynamicvisible"), lease.Context.Values))
            throw new ApiException(422, "form_button_unavailable", "Źródłowy przycisk listy jest niedostępny.");
    }
}
