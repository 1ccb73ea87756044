/*
 * Saves the appearance settings shared by all clients of one database. A MySQL named lock derived
 * from the database name is taken first. Under that lock the code checks the administration
 * generation, the session user, the administrator identity and the interface schema. It then
 * compares the stored revision with the revision the request was based on. A new revision is
 * written to the typography row and the main row, and the lock is released even when a step fails.
 */
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Interface;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    public async Task<SharedInterfaceValue> SaveSharedInterfaceAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        GlobalInterfaceRequest request,
        CancellationToken ct
    )
    {
        // The appearance is shared by every client, so all instances must agree on
        // administrator authorization and the predecessor value they replace.
        var lockName = "g5.interface."
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(info.Database)))[..40];
        // GET_LOCK waits up to 4 seconds; any result other than "1", including a timeout, is
        // reported as busy so two saves never overlap.
        await using (DbCommand lockCommand = Command(connection, transaction, "SELECT GET_LOCK(@name,4)"))
        {
            BusinessDb.AddWithValue(lockCommand.Parameters, "@name", lockName);
            string result = Convert.ToString(await lockCommand.ExecuteScalarAsync(ct)) ?? "0";
            if (result != "1")
            {
                throw new ApiException(
                    409,
                    "interface_global_busy",
                    "Inny program zapisuje wspólne ustawienia interfejsu. Spróbuj ponownie."
                );
            }
        }

        try
        {
            RequireAdministrationGeneration(info, request.ConnectionId);
            // The request must come from the user still signed into this session.
            if (_applicationSession?.User.Id != request.UserId)
            {
                throw new ApiException(
                    409,
                    "interface_session_changed",
                    "Użytkownik zmienił się. Otwórz ustawienia ponownie."
                );
            }

            DbTransaction? activeTransaction = transaction;
            await RequireAdministrationIdentityAsync(connection, activeTransaction, info, ct, false);
            Dictionary<string, UtilityColumn> columns = await RequireInterfaceSchemaAsync(
                connection,
                activeTransaction,
                info,
                ct,
                true
            );
            var (current, primaryCurrent, fallback) = await ReadSharedInterfaceAsync(
                connection,
                activeTransaction,
                info,
                true,
                ct
            );
            // The request must carry the current revision; a null request revision matches only
            // when nothing is stored yet, so a stale editor cannot overwrite a newer save.
            if (current?.Revision != request.GlobalRevision)
            {
                throw new ApiException(
                    409,
                    "interface_global_changed",
                    "Wspólne ustawienia interfejsu zmieniły się. Otwórz ustawienia ponownie."
                );
            }

            // Each save gets a fresh 32-character hex revision; typography not sent in the request
            // is kept from the current value.
            var value = new SharedInterfaceValue(
                1,
                Guid.NewGuid().ToString("N"),
                request.Colors,
                request.Typography ?? current?.Typography
            );
            if (value.Typography is not null)
            {
                // The typography row holds the new entry followed by the previous one when it
                // exists, so the prior revision's typography stays readable.
                var rows = new List<SharedTypography> { new(value.Revision, value.Typography) };
                if (current?.Typography is not null)
                {
                    rows.Add(new SharedTypography(current.Revision, current.Typography));
                }

                await WriteSharedInterfaceRowAsync(
                    connection,
                    activeTransaction,
                    info,
                    columns,
                    fallback,
                    "interfejs_dekstop_typografia",
                    JsonSerializer.Serialize(rows, SharedInterfaceValue.Json),
                    request.UserId,
                    ct
                );
            }

            await WriteSharedInterfaceRowAsync(
                connection,
                activeTransaction,
                info,
                columns,
                primaryCurrent,
                "interfejs_dekstop",
                JsonSerializer.Serialize(value, SharedInterfaceValue.Json),
                request.UserId,
                ct
            );
            return value;
        }
        finally
        {
            // The lock is released with CancellationToken.None so a cancelled save still frees it,
            // and a release failure is only recorded so the original result or exception is
            // preserved.
            try
            {
                await using DbCommand release = Command(connection, transaction, "SELECT RELEASE_LOCK(@name)");
                BusinessDb.AddWithValue(release.Parameters, "@name", lockName);
                await release.ExecuteScalarAsync(CancellationToken.None);
            }
            catch (Exception error)
            {
                _errors?.RecordException(error, "interface", "global-colors/lock", "interface_lock_cleanup");
            }
        }
    }
}
