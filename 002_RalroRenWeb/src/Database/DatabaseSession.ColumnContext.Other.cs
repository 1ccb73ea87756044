using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Odbc;
using System.Data.Common;
using MySqlConnector;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Columns;
using RalroRen.Web.Creator;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

// Another version's column context read, moved whole from DatabaseSession.ColumnContext.cs; kept out of the
// build (its ColumnContext takes 11 values, and TryResolveOwningModuleAsync, GoogleContactSchemaAsync,
// ResolveAccessAsync and ColumnValue.Target exist in none of the parts), and its configured-table
// preview (BusinessSchema, ValueExpression exist nowhere). This version's WithColumnContextAsync
// in ColumnContext runs DatabaseSession.TableContext WithTableContext, its PreviewConfiguredAsync TablePreview PreviewAsync.
public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Runs the operation with a ColumnContext for one table. The context comes from a navigation
    /// origin, a settings list, or the table's prepared views, and these sources are mutually
    /// exclusive.
    /// </summary>
    internal Task<T> WithColumnContextAsync<T>(string table,
        ColumnCatalog definitions,
        Func<ColumnContext, CancellationToken, Task<T>> operation,
        CancellationToken ct,
        ColumnNavigationOrigin? origin = null,
        string? settingsKind = null)
    {
        // The limit of 64 matches the usual MySQL identifier length. Control characters are
        // refused before the name reaches any SQL.
        if (string.IsNullOrEmpty(table) || table.Length > 64 ||
            table.Any(char.IsControl))
            throw new ApiException(400, "columns_table_invalid", "Wybierz poprawną tabelę.");
        if (origin is not null && new[] { origin.Module, origin.Menu, origin.Item }
            .Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 200 ||
                value.Any(char.IsControl)))
            throw new ApiException(400, "columns_origin_invalid", "Podaj pełną pozycję menu źródłowego.");
        var settings = settingsKind is null ? null : SettingsDefinition(settingsKind);
        // A settings list must name this same table and cannot be combined with a menu origin.
        if (settings is not null && (settings.Table != table || origin is not null))
            throw new ApiException(400, "columns_origin_invalid", "Lista ustawień nie wskazuje tej tabeli.");
        using var measure = OperationTrace.Measure("columns.source-view");
        var source = origin is null ? null : definitions.NavigationView(origin, table);
        // Prepared views are built only when there is neither a settings list nor a source view.
        // That is why the later "prepared!" cannot be null.
        var prepared = settings is null && source is null ? definitions.PrepareTable(table) : null;
        var settingsMetadata = settings is null ? null : definitions.PrepareSettingsMetadata(table, settingsKind!);
        // Settings lists carry no required conditions. A source view contributes its own
        // conditions. Otherwise every view and the fallback contribute, with duplicates removed.
        var conditions = settings is not null ? Array.Empty<NavigationCondition>() :
            source is not null ? ColumnCatalog.RequiredConditions(source.View).Distinct().ToArray() :
            prepared!.Views.SelectMany(ColumnCatalog.RequiredConditions)
                .Concat(ColumnCatalog.RequiredConditions(prepared.Fallback))
                .Distinct().ToArray();
        var hasAdditionalFields = source?.View.TableMetadata?.AdditionalFields is not null ||
            prepared?.Fallback?.AdditionalFields is not null ||
            (prepared?.Views.Any(view => view.TableMetadata?.AdditionalFields is not null) ?? false);
        // dk_addons is listed as related only when some view has additional fields.
        var relatedTables = hasAdditionalFields
            ? new[] { table, "dk_permopt", "dk_users", "dk_addons" }
            : new[] { table, "dk_permopt", "dk_users" };
        // Disposed explicitly so the trace covers only the in-memory setup and not the database
        // read below.
        measure.Dispose();
        return ReadAsync(async (connection, transaction, info, ct) =>
        {
            async Task<ColumnContext> prepareContextAsync(string database, DbConnectionRequest? sourceSettings)
            {
                var module = await TryResolveOwningModuleAsync(connection,
                    transaction, database, table, ct);
                // The owning module of the contacts table is looked up a second time only when the
                // table has organizations. This happens only for a navigation source and only
                // after the first lookup found nothing.
                if (module is null && source is not null &&
                    string.Equals(table, GoogleContactsTable, StringComparison.OrdinalIgnoreCase))
                {
                    var contact = await GoogleContactSchemaAsync(connection, transaction, database, ct);
                    if (contact.Has(GoogleContactPresence.Organizations))
                        module = await TryResolveOwningModuleAsync(connection, transaction, database,
                            GoogleContactsTable, ct);
                }
                IReadOnlyDictionary<string, string>? userNames = null;
                // The user-name map is built only for prepared views that have a column with a
                // Target. It needs dk_users to have id, login, imie and nazwisko.
                if (prepared is not null && prepared.Views.Any(view =>
                    view.Columns.Any(column => column.Target is not null)) &&
                    relatedTables.Contains("dk_users", StringComparer.OrdinalIgnoreCase))
                {
                    var catalog = await ReadUtilityColumnsAsync(connection, transaction,
                        database, "dk_users", ct);
                    var columns = catalog.Values.Select(column => column.Name).ToArray();
                    if (catalog.TryGetValue("id", out var id) &&
                        catalog.TryGetValue("login", out var login) &&
                        columns.Contains("imie", StringComparer.OrdinalIgnoreCase) &&
                        columns.Contains("nazwisko", StringComparer.OrdinalIgnoreCase))
                    {
                        var sql = $"SELECT {QuoteIdentifier(id.Name)},{QuoteIdentifier(login.Name)}," +
                            $"{QuoteIdentifier(columns.First(name => name.Equals("imie",
                                StringComparison.OrdinalIgnoreCase)))}," +
                            $"{QuoteIdentifier(columns.First(name => name.Equals("nazwisko",
                                StringComparison.OrdinalIgnoreCase)))} FROM {Qualified(database, "dk_users")}";
                        await using var command = CreateCommand(connection, transaction, sql);
                        await using var reader = await command.ExecuteReaderAsync(ct);
                        var rawNames = new Dictionary<string, string>(StringComparer.Ordinal);
                        while (await reader.ReadAsync(ct))
                        {
                            var loginText = LoginText(reader.GetValue(1));
                            // A login is shown as "<login>". Without a login the name is "imie
                            // nazwisko", using whichever parts are non-empty. With neither, the
                            // name is "Nieznany".
                            rawNames[LoginText(reader.GetValue(0))] = loginText.Length > 0
                                    ? $"<{loginText}>"
                                    : (string.Join(' ', new[] { LoginText(reader.GetValue(2)),
                                            LoginText(reader.GetValue(3)) }.Where(value => value.Length > 0))
                                        is { Length: > 0 } name ? name : "Nieznany");
                        }
                        userNames = rawNames;
                    }
                }
                var userNameClosure = prepared?.Views.FirstOrDefault() is { } firstView
                    ? await ReadClosureUserNamesAsync(connection, transaction,
                        database, firstView.Columns.Select(column => column.Name).ToArray(),
                        Array.Empty<IReadOnlyList<object?>>(), ct)
                    : null;
                return new ColumnContext(prepared, conditions, relatedTables, settingsMetadata, module?.Module,
                    module?.Menu, sourceSettings,
                    module is not null && settingsMetadata is null ? (await ResolveAccessAsync(connection,
                        transaction, database, table, module.Module, module.Menu, ct)).Normalized() :
                        new(false, false, false), source, userNames, userNameClosure);
            }
            return await operation(await prepareContextAsync(info.Database, null), ct);
        }, ct, false);
    }

    public Task<RowPreview> PreviewConfiguredAsync(string table, int limit, int offset, string? sortColumn,
        bool descending, CancellationToken ct)
    {
        if (ExternalReadMode)
            return ReadExternalAsync((source, ct) => source.PreviewAsync(table, limit, offset, sortColumn,
                descending, ct), ct);
        if (string.IsNullOrEmpty(table) || table.Length > 64 ||
            table.Any(char.IsControl) ||
            sortColumn is not null && (sortColumn.Length > 64 || sortColumn.Length == 0 ||
                sortColumn.Any(char.IsControl)))
            throw new ApiException(400, "columns_sort_invalid", "Wybierz poprawną kolumnę sortowania.");
        // Limit must be 1 to 200 and offset 0 to 5000, so a preview never reads past row 5200.
        if (limit is < 1 or > 200 || offset is < 0 or > 5000)
            throw new ApiException(400, "columns_page_invalid", "Niepoprawny zakres wierszy.");
        return ReadAsync(async (connection, transaction, info, ct) =>
        {
            var columns = await BusinessSchema(connection, transaction, info, table, [], ct, false);
            // With no sort column the preview sorts by "id". A table without that column is
            // rejected.
            if (!columns.TryGetValue(sortColumn ?? "id", out var sort))
                throw new ApiException(400, "columns_sort_missing", "Nie ma wskazanej kolumny sortowania.");
            var select = string.Join(",", columns.Values.Select(column =>
                $"{ValueExpression(column, minimumLength: 61)} AS {QuoteIdentifier(column.Name)}"));
            var sql = $"SELECT {select} FROM {Qualified(info.Database, table)} " +
                $"ORDER BY {QuoteIdentifier(sort.Name)} {(descending ? "DESC" : "ASC")},id DESC LIMIT @limit OFFSET @offset";
            await using var command = Command(connection, transaction, sql);
            BusinessDb.AddWithValue(command.Parameters, "@limit", limit);
            BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
            await using var reader = await command.ExecuteReaderAsync(ct);
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            var rows = new List<IReadOnlyList<object?>>();
            while (await reader.ReadAsync(ct))
            {
                var values = new object?[names.Length];
                reader.GetValues(values);
                // DBNull becomes null so callers see a plain null for empty cells.
                rows.Add(values.Select(value => value is DBNull ? null : value).ToArray());
            }
            return new RowPreview(names, rows);
        }, ct, false);
    }
}
