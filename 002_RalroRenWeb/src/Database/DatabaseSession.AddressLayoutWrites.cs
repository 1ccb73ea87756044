/*
 * Holds two database steps of the session. One decides whether PrestaShop order import can be
 * offered for a connection by matching the configured order profiles against approved rows in
 * dk_extdb. The other stores an address print layout as JSON in dk_configs. That write runs inside
 * the caller's connection and transaction, serialises writers through a MySQL named lock, and uses
 * a revision check so concurrent edits are refused rather than overwritten.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<AddonSyncInspection> InspectPrestaOrderImportAsync(ConnectionInfo info, AddonSyncInspection inspection, bool hasRowStatus, DbConnection connection, DbTransaction transaction, CancellationToken ct)
    {
        // Profile ids that occur more than once are dropped entirely. For example, ids 3, 3 and 7
        // leave only 7 to check.
        var profiles = PrestaOrderProfiles(info);
        var ids = profiles
            .GroupBy(PrestaProfileId)
            .Where(group => group.Count() == 1)
            .Select(group => group.Key)
            .ToArray();
        // Nothing is queried for read-only connections or without startup state, and the
        // inspection is returned as it came in.
        if (ids.Length == 0 || info.ReadOnly || _startup == null)
        {
            return inspection;
        }

        // Each id gets its own parameter, @profile0, @profile1 and so on, so no id value is ever
        // spliced into the SQL text.
        var names = ids.Select((_, index) => "@profile" + index).ToArray();
        // The row_status filter is added only when the caller reports that the column exists.
        var rowStatus = hasRowStatus ? " AND COALESCE(row_status,0)=0" : "";
        await using var command = Command(connection, transaction, $"SELECT id FROM {Qualified(info.Database, "dk_extdb")} WHERE status=1 AND ftyp=1{rowStatus} AND id IN ({string.Join(',', names)}) ORDER BY id");
        for (var index = 0; index < ids.Length; index++)
        {
            BusinessDb.AddWithValue(command.Parameters, names[index], ids[index]);
        }

        var approved = new List<long>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                approved.Add(reader.GetInt64(0));
            }
        }

        if (approved.Count == 0)
        {
            return inspection;
        }

        // Only ids the database confirms become PrestaProfiles, while the scope is built from the
        // full profile list.
        return inspection with
        {
            CanSynchronize = true,
            PrestaProfiles = approved,
            PrestaScope = PrestaOrderScope(info, profiles),
            Diagnostic = "Dostępny jest import zamówień z zatwierdzonych profili PrestaShop."
        };
    }

    internal static async Task<string> WriteAddressLayoutAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, FormSessionScope scope, string kind, string format, AddressPrintLayout layout, string revision, CancellationToken token)
    {
        layout.Validate();
        // A non-transactional engine could not roll the config write back with the transaction, so
        // the write is refused before any lock is taken.
        await using (var engine = Command(c, tx, "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_configs'"))
        {
            BusinessDb.AddWithValue(engine.Parameters, "@db", info.Database);
            var result = await engine.ExecuteScalarAsync(token);
            if (!BusinessDb.IsTransactionalTable(Convert.ToString(result)))
            {
                throw new ApiException(422, "address_layout_engine", "Zapis układu wymaga transakcyjnej tabeli dk_configs (InnoDB).");
            }
        }

        var name = AddressLayoutName(scope, kind, format);
        // Hashing the database and layout name gives a fixed-length key. With 48 hex characters
        // plus the prefix, the name is 57 characters long.
        var lockName = "g5.print." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(info.Database + name))).Substring(0, 48);
        // The lock waits up to 4 seconds. Any result other than 1, such as a timeout or an error,
        // is reported as busy.
        await using (var acquire = Command(c, tx, "SELECT GET_LOCK(@name,4)"))
        {
            BusinessDb.AddWithValue(acquire.Parameters, "@name", lockName);
            var acquired = await acquire.ExecuteScalarAsync(token);
            if (Convert.ToString(acquired) != "1")
            {
                throw new ApiException(409, "address_layout_busy", "Inne okno zapisuje ten układ. Spróbuj ponownie.");
            }
        }

        try
        {
            var row = await ReadAddressLayoutRowAsync(c, tx, info, name, true, token);
            // This is an optimistic concurrency check: the caller's revision must match the
            // revision of the stored value. A missing row is compared as a null value.
            if (AddressLayoutRevision(row?.Item2) != revision)
            {
                throw new ApiException(409, "address_layout_changed", "Układ został zmieniony w innym oknie. Otwórz podgląd ponownie.");
            }

            var payload = JsonSerializer.Serialize(layout, AddressPrintLayout.Json);
            var sql = !row.HasValue
                ? $"INSERT INTO {Qualified(info.Database, "dk_configs")}(nazwa,wartosc) VALUES(@name,@value)"
                : $"UPDATE {Qualified(info.Database, "dk_configs")} SET wartosc=@value WHERE id=@id AND BINARY nazwa=BINARY @name";
            await using var command = Command(c, tx, sql);
            BusinessDb.AddWithValue(command.Parameters, "@name", name);
            BusinessDb.AddWithValue(command.Parameters, "@value", payload);
            if (row.HasValue)
            {
                BusinessDb.AddWithValue(command.Parameters, "@id", row.Value.Item1);
            }

            if (await command.ExecuteNonQueryAsync(token) != 1)
            {
                throw new ApiException(409, "address_layout_changed", "Baza nie potwierdziła zapisu układu.");
            }

            // The returned revision is the one the caller must send with its next write.
            return AddressLayoutRevision(payload);
        }
        finally
        {
            await using var release = Command(c, tx, "SELECT RELEASE_LOCK(@name)");
            BusinessDb.AddWithValue(release.Parameters, "@name", lockName);
            // No cancellation token is passed here, so the lock is still released after a
            // cancelled or failed write.
            await release.ExecuteScalarAsync(CancellationToken.None);
        }
    }
}
