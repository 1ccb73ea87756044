/*
 * Maps each physical row id of a source table to a native key value named by a list's fieldid
 * attribute, and turns that mapping into SQL. Read parses the attributes into one of two forms: a
 * plain projection of the table's id and the chosen expression, optionally across left joins, or a
 * raw navigation built from query, groupby or having. WithSchema completes a raw projection once
 * the table's column names are known. ReadSelected resolves selected physical ids to native keys
 * before a write, and RequireBindings rechecks those pairs afterwards, so a write that moved a
 * binding throws 409. The static helpers build byte-exact, NULL-aware key comparisons and literals
 * for that SQL.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal sealed record SourceListIdentity(string Table, string Field, SourceReadTableQuery Query)
{
    /// <summary>
    /// Accepts a bare field or a field with one table prefix, each an ASCII identifier; Read still
    /// checks both parts with FormCatalog.ValidIdentifier.
    /// </summary>
    private static readonly Regex Name = new(
        @"\A(?:(?<table>[A-Za-z_][A-Za-z0-9_]*)\.)?(?<field>[A-Za-z_][A-Za-z0-9_]*)\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Column a raw projection exposes for the native key of each row; Expression and RowPredicate
    /// refer to it.
    /// </summary>
    internal const string RowColumn = "__g5_native_row_key";
    /// <summary>
    /// Output aliases of the query built by Read: Physical carries the table's id and Native
    /// carries the fieldid expression; ReadSelected and RequireBindings select them by these names.
    /// </summary>
    private const string Physical = "__g5_physical_key";
    private const string Native = "__g5_native_key";

    internal SourceRawNavigation? RawProjection { get; init; }

    /// <summary>
    /// Returns this unchanged unless a raw projection still waits for the physical column list; the
    /// resolved projection also replaces Query with its binding query, so the two stay in step.
    /// </summary>
    internal SourceListIdentity WithSchema(IReadOnlyList<string> names)
    {
        if (RawProjection?.NeedsPhysicalSchema != true)
            return this;
        var projection = RawProjection.ResolveSchema(names);
        return this with { RawProjection = projection, Query = projection.BindingQuery };
    }

    /// <summary>
    /// Table orders with Field code gives orders.code, Field c.name stays c.name, and any raw
    /// projection gives orders.__g5_native_row_key.
    /// </summary>
    internal string Expression => RawProjection is null
        ? Field.Contains('.') ? Field : $"{Table}.{Field}"
        : $"{Table}.{RowColumn}";

    /// <summary>
    /// True only for a plain identity whose expression is the owner column of its own table,
    /// compared case-insensitively.
    /// </summary>
    internal bool OwnsColumn(string ownerColumn) =>
        RawProjection is null
        && Expression.Equals($"{Table}.{ownerColumn}", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws 422 unless the top-level projection outputs the owner column under its own name, so a
    /// projection cannot substitute another value for the physical key. For ownerColumn code and
    /// table orders, it accepts code or orders.code, bare or in Identifier form, followed by AS and
    /// the Identifier form of code, compared case-insensitively after trimming.
    /// </summary>
    internal static void RequireOwnerOutput(SourceReadTableQuery query, string ownerColumn)
    {
        // The id column needs no check.
        if (ownerColumn == "id")
            return;
        var from = SourceReadTableQuery.TopLevel(query.Sql)
            .First(word => word.Text == "FROM").Position;
        var label = " AS " + PascalDatabaseHost.Identifier(ownerColumn);
        var explicitOutput = new[] { ownerColumn + label, PascalDatabaseHost.Identifier(ownerColumn) + label };
        var qualified = new[] { query.Table, PascalDatabaseHost.Identifier(query.Table) }
            .SelectMany(prefix => new[] { ownerColumn, PascalDatabaseHost.Identifier(ownerColumn) }
                .Select(column => prefix + "." + column + label))
            .Concat(explicitOutput);
        // The slice starts at index 6, which assumes the SQL begins with SELECT, and ends at the
        // first top-level FROM.
        if (!SourceReadTableQuery.SplitProjection(query.Sql[6..from])
            .Any(projection => qualified.Contains(projection.Trim(), StringComparer.OrdinalIgnoreCase)))
            throw new ApiException(422, "list_identity_projection",
                $"Projekcja listy podmienia fizyczny klucz główny: {ownerColumn}.");
    }

    /// <summary>
    /// Returns a target for writing through a joined field. Field must be alias.column with an
    /// alias other than Table, at least one leftjoin attribute must use that alias, every such join
    /// must read target, and Query must list target; otherwise the result is null.
    /// </summary>
    internal (string Table, string Column)? JoinedWriteTarget(NavigationItem source, string target)
    {
        var parts = Field.Split('.');
        if (parts.Length != 2
            || parts[0].Equals(Table, StringComparison.OrdinalIgnoreCase))
            return null;
        var joins = source.FilterAttributes
            .Where(pair => Regex.IsMatch(pair.Key, @"^(?:dynamic)?leftjoin[0-9]*$")
                && !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => SourceReadTableQuery.ReadJoin(pair.Key, pair.Value))
            .Where(join => join.Alias.Equals(parts[0], StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return joins.Length > 0 && joins.All(join => join.Table.Equals(target, StringComparison.OrdinalIgnoreCase))
            && Query.Tables.Contains(target, StringComparer.OrdinalIgnoreCase)
            ? (target, parts[1])
            : null;
    }

    /// <summary>
    /// A plain identity references only Expression, while a raw one lists its native references;
    /// each reference is mapped through the source's projection aliases before the denial lookup.
    /// </summary>
    internal bool Exposed(NavigationItem source, IReadOnlySet<string> denied, string physicalColumn = "id")
    {
        var references = RawProjection?.NativeReferences
            ?? (IReadOnlyList<string>)new[] { Expression };
        // The identity is hidden if any of these is denied: the physical column, Field, any mapped
        // reference, or the data column of a source field that names Field or a reference.
        return !denied.Contains(physicalColumn)
            && !denied.Contains(Field)
            && !references.Any(reference => denied.Contains(
                source.SourceProjection.Aliases.GetValueOrDefault(reference, reference)))
            && !source.Fields.Any(field =>
                (field.Name.Equals(Field, StringComparison.OrdinalIgnoreCase)
                    || references.Contains(field.Name, StringComparer.OrdinalIgnoreCase))
                && denied.Contains(field.DataColumn ?? field.PhysicalColumn ?? field.Name));
    }

    /// <summary>
    /// Treats every physical source column reachable through a raw projection
    /// as output and applies the same denial to its native alias.
    /// </summary>
    internal void ProtectRawOutput(NavigationItem source, HashSet<string> denied)
    {
        // Nothing is added while the schema is unresolved, when there is no raw projection, or
        // while the identity is still exposed.
        if (RawProjection?.NeedsPhysicalSchema is true
            || RawProjection is not { } projection
            || Exposed(source, denied))
            return;
        denied.Add(projection.NativeOutput);
        // References prefixed with the table name are added unqualified, so orders.code adds code.
        foreach (var input in projection.NativeReferences.Where(reference =>
            reference.StartsWith(Table + ".", StringComparison.OrdinalIgnoreCase)))
            denied.Add(input[(Table.Length + 1)..]);
    }

    /// <summary>
    /// Builds an EXISTS test: the wrapped query must hold a row with the same owner column value
    /// whose native row key equals expression under &lt;=&gt;, so a NULL key matches a NULL
    /// expression. Each dotted part of expression is passed through Identifier.
    /// </summary>
    internal static string RowPredicate(string table, string sql, string alias, string expression, string ownerColumn = "id")
    {
        // id stays unquoted; any other owner column goes through Identifier.
        var owner = ownerColumn == "id" ? "id" : PascalDatabaseHost.Identifier(ownerColumn);
        return $"EXISTS (SELECT 1 FROM ({sql}) AS {alias} "
            + $"WHERE {alias}.{owner}={PascalDatabaseHost.Identifier(table)}.{owner} "
            + $"AND {KeyEquals($"{alias}.{PascalDatabaseHost.Identifier(RowColumn)}", string.Join('.', expression.Split('.').Select(PascalDatabaseHost.Identifier)), nullSafe: true)})";
    }

    internal static SourceListIdentity? Read(
        string table,
        IReadOnlyDictionary<string, string> attributes)
    {
        // A missing fieldid defaults to id, and id or table.id means the physical key itself, so
        // no identity is returned.
        var field = attributes.GetValueOrDefault("fieldid", "id").Trim();
        if (field.Equals("id", StringComparison.OrdinalIgnoreCase)
            || field.Equals($"{table}.id", StringComparison.OrdinalIgnoreCase))
            return null;
        var match = Name.Match(field);
        if (!FormCatalog.ValidIdentifier(table)
            || !match.Success
            || !FormCatalog.ValidIdentifier(match.Groups["field"].Value)
            || match.Groups["table"].Success && !FormCatalog.ValidIdentifier(match.Groups["table"].Value))
            throw Bad($"fieldid wymaga nazwy pola albo tabela.pole: {field}.");
        // Any non-blank query, groupby or having switches to a raw navigation, which supplies its
        // own binding query.
        if (new[] { "query", "groupby", "having" }
            .Any(name => !string.IsNullOrWhiteSpace(attributes.GetValueOrDefault(name))))
        {
            var raw = SourceRawNavigation.Read(table, field, attributes);
            return new SourceListIdentity(table, field, raw.BindingQuery) { RawProjection = raw };
        }
        // Only leftjoin and dynamicleftjoin attributes, optionally numbered, are passed on,
        // together with the base table under the table key.
        var joins = attributes
            .Where(pair => Regex.IsMatch(pair.Key, @"^(?:dynamic)?leftjoin[0-9]*$"))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        static LegacyFormShowTableColumn Column(string alias, string sql) =>
            new(alias, alias, alias, 0, "varchar", "", new Dictionary<string, string> { ["sql"] = sql });
        joins["table"] = table;
        // A qualified field such as c.name is kept as written; a bare name is prefixed with the
        // table.
        var expression = match.Groups["table"].Success ? field : $"{table}.{field}";
        var query = SourceReadTableQuery.Create(joins, [
            Column(Physical, table + ".id"),
            Column(Native, expression)]);
        return new SourceListIdentity(table, field, query);
    }

    internal IReadOnlyDictionary<string, string> ReadSelected(
        PascalDatabaseHost database,
        PascalExecutionContext context,
        IReadOnlyList<string> ids)
    {
        // An empty selection maps to an empty dictionary without querying.
        if (ids.Count == 0)
            return new Dictionary<string, string>();
        // At most 500 ids are allowed, all distinct and all plain positive integers;
        // NumberStyles.None rejects signs, spaces and separators.
        if (ids.Count > 500
            || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count
            || ids.Any(id => !long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0))
            throw Bad("Mapowanie fieldid wymaga jawnego wyboru do 500 różnych rekordów.");
        // The query is bound with the literal 0; a raw projection that still needs its schema is
        // first resolved from the table's current columns.
        var boundQuery = (RawProjection?.NeedsPhysicalSchema == true
                ? WithSchema(database.Columns(Table).Keys.ToArray()).Query
                : Query)
            .Bind("0", context, null);
        // The ids follow the query's own parameters as @g5_key_0, @g5_key_1 and so on.
        var parameters = boundQuery.Parameters
            .Concat(ids.Select((id, index) => ($"@g5_key_{index}", (object)id)))
            .ToArray();
        var owner = PascalDatabaseHost.Identifier(Table);
        var nativeField = $"{owner}.{PascalDatabaseHost.Identifier(Native)}";
        // The binary text form is part of the DISTINCT, so values that differ only by case or
        // collation stay as separate rows and reach the ambiguity check.
        var sql = $"SELECT DISTINCT {owner}.{PascalDatabaseHost.Identifier(Physical)},{nativeField},{TextKey(nativeField)} "
            + $"FROM ({boundQuery.Sql}) AS {owner} WHERE {owner}.{PascalDatabaseHost.Identifier(Physical)} IN ("
            + string.Join(',', ids.Select((_, index) => $"@g5_key_{index}")) + ')';
        var rows = database.QueryParameters(sql, ids.Count + 1, 0, parameters);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            while (!rows.End)
            {
                var physical = rows.Cell(0) ?? "";
                var native = rows.Cell(1) ?? "";
                // The read aborts on a row outside the requested ids, a second, different native
                // value for the same id, or a value longer than 8192 characters.
                if (!ids.Contains(physical, StringComparer.Ordinal))
                    throw Bad("Wynik fieldid wykracza poza zaznaczenie.");
                if (result.TryGetValue(physical, out var previous) && previous != native)
                    throw new ApiException(422, "list_identity_ambiguous",
                        $"fieldid „{Field}” wskazuje kilka wierszy dla rekordu {physical}. Wymagany jest kontekst konkretnego wiersza złączenia.");
                if (native.Length > 8192)
                    throw Bad("Wartość fieldid przekracza limit pola.");
                result[physical] = native;
                rows.InvokeMember("Next", []);
            }
        }
        finally
        {
            // The row set is freed even when a check throws.
            rows.InvokeMember("Free", []);
        }
        // Fewer mapped ids than requested means some rows vanished or no longer match, which is
        // reported as 409.
        if (result.Count != ids.Count)
            throw new ApiException(409, "list_identity_changed",
                "Nie można odczytać wszystkich kluczy fieldid z bieżącego zaznaczenia. Odśwież listę.");
        return result;
    }

    internal void RequireBindings(PascalDatabaseHost database, PascalExecutionContext context, IReadOnlyList<SourceListRow> rows, bool numeric)
    {
        // Accepts 1 to 200 rows, each with a valid physical id and a native id of at most 8192
        // characters.
        if (rows.Count is < 1 or > 200
            || rows.Any(row => !SourceListRow.ValidPhysical(row.PhysicalId)
                || row.NativeId is null || row.NativeId.Length > 8192))
            throw Bad("Nieprawidłowy wektor kluczy kontroli zapisu XML.");
        var boundQuery = (RawProjection?.NeedsPhysicalSchema == true
                ? WithSchema(database.Columns(Table).Keys.ToArray()).Query
                : Query)
            .Bind("0", context, null);
        const string alias = "g5_xml_binding";
        var physical = $"{alias}.{PascalDatabaseHost.Identifier(Physical)}";
        var native = $"{alias}.{PascalDatabaseHost.Identifier(Native)}";
        // Values are inlined: the physical id directly after validation, and the native key as a
        // checked literal through KeyMatch. For row 5 with text key abc, the predicate checks
        // physical=5 and byte-exact equality with abc.
        var predicates = rows.Select((row, index) =>
            $"({physical}={row.PhysicalId} AND {KeyMatch(native, SqlLiteral(row.NativeId, numeric, "list_xml_identity"), row.NativeId, numeric)})");
        // A LIMIT one above the row count lets an extra match surface as a change instead of being
        // cut off.
        var bindings = database.QueryParameters($"SELECT {physical},{native} FROM ({boundQuery.Sql}) AS {alias} "
            + $"WHERE {string.Join(" OR ", predicates)} LIMIT {(rows.Count + 1).ToString(CultureInfo.InvariantCulture)}", rows.Count + 1, 0, boundQuery.Parameters);
        var before = rows.Select(row => row.Key).ToHashSet(StringComparer.Ordinal);
        ApiException changed() => new(409, "list_xml_identity_changed",
            "Zapis zmienił powiązanie fieldid wybranego rekordu. Transakcję wycofano.");
        var actual = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            while (!bindings.End)
            {
                var value = bindings.Cell(1) ?? "";
                // A NULL numeric key reads as 0, in line with the numeric NULL branch of KeyMatch.
                if (numeric && value.Length == 0)
                    value = "0";
                // Each result becomes physical|value and must be an expected row key that has not
                // been seen yet.
                var key = bindings.Cell(0) + "|" + value;
                if (!before.Contains(key) || !actual.Add(key))
                    throw changed();
                bindings.InvokeMember("Next", []);
            }
        }
        finally
        {
            bindings.InvokeMember("Free", []);
        }
        // An expected pair that is missing also means the write changed a binding.
        if (!actual.SetEquals(before))
            throw changed();
    }

    internal static string SqlLiteral(string value, bool numeric, string code, bool binaryText = false)
    {
        // Text becomes a hex literal of its UTF-8 bytes, with a _utf8mb4 introducer unless
        // binaryText is set, so no quoting or escaping is involved; ab gives _utf8mb4 X'6162'.
        if (!numeric)
            return (binaryText ? "" : "_utf8mb4 ")
                + $"X'{Convert.ToHexString(Encoding.UTF8.GetBytes(value))}'";
        // Keep the source lexical form. Equality still uses SQL numeric semantics.
        if (!Regex.IsMatch(value, @"\A-?[0-9]+(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?\z",
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking))
            throw new ApiException(422, code, "Liczbowy klucz źródłowego wiersza nie ma poprawnej reprezentacji SQL.");
        // Digits with an optional minus, fraction and exponent pass through unchanged; anything
        // else throws 422 with the given code.
        return value;
    }

    /// <summary>The physical id of a read row as text; NULL reads as empty and fails ValidPhysical.</summary>
    internal static string PhysicalText(object? value) =>
        value is null or DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// The native key of a read row as text. A NULL key reads as nullText: "0" for a numeric key
    /// column, empty for any other.
    /// </summary>
    internal static string NativeText(object? value, string nullText) =>
        value is null or DBNull ? nullText : Convert.ToString(value, CultureInfo.InvariantCulture) ?? nullText;

    /// <summary>
    /// Definition and selection errors share status 422 and this code.
    /// </summary>
    private static ApiException Bad(string message) =>
        new(422, "list_identity_definition", message);

    // Preserve text bytes, not collation: explicit XML "ABC" must not match SQL "abc".
    internal static string TextKey(string expression) => $"CAST(CONVERT({expression} USING utf8mb4) AS BINARY)";

    // Native string keys are compared byte-exact, not by the column collation.
    internal static string KeyEquals(string column, string value, bool nullSafe = false)
    {
        // nullSafe uses <=>, so NULL equals NULL. The second clause skips the byte comparison when
        // the column's charset is binary and otherwise also requires the utf8mb4 bytes to match.
        var comparison = nullSafe ? " <=> " : "=";
        return $"({column}{comparison}{value} AND (CHARSET({column})='binary' OR {TextKey(column)}{comparison}{TextKey(value)}))";
    }

    // An empty text key or a numeric zero key also matches NULL.
    internal static string KeyMatch(
        string column,
        string value,
        string key,
        bool? numeric = null)
    {
        // A numeric key compares with plain = only.
        var exact = numeric == true
            ? $"{column}={value}"
            : KeyEquals(column, value);
        // A null numeric flag counts as text here, so an empty key also matches NULL.
        if ((key == "" && numeric != true) || (key == "0" && numeric == true))
            return $"({exact} OR {column} IS NULL)";
        // Without a declared key type, a "0" key also matches a binary NULL.
        return key == "0" && numeric is null
            ? $"({exact} OR ({column} IS NULL AND CHARSET({column})='binary'))"
            : exact;
    }
}
