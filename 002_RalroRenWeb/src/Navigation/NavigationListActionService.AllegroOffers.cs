/*
 * Turns a selection of products from a navigation list into draft Allegro offer rows inside the
 * caller's transaction. It first confirms that the list source still matches the current item and
 * its prepared script. It then checks licensing, table allow-lists and permission scopes for the
 * draft table, the account, template and policy tables, and the selected product ids. Next it
 * checks the draft table's schema, locks the single default account and rejects products that
 * already have drafts. Finally it inserts one row per product. The caller's bindProducts callback
 * must bind the same @productN names that both queries build from SelectedIds.
 */
using System.Buffers;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    async Task<NavigationContextResult> PrepareAllegroOffersAsync(
        ConnectionInfo info,
        FormSessionScope actor,
        NavigationListResult list,
        NavigationListRowWindow window,
        NavigationAction action,
        NavigationContextRequest request,
        Func<NavigationItem> readCurrent,
        Action<DbCommand> bindProducts,
        DbConnection connection,
        DbTransaction transaction,
        CancellationToken token)
    {
        var license = await licenses.StatusAsync(token, false);
        forms.RequireCurrentSourceListWindow(list, window);
        var current = readCurrent();
        // Fails with 409 when the list no longer belongs to the current item, or when the script
        // prepared for this action no longer takes the draft fallback. The user reopens the list
        // instead of acting on stale rows.
        if (!NavigationCatalog.SameSource(list, current) ||
            !AllegroDraftFallback(action, PrepareScript(current, action.Handler, license, null)))
        {
            throw new ApiException(409, "list_source_changed",
                "Źródło przygotowania ofert zmieniło się. Otwórz listę ponownie.");
        }

        // Prepend puts accounts first, so the array is accounts, templates, then each policy's
        // lookup table in AllegroPolicies order.
        var tables = AllegroPolicies
            .Select(policy => policy.Table)
            .Prepend(AllegroTemplates)
            .Prepend(AllegroAccounts)
            .ToArray();
        // The 14_allegro program must cover the draft table and every table the insert reads.
        SourceFormProgramAccess.Require(
            configuration,
            programs,
            license,
            "14_allegro",
            [AllegroDraftTable, .. tables]);
        await forms.RequireTableAllowedAsync(AllegroDraftTable, token, true);
        // Each table the insert reads must pass the allow-list, read access and scope check 6 with
        // key "0"; any failure rejects the whole action.
        foreach (var table in tables)
        {
            await forms.RequireTableAllowedAsync(table, token, true);
            forms.RequireTableReadAccess(table);
            if (!PascalPermissionScope.Check(6, table, "0"))
            {
                throw AllegroDraftAccess();
            }
        }
        // Refused for branch-limited reads, when the draft table fails scope checks 1 or 6, or
        // when any selected id of the list's table fails scope check 6.
        if (forms.IsBranchLimitedRead(transaction) ||
            !PascalPermissionScope.Check(1, AllegroDraftTable, "0") ||
            !PascalPermissionScope.Check(6, AllegroDraftTable, "0") ||
            !PascalPermissionScope.CheckMany(
            6, list.Table, request.SelectedIds))
        {
            throw AllegroDraftAccess();
        }
        // Source rows are re-validated only when the request sends them.
        if (request.SourceRows is { } sourceRows)
        {
            await forms.RequireSourceListRowsAsync(
                connection,
                transaction,
                info,
                list,
                sourceRows,
                request.Panels,
                license,
                token,
                useTransaction: true);
        }
        // The insert below runs in the caller's transaction, so the draft table is required to
        // support transactions.
        await FormService.RequireTransactionalTable(
            connection, transaction, info.Database, AllegroDraftTable, token);
        var columns = await forms.NativeListColumnsAsync(
            connection,
            transaction,
            info,
            AllegroDraftTable,
            token);
        // Every fixed column the INSERT writes, plus each policy column, must exist in the draft
        // table. Otherwise the module schema is treated as outdated and the request gets a 422.
        if (!new[]
            {
                "id_produktu",
                "nazwa",
                "cena",
                "status",
                "id_allegro",
                "id_konta",
                "id_szab_oferty",
                "payments",
                "handling_time",
                "add_id_users",
                "add_time",
                "modyf_id_users",
                "modyf_time"
            }.Concat(AllegroPolicies.Select(policy => policy.Column)).All(columns.ContainsKey))
        {
            throw new ApiException(422, "allegro_draft_schema",
                "Przygotowanie ofert wymaga aktualnego modułu Allegro (14_allegro).");
        }
        long account;
        // LIMIT 2 lets one read find both no default account and more than one. FOR UPDATE locks
        // the rows it reads for the rest of the transaction.
        await using (var accountCommand = DatabaseSession.Command(
            connection,
            transaction,
            "SELECT id FROM dk_allegro_konta WHERE domyslne=1 ORDER BY id LIMIT 2 FOR UPDATE"))
        {
            await using var reader = await accountCommand.ExecuteReaderAsync(token);
            if (!await reader.ReadAsync(token))
            {
                throw new ApiException(422, "allegro_draft_account",
                    "Ustaw domyślne konto w module Allegro.");
            }
            account = reader.GetInt64(0);
            if (await reader.ReadAsync(token))
            {
                throw new ApiException(422, "allegro_draft_account",
                    "Ustaw tylko jedno domyślne konto w module Allegro.");
            }
        }
        var accountText = account.ToString(CultureInfo.InvariantCulture);
        // Scope check 6 is repeated for the specific account id, because the earlier table-wide
        // check used key "0".
        if (!PascalPermissionScope.Check(6, AllegroAccounts, accountText))
        {
            throw AllegroDraftAccess();
        }
        // Placeholders follow SelectedIds by position. For example, three ids give
        // "@product0,@product1,@product2", which bindProducts must bind in both commands.
        var parameters = string.Join(
            ',',
            request.SelectedIds.Select((_, index) => "@product" + index));
        // If any selected product already has a draft, the whole batch is rejected; LIMIT 1 stops
        // at the first match.
        await using (var duplicateCommand = DatabaseSession.Command(
            connection,
            transaction,
            "SELECT id FROM dk_allegro WHERE id_produktu IN (" +
            parameters + ") LIMIT 1"))
        {
            bindProducts(duplicateCommand);
            var duplicate = await duplicateCommand.ExecuteScalarAsync(token);
            if (duplicate is not null)
            {
                throw new ApiException(409, "allegro_draft_duplicate",
                    "Co najmniej jeden zaznaczony produkt jest już w module Allegro. Zawęź wybór.");
            }
        }
        var policyColumns = string.Join(
            ',',
            AllegroPolicies.Select(policy => DatabaseSession.Identifier(policy.Column)));
        // For each policy column, COALESCE takes the value from this user's newest draft on the
        // account. Failing that, it takes the newest identifier in that policy's table for the
        // account, and finally an empty string.
        var policyValues = string.Join(
            ",",
            AllegroPolicies.Select(policy =>
                "COALESCE((SELECT " + DatabaseSession.Identifier(policy.Column) +
                " FROM dk_allegro WHERE id_konta=@account AND add_id_users=@user ORDER BY id DESC LIMIT 1)," +
                "(SELECT identyfikator FROM " + DatabaseSession.Identifier(policy.Table) +
                " WHERE id_konta=@account ORDER BY id DESC LIMIT 1),'')"));
        // INSERT … SELECT writes one row per selected product found in dk_magazyn. Each row gets
        // the name cut to 150 characters, the gross price, status and Allegro id 0, and the
        // account's payments and handling time. It also gets the lowest-id default template, or 0
        // when there is none.
        var sql =
            "INSERT INTO dk_allegro " +
            "(id_produktu,nazwa,cena,status,id_allegro,id_konta,id_szab_oferty,payments,handling_time,add_id_users,add_time,modyf_id_users,modyf_time," +
            policyColumns +
            ") SELECT p.id,LEFT(p.nazwa,150),p.cena_brutto,0,0,a.id," +
            "COALESCE((SELECT id FROM dk_allegro_szab WHERE domyslne=1 ORDER BY id LIMIT 1),0)," +
            "a.payments,a.handling_time,@user,NOW(),@user,NOW()," +
            policyValues +
            " FROM dk_magazyn AS p JOIN dk_allegro_konta AS a ON a.id=@account WHERE p.id IN (" +
            parameters + ") ORDER BY p.id";
        await using var insert = DatabaseSession.Command(connection, transaction, sql);
        BusinessDb.AddWithValue(insert.Parameters, "@account", account);
        BusinessDb.AddWithValue(insert.Parameters, "@user", actor.UserId);
        bindProducts(insert);
        // Products missing from dk_magazyn, or ids selected twice, give fewer rows than
        // SelectedIds.Count. For example, 5 selected and 4 inserted throws 409 instead of
        // reporting a partial success.
        var count = await insert.ExecuteNonQueryAsync(token);
        if (count != request.SelectedIds.Count)
        {
            throw new ApiException(409, "allegro_draft_products_changed",
                "Zmienił się wybór produktów. Przygotowanie ofert wycofano.");
        }
        // The two true flags come with a success message that reports the number of rows inserted.
        return new NavigationContextResult(
            true,
            true,
            [new PascalMessage(
                "success",
                $"Dodano {count} ofert do zakładki Do wystawienia w module Allegro.")]);
    }
}
