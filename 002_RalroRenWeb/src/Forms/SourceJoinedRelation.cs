/*
 * Turns a legacy child-table query definition (keys such as table, where, getfields and
 * leftjoin/dynamicleftjoin entries) into a parameterized, identifier-quoted SELECT description
 * that is linked to a parent form by its id. Create validates the definitions, orders the joins so
 * that each ON clause only uses tables already joined, and parses the where clause and projections
 * through SourceRelationPredicate. All of these parses write into one shared list of parameters,
 * field references and context placeholders. At request time, Bind resolves those placeholders
 * against the row id, the user, the branch and the form values. Any shape it cannot prove raises a
 * 422 ApiException, which TryLink turns into null.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Tables holds join aliases after the base table, while Fields and Projections carry the SQL that
/// Create built; Parameters are the statically bound values that Bind copies first.
/// </summary>
public sealed record SourceJoinedRelation(
    string Table,
    IReadOnlyList<string> Tables,
    string Joins,
    string Predicate,
    IReadOnlyList<(string Name, object Value)> Parameters,
    IReadOnlyList<(string Alias, string Sql)> Fields,
    IReadOnlyList<(string Alias, string Sql)> Projections)
{
    /// <summary>
    /// Matches either `:name:` (optionally prefixed by `$`, which marks a guarded name) or the
    /// literal `%idu%` / `%idod%`; names may contain dots, as in form.id.
    /// </summary>
    private static readonly Regex ContextToken = new(@"\$?:(?<name>[A-Za-z_][A-Za-z0-9_.]*):|%(?<identity>idu|idod)%",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Template is the raw text in which tokens are substituted; when Numeric is true, Bind
    /// requires the substituted text to parse as a decimal.
    /// </summary>
    public sealed record ContextParameter(string Name, string Template, bool Numeric);

    public IReadOnlyList<ContextParameter> ContextParameters { get; init; } = [];
    public IReadOnlyList<string> UnqualifiedFields { get; init; } = [];
    /// <summary>
    /// Create fills this with the map from each join alias to its real table name, with the base
    /// table mapped to itself.
    /// </summary>
    public IReadOnlyDictionary<string, string> FromScopes { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// True when the where clause referenced the parent; Create only allows that when the predicate
    /// parse also reports Bound.
    /// </summary>
    public bool HasParentParameters { get; init; }

    /// <summary>
    /// Resolves each ContextParameter into a value, keeping the Parameters order first. For
    /// example, template ":kwota:" with values {kwota: "-12.5"} and Numeric set binds decimal
    /// -12.5, while "1,5" fails with child_context_invalid.
    /// </summary>
    public IReadOnlyList<(string Name, object Value)> Bind(string id,
        IReadOnlyDictionary<string, string>? values = null, string? userId = null, string? branchId = null,
        IReadOnlySet<string>? nullableNumericFields = null, long? privateDraftRelation = null)
    {
        // The static parameters are copied so the record's own list is never mutated across calls.
        var bound = new List<(string Name, object Value)>(Parameters);
        foreach (var parameter in ContextParameters)
        {
            // An id of "0" means no saved parent row. A template that is exactly one id-like token
            // then binds the negative privateDraftRelation if one is given, and otherwise DBNull.
            var exactParent = ContextToken.Match(parameter.Template);
            if (id == "0" && exactParent.Success && exactParent.Length == parameter.Template.Length &&
                exactParent.Groups["name"].Value.ToLowerInvariant() is "id" or "relid" or "form.id")
            {
                bound.Add((parameter.Name, privateDraftRelation is < 0 ? privateDraftRelation.Value : DBNull.Value));
                continue;
            }

            // A numeric placeholder whose form value is present but empty binds NULL only when the
            // caller lists it in nullableNumericFields; otherwise the empty string later fails the
            // decimal parse.
            var numericField = NumericContextField(parameter);
            if (numericField is not null && nullableNumericFields?.Contains(numericField) == true &&
                values?.TryGetValue(numericField, out var emptyField) == true && string.IsNullOrEmpty(emptyField))
            {
                bound.Add((parameter.Name, DBNull.Value));
                continue;
            }
            // Every token in the template is replaced, so a template can mix literal text with
            // several tokens; a missing user, branch or form value throws child_context_missing.
            var raw = ContextToken.Replace(parameter.Template, match =>
            {
                var n = (match.Groups["name"].Success ? match.Groups["name"].Value : match.Groups["identity"].Value).ToLowerInvariant();
                if (n is "id" or "relid" or "form.id") return id;
                // `$:idu:` and `$:idod:` are looked up in the form values instead of taking the
                // session user or branch; `%idu%` starts with '%', so it is never guarded.
                var protectedGuard = match.Value[0] == '$';
                if (n == "login_id" || (n == "idu" && !protectedGuard)) return userId ?? throw Missing(n);
                if (n == "oddzial_id" || (n == "idod" && !protectedGuard)) return branchId ?? throw Missing(n);
                // Token names are lower-cased before the lookup, so values must be keyed so that a
                // lower-case name finds them.
                if (values is null || !values.TryGetValue(n, out var value)) throw Missing(n);
                return value ?? "";
            });
            // Substituted text longer than 500000 characters is rejected with the same
            // missing-context error.
            if (raw.Length > 500000) throw Missing("limit wartości");
            // Only a leading sign and a decimal point are allowed, with no thousands separators,
            // exponent or surrounding whitespace, parsed in the invariant culture.
            if (parameter.Numeric)
                if (!decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var number))
                    throw new ApiException(422, "child_context_invalid",
                        "Źródłowy parametr poza literałem SQL wymaga liczby.");
                else bound.Add((parameter.Name, number));
            else bound.Add((parameter.Name, raw));
        }

        return bound;
    }

    /// <summary>
    /// Lists the form fields behind numeric placeholders whose submitted value exists but is empty,
    /// compared case-insensitively; this is the kind of set that Bind accepts as
    /// nullableNumericFields.
    /// </summary>
    internal IReadOnlySet<string> EmptyNumericFields(IReadOnlyDictionary<string, string> values)
        => ContextParameters.Select(NumericContextField).OfType<string>().Where(name =>
            values.TryGetValue(name, out var value) && string.IsNullOrEmpty(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a form-field name only for a numeric template that is exactly one `:name:` token
    /// (not `%…%`) and that names no row, user or branch context; otherwise it returns null.
    /// </summary>
    private static string? NumericContextField(ContextParameter parameter)
    {
        if (!parameter.Numeric) return null;
        var match = ContextToken.Match(parameter.Template);
        if (!match.Success || match.Length != parameter.Template.Length || !match.Groups["name"].Success) return null;
        var name = match.Groups["name"].Value.ToLowerInvariant();
        // This mirrors the substitution rules in Bind, so `$:idu:` counts as a form field while
        // `:idu:` counts as session context.
        var localContext = name is "id" or "relid" or "form.id" or "login_id" or "oddzial_id"
            || (name is "idu" or "idod" && match.Value[0] != '$');
        return localContext ? null : name;
    }

    private static ApiException Missing(string name)
        => new(422, "child_context_missing", $"Brakuje wartości parametru powiązania formularza: {name}.");

    public IReadOnlyList<(string Parent, string Field)> ParentFields { get; init; } = [];
    /// <summary>
    /// ParentComparisons keep the parser's column SQL and optional text parameter; ParentFields
    /// reduces them to distinct (table, field) pairs.
    /// </summary>
    internal IReadOnlyList<ParentComparison> ParentComparisons { get; init; } = [];
    internal sealed record ParentComparison(string Table, string Field, string? TextParameter, string ColumnSql);

    /// <summary>Creates the legacy relation only when tame XML proves rows are scoped to the parent draft.</summary>
    public static LegacyParentLink? TryLink(string parent, IReadOnlyDictionary<string, string> query)
    {
        // Every rejection path in Create throws ApiException, so any unsupported definition yields
        // null here instead of an error.
        try { return Create(parent, query); }
        catch (ApiException) { return null; }
    }
    internal static bool ProvesDraftScope(string table, string field, string predicate, IReadOnlyList<string> aliases)
    {
        // Parses the predicate in a mode given the (table, field) target and reports only whether
        // the parser found it Bound; a parse error counts as not proven.
        try { return new SourceRelationPredicate(predicate, aliases, table, [], [], [], (table, field), false).Parse().Bound; }
        catch (ApiException) { return false; }
    }
    public static LegacyParentLink Create(string parent, IReadOnlyDictionary<string, string> query) => Create(parent, query, false);

    /// <summary>
    /// The parses share the parameters, output and context lists, so parameter names and field
    /// references accumulate across joins, the where clause and projections in that order.
    /// </summary>
    internal static LegacyParentLink Create(string parent, IReadOnlyDictionary<string, string> query, bool exactParent)
    {
        var table = query.GetValueOrDefault("table", "");
        // A non-blank query, having or groupby key makes the whole definition unsupported, even
        // when the table is valid.
        if (!FormCatalog.ValidIdentifier(parent) || !FormCatalog.ValidIdentifier(table) ||
            query.Any(p => p.Key is "query" or "having" or "groupby" && !string.IsNullOrWhiteSpace(p.Value)))
            throw Unsupported();
        var tables = new List<string> { table };
        var joins = new List<string>();
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal) { [table] = table };
        var output = new List<(string Table, string Field)>();
        var parameters = new List<(string Name, object Value)>();
        var context = new List<ContextParameter>();
        // This text collects every place a dynamic join's alias may be referenced; predicates of
        // included joins are appended later, so joins can pull in further joins.
        var text = query.GetValueOrDefault("where", "") + "," + query.GetValueOrDefault("getfields", "");
        // A value such as "osoby o#o.id=t.osoba_id" splits into names [osoby, o] and ON text
        // "o.id=t.osoba_id". The last name is the alias, or the table itself when no alias is
        // given.
        var definitions = query.Where(p => Regex.IsMatch(p.Key, @"^(?:dynamic)?leftjoin[0-9]*$") && !string.IsNullOrWhiteSpace(p.Value))
            .Select(join =>
            {
                var separator = join.Value.Split('#');
                var relation = separator[0].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (separator.Length != 2 || relation.Length is < 1 or > 2 || relation.Any(name => !FormCatalog.ValidIdentifier(name)))
                    throw Unsupported();
                return (join.Key, Names: relation, Predicate: separator[1]);
            }).ToArray();
        // At most 31 joins are allowed, and aliases must be unique so that each alias identifies
        // one join.
        if (definitions.Length > 31 || definitions.Select(join => join.Names[^1]).Distinct(StringComparer.Ordinal).Count() != definitions.Length)
            throw Unsupported();
        var included = new HashSet<string>(StringComparer.Ordinal);
        // Running definitions.Length+1 passes reaches a fixed point. Each pass can include a
        // dynamic join that is referenced only by the predicate of a join included in the previous
        // pass.
        for (var repetition = 0; repetition <= definitions.Length; repetition++)
            foreach (var join in definitions)
                if (!included.Contains(join.Key)) {
                    // Leftjoin1 may be referenced by later XML-selected joins such as dynamicleftjoin2 (old/ouk.htm).
                    if (join.Key.StartsWith("dynamic", StringComparison.Ordinal) &&
                        !Regex.IsMatch(text, @"\b" + Regex.Escape(join.Names[^1]) + @"\."))
                        continue;
                    included.Add(join.Key);
                    text += " " + join.Predicate;
                }

        // Joins are emitted in dependency order: each step takes the first remaining join whose
        // predicate's references to other aliases are all already joined. A cycle, or a reference
        // to an alias that is not joined, leaves index at -1.
        var remaining = definitions.Where(join => included.Contains(join.Key)).ToList();
        while (remaining.Count > 0)
        {
            var index = remaining.FindIndex(candidate => definitions
                .Where(other => other.Names[^1] != candidate.Names[^1] &&
                                Regex.IsMatch(candidate.Predicate, @"\b" + Regex.Escape(other.Names[^1]) + @"\."))
                .All(other => tables.Contains(other.Names[^1])));
            if (index < 0) throw Unsupported();
            var join = remaining[index];
            remaining.RemoveAt(index);
            var names = join.Names;
            // An alias equal to the base table or to an earlier alias is rejected, and the limit
            // of 32 tables includes the base table.
            if (tables.Contains(names[^1]) || tables.Count >= 32) throw Unsupported();
            var earlier = tables.ToArray();
            tables.Add(names[^1]);
            // SQL uses the alias while catalogue checks need the real name, so later lookups
            // translate through this map.
            aliases[names[^1]] = names[0];
            var outputStart = output.Count;
            var joinPredicate = new SourceRelationPredicate(join.Predicate, tables, table, parameters, output, context);
            var sql = joinPredicate.Parse();
            // Only the references recorded by this join's parse are inspected, so earlier joins
            // cannot satisfy the check for it.
            var joinOutput = output.Skip(outputStart).ToArray();
            if (joinPredicate.ParentSeen || !joinOutput.Any(r => r.Table == names[^1]) || !joinOutput.Any(r => earlier.Contains(r.Table)))
                // A new scope relation must join both earlier and new tables; XML value order does not govern SQL (bof.htm).
                throw Unsupported();
            joins.Add(" LEFT JOIN " + Q(names[0]) + (names.Length == 2 ? " AS " + Q(names[1]) : "") + " ON " + sql.Sql);
        }

        var unqualified = new List<string>();
        // Maps a field name to its join alias when exactly one non-base table supplies it (id
        // excluded). For example, (o, imie) alone gives imie→o, while kod on both t and o is
        // ambiguous and left out. Only join references exist at this point.
        var fromScopes = output.Distinct()
            .GroupBy(field => field.Field, StringComparer.OrdinalIgnoreCase)
            .Where(group => !group.Key.Equals("id", StringComparison.OrdinalIgnoreCase) && group.Count() == 1 &&
                            group.First().Table != table)
            .ToDictionary(group => group.Key, group => group.First().Table, StringComparer.OrdinalIgnoreCase);
        // An empty where becomes "1=1", which still goes through the parser and yields predicate
        // SQL.
        var predicateText = query.GetValueOrDefault("where", "").Trim() is { Length: > 0 } where ? where : "1=1";
        var parse = new SourceRelationPredicate(predicateText, tables, table, parameters, output, context, null, exactParent, fromScopes, unqualified, true);
        var predicate = parse.Parse();
        // Referencing the parent is allowed only when the parser reports that the predicate is
        // Bound.
        if (parse.ParentSeen && !predicate.Bound) throw Unsupported();
        var projected = new List<(string Alias, string Sql)>();
        var projectedTables = new HashSet<string>(StringComparer.Ordinal);
        var projection = query.GetValueOrDefault("getfields", "");
        // Each top-level item is tried against four shapes in turn: a bare column, a qualified
        // column, `expression as alias`, and a single MAX subquery; anything else is unsupported.
        foreach (var item in SplitProjection(projection))
        {
            // The value group allows at most one dot, so "a.b" is qualified and "a.b.c" falls
            // through to the later shapes.
            var bare = Regex.Match(item, @"^(?<value>(?:\w+\.)?\w+)(?:\s+as\s+(?<alias>\w+))?$", RegexOptions.IgnoreCase);
            if (bare.Success && !bare.Groups["value"].Value.Contains('.'))
            {
                var field = bare.Groups["value"].Value;
                var name = bare.Groups["alias"].Success ? bare.Groups["alias"].Value : field;
                if (!FormCatalog.ValidIdentifier(field) || !FormCatalog.ValidIdentifier(name)) throw Unsupported();
                if (field.Equals("fscolor", StringComparison.OrdinalIgnoreCase))
                {
                    output.Add((table, field));
                    projected.Add((name, Q(table) + "." + Q(field)));
                    continue;
                }
                // Unqualified columns are projected without a table prefix and reported through
                // UnqualifiedFields; fscolor is the exception, always qualified with the base
                // table.
                unqualified.Add(field);
                projected.Add((name, Q(field)));
                continue;
            }
            if (bare.Success)
            {
                var expression = bare.Groups["value"].Value;
                var value = new SourceRelationPredicate(expression, tables, table, parameters, output, context).ValueOnly();
                // Without an alias, a join column keeps its dotted text (for example "o.imie") as
                // its output name, while a base-table column would use its bare name.
                var outputName = bare.Groups["alias"].Success ? bare.Groups["alias"].Value
                    : value.Reference!.Value.Item1 != table ? bare.Groups["value"].Value : value.Reference.Value.Item2;
                if (outputName == "id") continue;
                // A qualified base-table column without an alias is not projected, and neither is
                // any item named id.
                if (!bare.Groups["alias"].Success && value.Reference!.Value.Item1 == table) continue;
                projected.Add((outputName, value.Sql));
                continue;
            }
            // Items that contain a context token skip this branch and must match the MAX subquery
            // shape instead.
            var aliased = Regex.Match(item, @"^(?<value>.+?)\s+as\s+(?<alias>\w+)$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (aliased.Success && !ContextToken.IsMatch(item))
            {
                // SELECTs without FROM (common in worker/source queries) must still expose
                // their references to the relation-proof validator (yab_w.htm).
                var referenced = SourceSummarySql.Validate("SELECT " + item + " FROM " + table, null, tables, true);
                // Validation reports aliases, which are mapped back to real table names.
                foreach (var used in referenced.Tables)
                    projectedTables.Add(aliases.GetValueOrDefault(used, used));
                projected.Add((aliased.Groups["alias"].Value, aliased.Groups["value"].Value));
                continue;
            }
            // Only `(SELECT max(f) FROM x WHERE x.k = base.v) as alias` is accepted, where base
            // must be the base table; it is rebuilt with quoted identifiers, so the original text
            // is never used.
            var maxAggregate = Regex.Match(item, @"^\(SELECT\s+max\((?<field>\w+)\)\s+FROM\s+(?<table>\w+)\s+WHERE\s+\k<table>\.(?<key>\w+)\s*=\s*(?<base>\w+)\.(?<value>\w+)\)\s+as\s+(?<alias>\w+)$",
                RegexOptions.IgnoreCase);
            if (!maxAggregate.Success || maxAggregate.Groups["base"].Value != table) throw Unsupported();
            if (new[] { maxAggregate.Groups["field"].Value, maxAggregate.Groups["table"].Value, maxAggregate.Groups["key"].Value, maxAggregate.Groups["value"].Value, maxAggregate.Groups["alias"].Value }.Any(v => !FormCatalog.ValidIdentifier(v))) throw Unsupported();
            output.Add((maxAggregate.Groups["table"].Value, maxAggregate.Groups["field"].Value));
            output.Add((maxAggregate.Groups["table"].Value, maxAggregate.Groups["key"].Value));
            output.Add((table, maxAggregate.Groups["value"].Value));
            projected.Add((maxAggregate.Groups["alias"].Value,
                $"(SELECT MAX({Q(maxAggregate.Groups["field"].Value)}) FROM {Q(maxAggregate.Groups["table"].Value)} WHERE {Q(maxAggregate.Groups["table"].Value)}.{Q(maxAggregate.Groups["key"].Value)}={Q(table)}.{Q(maxAggregate.Groups["value"].Value)})"));
        }

        // The parser records alias names, and these are replaced by real table names here.
        var parentFields = parse.ParentComparisons.Select(field => field with { Table = aliases[field.Table] }).Distinct().ToArray();
        // Projections keep the first item for each alias; Tables combines joined tables,
        // referenced tables and tables found while validating projections, all under their real
        // names.
        var relation = new SourceJoinedRelation(table, tables.Select(t => aliases[t])
            .Concat(output.Select(r => aliases.GetValueOrDefault(r.Table, r.Table)))
            .Concat(projectedTables)
            .Distinct().ToArray(), string.Concat(joins), predicate.Sql, parameters,
            output.Select(r => (aliases.GetValueOrDefault(r.Table, r.Table), r.Field)).Distinct().ToArray(),
            projected.DistinctBy(p => p.Alias).ToArray())
        { ParentFields = [.. parentFields.Select(field => (field.Table, field.Field)).Distinct()], ParentComparisons = parentFields, ContextParameters = context, HasParentParameters = parse.ParentSeen,
            UnqualifiedFields = unqualified.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            FromScopes = aliases };
        // The link joins the parent's id to the child table's id, with the parsed relation
        // attached as Query.
        return new(parent, "id", table, "id", ":query:")
        { Query = relation };
    }
    /// <summary>
    /// Splits on commas that are outside quotes and parentheses. "a, max(b,c) as m, 'x,y' as s"
    /// gives three items. Empty text yields nothing, and a stray ')' or an unclosed quote or
    /// parenthesis is unsupported.
    /// </summary>
    private static IEnumerable<string> SplitProjection(string text)
    {
        if (text.Length > 8000) throw Unsupported();
        var start = 0; var depth = 0; var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\'')
            {
                // A doubled quote inside a quoted run is an escaped quote, so both characters are
                // skipped without ending the run.
                if (quoted && i + 1 < text.Length && text[i + 1] == '\'') { i++; continue; }
                quoted = !quoted;
            }
            if (!quoted) { if (text[i] == '(') depth++; if (text[i] == ')') depth--; if (depth < 0) throw Unsupported();
                if (text[i] == ',' && depth == 0) { yield return text[start..i].Trim(); start = i + 1; } }
        }
        if (depth != 0 || quoted) throw Unsupported();
        // Because this is an iterator, the errors above are thrown while Create enumerates it, so
        // they are still inside TryLink's catch.
        if (text[start..].Trim() is { Length: > 0 } last) yield return last;
    }
    /// <summary>
    /// All generated identifiers are quoted through DatabaseSession.Identifier.
    /// </summary>
    private static string Q(string value) => DatabaseSession.Identifier(value);
    /// <summary>
    /// Every unsupported shape shares this single 422 error code.
    /// </summary>
    private static ApiException Unsupported()
        => new(422, "child_query_unsupported", "Zapytanie tabeli podrzędnej nie ma obsługiwanego, ograniczonego do rodzica powiązania XML.");
}
