/*
 * Builds and guards the XML-declared buttons of a legacy form session. Create turns the visible
 * button actions of a LegacyFormLayout into PascalButton entries on the execution context, and
 * stores a SHA-256 fingerprint of each definition in HostValues under
 * "xml-button:{name}:definition". Before a click is handled, RequireAvailable,
 * RequireCurrentHandler and ObjectButton re-read the layout and compare it with that stored
 * fingerprint. A button whose definition changed or vanished since Create is refused with 409, and
 * an unavailable one with 422.
 */
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRen.Web.Forms;

public static class SourceXmlButtons
{
    private static readonly string[] BuiltinNames = ["ok", "save", "cancel", "print", "options"];

    /// <summary>
    /// Returns the button name an element declares, or null when it is not a button: an object of
    /// type button gives its name or else its id, a field whose mtype (or, if absent, type) is
    /// button gives its name, and a button element gives its name unless it sits directly inside a
    /// buttons element.
    /// </summary>
    internal static string? FieldButtonName(XElement element) => element.Name.LocalName switch
    {
        "object" when (string?)element.Attribute("type") == "button" => (string?)element.Attribute("name") ?? (string?)element.Attribute("id"),
        "field" when ((string?)element.Attribute("mtype") ?? (string?)element.Attribute("type")) == "button" => (string?)element.Attribute("name"),
        "button" when element.Parent is null || element.Parent.Name != "buttons" => (string?)element.Attribute("name"),
        _ => null
    };

    /// <summary>Evaluates an original XML DynamicVisible expression without enabling any other syntax.</summary>
    public static bool DynamicVisible(string? expression, IReadOnlyDictionary<string, string> values)
    {
        // An empty expression, or one without a '#' separating operator and key, leaves the
        // control visible.
        if (string.IsNullOrEmpty(expression)) return true;
        var parts = expression.Split('#', 2);
        if (parts.Length != 2) return true;
        var found = values.TryGetValue(parts[1], out var value);
        // For "ifidexist#id", a missing id or id="5" gives true and id="0" or "" gives false;
        // "ifidnoexist" is true only when the key exists with "" or "0". Unknown operators stay
        // visible.
        return parts[0] switch
        {
            "ifidexist" => !found || (value != "" && value != "0"),
            "ifidnoexist" => found && (value == "" || value == "0"),
            _ => true,
        };
    }

    /// <summary>
    /// Only one attribute is checked: when a name exists, the id is ignored even if the name is not
    /// built in. The comparison ignores case.
    /// </summary>
    public static bool IsBuiltin(IReadOnlyDictionary<string, string> attributes) =>
        attributes.TryGetValue("name", out var name) || attributes.TryGetValue("id", out name) ?
        BuiltinNames.Contains(name, StringComparer.OrdinalIgnoreCase) : false;

    /// <summary>
    /// A custom button needs a name that is a valid identifier and does not match a built-in name,
    /// case-insensitively.
    /// </summary>
    public static bool IsCustom(IReadOnlyDictionary<string, string> attributes) =>
        attributes.TryGetValue("name", out var name) && FormCatalog.ValidIdentifier(name) && !BuiltinNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A blank handler counts as supported; otherwise the trimmed text, with any leading '%' signs
    /// removed, must be a valid identifier.
    /// </summary>
    public static bool HandlerSupported(string? handler) =>
        string.IsNullOrWhiteSpace(handler) || FormCatalog.ValidIdentifier(handler.Trim().TrimStart('%'));

    public static LegacyFormLayoutAction? ObjectSource(string name, int? item, LegacyFormLayout layout)
    {
        // The name match here is case-sensitive, and SingleOrDefault throws if two visible
        // top-level buttons share the name.
        var button = layout.Actions.SingleOrDefault(a =>
            a.Kind is "xml-button" or "xml-field-button" or "xml-table-button" && !a.Hidden && a.Name == name);
        if (button is null || item is null)
        {
            return button;
        }

        var items = layout.Actions.Where(a => a.Kind == "xml-button-item" && a.Attributes.GetValueOrDefault("$button") == name)
            .OrderBy(a => a.Order).ToArray();
        // Items are addressed by their position after sorting by Order. A negative or out-of-range
        // index, or a hidden item, yields null.
        return item is >= 0 and var index && index < items.Length && !items[index].Hidden ? items[index] : null;
    }

