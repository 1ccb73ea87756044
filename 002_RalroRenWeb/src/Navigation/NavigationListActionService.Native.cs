/*
 * Runs one action on the records selected in a table-backed list, after a license and program
 * access check and a read of the table's column map. Notify, group and mark operations change data
 * and return only the selected count. The map operation returns one external map link, and any
 * other operation returns distinct e-mail or phone values. Each branch checks the request fields
 * it needs and rejects fields that belong to other operations.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    async Task<NativeListResult> NativeAsync(DbConnection cn, DbTransaction tx, ConnectionInfo info, string module, NavigationItem list, NativeListRequest request, SourceGroupsService groups, string menu, string item, Action requireCurrent, FormSessionScope current, CancellationToken token)
    {
        var status = await licenses.StatusAsync(token, false);
        SourceFormProgramAccess.Require(configuration, programs, status, module, [list.Table]);
        var columns = await database.NativeListColumnsAsync(cn, tx, info, list.Table, token);
        // Recipient and Text belong only to notify, so any other operation carrying them fails
        // here before branching.
        if (request.Operation != "notify" && (request.Recipient is not null || request.Text is not null)) throw new ApiException(400, "list_operation", "Niepoprawne parametry operacji.");
        if (request.Operation == "notify")
        {
            // Notify needs exactly one selected id, a positive recipient and non-blank text of at
            // most 16384 characters, with no group or mark fields.
            if (request.SelectedIds.Count != 1 || request.Recipient is not > 0 || string.IsNullOrWhiteSpace(request.Text) || request.Text.Length > 16 * 1024 || request.Groups is not null || request.MarkId is not null || request.Hex is not null) throw new ApiException(400, "list_notification", "Wybierz jeden rekord i odbiorcę oraz wpisz treść powiadomienia.");
            await database.NativeListNotifyAsync(cn, tx, info, list, request.SelectedIds[0], request.Recipient.Value, request.Text, current, token);
        }
        else if (request.Operation.StartsWith("group-", StringComparison.Ordinal))
        {
            // Every operation with the "group-" prefix lands here and is passed on as is. It needs
            // 1 to 100 distinct, valid group ids, and group-move needs exactly one.
            if (request.MarkId is not null || request.Hex is not null || request.Groups is null || request.Groups.Count is < 1 or > 100 || request.Groups.Distinct().Count() != request.Groups.Count || request.Groups.Any(g => !SourceGroups.ValidId(g)) || (request.Operation == "group-move" && request.Groups.Count != 1)) throw new ApiException(400, "groups_invalid", "Wybierz właściwe kategorie; przeniesienie wymaga jednej kategorii.");
            await groups.ApplyListAsync(cn, tx, info, list, request.SelectedIds, request.Groups, request.Operation, current, status, token);
        }
        else if (request.Operation == "mark")
        {
            // Comparing the two null checks rejects both "neither MarkId nor Hex" and "both set",
            // so exactly one of them must be given.
            if (!columns.ContainsKey("fscolor") || request.Groups is not null || ((request.MarkId is null) == (request.Hex is null))) throw new ApiException(422, "list_color", "Lista wymaga pola fscolor i jednego wybranego oznaczenia.");
            int color;
            if (request.Hex is not null) color = NativeListMarks.Color(request.Hex);
            else
            {
                // Mark "0" sets the color to 0 without reading the mark list.
                if (request.MarkId == "0") color = 0;
                else
                {
                    var marks = await NativeListMarks.ReadAsync(cn, tx, info, database, token);
                    // The mark must still be in the freshly read list and parse as a positive
                    // integer. It is then stored negated, so mark "7" is written as -7.
                    if (!marks.Any(p => p.Id == request.MarkId) || !int.TryParse(request.MarkId, out var mark) || mark <= 0) throw new ApiException(422, "list_color", "Oznaczenie już nie istnieje. Otwórz menu ponownie.");
                    color = -mark;
                }
            }
            // The audit context is captured once and reused for every record in the loop below.
            var audit = await LegacyRecordAudit.CaptureAsync(cn, tx, info.Database, false, token);
            foreach (var rawId in request.SelectedIds)
            {
                // The null-safe <=> comparison skips rows that already hold the color, so those
                // report no change. modyf_time gets NOW() when its column text contains "date" and
                // UNIX_TIMESTAMP() otherwise, and the user column is set only when it exists.
                await using var cmd = DatabaseSession.Command(cn, tx,
                    $"UPDATE {DatabaseSession.Identifier(list.Table)} SET fscolor=@color" +
                    (columns.TryGetValue("modyf_time", out var time) ? $",modyf_time={(time.Contains("date", StringComparison.OrdinalIgnoreCase) ? "NOW()" : "UNIX_TIMESTAMP()")}" : "") +
                    (columns.ContainsKey("modyf_id_users") ? ",modyf_id_users=@user" : "") + " WHERE id=@id AND NOT(fscolor <=> @color)");
                // @user is always bound, even when the statement does not reference
                // modyf_id_users.
                BusinessDb.AddWithValue(cmd.Parameters, "@color", color); BusinessDb.AddWithValue(cmd.Parameters, "@id", rawId); BusinessDb.AddWithValue(cmd.Parameters, "@user", current.UserId);
                var changed = await cmd.ExecuteNonQueryAsync(token) > 0;
                // An audit entry is written for every selected id, passing whether the update
                // changed the row.
                await LegacyRecordAudit.RecordAsync(cn, tx, info.Database, audit, database.AdministrationUser, current.BranchId, list.Table, rawId, list.Variant, false, changed, token);
            }
        }
        else if (request.MarkId is not null || request.Hex is not null || request.Groups is not null) throw new ApiException(400, "list_recipients", "Niepoprawny wybór adresatów.");
        else if (request.Operation == "map")
        {
            // At this point MarkId, Hex and Groups are known to be null.
            requireCurrent();
            if (browsers is null) throw new ApiException(422, "list_map", "Podgląd map nie jest dostępny.");
            // Lists with source map definitions build addresses through those definitions and
            // check form scope before the link is made.
            if (list.SourceMaps.Count > 0)
            {
                var maps = await database.SourceMapAddressesAsync(cn, tx, info, list, request.SelectedIds, token, false);
                requireCurrent();
                await database.RequireFormScopeAsync(cn, tx, info, module, menu + "/" + item, "List", current, token);
                var mapUrl = SourceNavigationMaps.Url(maps);
                return new NativeListResult(request.SelectedIds.Count) { ExternalUrls = [browsers.AddExternal(mapUrl, current)] };
            }
            // Order and invoice tables keep their address in a_-prefixed columns, such as a_kraj
            // instead of kraj.
            var prefix = list.Table is "dk_zamowienia" or "dk_faktury" ? "a_" : "";
            var columnsForAddress = new[] { "kraj", "kod_pocztowy", "miejscowosc", "ulica", "numer_budynku" }.Select(c => prefix + c).ToArray();
            // Only these four tables qualify, and only when all five address columns exist.
            if (list.Table is not ("dk_firmy" or "dk_zamowienia" or "dk_faktury" or "dk_ks_koresp") || columnsForAddress.Any(c => !columns.ContainsKey(c)) || browsers is null) throw new ApiException(422, "list_map", "Lista nie udostępnia adresów mapy.");
            // Each selected id gets its own parameter, so three ids give "IN (@id0,@id1,@id2)".
            await using var cmd = DatabaseSession.Command(cn, tx, "SELECT " + string.Join(',', columnsForAddress.Select(DatabaseSession.Identifier)) + " FROM " + DatabaseSession.Identifier(list.Table) + " WHERE id IN (" + string.Join(',', request.SelectedIds.Select((_, i) => "@id" + i)) + ") ORDER BY id");
            for (var i = 0; i < request.SelectedIds.Count; i++) BusinessDb.AddWithValue(cmd.Parameters, "@id" + i, request.SelectedIds[i]);
            var addresses = new List<string>();
            await using (var values = await cmd.ExecuteReaderAsync(token))
                while (await values.ReadAsync(token))
                {
                    // Non-empty trimmed parts are joined with ", ". A record whose parts are all
                    // null or blank adds no address.
                    var all = string.Join(", ", Enumerable.Range(0, columnsForAddress.Length).Select(i => values.IsDBNull(i) ? "" : SqlTextValue.Read(values, i).Trim()).Where(s => s.Length > 0));
                    if (all.Length > 0) addresses.Add(all);
                }
            if (addresses.Count == 0) throw new ApiException(422, "list_map", "Zaznaczone rekordy nie zawierają adresów.");
            requireCurrent();
            var legacyMapUrl = SourceNavigationMaps.Url(addresses);
            return new NativeListResult(request.SelectedIds.Count) { ExternalUrls = [browsers.AddExternal(legacyMapUrl, current)] };
        }
        else
        {
            // Every remaining operation is a recipient lookup: "recipients-mail" reads email, and
            // any other reads komorka when that column exists, otherwise telefon.
            var column = request.Operation == "recipients-mail" ? "email" : (columns.ContainsKey("komorka") ? "komorka" : "telefon");
            if (!columns.ContainsKey(column)) throw new ApiException(422, "list_recipients", "Lista nie zawiera adresów e-mail lub numerów telefonu.");
            await using var cmd = DatabaseSession.Command(cn, tx, "SELECT " + DatabaseSession.Identifier(column) + " FROM " + DatabaseSession.Identifier(list.Table) + " WHERE id IN (" + string.Join(',', request.SelectedIds.Select((_, i) => "@id" + i)) + ") ORDER BY id");
            for (var i = 0; i < request.SelectedIds.Count; i++) BusinessDb.AddWithValue(cmd.Parameters, "@id" + i, request.SelectedIds[i]);
            await using var values = await cmd.ExecuteReaderAsync(token);
            var result = new List<string>();
            while (await values.ReadAsync(token)) if (!values.IsDBNull(0)) { var raw = SqlTextValue.Read(values, 0).Trim(); if (raw.Length > 0) result.Add(raw); }
            // Duplicates are dropped ignoring case, keeping the first value in id order.
            return new NativeListResult(request.SelectedIds.Count, result.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }
        // The notify, group and mark branches end here and report only how many ids were selected.
        return new NativeListResult(request.SelectedIds.Count);
    }
}
