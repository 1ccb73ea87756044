/*
 * Rewrites the source SELECT or UNION behind an owner table's list. ReplaceOwnerSources puts an
 * in-memory source in place of each FROM that names the physical owner table. Normalize gives the
 * owner a unique host alias and uses Rewrite to retarget qualified references to it. BindingTables
 * and JoinBinding read the top-level FROM/JOIN bindings and join conditions. Every method finds
 * keywords through SqlForms.TopLevel and shares the private lexing helpers ReadRelation,
 * ReadAlias, QuotedEnd and ParenthesisEnd. Every rejection is thrown as a 422 ApiException built
 * by Bad.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using SqlForms = RalroRen.Web.Forms.SourceReadTableQuery;

namespace RalroRen.Web.Navigation;

/// <summary>Normalizuje alias fizycznej tabeli właściciela w źródłowym SELECT/UNION.</summary>
internal static class SourceRawOwnerAlias
{
    internal static string ReplaceOwnerSources(string sql, string table, string memorySource)
    {
        // A leading parenthesis or a top-level UNION means the text is a compound query, so it is
        // not handled as one plain SELECT.
        if (sql.TrimStart().StartsWith("(", StringComparison.Ordinal) ||
            SqlForms.TopLevel(sql).Any(word => word.Text == "UNION"))
        {
            // Compound queries are handed to SourceRawSchemaUnion, with ReplaceOwnerLeaf as the
            // rewrite for each leaf.
            return SourceRawSchemaUnion.RewriteBoundLeaves(sql, table, leaf => ReplaceOwnerLeaf(leaf, table, memorySource));
        }
        return ReplaceOwnerLeaf(sql, table, memorySource);
    }

    /// <summary>
    /// Every top-level FROM in a leaf must name the owner table, otherwise the method throws.
    /// memorySource must end with " AS " plus the quoted table name; that suffix is swapped for the
    /// relation's own alias, so existing qualified references still resolve.
    /// </summary>
    private static string ReplaceOwnerLeaf(string sql, string table, string memorySource)
    {
        // Offsets are handled from last to first, so splicing text at a later FROM never shifts
        // the offsets of earlier ones.
        var offsets = SqlForms.TopLevel(sql).Where(word => word.Text == "FROM").Select(word => word.Position).Reverse();
        foreach (var from in offsets)
        {
            // Skips the four letters of FROM.
            var position = from + 4;
            while (position < sql.Length && char.IsWhiteSpace(sql[position])) position++;
            var relation = ReadRelation(sql, position);
            if (relation is null || !relation.Table.Equals(table, StringComparison.OrdinalIgnoreCase))
                throw Bad("SELECT nie ma fizycznego właściciela bufora.");
            // AliasStart lies just past the table name, so this span covers the name plus any "AS
            // alias". With no alias, AliasLength is 0 and only the name is replaced.
            var end = relation.AliasStart + relation.AliasLength;
            var suffix = " AS " + DatabaseSession.Identifier(table);
            if (!memorySource.EndsWith(suffix, StringComparison.Ordinal)) throw Bad("Niepoprawne źródło pozycji w pamięci.");
            // The alias falls back to the table name when none is written. For example, "FROM
            // orders o" becomes the memory source text followed by " AS " and the quoted o.
            var replacement = memorySource[..^suffix.Length] + " AS " + DatabaseSession.Identifier(relation.Alias);
            sql = sql[..position] + replacement + sql[end..];
        }
        return sql;
    }

    /// <summary>Znormalizowany SQL, oryginalny alias właściciela i alias użyty w SQL.</summary>
    internal sealed record Owner(string Sql, string OriginalAlias, string SqlAlias);
    /// <summary>
    /// Words that ReadAlias must never take as an alias, such as the WHERE in "FROM orders WHERE".
    /// </summary>
    private static readonly HashSet<string> Keywords = new(
        "AS ON LEFT RIGHT INNER OUTER CROSS JOIN WHERE GROUP HAVING ORDER LIMIT UNION BY".Split(' '),
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matches one bare identifier. The callers pass a substring, so \A anchors it at the read
    /// position.
    /// </summary>
    private static readonly Regex Identifier = new(@"\A[A-Za-z_][A-Za-z0-9_]*", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// \G anchors the match at the index given to Match. It accepts :name: or $:name:, with dots
    /// allowed in the name, so the parameter is copied whole and never rewritten.
    /// </summary>
    private static readonly Regex Parameter = new(@"\G\$?:[A-Za-z_][A-Za-z0-9_.]*:", RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the first top-level FROM is checked, and it must be the owner table.
    /// </summary>
    internal static Owner Normalize(string sql, string table)
    {
        var from = SqlForms.TopLevel(sql).FirstOrDefault(part => part.Text == "FROM");
        if (from.Text is null) throw Bad("Brak FROM właściciela listy.");
        var owner = ReadRelation(sql, from.Position + 4);
        if (owner is null || !owner.Table.Equals(table, StringComparison.OrdinalIgnoreCase)) throw Bad("Pierwszy FROM musi wskazywać fizyczną tabelę właściciela z XML.");
        // The alias already equals the table name, either written out or by fallback, so nothing
        // needs renaming.
        if (owner.Alias.Equals(table, StringComparison.OrdinalIgnoreCase)) return new(sql, table, table);
        var bindings = Bindings(sql);
        // The owner alias must be bound exactly once at top level, and no other relation may bind
        // the table name. Otherwise retargeting would be ambiguous.
        if (bindings.Count(alias => alias.Equals(owner.Alias, StringComparison.OrdinalIgnoreCase)) != 1 || bindings.Contains(table, StringComparer.OrdinalIgnoreCase))
            throw Bad("Alias właściciela koliduje z inną relacją źródłowego SELECT.");
        // The host name gets a numeric suffix (_1, _2, …) until it appears nowhere in the SQL as a
        // whole word, ignoring case.
        var host = "__g5_owner_from";
        var index = 0;
        while (Regex.IsMatch(sql, $@"\b{Regex.Escape(host)}\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            host = "__g5_owner_from_" + ++index;
        // Swaps the alias span, including any AS, for " AS host". For example, "SELECT o.id FROM
        // orders o" ends up as "SELECT __g5_owner_from.id FROM orders AS __g5_owner_from".
        var malformed = sql[..owner.AliasStart] + " AS " + host + sql[(owner.AliasStart + owner.AliasLength)..];
        // ignoreRootTarget is set because the root scope now binds the host alias on purpose.
        return new(Rewrite(malformed, owner.Alias, host, ignoreRootTarget: true), owner.Alias, host);
    }

    /// <summary>Zamienia kwalifikowane odwołania aliasu source na target; literały i podzapytania przesłaniające alias pozostają nietknięte.</summary>
    internal static string Rewrite(string sql, string source, string target, bool ignoreRootTarget = false)
    {
        // Input over 32768 characters is rejected before any recursive walk.
        if (sql.Length > 32768) throw Bad("Przekroczono limit źródłowego SQL.");
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase)) return sql;
        return Walk(sql, true, true, 0);

        // Copies the text and replaces source with target only where source is followed by a dot.
        // Each parenthesised part is walked on its own, depth-first.
        string Walk(string text, bool inherited, bool root, int depth)
        {
            if (depth > 40) throw Bad("Przekroczono limit zagnieżdżenia źródłowego SQL.");
            // Only a text that starts with SELECT opens a scope of its own. Other parenthesised
            // text, such as function arguments, keeps the scope it inherits.
            var owns = Regex.IsMatch(text, @"\A\s*SELECT\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            var scope = owns ? Bindings(text) : [];
            // A nested SELECT that binds source itself shadows the outer alias, so nothing below
            // it is rewritten.
            var effective = inherited && !scope.Contains(source, StringComparer.OrdinalIgnoreCase);
            // Rewriting inside a scope that already binds target would make the references resolve
            // to that other relation, so this is rejected.
            if (effective && !(root && ignoreRootTarget) && scope.Contains(target, StringComparer.OrdinalIgnoreCase))
                throw Bad("Podzapytanie używa zastrzeżonego aliasu hosta: " + target + ".");
            var output = new System.Text.StringBuilder();
            for (var index = 0; index < text.Length;)
            {
                // Quoted literals are copied verbatim up to their closing quote.
                if (text[index] is '\'' or '"' or '`')
                {
                    var end = QuotedEnd(text, index);
                    output.Append(text, index, end - index);
                    index = end;
                    continue;
                }
                if (text[index] == '(')
                {
                    var end = ParenthesisEnd(text, index);
                    // Recurses on the text inside the parentheses, passing down whether rewriting
                    // is still in effect.
                    output.Append('(').Append(Walk(text[(index + 1)..(end - 1)], effective, false, depth + 1)).Append(')');
                    index = end;
                    continue;
                }
                if (text[index] is '$' or ':')
                {
                    var parameter = Parameter.Match(text, index);
                    if (parameter.Success) { output.Append(parameter.Value); index += parameter.Length; continue; }
                }
                if (char.IsAsciiLetter(text[index]) || text[index] == '_')
                {
                    var start = index++;
                    while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] == '_')) index++;
                    var word = text[start..index];
                    var next = index;
                    while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
                    // Whitespace between the word and the dot is allowed, so "o . id" also becomes
                    // "target . id". The whitespace itself is copied unchanged on later passes.
                    output.Append(effective && word.Equals(source, StringComparison.OrdinalIgnoreCase) && next < text.Length && text[next] == '.' ? target : word);
                    continue;
                }
                output.Append(text[index++]);
            }
            return output.ToString();
        }
    }

    /// <summary>Zwraca alias i tabelę każdej relacji FROM/JOIN najwyższego poziomu; bez przepisywania źródła.</summary>
    internal static IReadOnlyDictionary<string, string> BindingTables(string sql)
    {
        // Aliases are compared case-insensitively. A relation without an alias is stored under its
        // table name.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in SqlForms.TopLevel(sql).Where(word => word.Text is "FROM" or "JOIN"))
        {
            var relation = ReadRelation(sql, part.Position + part.Text.Length);
            // Derived tables give a null relation here and are skipped. A repeated alias throws.
            if (relation is not null && !result.TryAdd(relation.Alias, relation.Table))
                throw Bad("Powtórzony alias źródłowego SELECT: " + relation.Alias + ".");
        }
        return result;
    }

    /// <summary>Zwraca pierwotne słowa JOIN aliasu <paramref name="alias"/> i jego warunek ON.</summary>
    internal static (string Join, string Condition)? JoinBinding(string sql, string alias)
    {
        var parts = SqlForms.TopLevel(sql);
        for (var index = 0; index < parts.Count; index++)
        {
            if (parts[index].Text != "JOIN") continue;
            var relation = ReadRelation(sql, parts[index].Position + 4);
            if (relation is null || !relation.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)) continue;
            var start = index;
            while (start > 0 && parts[start - 1].Text is "LEFT" or "RIGHT" or "INNER" or "OUTER" or "CROSS") start--;
            var join = string.Join(' ', parts.Skip(start).Take(index - start + 1).Select(part => part.Text));
            var end = sql.Length;
            // The condition ends at the next top-level JOIN, WHERE, GROUP, HAVING, ORDER or LIMIT,
            // or at the end of the SQL.
            for (int later = index + 1; later < parts.Count; later++) if (parts[later].Text is "JOIN" or "WHERE" or "GROUP" or "HAVING" or "ORDER" or "LIMIT")
                {
                    var boundary = later;
                    // When the boundary is a JOIN, it moves back to that join's first modifier, so
                    // words like "LEFT" are not counted as part of the condition.
                    if (parts[later].Text == "JOIN") while (boundary > index && parts[boundary - 1].Text is "LEFT" or "RIGHT" or "INNER" or "OUTER" or "CROSS") boundary--;
                    end = parts[boundary].Position; break;
                }
            var on = parts.Skip(index + 1).FirstOrDefault(part => part.Text == "ON" && part.Position < end);
            // A join with no ON before the boundary, such as a CROSS JOIN, yields null. Otherwise
            // the trimmed text between ON and the boundary is returned.
            return on.Text is null ? null : (join, sql[(on.Position + 2)..end].Trim());
        }
        return null;
    }

    /// <summary>
    /// Lists the top-level aliases in order and keeps duplicates, so Normalize can count them.
    /// Unlike BindingTables, it also reads aliases of derived tables.
    /// </summary>
    private static List<string> Bindings(string sql)
    {
        var result = new List<string>();
        foreach (var part in SqlForms.TopLevel(sql).Where(word => word.Text is "FROM" or "JOIN"))
        {
            var position = part.Position + part.Text.Length;
            while (position < sql.Length && char.IsWhiteSpace(sql[position])) position++;
            // For a derived table, the alias is read after the matching ")". A subquery with no
            // alias adds nothing.
            if (position < sql.Length && sql[position] == '(')
            {
                position = ParenthesisEnd(sql, position);
                var alias = ReadAlias(sql, position);
                if (alias.Alias is not null) result.Add(alias.Alias);
            }
            else
            {
                var relation = ReadRelation(sql, position);
                if (relation is not null) result.Add(relation.Alias);
            }
        }
        return result;
    }

    /// <summary>
    /// AliasStart is the offset just after the table name. AliasLength reaches to the end of the
    /// alias, including any whitespace and AS.
    /// </summary>
    private sealed record Relation(string Table, string Alias, int AliasStart, int AliasLength);

    private static Relation? ReadRelation(string sql, int position)
    {
        while (position < sql.Length && char.IsWhiteSpace(sql[position])) position++;
        // Reads only a bare identifier, so a relation starting with a quote or a parenthesis
        // yields null.
        var name = Identifier.Match(sql[position..]);
        if (!name.Success) return null;
        var after = position + name.Length;
        var (alias, start) = ReadAlias(sql, after);
        // When there is no alias, the table name stands in as the alias and the span has length 0.
        return new(name.Value, alias ?? name.Value, after, start - after);
    }

    /// <summary>
    /// Returns the alias and the offset just past it. If no valid alias follows, it returns null
    /// and the unchanged starting offset.
    /// </summary>
    private static (string? Alias, int Start) ReadAlias(string sql, int position)
    {
        var original = position;
        while (position < sql.Length && char.IsWhiteSpace(sql[position])) position++;
        var match = Identifier.Match(sql[position..]);
        if (!match.Success) return (null, original);
        // An optional AS is skipped before the real alias is read.
        if (match.Value.Equals("AS", StringComparison.OrdinalIgnoreCase))
        {
            position += match.Length;
            while (position < sql.Length && char.IsWhiteSpace(sql[position])) position++;
            match = Identifier.Match(sql[position..]);
        }
        // A keyword, or an AS with no identifier after it, means there is no alias.
        if (!match.Success || Keywords.Contains(match.Value)) return (null, original);
        return (match.Value, position + match.Length);
    }

    /// <summary>
    /// Returns the offset just past the closing quote of the same kind. Text that is never closed
    /// throws.
    /// </summary>
    private static int QuotedEnd(string sql, int start)
    {
        var quote = sql[start];
        for (var index = start + 1; index < sql.Length; index++)
        {
            // A backslash skips the next character.
            if (sql[index] == '\\') index++;
            else if (sql[index] == quote)
            {
                // A doubled quote is an escaped quote and does not end the literal.
                if (index + 1 < sql.Length && sql[index + 1] == quote) index++; else return index + 1;
            }
        }
        throw Bad("Niedomknięty tekst źródłowego SELECT.");
    }

    /// <summary>
    /// start must point at "(". Returns the offset just past its matching ")", counting depth and
    /// skipping over quoted text.
    /// </summary>
    private static int ParenthesisEnd(string sql, int start)
    {
        var depth = 1;
        for (var index = start + 1; index < sql.Length; index++)
        {
            // Moves to the last character of the literal, so the loop increment lands just past
            // it.
            if (sql[index] is '\'' or '"' or '`') { index = QuotedEnd(sql, index) - 1; continue; }
            if (sql[index] == '(') depth++;
            else if (sql[index] == ')' && --depth == 0) return index + 1;
        }
        throw Bad("Niedomknięte nawiasy źródłowego SELECT.");
    }

    /// <summary>
    /// Every rejection in this class is reported as status 422 with the code
    /// "list_identity_definition".
    /// </summary>
    private static ApiException Bad(string message) => new(422, "list_identity_definition", message);
}
