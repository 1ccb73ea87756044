/*
 * Restricts a UNION-backed list print to the selected rows by translating each leaf's displayed
 * key into the aliases of the first leaf, whose join shape the print function uses. Expressions
 * maps every leaf through Map, which accepts a leaf only when each of its join aliases pairs
 * uniquely with an alias of the first leaf with the same role and an equivalent ON condition.
 * WhereAsync returns one key predicate when all leaves map alike. Otherwise it queries every
 * branch to learn which leaves produced each selected row, then ORs one predicate per distinct
 * expression. Mapping problems raise 422, and selected rows that no longer match raise 409.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using static RalroRen.Web.Forms.PascalDatabaseHost;

namespace RalroRen.Web.Navigation;

// Maps the displayed union key of each leaf onto the aliases of the source print function.
internal static class SourceUnionPrintScope
{
    internal static IReadOnlyList<string> Expressions(SourceRawUnion union, string table)
    {
        // The first print leaf is the reference whose aliases every other leaf is mapped onto.
        var leaves = union.PrintLeaves();
        var first = leaves[0].Source;
        return leaves.Select(entry => Map(entry.Source, first, table)).ToArray();
    }
    private static string Map(SourceRawNavigation leaf, SourceRawNavigation first, string table)
    {
        // The key must be exactly owner.column; an expression or an unqualified name is rejected.
        var key = leaf.NativeExpression.Split('.');
        if (key.Length != 2) throw Mapping("Klucz gałęzi nie jest fizyczną kolumną.");
        // A key owned by the listed table itself maps straight to the first leaf's callback owner.
        if (key[0].Equals(table, StringComparison.OrdinalIgnoreCase)) return first.CallbackOwner + "." + key[1];
        var firstTables = first.RelationTables;
        // The leaf's own owner always corresponds to the first leaf's owner.
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [leaf.SqlOwner] = first.SqlOwner };
        foreach (var pair in leaf.RelationTables.Where(p => !p.Key.Equals(leaf.SqlOwner, StringComparison.OrdinalIgnoreCase)))
        {
            // The same alias with the same table wins. Otherwise any alias of the first leaf over
            // that table, except its owner, is a candidate; for example leaf alias f on dk_firmy
            // maps to k when k is the first leaf's only dk_firmy join, and two such joins are an
            // error.
            string[] candidates = firstTables.TryGetValue(pair.Key, out var firstTable) && firstTable.Equals(pair.Value, StringComparison.OrdinalIgnoreCase) ? new[] { pair.Key } : firstTables.Where(other => other.Value.Equals(pair.Value, StringComparison.OrdinalIgnoreCase) && !other.Key.Equals(first.SqlOwner, StringComparison.OrdinalIgnoreCase)).Select(other => other.Key).ToArray();
            if (candidates.Length != 1) throw Mapping($"Nie można jednoznacznie przypisać aliasu {pair.Key} do złączenia funkcji wydruku.");
            aliases.Add(pair.Key, candidates[0]);
        }
        // Renames aliases in two passes through unique placeholders, so swapped pairs such as a→b
        // and b→a do not collapse into a single alias.
        string Condition(string condition)
        {
            var placeholders = new List<(string Placeholder, string Actual)>();
            var next = 0;
            foreach (var pair in aliases)
            {
                string placeholder;
                // The placeholder grows by underscores until it clashes with neither the condition
                // text nor any alias key or value.
                for (placeholder = "__g5_print_role_" + next++; condition.Contains(placeholder, StringComparison.OrdinalIgnoreCase) || aliases.ContainsKey(placeholder) || aliases.Values.Contains(placeholder, StringComparer.OrdinalIgnoreCase); placeholder += "_") { }
                condition = SourceRawOwnerAlias.Rewrite(condition, pair.Key, placeholder, false);
                placeholders.Add((placeholder, pair.Value));
            }
            foreach (var pair in placeholders) condition = SourceRawOwnerAlias.Rewrite(condition, pair.Placeholder, pair.Actual, false);
            return condition;
        }
        foreach (var pair in aliases.Where(p => !p.Key.Equals(leaf.SqlOwner, StringComparison.OrdinalIgnoreCase)))
        {
            var left = leaf.JoinBinding(pair.Key);
            var right = first.JoinBinding(pair.Value);
            // Each mapped join must exist on both sides with the same role and the same ON
            // condition after renaming and token normalisation.
            if (left is null || right is null || left.Value.Role != right.Value.Role || Tokens(Condition(left.Value.Condition)) != Tokens(right.Value.Condition)) throw Mapping($"Złączenie {pair.Key} ma inną rolę lub warunek ON niż {pair.Value} w funkcji wydruku.");
        }
        if (!aliases.TryGetValue(key[0], out var alias)) throw Mapping($"Brak złączenia dla klucza {leaf.NativeExpression}.");
        return $"{alias}.{key[1]}";
    }
    /// <summary>
    /// Tokenises into quoted literals, backtick names, words and single symbols, and uppercases all
    /// but the quoted ones, so "a.id = b.x" equals "A.ID=B.X" while string contents stay
    /// case-sensitive.
    /// </summary>
    private static string Tokens(string sql) => string.Join('\x1f', Regex.Matches(sql, "'(?:[^'\\\\]|\\\\.|'')*'|\"(?:[^\"\\\\]|\\\\.|\"\")*\"|`[^`]*`|[A-Za-z_][A-Za-z0-9_]*|[^\\s]", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Select(match => match.Value[0] is '"' or '\'' or '`' ? match.Value : match.Value.ToUpperInvariant()));
    internal static async Task<string> WhereAsync(SourceRawUnion union, string table, IReadOnlyList<SourceListRow> rows, bool numeric, DbConnection connection, DbTransaction transaction, string user, NavigationPermissionContext permissions, CancellationToken ct, bool textKey = false)
    {
        var leaves = union.PrintLeaves();
        var expressions = Expressions(union, table);
        // The row-identity column of the print is the callback owner's id, passed through
        // Identifier.
        var physical = Identifier(union.CallbackOwner) + ".id";
        // When every leaf maps to the same expression, branch origin is irrelevant and no query is
        // run.
        if (expressions.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1) return SourceListPrintRows.PairPredicate(physical, QuotedExpression(expressions[0]), rows, numeric, textKey);
        var branches = new List<string>();
        for (var branch = 0; branch < leaves.Count; branch++)
        {
            var leaf = leaves[branch];
            var id = "g5_print_leaf_" + branch;
            var keyReference = id + ".__g5_native_row_key";
            var physicalReference = id + "." + leaf.Source.PhysicalOutput;
            var joins = new List<string>();
            for (var capture = 0; capture < leaf.Caps.Count; capture++)
            {
                var cap = leaf.Caps[capture];
                var capturedId = "g5_print_cap_" + branch + "_" + capture;
                var capturedKeyReference = capturedId + ".__g5_native_row_key";
                // Each capture is joined on its physical output and on a matching row key, so a
                // branch row survives only where its captures agree.
                joins.Add("JOIN (" + cap.ReadQuery.Sql + ") AS " + capturedId + " ON " + capturedId + "." + cap.PhysicalOutput + "=" + physicalReference + " AND " + SourceListIdentity.KeyEquals(capturedKeyReference, keyReference, true));
            }
            var exactKey = textKey ? "," + SourceListIdentity.TextKey(keyReference) + " AS __g5_exact_key" : "";
            // Each branch reports its index with the physical and native keys, and with a text
            // form of the key when textKey is set.
            branches.Add("SELECT DISTINCT " + branch + " AS __g5_print_branch," + physicalReference + " AS __g5_physical_key," + keyReference + " AS __g5_native_key" + exactKey + " FROM (" + leaf.Source.ReadQuery.Sql + ") AS " + id + (joins.Count == 0 ? "" : " " + string.Join(' ', joins)));
        }
        var origins = string.Join(" UNION ALL ", branches);
        // The length limit is checked on the UNION text before the filter wraps it.
        if (origins.Length > 32000) throw Mapping("Plan zakresu wydruku przekracza limit 32000 znaków profilu SELECT.");
        var planQuery = new SourceReadTableQuery(table, "SELECT * FROM (" + origins + ") AS g5_print_origins", union.ReadQuery.Tables, union.ReadQuery.PrimaryTables);
        // The list filter applies the user's permissions to the plan, evaluated at the current
        // local time.
        var filter = SourceListFilter.Bind(planQuery, user, DateTime.Now, permissions);
        var matches = rows.Select((row, index) => "(__g5_physical_key=@printPhysical" + index + " AND " + SourceListIdentity.KeyMatch("__g5_native_key", "@printNative" + index, row.NativeId, numeric) + ")");
        // Each selected row can come from each branch at most once, so 3 leaves and 2 rows allow 6
        // origins. The query asks for 7 so that any excess is detected, and checked arithmetic
        // throws on overflow.
        var limit = checked(leaves.Count * rows.Count);
        await using var command = BusinessDb.Command(filter.Sql + " WHERE " + string.Join(" OR ", matches) + " LIMIT " + (limit + 1).ToString(CultureInfo.InvariantCulture), connection, transaction, 30);
        foreach (var (name, value) in filter.Parameters) BusinessDb.AddWithValue(command.Parameters, name, value);
        for (var index = 0; index < rows.Count; index++)
        {
            BusinessDb.AddWithValue(command.Parameters, "@printPhysical" + index, rows[index].PhysicalId);
            BusinessDb.AddWithValue(command.Parameters, "@printNative" + index, rows[index].NativeId);
        }
        // Duplicate keys among the selected rows make ToDictionary throw.
        var expected = rows.ToDictionary(row => row.Key, StringComparer.Ordinal);
        var origin = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        var count = 0;
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            // The native key column must not be binary, and its numeric kind must match the flag
            // the caller resolved earlier.
            if (reader.GetFieldType(2) == typeof(byte[]) || DatabaseSession.SourceListNumeric(reader.GetFieldType(2)) != numeric) throw Mapping("Typ klucza gałęzi zmienił się podczas przygotowania zakresu wydruku.");
            while (await reader.ReadAsync(ct))
            {
                if (++count > limit) throw Mapping("Zbyt wiele pochodzeń zaznaczonych wierszy.");
                var branch = reader.GetInt32(0);
                var row = new SourceListRow(Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? "", DatabaseSession.SourceListNativeValue(reader, 2, numeric));
                // An out-of-range branch or an unselected key means the data moved since
                // selection.
                if (branch < 0 || branch >= leaves.Count || !expected.ContainsKey(row.Key)) throw Changed();
                if (!origin.TryGetValue(row.Key, out var seen)) origin.Add(row.Key, seen = new HashSet<int>());
                // One branch yielding the same row twice makes the origin ambiguous.
                if (!seen.Add(branch)) throw Mapping("Gałąź zwraca niejednoznaczny klucz wiersza.");
            }
        }
        // Origins hold only selected keys, so equal counts prove that every selected row was
        // found.
        if (origin.Count != expected.Count) throw Changed();
        var groups = new Dictionary<string, List<SourceListRow>>(StringComparer.OrdinalIgnoreCase);
        // A row found in branches with different expressions joins each of their groups, and is
        // then matched by more than one OR term.
        foreach (var row in rows)
            foreach (var expression in origin[row.Key].Select(branch => expressions[branch]).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!groups.TryGetValue(expression, out var group)) groups.Add(expression, group = new());
                group.Add(row);
            }
        return "(" + string.Join(" OR ", groups.Select(group => SourceListPrintRows.PairPredicate(physical, QuotedExpression(group.Key), group.Value, numeric, textKey))) + ")";
    }
    private static ApiException Mapping(string detail) => new(422, "list_print_identity_mapping", "Nie można przypisać zakresu kluczy UNION do funkcji wydruku. " + detail);
    private static ApiException Changed() => new(409, "list_print_identity_changed", "Pochodzenie zaznaczonych wierszy zmieniło się podczas przygotowania wydruku. Odśwież listę.");
    /// <summary>
    /// Each dot-separated part is passed separately through Identifier.
    /// </summary>
    internal static string QuotedExpression(string expression) => string.Join('.', expression.Split('.').Select(Identifier));
}
