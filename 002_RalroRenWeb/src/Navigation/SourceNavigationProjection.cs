using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>
/// The read view of a source list: the SELECT built from its query element and fields, with the
/// native row key (fieldid), the branch-mapped flat read (tableoddzial) or the time-progress
/// columns when the XML declares them. A list of plain physical columns needs none and reads its
/// table directly, so Read gives null for it.
/// </summary>
public sealed class SourceNavigationProjection
{
    private static readonly Regex OutputAlias = new(@"\s+AS\s+`?(?<name>[A-Za-z_][A-Za-z0-9_.]*)`?\s*\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex JoinKey = new(@"\A(?:dynamic)?leftjoin[0-9]*\z", RegexOptions.CultureInvariant);
    private static readonly Regex Reference = new(@"\A(?:[A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*\z",
        RegexOptions.CultureInvariant);

    private readonly string table;
    private readonly IReadOnlyDictionary<string, string> attributes;
    private readonly IReadOnlyList<LegacyFormShowTableColumn> columns;
    private readonly SourceShowProjection show;

    private SourceNavigationProjection(string table, IReadOnlyDictionary<string, string> attributes,
        IReadOnlyList<LegacyFormShowTableColumn> columns, SourceShowProjection show, SourceReadTableQuery query,
        IReadOnlyList<string> outputNames)
    {
        this.table = table;
        this.attributes = attributes;
        this.columns = columns;
        this.show = show;
        Query = query;
        OutputNames = outputNames;
    }

    /// <summary>The validated SELECT as declared; Tables lists every table it reads.</summary>
    internal SourceReadTableQuery Query { get; private init; }
    internal SourceListIdentity? NativeIdentity { get; private init; }
    internal SourceFlatNavigation? FlatNavigation { get; private init; }
    /// <summary>Result columns the declared SELECT gives, under the names the list reads.</summary>
    internal IReadOnlyList<string> OutputNames { get; private init; }
    /// <summary>OutputNames plus the hidden native row key that a raw projection adds.</summary>
    internal IReadOnlyList<string> ReadOutputNames => NativeIdentity?.RawProjection is null
        ? OutputNames : [.. OutputNames.Append(SourceListIdentity.RowColumn).Distinct(StringComparer.OrdinalIgnoreCase)];
    /// <summary>Source reference ("table.column", show token) to the result column that carries it.</summary>
    internal IReadOnlyDictionary<string, string> Aliases { get; private init; } = new Dictionary<string, string>();
    /// <summary>Time-progress columns by result name; they are computed after the read.</summary>
    internal IReadOnlyDictionary<string, SourceDateProgress> DateProgress { get; private init; } =
        new Dictionary<string, SourceDateProgress>();
    /// <summary>
    /// The query attributes with a comma list of tables in the native FROM rewritten to CROSS
    /// JOINs and all of them named in table; null when the query has no such list.
    /// </summary>
    internal IReadOnlyDictionary<string, string>? GroupedFilterAttributes { get; private init; }

    /// <summary>The show templates of the fields and the hidden columns they read.</summary>
    internal SourceShowProjection? ShowProjection => show;

    internal static SourceNavigationProjection? Read(XElement item) => Read(item, "");

    internal static SourceNavigationProjection? Read(XElement item, string module)
    {
        var query = item.Element("query");
        var declared = query?.Attributes().ToDictionary(attribute => attribute.Name.LocalName,
            attribute => attribute.Value, StringComparer.Ordinal);
        var table = declared?.GetValueOrDefault("table")?.Split(',')[0].Trim();
        if (declared is null || !FormCatalog.ValidIdentifier(table)) return null;
        var columns = new List<LegacyFormShowTableColumn>();
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var progress = new Dictionary<string, SourceDateProgress>(StringComparer.OrdinalIgnoreCase);
        void Add(string identity, string name, string sql, XElement? field, IReadOnlyDictionary<string, string> values)
        {
            if (columns.Any(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return;
            var editor = (string?)field?.Attribute("mtype") ?? (string?)field?.Attribute("type") ?? "text";
            columns.Add(new LegacyFormShowTableColumn(identity, name, (string?)field?.Attribute("caption") ?? name,
                columns.Count, (string?)field?.Attribute("type") ?? "text", editor,
                new Dictionary<string, string>(values, StringComparer.Ordinal) { ["sql"] = sql }));
        }
        foreach (var field in item.Elements("field"))
        {
            var name = ((string?)field.Attribute("name") ?? "").Trim();
            var values = field.Attributes().ToDictionary(attribute => attribute.Name.LocalName,
                attribute => attribute.Value, StringComparer.Ordinal);
            var output = NavigationColumnIdentity.Output(table, name);
            var editor = (string?)field.Attribute("mtype") ?? "";
            // A time-progress field reads its dates and is computed after the read.
            if (SourceDateProgress.ParseNavigation(output, editor) is { } dates)
            {
                progress[output] = dates;
                foreach (var dependency in dates.Dependencies)
                {
                    var physical = dependency.Contains('.') ? dependency : table + "." + dependency;
                    var dependencyOutput = NavigationColumnIdentity.Output(table, physical);
                    aliases.TryAdd(dependency, dependencyOutput);
                    Add("field/" + dependencyOutput, dependencyOutput, physical, null, new Dictionary<string, string>());
                }
                continue;
            }
            if (field.Attribute("sql") is { } sql && !string.IsNullOrWhiteSpace(sql.Value) && FormCatalog.ValidIdentifier(output))
            {
                Add("sql/" + output, output, sql.Value.Trim(), field, values);
                continue;
            }
            // Only a column or table.column reads a value; buttons and labels have none.
            if (!Reference.IsMatch(name)) continue;
            var qualified = name.Contains('.') ? name : table + "." + name;
            aliases.TryAdd(qualified, output);
            Add("field/" + output, output, qualified, field, values);
        }
        var extended = declared.Keys.Any(key => key is "query" or "getfields" or "groupby" or "having" or "tableoddzial"
            || JoinKey.IsMatch(key))
            || declared.TryGetValue("fieldid", out var fieldId) && !fieldId.Trim().Equals("id", StringComparison.OrdinalIgnoreCase)
                && !fieldId.Trim().Equals(table + ".id", StringComparison.OrdinalIgnoreCase)
            || columns.Any(column => column.SourceIdentity.StartsWith("sql/", StringComparison.Ordinal)
                || column.Name.Contains('.'))
            || progress.Count > 0
            || columns.Any(column => SourceShowProjection.HasTokens(column.Attributes.GetValueOrDefault("show")));
        if (!extended) return null;
        var show = SourceShowProjection.Read(table, declared, columns, false);
        foreach (var pair in show.Aliases) aliases.TryAdd(pair.Key, pair.Value);
        var normalized = new Dictionary<string, string>(declared, StringComparer.Ordinal);
        SourceReadTableQuery.NormalizeNativeFromList(normalized);
        var grouped = normalized["table"] != declared["table"] ? normalized : null;
        if (SourceFlatNavigation.Requested(declared))
        {
            var flat = SourceFlatNavigation.Read(declared);
            var (flatQuery, flatNames) = flat.Project(columns, [], declared.GetValueOrDefault("getfields", ""));
            return new SourceNavigationProjection(table, declared, columns, show, flatQuery, flatNames)
            {
                FlatNavigation = flat, Aliases = aliases, DateProgress = progress, GroupedFilterAttributes = grouped
            };
        }
        var identity = SourceListIdentity.Read(table, declared);
        if (identity?.RawProjection is { } raw)
        {
            return new SourceNavigationProjection(table, declared, columns, show, raw.ReadQuery, raw.OutputNames)
            {
                NativeIdentity = identity, Aliases = aliases, DateProgress = progress, GroupedFilterAttributes = grouped
            };
        }
        var read = SourceReadTableQuery.Create(grouped ?? declared, columns);
        return new SourceNavigationProjection(table, grouped ?? declared, columns, show, read, Outputs(read.Sql))
        {
            NativeIdentity = identity, Aliases = aliases, DateProgress = progress, GroupedFilterAttributes = grouped
        };
    }

    /// <summary>
    /// A result column that only a show template reads is denied when every field whose template
    /// reads it is denied.
    /// </summary>
    internal IEnumerable<string> DeniedShowColumns(IReadOnlySet<string> denied) => show.Denied(denied);

    /// <summary>
    /// Matches a UNION projection's keys to the physical columns of the table; any other projection
    /// stays as it is.
    /// </summary>
    internal SourceNavigationProjection ResolveSchema(IReadOnlyList<string> names)
    {
        if (NativeIdentity?.RawProjection?.NeedsPhysicalSchema != true) return this;
        var identity = NativeIdentity.WithSchema(names);
        return new SourceNavigationProjection(table, attributes, columns, show, identity.RawProjection!.ReadQuery,
            identity.RawProjection.OutputNames)
        {
            NativeIdentity = identity, FlatNavigation = FlatNavigation, Aliases = Aliases, DateProgress = DateProgress,
            GroupedFilterAttributes = GroupedFilterAttributes
        };
    }

    /// <summary>
    /// The SELECT a list read runs: the declared columns plus every physical column of the table
    /// not already read, each under its own name, with the branch filter in its WHERE. A join to a
    /// table the database lacks is left out and its columns read NULL.
    /// </summary>
    internal (SourceReadTableQuery Query, IReadOnlyDictionary<string, string> Aliases) ForSchema(
        IEnumerable<string> physical, IReadOnlySet<string> available, string? branchFilter = null)
    {
        var names = physical.ToArray();
        if (FlatNavigation is not null)
            return (FlatNavigation.Project(columns, names, attributes.GetValueOrDefault("getfields", ""),
                branchFilter, true).Query, Aliases);
        if (NativeIdentity?.RawProjection is { } raw)
        {
            var query = raw.ForSchema(names);
            return (string.IsNullOrWhiteSpace(branchFilter) ? query
                : query with { Sql = SourceReadTableQuery.AddWhere(query.Sql, branchFilter) }, Aliases);
        }
        var definition = new Dictionary<string, string>(attributes, StringComparer.Ordinal);
        var missing = SourceReadTableQuery.DeclaredJoins(attributes)
            .Where(join => !available.Contains(join.Table)).ToArray();
        foreach (var join in missing) definition.Remove(join.Key);
        var read = columns.Select(column => missing.Any(join =>
                column.Attributes["sql"].Contains(join.Alias + ".", StringComparison.OrdinalIgnoreCase))
            ? column with { Attributes = new Dictionary<string, string>(column.Attributes) { ["sql"] = "NULL" } }
            : column).ToList();
        foreach (var name in names.Where(name => !read.Any(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))))
            read.Add(new LegacyFormShowTableColumn("field/" + name, name, name, read.Count, "varchar", "text",
                new Dictionary<string, string> { ["sql"] = table + "." + name }));
        if (!string.IsNullOrWhiteSpace(branchFilter))
            definition["where"] = string.IsNullOrWhiteSpace(definition.GetValueOrDefault("where"))
                ? branchFilter : "(" + definition["where"] + ") AND (" + branchFilter + ")";
        return (SourceReadTableQuery.Create(definition, read), Aliases);
    }

    /// <summary>Result names of a SELECT: the AS alias, else the column of a plain reference.</summary>
    private static IReadOnlyList<string> Outputs(string sql)
    {
        var from = SourceReadTableQuery.TopLevel(sql).First(word => word.Text == "FROM").Position;
        return [.. SourceReadTableQuery.SplitProjection(sql[6..from]).Select(expression =>
        {
            var alias = OutputAlias.Match(expression);
            return alias.Success ? alias.Groups["name"].Value : expression.Trim().Split('.')[^1].Trim('`');
        }).Distinct(StringComparer.OrdinalIgnoreCase)];
    }
}
