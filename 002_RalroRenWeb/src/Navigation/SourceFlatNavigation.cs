/*
 * Validates a list query that maps rows to a branch table and rebuilds it around a chosen
 * projection. Read checks the source SQL and keeps its FROM tail, the parsed SELECT outputs, the
 * mapped table and the aliases of joined source tables. Membership and Project then reassemble
 * SELECT statements from that state through Build, which passes them back through
 * SourceReadTableQuery.Create. In runtime mode, Project appends one id column per joined alias,
 * under the same names that TieBreakers reports.
 */
using System.Collections;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

internal sealed class SourceFlatNavigation
{ private static readonly Regex Reference = new(
        @"\A(?:[A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Captures a trailing "AS name" alias, optionally backquoted, at the end of an expression.
    /// </summary>
    private static readonly Regex Alias = new(
        @"\s+AS\s+`?(?<name>[A-Za-z_][A-Za-z0-9_]*)`?\s*\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Flags subqueries and aggregate calls, which cannot be used in a flat per-row projection.
    /// </summary>
    private static readonly Regex NonScalar = new(
        @"\bSELECT\b|\b(?:SUM|MIN|MAX|AVG|COUNT|GROUP_CONCAT)\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private readonly string from;
    private readonly string tables;
    private readonly Output[] outputs;
    private readonly string table;
    private readonly string mappedTable;
    private readonly IReadOnlyList<string> cartesianAliases;

    /// <summary>
    /// Yields one name per distinct alias, with the mapped table last. For cartesian aliases ["b"]
    /// and mapped table "a", it gives g5_flat_order_0 and g5_flat_order_1, matching the runtime
    /// columns that Project adds.
    /// </summary>
    internal string[] TieBreakers =>
        [.. cartesianAliases.Append(mappedTable).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select((_, index) => "g5_flat_order_" + index)];

    private SourceFlatNavigation(string table, string tables, string from, Output[] outputs, string mappedTable,
        IReadOnlyList<string> cartesianAliases)
    { this.table = table; this.tables = tables; this.from = from; this.outputs = outputs; this.mappedTable = mappedTable;
        this.cartesianAliases = cartesianAliases; }

    /// <summary>
    /// Requires non-blank query and tableoddzial attributes, and fieldid must be absent, "id", or
    /// "&lt;table&gt;.id".
    /// </summary>
    internal static bool Requested(IReadOnlyDictionary<string, string> attributes)
    {
        string field = attributes.GetValueOrDefault("fieldid", "id");
        return !string.IsNullOrWhiteSpace(attributes.GetValueOrDefault("query"))
            && !string.IsNullOrWhiteSpace(attributes.GetValueOrDefault("tableoddzial"))
            && (field.Equals("id", StringComparison.OrdinalIgnoreCase)
                || field.Equals(attributes.GetValueOrDefault("table") + ".id", StringComparison.OrdinalIgnoreCase));
    }

    internal static SourceFlatNavigation Read(IReadOnlyDictionary<string, string> attributes)
    {
        string table = attributes["table"];
        Dictionary<string, string> definition = new(attributes, StringComparer.OrdinalIgnoreCase);
        SourceReadTableQuery.NormalizeNativeFromList(definition);
        SourceBranchFilter.RequireFlatRead(definition);
        SourceReadTableQuery verified = SourceReadTableQuery.Create(definition, []);
        // The owner's SQL alias must be the physical table name itself, so that table + ".id"
        // refers to the owner row.
        SourceRawOwnerAlias.Owner owner = SourceRawOwnerAlias.Normalize(verified.Sql, table);
        if (!owner.SqlAlias.Equals(table, StringComparison.OrdinalIgnoreCase))
            throw SourceBranchFilter.Invalid("Lista wymaga fizycznego właściciela w pierwszym FROM.");
        IReadOnlyList<(string Word, int Position)> words = SourceReadTableQuery.TopLevel(verified.Sql);
        int from = words.First(word => word.Word == "FROM").Position;
        // The text between the first six characters and the top-level FROM is treated as the
        // projection list. An own ORDER BY or an aggregate in it is rejected.
        if (words.Any(word => word.Word == "ORDER") || NonScalar.IsMatch(verified.Sql[6..from]))
            throw SourceBranchFilter.Invalid("Lista z mapowaniem oddziału wymaga projekcji bez agregatów i własnego ORDER BY.");
        Output[] outputs = SourceReadTableQuery.SplitProjection(verified.Sql[6..from]).Select(expression => ReadOutput(table, expression)).ToArray();
        if (!outputs.Any(output => output.Name.Equals("id", StringComparison.OrdinalIgnoreCase)
                && output.Expression.Equals(table + ".id", StringComparison.OrdinalIgnoreCase)))
            throw SourceBranchFilter.Invalid("SELECT musi zwrócić fizyczny identyfikator " + table + ".id.");
        IReadOnlyDictionary<string, string> bindings = SourceRawOwnerAlias.BindingTables(verified.Sql);
        // The first entry of the comma-separated table list is skipped. Bound aliases whose table
        // is one of the remaining entries become cartesian aliases.
        HashSet<string> sources = definition["table"].Split(',').Skip(1).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new(table, definition["table"], verified.Sql[from..], outputs, attributes["tableoddzial"],
            [.. bindings.Where(pair => sources.Contains(pair.Value)).Select(pair => pair.Key)]);
    }

    internal SourceReadTableQuery Membership(string predicate)
        => Build([new("id", table + ".id")], predicate);

    internal (SourceReadTableQuery Query, string[] Physical) Project(
        IReadOnlyList<LegacyFormShowTableColumn> columns, IEnumerable<string> physical, string extraFields,
        string predicate = null, bool runtime = false)
    { var projection = new Dictionary<string, Output>(StringComparer.OrdinalIgnoreCase);
        var consumed = new HashSet<Output>();
        void Add(Output output) {
            if (NonScalar.IsMatch(output.Expression))
                throw SourceBranchFilter.Invalid("Kolumna " + output.Name + " wymaga niezależnego SELECT lub agregatu.");
            if (!projection.TryAdd(output.Name, output) && projection[output.Name].Expression != output.Expression)
                throw SourceBranchFilter.Invalid("Powtórzona nazwa projekcji listy: " + output.Name + ".");
        }
        Add(new("id", table + ".id"));
        foreach (LegacyFormShowTableColumn column in columns) {
            string expression = column.Attributes["sql"];
            bool physicalColumn = column.SourceIdentity.StartsWith("field/", StringComparison.Ordinal);
            string sourceName = physicalColumn ? column.SourceIdentity[6..] : column.Name;
            // A column is matched to a source output by identical expression first, then by column
            // name, or by its source name without a leading '@'.
            Output source = outputs.FirstOrDefault(output => output.Expression.Equals(expression, StringComparison.OrdinalIgnoreCase))
                ?? outputs.FirstOrDefault(output => output.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase)
                    || output.Name.Equals(sourceName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
            // A matched source is marked consumed even for image columns, so it is not appended
            // again as a leftover output.
            if (source != null) consumed.Add(source);
            if (column.Editor == "image") Add(new(column.Name, "NULL"));
            else if (source != null) Add(source with { Name = column.Name });
            else if (physicalColumn && expression != "NULL")
                throw SourceBranchFilter.Invalid("Brak kolumny " + sourceName + " w źródłowym SELECT.");
            else Add(new(column.Name, expression));
        }
        // Source outputs that no column claimed are kept, so that the original SELECT still yields
        // all its values.
        foreach (Output output in outputs.Where(output => !consumed.Contains(output))) Add(output);
        foreach (string expression in SourceReadTableQuery.SplitProjection(extraFields)) {
            Output output = ReadOutput(table, expression);
            if (!projection.ContainsKey(output.Name)) Add(output); }
        // Requested physical columns not yet projected are read directly from the owner table.
        foreach (string name in physical) if (!projection.ContainsKey(name)) Add(new(name, table + "." + name));
        List<string> order = [];
        if (runtime) foreach (string alias in cartesianAliases.Append(mappedTable).Distinct(StringComparer.OrdinalIgnoreCase)) {
            string name = "g5_flat_order_" + order.Count;
            Add(new(name, alias + ".id"));
            order.Add(name);
        }
        // The returned name list excludes the runtime tie-breaker columns.
        return (Build(projection.Values, predicate ?? ""), [.. projection.Keys.Except(order)]);
    }

    private SourceReadTableQuery Build(IEnumerable<Output> projection, string predicate)
    { string select = string.Join(',', projection.Select(output => output.Expression + " AS " + DatabaseSession.Identifier(output.Name)));
        return SourceReadTableQuery.Create(new Dictionary<string, string>
            { ["table"] = tables, ["query"] = "SELECT " + select + " " + from, ["where"] = predicate }, []); }

    private static Output ReadOutput(string table, string expression)
    { Match alias = Alias.Match(expression);
        if (alias.Success) return new(alias.Groups["name"].Value, expression[..alias.Index].Trim());
        if (!Reference.IsMatch(expression))
            throw SourceBranchFilter.Invalid("Wyrażenie źródłowego SELECT wymaga jawnego aliasu AS.");
        // Unqualified references are qualified with the owner table. For example, "nazwa" becomes
        // "<table>.nazwa", and its output name comes from NavigationColumnIdentity.
        string physical = expression.Contains('.') ? expression : table + "." + expression;
        return new(NavigationColumnIdentity.Output(table, physical), physical); }

    private sealed record Output(string Name, string Expression);
}
