/*
 * Turns column field attributes from XML into pixel widths and limits, and turns cell text that
 * may hold HTML into a reduced markup subset or plain text. ColumnSizing parses width, maximum and
 * minimum attributes, capping each at 2000, and Apply lays a preferred column over its definition
 * so the definition's limits and properties win. SourceCellHtml.Render scans the input tag by tag
 * with a stack of open elements. It keeps listed tags and a few style properties, drops blocked
 * elements with their content, and encodes the rest as text; Plain strips Render's output down to
 * text.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RalroRen.Web.Columns;

public static class ColumnSizing
{
    /// <summary>
    /// Only a positive invariant-culture integer counts, capped at 2000: "0", "-5", "12px" and null
    /// give null, "5000" gives 2000.
    /// </summary>
    private static int? Pixels(string? value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pixels) && pixels > 0 ? Math.Min(pixels, 2000) : null;
    /// <summary>
    /// The first spelling present wins even if its value fails to parse; later spellings are not
    /// tried.
    /// </summary>
    private static int? SourceMaximum(XElement field) => Pixels((string?)field.Attribute("max_width") ?? (string?)field.Attribute("maxwidth") ?? (string?)field.Attribute("max-width"));

    /// <summary>
    /// For width="500" and max_width="200" the result is (200, 200), since a fixed width is cut
    /// down to the maximum.
    /// </summary>
    public static (int? FixedWidth, int? MaxWidth) Read(XElement field)
    {
        var maximum = SourceMaximum(field);
        var width = Pixels((string?)field.Attribute("width"));
        // An image column without a fixed width gets a maximum of at least 300, so max_width="120"
        // gives (null, 300); mtype is checked before type.
        if (width is null && maximum is { } value && string.Equals((string?)field.Attribute("mtype") ?? (string?)field.Attribute("type"), "image", StringComparison.OrdinalIgnoreCase))
        {
            maximum = Math.Max(300, value);
        }

        if (width is { } effective && maximum is { } cap)
        {
            width = Math.Min(effective, cap);
        }

        return (width, maximum);
    }

    public static int DefaultWidth(XElement field)
    {
        var (fixedWidth, maximum) = Read(field);
        // Starts from 160 or the raw source maximum if smaller, then clamps between the minimum
        // and the adjusted maximum. No attributes give 160; min_width="250" with max_width="200"
        // gives 200. The lower bound is capped by the maximum, so Clamp never gets min above max.
        return fixedWidth ?? Math.Clamp(Math.Min(160, SourceMaximum(field) ?? 2000), Math.Min(ReadMinimum(field) ?? 40, maximum ?? 2000), maximum ?? 2000);
    }

    /// <summary>
    /// Without a fixed width, a preferred 10 with no limits becomes 40.
    /// </summary>
    public static int Limit(ColumnValue definition, int preferred) => definition.FixedWidth ?? Math.Clamp(preferred, Minimum(definition), definition.MaxWidth ?? 2000);

    public static int? ReadMinimum(XElement field)
    {
        var raw = (string?)field.Attribute("min_width") ?? (string?)field.Attribute("min-width") ?? (string?)field.Attribute("minwidth");
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pixels) && pixels > 0 ? Math.Min(pixels, 2000) : null;
    }

    /// <summary>
    /// The minimum defaults to 40 and is never above the maximum, keeping Limit's clamp range
    /// valid.
    /// </summary>
    public static int Minimum(ColumnValue definition) => definition.FixedWidth ?? Math.Min(definition.MinWidth ?? 40, definition.MaxWidth ?? 2000);

    /// <summary>
    /// Only members not listed here come from the preferred record; its width survives only after
    /// clamping to the definition's limits.
    /// </summary>
    public static ColumnValue Apply(ColumnValue definition, ColumnValue preferred) => preferred with
    {
        Caption = definition.Caption,
        Width = Limit(definition, preferred.Width),
        FixedWidth = definition.FixedWidth,
        MaxWidth = definition.MaxWidth,
        MinWidth = definition.MinWidth,
        Selectable = definition.Selectable,
        Configurable = definition.Configurable,
        Searchable = definition.Searchable,
        PageCaption = definition.PageCaption,
        Type = definition.Type,
        Options = definition.Options
    };
}

internal static class SourceCellHtml
{
    private static readonly HashSet<string> Allowed = new("b strong i em u s del small sub sup br p div span ul ol li code pre font a".Split(' '), StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Blocked = new("script style iframe object embed svg math link meta base template form input button select textarea img video audio source".Split(' '), StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Void = new("embed link meta base input img source".Split(' '), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Header splits a tag into closing slash, name and raw attribute text; Attributes accepts
    /// double-quoted, single-quoted or unquoted values.
    /// </summary>
    private static readonly Regex Header = new("\\A(?<close>/?)\\s*(?<name>[a-zA-Z][a-zA-Z0-9:-]*)(?<attrs>[\\s\\S]*)\\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex Attributes = new("(?<name>[a-zA-Z][a-zA-Z0-9:_-]*)\\s*=\\s*(?:\"(?<value>[^\"]*)\"|'(?<value>[^']*)'|(?<value>[^\\s\"'=<>`]+))", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex Color = new("\\A(?:#[a-f0-9]{3,8}|[a-z]{1,24}|rgba?\\([0-9.,%+\\s-]+\\))\\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);

    internal static string Render(string input)
    {
        // Inputs over 32 KiB are not parsed and come back fully encoded.
        if (input.Length > 32 * 1024) return WebUtility.HtmlEncode(input);
        var result = new StringBuilder();
        // Decoding first keeps entities from being double-encoded: "&amp;" stays "&amp;".
        void Text(string text) => result.Append(WebUtility.HtmlEncode(WebUtility.HtmlDecode(text)));
        // Source names match closing tags; output names are written, since font becomes span.
        var stack = new List<(string Source, string Output)>();
        var index = 0;
        var guard = 0;
        while (index < input.Length)
        {
            // After 2048 rounds the partial result is dropped and the whole input is returned
            // encoded.
            if (++guard > 2048) return WebUtility.HtmlEncode(input);
            var lt = input.IndexOf('<', index);
            if (lt < 0) { Text(input[index..]); break; }
            if (lt > index) Text(input[index..lt]);
            // Comments are removed; an unterminated one discards the rest of the input.
            if (input.AsSpan(lt).StartsWith("<!--", StringComparison.Ordinal))
            {
                var commentEnd = input.IndexOf("-->", lt + 4, StringComparison.Ordinal);
                if (commentEnd < 0) break;
                index = commentEnd + 3;
                continue;
            }
            // A '>' inside a quoted attribute value does not end the tag.
            var quote = '\0';
            var gt = lt + 1;
            for (; gt < input.Length; gt++)
            {
                var current = input[gt];
                if (quote != 0) { if (current == quote) quote = '\0'; continue; }
                if (current is '"' or '\'') { quote = current; continue; }
                if (current == '>') break;
            }
            // A tag with no closing '>' is encoded as text along with everything after it.
            if (gt == input.Length) { Text(input[lt..]); break; }
            index = gt + 1;
            var match = Header.Match(input[(lt + 1)..gt]);
            // Text like "< b>" or "<3" does not match and stays as encoded text.
            if (!match.Success) { Text(input[lt..index]); continue; }
            var name = match.Groups["name"].Value.ToLowerInvariant();
            var close = match.Groups["close"].Length > 0;
            if (Blocked.Contains(name))
            {
                // Opening blocked tags skip past their matching close tag; void tags and
                // self-closed svg or math skip nothing, and closing blocked tags are dropped.
                if (!close && !Void.Contains(name) && !(name is "svg" or "math" && match.Groups["attrs"].Value.TrimEnd().EndsWith('/')))
                {
                    var search = index;
                    int end;
                    // The close tag must be followed by whitespace, '/', '>' or the input's end,
                    // so "</scripts" does not end a script; the last clause only advances the
                    // search.
                    do end = input.IndexOf("</" + name, search, StringComparison.OrdinalIgnoreCase);
                    while (end >= 0 && end + name.Length + 2 < input.Length && !char.IsWhiteSpace(input[end + name.Length + 2]) && input[end + name.Length + 2] is not ('/' or '>') && (search = end + 2) > 0);
                    // With no matching close tag, everything from the blocked tag on is discarded.
                    if (end < 0) break;
                    var stop = input.IndexOf('>', end);
                    if (stop < 0) break;
                    index = stop + 1;
                }
                continue;
            }
            // Unknown tags vanish but their content is still processed.
            if (!Allowed.Contains(name)) continue;
            if (close)
            {
                // Closes the latest matching element and everything opened after it: "<b><i>x</b>"
                // gives "<b><i>x</i></b>"; an unmatched closing tag is ignored.
                var position = stack.FindLastIndex(value => value.Source == name);
                if (position < 0) continue;
                for (var open = stack.Count - 1; open >= position; open--)
                {
                    result.Append("</").Append(stack[open].Output).Append('>');
                    stack.RemoveAt(open);
                }
                continue;
            }
            var output = name == "font" ? "span" : name;
            result.Append('<').Append(output);
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The first occurrence of each attribute wins; values are entity-decoded before any
            // check.
            foreach (Match attribute in Attributes.Matches(match.Groups["attrs"].Value)) attributes.TryAdd(attribute.Groups["name"].Value, WebUtility.HtmlDecode(attribute.Groups["value"].Value));
            var style = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var declaration in attributes.GetValueOrDefault("style", "").Split(';'))
            {
                var separator = declaration.IndexOf(':');
                if (separator > 0) style[declaration[..separator].Trim()] = declaration[(separator + 1)..].Trim();
            }
            var safe = new List<string>();
            // The color and bgcolor attributes take priority over the style properties; values
            // over 128 characters are dropped.
            void AddColor(string property, string? value)
            {
                if (value is not null && value.Length is > 0 and <= 128 && Color.IsMatch(value)) safe.Add(property + ":" + value);
            }
            AddColor("color", attributes.GetValueOrDefault("color") ?? style.GetValueOrDefault("color"));
            AddColor("background-color", attributes.GetValueOrDefault("bgcolor") ?? style.GetValueOrDefault("background-color"));
            // These keyword checks are case-sensitive, so "Bold" is dropped.
            if (style.GetValueOrDefault("font-weight") is "bold" or "normal" or "400" or "700") safe.Add("font-weight:" + style["font-weight"]);
            if (style.GetValueOrDefault("font-style") is "italic" or "normal") safe.Add("font-style:" + style["font-style"]);
            if (style.GetValueOrDefault("text-decoration") is "underline" or "line-through" or "none") safe.Add("text-decoration:" + style["text-decoration"]);
            if (name == "p") safe.Add("margin:0");
            if (name == "font")
            {
                var size = attributes.GetValueOrDefault("size");
                // size="3" picks index 2, "medium".
                if (size is { Length: 1 } && size[0] is >= '1' and <= '7') safe.Add("font-size:" + new[] { "x-small", "small", "medium", "large", "x-large", "xx-large", "xxx-large" }[size[0] - '1']);
            }
            if (safe.Count > 0) result.Append(" style=\"").Append(WebUtility.HtmlEncode(string.Join(';', safe))).Append('"');
            // Only absolute http or https links without user info, or mailto links, are kept,
            // rewritten from the parsed Uri.
            if (name == "a" && Uri.TryCreate(attributes.GetValueOrDefault("href"), UriKind.Absolute, out var href) && (href.Scheme is "http" or "https" && href.UserInfo.Length == 0 || href.Scheme == "mailto"))
            {
                result.Append(" href=\"").Append(WebUtility.HtmlEncode(href.AbsoluteUri)).Append("\" target=\"_blank\" rel=\"noopener noreferrer\"");
            }
            result.Append('>');
            // br is never pushed, so it never gets a closing tag.
            if (name != "br") stack.Add((name, output));
        }
        // Elements still open at the end are closed innermost first.
        for (var open = stack.Count - 1; open >= 0; open--) result.Append("</").Append(stack[open].Output).Append('>');
        return result.ToString();
    }

    internal static string Plain(string input)
    {
        var rendered = Render(input);
        rendered = Regex.Replace(rendered, "<br>|</(?:p|div|li)>", "\n", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        // br and the ends of p, div and li become newlines before the remaining tags are stripped
        // and entities decoded.
        return WebUtility.HtmlDecode(Regex.Replace(rendered, "<[^>]*>", "", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)).TrimEnd('\n');
    }
}
