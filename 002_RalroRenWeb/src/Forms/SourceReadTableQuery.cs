/*
 * Turns source-table attributes (table, query, where, groupby, having, orderby, getfields and
 * leftjoin entries) plus form column declarations into one SELECT string, which is checked through
 * SourceSummarySql and bound again for each request. Create either uses the query attribute as
 * given or builds a projection from the columns and getfields, adds declared LEFT JOINs in
 * dependency order, then appends WHERE and the GROUP BY/HAVING/ORDER BY attributes and validates a
 * trial binding with id "1". Bind and BindDraft later run the stored Sql through BindTemplate,
 * which fills parameters, rewrites ODBC {fn DATEDIFF} into TIMESTAMPDIFF and turns CAST(... AS
 * INT) into SIGNED before SourceReadQueryLimits is applied. TopLevel and SplitProjection are small
 * lexers shared by these steps; both skip quoted literals and only act at parenthesis depth zero.
 * Most rejections come from Bad as a 422 ApiException.
 */
using System.Collections;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// Read-only adapter from DClass source-table/query declarations to Task 1 SELECT validation.
public sealed record SourceReadTableQuery(
    string Table,
    string Sql,
    IReadOnlyList<string> Tables,
    IReadOnlySet<string> PrimaryTables)
{
    /// <summary>
    /// Output name that OwnedRows gives to the child table's id column, so each read row carries
    /// the id of the physical record it belongs to.
    /// </summary>
    internal const string PhysicalOwnerOutput = "__g5_read_owner";
    /// <summary>
    /// When set, Bind and BindDraft refuse with a 422 list_identity_schema_required error instead
    /// of binding; Create leaves it false.
    /// </summary>
    internal bool RequiresPhysicalSchema { get; init; }
    /// <summary>
    /// Builds the read query from the attributes and wraps it in a link whose ReadQuery is that
    /// query; any ApiException or PascalRuntimeException raised while building it turns into a null
    /// result instead of an error.
    /// </summary>
    public static LegacyParentLink TryLink(string parent, IReadOnlyDictionary<string, string> attributes, IReadOnlyList<LegacyFormShowTableColumn> columns)
    {
        try
        {
            var source = Create(attributes, columns);
            return new(parent, "id", source.Table, "", ":read:") { ReadQuery = source };
        }
        catch (ApiException) { return null; }
        catch (Pascal.PascalRuntimeException) { return null; }
    }
    /// <summary>
    /// Public entry point, which always builds with nativeFirstLabels off, so every getfields entry
    /// goes into the projection.
    /// </summary>
    public static SourceReadTableQuery Create(IReadOnlyDictionary<string, string> attributes, IReadOnlyList<LegacyFormShowTableColumn> columns) =>
        Create(attributes, columns, false);
    /// <summary>
    /// Validates the table list, builds or takes the SQL, appends clauses from the attributes and
    /// validates a trial binding. With nativeFirstLabels set, a getfields entry whose output name
    /// already labels a column is kept out of the SELECT list and only checked on its own.
    /// </summary>
    internal static SourceReadTableQuery Create(
        IReadOnlyDictionary<string, string> attributes, IReadOnlyList<LegacyFormShowTableColumn> columns, bool nativeFirstLabels)
    {
        // Entries are trimmed, so "orders, items" gives ["orders", "items"]; the first entry
        // becomes Table and is the table that unqualified column names are qualified with.
        var tables = attributes.GetValueOrDefault("table", "").Split(',', StringSplitOptions.TrimEntries);
        if (tables.Length < 1 || tables.Length > 8 ||
            tables.Any(table => !FormCatalog.ValidIdentifier(table)) || tables.Distinct(StringComparer.OrdinalIgnoreCase).Count() != tables.Length)
        {
            throw Bad("Atrybut table wymaga od 1 do 8 różnych prostych nazw tabel.");
        }

        string table = tables[0], sql = attributes.GetValueOrDefault("query", "").Trim();
        // An automatic sum is refused as soon as the SQL is not generated here from columns alone,
        // meaning a custom query or a grouping attribute is present.
        if (!string.IsNullOrEmpty(attributes.GetValueOrDefault("showautosum")) && (sql.Length > 0 ||
                                                                                   attributes.ContainsKey("groupby") ||
                                                                                   attributes.ContainsKey("having")))
            throw Bad("showautosum z własnym query/groupby/having wymaga adaptera podsumowania tej projekcji.");
        // The where attribute is read before the projection is built, because its text also
        // decides which dynamic joins are needed.
        string where = attributes.GetValueOrDefault("where", "").Trim();
        if (sql.Length == 0)
        {
            // The columns are replaced by those that SourceShowProjection.Read returns for the
            // base table, and only these drive the generated projection.
            columns = SourceShowProjection.Read(table, attributes, columns, false).Columns;
            var projection = new List<string>();
            var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Adds one projected expression under an output name. The label drops a "table."
            // prefix, so "orders.total" and "total" both label "total"; a second use of a label
            // adds nothing.
            void Add(string name, string expression)
            {
                expression = SourceScalarSql.Expression(expression);
                string label = name.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase)
                    ? name[(table.Length + 1)..]
                    : name;
                // A repeated label is accepted when both expressions are equal, or when both name
                // the same plain column once a base-table prefix is removed, e.g. "orders.total"
                // and "total" for table "orders". Any other clash is an error.
                if (labels.TryGetValue(label, out string previous))
                {
                    if (previous != expression &&
                        (!FormCatalog.ValidIdentifier(Unqualified(table, previous)) ||
                         !Unqualified(table, previous)
                             .Equals(Unqualified(table, expression), StringComparison.OrdinalIgnoreCase)))
                        throw Bad("Ta sama nazwa wyniku kolumny wskazuje dwie różne projekcje. Kolumna: " + name);
                    return; // Wiele wierszy formularza może legalnie wskazywać tę samą fizyczną wartość.
                }
                labels.Add(label, expression);
                projection.Add(expression + " AS `" + name + "`");
            }
            foreach (var column in columns)
            {
                // A date-progress column is not projected itself; only the fields it depends on
                // are added, each qualified with the base table unless it already holds a dot.
                var progress = SourceDateProgress.Parse(column);
                if (progress is not null)
                {
                    foreach (string dependency in progress.Dependencies)
                        Add(dependency, dependency.Contains('.') ? dependency : table + "." + dependency);
                    continue;
                }
                string[] parts = column.Name.Split('.');
                // A column name may be "field" or "alias.field", each part a valid identifier;
                // "a.b.c" or a name with spaces is refused.
                if (parts.Length > 2 || parts.Any(part => !FormCatalog.ValidIdentifier(part)))
                    throw Bad("Kolumna projekcji nie ma poprawnej nazwy wyniku. Pole: " + column.Name);
                // An explicit sql attribute wins; otherwise the name is qualified with the base
                // table when it has no alias, so column "total" on table "orders" reads
                // "orders.total".
                string expression = column.Attributes.GetValueOrDefault("sql", "");
                if (expression.Length == 0)
                    expression = parts.Length == 1 ? table + "." + column.Name : column.Name;
                // Image editor columns are projected as NULL but keep their output name, so the
                // column still exists in the result.
                if (column.Editor == "image") expression = "NULL";
                Add(column.Name, expression);
            }
            string getfields = attributes.GetValueOrDefault("getfields", "");
            var nativeOnly = new List<string>();
            // getfields is split at top-level commas, so a comma inside a function call or literal
            // stays in its entry.
            foreach (string raw in SplitProjection(getfields))
            {
                // The output name comes from a trailing "AS name", or else from a bare "field" or
                // "alias.field" entry; "price*2" without AS has no name and is refused.
                var named = Regex.Match(raw, @"\s+AS\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*$",
                    RegexOptions.IgnoreCase);
                var simple = Regex.Match(raw, @"^(?:[A-Za-z_][A-Za-z0-9_]*\.)?(?<name>[A-Za-z_][A-Za-z0-9_]*)$");
                string name = named.Success ? named.Groups["name"].Value :
                    simple.Success ? simple.Groups["name"].Value : null;
                if (name is null) throw Bad("Wyrażenie getfields nie ma jednoznacznej nazwy wyniku. Dodaj AS nazwa do wyrażenia obliczeniowego.");
                string expression = named.Success ? raw[..named.Index].Trim() : raw;
                // An entry without AS is skipped when an earlier projection already uses exactly
                // this text both as its label and as its expression, so the same field is not
                // projected twice.
                if (!named.Success && labels.TryGetValue(expression, out string native) && native == expression)
                {
                    continue;
                }
                // A bare fscolor entry is qualified with the base table, since it would otherwise
                // be ambiguous once joins are added.
                if (expression.Equals("fscolor", StringComparison.OrdinalIgnoreCase))
                    expression = table + ".fscolor";
                // Pascal addnativetolist umieszcza puste wartości txt bezpośrednio
                // przed natywnie nazwanymi getfields, kończąc te puste strony.
                if (nativeFirstLabels && labels.ContainsKey(name)) nativeOnly.Add(expression);
                else Add(name, expression);
            }
            // With no columns and no getfields the query selects every column of the base table.
            if (projection.Count == 0) projection.Add(table + ".*");
            // The text that dynamic joins are looked for in: the projection, native-only fields,
            // where, groupby, having and orderby. The ON clause of each included join is added to
            // it below.
            string joined = string.Join(" ", projection) + " " + string.Join(" ", nativeOnly) + " " + where + " " + attributes.GetValueOrDefault("groupby", "") + " " +
                            attributes.GetValueOrDefault("having", "") + " " + attributes.GetValueOrDefault("orderby", "");
            // One entry per alias, with a static join preferred over a dynamic one that has the
            // same alias.
            var definitions = DeclaredJoins(attributes);
            var included = new HashSet<string>();
            // definitions.Length + 1 passes let chains settle: a dynamic join that is only
            // mentioned in the ON clause of another join is found on a later pass, after that ON
            // text has been added to joined.
            for (int pass = 0; pass <= definitions.Length; pass++)
            {
                foreach (var join in definitions)
                {
                    // Static joins are included on the first pass; a dynamic join only when
                    // "alias." appears in the collected text as a whole word.
                    if (included.Contains(join.Key) || (join.Key.StartsWith("dynamic", StringComparison.Ordinal) &&
                        !Regex.IsMatch(joined, @"\b" + Regex.Escape(join.Alias) + @"\.")))
                    {
                        continue;
                    }
                    joined += " " + join.On;
                    included.Add(join.Key);
                }
            }
            var builder = new System.Text.StringBuilder();
            var available = tables.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var pending = definitions.Where(join => included.Contains(join.Key)).ToList();
            // Orders the included joins so each ON clause only refers to base tables or to joins
            // already emitted. Example: if c's ON uses "b.id", b is emitted first; two joins that
            // refer to each other leave no candidate and raise the cycle error.
            while (pending.Count > 0)
            {
                // Only aliases of declared joins count as dependencies; names in ON that are no
                // declared alias, such as base-table columns, never block a join.
                int next = pending.FindIndex(join => definitions.Where(other => other.Alias != join.Alias && Regex.IsMatch(
                    join.On,
                    @"\b" + Regex.Escape(other.Alias) + @"\.")).All(other => available.Contains(other.Alias)));
                if (next < 0) throw Bad("Nie można ustalić kolejności złączeń: cykl zależności aliasów ON.");
                var join = pending[next];
                pending.RemoveAt(next);
                // available starts with the base table names, so an alias that repeats a base
                // table or an earlier alias is refused.
                if (!available.Add(join.Alias)) throw Bad("Alias złączenia jest już użyty. Alias: " + join.Alias);
                builder.Append(" LEFT JOIN ").Append(join.Declaration).Append(" ON (").Append(join.On).Append(')');
            }
            // Base tables are combined with CROSS JOIN in declaration order, then the ordered LEFT
            // JOINs follow.
            string source = string.Join(" CROSS JOIN ", tables) + builder;
            // Native-only fields are not in the final SELECT, but each is still bound and
            // validated against the same FROM so that an unsupported expression fails here.
            foreach (string field in nativeOnly)
            {
                var command = BindTemplate("SELECT " + field + " FROM " + source, "1", null, true);
                SourceSummarySql.Validate(
                    command.Sql,
                    command.Parameters.Select(p => p.Name).ToHashSet(), tableQuery: true);
            }
            // The projection is joined with commas; each entry already carries its backtick-quoted
            // AS name.
            sql = "SELECT " + string.Join(',', projection) + " FROM " + source;
        }
        // Applies to a custom query as well as to the generated one.
        sql = AddWhere(sql, where);
        // Each attribute is appended after the WHERE, in the order GROUP BY, HAVING, ORDER BY,
        // which matches SQL clause order.
        foreach (var (attribute, keyword) in new[] { ("groupby", "GROUP BY"), ("having", "HAVING"), ("orderby", "ORDER BY") })
        {
            string raw = attributes.GetValueOrDefault(attribute, "");
            if (raw is { Length: > 0 })
            {
                // Only the first word of the keyword is compared, so any top-level GROUP or ORDER
                // already in the query counts as a clash; a keyword inside a subquery or after a
                // dot is not seen by TopLevel.
                if (TopLevel(sql).Any(part => part.Text == keyword.Split()[0]))
                    throw Bad("Klauzula " + attribute + " została podana jednocześnie w query i atrybucie XML.");
                sql += " " + keyword + " " + raw;
            }
        }

        // Trial binding with id "1", no execution context and inspect on, so the parameters can be
        // validated without real values.
        var bound = BindTemplate(sql, "1", null, true);
        var validated = SourceSummarySql.Validate(bound.Sql, bound.Parameters.Select(p => p.Name).ToHashSet(), tableQuery: true);
        // Every table named in the table attribute must survive into the validated table set; a
        // custom query that leaves one out is refused.
        if (tables.Any(name => !validated.Tables.Contains(name))) throw Bad("SELECT nie zawiera wszystkich tabel wskazanych przez atrybut table.");
        // PrimaryTables joins the validator's primary tables with every declared base table,
        // compared case-insensitively.
        return new(table, sql, validated.Tables,
            validated.PrimaryTables.Concat(tables).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Reads every leftjoin, leftjoinN, dynamicleftjoin or dynamicleftjoinN attribute with a
    /// non-blank value and keeps one join per alias, compared case-insensitively. Repeats of an
    /// alias must share the declaration and the trimmed ON text. OrderBy puts false before true, so
    /// a static key wins over a dynamic one.
    /// </summary>
    internal static DeclaredJoin[] DeclaredJoins(IReadOnlyDictionary<string, string> attributes) =>
        attributes.Where(pair => Regex.IsMatch(pair.Key, @"\A(?:dynamic)?leftjoin[0-9]*\z") &&
                                !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair =>
            {
                var (declaration, table, alias, on) = ReadJoin(pair.Key, pair.Value);
                return new DeclaredJoin(pair.Key, declaration, table, alias, on);
            })
            .GroupBy(join => join.Alias, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var first = group.First();
                if (group.Any(join => !join.Declaration.Equals(first.Declaration, StringComparison.OrdinalIgnoreCase) || join.On.Trim() != first.On.Trim()))
                    throw Bad("Powtórzony alias złączenia ma różne warunki ON. Alias: " + group.Key);
                return group.OrderBy(join => join.Key.StartsWith("dynamic", StringComparison.Ordinal)).First();
            })
            .ToArray();
    /// <summary>
    /// Splits "table[ [AS ]alias]#condition" at the first '#'. Example: "customers c#c.id =
    /// orders.customer_id" gives table customers, alias c and that ON text; with no alias the table
    /// name is the alias. Any later '#' stays in the condition.
    /// </summary>
    internal static (string Declaration, string Table, string Alias, string On) ReadJoin(string key, string value)
    {
        // Dokładnie alias-left-join przyjmuje pierwszy rozdzielony znak #.
        var split = value.Split('#', 2);
        if (split.Length != 2) throw Bad("Złączenie " + key + " wymaga tabeli i warunku rozdzielonych znakiem #.");
        var parts = split[0].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length is < 1 or > 3 || parts.Any(name => !FormCatalog.ValidIdentifier(name)) ||
            parts.Length == 3 && !parts[1].Equals("AS", StringComparison.OrdinalIgnoreCase))
        {
            throw Bad("Nieobsługiwany zapis tabeli lub aliasu w złączeniu " + key + ".");
        }
        return (split[0], parts[0], parts[^1], split[1]);
    }
    /// <summary>
    /// Public binding without values for empty numeric fields.
    /// </summary>
    public SourceSqlBoundCommand Bind(string parentId, Pascal.PascalExecutionContext context, IReadOnlySet<string> nullableNumericFields = null) =>
        Bind(parentId, context, nullableNumericFields, null);
    /// <summary>
    /// Binds with the real parent id and execution context, then validates again and requires the
    /// same sorted table list as at creation, so a bound value cannot add or remove a table from
    /// FROM or JOIN.
    /// </summary>
    internal SourceSqlBoundCommand Bind(
        string parentId, Pascal.PascalExecutionContext context, IReadOnlySet<string> nullableNumericFields,
        IReadOnlyDictionary<string, object> emptyNumericValues)
    {
        if (RequiresPhysicalSchema)
            throw new ApiException(422, "list_identity_schema_required",
                "Zapytanie UNION wymaga dopasowania kluczy do bieżącego schematu tabeli przed odczytem.");
        var command = BindTemplate(Sql, parentId, context, false, nullableNumericFields: nullableNumericFields, emptyNumericValues: emptyNumericValues);
        var validated = SourceSummarySql.Validate(command.Sql, command.Parameters.Select(p => p.Name).ToHashSet(), tableQuery: true);
        if (!validated.Tables.Order().SequenceEqual(Tables.Order()))
            throw Bad("Zakres tabel zmienił się podczas wiązania parametrów. Wartości nie mogą zmieniać FROM/JOIN.");
        return command;
    }
    /// <summary>
    /// Binds for a draft row with id "0" and the given private draft relation; unlike Bind, it does
    /// not check the table list again.
    /// </summary>
    internal SourceSqlBoundCommand BindDraft(
        Pascal.PascalExecutionContext context, long relation, IReadOnlySet<string> nullableNumericFields = null)
    {
        return RequiresPhysicalSchema
            ? throw new ApiException(422, "list_identity_schema_required",
                "Zapytanie UNION wymaga bieżącego schematu tabeli.")
            : BindTemplate(
                Sql, "0", context, inspect: false, nullableNumericFields: nullableNumericFields,
                privateDraftRelation: relation);
    }
    /// <summary>
    /// Collects the names used by the placeholders, lets SourceSqlValueTemplate fill them, then
    /// rewrites the bound SQL in two passes (ODBC dates, then the CAST type) before
    /// SourceReadQueryLimits adds its limits.
    /// </summary>
    private static SourceSqlBoundCommand BindTemplate(string sql, string id,
        Pascal.PascalExecutionContext context, bool inspect,
        IReadOnlySet<string> nullableNumericFields = null, long? privateDraftRelation = null,
        IReadOnlyDictionary<string, object> emptyNumericValues = null)
    {
        // Placeholder markers are cut from both ends, so "$:user.id:" and ":user.id:" both give
        // "user.id", and "%idu%" gives "idu".
        var names = Tokens.Matches(sql).Select(match => match.Value.Trim('$', ':', '%'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var bound = SourceSqlValueTemplate.Bind(
            sql, names, id, context, inspect, true, nullableNumericFields,
            privateDraftRelation, emptyNumericValues);

        // Pascal przepisuje translatesql i przekazuje do ADO RDBMSDateToODBCDate.
        string translated = OdbcDates(bound.Sql);
        // Single scan over the bound SQL that copies quoted literals as they are and tracks, for
        // each open parenthesis, whether it belongs to CAST.
        var output = new System.Text.StringBuilder();
        var castStack = new Stack<bool>();
        string previous = "";
        for (int i = 0; i < translated.Length;)
        {
            // A backslash skips the next character and a doubled quote stays inside the literal,
            // so 'it''s' is copied as one literal.
            if (translated[i] is '\'' or '"' or '`') // literały odwzorowuje Pascal ParseSQLTextLiterals
            {
                int start = i; char quote = translated[i++];
                while (i < translated.Length)
                {
                    if (translated[i] == '\\') i += 2;
                    else if (translated[i++] == quote)
                    {
                        if (i >= translated.Length || translated[i] != quote) break;
                        i++;
                    }
                }
                output.Append(translated, start, i - start); previous = "";
                continue;
            }
            // previous holds the last identifier in upper case; it is cleared by any other
            // character except whitespace, so "AS" followed by spaces still counts as the word
            // before the type.
            if (char.IsAsciiLetter(translated[i]))
            {
                int start = i++;
                while (i < translated.Length && (char.IsAsciiLetterOrDigit(translated[i]) || translated[i] == '_')) i++;
                string identifier = translated[start..i];
                // Cast(... as int) odwzorowuje ParseCastInt: INT wymusza SIGNED.
                output.Append(castStack.TryPeek(out var inCast) && inCast && previous == "AS" &&
                              identifier.ToUpperInvariant() is "INT" or "INTEGER" ? "SIGNED" : identifier);
                previous = identifier.ToUpperInvariant(); continue;
            }
            // Each '(' records whether the identifier just before it was CAST; ')' pops that
            // record, and an unmatched ')' finds an empty stack and pops nothing.
            if (translated[i] == '(') { castStack.Push(previous == "CAST"); previous = ""; }
            else if (translated[i] == ')') { if (castStack.Count > 0) castStack.Pop(); previous = ""; }
            else if (!char.IsWhiteSpace(translated[i])) previous = "";
            output.Append(translated[i++]);
        }
        return SourceReadQueryLimits.Bind(bound with { Sql = output.ToString() });
    }
    /// <summary>
    /// Replaces every "{fn DATEDIFF(unit, a, b)}" outside literals with "TIMESTAMPDIFF(UNIT,a,b)",
    /// converting the arguments recursively. Example: "{fn DATEDIFF(SQL_TSI_DAY, s, e)}" becomes
    /// "TIMESTAMPDIFF(DAY,s,e)". Any other brace outside a literal is refused.
    /// </summary>
    private static string OdbcDates(string source, int nesting = 0)
    {
        // The outermost call has nesting 0, so DATEDIFF calls nested up to 8 deep inside one
        // another convert and a ninth level is refused.
        if (nesting > 8) throw Bad("Przekroczono 8 poziomów zagnieżdżenia funkcji dat ODBC.");
        var output = new System.Text.StringBuilder();
        for (int i = 0; i < source.Length;)
        {
            if (source[i] is '\'' or '"' or '`')
            {
                int start = i; char quote = source[i++];
                while (i < source.Length)
                {
                    if (source[i] == '\\') i = Math.Min(source.Length, i + 2);
                    else if (source[i++] == quote)
                    {
                        if (i >= source.Length || source[i] != quote) break;
                        i++;
                    }
                }
                output.Append(source, start, i - start);
                continue;
            }
            if (source[i] != '{') { output.Append(source[i++]); continue; }
            // The match eats the opening brace, fn, DATEDIFF, the bracket, the unit with an
            // optional SQL_TSI_ prefix and the comma after it, so what is left are the two date
            // arguments.
            var match = Regex.Match(source[i..],
                @"\A\{\s*fn\s+DATEDIFF\s*\(\s*(?:SQL_TSI_)?(?<unit>SECOND|MINUTE|HOUR|DAY|WEEK|MONTH|QUARTER|YEAR)\s*,",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) throw Bad("Nieobsługiwany zapis ODBC {fn ...}. Adapter obsługuje DATEDIFF z jednostką czasu.");
            int argumentsStart = i + match.Length, depth = 1, end = argumentsStart;
            // Finds the bracket that closes DATEDIFF, counting depth from 1 and skipping literals
            // so that brackets inside quotes do not count.
            for (; end < source.Length; end++)
            {
                if (source[end] is '\'' or '"' or '`')
                {
                    char quote = source[end++];
                    for (; end < source.Length; end++)
                    {
                        if (source[end] == '\\') end++;
                        else if (source[end] == quote)
                        {
                            if (end + 1 >= source.Length || source[end + 1] != quote) break;
                            end++;
                        }
                    }
                }
                else if (source[end] == '(') depth++;
                else if (source[end] == ')' && --depth == 0) break;
            }
            if (depth != 0) throw Bad("Niedomknięty nawias funkcji ODBC DATEDIFF.");
            // Only whitespace may come between the closing bracket and the closing brace.
            int close = end + 1;
            while (close < source.Length && char.IsWhiteSpace(source[close])) close++;
            if (close >= source.Length || source[close] != '}') throw Bad("Brak zamykającego } funkcji ODBC DATEDIFF.");
            // SplitProjection splits only at top-level commas, so "DATE(a, 1), b" stays two
            // arguments; exactly two non-blank ones are required.
            var arguments = SplitProjection(source[argumentsStart..end]).ToArray();
            if (arguments.Length != 2 || arguments.Any(string.IsNullOrWhiteSpace))
                throw Bad("ODBC DATEDIFF wymaga jednostki i dwóch niepustych argumentów daty.");
            output.Append("TIMESTAMPDIFF(").Append(match.Groups["unit"].Value.ToUpperInvariant()).Append(',')
                .Append(OdbcDates(arguments[0], nesting + 1)).Append(',').Append(OdbcDates(arguments[1], nesting + 1)).Append(')');
            // Scanning resumes after the closing brace, so the converted text is not scanned again
            // at this level.
            i = close + 1;
        }
        return output.ToString();
    }
    /// <summary>
    /// Rewrites a comma-separated FROM list in a custom query into CROSS JOINs and lists its tables
    /// in the table attribute. Example: table "a" and "SELECT * FROM a, b x WHERE ..." become
    /// "SELECT * FROM a CROSS JOIN b x WHERE ..." with table "a,b".
    /// </summary>
    internal static void NormalizeNativeFromList(Dictionary<string, string> attributes)
    {
        if (!attributes.TryGetValue("query", out string sql) || sql.Length == 0) return;
        // T2.8/T2.9: natywna lista DClass ma identyczną składnię FROM. Tablice składane są w kolejności XML.
        var from = TopLevel(sql).FirstOrDefault(part => part.Text == "FROM");
        // No top-level FROM means the query is left unchanged.
        if (from.Text is null) return;
        const int KEYWORD_LENGTH = 4;
        // FROM has four letters, so the list starts right after the keyword.
        int listStart = from.Position + KEYWORD_LENGTH;
        // The list needs at least one comma; the first table has no alias, later ones may have
        // "alias" or "AS alias", and the list ends before a join or clause keyword or at the end
        // of the text. A single table or any other form does not match and leaves the query
        // unchanged.
        var match = Regex.Match(sql[listStart..],
            @"\A\s*(?<tables>[A-Za-z_][A-Za-z0-9_]*(?:\s*,\s*[A-Za-z_][A-Za-z0-9_]*(?:\s+(?:AS\s+)?(?!LEFT\b|RIGHT\b|INNER\b|CROSS\b|JOIN\b|WHERE\b|GROUP\b|HAVING\b|ORDER\b|LIMIT\b)[A-Za-z_][A-Za-z0-9_]*)?)+)\s*(?=LEFT\b|RIGHT\b|INNER\b|CROSS\b|JOIN\b|WHERE\b|GROUP\b|HAVING\b|ORDER\b|LIMIT\b|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return;
        var tables = match.Groups["tables"].Value.Split(',', StringSplitOptions.TrimEntries);
        // An entry's table name is its first word: "b AS x" gives "b".
        var names = tables.Select(source => source.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)[0]).ToArray();
        // The first listed table must be the table attribute exactly, with case counting, and at
        // most 8 names are allowed; either failure raises the default Bad message.
        if (names[0] != attributes.GetValueOrDefault("table") || names.Length > 8) throw Bad();
        attributes["query"] = sql[..listStart] + " " + string.Join(" CROSS JOIN ", tables) + " " + sql[(listStart + match.Length)..];
        // Repeated table names are merged case-insensitively, so "a, b, B" gives the attribute
        // "a,b".
        attributes["table"] = string.Join(',', names.Distinct(StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Adds a filter before the first top-level GROUP, HAVING, ORDER or LIMIT, or at the end. An
    /// existing WHERE is bracketed and combined with AND: "SELECT a FROM t WHERE x=1 ORDER BY a"
    /// plus "y=2" gives "SELECT a FROM t WHERE ( x=1 ) AND (y=2) ORDER BY a".
    /// </summary>
    internal static string AddWhere(string sql, string where)
    {
        if (where.Length == 0) return sql;
        var parts = TopLevel(sql);
        if (parts.Any(part => part.Text == "UNION")) throw Bad("Nie można dopiąć filtra do złożonego UNION bez adaptera zakresu wszystkich gałęzi.");
        const int WHERE_WORD_LENGTH = 5;
        // FirstOrDefault returns Position 0 when none of these keywords is found, and 0 is then
        // read as "append at the end".
        int insertion = parts.FirstOrDefault(part => part.Text is "GROUP" or "HAVING" or "ORDER" or "LIMIT").Position;
        if (insertion == 0) insertion = sql.Length;
        var existing = parts.FirstOrDefault(part => part.Text == "WHERE");
        return existing.Text is null
            ? sql[..insertion] + " WHERE (" + where + ") " + sql[insertion..]
            : sql[..existing.Position] + "WHERE (" + sql[(existing.Position + WHERE_WORD_LENGTH)..insertion] +
              ") AND (" + where + ") " + sql[insertion..];
    }
    /// <summary>
    /// Drops a leading "table." prefix, compared case-insensitively; any other expression comes
    /// back unchanged.
    /// </summary>
    private static string Unqualified(string table, string expression)
    {
        return expression.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase)
            ? expression[(table.Length + 1)..]
            : expression;
    }

    /// Klauzule występują tylko z depth == 0, zatem nawiasy w literałach nie zmieniają odczytu.
    internal static IReadOnlyList<(string Text, int Position)> TopLevel(string sql)
    {
        var result = new List<(string, int)>();
        int depth = 0;
        for (int i = 0; i < sql.Length;)
        {
            if (sql[i] is '\'' or '"' or '`')
            {
                char quote = sql[i++];
                while (i < sql.Length)
                {
                    // A backslash skips the next character, and a doubled quote stays inside the
                    // literal.
                    if (sql[i] == '\\') i += 2;
                    else if (sql[i++] == quote)
                    {
                        if (i >= sql.Length || sql[i] != quote) break;
                        i++;
                    }
                }
            }
            else if (sql[i] == '(') { depth++; i++; }
            else if (sql[i] == ')') { depth--; i++; }
            else if (char.IsAsciiLetter(sql[i]))
            {
                int start = i++;
                while (i < sql.Length && (char.IsAsciiLetterOrDigit(sql[i]) || sql[i] == '_')) i++;
                // Looks back past whitespace, so "t . order" is also treated as a qualified name.
                int previous = start - 1;
                while (previous >= 0 && char.IsWhiteSpace(sql[previous])) previous--;
                if (depth == 0 && (previous < 0 || sql[previous] != '.')) result.Add((sql[start..i].ToUpperInvariant(), start));
            }
            else i++;
        }
        return result;
    }
    /// Dzieli projekcję jak procedura readtables: fields rozdzielane są przecinkiem, a pełna nazwa AS jest zachowywana.
    internal static IEnumerable<string> SplitProjection(string sql)
    {
        int depth = 0, start = 0;
        for (int i = 0; i < sql.Length; i++)
        {
            if (sql[i] is '\'' or '"' or '`')
            {
                char quote = sql[i];
                bool closed = false;
                while (++i < sql.Length)
                {
                    // A backslash skips the next character and a doubled quote continues the
                    // literal, the same rules the other scanners use.
                    if (sql[i] == '\\') i++;
                    else if (sql[i] == quote)
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == quote) i++;
                        else { closed = true; break; }
                    }
                }
                if (!closed) throw Bad("Niedomknięty cudzysłów w projekcji SELECT.");
            }
            else if (sql[i] == '(') depth++;
            else if (sql[i] == ')' && --depth < 0) throw Bad("Nadmiarowy zamykający nawias w projekcji SELECT.");
            else if (depth == 0 && sql[i] == ',') { yield return sql[start..i].Trim(); start = i + 1; }
        }
        if (depth != 0) throw Bad("Niedomknięte nawiasy w projekcji SELECT.");
        string last = sql[start..].Trim();
        if (last.Length > 0) yield return last;
    }

    /// <summary>
    /// Builds the 422 child_read_query_unsupported error, using the default message when no reason
    /// is given and adding at most the first two lines of the current XML diagnostic context.
    /// </summary>
    private static ApiException Bad(string reason = null)
    {
        string source = string.Join(Environment.NewLine, Diagnostics.XmlDiagnosticContext.Lines(Diagnostics.XmlDiagnosticContext.Current).Take(2));
        return new(422, "child_read_query_unsupported", "Nie można przygotować tego źródłowego zapytania tabeli do odczytu. " +
                                                        (reason ?? "Nieobsługiwany format projekcji, szablonu parametrów lub struktury SELECT.") +
                                                        (source.Length == 0 ? "" : Environment.NewLine + source));
    }

    /// <summary>
    /// Matches ":name:" or "$:name:" placeholders (names may contain dots) and the two %...% id
    /// markers, ignoring case.
    /// </summary>
    private static readonly Regex Tokens = new(@"\$?:[A-Za-z_][A-Za-z0-9_.]*:|%idu%|%idod%",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal sealed record DeclaredJoin(string Key, string Declaration, string Table, string Alias, string On);
    /// <summary>
    /// Copies the source's query attributes and appends "ChildTable.id AS __g5_read_owner" to
    /// getfields, so the built query also returns each row's own id; only allowed when PhysicalRows
    /// holds.
    /// </summary>
    internal static SourceReadTableQuery OwnedRows(LegacyFormShowTable source)
    {
        if (!PhysicalRows(source))
            throw new ApiException(422, "child_read_identity", "Zestawienie nie wskazuje fizycznych rekordów.");
        var attributes = source.QueryAttributes.ToDictionary(pair => pair.Key, pair => pair.Value);
        string fields = attributes.GetValueOrDefault("getfields", "").Trim();
        attributes["getfields"] = (fields.Length == 0 ? "" : fields + ",") + source.ParentLink.ChildTable +
                                  ".id AS " + PhysicalOwnerOutput;
        return Create(attributes, source.Columns);
    }

    /// <summary>
    /// True only when the link has a read query on a valid child table, the source reads that same
    /// table without query, groupby or having, fieldid is "id" or "ChildTable.id", and the link
    /// query calls no aggregate before its top-level FROM.
    /// </summary>
    internal static bool PhysicalRows(LegacyFormShowTable source)
    {
        var link = source.ParentLink;
        if (link?.ReadQuery is null || !FormCatalog.ValidIdentifier(link.ChildTable) ||
            source.QueryAttributes.GetValueOrDefault("table") != link.ChildTable ||
            new[] { "query", "groupby", "having" }.Any(key =>
                !string.IsNullOrWhiteSpace(source.QueryAttributes.GetValueOrDefault(key)))) return false;
        string field = source.QueryAttributes.GetValueOrDefault("fieldid", "id").Trim();
        if (field != "id" && field != link.ChildTable + ".id") return false;
        var parts = TopLevel(link.ReadQuery.Sql);
        // Without a top-level FROM the position is 0, so no token counts as being before it.
        int from = parts.FirstOrDefault(part => part.Text == "FROM").Position;
        // A token counts as an aggregate only when it is a function name followed by '(' at depth
        // 0, so a column named "count" does not disqualify the query.
        return !parts.Any(part => part.Position < from && part.Text is "COUNT" or "SUM" or "AVG" or "MIN" or "MAX" or
            "GROUP_CONCAT" && link.ReadQuery.Sql[(part.Position + part.Text.Length)..].TrimStart().StartsWith('('));
    }
}
