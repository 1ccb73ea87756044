/*
 * Parses a multi-table DELETE written either as "DELETE t1, t2 FROM sources" or "DELETE FROM t1,
 * t2 USING sources" and returns the physical tables it would delete from, plus a SELECT over the
 * same sources. Read tokenizes the statement, splits it at the top-level FROM or USING, reads the
 * target aliases before that point, then maps each alias or table name in the source list to its
 * physical table. Identifier handles every table name, and Failure turns each rejection into a
 * runtime exception with one diagnostic code.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed record SourceMultiTableDelete(
    string ValidationRead,
    IReadOnlyList<string> Targets
)
{
    /// <summary>
    /// Returns null only for "DELETE FROM ..." without a top-level USING, which is not the
    /// multi-table form. Example: "DELETE a FROM orders a JOIN items i ON ... WHERE ..." gives
    /// targets [a], sources {a: orders, i: items}, and tables [orders].
    /// </summary>
    internal static SourceMultiTableDelete? Read(string sql, string database)
    {
        var tokens = PascalDatabaseHost.ExactTokens(sql);
        if (tokens.Count < 3 || !Eq(tokens[0], "DELETE")) return null;
        var aliasFirst = Eq(tokens[1], "FROM");
        var boundary = -1;
        var depth = 0;
        // Depth tracking keeps a FROM or USING inside parentheses, such as one in a subquery, from
        // being taken as the split point.
        for (var i = aliasFirst ? 2 : 1; i < tokens.Count; i++)
        {
            if (tokens[i] == "(") depth++;
            else if (tokens[i] == ")") depth--;
            else if (depth == 0 && Eq(tokens[i], aliasFirst ? "USING" : "FROM"))
            {
                boundary = i;
                break;
            }
        }
        // After "DELETE" with no FROM keyword, a missing top-level FROM cannot be a single-table
        // form, so it is an error and not a null result.
        if (boundary < 0)
            if (aliasFirst) return null;
            else throw Failure("Brakuje FROM definiującego źródła usuwania.");
        var targets = new List<string>();
        for (var i = aliasFirst ? 2 : 1; i < boundary;)
        {
            var target = Identifier(tokens, ref i, boundary, database);
            // Skips a "t.*" suffix. Identifier has already stopped before "." when "*" follows it.
            if (i + 1 < boundary && tokens[i] == "." && tokens[i + 1] == "*") i += 2;
            // The check runs before the add, so at most eight targets are kept, compared
            // case-insensitively.
            if (targets.Contains(target, StringComparer.OrdinalIgnoreCase) || targets.Count >= 8)
                throw Failure("Cele DELETE muszą być unikalne; limit wynosi osiem aliasów.");
            targets.Add(target);
            if (i == boundary) break;
            // A comma must follow each target except the last, and a trailing comma right before
            // the boundary is rejected.
            if (tokens[i++] != "," || i == boundary) throw Failure("Niepoprawna lista celów DELETE.");
        }
        // The second test rejects a FROM or USING keyword with nothing after it.
        if (targets.Count == 0 || boundary + 1 >= tokens.Count) throw Failure("Pusta lista celów lub źródeł DELETE.");
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sourceStart = boundary + 1;
        var clauseStart = true;
        depth = 0;
        for (var i = sourceStart; i < tokens.Count; i++)
        {
            var text = tokens[i];
            // A table reference is expected at the start and after each top-level comma, JOIN or
            // STRAIGHT_JOIN. Words such as LEFT and INNER are skipped, and the following JOIN
            // starts the next reference.
            if (clauseStart)
            {
                if (text == "(") throw Failure("Pochodne lub grupowane źródło celu DELETE wymaga osobnego mapowania.");
                var physical = Identifier(tokens, ref i, tokens.Count, database);
                var exposed = physical;
                if (i < tokens.Count && Eq(tokens[i], "AS"))
                {
                    i++;
                    if (i >= tokens.Count || !FormCatalog.ValidIdentifier(tokens[i]) || Boundary(tokens[i]))
                        throw Failure("Niepoprawny alias źródła DELETE.");
                    exposed = tokens[i++];
                }
                else if (i < tokens.Count && FormCatalog.ValidIdentifier(tokens[i]) && !Boundary(tokens[i]))
                    exposed = tokens[i++];
                // Unaliased tables are keyed by their own name, so a target may name the table
                // directly.
                if (!sources.TryAdd(exposed, physical))
                    throw Failure($"Alias źródła DELETE nie jest jednoznaczny: {exposed}.");
                clauseStart = false;
                // Identifier has already moved i past the reference, and the loop's i++ would skip
                // the next token without this step back.
                i--;
            }
            else if (text == "(") depth++;
            else if (text == ")") { depth--; if (depth < 0) throw Failure("Niepoprawne nawiasy źródła DELETE."); }
            else if (depth == 0)
                if (Eq(text, "WHERE")) break;
                else if (Eq(text, "ORDER") || Eq(text, "LIMIT") || Eq(text, "UNION") || Eq(text, "RETURNING"))
                    throw Failure("Ta klauzula nie należy do obsługiwanego wielotabelowego DELETE.");
                else if (text == "," || Eq(text, "JOIN") || Eq(text, "STRAIGHT_JOIN")) clauseStart = true;
        }
        // The error fires for a trailing comma or JOIN with no table after it, or for unbalanced
        // parentheses.
        if (clauseStart || depth != 0) throw Failure("Niekompletne źródło DELETE.");
        var tables = new List<string>();
        foreach (var alias in targets)
        {
            if (!sources.TryGetValue(alias, out var table))
                throw Failure($"Cel DELETE nie wskazuje jawnego, fizycznego źródła: {alias}.");
            // Two aliases of one table yield that table once.
            if (!tables.Contains(table, StringComparer.OrdinalIgnoreCase)) tables.Add(table);
        }
        // The SELECT keeps all tokens after FROM or USING, including WHERE and anything after it,
        // joined with single spaces.
        return new SourceMultiTableDelete($"SELECT 1 FROM {string.Join(' ', tokens.Skip(sourceStart))}", tables.AsReadOnly());
    }
    private static string Identifier(IReadOnlyList<string> tokens, ref int index, int end, string database)
    {
        if (index >= end || !FormCatalog.ValidIdentifier(tokens[index])) throw Failure("Niepoprawny identyfikator DELETE.");
        var identifier = tokens[index++];
        // "x.y" counts as database-qualified only when y is not "*". The qualifier must match the
        // current database exactly, case-sensitively.
        if (index + 1 < end && tokens[index] == "." && tokens[index + 1] != "*")
        {
            if (!identifier.Equals(database, StringComparison.Ordinal)) throw Failure("DELETE próbuje wskazać inną bazę danych.");
            identifier = tokens[index + 1];
            if (!FormCatalog.ValidIdentifier(identifier)) throw Failure("Niepoprawna tabela DELETE.");
            index += 2;
        }
        return identifier;
    }
    private static bool Boundary(string text) => text.ToUpperInvariant() is "JOIN" or "LEFT" or "STRAIGHT_JOIN" or "RIGHT" or "INNER" or "OUTER" or "ORDER" or "CROSS" or "USING" or "WHERE" or "GROUP" or "LIMIT" or "UNION" or "NATURAL" or "ON" or "HAVING" or "RETURNING";
    private static bool Eq(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
    private static PascalRuntimeException Failure(string text) => new(new[] { new PascalDiagnostic("source_delete_targets", text) });
}
