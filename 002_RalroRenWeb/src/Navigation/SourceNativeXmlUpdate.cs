using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>Source-native single-table UPDATE of the modelled Pascal query grammar.</summary>
internal sealed record SourceNativeXmlUpdate(string Table, string Key, string Set, bool Quoted)
{
    /// <summary>Compiled extra AND condition of the physical form, if any.</summary>
    internal NavigationPredicatePlan? Guard { get; private init; }
    /// <summary>
    /// True only when the whole SET clause is row_status = -1, with or without backticks and in any
    /// letter case, which marks the update as hiding rows.
    /// </summary>
    internal bool GuardedHide => Regex.IsMatch(Set, @"\A\s*`?row_status`?\s*=\s*-1\s*\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Reads only the exact current-table form with one `:id:` and no extra WHERE branch.</summary>
    internal static SourceNativeXmlUpdate Read(string sql) => Parse(sql, false);
    /// <summary>Physical form: unquoted id=:id: with an optional AND guard.</summary>
    internal static SourceNativeXmlUpdate ReadPhysical(string sql) => Parse(sql, true);
    private static SourceNativeXmlUpdate Parse(string sql, bool physical)
    {
        Match match = Template.Match(sql);
        // One current marker can be id, fieldid, or another column.
        if (!match.Success || sql.Split(":id:").Length != 2 || !FormCatalog.ValidIdentifier(match.Groups["table"].Value) || !FormCatalog.ValidIdentifier(match.Groups["key"].Value)
            || (match.Groups["scope"].Success && !match.Groups["scope"].Value.Equals(match.Groups["table"].Value, StringComparison.OrdinalIgnoreCase)))
            throw Unsupported();
        SourceNativeXmlUpdate result = new(match.Groups["table"].Value, match.Groups["key"].Value,
            match.Groups["set"].Value, match.Groups["value"].Value.StartsWith('\''));
        // The physical form needs an unquoted id key; only the physical form may carry a guard.
        if (physical && (!result.Key.Equals("id", StringComparison.OrdinalIgnoreCase) || result.Quoted) || !physical && match.Groups["guard"].Success)
            throw Unsupported();
        // Use the ordinary selected multi-row boundary: independent SET clauses only, no column scope or cross-SET dependency.
        if (!SourceSelectedRowsWritePolicy.SupportsXmlTemplate($"UPDATE {result.Table} SET {result.Set} WHERE id=:id:", physical))
            throw Unsupported();
        if (match.Groups["guard"].Success)
        {
            NavigationPredicatePlan guard = NavigationPredicate.Compile(match.Groups["guard"].Value, result.Table);
            // A guard that compiles to empty SQL is refused rather than dropped, since dropping it
            // would widen the update.
            if (guard.Sql.Length == 0) throw Unsupported();
            result = result with { Guard = guard };
        }
        return result;
    }
    /// <summary>Whether the statement is in the supported single-row form.</summary>
    internal static bool Supports(string sql) { try { Read(sql); return true; } catch (ApiException) { return false; } }

    /// <summary>The parsed physical form, only when it is guarded or hides the row; otherwise null.</summary>
    internal static SourceNativeXmlUpdate? GuardedPhysical(string sql)
    {
        try
        {
            SourceNativeXmlUpdate result = ReadPhysical(sql);
            // A physical form with neither a guard nor a hide is returned as null.
            return result.Guard is not null || result.GuardedHide ? result : null;
        }
        catch (ApiException) { return null; }
    }
    /// <summary>Table named by an UPDATE statement, or null.</summary>
    internal static string? Target(string sql)
    {
        Match match = Regex.Match(sql, @"\A\s*UPDATE\s+`?(?<table>[a-z0-9_]+)`?\s+SET\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
        return match.Success ? match.Groups["table"].Value : null;
    }
    internal void Validate(string table, IReadOnlySet<string> fields)
    {
        if (!Table.Equals(table, StringComparison.OrdinalIgnoreCase)) throw Unsupported("Tabela UPDATE musi być bieżącą tabelą źródłową.");
        new SourceSelectedRowsWritePolicy(table, ["1"], fields, "id", false, true).Validate($"UPDATE {Table} SET {Set} WHERE id=1");
    }

    /// <summary>Adds the technical row_status field when the update hides rows.</summary>
    internal IReadOnlySet<string> WithTechnicalStatus(IReadOnlySet<string> fields) => GuardedHide
        ? fields.Append("row_status").ToHashSet(StringComparer.OrdinalIgnoreCase) : fields;
    /// <summary>SQL literal for one ':id:' value, following the source quoting.</summary>
    internal string Literal(string value, bool numeric)
    {
        // A text fieldid needs ':id:' quoted in the source, since an unquoted text literal would
        // break the statement.
        if (!numeric && !Quoted) throw Unsupported("Tekstowy fieldid wymaga w XML warunku z ':id:' w apostrofach.");
        return SourceListIdentity.SqlLiteral(value, numeric && !Quoted, "list_xml_identity");
    }
    private static string Q(string name) => DatabaseSession.Identifier(name);
    /// <summary>Applies the guard and SET clause to one validated physical row.</summary>
    internal async Task<bool> ExecuteGuardedAsync(DbConnection c, DbTransaction tx, string database, string id, CancellationToken ct)
    {
        if ((Guard is null && !GuardedHide) || !SourceListRow.ValidPhysical(id)) throw Unsupported();
        // Validates the SET clause by itself before it is built into the command, which reads the
        // schema from the database argument.
        PascalDatabaseHost.ValidateStatement($"UPDATE {Q(Table)} SET {Set} WHERE id=1", database, true);
        DbCommand update = DatabaseSession.Command(c, tx,
            $"UPDATE {Q(database)}.{Q(Table)} SET {Set} WHERE id=@g5_selected_id AND ({Guard?.Sql ?? "1=1"})");
        await using (update)
        {
            BusinessDb.AddWithValue(update.Parameters, "@g5_selected_id", id);
            foreach (NavigationParameter parameter in Guard?.Parameters ?? [])
                BusinessDb.AddWithValue(update.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
            // Returns false when the guard excluded the row or nothing matched, and no error is
            // thrown.
            return await update.ExecuteNonQueryAsync(ct) is var n && n != 0;
        }
    }

    /// <summary>Every selected fieldid accounts for exactly its own physical siblings before writes.</summary>
    internal async Task RequireOwners(DbConnection c, DbTransaction tx, string database,
        IReadOnlyList<SourceListRow> rows, bool numeric, CancellationToken ct)
    {
        // Duplicate native ids collapse into one choice, while their physical ids stay grouped
        // under it in expected.
        string[] choices = rows.Select(row => row.NativeId).Distinct(StringComparer.Ordinal).ToArray();
        Dictionary<string, HashSet<string>> expected = rows.GroupBy(row => row.NativeId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(row => row.PhysicalId).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);
        // The limit is rows.Count + 1, one past the total selected physical rows.
        Dictionary<string, HashSet<string>> found = await ReadMatches(c, tx, database, Table, Key,
            choices, value => Literal(value, numeric), rows.Count + 1, ct);
        // Each choice must find exactly the physical ids selected for it. A missing or surplus
        // sibling throws, and the caller's transaction is rolled back.
        if (choices.Any(value => !found[value].SetEquals(expected[value])))
            throw new ApiException(422, "list_xml_key_mapping",
                $"Warunek XML UPDATE {Table}.{Key} nie wskazuje dokładnie właścicieli wybranych wierszy fieldid. Nie podmieniono klucza na fizyczne id; transakcję wycofano.");
    }

    /// <summary>Maps each selected fieldid to exactly one physical row of the target table.</summary>
    internal static async Task<SourceListRow[]> MapTargets(DbConnection c, DbTransaction tx,
        string database, string table, string key, IReadOnlyList<SourceListRow> source, bool numeric,
        CancellationToken ct)
    {
        string[] values = source.Select(row => row.NativeId).Distinct(StringComparer.Ordinal).ToArray();
        // Here the literal follows only the numeric flag and not the source quoting, unlike
        // Literal.
        Dictionary<string, HashSet<string>> matches = await ReadMatches(c, tx, database, table, key,
            values, value => SourceListIdentity.SqlLiteral(value, numeric, "list_xml_identity"), values.Length + 1, ct);
        // Each selected value must match exactly one target row.
        if (values.Any(value => matches[value].Count != 1))
            throw new ApiException(422, "list_xml_target_ambiguous",
                $"Klucz fieldid nie wskazuje dokładnie jednego rekordu tabeli docelowej {table} w kolumnie {key}. Transakcję wycofano.");
        // Single() cannot throw here because every value was checked above to have exactly one
        // match.
        return values.Select(value => new SourceListRow(matches[value].Single(), value)).ToArray();
    }
    /// <summary>Bounded, locked read of the physical ids matching each choice.</summary>
    private static async Task<Dictionary<string, HashSet<string>>> ReadMatches(DbConnection c, DbTransaction tx,
        string database, string table, string key, string[] choices, Func<string, string> literal,
        int limit, CancellationToken ct)
    {
        // Caps a read at 200 choices; the limit must be at least 2 so a duplicate or surplus row
        // can still show up, and at most 201.
        if (choices.Length is < 1 or > 200 || limit is < 2 or > 201) throw Unsupported();
        Dictionary<string, HashSet<string>> found = choices.ToDictionary(value => value, _ => new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
        string column = Q(key);
        string[] clauses = choices.Select(value => SourceListIdentity.KeyEquals(column, literal(value))).ToArray();
        // The CASE tags each returned row with the index of the first choice it matches, so one
        // query can serve all choices and rows split back per choice.
        string marker = "CASE " + string.Join(' ', clauses.Select((predicate, index) => $"WHEN {predicate} THEN {index.ToString(CultureInfo.InvariantCulture)}")) + " END";
        // LIMIT is one more than the most rows any caller expects, so an extra match is still read
        // and fails the later comparison instead of passing unseen. FOR UPDATE locks the matched
        // rows until the transaction ends, so later writes act on the same owners.
        DbCommand command = BusinessDb.Command($"SELECT id,{marker} FROM {Q(database)}.{Q(table)} WHERE {string.Join(" OR ", clauses)} LIMIT {limit.ToString(CultureInfo.InvariantCulture)} FOR UPDATE", c, tx);
        await using (command)
        {
            DbDataReader reader = await command.ExecuteReaderAsync(ct);
            await using (reader)
            {
                while (await reader.ReadAsync(ct))
                {
                    int index = reader.GetInt32(1);
                    string physicalId = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? "";
                    // An index outside the choices or an invalid physical id aborts the read
                    // instead of being dropped.
                    if (index < 0 || index >= choices.Length || !SourceListRow.ValidPhysical(physicalId))
                        throw Unsupported("Nieprawidłowy fizyczny klucz celu UPDATE.");
                    found[choices[index]].Add(physicalId);
                }
            }
        }
        return found;
    }

    /// <summary>Writes only after owners are validated; original quoting, order, and numeric bytes stay unchanged.</summary>
    internal async Task Execute(DbConnection c, DbTransaction tx, string database, string value, bool numeric,
        IReadOnlyList<string> owners, CancellationToken ct)
    {
        // Owners go into IN() as raw text, so each must pass ValidPhysical, and there must be
        // between 1 and 200 of them.
        if (owners.Count is < 1 or > 200 || owners.Any(owner => !SourceListRow.ValidPhysical(owner))) throw Unsupported();
        DbCommand command = BusinessDb.Command(
            $"UPDATE {Q(database)}.{Q(Table)} SET {Set} WHERE {SourceListIdentity.KeyEquals(Q(Key), Literal(value, numeric))} AND id IN ({string.Join(',', owners)})", c, tx);
        await using (command) await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Error for source UPDATE statements outside the supported form.</summary>
    private static ApiException Unsupported(string? detail = null) =>
        new(422, "list_xml_identity",
            $"Źródłowe polecenie UPDATE wymaga prostego warunku klucz=:id: i skalarnych wartości SET.{(detail is null ? "" : " " + detail)}");
    /// <summary>
    /// Accepts only UPDATE t SET ... WHERE [t.]key = :id: or key IN (:id:), quoted or not, with one
    /// optional AND guard and an optional trailing semicolon. NonBacktracking keeps matching linear
    /// on configuration text; Singleline lets SET and the guard span lines.
    /// </summary>
    private static readonly Regex Template = new(@"\A\s*UPDATE\s+`?(?<table>[a-z0-9_]+)`?\s+SET\s+(?<set>.+?)\s+WHERE\s*(?:(?:`(?<scope>[a-z0-9_]+)`|(?<scope>[a-z0-9_]+))\s*\.\s*)?`?(?<key>[a-z0-9_]+)`?\s*(?:=\s*(?<value>':id:'|:id:)|IN\s*\(\s*(?<value>':id:'|:id:)\s*\))(?:\s+AND\s+(?<guard>.+?))?\s*;?\s*\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking | RegexOptions.Singleline);
}
