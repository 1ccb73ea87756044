/*
 * Applies two kinds of changes inside a caller-supplied connection and transaction. One seeds
 * stock rows and sets an online flag for reviewed product and warehouse pairs. The other checks
 * that a Presta order import may run and then runs it. Because every check, row lock and write
 * uses that one transaction, the steps commit or roll back together. The warehouse path rebuilds
 * its review before writing, while the Presta path gates on role, profile, form scope, program
 * access and a locked integration row. A helper counts filtered rows up to a fixed cap.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Forms;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<int> ApplyWarehousePluginCoreAsync(
        WarehousePluginRequest request,
        LicenseStatus license,
        PascalRuntime runtime,
        string scriptRoot,
        DbConnection c,
        DbTransaction transaction,
        ConnectionInfo info,
        CancellationToken token)
    {
        // A read-only license is rejected before any schema or data is touched.
        if (license.ReadOnly)
            throw WarehousePluginForbidden();
        string[] tables = ["dk_magazyn", "dk_magazyn_lista", "dk_magazyn_pr"];
        // Each of the three tables must be transactional, so an exception below leaves none of
        // them partly written.
        for (var index = 0; index < tables.Length; index++)
            await FormService.RequireTransactionalTable(c, transaction, info.Database, tables[index], token);
        // The review is rebuilt inside the transaction. A fingerprint that differs from the one in
        // the request, or an empty pair list, is reported as changed data rather than applied.
        var review = await WarehouseReview(c, transaction, info, license, runtime, scriptRoot, request, token);
        if (review.Fingerprint != request.Review || review.Pairs.Count == 0)
            throw WarehousePluginChanged();
        // Several pairs can share a product, so ids are deduplicated with ordinal comparison
        // before the permission check and the update.
        var productIds = review.Pairs.Select(pair => pair.ProductId).Distinct(StringComparer.Ordinal).ToArray();
        // Level 2 is required for every product on dk_magazyn, and level 1 for the id "0" on
        // dk_magazyn_pr.
        if (!(await CheckPascalPermissionsAsync(c, transaction, info, 2, "dk_magazyn", productIds, token)
              && await CheckPascalPermissionAsync(c, transaction, info, 1, "dk_magazyn_pr", "0", token)))
            throw WarehousePluginForbidden();
        var stockTable = Qualified(info.Database, "dk_magazyn_pr");
        var utilityColumns = await ReadUtilityColumnsAsync(c, transaction, info.Database, "dk_magazyn_pr", token);
        // The dostepne column is optional; when it exists, a new row starts with it equal to the
        // seeded quantity.
        var availableQuantity = utilityColumns.ContainsKey("dostepne");
        var insertedColumns = availableQuantity
            ? "idp,idm,sztuk,rezerwacja,dostepne"
            : "idp,idm,sztuk,rezerwacja";
        var insertedValues = availableQuantity ? "@product,@warehouse,@qty,0,@qty" : "@product,@warehouse,@qty,0";
        // Insert-if-absent per pair: a pair that already has a stock row inserts 0 rows, which
        // throws and abandons the whole apply.
        await using (var insert = Command(c, transaction,
                     $"INSERT INTO {stockTable} ({insertedColumns}) SELECT {insertedValues} " +
                     $"WHERE NOT EXISTS(SELECT 1 FROM {stockTable} WHERE idp=@product AND idm=@warehouse)"))
        {
            // Parameters are created once and reused for each pair; only the ids change, while the
            // quantity stays the review's single value.
            var productParameter = BusinessDb.Add(insert.Parameters, "@product", DbType.Int64);
            var warehouseParameter = BusinessDb.Add(insert.Parameters, "@warehouse", DbType.Int64);
            BusinessDb.AddWithValue(insert.Parameters, "@qty", review.Quantity);
            foreach (var pair in review.Pairs)
            {
                // Ids are parsed with the invariant culture, so a non-numeric id throws here.
                productParameter.Value = long.Parse(pair.ProductId, CultureInfo.InvariantCulture);
                warehouseParameter.Value = long.Parse(pair.WarehouseId, CultureInfo.InvariantCulture);
                if (await insert.ExecuteNonQueryAsync(token) != 1) throw WarehousePluginChanged();
            }
        }

        // One placeholder per distinct product, e.g. three products give "@p0,@p1,@p2".
        var parameters = productIds.Select((_, index) => $"@p{index}").ToArray();
        await using (var update = Command(c, transaction,
                     $"UPDATE {Qualified(info.Database, "dk_magazyn")} SET online_stan=@online " +
                     $"WHERE id IN ({string.Join(',', parameters)})"))
        {
            // Only the exact string "tak" sets the flag to 1; any other value sets 0.
            BusinessDb.AddWithValue(update.Parameters, "@online", review.Online == "tak" ? 1 : 0);
            for (var index = 0; index < productIds.Length; index++)
                BusinessDb.AddWithValue(update.Parameters, parameters[index], productIds[index]);
            await update.ExecuteNonQueryAsync(token);
            // The result counts pairs, not products: two products each in two warehouses return 4.
            return review.Pairs.Count;
        }
    }

    private static bool IsSelectedOnlineChoice(WarehousePluginRequest request, LegacyFieldChoice choice) =>
        choice.Value == request.Online;

    private static async Task<long> CountActiveRowsAsync(
        DbConnection c,
        DbTransaction tx,
        string table,
        string filter,
        CancellationToken ct)
    {
        // The subquery stops at 1000001 rows, so the result never exceeds that and a caller can
        // detect "more than a million". The table and filter are spliced in as SQL text.
        await using var count = Command(c, tx,
            $"SELECT COUNT(*) FROM (SELECT id FROM {table} " +
            $"WHERE {filter} LIMIT {1000001}) AS active_rows");
        return Convert.ToInt64(await count.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
    }

    private async Task<PrestaOrderPageResult> ApplyPrestaOrderPageAsync(
        PrestaOrderPageRequest request,
        IConfiguration configuration,
        FormCatalog catalog,
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        CancellationToken token)
    {
        var profiles = PrestaOrderProfiles(info);
        var applicationSession = _applicationSession;

        // Requires an administrator, a matching scope, a positive profile id and exactly one
        // configured profile with that id.
        if (applicationSession?.User?.Role != (int)ApplicationUserRole.Administrator
            || request.Scope != PrestaOrderScope(info, profiles)
            || request.ProfileId <= 0
            || profiles.Count(entry => PrestaProfileId(entry) == request.ProfileId) != 1)
            throw PrestaImportUnavailable();
        var profileId = request.ProfileId.ToString(CultureInfo.InvariantCulture);
        var formScope = new FormSessionScope(
            info.ConnectedAt,
            applicationSession.User.Id,
            applicationSession.Branch?.Id,
            applicationSession.LoggedInAt,
            PrestaModule,
            PrestaForm,
            profileId);
        // The form scope ties the request to this connection time, user, branch and login time.
        await RequireFormScopeAsync(
            connection,
            transaction,
            info,
            PrestaModule,
            PrestaForm,
            profileId,
            formScope,
            token);
        // Without a license service the status stays null and is passed on as such.
        LicenseStatus? licenseStatus = _licenses is null
            ? null
            : await _licenses.StatusAsync(token);

        // All three program areas must be accessible: the integration tables, orders and the
        // contacts table.
        SourceFormProgramAccess.Require(
            configuration,
            _programs,
            licenseStatus,
            PrestaModule,
            ["dk_extdb", "dk_updates", "dk_extdb_prp"]);
        SourceFormProgramAccess.Require(
            configuration,
            _programs,
            licenseStatus,
            "05_zamowienia",
            ["dk_zamowienia", "dk_zamowienia_pr"]);
        SourceFormProgramAccess.Require(
            configuration,
            _programs,
            licenseStatus,
            "02_dane_kontaktowe",
            [GoogleContactsTable]);
        var extendedColumns = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_extdb", token);
        ValidateAddonsSchema(AddonsDefinition("integrations"), extendedColumns);
        // The row_status filter is added only when that column exists, treating null as 0.
        var extdbStatusFilter = extendedColumns.ContainsKey("row_status")
            ? " AND COALESCE(row_status,0)=0"
            : "";

        // FOR UPDATE locks the active integration row until the transaction ends; a missing,
        // inactive or wrong-type row stops the import.
        await using (var integration = Command(
                         connection,
                         transaction,
                         $"SELECT id FROM {Qualified(info.Database, "dk_extdb")} WHERE id=@id AND status=1 AND ftyp=1{extdbStatusFilter} FOR UPDATE"))
        {
            BusinessDb.AddWithValue(integration.Parameters, "@id", request.ProfileId);
            object? selectedProfile = await integration.ExecuteScalarAsync(token);
            if (selectedProfile is null) throw PrestaImportUnavailable();
        }

        var form = catalog.Get(PrestaModule, PrestaForm);
        // Only the PrestaImport entry of extdb_scripts.pas is prepared, with the invoice form
        // host's capabilities.
        var prepared = _startup.PrepareList(
            PrestaModule,
            "extdb_scripts.pas",
            InvoiceFormPascalHost.Capabilities,
            [PrestaImport]);

        return await RunPrestaOrderPageAsync(
            prepared,
            form,
            catalog.ReadFormConfig(form),
            connection,
            transaction,
            info,
            configuration,
            new PascalLoginIdentity(formScope.UserId, formScope.BranchId),
            profileId,
            licenseStatus,
            token);
    }
}
