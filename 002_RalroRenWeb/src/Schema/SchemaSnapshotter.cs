using System.Data.Common;
using RalroRen.Web.Database;

namespace RalroRen.Web.Schema;

/// <summary>
/// Reads the structure of one database for the checkpoint executor and checks, before a migration
/// is prepared, that the server will accept its DDL.
/// </summary>
internal sealed class SchemaSnapshotter(DbConnection connection, string database)
{
    internal Task<SchemaSnapshot> CaptureAsync(CancellationToken ct)
        => SchemaCoordinator.SnapshotAsync(connection, null, database, ct);

    /// <summary>
    /// A read-only server (a replica, or one switched to read-only for maintenance) would stop
    /// the migration after its journal row was written, so it is refused before anything is
    /// written.
    /// </summary>
    internal async Task ValidateSafetyPreflightAsync(CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(connection, null, "SELECT @@GLOBAL.read_only");
        if (Convert.ToInt32(await command.ExecuteScalarAsync(ct) ?? 0) != 0)
            throw new ApiException(409, "schema_server_read_only",
                "Serwer bazy działa w trybie tylko do odczytu. Nie rozpoczęto zmiany struktury.");
    }
}