    public static PascalButton? ObjectButton(string name, int? item, PascalExecutionContext context, LegacyFormLayout layout)
    {
        // The current-handler check comes first, so a changed or removed definition reports 409
        // before the existence checks below report 422.
        RequireCurrentHandler(name, item, context, layout);
        if (ObjectSource(name, item, layout) is null) throw new ApiException(422, "object_button", "Przycisk XML nie istnieje w tej sesji formularza.");
        var button = context.Buttons.SingleOrDefault(b => b.Name == name)
            ?? throw new ApiException(422, "object_button", "Przycisk XML nie istnieje w tej sesji formularza.");
        if (item is int index)
        {
            // The item is looked up by the index Create assigned, which is the same Order-sorted
            // position used by ObjectSource.
            var child = button.Items.SingleOrDefault(i => i.Index == index);
            if (child is null || !child.Visible || !child.Enabled)
            {
                throw new ApiException(422, "form_button_unavailable", "Pozycja przycisku XML jest ukryta lub wyłączona.");
            }
        }

        return button;
    }

    /// <summary>
    /// Fingerprints the button together with its Order-sorted child items. Any change to the
    /// handler, attributes, conditions or items changes the hex hash.
    /// </summary>
    private static string Definition(LegacyFormLayoutAction action, LegacyFormLayout layout) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            action.Kind, action.Name, action.Handler, action.Attributes, action.Conditions,
            items = layout.Actions.Where(a => a.Kind == "xml-button-item" && a.Attributes.GetValueOrDefault("$button") == action.Name)
                .OrderBy(a => a.Order).Select(a => new { a.Handler, a.Attributes, a.Conditions }).ToArray(),
        }))));

    public static void Create(PascalExecutionContext context, LegacyFormLayout layout, bool conditionsResolved = false)
    {
        // Groups visible top-level buttons by name, ignoring case, so that "Save" and "save" count
        // as duplicates.
        var groups = layout.Actions.Where(a => a.Kind is "xml-button" or "xml-field-button" or "xml-table-button" && !a.Hidden)
            .GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        // Unless conditionsResolved is set, a button is built only when each of its conditions is
        // a visible or show condition with a value that parses as a boolean.
        foreach (var action in layout.Actions.Where(action => action.Kind is "xml-button" or "xml-field-button" or "xml-table-button" && !action.Hidden
            && (conditionsResolved || action.Conditions.All(c => c.Attribute is "visible" or "show" && bool.TryParse(c.Value, out _))))
            .OrderBy(action => action.Order))
        {
            // On the first duplicate found, the exception lists every duplicated name (up to 16)
            // and their actions, not just the current one.
            if (groups[action.Name].Length != 1)
            {
                throw Duplicate(layout, string.Join(", ", groups.Where(p => p.Value.Length > 1)
                    .Take(16).Select(p => p.Key)), groups.Where(p => p.Value.Length > 1).Take(16).SelectMany(p => p.Value).ToArray());
            }

            // Reads an integer attribute in invariant culture and falls back when the attribute is
            // absent or not a number; for example, width "abc" becomes 100.
            int Number(string name, int fallback) => int.TryParse(
                action.Attributes.GetValueOrDefault(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
            var button = PascalNativeButtons.Create(context, [action.Name, action.Caption, action.Handler ?? "", Number("width", 100)]);
            // Each item's Index is its position after sorting by Order, matching the index clients
            // pass back to ObjectButton and RequireAvailable.
            var items = layout.Actions.Where(a => a.Kind == "xml-button-item" && a.Attributes.GetValueOrDefault("$button") == action.Name)
                .OrderBy(a => a.Order).Select((a, i) => new PascalButtonItem(i, a.Caption, a.Handler ?? "")
                    {
                        Visible = !a.Hidden && (conditionsResolved || a.Conditions.All(c => c.Attribute is "visible" or "show"
                            && bool.TryParse(c.Value, out _))),
                        Enabled = a.Attributes.GetValueOrDefault("enabled") != "false",
                    }).ToArray();
            // The button is a record, so the extra properties are applied with a copy that
            // replaces the entry PascalNativeButtons.Create added.
            var index = context.Buttons.IndexOf(button);
            context.Buttons[index] = button with
            {
                Items = items, ImageIndex = Number("imageindex", -1),
                Hint = action.Attributes.GetValueOrDefault("hint", ""),
                XmlField = action.Kind == "xml-field-button",
                Parent = action.Kind == "xml-field-button" ? action.Attributes.GetValueOrDefault("$parent", "")
                    : action.Attributes.ContainsKey("$record-menu") ? "popupOpcje" : "pnlBtnLeft",
                Height = action.Kind == "xml-field-button" ? Number("height", 20) : null,
            };
            if (action.Attributes.GetValueOrDefault("enabled") == "false")
            {
                // Only an explicit "false" disables the button; any other value or no attribute
                // leaves it enabled.
                context.HostValues[$"button:{action.Name}:Enabled"] = "false";
            }
            // This stored hash is what RequireCurrentHandler compares against on later events.
            context.HostValues[$"xml-button:{action.Name}:definition"] = Definition(action, layout);
        }
    }

    private static ApiException Duplicate(LegacyFormLayout layout, string name, IReadOnlyList<LegacyFormLayoutAction> actions)
    {
        // Gathers at most 16 distinct source locations across all the duplicate actions for the
        // diagnostic context.
        var source = actions.SelectMany(action => action.Source is null ? [] : XmlSourceLocations.Find(action.Source)).Distinct().Take(16).ToArray();
        var root = actions.FirstOrDefault()?.Source;
        // The diagnostic context is scoped to the building of this exception and is released when
        // the method returns.
        using var _ = XmlDiagnosticContext.Bind(root is null ? null : XmlDiagnosticContext.Describe(root, layout.Module, table: layout.Table) with { Sources = source });
        // Each line names one action, with caption and page name shortened by ErrorRedaction and
        // up to four file:line:column locations.
        var details = actions.Take(16).Select(action => $"• name={action.Name}; {ErrorRedaction.Text(action.Caption, 160)}; zakładka: {ErrorRedaction.Text(action.PageName ?? "pasek formularza", 100)}; " +
            string.Join(", ", (action.Source is null ? [] : XmlSourceLocations.Find(action.Source)).Take(4).Select(point => $"{point.File}:{point.Line}:{point.Column}")));
        return new ApiException(422, "xml_button_ambiguous", $"Powtarzające się nazwy przycisków XML: {name}. Formularz: {layout.Module}/{layout.Key}." +
            $"\n{string.Join("\n", details)}" +
            "\nNadaj każdemu z tych przycisków unikalny atrybut name w źródłowym XML.");
    }

    public static void RequireCurrentHandler(string name, int? item, PascalExecutionContext context, LegacyFormLayout layout)
    {
        // The table-select check runs before anything else, so its failures take precedence over
        // the button checks below.
        SourceTableSelect.RequireAvailable(layout, name, context);
        var current = layout.Actions.SingleOrDefault(a => a.Kind is "xml-button" or "xml-field-button" or "xml-table-button"
            && !a.Hidden && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (current is null)
        {
            // A stored fingerprint with no matching current action means the button existed when
            // the session was built and has since been removed.
            if (context.HostValues.ContainsKey("xml-button:" + name + ":definition"))
                throw new ApiException(409, "xml_button_changed", "Przycisk XML usunięto. Otwórz formularz ponownie.");
            // A name never built as an XML button is let through; if some other built button has
            // that name, its parent control must be enabled.
            if (context.Buttons.FirstOrDefault(button => button.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } built)
                SourceControlEnabled.RequireParent(context, built.Parent);
            return;
        }

        var button = context.Buttons.SingleOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        SourceControlEnabled.Require(context, current.SourceIdentity);
        if (button is null)
            throw new ApiException(422, "form_event_button", "Przycisk nie został utworzony w tej sesji.");
        // The stored key uses the layout's spelling of the name, so a caller passing different
        // letter case still finds the fingerprint.
        if (context.HostValues.GetValueOrDefault("xml-button:" + current.Name + ":definition") != Definition(current, layout))
            throw new ApiException(409, "xml_button_changed", "Definicja przycisku XML zmieniła się. Otwórz formularz ponownie.");
    }

    public static void RequireAvailable(string name, int? item, LegacyFormLayout resolved)
    {
        // Hidden actions are included at first so that an unknown name returns early, while a
        // known but hidden one is refused.
        var candidates = resolved.Actions.Where(a => a.Kind is "xml-button" or "xml-field-button" or "xml-table-button" && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (candidates.Length == 0) return;
        candidates = candidates.Where(a => !a.Hidden).ToArray();
        if (candidates.Length != 1 || !candidates[0].Supported)
        {
            var candidate = candidates.Length == 1 ? candidates[0] : null;
            // The diagnostic context is bound only when exactly one candidate with a source
            // remains, and it is released once the exception leaves the block.
            using var _ = candidate?.Source is { } source ? XmlDiagnosticContext.Bind(source, resolved.Module, item: candidate.Name, caption: candidate.Caption, table: resolved.Table) : null;
            throw new ApiException(422, "xml_button_unavailable", candidate?.CommandDiagnostic ?? "Przycisk XML nie jest dostępny w bieżącym kontekście.");
        }
        if (item is not null)
        {
            // Unlike the lookup above, the item owner is matched with case-sensitive equality
            // against the given name.
            var items = resolved.Actions.Where(a => a.Kind == "xml-button-item" && a.Attributes.GetValueOrDefault("$button") == name)
                .OrderBy(a => a.Order).ToArray();
            if (item < 0 || item >= items.Length || items[item.Value].Hidden || !items[item.Value].Supported
                || items[item.Value].Attributes.GetValueOrDefault("enabled") == "false")
                throw new ApiException(422, "xml_button_unavailable", "Pozycja przycisku XML nie jest dostępna w bieżącym kontekście.");
        }
    }
}
