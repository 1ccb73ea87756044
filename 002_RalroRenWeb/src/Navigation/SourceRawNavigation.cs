/*
 * Turns a list's raw SQL SELECT into a navigation that ties every result row to one physical owner
 * id and one native row key. ReadSingle checks the query, picks the id and fieldid outputs, and
 * appends a hidden `__g5_native_row_key` column to the SQL. The constructor records the position
 * of a top-level LIMIT and builds ReadQuery from that tagged SQL. When the projection contains an
 * owner wildcard, ForSchema needs the physical column list: RawColumns expands the wildcard and
 * Augment wraps the result so that presentation aliases and owner columns can be read by name.
 * Filter adds predicates to the same tagged SQL, and WithPresentation returns a copy that carries
 * an alias map.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Holds a parsed single-SELECT navigation; sql is the tagged query, and fromSql starts at the FROM
/// keyword and keeps every clause after it.
/// </summary>
internal class SourceRawNavigation
{
    private readonly string table;
    private readonly string sql;
    private readonly string ownerAlias;
    private readonly string originalAlias;
    private readonly IReadOnlyList<Output> explicitOutputs;
    private readonly IReadOnlyList<string> projection;
    private readonly string fromSql;
    private readonly bool distinct;
    private readonly bool ownerWildcard;
    private readonly IReadOnlyDictionary<string, string> presentation;
    /// <summary>
    /// Character offset of the top-level LIMIT keyword in the tagged sql, or -1 when there is none;
    /// Filter cuts the query at this offset.
    /// </summary>
    private readonly int limitOffset;
    internal virtual SourceReadTableQuery ReadQuery { get; }
    /// <summary>
    /// Distinct pairs of owner id and native key read from the FROM body alone, without the
    /// source's WHERE, GROUP BY, ORDER BY or LIMIT.
    /// </summary>
    internal virtual SourceReadTableQuery BindingQuery { get; }
    internal virtual bool NeedsPhysicalSchema => false;

    internal virtual SourceRawNavigation ResolveSchema(
        IReadOnlyList<string> names)
    {
        return this;
    }
    internal string NativeExpression { get; }
    internal string NativeOutput { get; }
    internal string PhysicalOutput { get; }
    /// <summary>
    /// Parallel to projection: null for each wildcard item, otherwise the name of the explicit
    /// output at that position.
    /// </summary>
    internal IReadOnlyList<string> ProjectionNames { get; }
    internal bool HasOwnerWildcard => ownerWildcard;
    internal string OriginalOwner => originalAlias;
    internal string SqlOwner => ownerAlias;
    internal IReadOnlyDictionary<string, string> RelationTables =>
        SourceRawOwnerAlias.BindingTables(sql);
    internal (string Role, string Condition)? JoinBinding(
        string alias) =>
        SourceRawOwnerAlias.JoinBinding(sql, alias);
    /// <summary>
    /// Maps a two-part NativeExpression to a storage column; for example "o.code" with
    /// RelationTables["o"] = "orders" gives "orders.code". A table-qualified expression is returned
    /// unchanged, and an unknown alias or a different part count gives null.
    /// </summary>
    internal string? NativeStorageReference
    {
        get
        {
            var parts = NativeExpression.Split('.');
            if (parts.Length != 2) return null;
            if (parts[0].Equals(table, StringComparison.OrdinalIgnoreCase))
                return NativeExpression;
            return RelationTables.TryGetValue(parts[0], out var relation)
                ? relation + "." + parts[1]
                : null;
        }
    }
    internal string CallbackOwner => originalAlias;
    /// <summary>
    /// Turns the canonical table prefix back into the alias the author wrote; with table "items"
    /// and alias "i", "items.code" becomes "i.code". The slice keeps the dot.
    /// </summary>
    internal virtual string CallbackNativeExpression =>
        NativeExpression.StartsWith(
            table + ".",
            StringComparison.OrdinalIgnoreCase)
            ? originalAlias + NativeExpression[table.Length..]
            : NativeExpression;
    /// <summary>
    /// Returns both the canonical and the author-alias spelling when the expression is
    /// table-qualified, so that a caller can match either form.
    /// </summary>
    internal virtual IReadOnlyList<string> NativeReferences =>
        NativeExpression.StartsWith(
            table + ".",
            StringComparison.OrdinalIgnoreCase)
            ? [NativeExpression, originalAlias +
                NativeExpression[table.Length..]]
        : [NativeExpression];
    internal IReadOnlyList<string> OutputNames { get; }

    /// <summary>
    /// Only ReadSingle and WithPresentation call this; explicitOutputs must follow the non-wildcard
    /// projection items in order, or the index below runs out of range.
    /// </summary>
    private SourceRawNavigation(string table, string sql,
        SourceReadTableQuery binding, IReadOnlyList<string> outputs,
        string nativeExpression, string nativeOutput, string ownerAlias,
        string originalAlias, IReadOnlyList<Output> explicitOutputs,
        IReadOnlyList<string> projection, string fromSql,
        bool distinct, bool ownerWildcard,
        IReadOnlyDictionary<string, string>? presentation = null,
        string physicalOutput = "id")
    {
        this.table = table;
        this.sql = sql;
        BindingQuery = binding;
        OutputNames = outputs;
        NativeExpression = nativeExpression;
        NativeOutput = nativeOutput;
        this.ownerAlias = ownerAlias;
        this.originalAlias = originalAlias;
        this.explicitOutputs = explicitOutputs;
        this.projection = projection;
        this.fromSql = fromSql;
        this.distinct = distinct;
        this.ownerWildcard = ownerWildcard;
        this.presentation = presentation ??
            new Dictionary<string, string>();
        this.PhysicalOutput = physicalOutput;
        var outputIndex = 0;
        // outputIndex advances only on non-wildcard items, which lines each name up with its
        // projection slot.
        ProjectionNames = [.. projection.Select(expression =>
            expression is "*" ||
            expression.Equals(ownerAlias + ".*",
                StringComparison.OrdinalIgnoreCase)
                ? null
                : explicitOutputs[outputIndex++].Name)];
        // The default token has null Text, so a query without a top-level LIMIT stores -1.
        var limit = SourceReadTableQuery.TopLevel(sql).FirstOrDefault(
            part => part.Text == "LIMIT");
        this.limitOffset = limit.Text == null ? -1 : limit.Position;
        ReadQuery = Create(sql);
    }

    /// <summary>
    /// Copy constructor for derived navigations; it shares the lists, the dictionary and the
    /// queries instead of rebuilding them.
    /// </summary>
    protected SourceRawNavigation(SourceRawNavigation first)
    {
        table = first.table;
        sql = first.sql;
        ownerAlias = first.ownerAlias;
        originalAlias = first.originalAlias;
        explicitOutputs = first.explicitOutputs;
        projection = first.projection;
        fromSql = first.fromSql;
        distinct = first.distinct;
        ownerWildcard = first.ownerWildcard;
        presentation = first.presentation;
        limitOffset = first.limitOffset;
        ReadQuery = first.ReadQuery;
        BindingQuery = first.BindingQuery;
        NativeExpression = first.NativeExpression;
        NativeOutput = first.NativeOutput;
        PhysicalOutput = first.PhysicalOutput;
        ProjectionNames = first.ProjectionNames;
        OutputNames = first.OutputNames;
    }

    /// <summary>
    /// Wraps a query for this table with no extra parameters.
    /// </summary>
    private SourceReadTableQuery Create(string query) =>
        SourceReadTableQuery.Create(new Dictionary<string, string>
        {
            ["table"] = table,
            ["query"] = query
        }, []);

    /// <summary>
    /// A query that starts with a parenthesis after trimming, or that has a top-level UNION, goes
    /// to the union composer; every other query, including an empty one, goes to ReadSingle.
    /// </summary>
    internal static SourceRawNavigation Read(string table, string field,
        IReadOnlyDictionary<string, string> attributes)
    {
        return attributes.GetValueOrDefault("query", "")
                .TrimStart()
                .StartsWith('(') ||
            SourceReadTableQuery.TopLevel(
                attributes.GetValueOrDefault("query", "")).Any(
                    word => word.Text == "UNION")
            ? SourceRawUnion.Compose(table, field, attributes)
            : ReadSingle(table, field, attributes);
    }

    /// <summary>
    /// physicalSlot and nativeSlot are indexes into the projection, wildcard slots included; when
    /// given, they pick the id and fieldid outputs by position instead of by name.
    /// </summary>
    internal static SourceRawNavigation ReadSingle(string table, string field,
        IReadOnlyDictionary<string, string> attributes,
        int? physicalSlot = null, int? nativeSlot = null)
    {
        if (string.IsNullOrWhiteSpace(attributes.GetValueOrDefault("query")))
            throw Bad("Grupowana lista z fieldid wymaga jawnej projekcji SELECT.");
        SourceReadTableQuery original;
        // The first Create validates the query as given, and its failure is rethrown as a 422
        // identity-definition error with the cause attached.
        try
        {
            original = SourceReadTableQuery.Create(attributes, []);
        }
        catch (ApiException ex)
        {
            throw new ApiException(422, "list_identity_definition",
                $"Nie można ustalić kluczy źródłowego SELECT: {ex.Message}",
                ex);
        }
        // After owner aliases are normalized, the query is built again, so every later offset
        // refers to the normalized text.
        var owner = SourceRawOwnerAlias.Normalize(original.Sql, table);
        original = SourceReadTableQuery.Create(new Dictionary<string, string>
        {
            ["table"] = table,
            ["query"] = owner.Sql
        }, []);

        var parts = SourceReadTableQuery.TopLevel(original.Sql);
        if (parts.FirstOrDefault().Text != "SELECT" ||
            parts.Any(part => part.Text == "UNION"))
            throw Bad("Tożsamość wyniku wymaga pojedynczego SELECT bez UNION.");
        var from = parts.FirstOrDefault(part => part.Text == "FROM");
        if (from.Text == null) throw Bad("Brak FROM w źródłowym SELECT.");
        // Position 0 means no clause keyword was found, since SELECT holds that offset, and the
        // FROM body then runs to the end of the string.
        var end = parts.FirstOrDefault(part => part.Text is "WHERE" or
            "GROUP" or "HAVING" or "ORDER" or "LIMIT").Position;
        if (end == 0) end = original.Sql.Length;
        // The +4 skips the FROM keyword itself.
        var fromSql = original.Sql[(from.Position + 4)..end].Trim();
        // Skips the six letters of SELECT, which assumes the keyword starts the string.
        var selectList = original.Sql[6..from.Position].Trim();
        var distinct = Regex.IsMatch(selectList, @"\ADISTINCT\b",
            RegexOptions.IgnoreCase);
        // Removes the eight letters of DISTINCT; the flag is kept so that RawColumns can restore
        // it.
        if (distinct) selectList = selectList[8..].TrimStart();
        var projection = SourceReadTableQuery.SplitProjection(selectList).ToArray();
        var ownerWildcard = false;
        var outputList = new List<Output>();
        var sparseOutputs = new List<Output?>();
        // sparseOutputs keeps one entry per projection item, with null for a wildcard, so that
        // slot indexes stay aligned; outputList holds only the named outputs.
        foreach (var item in projection)
        {
            if (item == "*" || item.Equals(
                owner.SqlAlias + ".*", StringComparison.OrdinalIgnoreCase))
            {
                // A second wildcard is rejected. A bare star is also rejected when the FROM body
                // has a top-level JOIN, because its columns could come from any joined table.
                if (ownerWildcard || item == "*" && SourceReadTableQuery
                    .TopLevel(fromSql).Any(word => word.Text == "JOIN"))
                    throw Bad("Niejednoznaczna gwiazdka SELECT: przy złączeniach " +
                        "wskaż alias.* właściciela i jawne kolumny pozostałych tabel.");
                ownerWildcard = true;
                sparseOutputs.Add(null);
                continue;
            }
            // Takes a trailing "AS name", with optional backticks, as the output name; otherwise a
            // plain reference gives its last segment, so "o.code" is named "code" and "COUNT(*)"
            // without AS has no name.
            var alias = Regex.Match(item,
                @"\s+AS\s+`?(?<name>[A-Za-z_][A-Za-z0-9_]*)`?\s*\z",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var expression = Reference(alias.Success
                ? item[..alias.Index] : item);
            var name = alias.Success ? alias.Groups["name"].Value :
                expression?.Split('.').Last();
            // Output names must be unique without regard to case, at most 256, and must not use
            // the reserved __g5_ prefix.
            if (name == null || outputList.Count >= 256 ||
                outputList.Any(output => output.Name.Equals(name,
                    StringComparison.OrdinalIgnoreCase)) ||
                name.StartsWith("__g5_", StringComparison.OrdinalIgnoreCase))
                throw Bad("SELECT wymaga jednoznacznych nazw wyniku; wyrażenia " +
                    "obliczeniowe muszą mieć AS nazwa. Nie można użyć nazw " +
                    "technicznych __g5_.");
            var output = new Output(name, alias.Success
                ? item[..alias.Index].Trim() : item.Trim());
            outputList.Add(output);
            sparseOutputs.Add(output);
        }

        // The id output is taken from the slot, from the single output named id, or, when there is
        // a wildcard, from a synthesized owner-alias .id; it must resolve to table.id itself.
        var id = physicalSlot.HasValue ? sparseOutputs.ElementAtOrDefault(physicalSlot.Value) :
            outputList.SingleOrDefault(output => output.Name.Equals("id",
                StringComparison.OrdinalIgnoreCase)) ?? (ownerWildcard
                ? new Output("id", owner.SqlAlias + ".id") : null);
        if (id == null || !string.Equals(CanonicalReference(id.Expression),
            table + ".id", StringComparison.OrdinalIgnoreCase))
            throw Bad("SELECT musi jawnie zwrócić fizyczne " + table +
                ".id jako id; agregat lub inny identyfikator nie ustanawia " +
                "właściciela rekordu.");

        Output[] native;
        if (nativeSlot.HasValue)
        {
            var slotted = sparseOutputs.ElementAtOrDefault(nativeSlot.Value);
            native = slotted != null ? [slotted] : [];
        }
        else
            native = outputList.Where(output => output.Name.Equals(field,
                StringComparison.OrdinalIgnoreCase)).ToArray();
        // Fallbacks apply only when no slot was given: first an output whose canonical expression
        // equals the canonical field, then, with a wildcard, a column of the owner table
        // synthesized from the field. With table "items" and alias "i", field "items.code" becomes
        // Output("code", "i.code").
        if (native.Length == 0 && !nativeSlot.HasValue)
            native = outputList.Where(output => string.Equals(
                CanonicalReference(output.Expression), CanonicalReference(field),
                StringComparison.OrdinalIgnoreCase)).ToArray();
        if (native.Length == 0 && !nativeSlot.HasValue && ownerWildcard)
        {
            var canonical = CanonicalReference(field);
            if (canonical != null && canonical.StartsWith(
                table + ".", StringComparison.OrdinalIgnoreCase))
                native = [new(canonical[(table.Length + 1)..],
                    owner.SqlAlias + canonical[table.Length..])];
        }
        // Two outputs that alias the same column also fail here, because the match must be unique
        // and must be a plain column reference.
        if (native.Length != 1 || CanonicalReference(native[0].Expression) == null)
            throw Bad("fieldid wymaga jednej jawnie zwróconej kolumny " +
                "źródłowej, bez agregatu ani wyrażenia: " + field + ".");
        var nativeKey = CanonicalReference(native[0].Expression)!;

        var group = parts.FirstOrDefault(part => part.Text == "GROUP");
        if (group.Text != null)
        {
            // The search starts after GROUP, so only the clause that ends the GROUP BY list bounds
            // it.
            var groupEnd = parts.FirstOrDefault(part => part.Position > group.Position &&
                part.Text is "HAVING" or "ORDER" or "LIMIT").Position;
            if (groupEnd == 0) groupEnd = original.Sql.Length;
            // The +5 skips GROUP, and the regex removes the BY that follows.
            var groupList = Regex.Replace(
                original.Sql[(group.Position + 5)..groupEnd],
                @"\A\s*BY\s+", "", RegexOptions.IgnoreCase);
            // Each GROUP BY item is first resolved through an output name, so an alias such as "c"
            // is checked as its expression, and is then canonicalized for the comparison below.
            var groupItems = SourceReadTableQuery.SplitProjection(groupList)
                .Select(value => CanonicalReference(outputList.SingleOrDefault(
                    output => output.Name.Equals(value.Trim(' ', '`'),
                        StringComparison.OrdinalIgnoreCase))?.Expression ?? value))
                .ToArray();
            if (!groupItems.Contains(table + ".id",
                    StringComparer.OrdinalIgnoreCase) ||
                !groupItems.Contains(nativeKey,
                    StringComparer.OrdinalIgnoreCase))
                throw Bad("Grupowany wynik musi zachować fizyczne id i fieldid " +
                    "jako jawne klucze GROUP BY. Nie wybrano przypadkowego " +
                    "właściciela agregatu.");
        }
        else if (parts.Any(part => part.Text == "HAVING"))
            throw Bad("HAVING z fieldid wymaga jawnego GROUP BY właściciela i klucza wiersza.");

        // Inserts the native expression as a hidden column just before FROM; "SELECT i.id, i.code
        // FROM items i" becomes "SELECT i.id, i.code ,i.code AS `__g5_native_row_key` FROM items
        // i".
        var tagged = original.Sql[..from.Position] + "," +
            native[0].Expression + " AS `__g5_native_row_key` " +
            original.Sql[from.Position..];
        var nativeReference = Reference(native[0].Expression)!;
        // A bare column name is qualified with the owner alias so that it stays unambiguous in the
        // binding query's FROM.
        if (!nativeReference.Contains('.'))
            nativeReference = owner.SqlAlias + "." + nativeReference;
        var readQuery = SourceReadTableQuery.Create(new Dictionary<string, string>
        {
            ["table"] = table,
            ["query"] = "SELECT DISTINCT " + owner.SqlAlias + ".id AS " +
                "__g5_physical_key," + nativeReference +
                " AS __g5_native_key FROM " + fromSql
        }, []);
        // OutputNames always contains "id" and the native output name, even when they come only
        // from a wildcard.
        return new SourceRawNavigation(table, tagged, readQuery, [..outputList
            .Select(output => output.Name)
            .Append("id").Append(native[0].Name).Distinct(
                StringComparer.OrdinalIgnoreCase)],
            nativeKey, native[0].Name,
            owner.SqlAlias, owner.OriginalAlias, outputList, projection,
            original.Sql[from.Position..], distinct, ownerWildcard,
            physicalOutput: id!.Name);

        // Maps an unqualified name, or one qualified by the owner alias or the original alias, to
        // table.column, leaves other aliases as they are, and returns null for a non-reference.
        // With table "items" and alias "i", both "i.id" and "id" give "items.id".
        string? CanonicalReference(string expression)
        {
            var reference = Reference(expression);
            if (reference == null) return null;
            if (!reference.Contains('.')) return table + "." + reference;
            return !reference.StartsWith(owner.SqlAlias + ".",
                StringComparison.OrdinalIgnoreCase) &&
                !reference.StartsWith(owner.OriginalAlias + ".",
                    StringComparison.OrdinalIgnoreCase)
                ? reference : table + reference[reference.IndexOf('.')..];
        }
    }

    /// <summary>
    /// Does the same canonicalization as ReadSingle's local function, using the stored aliases.
    /// </summary>
    private string? Canonical(string expression)
    {
        var reference = Reference(expression);
        if (reference == null) return null;
        if (!reference.Contains('.')) return table + "." + reference;
        return !reference.StartsWith(ownerAlias + ".",
            StringComparison.OrdinalIgnoreCase) &&
            !reference.StartsWith(originalAlias + ".",
                StringComparison.OrdinalIgnoreCase)
            ? reference : table + reference[reference.IndexOf('.')..];
    }

    /// <summary>
    /// Keys are source expressions and values are the display names wanted; each value that is not
    /// already an output is mapped to the output that yields the same canonical column. Example:
    /// {"i.code": "kod"} with Output("code", "i.code") maps "kod" to "code".
    /// </summary>
    internal virtual SourceRawNavigation WithPresentation(
        IReadOnlyDictionary<string, string> aliases)
    {
        var mapped = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var pair in aliases)
        {
            if (OutputNames.Contains(pair.Value, StringComparer.OrdinalIgnoreCase))
                continue;
            var reference = Canonical(pair.Key);
            if (reference == null) continue;
            var output = explicitOutputs.FirstOrDefault(output =>
                string.Equals(Canonical(output.Expression), reference,
                    StringComparison.OrdinalIgnoreCase))?.Name ??
                (ownerWildcard && reference.StartsWith(table + ".",
                    StringComparison.OrdinalIgnoreCase)
                    ? reference[(table.Length + 1)..] : null);
            // TryAdd keeps the first mapping for a display name, and an alias equal to its output
            // is skipped.
            if (output != null && !output.Equals(pair.Value,
                StringComparison.OrdinalIgnoreCase)) mapped.TryAdd(pair.Value, output);
        }

        // With nothing mapped the same instance is returned; otherwise a copy adds the aliases to
        // OutputNames and carries the map for Augment.
        return mapped.Count == 0 ? this :
            new SourceRawNavigation(table, sql, BindingQuery,
                [.. OutputNames.Concat(mapped.Keys)], NativeExpression, NativeOutput,
                ownerAlias, originalAlias, explicitOutputs, projection, fromSql,
                distinct, ownerWildcard, mapped, PhysicalOutput);
    }

    /// <summary>
    /// The names list from RawColumns is not used; Augment receives the physical names.
    /// </summary>
    internal virtual SourceReadTableQuery ForSchema(
        IEnumerable<string> physical)
    {
        var names = physical.ToArray();
        var raw = RawColumns(names);
        return Augment(raw.Sql, names);
    }

    internal virtual (string Sql, IReadOnlyList<string> Names) RawColumns(
        IReadOnlyList<string> names)
    {
        // Physical names are spliced into SQL, so each must be a valid identifier, must not be the
        // hidden key name, and must include id.
        if (names.Any(name => !FormCatalog.ValidIdentifier(name)))
            throw Bad("Nazwa fizycznej kolumny nie ma obsługiwanego identyfikatora SQL.");
        if (names.Contains("__g5_native_row_key",
            StringComparer.OrdinalIgnoreCase))
            throw Bad("Tabela fizyczna używa technicznej nazwy klucza wiersza.");
        if (!names.Contains("id", StringComparer.OrdinalIgnoreCase))
            throw Bad("Brak fizycznego id właściciela źródłowej listy.");
        var currentSql = sql;
        if (ownerWildcard)
        {
            if (explicitOutputs.Any(output => names.Contains(output.Name,
                StringComparer.OrdinalIgnoreCase)))
                throw Bad("Gwiazdka SELECT i jawna projekcja zwracają tę samą " +
                    "nazwę kolumny. Nadaj jawnej kolumnie unikalny alias.");
            // The fieldid column must come from an explicit output or exist in the expanded
            // schema.
            if (!explicitOutputs.Any(output => output.Name == NativeOutput) &&
                !names.Contains(NativeOutput, StringComparer.OrdinalIgnoreCase))
                throw Bad("Brak kolumny fieldid w schemacie rozwiniętej " +
                    "gwiazdki: " + NativeOutput + ".");
            // Each wildcard expands to every physical column; with alias "i" and columns id and
            // code this gives "i.id AS `id`,i.code AS `code`". Explicit items are kept with their
            // own AS.
            var prefix = projection.SelectMany(expression =>
                expression is "*" || expression.Equals(ownerAlias + ".*",
                    StringComparison.OrdinalIgnoreCase)
                    ? names.Select(name => ownerAlias + "." + name +
                        " AS `" + name + "`")
                    : [expression]);
            var nativeSource = NativeExpression.StartsWith(
                table + ".", StringComparison.OrdinalIgnoreCase)
                ? ownerAlias + NativeExpression[table.Length..]
                : NativeExpression;
            // Rebuilds the whole SELECT, since the tagged sql still holds the star; fromSql
            // already begins with FROM.
            currentSql = "SELECT " + (distinct ? "DISTINCT " : "") +
                string.Join(',', prefix) + "," + nativeSource +
                " AS `__g5_native_row_key` " + fromSql;
        }
        // Output order follows the projection, with wildcard slots replaced by the physical names
        // and the hidden key last.
        var outputs = ProjectionNames.SelectMany(name => name is null
            ? names : [name]).Append("__g5_native_row_key").ToArray();
        return (currentSql, outputs);
    }

    internal SourceReadTableQuery Augment(string currentSql,
        IReadOnlyList<string> names)
    {
        string projection;
        if (ownerWildcard)
        {
            // With a wildcard, presentation aliases become extra columns unless a physical column
            // or an explicit output already has that name.
            var extra = presentation.Where(pair =>
                !names.Contains(pair.Key, StringComparer.OrdinalIgnoreCase) &&
                !explicitOutputs.Any(output =>
                    output.Name.Equals(pair.Key,
                        StringComparison.OrdinalIgnoreCase))).Select(pair =>
                ",g5_raw_result." + pair.Value + " AS `" + pair.Key + "`");
            var raw = "SELECT g5_raw_result.*" + string.Join(null, extra) +
                " FROM (" + currentSql + ") AS g5_raw_result";
            return Create("SELECT * FROM (" + raw + ") AS " + table);
        }
        // "id" counts as declared only when an explicit output carries that name.
        var declared = OutputNames.Where(name =>
            !name.Equals("id", StringComparison.OrdinalIgnoreCase) ||
            explicitOutputs.Any(output => output.Name.Equals(name,
                StringComparison.OrdinalIgnoreCase)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Declared outputs are read from the raw result, and physical columns not selected are
        // read from the owner row joined on the physical output. For names id, code, price and
        // outputs id, code, price comes from g5_raw_owner.
        var columns = names.Concat(OutputNames).Distinct(
            StringComparer.OrdinalIgnoreCase).Select(
            name => presentation.TryGetValue(name, out var output)
                ? "g5_raw_result." + output + " AS `" + name + "`"
                : (ownerWildcard || declared.Contains(name)
                    ? "g5_raw_result" : "g5_raw_owner") + "." + name +
                        " AS `" + name + "`").Append(
                "g5_raw_result.__g5_native_row_key");
        projection = "SELECT " + string.Join(',', columns) +
            " FROM (" + currentSql + ") AS g5_raw_result JOIN " + table +
            " AS g5_raw_owner ON g5_raw_owner.id=g5_raw_result." + PhysicalOutput;
        return Create("SELECT * FROM (" + projection + ") AS " + table);
    }

    /// <summary>
    /// An empty predicate returns the unfiltered tagged query. References to the table name and to
    /// the original alias are rewritten to the SQL owner alias before the predicate is added.
    /// </summary>
    internal virtual SourceReadTableQuery Filter(string predicate)
    {
        if (string.IsNullOrWhiteSpace(predicate)) return Create(sql);
        predicate = SourceRawOwnerAlias.Rewrite(predicate,
            table, ownerAlias, false);
        if (!originalAlias.Equals(table, StringComparison.OrdinalIgnoreCase))
            predicate = SourceRawOwnerAlias.Rewrite(predicate,
                originalAlias, ownerAlias, false);
        // With a LIMIT the predicate goes into the part before LIMIT, and the result is joined
        // back to the limited rows, so the filter narrows the rows the limit picked instead of
        // limiting the filtered set again. The key match treats two NULLs as equal.
        if (limitOffset >= 0)
        {
            var matched = SourceReadTableQuery.AddWhere(
                sql[..limitOffset], predicate);
            const string key = "__g5_native_row_key";
            return Create("SELECT g5_limited_rows.* FROM (" + sql +
                ") AS g5_limited_rows JOIN (" + matched + ") AS g5_matching_rows " +
                "ON g5_limited_rows." + PhysicalOutput +
                "=g5_matching_rows." + PhysicalOutput +
                " AND (g5_limited_rows." + key + "=g5_matching_rows." + key +
                " OR (g5_limited_rows." + key + " IS NULL AND g5_matching_rows." +
                key + " IS NULL))");
        }
        return Create(SourceReadTableQuery.AddWhere(sql, predicate));
    }

    /// <summary>
    /// Strips backticks and accepts only "name" or "qualifier.name" identifiers, so "`i`.`code`"
    /// gives "i.code" and "COUNT(*)" gives null.
    /// </summary>
    private static string? Reference(string expression)
    {
        var value = expression.Trim().Replace("`", "", StringComparison.Ordinal);
        return Regex.IsMatch(value,
            @"\A(?:[A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*\z",
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)
            ? value : null;
    }

    /// <summary>
    /// Each validation failure here uses status 422 and the list_identity_definition code.
    /// </summary>
    private static ApiException Bad(string message) =>
        new(422, "list_identity_definition", message);

    /// <summary>
    /// Name is the result column name, and Expression is the SQL text without its AS clause.
    /// </summary>
    private sealed record Output(string Name, string Expression);
}
