/*
 * Merges identical cart lines in dk_sprzedaz_pr into one line per group, holding locks through the
 * caller's connection and transaction. The first call has no pending entry. It finds the groups,
 * stores a digest of the cart state in a short-lived pending entry and returns a yes/no question.
 * The confirming call repeats every check and reading, requires the same digest, then updates the
 * first line of each group to the summed quantity and deletes the others, auditing each write.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;
public sealed partial class FormService
{
    private async Task<NavigationContextResult> ApplySourceChildCartGroupAsync(DbConnection c, DbTransaction? tx,
        DatabaseConnectionInfo info, CancellationToken token, FormSessions.Lease lease, FormSessionScope scope,
        LegacyFormShowTable source, ChildContextRequest request, NavigationContextAction action,
        string xml, PascalPreparedScript script, ChildSourcePending? pending)
    {
        // A licence is mandatory, and a read-only licence is rejected before anything is read or
        // locked.
        var licence = await RequireLicense(token) ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
        if (licence is { ReadOnly: true }) throw LicenseService.ReadOnlyFailure();
        // The child source is resolved again from the lease. Its XML and script must still equal
        // the ones the request was built from, or the operation stops as changed.
        var groupSource = ChildMenuSource(lease, source.SourceIdentity, false, true);
        if (ChildTrainingXml(groupSource) != xml) throw CartGroupChanged();
        var currentScript = SourceChildMenuActions.Script(groupSource);
        if (currentScript is null) throw CartGroupChanged();
        var prepared = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities).Prepare(
            _catalog.ResolveScript(scope.Module, currentScript),
            [action.Handler]);
        // The hash sets must match exactly: the same count, and the same hash for each key. An
        // edited script between the question and the answer therefore aborts the merge.
        if (prepared.SourceHashes.Count != script.SourceHashes.Count
            || prepared.SourceHashes.Any(pair => script.SourceHashes.GetValueOrDefault(pair.Key) != pair.Value))
            throw CartGroupChanged();
        var parent = await ChildParentAsync(lease, groupSource, c, tx, info, token, true, null, false, null);
        // RecordId "0" is a draft cart with no saved parent, so only a saved parent's status and
        // printed flags are checked. Any value other than null, empty or "0" blocks the change.
        if (scope.RecordId != "0")
        {
            var groupStatus = parent.GetValueOrDefault("status");
            if (groupStatus is not (null or "" or "0")
                || parent.GetValueOrDefault("printed") is not (null or ""
                or "0")) throw new ApiException(409, "cart_group_closed", "Pozycje zamkniętej lub wydrukowanej sprzedaży są zablokowane.");
        }
        RequireOriginAction(lease.Plan.Form, lease.Context, "edit", licence);
        SourceFormProgramAccess.Require(_configuration, _programs, licence, scope.Module, [CartPositionTable, CartComponents]);
        var permissions = await _navigationAccess.GetNavigationPermissionContextAsync(c, tx, info, token, action.Conditions, CartPositionTable);
        var context = NavigationContextMenus.Context([action],
            licence, permissions).Single();
        // Both edit and delete are required because a merge updates one line and deletes the rest.
        if (!context.Visible || !context.Supported || !LegacyChildActions.Allows(groupSource, "edit")
            || !LegacyChildActions.Allows(groupSource, "delete"))
            throw new ApiException(403, "cart_group_disabled", "Grupowanie wymaga prawa edycji i usuwania pozycji koszyka.");
        await RequireTransactionalTable(c, tx, info.Database, CartPositionTable, token);
        // long.Parse throws on a non-numeric user id. Draft lines are tagged with the negated id,
        // so user 15 owns draft lines with idr 0 or -15.
        var userId = long.Parse(scope.UserId, CultureInfo.InvariantCulture);
        var draft = -userId;
        var folderScope = scope.RecordId == "0"
            ? "add_id_users=@actor AND IFNULL(idr,0) IN (0,@draft)"
            : "idr=@parent";
        // Only lines with row_status 0 or NULL take part.
        var scopeSql = folderScope + " AND IFNULL(row_status,0)=0";
        var rows = new List<Dictionary<string, object?>>();

        // The query reads one row past the limit so the check below can detect more than 2000
        // lines. FOR UPDATE keeps the lines locked until the transaction ends.
        await using (var read = DatabaseSession.Command(c, tx, $"SELECT * FROM dk_sprzedaz_pr WHERE {scopeSql} ORDER BY id LIMIT 2001 FOR UPDATE"))
        {
            BusinessDb.AddWithValue(read.Parameters, "@actor", userId);
            BusinessDb.AddWithValue(read.Parameters, "@draft", draft);
            // All three parameters are always bound, although scopeSql references only the ones
            // its branch needs.
            BusinessDb.AddWithValue(read.Parameters, "@parent", scope.RecordId);
            await using var reader = await read.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
                rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue, StringComparer.OrdinalIgnoreCase));
        }
        if (rows.Count > 2000) throw new ApiException(422, "cart_group_limit", "Grupowanie obejmuje do 2000 pozycji koszyka.");
        // The selected ids are only validated against the scope here. Grouping covers every
        // groupable line in the cart, not just the selection.
        if (request.SelectedIds.Any(id => !rows.Any(row => string.Equals(row["id"]?.ToString(), id, StringComparison.Ordinal))))
            throw new ApiException(409, "child_record_scope", "Zaznaczona pozycja nie należy do tego koszyka.");

        // A line can be merged only with a positive product id and quantity, a typ of 0 or 1, and
        // a blank serial number.
        static bool Groupable(Dictionary<string, object?> row)
        {
            var line = CartGroupNumber(row, "id_produktu") > 0 && CartGroupNumber(row, "sztuk") > 0;
            line = line && CartGroupNumber(row, "typ") is 0 or 1;
            return line && string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("numerseryjny"), CultureInfo.InvariantCulture));
        }

        // The grouping key is a digest of every column except those in CartGroupMetadata, with
        // DBNull turned into null. Lines equal apart from metadata therefore share a key.
        static string Key(Dictionary<string, object?> row) => DatabaseSession.CartDigest(row
            .Where(pair => !CartGroupMetadata.Contains(pair.Key))
            .Select(pair => new { pair.Key, Value = pair.Value is DBNull ? null : pair.Value }));
        // Only keys shared by two or more lines form a group. Rows keep their id order, so the
        // first element of each group is its lowest id.
        var candidates = rows.Where(Groupable).GroupBy(Key).Where(group => group.Count() > 1)
            .Select(group => group.ToArray()).ToArray();
        // With nothing to merge on a first call, an info message is returned without asking
        // anything.
        if (candidates.Length == 0 && pending is null)
            return new NavigationContextResult(Completed: true, Refresh: false,
                [new PascalMessage("info", "Brak jednakowych pozycji do zgrupowania.")],
                null);
        await _navigationAccess.RequireTableAllowedAsync(CartComponents, token);
        var related = new HashSet<string>(StringComparer.Ordinal);
        // This collects the ids of in-scope lines that have component rows in dk_sprzedaz_pr_pr,
        // locking those rows as well.
        await using (var relatedRead = DatabaseSession.Command(c, tx,
            "SELECT x.id_dokumentu FROM dk_sprzedaz_pr_pr x JOIN dk_sprzedaz_pr p ON p.id=x.id_dokumentu WHERE "
            + (scope.RecordId == "0"
                ? "p.add_id_users=@actor AND IFNULL(p.idr,0) IN (0,@draft)"
                : "p.idr=@parent") + " FOR UPDATE"))
        {
            BusinessDb.AddWithValue(relatedRead.Parameters, "@actor", userId);
            BusinessDb.AddWithValue(relatedRead.Parameters, "@draft", draft);
            BusinessDb.AddWithValue(relatedRead.Parameters, "@parent", scope.RecordId);
            await using var reader = await relatedRead.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token)) related.Add(reader.GetInt64(0).ToString(CultureInfo.InvariantCulture));
        }
        // A group is dropped when any of its lines has rows in dk_sprzedaz_pr_pr.
        candidates = candidates.Where(group => !group.Any(row => related.Contains(row["id"]!.ToString()!))).ToArray();
        // The Pascal host is used here to read the amount precision option, which defaults to "2"
        // and feeds the recalculated values.
        var host = new PascalDatabaseHost(c, tx, info, new PascalExecutionContext(new(), scope.RecordId, CartPositionTable, "List")
        {
            LoginIdentity=new(scope.UserId,scope.BranchId),Cancellation=token},false,token);
        var digits = host.GetOptions("DokladnoscKwot","2");
        // The digest covers every locked line, the sorted component ids and the precision. On the
        // confirming call, any change since the question makes it differ.
        var cartState = DatabaseSession.CartDigest(new{rows,related=related.Order(StringComparer.Ordinal),digits});
        if (pending is not null && pending.Rows != cartState) throw CartGroupChanged();
        // The count is the number of lines that will be deleted. Groups of 3 and 2 give 2 + 1 = 3.
        var duplicates = candidates.Sum(group => group.Length - 1);
        if (duplicates == 0)
            return new NavigationContextResult(Completed: true, Refresh: false,
                [new PascalMessage("info", "Brak jednakowych pozycji do zgrupowania.")],
                null);
        // Lines that will be updated are checked for permission 2 and lines that will be deleted
        // for permission 3, in batches of 200 ids. One refused batch rejects the whole merge.
        var changedBatches = candidates.Select(group => RowIdentity(group[0]))
            .Chunk(200);
        var deletedBatches = candidates.SelectMany(group => group.Skip(1).Select(RowIdentity)).Chunk(200);
        if (changedBatches.Any(batch => !PascalPermissionScope.CheckMany(2, CartPositionTable, batch))
            || deletedBatches.Any(batch => !PascalPermissionScope.CheckMany(3, CartPositionTable, batch)))
            throw new ApiException(403, "cart_group_disabled", "Brak prawa zmiany wszystkich pozycji przeznaczonych do zgrupowania.");

        if (pending is null)
        {
            // Expired pending entries are purged first, and their Flow is disposed only by the
            // call that removes the entry.
            foreach (var entry in _childSourcePending.Where(entry => entry.Value.Expires <= DateTimeOffset.UtcNow))
                if (_childSourcePending.TryRemove(entry)) entry.Value.Flow?.Dispose();
            // The pending entry lives five minutes and carries the cart digest, the hashes and the
            // XML that the confirming call compares again.
            var confirmationRequest = IssueChildSourceInput(new ChildSourcePending(lease.Id, scope, source.SourceIdentity,
                action.Key, request.SelectedIds.ToArray(), lease.Version, xml, script.SourceHashes, cartState,
                Array.Empty<string>(), new SourceHttpEffects(), DateTimeOffset.UtcNow.AddMinutes(5))
            { InputKind = CartGroupQuestion });
            // The answer "6" means yes and "7" means no, and closing the box counts as "7".
            return new NavigationContextResult(Completed: false, Refresh: false, [],
                new NavigationInput(action.Caption, $"Scalić {duplicates} powtarzających się pozycji tego koszyka?",
                    "", [new("6", "Tak"), new("7", "Nie")])
                { Kind = "messagebox", MessageIcon = "question", CloseValue = "7" }, confirmationRequest);
        }

        // The audit snapshot is captured once before any write and is reused for every record
        // below.
        var changes = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, token);
        foreach (var group in candidates)
        {
            var first = group[0];
            // Quantities of all lines in the group are summed, so 2, 3 and 1 give 6 on the
            // surviving line.
            var sum = group.Sum(row => CartGroupNumber(row, "sztuk"));
            // Only columns whose new value differs from the first line's current value are
            // written.
            var values = CartGroupValues(first, sum, host, digits).Where(pair =>
                CartGroupNumber(first, pair.Key) != pair.Value).ToArray();
            await using var update = DatabaseSession.Command(c, tx,
                $"UPDATE dk_sprzedaz_pr SET {string.Join(',', values.Select((pair, i) => DatabaseSession.Identifier(pair.Key) + "=@v" + i))},modyf_time=NOW(),modyf_id_users=@actor WHERE id=@line AND {scopeSql}");
            BusinessDb.AddWithValue(update.Parameters, "@actor", scope.UserId);
            BusinessDb.AddWithValue(update.Parameters, "@draft", draft);
            BusinessDb.AddWithValue(update.Parameters, "@parent", scope.RecordId);
            BusinessDb.AddWithValue(update.Parameters, "@line", RowIdentity(first));
            for (var i = 0; i < values.Length; i++) BusinessDb.AddWithValue(update.Parameters, "@v" + i, values[i].Value);
            // Each write must affect exactly one in-scope line. Anything else aborts as a changed
            // cart.
            if (await update.ExecuteNonQueryAsync(token) != 1) throw CartGroupChanged();
            await LegacyRecordAudit.RecordAsync(c, tx, info.Database, changes, _navigationAccess.AdministrationUser, scope.BranchId, CartPositionTable, RowIdentity(first), "default", false, true, token);
            // The remaining lines of the group are deleted one by one under the same scope, and
            // each deletion is audited with operation 3.
            foreach (var extra in group.Skip(1))
            {
                await using var delete = DatabaseSession.Command(c, tx, $"DELETE FROM dk_sprzedaz_pr WHERE id=@line AND {scopeSql}");
                BusinessDb.AddWithValue(delete.Parameters, "@actor", scope.UserId);
                BusinessDb.AddWithValue(delete.Parameters, "@draft", draft);
                BusinessDb.AddWithValue(delete.Parameters, "@parent", scope.RecordId);
                BusinessDb.AddWithValue(delete.Parameters, "@line", RowIdentity(extra));
                if (await delete.ExecuteNonQueryAsync(token) != 1) throw CartGroupChanged();
                await LegacyRecordAudit.RecordAsync(c, tx, info.Database, changes, _navigationAccess.AdministrationUser, scope.BranchId, CartPositionTable, RowIdentity(extra), "default", false, true, token, 3);
            }
        }
        return new NavigationContextResult(Completed: true, Refresh: true,
            [new PascalMessage("success", $"Zgrupowano {duplicates} powtarzających się pozycji.")],
            null);
    }
}
