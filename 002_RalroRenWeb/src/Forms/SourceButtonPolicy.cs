/*
 * Turns a form's button declaration into lowercase tokens and decides which actions those tokens
 * permit. Read prefers a buttons attribute holding a comma or semicolon list, then the name
 * attributes of button child elements, and otherwise the defaults. Allows maps each action to its
 * accepted aliases, and QueryActions runs add, edit, delete and print through it.
 */
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

public static class SourceButtonPolicy
{
    public static IReadOnlyList<string> Tokens(string? declaration, IReadOnlyList<string> defaults)
    {
        // A null declaration gives the defaults, but an empty or blank one gives an empty list,
        // which permits nothing.
        if (declaration is null) return defaults;
        return declaration.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static value => value.ToLowerInvariant()).Distinct(StringComparer.Ordinal).ToArray();
    }
    public static IReadOnlyList<string> Read(XElement? element, IReadOnlyList<string> defaults)
    {
        var attr = element?.Attribute("buttons");
        if (attr is not null) return Tokens(attr.Value, defaults);
        var child = element?.Element("buttons");
        // Unlike Tokens, this path keeps duplicates, and a button with no name attribute becomes
        // an empty token.
        return child?.Elements("button").Select(button => ((string?)button.Attribute("name") ?? "").ToLowerInvariant()).ToArray() ?? defaults;
    }
    public static bool Allows(IReadOnlyList<string> tokens, string action)
    {
        // A "none" token denies every action, whatever else is listed.
        if (tokens.Contains("none", StringComparer.OrdinalIgnoreCase)) return false;
        // For example, "delete" is allowed by del, delete or dright, while an unlisted action such
        // as "close" matches only itself.
        var aliases = action switch { "add" => new[]{"add","aright"}, "edit" => new[]{"edit","eright"}, "delete" => new[]{"del","delete","dright"}, "print" => new[]{"print","pright"}, "ok" => new[]{"ok","saveclose"}, _ => [action] };
        return tokens.Any(token => aliases.Contains(token, StringComparer.OrdinalIgnoreCase));
    }
    public static IReadOnlyList<string> QueryActions(XElement? query) =>
        QueryActions(Read(query, ["add", "edit", "del", "print"]));
    public static IReadOnlyList<string> QueryActions(IReadOnlyList<string> tokens) =>
        new[] { "add", "edit", "delete", "print" }.Where(action => Allows(tokens, action)).ToArray();
}
