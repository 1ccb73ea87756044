/*
 * Parses a source query that joins SELECTs at its top level with UNION, UNION ALL or UNION
 * DISTINCT into a tree of branch navigations, and rebuilds the SQL that reads, binds, filters and
 * expands that set. Compose appends the XML clause attributes and falls back to the recursive
 * Operand parser when SourceRawSchemaUnion.TryCreate returns null. Operand splits on top-level
 * UNION words and turns each plain SELECT into a leaf through ReadSingle. The first branch
 * supplies id and fieldid positions to later branches, column names, predicate aliases and the
 * base state. Set builds every combined query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RalroRen.Web.Forms;
using RalroRen.Web.Database;
using ApiException = RalroRen.Web.Database.ApiException;

namespace RalroRen.Web.Navigation;

internal sealed class SourceRawUnion : SourceRawNavigation
{
    /// <summary>
    /// Table name passed to every leaf and query built here; Predicate also uses it as the
    /// canonical name of the first branch's owner.
    /// </summary>
    private readonly string table;
    /// <summary>
    /// Branches in query order; a parsed set has at least two, while the wrapper for a
    /// parenthesised SELECT with a trailing ORDER BY or LIMIT has exactly one.
    /// </summary>
    private readonly SourceRawNavigation[] branches;
    /// <summary>
    /// Normalised set operators, one fewer than branches: operators[i] sits between branch i and
    /// i+1, and the single-branch wrapper has none.
    /// </summary>
    private readonly string[] operators;
    /// <summary>
    /// ORDER BY/LIMIT text after the last UNION, stored either empty or with one leading space so
    /// it can be appended straight after the set SQL.
    /// </summary>
    private readonly string tail;
    /// <summary>
    /// A class rather than a counter argument so every recursive Operand call shares one leaf count
    /// for the whole tree.
    /// </summary>
    private sealed class Budget
    {
        internal int Leaves;
    }
    internal override SourceReadTableQuery ReadQuery { get; }
    internal override SourceReadTableQuery BindingQuery { get; }

    /// <summary>
    /// Native references of all branches merged, with duplicates that differ only in case removed.
    /// </summary>
    internal override IReadOnlyList<string> NativeReferences =>
        branches.SelectMany(branch => branch.NativeReferences).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    // Liść wydruku: konkretna gałąź źródła oraz zbiory nadrzędne, których LIMIT ją ogranicza.
    internal sealed record PrintLeaf(
        SourceRawNavigation Source,
        IReadOnlyList<SourceRawNavigation> Caps);

    /// <summary>
    /// Flattens the tree into its leaf sources, each paired with the nested sets whose LIMIT
    /// narrows it.
    /// </summary>
    internal IReadOnlyList<PrintLeaf> PrintLeaves()
    {
        var result = new List<PrintLeaf>();
        PrintLeaf(this, Array.Empty<SourceRawNavigation>(), true);
        return result;

        void PrintLeaf(
            SourceRawNavigation node,
            IReadOnlyList<SourceRawNavigation> caps,
            bool root = false)
        {
            if (node is not SourceRawUnion union)
            {
                result.Add(new(node, caps));
                return;
            }
            // The root is never added as a cap even when its tail has LIMIT; a nested set is added
            // only when its tail has a top-level LIMIT word, and its branches inherit the extended
            // list.
            var nested = root || !SourceReadTableQuery.TopLevel(union.tail)
                .Any(part => part.Text == "LIMIT")
                ? caps
                : caps.Append(node).ToArray();
            foreach (var branch in union.branches) PrintLeaf(branch, nested);
        }
    }
    internal override string CallbackNativeExpression
    {
        get
        {
            // Wydruk wymaga jawnego zakresu; "pierwsza gałąź" byłaby ukrytym
            // założeniem, więc wszystkie gałęzie muszą wskazywać to samo źródło kluczy.
            var storage = branches[0].NativeStorageReference;
            if (storage is null || branches.Any(branch => !string.Equals(branch.NativeStorageReference, storage, StringComparison.OrdinalIgnoreCase)))
                throw Bad("Gałęzie UNION zwracają klucze z różnych źródeł. Funkcja wydruku wymaga jawnego mapowania zakresu tych kluczy; nie użyto przypadkowej pierwszej gałęzi.");
            // Reads every branch's expression so that an exception from any branch's getter
            // surfaces here, not only one from the first branch.
            foreach (var branch in branches) _ = branch.CallbackNativeExpression;
            return branches[0].CallbackNativeExpression;
        }
    }

    /// <summary>
    /// The base navigation state is taken from the first branch, matching the rule that id and
    /// fieldid positions come from it.
    /// </summary>
    private SourceRawUnion(string table, SourceRawNavigation[] branches, string[] operators, string tail) : base(branches[0])
    {
        this.table = table;
        this.branches = branches;
        this.operators = operators;
        this.tail = tail.Length == 0 ? "" : " " + tail.TrimStart();
        // The tail follows the whole set, so ORDER BY and LIMIT apply to the combined rows rather
        // than to the last branch.
        ReadQuery = Query(Set(branches.Select(branch => branch.ReadQuery.Sql).ToArray(), operators) + this.tail);
        // Bindings always use UNION ALL and then SELECT DISTINCT on the two key columns, so a key
        // pair reached by several branches appears once whatever the set operators are.
        var bindingSql = Set(branches.Select(branch => branch.BindingQuery.Sql).ToArray(),
            Enumerable.Repeat("UNION ALL", branches.Length - 1).ToArray());
        BindingQuery = Query(
            "SELECT DISTINCT __g5_physical_key,__g5_native_key FROM (" + bindingSql + ") AS g5_union_bindings");
    }

    private SourceReadTableQuery Query(string sql) => SourceReadTableQuery.Create(
        new Dictionary<string, string> { ["table"] = table, ["query"] = sql }, Array.Empty<LegacyFormShowTableColumn>());

    /// <summary>
    /// Entry point: the query attribute is required, and clauses are appended in the order GROUP
    /// BY, HAVING, ORDER BY. For example query "SELECT a FROM t" with groupby "a" becomes "SELECT a
    /// FROM t GROUP BY a".
    /// </summary>
    internal static SourceRawNavigation Compose(string table, string field, IReadOnlyDictionary<string, string> attributes)
    {
        // Atrybuty groupby/having/orderby są doklejane do query; ta sama klauzula
        // nie może wystąpić jednocześnie w top-level query i w atrybucie.
        var sql = attributes["query"].Trim();
        foreach (var (attr, clause) in new[] { ("groupby", "GROUP BY"), ("having", "HAVING"), ("orderby", "ORDER BY") })
        {
            if (attributes.GetValueOrDefault(attr) is { Length: > 0 } value)
            {
                // Only the clause's first word is compared (GROUP, HAVING, ORDER), checked against
                // the query as already extended by earlier attributes.
                if (SourceReadTableQuery.TopLevel(sql).Any(part => part.Text == clause.Split(' ')[0]))
                    throw Bad("Klauzula " + attr + " została podana jednocześnie w query i atrybucie XML.");
                sql += " " + clause + " " + value;
            }
        }
        // A fresh Budget starts the leaf count at zero for this source.
        var branch = SourceRawSchemaUnion.TryCreate(table, field, attributes, sql)
            ?? Operand(table, field, attributes, sql, null, null, new(), 0, false);
        return branch;
    }

    private static SourceRawNavigation Operand(string table, string field,
        IReadOnlyDictionary<string, string> attributes, string sql, int? physicalSlot,
        int? nativeSlot, Budget budget, int depth, bool unionOperand)
    {
        // Depth grows by one per recursive call, both for parenthesised operands and for each
        // branch.
        if (depth > 16) throw Bad("Zagnieżdżenie źródłowego UNION przekracza 16 poziomów.");
        sql = sql.Trim();
        var words = SourceReadTableQuery.TopLevel(sql);
        var unions = words.Where(word => word.Text == "UNION").ToArray();
        // Limits one level to 16 branches; Budget enforces the same 16 across the whole tree.
        if (unions.Length > 15)
            throw Bad("Źródłowy UNION wymaga najwyżej 16 gałęzi SELECT łącznie z zagnieżdżonymi zbiorami.");

        if (unions.Length == 0)
        {
            // Nawias może otaczać pojedynczy SELECT. Nie wolno go traktować jako
            // zbioru UNION ani zostawiać: serwer dołączyłby własne WHERE/LIMIT przed nim.
            if (sql.StartsWith('('))
            {
                var close = ClosingParenthesis(sql);
                var trailing = sql[(close + 1)..].Trim();
                // A branch of a set may not carry its own ORDER BY or LIMIT outside parentheses,
                // because that text would be read as ordering the whole set.
                if (unionOperand && trailing.Length > 0)
                    throw Bad("ORDER/LIMIT pojedynczej gałęzi UNION wymaga jej jawnego ujęcia w nawiasy.");
                if (trailing.Length > 0 && !Regex.IsMatch(trailing, @"\A(?:ORDER\s+BY|LIMIT)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    throw Bad("Nieobsługiwana klauzula po źródłowym zbiorze w nawiasach.");
                // Inside parentheses the inner query is parsed as a standalone query again, so
                // ORDER BY or LIMIT there is allowed.
                var inner = Operand(table, field, attributes, sql[1..close], physicalSlot, nativeSlot, budget, depth + 1, false);
                // Without trailing text the parentheses simply disappear; with it, a one-branch
                // set carries the trailing clause as its tail.
                return trailing.Length == 0 ? inner : new SourceRawUnion(table, new[] { inner }, Array.Empty<string>(), trailing);
            }
            if (unionOperand && words.Any(word => word.Text is "ORDER" or "LIMIT"))
                throw Bad("ORDER/LIMIT pojedynczej gałęzi UNION wymaga jej jawnego ujęcia w nawiasy.");
            // Only leaves count toward the budget, so nested sets and wrappers cost nothing
            // themselves.
            if (++budget.Leaves > 16)
                throw Bad("Źródłowy UNION przekracza 16 gałęzi SELECT łącznie z zagnieżdżeniami.");
            var leaf = new Dictionary<string, string>
            {
                ["table"] = table,
                ["query"] = sql,
                ["where"] = attributes.GetValueOrDefault("where", "")
            };
            // Liść używa tej samej klasy co pojedynczy source.
            return SourceRawNavigation.ReadSingle(table, field, leaf, physicalSlot, nativeSlot);
        }

        // Ogon zbioru zaczyna się od pierwszego ORDER/LIMIT po ostatnim UNION.
        var start = words.FirstOrDefault(word => word.Position > unions[^1].Position &&
            word.Text is "ORDER" or "LIMIT").Position;
        // When no ORDER or LIMIT word follows the last UNION, the default position 0 is replaced
        // so the tail is empty and the last branch runs to the end.
        if (start == 0) start = sql.Length;
        var tail = sql[start..];
        var queries = new List<string>();
        var operators = new List<string>();
        var begin = 0;
        foreach (var union in unions)
        {
            queries.Add(sql[begin..union.Position]);
            // Skips the five characters of UNION; an ALL or DISTINCT after it is consumed and
            // normalised to upper case. For "SELECT 1 UNION all SELECT 2 LIMIT 5" the parts are
            // "SELECT 1 " and " SELECT 2 ", the operator "UNION ALL" and the tail "LIMIT 5".
            begin = union.Position + 5;
            var operatorValue = Regex.Match(sql[begin..], @"\A\s*(ALL|DISTINCT)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            operators.Add(operatorValue.Success ? "UNION " + operatorValue.Groups[1].Value.ToUpperInvariant() : "UNION");
            if (operatorValue.Success) begin += operatorValue.Length;
        }
        queries.Add(sql[begin..start]);

        var first = Operand(table, field, attributes, queries[0], physicalSlot, nativeSlot, budget, depth + 1, true);
        // Index of the first branch's id and fieldid within its projection, or -1 when the name is
        // not among the listed columns.
        var firstPhysical = first.ProjectionNames.ToList().FindIndex(name => name?.Equals(first.PhysicalOutput, StringComparison.OrdinalIgnoreCase) == true);
        var firstNative = first.ProjectionNames.ToList().FindIndex(name => name?.Equals(first.NativeOutput, StringComparison.OrdinalIgnoreCase) == true);
        // Wszystkie gałęzie operatora set muszą mieć ten sam układ kolumn i gwiazdek,
        // a pozycje id i fieldid są brane z pierwszej gałęzi.
        var firstBranches = new List<SourceRawNavigation> { first };
        foreach (var sqlvalue in queries.Skip(1))
        {
            // When fieldid's position is known, later branches are told the field and its slot;
            // otherwise they receive the first branch's native output name with no slot.
            var branch = Operand(
                table,
                firstNative >= 0 ? @field : first.NativeOutput,
                attributes,
                sqlvalue,
                firstPhysical >= 0 ? firstPhysical : null,
                firstNative >= 0 ? firstNative : null,
                budget, depth + 1, true);
            // Compares only where null entries fall in each projection, so branches must have
            // equal column counts with nulls at the same positions.
            if (!branch.ProjectionNames.Select(name => name is null).SequenceEqual(first.ProjectionNames.Select(name => name is null)))
                    throw Bad("Gałęzie UNION mają różną liczbę lub pozycję kolumn/gwiazdek. Wymagane jest jednoznaczne mapowanie pozycji fizycznego id i fieldid.");
            firstBranches.Add(branch);
        }
        return new SourceRawUnion(table, firstBranches.ToArray(), operators.ToArray(), tail);
    }

    /// <summary>
    /// Returns the index of the parenthesis that closes the first opening one. Quoted text in ', "
    /// or ` is skipped, honouring backslash escapes and doubled quotes, so parentheses inside
    /// strings do not count; an unclosed quote or parenthesis throws.
    /// </summary>
    internal static int ClosingParenthesis(string sql)
    {
        var depth = 0;
        for (var index = 0; index < sql.Length; index++)
        {
            char ch = sql[index]; if (ch is '\'' or '"' or '`') { char quote = ch; bool closed = false; while (++index < sql.Length) { if (sql[index] == '\\') index++; else if (sql[index] == quote) { if (index + 1 < sql.Length && sql[index + 1] == quote) index++; else { closed = true; break; } } } if (!closed) throw Bad("Niedomknięty cudzysłów w zagnieżdżeniu UNION."); }
            else if (ch == '(') depth++;
            else if (ch == ')' && --depth == 0) return index;
        }
        throw Bad("Niedomknięty nawias źródłowego zbioru UNION.");
    }
    /// <summary>
    /// Wraps each query as a derived table before joining them. For queries a and b with "UNION
    /// ALL" the result is "SELECT * FROM (a) AS g5_union_branch_0 UNION ALL SELECT * FROM (b) AS
    /// g5_union_branch_1".
    /// </summary>
    private static string Set(IReadOnlyList<string> sql, IReadOnlyList<string> operators)
    {
        string[] branches = sql.Select((query, index) => (index == 0 ? "" : operators[index - 1] + " ") +
            "SELECT * FROM (" + query + ") AS g5_union_branch_" + index).ToArray();
        return string.Join(' ', branches);
    }
    /// <summary>
    /// Only the first branch receives the aliases, since the set takes its column names from the
    /// first branch.
    /// </summary>
    internal override SourceRawNavigation WithPresentation(
        IReadOnlyDictionary<string, string> aliases) => new SourceRawUnion(table,
            new[] { branches[0].WithPresentation(aliases) }.Concat(branches.Skip(1)).ToArray(),
            operators, tail);

    internal override (string Sql, IReadOnlyList<string> Names) RawColumns(IReadOnlyList<string> names)
    {
        // Each UNION branch expands its own columns; the set keeps the first
        // branch's column names and requires an equal column count everywhere.
        var sources = branches.Select(branch => branch.RawColumns(names)).ToArray();
        // Column counts are compared after each branch expands its own schema, because the set
        // operator pairs columns by position.
        if (sources.Any(source => source.Names.Count != sources[0].Names.Count))
            throw Bad("Gałęzie UNION zwracają różną liczbę kolumn po rozwinięciu schematu.");
        return (Set(sources.Select(source => source.Sql).ToArray(), operators) + tail, sources[0].Names);
    }
    internal override SourceReadTableQuery ForSchema(IEnumerable<string> physical)
    {
        // Include the complete top-level UNION tail.
        var names = physical.ToArray();
        // The first branch supplies the wrapping query while the set SQL, tail included, becomes
        // its inner SQL.
        return branches[0].Augment(RawColumns(names).Sql, names);
    }

    internal override SourceReadTableQuery Filter(string predicate)
    {
        // A blank predicate returns the unfiltered set.
        if (string.IsNullOrWhiteSpace(predicate)) return ReadQuery;
        var matchKey = "__g5_native_row_key";
        // Each branch is filtered with the predicate translated to its own aliases and reduced to
        // its id plus the row key.
        var matchBranches = branches.Select((branch, index) =>
            "SELECT g5_match_" + index + "." + branch.PhysicalOutput + " AS id,g5_match_" + index + "." + matchKey +
            " FROM (" + branch.Filter(Predicate(predicate, branch)).Sql + ") AS g5_match_" + index).ToArray();
        var matches = Set(matchBranches, Enumerable.Repeat("UNION ALL", matchBranches.Length - 1).ToArray());
        // Matches are joined back to the complete set query, so the set's operators and tail stay
        // inside the rows being filtered. The OR branch makes two NULL row keys match, since
        // equality with NULL is never true in SQL.
        var sql = "SELECT g5_set_rows.* FROM (" + ReadQuery.Sql + ") AS g5_set_rows JOIN (SELECT DISTINCT id," + matchKey + " FROM (" +
            matches + ") AS g5_union_matches) AS g5_set_matches ON g5_set_rows." + PhysicalOutput + "=g5_set_matches.id" +
            " AND (g5_set_rows." + matchKey + "=g5_set_matches." + matchKey + " OR (g5_set_rows." + matchKey + " IS NULL AND g5_set_matches." + matchKey + " IS NULL))";
        return Query(sql);
    }
    private string Predicate(string predicate, SourceRawNavigation branch)
    {
        // Warunek panelu jest napisany relatywnie do pierwszej gałęzi. W innej
        // gałęzi ten sam alias (np. userpesel_5) może oznaczać inny
        // LEFT JOIN. Dołączaj reference tylko wtedy, gdy gałąź jednoznacznie
        // nazywa tę samą tabelę.
        var first = branches[0];
        // Maps each of the first branch's aliases to its table, plus the first branch's owner and
        // the table name itself, so owner references in the predicate can be translated too.
        var canonical = new Dictionary<string, string>(first.RelationTables, StringComparer.OrdinalIgnoreCase)
        { [first.OriginalOwner] = table, [table] = table };
        var current = branch.RelationTables;
        var reference = new List<(string Alias, string Expression)>();
        var nextAlias = 0;
        foreach (var binding in canonical)
        {
            var targetsFirst = binding.Key.Equals(table, StringComparison.OrdinalIgnoreCase) ||
                binding.Key.Equals(first.OriginalOwner, StringComparison.OrdinalIgnoreCase) ||
                binding.Key.Equals(first.SqlOwner, StringComparison.OrdinalIgnoreCase);
            // References to the first branch's owner map to this branch's owner; otherwise the
            // same alias naming the same table is kept, and failing that every other alias of this
            // branch naming that table is a candidate.
            var aliases = targetsFirst
                ? new[] { branch.SqlOwner }
                : current.TryGetValue(binding.Key, out var currentTable) &&
                    currentTable.Equals(binding.Value, StringComparison.OrdinalIgnoreCase)
                    ? new[] { binding.Key }
                    : current.Where(pair => pair.Value.Equals(binding.Value, StringComparison.OrdinalIgnoreCase) &&
                        pair.Key != branch.SqlOwner).Select(pair => pair.Key).ToArray();
            // "__g5_union_reference_n" is just a candidate, not a reserved word; the
            // predicate may already contain that spelling, so the bridge is extended
            // with underscores until it is unique. Its reference is retained only when
            // the predicate actually names this owner.
            var bridge = "__g5_union_reference_";
            var unique = bridge + nextAlias++;
            for (; predicate.Contains(unique, StringComparison.OrdinalIgnoreCase); unique += "_") {}
            // Bindings are first replaced by placeholders and only afterwards by real aliases, so
            // an alias written in by one binding is not rewritten again by a later binding.
            var rewritten = SourceRawOwnerAlias.Rewrite(predicate, binding.Key, unique, false);
            // A binding the predicate never mentions is skipped, so ambiguous candidates only fail
            // when that alias is actually used.
            if (rewritten == predicate) continue;
            if (aliases.Length != 1)
                throw Bad("Nie można jednoznacznie przenieść warunku panelu do każdej gałęzi UNION. Alias: " + binding.Key + ".");
            predicate = rewritten;
            reference.Add((unique, aliases[0]));
        }
        foreach (var relation in reference)
            predicate = SourceRawOwnerAlias.Rewrite(predicate, relation.Alias, relation.Expression, false);
        return predicate;
    }
    /// <summary>
    /// Every validation failure here is reported as HTTP 422 with code list_identity_definition.
    /// </summary>
    private static ApiException Bad(string message) => new(422, "list_identity_definition", message);
}
