/*
 * Builds the column context for one table and passes it to the caller's operation, whose result is
 * returned. It checks table access, reads the schema, and narrows the table's column names. Then,
 * for a logged-in user, it reads a watched user and a lock option from dk_users, picks views from
 * the catalog, and drops columns whose licence or permission conditions reject the user. Next it
 * applies additional-field captions and loads stored column configuration per view key from
 * dk_permopt. Last, it hashes the connection, user and table into a fingerprint.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Columns;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<T> WithTableContext<T>(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, string table, SettingsPreviewDefinition? settings, string? settingsKind, ColumnTableMetadata? settingsMetadata, ColumnCatalog definitions, ColumnCatalog.SourceView? source, ColumnCatalog.PreparedViews? prepared, bool hasAdditionalFields, Navigation.NavigationCondition[] conditions, string[] relatedTables, Func<ColumnContext, CancellationToken, Task<T>> operation, CancellationToken token)
    {
        // Without settings, plain read access is required; with settings, the
        // utility-administrator check further down applies instead.
        if(settings is null)
            RequireTableReadAccess(table);
        await RequireTableAllowedAsync(table, token, true);
        var schema = await ReadChildCatalogAsync(connection, transaction, info.Database, conditions, relatedTables, token);
        // Table names are compared exactly, so a name differing only in case counts as missing and
        // gives 404.
        if(!schema.Any(t => t.Name == table))
            throw new ApiException(404, "columns_table_missing", "Tej tabeli nie ma w bieżącej bazie.");
        if(settings is not null)
        {
            var application = _applicationSession ?? throw new ApiException(401, "settings_login_required", "Zaloguj się do aplikacji.");
            await RequireCurrentUtilityAdministratorAsync(connection, transaction, info.Database, schema, application.User.Id, token);
        }
        var existing = await ReadUtilityColumnsAsync(connection, transaction, info.Database, table, token);
        var names = existing.Values.Select(p => p.Name).ToList();
        // With settings, only columns listed in settings.Columns are kept, matched
        // case-insensitively, in the order of the table's own columns.
        if(settings is not null)
            names = names.Where(name => settings.Columns.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();
        var count = names.Count;
        // Zero is rejected as well, e.g. when settings list no column that exists in the table.
        if(count is > 512 or 0)
            throw new ApiException(422, "columns_schema_unsupported", "Ta tabela nie ma obsługiwanej liczby kolumn.");
        // Without a session the id is the literal "anonymous", which also feeds the fingerprint.
        var userId = _applicationSession?.User.Id ?? "anonymous";
        var watchedUserId = userId;
        var watchedPermission = false;
        if(_applicationSession is not null)
        {
            await RequireBusinessReadIdentityAsync(connection, transaction, info.Database, userId, token, false);
            var users = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_users", token);
            // The watched-user column is used only when it exists and has an integer type; a
            // missing column is selected as NULL so reader positions 0 and 1 stay fixed.
            string? watchedColumn = users.TryGetValue("id_opiekun_konf", out var watchedForeign) && IntegerType(watchedForeign.Type) ? QuoteIdentifier(watchedForeign.Name) : null;
            string? permissionColumn = users.TryGetValue("opc_zablokuj_konf", out var permissionOption) ? QuoteIdentifier(permissionOption.Name) : null;
            if(watchedColumn is not null || permissionColumn is not null)
            {
                await using var lookup = CreateCommand(connection, transaction, $"SELECT {watchedColumn ?? "NULL"},{permissionColumn ?? "NULL"} FROM {Qualified(info.Database, "dk_users")} WHERE id=@uid LIMIT 1");
                BusinessDb.AddWithValue(lookup.Parameters, "@uid", userId);
                await using var reader = await lookup.ExecuteReaderAsync(token);
                if(await reader.ReadAsync(token))
                {
                    // Only a positive integer replaces the watched id: "17" gives "17", while 0,
                    // empty or non-numeric text keeps the user's own id.
                    if(long.TryParse(LoginText(reader.GetValue(0)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var watched) && watched > 0)
                        watchedUserId = watched.ToString(CultureInfo.InvariantCulture);
                    watchedPermission = Navigation.NavigationConditions.PermissionOptionEnabled(LoginText(reader.GetValue(1)));
                }
            }
        }
        var partialViews = source is not null;
        // Settings take precedence; otherwise prepared views are used when there is no source, and
        // source views when there is one.
        IReadOnlyList<ColumnView> views = settings is not null ? definitions.ForPreparedSettings(table, names, settingsKind, settingsMetadata) : source is null ? definitions.ForPrepared(prepared, names) : definitions.ForSource(source, names);
        LicenseStatus? license = null;
        Navigation.NavigationPermissionContext? permissions = null;
        if(_applicationSession is not null && _licenses is not null)
        {
            license = await _licenses.StatusAsync(token);
            permissions = await ReadNavigationPermissionContextAsync(connection, transaction, info.Database, schema, _applicationSession.User.Id, token, conditions, table);
            // Columns whose licence or permission conditions reject this user are left out.
            views = views.Select(view => view with
            {
                Columns = view.Columns.Where(column => Navigation.NavigationConditions.Rejection(column.Conditions, license, permissions) is null).ToArray(),
            }).ToArray();
        }
        // Captions are loaded only when every condition holds: the flag is set, a session exists,
        // dk_addons exists, some column starts with "aifc", and a view carries additional-field
        // metadata.
        if(hasAdditionalFields && _applicationSession is not null && schema.Any(t => t.Name == "dk_addons") && names.Any(column => column.StartsWith("aifc", StringComparison.OrdinalIgnoreCase)) && views.Any(v => v.TableMetadata?.AdditionalFields is not null))
        {
            var captions = await AdditionalFieldDefinitions.ReadColumnCaptionsAsync(connection, transaction, table, token);
            // Only views with additional-field metadata get caption overrides; columns without a
            // stored caption keep their own.
            if(captions.Count > 0) views = views.Select(view => view.TableMetadata?.AdditionalFields is null ? view : view with
            {
                Columns = view.Columns.Select(column => captions.TryGetValue(column.Name, out var caption) ? column with { Caption = caption } : column).ToArray(),
            }).ToArray();
        }
        var legacy = new Dictionary<string, LegacyColumnValues>(StringComparer.Ordinal);
        if(_applicationSession is not null && schema.Any(t => t.Name == "dk_permopt"))
        {
            var optionSchema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_permopt", token);
            string U(string column) => QuoteIdentifier(optionSchema[column].Name);
            // Every listed column must exist, otherwise no stored configuration is loaded and the
            // legacy map stays empty.
            if(new[] { "id", "id_u", "nm_o", "nw_o", "columns", "widths", "positions" }.All(optionSchema.ContainsKey))
            {
                // Distinct view keys are queried in batches of 200, e.g. 450 keys give three
                // queries of 200, 200 and 50.
                foreach (var chunk in views.Select(view => view.Key).Distinct(StringComparer.Ordinal).Chunk(200))
                {
                    var keyParameters = string.Join(',', chunk.Select((_, index) => $"BINARY @key{index}"));
                    var sourceColumns = optionSchema.ContainsKey("sc") ? "o." + U("sc") : "NULL";
                    var distinctColumns = optionSchema.ContainsKey("sd") ? "o." + U("sd") : "NULL";
                    // Values are cut to 131073 characters, one past the limit, so an oversized
                    // value is still caught by the length check below without reading it whole.
                    await using var command = CreateCommand(connection, transaction, $"SELECT o.{U("nw_o")},LEFT(o.{U("columns")},131073),LEFT(o.{U("widths")},131073),LEFT(o.{U("positions")},131073),{sourceColumns},{distinctColumns} FROM {Qualified(info.Database, "dk_permopt")} o " +
                    $"JOIN (SELECT MIN({U("id")}) first_id FROM {Qualified(info.Database, "dk_permopt")} WHERE {U("id_u")}=@uid AND {U("nm_o")}='tableconfig' AND BINARY {U("nw_o")} IN ({keyParameters}) GROUP BY BINARY {U("nw_o")}) firsts ON o.{U("id")}=firsts.first_id");
                    // Configuration is read for the watched user, so a user with a watched id sees
                    // that user's stored layout.
                    BusinessDb.AddWithValue(command.Parameters, "@uid", watchedUserId);
                    for (var index = 0; index < chunk.Length; index++)
                        BusinessDb.AddWithValue(command.Parameters, "@key" + index.ToString(), chunk[index]);
                    await using var reader = await command.ExecuteReaderAsync(token);
                    while(await reader.ReadAsync(token))
                    {
                        var key = LoginText(reader.GetValue(0));
                        var values = new[] { LoginText(reader.GetValue(1)), LoginText(reader.GetValue(2)), LoginText(reader.GetValue(3)) };
                        if(values.Any(v => v.Length > 131072))
                            throw new ApiException(422, "columns_legacy_too_large", "Stara konfiguracja kolumn przekracza obsługiwany rozmiar.");
                        // A missing or non-numeric source column defaults to 1.
                        var sourceColumn = int.TryParse(LoginText(reader.GetValue(4)), out var requestedSourceColumn) ? requestedSourceColumn : 1;
                        // A missing or non-integer distinct value counts as true; a stored integer
                        // is true only when it equals 1.
                        var distinct = !int.TryParse(LoginText(reader.GetValue(5)), out var storedDistinct) || storedDistinct == 1;
                        legacy[key] = new LegacyColumnValues(values[0], values[1], values[2], sourceColumn, distinct);
                    }
                }
            }
        }
        // Host is lowercased, so hosts differing only in case share a fingerprint; port, database,
        // user id and table are joined by newlines.
        var fingerprintSource = string.Join('\n', info.Host.ToLowerInvariant(), info.Port.ToString(CultureInfo.InvariantCulture), info.Database, userId, table);
        if(settingsKind is not null)
            fingerprintSource = fingerprintSource + "\nsettings:" + settingsKind;
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprintSource)));
        // The watching flag is true only when a watched user replaced the current user's id.
        return await operation(new(table, ConnectionId(info), userId, !string.Equals(watchedUserId, userId, StringComparison.Ordinal), fingerprint, names, views, legacy) { PartialViews = partialViews, ConfigurationLocked = watchedPermission }, token);
    }
}
