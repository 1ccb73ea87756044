/*
 * Lists the databases on a connection's server and reads a single calendar setting row. Listing
 * validates the request and checks its license first, then branches by protocol: MSSQL reads its
 * catalog through the master database, SQLite is refused, and other servers answer SHOW DATABASES,
 * with provider errors translated into API errors.
 */
using System.Data.Common;
using RalroRen.Web.Database.Providers;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DbConnectionRequest request, CancellationToken ct)
    {
        if (request is null) throw new ApiException(400, "invalid_connection", "Podaj dane połączenia.");
        // Validation runs with a fixed database name, so a request with no database chosen yet
        // still passes.
        var control = SqlConnectionPassword.Require(Validate(request with { Database = "_catalog" }));
        // The license check uses the requested database trimmed, or an empty string when it is
        // null.
        await RequireConnectionLicenseAsync(control with { Database = request.Database?.Trim() ?? "" }, ct);
        if (control.Protocol == "MSSQL")
        {
            await using var source = await RelationalReadSource.OpenAsync(control with { Database = "master" }, ct);
            return await source.DatabasesAsync(ct);
        }
        if (control.Protocol == "SQLite") throw new ApiException(400, "sqlite_file_required", "Wybierz plik SQLite przyciskiem Przeglądaj.");
        try
        {
            await using var connection = ServerConnection(control, false);
            await connection.OpenAsync(ct);
            await using var command = Command(connection, null, "SHOW DATABASES");
            await using var reader = await command.ExecuteReaderAsync(ct);
            var values = new List<string>();
            while (await reader.ReadAsync(ct))
            {
                // The count is checked before each add, so the list never grows past
                // MaximumLoginChoices.
                if (values.Count >= MaximumLoginChoices) throw new ApiException(422, "database_catalog_limit", "Lista serwera przekracza limit 10 000 baz.");
                values.Add(reader.GetString(0));
            }
            // Ordinal sorting gives a stable order that ignores culture.
            return values.OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
        catch (Exception failure) when (IsProviderFailure(failure))
        {
            throw TranslateFailure(failure, true);
        }
    }

    private async Task<(long Id, string Value)?> CalendarRow(DbConnection c, DbTransaction? tx, string name, ConnectionInfo info, CancellationToken ct)
    {
        // BINARY makes the name match exact and case-sensitive. LIMIT 2 fetches just enough rows
        // to detect a duplicate, and LEFT caps the value at 101 characters.
        await using var command = Command(c, tx, $"SELECT id,LEFT(wartosc,101) FROM {Qualified(info.Database, "dk_configs")} WHERE BINARY nazwa=BINARY @name ORDER BY id LIMIT 2");
        BusinessDb.AddWithValue(command.Parameters, "@name", name);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;
        // A NULL value is read as an empty string.
        var row = (reader.GetInt64(0), reader.IsDBNull(1) ? "" : SqlTextValue.Read(reader, 1));
        if (await reader.ReadAsync(ct)) throw new ApiException(422, "calendar_config_duplicate", $"Powielone ustawienie kalendarza: {name}.");
        return row;
    }
}
