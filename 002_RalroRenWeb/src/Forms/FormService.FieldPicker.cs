/*
 * Builds one page of a form's field-picker dialog from a bound source query. ReadPickerSourceQuery
 * runs the query with LIMIT/OFFSET and returns up to 51 rows. It pushes the search text into SQL
 * when PickerSearchSql can rewrite the query. Each row is tagged with an id made of its ordinal
 * position and an HMAC digest of the row and its query context, so a later request can fetch that
 * one row again and check that it is unchanged. FieldPickerPageAsync takes such rows, drops the
 * 51st to set the more-pages flag, resolves lookup labels for visible columns and can attach image
 * thumbnails. The 50-row page size and the 5,000-row ceiling appear as literals in both methods.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;
using System.Data.Common;
using Microsoft.AspNetCore.Mvc;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using RalroRen.Web.Pascal;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Forms;

// Refilguje wyłącznie zaakceptowany podczas otwierania formularza snapshot.
public sealed partial class FormService
{
    // Jeden wspólny odczyt wszystkich źródeł jest jedynym punktem pobierania słowników.
    internal static async Task<FormSelectionPage> FieldPickerPageAsync(
        DatabaseSession database,
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        string module,
        SourceFieldPicker.Definition picker,
        SourceFieldPicker.Query query,
        SourceFieldPicker.Column[] columns,
        List<(string Item1, string[] Item2)> rows,
        int offset,
        PascalExecutionContext context,
        LicenseStatus license,
        NavigationPermissionContext permissions,
        CancellationToken token,
        bool includeThumbnails = false)
    {
        (SourceFieldPicker.Column Column, int Index)[] visible = columns.Select((col, index) => (col, index : index)).Where(pair => pair.col.Visible).ToArray();
        // A 51st row, as ReadPickerSourceQuery returns when more rows exist, only signals that
        // another page exists. It is removed so the page shows at most 50 rows.
        bool more = rows.Count > 50;
        if (more)
        {
            rows.RemoveAt(50);
        }
        var options = new Dictionary<SourceFieldPicker.Column, IReadOnlyList<NavigationFieldOption>>();
        // index is the column's position in columns, which is also the position of its value in
        // each row's Item2 array. Visible columns without lookup steps get no entry in options.
        foreach ((SourceFieldPicker.Column column, int index) in visible)
        {
            IReadOnlyList<SourceChildLookupStep> steps = SourceChildLookupPlans.ReadField(
                module,
                query.Table,
                column.Table + "." + column.Name,
                (string?)column.Source.Attribute("type") ?? "text",
                SourceFieldPicker.Editor(column.Source),
                column.Source,
                license,
                permissions);
            if (steps.Count == 0)
            {
                continue;
            }
            // Labels are fetched in one call per column for all rows of the page, and null cells
            // are passed as empty strings.
            IReadOnlyDictionary<string, string> labels = await database.PickerLabelsAsync(
                c,
                tx,
                info,
                column.Table + "." + column.Name,
                steps,
                rows.Select(row => row.Item2[index] ?? "").ToArray(),
                context,
                token);
            // Each label pair becomes an option whose first argument is the label's key and whose
            // second is its value.
            options[column] = labels.Select(label => new NavigationFieldOption(label.Key, label.Value)).ToArray();
        }
        var page = new FormSelectionPage(
                visible.Select(pair => pair.Column.Caption).ToArray(),
                SourceFieldPicker.DisplayRows(query, columns, rows, options),
                offset,
                more)
        { SearchEnabled = SourceFieldPicker.SearchColumns(columns, query.Table).Length > 0 }
            .WithPickerFields(query, columns)
            .WithPickerSize(query.Source, picker.Object);
        page = page.WithPickerColumnWidths(visible.Select(pair => pair.Column));
        // An empty page skips the thumbnail lookup even when thumbnails are requested.
        if (!includeThumbnails || rows.Count == 0)
        {
            return page;
        }
        // Thumbnails are offered only for visible columns edited as images whose table also
        // contributes a table.id column, and that column is named as the key. The first tuple
        // element is the column's position among visible columns, written as an invariant-culture
        // string.
        string[] names = columns.Select(column => column.Table + "." + column.Name).ToArray();
        (string Padding, string Table, string Key)[] tickets = visible
            .Select((item, index) => (item.Column, Index: index))
            .Where(item => SourceFieldPicker.Editor(item.Column.Source) == "image" && names.Contains(item.Column.Table + ".id"))
            .Select(item => (item.Index.ToString(CultureInfo.InvariantCulture), item.Column.Table, item.Column.Table + ".id"))
            .ToArray();
        if (tickets.Length > 0)
        {
            var preview = new RowPreview(
                query.Table,
                names,
                rows.Select(row => row.Item2.Cast<object?>().ToArray()).ToArray(),
                50,
                offset,
                more);
            // The preview carries every declared column name, all rows and the fixed page size of
            // 50. The source query's conditions are passed along with it.
            RowPreview withTickets = await database.WithThumbnailsAsync(c, tx, info, preview, tickets, token, SourceFieldPicker.Conditions(query.Source));
            // Only cells that received a ticket are kept. The with-copy leaves the rest of the
            // page as built above.
            return page with { ImageCells = withTickets.ImageCells.Where(cell => cell.Ticket != null).Select(cell => new ThumbnailCell(cell.Row, cell.Column, cell.Ticket)).ToArray() };
        }
        return page;
    }

    /// <summary>
    /// Conflict error for a picker session that is no longer valid. The message asks the user to
    /// reopen the window.
    /// </summary>
    private static ApiException PickerExpired() => new(
        409,
        "field_picker_expired",
        "Okno wyboru wygasło, zostało już zamknięte albo należy do innego pola. Otwórz je ponownie.");

    // Strona wyniku wiąże parametry lewego query ponownie, aby nie przekazywać wierszy zależnych od stanu UI.
    private static async Task<List<(string Item1, string[] Item2)>> ReadPickerSourceQuery(
            DbConnection connection,
            DbTransaction? transaction,
            SourceFieldPicker.Query query,
            SourceFieldPicker.Column[] columns,
            PascalExecutionContext context,
            string? parentId,
            FormSessionScope scope,
            FormFieldPickerRequest request,
            CancellationToken ct)
    {
        int offset = 0;
        string? selectedDigest = null;
        // A selected id has the form r<ordinal>:<64 uppercase hex digits>. The ordinal becomes the
        // SQL offset, so exactly that row is read again. Ordinals of 5,000 or more are rejected
        // because no listed row can carry one.
        if (request.SelectedId is not null)
        {
            Match selected = Regex.Match(request.SelectedId, "^r([0-9]{1,4}):([A-F0-9]{64})$");
            if (!selected.Success || !int.TryParse(selected.Groups[1].Value, out offset) || offset >= 5_000)
            {
                throw SourceFieldPicker.Unavailable();
            }
            selectedDigest = selected.Groups[2].Value;
        }
        SourceReadTableQuery read = query.ReadQuery;
        SourceSqlBoundCommand bound = read.Bind(parentId, context);
        SourceFieldPicker.Column[] declared = query.Columns.ToArray();
        // Maps each requested column to its position among the query's declared columns, so values
        // read in declared order can be projected back into request order.
        int[] indices = columns.Select(column => Array.IndexOf(declared, column)).ToArray();
        HashSet<int> allowedIndices = indices.ToHashSet();
        int[] searchable = SourceFieldPicker.SearchColumns(columns, query.Table);
        string search = request.Search.Trim();
        // A search with no searchable column can match nothing, so the query is skipped. A
        // selection lookup still runs because its id already fixes the row.
        if (selectedDigest is null && search.Length > 0 && searchable.Length == 0)
        {
            return [];
        }
        // The search moves into SQL only when PickerSearchSql can rewrite the query. A raw
        // projection with display-only columns stays with client-side filtering, because those
        // columns are not positional in the result.
        string? serverSearchSql = search.Length > 0 && (!query.RawProjection || !declared.Any(column => column.DisplayOnly))
            ? PickerSearchSql(bound, read, searchable.Select(index => indices[index]).ToArray())
            : null;
        bool serverSearch = serverSearchSql != null;
        // In paged mode the database does the windowing: with no search or with server search,
        // OFFSET and LIMIT apply to exactly the listed rows. With client-side search the source is
        // read from offset 0 and windowing happens after filtering.
        bool paged = serverSearch || search.Length == 0;
        // Appending a second LIMIT to SQL that already has a top-level LIMIT would be invalid, so
        // such a query is wrapped in a derived table first.
        string sql = serverSearchSql ?? (SourceReadTableQuery.TopLevel(bound.Sql).Any(part => part.Text == "LIMIT")
            ? "SELECT * FROM (" + bound.Sql + ") AS g5_picker_source"
            : bound.Sql);
        if (paged && selectedDigest is null)
        {
            offset = request.Offset;
        }
        await using DbCommand command = BusinessDb.Command(
            sql + " LIMIT @picker_limit OFFSET @picker_offset",
            connection,
            transaction,
            30);
        foreach ((string name, object? value) in bound.Parameters)
        {
            BusinessDb.AddWithValue(command.Parameters, name, value);
        }
        if (serverSearch)
        {
            // '=' is the LIKE escape character, so it is doubled first and then prefixed to % and
            // _. For example, the search 5%_a becomes %5=%=_a%.
            BusinessDb.AddWithValue(command.Parameters, "@g5_picker_search", "%" + search.Replace("=", "==").Replace("%", "=%").Replace("_", "=_") + "%");
        }
        int maxRows = 5_000;
        // A paged read at offset 0 reads 51 rows, at offset 4,980 only 20, and at 5,000 or more
        // none. An unpaged read takes 5,001 rows so that going over the ceiling is detected. A
        // selection always reads one row.
        int limit = paged ? Math.Clamp(maxRows - offset, 0, 51) : maxRows + 1;
        BusinessDb.AddWithValue(command.Parameters, "@picker_limit", selectedDigest != null ? 1 : limit);
        BusinessDb.AddWithValue(command.Parameters, "@picker_offset", offset);
        var result = new List<(string, string[])>();
        int matched = 0;
        // ordinal starts at the SQL offset, so each id carries the row's absolute position in the
        // result that the same SQL produces.
        int ordinal = offset;
        System.Data.Common.DbDataReader reader = await command.ExecuteReaderAsync(ct);
        await using (reader)
        {
            // With a raw projection, display-only columns are not counted, because they are
            // located by name below rather than by position.
            int readerColumnCount = query.RawProjection ? declared.Count(column => !column.DisplayOnly) : declared.Length;
            if (reader.FieldCount < readerColumnCount)
            {
                throw SourceFieldPicker.Unsupported();
            }
            // Query z dowolnego connection_info aliasuje powiązane pola jako tabela.pole,
            // nie jako samo pole. Aliasy te identyfikują lokalizacja.pole już
            // w odczycie TABLE, więc poszukiwanie id zamiast lokalizacja.id byłoby błędem.
            int[] ordinals = declared.Select((column, index) =>
            {
                // Ordinary columns are read by position. Display-only columns of a raw projection
                // are found by the alias table.name, falling back to the bare name only for the
                // query's own table. A missing or ambiguous match is fatal only for requested
                // columns; any other column gets -1 and stays null.
                if (!query.RawProjection || !column.DisplayOnly)
                {
                    return index;
                }
                string qualified = column.Table + "." + column.Name;
                int[] matches = [.. Enumerable.Range(0, reader.FieldCount).Where(k => reader.GetName(k).Equals(qualified, StringComparison.OrdinalIgnoreCase))];
                if (matches.Length == 0 && column.Table.Equals(query.Table, StringComparison.OrdinalIgnoreCase))
                {
                    matches = [.. Enumerable.Range(0, reader.FieldCount).Where(k => reader.GetName(k).Equals(column.Name, StringComparison.OrdinalIgnoreCase))];
                }
                if (matches.Length != 1 && indices.Contains(index))
                {
                    throw new ApiException(422, "field_picker_show_dependency", "Szablon show wymaga jednoznacznej kolumny w wyniku źródłowego query: " + qualified + ". Dodaj ją do SELECT albo nadaj jej pełny alias tabela.pole.");
                }
                return matches.Length == 1 ? matches[0] : -1;
            }).ToArray();
            while (await reader.ReadAsync(ct))
            {
                // The ceiling counts absolute ordinals, so it holds in every mode, and an unpaged
                // read of 5,001 rows reaches it on the last row.
                if (ordinal >= maxRows)
                {
                    throw new ApiException(422, "field_picker_limit", "Wybór przekracza limit " + maxRows.ToString(CultureInfo.InvariantCulture) + " wierszy źródłowych. Zawęź warunki listy.");
                }
                string[] all = new string[declared.Length];
                for (int i = 0; i < all.Length; i++)
                {
                    // Columns that were not requested stay null in all, both in the returned
                    // values and in the digest.
                    if (!allowedIndices.Contains(i))
                    {
                        continue;
                    }
                    int ordinalIndex = ordinals[i];
                    if (ordinalIndex >= 0 && !reader.IsDBNull(ordinalIndex))
                    {
                        // A binary value is accepted only from a text column, which is read
                        // through SqlTextValue, or from an image column, which is left null. Any
                        // other binary column is rejected.
                        if (reader.GetFieldType(ordinalIndex) == typeof(byte[]))
                        {
                            if (SourceFieldPicker.TextColumn(declared[i]))
                            {
                                all[i] = SqlTextValue.Read(reader, ordinalIndex);
                            }
                            else if ((string?)declared[i].Source.Attribute("mtype") != "image")
                            {
                                throw SourceFieldPicker.Unsupported();
                            }
                        }
                        else
                        {
                            all[i] = SqlTextValue.Value(reader.GetValue(ordinalIndex));
                        }
                    }
                }
                string[] values = indices.Select(index => all[index]).ToArray();
                // The digest binds the row to the user, branch, parent id, SQL text, search text,
                // bound parameters and every requested value. A selected id therefore matches only
                // when the same query in the same context returns an identical row at that
                // ordinal.
                byte[] keyMaterial = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    userId = scope.UserId,
                    branchId = scope.BranchId,
                    parentId,
                    query = read.Sql,
                    search,
                    parameters = bound.Parameters.Select(parameter => new { Name = parameter.Item1, Value = parameter.Item2 }),
                    columns = all
                }));
                string digest = Convert.ToHexString(HMACSHA256.HashData(PickerDigestKey, keyMaterial));
                string id = "r" + ordinal.ToString(CultureInfo.InvariantCulture) + ":" + digest;
                ordinal++;
                // A non-matching digest drops the row, so a selection whose row changed or moved
                // yields an empty result.
                if (selectedDigest != null && selectedDigest != digest)
                {
                    continue;
                }
                // `row:id` jest trwałym odnośnikiem z katalogu, więc serwer musi poszukiwać pełnego
                // zbioru i stosować windowing dopiero po zastosowaniu wszystkich warunków.
                if (serverSearch || search.Length == 0 || searchable.Any(index => values[index]?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true))
                {
                    // In client-side mode, matches are counted and the first request.Offset of
                    // them are skipped. The offset thus counts filtered rows, while ordinals keep
                    // absolute positions.
                    if (!paged && selectedDigest is null)
                    {
                        int currentMatch = matched++;
                        if (currentMatch < request.Offset)
                        {
                            continue;
                        }
                    }
                    result.Add((id, values));
                    // Stopping at 51 rows leaves one extra row for the caller's more-pages check.
                    if (selectedDigest != null || result.Count == 51)
                    {
                        break;
                    }
                }
            }
        }
        return result;
    }

    // Wyszukiwanie wariantu 2.10 przenosi to samo SQL do silnika bazy danych zamiast filtrować już pobraną przykładową stronę.
    private static string? PickerSearchSql(
        SourceSqlBoundCommand bound,
        SourceReadTableQuery source,
        int[] indices)
    {
        // A top-level LIMIT, GROUP, HAVING or UNION would change how an added WHERE behaves, so
        // such queries return null and fall back to client-side filtering.
        IReadOnlyList<(string Kind, int Index)> top = SourceReadTableQuery.TopLevel(bound.Sql);
        if (indices.Length == 0 || top.Any(part => part.Kind is "LIMIT" or "GROUP" or "HAVING" or "UNION"))
        {
            return null;
        }
        (string Kind, int Index) from = top.FirstOrDefault(part => part.Kind == "FROM");
        if (from.Kind == null)
        {
            return null;
        }
        // The projection list is the text between the first six characters, a leading SELECT, and
        // the top-level FROM.
        string projection = bound.Sql[6..from.Index].Trim();
        projection = Regex.Replace(projection, @"\A(?:DISTINCT|ALL)\s+", "", RegexOptions.IgnoreCase);
        // Aggregates in the projection cannot be filtered in WHERE, so such queries also fall
        // back.
        if (Regex.IsMatch(projection, @"\b(?:SUM|COUNT|AVG|MIN|MAX|GROUP_CONCAT)\s*\(", RegexOptions.IgnoreCase))
        {
            return null;
        }
        string[] projections = [.. SourceReadTableQuery.SplitProjection(projection)];
        if (indices.Any(index => index < 0 || index >= projections.Length))
        {
            return null;
        }
        var clauses = new List<string>();
        foreach (int index in indices)
        {
            string value = projections[index];
            (string Kind, int Index) alias = SourceReadTableQuery.TopLevel(value).LastOrDefault(part => part.Text == "AS");
            // Only the expression before a top-level AS is searched, because WHERE cannot refer to
            // a select alias.
            if (alias.Kind != null)
            {
                value = value[..alias.Index].Trim();
            }
            // A star projection has no single expression to search.
            if (value == "*" || value.EndsWith(".*", StringComparison.Ordinal))
            {
                return null;
            }
            // Nadpisany wstawką lokalizacji alias pozostaje identyfikatorem
            // pośredniego wyniku technicznego. Tekstowy indeks wyszukuje po
            // wartości bezpośredniej, nie po zakodowanym identyfikatorze.
            if (Regex.IsMatch(value, @"\A(?:[A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*\s+[A-Za-z_][A-Za-z0-9_]*\z|\)\s+[A-Za-z_][A-Za-z0-9_]*\z|\bEND\s+[A-Za-z_][A-Za-z0-9_]*\z", RegexOptions.IgnoreCase))
            {
                return null;
            }
            // Each expression is cast to text so that non-text values can be matched by LIKE. The
            // clauses are joined with OR, so a match in any searchable column keeps the row.
            clauses.Add("CAST((" + value + ") AS CHAR) LIKE @g5_picker_search ESCAPE '='");
        }
        try
        {
            string filtered = SourceReadTableQuery.AddWhere(bound.Sql, "(" + string.Join(" OR ", clauses) + ")");
            // The search parameter is added to the known names so that validation accepts it.
            HashSet<string> names = bound.Parameters.Select(parameter => parameter.Item1).Append("@g5_picker_search").ToHashSet();
            SourceSummarySql summary = SourceSummarySql.Validate(filtered, names, null, true, false);
            // The rewrite is accepted only if it references the same tables as the source query.
            // Otherwise, or when validation throws ApiException, null selects client-side search.
            return summary.Tables.Order().SequenceEqual(source.Tables.Order()) ? filtered : null;
        }
        catch (ApiException)
        {
            return null;
        }
    }

    /// <summary>
    /// Not-found error marked as a user notice, for a field that has neither a numbering editor nor
    /// a dictionary.
    /// </summary>
    private static ApiException FieldSettingsMissing() => new(
        404,
        "field_settings_missing",
        "Bieżące pole nie ma dostępnego edytora numeracji ani słownika.")
    { IsUserNotice = true };
}
