/*
 * Reads and checks definitions of extra fields that the dk_addons registry holds for one table.
 * ReadColumnCaptionsAsync gives visible captions keyed by column. ReadAsync builds a Snapshot from
 * the definitions, the table's real columns and a SHA-256 fingerprint of both. Validate checks an
 * edit request against that Snapshot, gives each new field the next free aifcN column, and demands
 * confirmation when existing definitions are left out. SqlType maps a type caption to a SQL column
 * type and throws the same 422 error as Invalid for unknown types.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using MySqlConnector;

namespace RalroRen.Web.Forms;

internal static class AdditionalFieldDefinitions
{
    internal const string Registry = "dk_addons";

    /// <summary>
    /// Only these exact captions (ordinal match) are accepted as the type of a new field in
    /// Validate; SqlType also accepts further aliases that existing definitions may carry.
    /// </summary>
    internal static readonly string[] Types = ["Ciąg znaków", "Liczba (int)", "Liczba (double)", "Data", "Data i czas", "Pole CHECKBOX"];

    /// <summary>
    /// Returns an empty dictionary when the table has more than 100 registry rows, or when MySQL
    /// reports an unknown column (1054) or a missing table (1146).
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, string>> ReadColumnCaptionsAsync(
        System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction? tx,
        string table,
        CancellationToken ct)
    {
        var captions = new List<(string Column, string Caption)>();

        try
        {
            await using var command = DatabaseSession.Command(
                c,
                tx,
                "SELECT fnazwa,nazwa,visible FROM dk_addons WHERE tabela=@table LIMIT 101");
            command.Parameters.AddWithValue("@table", table);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // LIMIT 101 lets a 101st row show that the 100-row limit is exceeded without
                // reading the rest.
                if (captions.Count == 100)
                {
                    return new Dictionary<string, string>();
                }

                // The caption is kept only when visible is "1"; otherwise it is empty, and the
                // filter below then drops that column.
                captions.Add((
                    Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    Convert.ToString(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture) == "1"
                        ? Convert.ToString(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture) ?? ""
                        : ""));
            }
        }
        catch (MySqlException mysql) when (mysql.Number is 1054 or 1146)
        {
            return new Dictionary<string, string>();
        }

        // Invalid identifiers, blank captions and case-insensitive duplicates are dropped, so rows
        // "Aifc1" and "aifc1" both disappear instead of one winning.
        return captions
            .Where(entry => FormCatalog.ValidIdentifier(entry.Column))
            .GroupBy(entry => entry.Column, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1 && !string.IsNullOrWhiteSpace(group.First().Caption))
            .ToDictionary(group => group.Key, group => group.First().Caption, StringComparer.OrdinalIgnoreCase);
    }

    internal static async Task<Snapshot> ReadAsync(
        System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction? tx,
        ConnectionInfo info,
        string table,
        CancellationToken ct)
    {
        var columnTypes = await DatabaseSession.ReadColumnTypesAsync(c, tx, info.Database, [table, Registry], ct);
        var columns = columnTypes.GetValueOrDefault(table)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With no registry table in the column metadata, the state gets "absent" instead of a hash
        // and no fields.
        if (!columnTypes.TryGetValue(Registry, out var registryColumns))
        {
            return new Snapshot(new AdditionalFieldsState(table, "absent", false, Array.Empty<AdditionalFieldDefinition>(), Types), columns);
        }

        // panel_name is optional; NULL is selected in its place so that index 9 still exists for
        // every row.
        var panelColumn = registryColumns.ContainsKey("panel_name");
        var definitions = new List<AdditionalFieldDefinition>();
        await using (var command = DatabaseSession.Command(
            c,
            tx,
            "SELECT id,nazwa,fnazwa,typ,domyslne,kol,height,required,visible," + (panelColumn ? "panel_name" : "NULL") + " FROM dk_addons WHERE tabela=@table ORDER BY kol,nazwa,id LIMIT 101"))
        {
            command.Parameters.AddWithValue("@table", table);
            await using var rows = await command.ExecuteReaderAsync(ct);
            while (await rows.ReadAsync(ct))
            {
                if (definitions.Count == 100)
                {
                    // Unlike ReadColumnCaptionsAsync, going over 100 rows here is an error, not an
                    // empty result.
                    throw Invalid("Przekroczono limit 100 pól dodatkowych.");
                }

                var column = Text(2);
                // An empty column name is allowed; a non-empty one must pass
                // FormCatalog.ValidIdentifier.
                if (column.Length > 0 && !FormCatalog.ValidIdentifier(column))
                {
                    throw Invalid("Niepoprawna nazwa kolumny pola dodatkowego: " + column);
                }

                definitions.Add(new AdditionalFieldDefinition(Text(0), Text(1), column, Text(3), Text(4), Number(5), Number(6), Text(7) == "1", Text(8) == "1", columns.ContainsKey(column))
                {
                    PanelName = Text(9)
                });
                // Text maps SQL NULL to "", and Number maps any non-integer text to 0.
                string Text(int i) => rows.IsDBNull(i)
                    ? ""
                    : Convert.ToString(rows.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                int Number(int i) => int.TryParse(Text(i), out var number) ? number : 0;
            }
        }

        // Only non-empty column names are checked for case-insensitive duplicates.
        if (definitions.Where(d => d.Column.Length > 0).GroupBy(d => d.Column, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        {
            throw Invalid("Powtórzona nazwa pola dodatkowego.");
        }

        // Definitions, column types and the panel flag are hashed together, so a change to any of
        // them gives a different hex string in the state.
        var body = System.Text.Json.JsonSerializer.Serialize(new { definitions, columns, panelColumn });
        return new Snapshot(new AdditionalFieldsState(
            table,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(body))),
            false,
            definitions,
            Types) { SupportsPanelPlacement = panelColumn }, columns);
    }

    /// <summary>
    /// Input is trimmed and lowercased first, so " Data " gives DATE; "Pole CHECKBOX" yields
    /// VARCHAR(10), while "checkbox" yields INT.
    /// </summary>
    internal static string SqlType(string type) => type.Trim().ToLowerInvariant() switch
    {
        "ciąg znaków" or "varchar" or "pole check-list" or "lista wyboru" => "TEXT",
        "liczba (int)" or "liczba (całkowita)" or "int" or "checkbox" or "opcja do zaznaczenia" => "INT",
        "liczba (double)" or "liczba (zmiennoprzecinkowa)" or "double" => "DOUBLE",
        "data" => "DATE",
        "data i czas" => "DATETIME",
        "pole checkbox" => "VARCHAR(10)",
        _ => throw Invalid("Nieobsługiwany typ pola dodatkowego: " + type)
    };

    internal static IReadOnlyList<AdditionalFieldDefinition> Validate(
        Snapshot snapshot,
        AdditionalFieldsRequest request,
        IReadOnlyList<AdditionalFieldPanel> panels)
    {
        if (request.Fields == null || request.Fields.Count > 100 || request.Fields.Any(d => d == null))
        {
            throw Invalid("Niepoprawna lista pól dodatkowych.");
        }

        var result = new List<AdditionalFieldDefinition>();
        var ids = new HashSet<string>();
        // Holds the table's columns and every registered column, so generated names collide with
        // neither.
        var columns = snapshot.Columns.Keys.Concat(snapshot.State.Fields.Select(d => d.Column)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var panelNames = panels.Select(panel => panel.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var field in request.Fields)
        {
            // Trimmed name must be 1–100 characters and not all digits; default must be non-null,
            // at most 65535 characters and free of NUL; order within ±1,000,000; height 0–1200.
            if (string.IsNullOrWhiteSpace(field.Name) || field.Name.Trim().Length > 100
                || field.Name.Trim().All(char.IsDigit) || field.Default == null || field.Default.Length > 65535 || field.Name.Contains('\0') || field.Default.Contains('\0')
                || field.Order is < -1000000 or > 1000000 || field.Height is < 0 or > 1200)
            {
                throw Invalid("Sprawdź nazwę, wartość domyślną, kolejność i wysokość pola.");
            }

            var existing = snapshot.State.Fields.SingleOrDefault(d => d.Id == field.Id);
            // Id "0" marks a new field; any other Id must match an existing definition and appear
            // only once in the request.
            if (field.Id != "0" && (existing == null || !ids.Add(field.Id)))
            {
                throw Invalid("Pole nie należy do tej tabeli lub występuje dwukrotnie.");
            }

            // A new field needs a listed type and an empty column; an existing one must keep its
            // type and column exactly.
            if ((existing == null && (!Types.Contains(field.Type, StringComparer.Ordinal) || field.Column != ""))
                || (existing != null && (field.Type != existing.Type || field.Column != existing.Column)))
            {
                throw Invalid("Typ i nazwa kolumny istniejącego pola są niezmienne.");
            }

            var currentPanel = existing?.PanelName ?? "";
            // A null PanelName keeps the current panel; clearing it is always allowed, and a move
            // to a non-empty panel needs panel support and a known panel name.
            var requestedPanel = field.PanelName ?? currentPanel;
            if (requestedPanel != currentPanel && requestedPanel.Length > 0)
            {
                if (!snapshot.State.SupportsPanelPlacement)
                {
                    throw Invalid("Brakuje kolumny dk_addons.panel_name w tej bazie. Zaktualizuj strukturę bazy, aby przypisywać pola do paneli.");
                }

                if (!panelNames.Contains(requestedPanel))
                {
                    throw Invalid("Wybrany panel nie jest dostępny w tym formularzu.");
                }
            }

            var column = existing?.Column ?? "";
            if (column.Length == 0)
            {
                // If aifc1 and aifc2 are taken, the field gets aifc3; adding it to the set keeps
                // the next new field from reusing it.
                var index = 1;
                while (columns.Contains("aifc" + index))
                {
                    index++;
                }

                column = "aifc" + index;
                columns.Add(column);
            }

            // Called only for its exception on unsupported types; the result is discarded.
            SqlType(field.Type);
            // Options are split on ';' or '|', so "a;b|c" counts as three.
            if (field.Default.Replace(';', '|').Split('|').Length > 100)
            {
                throw Invalid("Lista pola dodatkowego przekracza 100 opcji.");
            }

            result.Add(field with
            {
                Name = field.Name.Trim(),
                Column = column,
                PanelName = requestedPanel,
                ColumnExists = snapshot.Columns.ContainsKey(column)
            });
        }

        // Every existing definition whose Id is not in the request is treated as removed, which
        // requires ConfirmRemoval.
        if (snapshot.State.Fields.Any(d => !ids.Contains(d.Id)) && !request.ConfirmRemoval)
        {
            throw new ApiException(422, "additional_fields_removal_confirmation", "Potwierdź usunięcie definicji pól. Dotychczasowe dane pozostaną w bazie.");
        }

        return result;
    }

    internal static ApiException Invalid(string message) => new(422, "additional_fields_invalid", message);

    /// <summary>
    /// Pairs the field state with the table's column-to-type map.
    /// </summary>
    internal sealed record Snapshot(AdditionalFieldsState State, Dictionary<string, string> Columns);
}
