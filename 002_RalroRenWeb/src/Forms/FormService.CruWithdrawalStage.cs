/*
 * Stages a withdrawal of a CRU-registered agreement inside the caller's connection and
 * transaction. Unless reviewedCloudHook is set, it first checks that it is running from the
 * expected save hook. It then checks the login, both record ids and a per-context marker, and
 * requires program and table access. Next it reads the change row and the agreement and rejects
 * conflicting withdrawals. Finally it looks up the single CREATED remote id, inserts a
 * WITHDRAW_PENDING row, and stores that row's id as the marker so the same context cannot stage
 * twice.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public async Task<bool> StageCruWithdrawalAsync(
        PascalExecutionContext context,
        string agreement,
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        LicenseStatus license,
        CancellationToken ct,
        bool reviewedCloudHook = false)
    {
        var reviewedSite = context.ActiveHostCallSite;
        // Without the bypass flag, only the fonsaveafter routine of unit
        // dk_rejestr_umow_cru_zmiany may call this; both names are compared ignoring case.
        if (!reviewedCloudHook && (
                reviewedSite is null ||
                !reviewedSite.UnitName.Equals("dk_rejestr_umow_cru_zmiany", StringComparison.OrdinalIgnoreCase) ||
                !reviewedSite.Routine.Equals("fonsaveafter", StringComparison.OrdinalIgnoreCase)))
            throw CruWithdrawalScope();
        var identity = context.LoginIdentity;
        // The marker key is written at the end of a successful call, so any later call with the
        // same context throws here.
        if (identity is null || !SourceListRow.ValidPhysical(context.RecordId) ||
            !SourceListRow.ValidPhysical(agreement) ||
            context.HostValues.ContainsKey("cru:withdrawal-marker"))
            throw CruWithdrawalScope();
        SourceFormProgramAccess.Require(_configuration, _programs, license,
            "03_rejestr_umow",
            "dk_rejestr_umow", "dk_rejestr_umow_cru_zmiany", "dk_rejestr_umow_cru");
        await _database.RequireTableAllowedAsync("dk_rejestr_umow", ct, true);
        await _database.RequireTableAllowedAsync("dk_rejestr_umow_cru", ct, true);
        await RequireTransactionalTable(c, tx, info.Database, "dk_rejestr_umow", ct);
        await RequireTransactionalTable(c, tx, info.Database, "dk_rejestr_umow_cru_zmiany", ct);
        await RequireTransactionalTable(c, tx, info.Database, "dk_rejestr_umow_cru", ct);
        await RequireTransactionalTable(c, tx, info.Database, "dk_reports", ct);
        var source = await ReadRecord(c, tx, info.Database,
            "dk_rejestr_umow_cru_zmiany", context.RecordId, true, ct);
        // The change row must exist, point at this agreement, and have typ "1".
        if (source?.GetValueOrDefault("agreement_id") != agreement ||
            source.GetValueOrDefault("typ") != "1")
            throw CruWithdrawalScope();
        // Nothing has been written yet, so a missing reason, endpoint or credential stops the call
        // with no side effects. The credential's last argument is true only when the
        // administration user's role is 0.
        SourceCruWithdrawal.RequireReason(source.GetValueOrDefault("komentarz") ?? "");
        SourceCruWithdrawal.Endpoint(_configuration);
        SourceCruWithdrawal.Credential(NativeDatabase(context).GetOptions("cru", ""),
            identity.UserId, _database.AdministrationUser?.Role == 0);
        var target = await ReadRecord(c, tx, info.Database,
            "dk_rejestr_umow", agreement, true, ct);
        // The agreement must belong to the login's branch, and its row_status must be null, empty
        // or "0".
        if (target is null || target.GetValueOrDefault("id_oddzial") != identity.BranchId ||
            target.GetValueOrDefault("row_status") is not (null or "" or "0"))
            throw CruWithdrawalScope();
        // A row is found if the agreement already has a WITHDRAW_PENDING or WITHDRAW_SENDING
        // entry, or a typ 1 change with data_wyslania after 2000-12-30. Any such row yields a 409.
        await using var conflict = DatabaseSession.Command(c, tx,
            $"SELECT 1 FROM {CruTable(info, "dk_rejestr_umow_cru")} WHERE agreement_id=@agreement AND type IN ('WITHDRAW_PENDING','WITHDRAW_SENDING')" +
            $" UNION ALL SELECT 1 FROM {CruTable(info, "dk_rejestr_umow_cru_zmiany")} WHERE agreement_id=@agreement AND typ=1 AND data_wyslania>'2000-12-30' LIMIT 1");
        BusinessDb.AddWithValue(conflict.Parameters, "@agreement", agreement);
        if (await conflict.ExecuteScalarAsync(ct) is not null)
            throw new ApiException(409, "cru_withdraw_pending",
                "Umowa ma już zapisane wycofanie lub próbę oczekującą na rozliczenie w CRU.");
        // LIMIT 2 is enough to tell one CREATED row from several, and exactly one is required.
        await using var remote = DatabaseSession.Command(c, tx,
            $"SELECT cru_agreement_id FROM {CruTable(info, "dk_rejestr_umow_cru")} WHERE agreement_id=@agreement AND type='CREATED' ORDER BY id LIMIT 2");
        BusinessDb.AddWithValue(remote.Parameters, "@agreement", agreement);
        await using var rows = await remote.ExecuteReaderAsync(ct);
        // The stored id must parse in hyphenated "D" form and must not be Guid.Empty.
        if (!await rows.ReadAsync(ct) ||
            !Guid.TryParseExact(SqlTextValue.Read(rows, 0), "D", out var cruId) ||
            cruId == Guid.Empty)
            throw CruWithdrawalScope();
        if (await rows.ReadAsync(ct)) throw CruWithdrawalScope();
        // The reader is closed before the insert command runs on the same connection.
        await rows.DisposeAsync();
        await using var insert = DatabaseSession.Command(c, tx,
            $"INSERT INTO {CruTable(info, "dk_rejestr_umow_cru")}(agreement_id,cru_agreement_id,type,message) VALUES(@agreement,@remote,'WITHDRAW_PENDING',@identity)");
        BusinessDb.AddWithValue(insert.Parameters, "@agreement", agreement);
        BusinessDb.AddWithValue(insert.Parameters, "@remote", cruId.ToString("D"));
        BusinessDb.AddWithValue(insert.Parameters, "@identity",
            CruIdentity(context.RecordId, source.GetValueOrDefault("komentarz") ?? ""));
        await insert.ExecuteNonQueryAsync(ct);
        // The new row id is formatted with the invariant culture so the marker text does not
        // depend on locale.
        context.HostValues["cru:withdrawal-marker"] = BusinessDb.InsertedId(insert)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }
}
