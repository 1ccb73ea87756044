/*
 * Builds and checks the SQL that the resource planner runs against a user-supplied source SELECT.
 * ResourcePlannerRows narrows the source to the user's branch or own records.
 * RequireResourceProjection refuses queries that reach private columns of settings tables.
 * ResourceResultColumns reads the source's output column names without fetching rows.
 * ResourcePageRows wraps the source to read one size-capped page of text values, and
 * ResourceIdentity accepts only canonical positive integer IDs. All of them rebind the source
 * command's own parameters alongside their added "@rp" ones.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    private static Forms.SourceSqlBoundCommand ResourcePlannerRows(AuthorizedResourcePlanner access, Forms.SourceSqlBoundCommand command)
    {
        // Column qualifies a field with the reference that ResourceReference returns for the
        // definition's table. Each added filter therefore points at that table rather than at a
        // same-named column of another joined table.
        var definition = access.Origin.Definition; var reference = ResourceReference(command.Sql, definition.Table); string Column(string field) => Identifier(reference) + "." + Identifier(field);
        // The parameters are copied into a new list, so the added bindings never change the
        // incoming command.
        var filters = new List<string>(); var bindings = command.Parameters.ToList();
        if (access.Permissions.UserOptions?.GetValueOrDefault("opc_odz") == "1")
        {
            if (!access.Schema.ContainsKey("id_oddzial")) throw SourceResourcePlannerDefinition.Bad("Ograniczenie oddziału wymaga " + definition.Table + ".id_oddzial.");
            // Rows with id_oddzial 0 stay visible to every branch. A user without a branch binds
            // "0", so that user sees only those shared rows.
            filters.Add("(" + Column("id_oddzial") + "=@rpBranch OR " + Column("id_oddzial") + "=0)");
            bindings.Add(("@rpBranch", access.Identity.Branch?.Id ?? "0"));
        }
        if (access.Permissions.UserOptions?.GetValueOrDefault("opc_tsr") == "1")
        {
            var own = new List<string>(); var owner = access.Schema.ContainsKey("id_opiekun");
            // The author match counts only while no keeper is set (0 or NULL). Once a keeper is
            // assigned, only that keeper matches through id_opiekun.
            if (owner) own.Add(Column("id_opiekun") + "=@rpUser"); if (access.Schema.ContainsKey("add_id_users")) own.Add("(" + Column("add_id_users") + "=@rpUser" + (owner ? " AND (" + Column("id_opiekun") + "=0 OR " + Column("id_opiekun") + " IS NULL)" : "") + ")");
            if (access.Schema.TryGetValue("wykonawcy", out var executors))
            {
                var text = executors.Type.ToLowerInvariant();
                // Integer executor columns hold a single user ID, so plain equality is enough.
                if (text is "int" or "integer" or "bigint" or "smallint" or "tinyint" or "mediumint") own.Add(Column("wykonawcy") + "=@rpUser");
                else { own.Add("CAST(" + Column("wykonawcy") + " AS CHAR) LIKE @rpExecutors"); bindings.Add(("@rpExecutors", "%;" + access.Identity.User.Id + ";%")); }
            }
            // Without a keeper, author or executor column there is no way to decide ownership, so
            // the definition is rejected rather than showing every row.
            if (own.Count == 0) throw SourceResourcePlannerDefinition.Bad("Ograniczenie własnych rekordów wymaga opiekuna lub autora w " + definition.Table + ".");
            // Every ownership test shares the single @rpUser binding.
            filters.Add("(" + string.Join(" OR ", own) + ")"); bindings.Add(("@rpUser", access.Identity.User.Id));
        }
        // The branch and ownership conditions must both hold; each condition's own alternatives
        // were already ORed inside its parentheses.
        return new(Forms.SourceReadTableQuery.AddWhere(command.Sql, string.Join(" AND ", filters)), bindings);
    }

    private async Task RequireResourceProjection(DbConnection c, DbTransaction tx, ConnectionInfo info, SourceResourcePlannerQuery query, IReadOnlyList<string> outputs, CancellationToken ct)
    {
        // The pattern yields quoted strings, backtick-quoted names and bare words. The 100 ms
        // timeout throws while the matches are enumerated if scanning takes longer.
        var sql = query.Source.Sql; var tokens = System.Text.RegularExpressions.Regex.Matches(sql, @"'(?:[^'\\]|'')*'|`[^`]+`|[A-Za-z_][A-Za-z0-9_]*", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var previous = "";
        foreach (System.Text.RegularExpressions.Match token in tokens)
        {
            if (token.Value.StartsWith('\'')) { previous = ""; continue; }
            var after = token.Index + token.Length; while (after < sql.Length && char.IsWhiteSpace(sql[after])) after++;
            var value = token.Value.Trim('`');
            // A word is kept as a possible column reference unless it follows AS or is followed by
            // "." or "(". This drops aliases, table qualifiers and function names. For "u.secret"
            // only "secret" is kept.
            if (previous != "AS" && (after >= sql.Length || sql[after] != '.') && (after >= sql.Length || sql[after] != '(')) identifiers.Add(value);
            previous = value.ToUpperInvariant();
        }
        var from = Forms.SourceReadTableQuery.TopLevel(sql).FirstOrDefault(part => part.Item1 == "FROM");
        // The projection is taken from offset 6 up to the top-level FROM. It counts as a wildcard
        // when any item is "*" or "alias.*".
        var wildcard = from.Item1 != null && Forms.SourceReadTableQuery.SplitProjection(sql[6..from.Item2]).Any(part => part.Trim() == "*" || System.Text.RegularExpressions.Regex.IsMatch(part.Trim(), @"\A(?:`?[A-Za-z_][A-Za-z0-9_]*`?)\.\*\z"));
        foreach (var kind in ResourceSettingsKinds)
        {
            // Only settings tables that the source query actually names are checked.
            var policy = SettingsDefinition(kind); if (!query.Source.Tables.Contains(policy.Table, StringComparer.OrdinalIgnoreCase)) continue;
            var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, policy.Table, ct);
            var allowed = policy.Columns.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The live columns of the table are read, and those absent from the policy list are
            // private. Columns added to the table later are private by default.
            var restricted = columns.Keys.Where(field => !allowed.Contains(field)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A private column is rejected if it is named directly, or if a wildcard lets it reach
            // the output columns.
            if (identifiers.Any(restricted.Contains) || (wildcard && outputs.Any(restricted.Contains))) throw new ApiException(403, "resource_planner_private_field", "Zapytanie planera odwołuje się do prywatnego pola tabeli " + policy.Table + ". Wybierz publiczne dane etykiety zasobu.");
        }
    }
    /// <summary>
    /// Settings tables a planner query may name only through the columns their settings screens
    /// show; every other column of them counts as private.
    /// </summary>
    private static readonly string[] ResourceSettingsKinds =
        ["users", "company", "numbering", "defaults", "message-choices", "notifications",
         "notifications-recurring", "document-locks", "currencies", "branches", "positions", "reminders",
         "registered"];

    private static string ResourceOutput(string name)
    {
        // Names must have 1 to 256 characters and no control characters. Backticks are doubled so
        // the name stays one quoted identifier.
        if (name.Length is 0 or > 256 || name.Any(char.IsControl)) throw SourceResourcePlannerDefinition.Bad("Wynik SELECT zawiera nieobsługiwaną nazwę kolumny.");
        return "`" + name.Replace("`", "``") + "`";
    }
    private static async Task<string[]> ResourceResultColumns(DbConnection c, DbTransaction tx, Forms.SourceSqlBoundCommand bound, CancellationToken ct)
    {
        // Wrapping the source in a subquery with LIMIT 0 returns the column metadata without
        // transferring any rows.
        await using var command = CreateCommand(c, tx, "SELECT * FROM (" + bound.Sql + ") AS rp_metadata LIMIT 0");
        foreach (var binding in bound.Parameters) BusinessDb.AddWithValue(command.Parameters, binding.Name, binding.Value);
        await using var lease = await MySqlReadLease.OpenAsync(command, ct);
        if (lease.Reader.FieldCount is < 1 or > 512) throw SourceResourcePlannerDefinition.Bad("Źródłowy SELECT wymaga od 1 do 512 kolumn.");
        var names = Enumerable.Range(0, lease.Reader.FieldCount).Select(lease.Reader.GetName).ToArray();
        // Duplicates are compared case-insensitively because the page rows are stored in
        // case-insensitive dictionaries.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length) throw SourceResourcePlannerDefinition.Bad("Źródłowy SELECT ma powtórzone nazwy wynikowych kolumn.");
        return names;
    }
    private static async Task<List<Dictionary<string, string?>>> ResourcePageRows(DbConnection c, DbTransaction tx, Forms.SourceSqlBoundCommand bound, IReadOnlyList<string> selected, int offset, int limit, string where, IReadOnlyList<(string Name, object? Value)> filters, CancellationToken ct, bool orderByIdentity = false, string? versionSql = null)
    {
        // These two names are appended as metadata columns, so a source column with either name
        // would clash with them.
        if (selected.Any(name => name.Equals("ResourcePlannerOversizedValue", StringComparison.OrdinalIgnoreCase) || name.Equals(ResourceVersionColumn, StringComparison.OrdinalIgnoreCase))) throw SourceResourcePlannerDefinition.Bad("Kolumna źródłowa koliduje z metadanymi odczytu planera.");
        // The CASE yields the 1-based position of the first value over 64000 bytes, or 0. With
        // columns id, name, notes and a 70000-byte name, it returns 2, and the error names "name".
        var branches = "CASE " + string.Join(' ', selected.Select((name, index) => "WHEN OCTET_LENGTH(" + ReportDataColumn(name) + ")>64000 THEN " + (index + 1))) + " ELSE 0 END";
        // Oversized values are replaced by NULL in the query itself, so they are never sent to the
        // client.
        var outputs = selected.Select(name => "CASE WHEN OCTET_LENGTH(" + ReportDataColumn(name) + ")<=64000 THEN " + ReportDataColumn(name) + " ELSE NULL END AS " + ResourceOutput(name));
        var sql = "SELECT " + string.Join(',', outputs) + "," + branches + " AS " + ResourceOutput("ResourcePlannerOversizedValue") + (versionSql == null ? "" : "," + versionSql + " AS " + ResourceOutput(ResourceVersionColumn)) + " FROM (" + bound.Sql + ") AS rp_data" + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where) + (orderByIdentity ? " ORDER BY " + ReportDataColumn(selected[0]) : "") + " LIMIT @rpLimit OFFSET @rpOffset";
        await using var command = CreateCommand(c, tx, sql);
        foreach (var binding in bound.Parameters.Concat(filters)) BusinessDb.AddWithValue(command.Parameters, binding.Name, binding.Value);
        // One row beyond the limit is requested. With limit 50, up to 51 rows come back, and the
        // extra row shows that another page exists.
        BusinessDb.AddWithValue(command.Parameters, "@rpLimit", limit + 1); BusinessDb.AddWithValue(command.Parameters, "@rpOffset", offset);
        await using var lease = await MySqlReadLease.OpenAsync(command, ct); var reader = lease.Reader; var rows = new List<Dictionary<string, string?>>(); long total = 0;
        while (rows.Count <= limit && await reader.ReadAsync(ct))
        {
            // The flag column sits right after the selected columns, at index selected.Count.
            var branch = Convert.ToInt32(reader.GetValue(selected.Count), CultureInfo.InvariantCulture); if (branch > 0) throw SourceResourcePlannerDefinition.Bad("Pole planera " + selected[branch - 1] + " przekracza 64000 bajtów.");
            var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase); var rowBytes = 0;
            // Each value becomes text and may hold at most 16000 characters. The row total is
            // summed from text lengths.
            for (var i = 0; i < selected.Count; i++) { var text = reader.IsDBNull(i) ? null : SourceCalendarQuery.Text(reader.GetValue(i)); if (text?.Length > 16000) throw SourceResourcePlannerDefinition.Bad("Pole planera " + selected[i] + " przekracza 16000 znaków."); rowBytes += text?.Length ?? 0; row.Add(selected[i], text); }
            // Each row is capped at 64000 and the whole page at 4,000,000 of these summed lengths.
            total += rowBytes; if (rowBytes > 64000 || total > 4_000_000) throw SourceResourcePlannerDefinition.Bad("Strona planera przekracza limit rozmiaru. Zawęź stronę lub opisy.");
            // When requested, the version value sits one column after the oversize flag.
            if (versionSql != null) row.Add(ResourceVersionColumn, reader.IsDBNull(selected.Count + 1) ? null : SqlTextValue.Value(reader.GetValue(selected.Count + 1), "wartość tekstowa SQL", "database_text_encoding"));
            rows.Add(row);
        }
        return rows;
    }
    private static string ResourceIdentity(string value)
    {
        // NumberStyles.None rejects signs and whitespace. The round-trip check then rejects forms
        // such as "007", which parses to 7 but does not equal "7".
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0 || parsed.ToString(CultureInfo.InvariantCulture) != value) throw SourceResourcePlannerDefinition.Bad("Zapytanie zasobów lub zdarzeń nie zwróciło poprawnego dodatniego ID.");
        return value;
    }
}
