/*
 * Holds two private steps of a BioSys import in the session: an access gate and an update-marker
 * write. The gate runs its checks in a fixed order (connection, form scope, current user, write
 * permission, license, program access for both modules, names and tables) and ends with an empty
 * query on the work-card view. The marker step checks that dk_updates is allowed and
 * transactional, then writes the current local time through a Pascal host sharing the caller's
 * connection and transaction.
 */
namespace RalroRen.Web.Database;

using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Checks that the owner may import BioSys entries into work cards.
    /// </summary>
    private async Task RequireBioSysImportAccessAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, SessionOwner owner, IConfiguration configuration, CancellationToken token)
    {
        CheckBioSysConnection(info);
        await RequireFormScopeAsync(c, tx, info, BioSysModule, BioSysForm, "0", owner, token);
        var access = await RequireCurrentApplicationUserAsync(c, tx, info.Database, owner.UserId, token, false);
        // Any non-zero access level from the user lookup is rejected with 403.
        if (access != 0)
        {
            throw new ApiException(403, "biosys_access", "Import BioSys wymaga uprawnienia do zapisu kart pracy.", null);
        }

        RequireWritePermission(configuration, info, true);
        // The license status is fetched only when a license service exists; otherwise null goes to
        // both program-access checks.
        LicenseStatus status = _licenses == null ? null : await _licenses.StatusAsync(token, false);
        if (_licenses != null)
        {
            await _licenses.RequireWriteAsync(token);
        }

        SourceFormProgramAccess.Require(configuration, _programs, status, BioSysModule, new string[] { "dk_wejscia" });
        SourceFormProgramAccess.Require(configuration, _programs, status, WorkCardsModule, new string[] { "dk_karta_pracy" });
        CheckModuleName(WorkCardsModule);
        CheckModuleTable("dk_karta_pracy");
        CheckModuleTable("dk_akta_os");

        // LIMIT 0 returns no rows, so this query can only fail if the view or its id, data_start
        // or data_finish columns are missing.
        await using var command = Command(c, tx, "SELECT id,data_start,data_finish FROM " + Qualified(info.Database, "view_karta_pracy") + " LIMIT 0");
        await using var reader = await command.ExecuteReaderAsync(token);
    }

    /// <summary>
    /// Stores the time of the last BioSys import in the update markers.
    /// </summary>
    private async Task MarkBioSysUpdateAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, SessionOwner owner, CancellationToken markerToken)
    {
        await RequireTableAllowedAsync("dk_updates", markerToken, true);
        await FormService.RequireTransactionalTable(c, tx, info.Database, "dk_updates", markerToken);
        // The owner's user and branch become the login identity, so the marker write runs as that
        // owner.
        var context = new PascalExecutionContext(new Dictionary<string, string>(), "0", "", "biosys-cron")
        {
            LoginIdentity = new PascalLoginIdentity(owner.UserId, owner.BranchId),
            Cancellation = markerToken,
        };
        // The invariant culture keeps the timestamp's separators and digits independent of the
        // server locale.
        new PascalDatabaseHost(c, tx, info, context, true, markerToken, null, null, null)
            .SetUpdate("BioSYS_IO", _variableCacheClock.GetLocalNow().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }
}
