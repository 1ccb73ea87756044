/*
 * Builds cell actions and their rendering data from XML list "field" elements whose mtype is
 * "button". Each field's semicolon-separated onclick becomes one button per handler, paired by
 * position with the semicolon-separated captions. Read and Presentation both go through Buttons,
 * Reason and Key, so a button's key and support verdict agree between the action list and what is
 * rendered. Find later resolves such a key against an item's context menu and cell actions.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed record NavigationCellPresentation(
    IReadOnlyList<NavigationCellButton> Buttons,
    string Style,
    IReadOnlyList<string> Classes,
    string Confirmation,
    bool Enabled);

public static class SourceCellActions
{
    private static readonly HashSet<string> Styles = new(StringComparer.Ordinal)
    {"primary","secondary","success","info","warning","danger","light","dark"};

    public static IReadOnlyList<NavigationContextAction> Read(XElement list)
    {
        var actions = new List<NavigationContextAction>();
        foreach (var field in list.Elements("field")
                     .Where(@field => (string?)@field.Attribute("mtype") == "button"))
        {
            var name = (string?)field.Attribute("name") ?? "";
            var (handlers, rawCaptions) = Buttons(field);
            foreach (var (handler, index) in handlers.Select(
                         (handler, index) => (handler, index)))
            {
                var reason = Reason(field, handler);
                // An action is offered only when neither visible nor enabled is "false", and
                // supported only when Reason returns null; every attribute whose name starts with
                // "if" is carried as a condition.
                actions.Add(new NavigationContextAction(Key(name, index),
                    rawCaptions[index], null,
                    (string?)field.Attribute("visible") != "false"
                    && (string?)field.Attribute("enabled") != "false",
                    reason is null, reason,
                    field.Attributes()
                        .Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                        .Select(a => new NavigationCondition(a.Name.LocalName, a.Value))
                        .ToArray())
                {
                    Handler = handler.TrimStart('%'), Kind = "pascal",
                    CellField = name,
                    Confirmation = (string?)field.Attribute("confirmation")
                                   ?? (string?)field.Attribute("confirm") ?? "",
                    XmlSource = XmlDiagnosticContext.Describe(field, null)
                });
            }
        }
        // Keys repeat only when field names match exactly; the first action for such a key is kept
        // and marked unsupported, so the result has one action per key.
        return actions.GroupBy(action => action.Key, StringComparer.Ordinal)
            .Select(group => group.Count() == 1
                ? group.Single()
                : group.First() with
                {
                    Supported = false,
                    UnsupportedReason =
                        "Powtórzona definicja przycisku kolumny XML."
                }).ToArray();
    }

    public static NavigationCellPresentation? Presentation(XElement field)
    {
        if ((string?)field.Attribute("mtype") != "button") return null;
        var name = (string?)field.Attribute("name") ?? "";
        var (handlers, captions) = Buttons(field);
        // With no buttonxtremestyle the style is "success"; a value outside Styles falls back to
        // "secondary".
        var style = (string?)field.Attribute("buttonxtremestyle") ?? "success";
        // Classes are split on whitespace, kept only if they look like CSS identifiers of at most
        // 64 characters, deduplicated and capped at 16; for "btn btn x!y" only "btn" remains.
        var classes = ((string?)field.Attribute("addclass") ?? "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(value => Regex.IsMatch(value,
                @"\A[A-Za-z_][A-Za-z0-9_-]{0,63}\z",
                RegexOptions.CultureInvariant))
            .Distinct(StringComparer.Ordinal).Take(16).ToArray();
        // Unlike Read, the enabled flag here ignores the visible attribute.
        return new NavigationCellPresentation(handlers.Select(
            (handler, index) => new NavigationCellButton(Key(name, index),
                captions[index], Reason(field, handler) is null,
                Reason(field, handler))).ToArray(),
            Styles.Contains(style) ? style : "secondary",
            classes,
            (string?)field.Attribute("confirmation")
            ?? (string?)field.Attribute("confirm") ?? "",
            (string?)field.Attribute("enabled") != "false");
    }

    /// <summary>
    /// Handlers are capped at 16; a missing caption falls back to the first one, so onclick "a;b;c"
    /// with caption "Go;Stop" yields "Go", "Stop", "Go".
    /// </summary>
    private static (string[] Handlers, string[] Captions) Buttons(
        XElement field)
    {
        var handlers = ((string?)field.Attribute("onclick") ?? "")
            .Split(';')
            .Take(16)
            .ToArray();
        var captions = ((string?)field.Attribute("caption") ?? "").Split(';');
        return (handlers, handlers.Select((_, index) => index < captions.Length
            ? captions[index]
            : captions.FirstOrDefault() ?? "").ToArray());
    }

    /// <summary>
    /// Returns the first reason the button cannot run, or null when supported. It splits onclick
    /// again without the cap, so 17 commands reject every button even though Buttons keeps 16.
    /// </summary>
    private static string? Reason(XElement field, string handler)
    {
        var name = (string?)field.Attribute("name") ?? "";
        var handlers = ((string?)field.Attribute("onclick") ?? "").Split(';');
        if (handlers.Length > 16)
            return "Przycisk kolumny przekracza limit 16 poleceń.";
        // Counts sibling fields of any mtype whose name matches ignoring case, so "Edit" and
        // "edit" both fail.
        if (field.Parent?.Elements("field").Count(other =>
                string.Equals((string?)other.Attribute("name"), name,
                    StringComparison.OrdinalIgnoreCase)) > 1)
            return "Powtórzona definicja przycisku kolumny XML.";
        // Allows one optional dotted part, e.g. "Order.Print".
        if (!Regex.IsMatch(name,
                @"\A[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?\z",
                RegexOptions.CultureInvariant))
            return "Kolumna przycisku wymaga poprawnej nazwy XML.";
        if (!FormCatalog.ValidIdentifier(handler.TrimStart('%')))
            return "Przycisk kolumny wymaga jawnej funkcji Pascala; polecenie specjalne wymaga adaptera.";
        if (field.Attributes().Where(
                a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
            .Any(a => !NavigationConditions.Known(new(a.Name.LocalName, a.Value))))
            return "Warunek przycisku kolumny wymaga adaptera.";
        return null;
    }

    /// <summary>
    /// The second handler of field "Print" gets "$cell/Print/1".
    /// </summary>
    private static string Key(string field, int index) => $"$cell/{field}/{index}";
    /// <summary>
    /// Returns null when no key matches; SingleOrDefault throws when more than one does.
    /// </summary>
    internal static NavigationContextAction? Find(NavigationItem item, string key)
        => item.ContextMenu.Concat(item.CellActions)
            .SingleOrDefault(action => action.Key == key);
}
