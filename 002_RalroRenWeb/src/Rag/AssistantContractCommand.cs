/*
 * Parses one line of Polish text that asks to find, open or create a contract into a search or
 * create command. Read matches the whole text against Pattern and returns null on no match. It
 * sets Search from the verb, rejects a create request that chains a second create verb, and splits
 * off an optional subject for creates. It then strips one leading prefix and surrounding quotes or
 * punctuation from the query.
 */
using System.Text.RegularExpressions;

namespace RalroRen.Web.Rag;

internal sealed record AssistantContractCommand(
    bool Search,
    bool OpenSingleResult,
    string Query,
    string? Subject)
{
    /// <summary>
    /// The \A and \z anchors, together with [^\r\n]*, make any multi-line input fail to match.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"\A\s*(?:proszę\s+)?(?<action>otw[oó]rz|poka[zż]|znajd[zź]|wyszukaj|odszukaj|wy[sś]wietl|wystaw|utw[oó]rz|stw[oó]rz|dodaj|przygotuj)\s+(?:mi\s+)?(?:istniej[ąa]c[ąa]\s+|now[ąa]\s+)?umow[ęe]\b\s*(?<target>[^\r\n]*)\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private static readonly Regex SubjectSeparator = new(
        @"\s*[,;]?\s+\b(?:temat|przedmiot)\s*:\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private static readonly Regex NextCommand = new(
        @"(?:\b(?:i|oraz)\s+|[,;]\s*)(?:wystaw|utw[oó]rz|stw[oó]rz|dodaj|przygotuj)\s+\p{L}",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    internal static AssistantContractCommand? Read(string text)
    {
        var match = Pattern.Match(text);
        if (!match.Success) return null;

        var action = match.Groups["action"].Value.ToLowerInvariant();
        var search = action is "otwórz"
            or "otworz"
            or "znajdź"
            or "znajdz"
            or "pokaż"
            or "pokaz"
            or "wyszukaj"
            or "wyświetl"
            or "wyswietl"
            or "odszukaj";
        var target = match.Groups["target"].Value.Trim();
        // A create target such as "X i dodaj Y" returns null instead of folding two requests into
        // one.
        if (!search && NextCommand.IsMatch(target)) return null;

        // With a split limit of 2, only the first "temat:" or "przedmiot:" marker separates the
        // subject. Search targets are never split, so their Subject is null.
        var parts = search ? [target] : SubjectSeparator.Split(target, 2);
        var query = parts[0];
        foreach (var prefix in new[] { "dla ", "z ", "nr ", "numer ", "o numerze ", "nip " })
        {
            if (!query.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // Only the first matching prefix is removed; "nr ABC-7" becomes "ABC-7".
            query = query[prefix.Length..];
            break;
        }

        query = query.Trim(' ', '\t', '"', '\'', '„', '”', '?', '!');
        return new(search, action is "otwórz" or "otworz", query, parts.ElementAtOrDefault(1)?.Trim());
    }
}
