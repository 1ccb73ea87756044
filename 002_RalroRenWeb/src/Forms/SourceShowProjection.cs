/*
 * Resolves :column: placeholders in the show templates of list columns into the result columns
 * they read, and adds hidden source columns for placeholders that no listed column supplies. Read
 * builds the projection once from the table name, the source query settings and the columns. It
 * records an alias for each placeholder and, for each output column, the columns whose templates
 * depend on it. JoinedQuery then widens getfields so those extra values are selected, and Validate
 * checks that a result contains each output that is still needed. Denied and ReadableText split
 * the outputs by whether all of their dependent columns are denied.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal sealed record SourceShowProjection(
    IReadOnlyList<LegacyFormShowTableColumn> Columns,
    IReadOnlyDictionary<string, string> Aliases,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Owners)
{
    /// <summary>
    /// Matches a placeholder such as :status: or :customer.name:, with at most one dot; group 1 is
    /// the name without the colons.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Tokens =
        new(@":([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?):",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    internal static bool HasTokens(string? value) => value is not null && Tokens.IsMatch(value);

    internal static SourceShowProjection Read(string table,
        IReadOnlyDictionary<string, string> query,
        IReadOnlyList<LegacyFormShowTableColumn> columns,
        bool physicalOwner)
    {
        // Working copy of the columns; synthetic hidden columns are appended to it while the
        // original list is still used for matching.
        var source = columns.ToList();
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var owners = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // If no show attribute contains a placeholder, the columns come back unchanged with empty
        // aliases and owners.
        if (!columns.Any(column => HasTokens(
                column.Attributes.GetValueOrDefault("show")))) return new(columns, aliases,
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase));
        var hasCanonicalQuery = !string.IsNullOrWhiteSpace(
            query.GetValueOrDefault("query"));
        var projectedSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each output name in getfields to its source expression: "s.code AS status" gives
        // status → s.code, and a bare "orders.title" gives title → orders.title. When a name
        // repeats, the first entry wins through TryAdd.
        foreach (var field in SourceReadTableQuery.SplitProjection(
                     query.GetValueOrDefault("getfields", "")))
        {
            var alias = System.Text.RegularExpressions.Regex.Match(
                    field,
                    @"\s+AS\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            var bare = System.Text.RegularExpressions.Regex.Match(
                    field,
                    @"\A(?:(?<table>[A-Za-z_][A-Za-z0-9_]*)\.)?(?<name>[A-Za-z_][A-Za-z0-9_]*)\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (alias.Success)
                projectedSources.TryAdd(alias.Groups["name"].Value,
                    field[..alias.Index].Trim());
            else if (bare.Success)
                projectedSources.TryAdd(bare.Groups["name"].Value, field);
        }
        foreach (var column in columns)
        {
            foreach (System.Text.RegularExpressions.Match token in Tokens.Matches(
                         column.Attributes.GetValueOrDefault("show", "")))
            {
                var physical = token.Groups[1].Value;
                // Bare names get the source table as a prefix, so with table orders, status
                // becomes orders.status.
                string Qualify(string name) => name.Contains('.') ? name : table + "." + name;
                var physicalName = Qualify(physical);
        // Records that owner's template needs output. Each owner is added once, ignoring case, and
        // creating more than 128 distinct outputs raises a 422 error.
        void Track(string output, string owner)
        {
            if (!owners.TryGetValue(output, out var list))
            {
                if (owners.Count >= 128)
                    throw new ApiException(422, "show_dependency_limit",
                        "Szablony show wymagają więcej niż 128 dodatkowych kolumn.");
                owners.Add(output, list = []);
            }
            if (!list.Contains(owner, StringComparer.OrdinalIgnoreCase)) list.Add(owner);
        }
                var attributeName = column.Attributes.GetValueOrDefault("name", column.Name);
                // A placeholder names the column itself when it equals the column's name attribute
                // or that name's last dotted segment.
                var isOwnColumn = physical.Equals(attributeName, StringComparison.OrdinalIgnoreCase) ||
                                  physical.Equals(attributeName.Split('.').Last(), StringComparison.OrdinalIgnoreCase);
                if (isOwnColumn)
                {
                    // Only text columns are tracked, and the key drops the source table prefix, so
                    // orders.title is stored as title.
                    if (Text(column)) Track(column.Name.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase)
                        ? column.Name[(table.Length + 1)..] : column.Name, column.Name);
                    continue;
                }
                // Other columns match when their qualified name or their sql attribute equals the
                // qualified placeholder.
                var matches = columns.Where(candidate =>
                    Qualify(candidate.Attributes.GetValueOrDefault("name", candidate.Name))
                        .Equals(physicalName, StringComparison.OrdinalIgnoreCase) ||
                    candidate.Attributes.GetValueOrDefault("sql", "")
                    .Equals(physicalName, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length == 1)
                {
                    aliases.TryAdd(physical, matches[0].Name);
                    if (Text(matches[0])) Track(matches[0].Name.StartsWith(
                        table + ".",
                        StringComparison.OrdinalIgnoreCase)
                        ? matches[0].Name[(table.Length + 1)..] : matches[0].Name, column.Name);
                    continue;
                }
                // An ambiguous placeholder gets no alias, no owner and no synthetic column.
                if (matches.Length > 1) continue;

                var inSource = physicalName.StartsWith(table + ".",
                    StringComparison.OrdinalIgnoreCase);
                var expectedName = physicalName.Split('.').Last();
                // With a custom query, the output is only aliased and tracked; no hidden column is
                // added, and Validate later checks that the query returns it.
                if (hasCanonicalQuery)
                {
                    var output = inSource ? expectedName : physicalName;
                    aliases.TryAdd(physical, output);
                    Track(output, column.Name);
                    continue;
                }

                // For a physical owner, a source-table field that getfields does not name is also
                // only aliased and tracked.
                if (physicalOwner && inSource && !projectedSources.ContainsKey(expectedName))
                {
                    aliases.TryAdd(physical, expectedName);
                    Track(expectedName, column.Name);
                    continue;
                }

                var outputName = inSource ? expectedName : physicalName;
                aliases.TryAdd(physical, outputName);
                if (!owners.TryGetValue(outputName, out var pending))
                {
                    // When a column already has that output name, nothing is added and no owner is
                    // recorded, because the continue skips the pending list.
                    if (source.Any(existing => existing.Name.Equals(outputName,
                            StringComparison.OrdinalIgnoreCase))) continue;
                    if (owners.Count >= 128)
                        throw new ApiException(422, "show_dependency_limit",
                            "Szablony show wymagają więcej niż 128 dodatkowych kolumn.");
                    owners.Add(outputName, pending = []);
                    // Example: table orders, placeholder :status:, getfields "s.code AS status"
                    // gives a hidden column named status whose sql is s.code. Without that
                    // getfields entry, the sql is orders.status.
                    var attributes = new Dictionary<string, string>
                    {
                        ["sql"] = inSource && projectedSources.TryGetValue(expectedName,
                            out var selected) ? selected : physicalName,
                        ["visible"] = "false"
                    };
                    source.Add(new LegacyFormShowTableColumn("show/" + outputName, outputName, outputName,
                        source.Count, "varchar", "text", attributes));
                }
                if (!pending.Contains(column.Name, StringComparer.OrdinalIgnoreCase)) pending.Add(column.Name);
            }
        }
        return new(source, aliases, owners.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value,
            StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the query unchanged when it has a custom query, a groupby or a having clause, or
    /// when there is nothing to add. Otherwise it returns a copy whose getfields has the extra
    /// expressions appended.
    /// </summary>
    internal IReadOnlyDictionary<string, string> JoinedQuery(
        IReadOnlyDictionary<string, string> query)
    {
        if (!string.IsNullOrWhiteSpace(query.GetValueOrDefault("query")) ||
            query.ContainsKey("groupby") || query.ContainsKey("having")) return query;
        var selected = query.GetValueOrDefault("getfields", "");
        var table = query.GetValueOrDefault("table", "");
        static string Value(LegacyFormShowTableColumn column, string key, string fallback) =>
            column.Attributes.GetValueOrDefault(key, fallback);
        // Columns with image, attachment, md5 or password editors never add expressions.
        var extra = Columns.Where(column => column.Editor
                is not ("image" or "b64image" or "attachment" or "md5" or "password"))
            .Select(column =>
            {
                // The source expression is the sql attribute, then the name attribute, then the
                // column name.
                var source = Value(column, "sql", Value(column, "name", column.Name));
                if (column.Attributes.ContainsKey("sql") &&
                    FormCatalog.ValidIdentifier(column.Name) &&
                    !string.IsNullOrWhiteSpace(source))
                            return SourceScalarSql.Expression(source) + " AS " + column.Name;
                // Without sql, only a reference qualified by another table is added. With table
                // orders, customer.name for column cname gives "customer.name AS cname", while
                // orders.x or an unqualified name gives nothing.
                return !System.Text.RegularExpressions.Regex.IsMatch(source,
                           @"\A[A-Za-z_][A-Za-z0-9_]*\.[A-Za-z_][A-Za-z0-9_]*\z") ||
                       source.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase) ? null
                    : FormCatalog.ValidIdentifier(column.Name)
                        ? source + " AS " + column.Name : source;
            }).Where(expression => expression is not null).Select(expression => expression!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (extra.Length == 0) return query;
        var result = new Dictionary<string, string>(query);
        // Existing getfields stay first and the extras follow after a comma; an empty getfields
        // yields only the extras.
        result["getfields"] = string.Join(',', (selected.Length == 0
                ? Array.Empty<string>() : [selected]).Concat(extra));
        return result;
    }

    /// <summary>
    /// Outputs whose dependent columns are all in the denied set.
    /// </summary>
    internal IEnumerable<string> Denied(IReadOnlySet<string> denied) =>
        Owners.Where(pair => pair.Value.All(denied.Contains)).Select(pair => pair.Key);

    /// <summary>
    /// Outputs that are not denied themselves and still have at least one dependent column that is
    /// not denied.
    /// </summary>
    internal IEnumerable<string> ReadableText(IReadOnlySet<string> denied) =>
        Owners.Where(pair => !denied.Contains(pair.Key) &&
                             !pair.Value.All(denied.Contains)).Select(pair => pair.Key);

    private static bool Text(LegacyFormShowTableColumn column) =>
        column.Editor is not ("image" or "b64image" or "attachment") &&
        column.Type.ToLowerInvariant() is "varchar" or "char" or "text" or "tinytext" or "longtext" or
            "mediumtext" or "string";

    internal void Validate(string table, IReadOnlyList<string> columns,
        IReadOnlySet<string> denied)
    {
        // Outputs needed only by denied columns are skipped. The others must appear in the result
        // columns either bare or prefixed with the table, otherwise a 422 error names the
        // dependent columns and the missing column.
        foreach (var output in Owners.Where(pair => !pair.Value.All(denied.Contains)))
            if (!columns.Contains(output.Key, StringComparer.OrdinalIgnoreCase) &&
                !columns.Contains(table + "." + output.Key, StringComparer.OrdinalIgnoreCase))
                throw new ApiException(422, "show_dependency_missing", "Szablon show pola „" +
                    string.Join(", ", output.Value) + "” wymaga kolumny " +
                    (output.Key.Contains('.') ? output.Key : table + "." + output.Key) +
                    ". Nie ma jej w wyniku źródłowej listy/query.");
    }
}
