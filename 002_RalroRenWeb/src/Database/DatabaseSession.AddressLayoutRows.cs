/*
 * Fetches the id and text value of one named dk_configs row inside the caller's transaction, or
 * null when no row matches.
 */
using System.Data.Common;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    static async Task<(long id, string json)?> ReadAddressLayoutRowAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, string name, bool locked, CancellationToken ct)
    {
        // BINARY makes the name match byte-exact. LIMIT 2 fetches just enough rows to detect a
        // duplicate, and FOR UPDATE locks the row when requested.
        await using var cmd = Command(c, tx, "SELECT id,LEFT(wartosc,30001) FROM " + Qualified(info.Database, "dk_configs") + " WHERE BINARY nazwa=BINARY @name ORDER BY id LIMIT 2" + (locked ? " FOR UPDATE" : ""));
        BusinessDb.AddWithValue(cmd.Parameters, "@name", name);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;
        // A NULL value is returned as an empty string.
        long id = reader.GetInt64(0); var value = reader.IsDBNull(1) ? "" : SqlTextValue.Read(reader, 1);
        // A second matching row raises a 422 error rather than picking one.
        if (await reader.ReadAsync(ct)) throw new ApiException(422, "address_layout_duplicate", "W bazie istnieją powielone ustawienia tego układu.");
        return (id, value);
    }
}
