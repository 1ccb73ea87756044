/*
 * Deletes selected navigation-list records in two requests that share the pending-token dictionary
 * `_deletePending`. The first request validates the selection and reads the records inside the
 * database operation that `ListScriptOperationAsync` runs, then checks the Pascal script and
 * plugins. It stores a pending entry holding scope, definition, key column, source hashes, record
 * versions and a five-minute expiry, and returns its random token. The second request removes that
 * entry and repeats every check inside the transaction. It then runs the delete hooks and plugins
 * per record, deletes rows or marks them `row_status=-2`, stages Google Calendar deletions and
 * writes audit rows.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Obsługuje bezpieczne akcje zdefiniowane w dokumentacji domowej źródła, np. usuwanie rekordu z listy.
/// </summary>
public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Deletes the selected list records in two steps: a request without a token gets a
    /// confirmation token bound to the records' versions; the request that sends it back deletes
    /// them in one transaction. A cancel consumes the token.
    /// </summary>
    public async Task<NavigationDeleteResult> DeleteAsync(string module, string menu, string item, NavigationDeleteRequest request, CancellationToken ct)
    {
        // A null request or a selection outside 1–200 ids fails here, as do ordinal duplicates and
        // any id failing `SourceGroups.ValidId`. For example, ["5","5"] gives a distinct count of
        // 1 against a count of 2, so it is rejected.
        if (request?.SelectedIds is not { Count: >= 1 and <= 200 } || request.SelectedIds.Distinct(StringComparer.Ordinal).Count() != request.SelectedIds.Count || request.SelectedIds.Any(id => !SourceGroups.ValidId(id)))
            throw new ApiException(400, "list_selection_invalid", "Zaznacz od 1 do 200 konkretnych rekordów.");
        var list = catalog.GetCurrent(module, menu, item);
        // The list must have a table, be more than a navigation link, declare the "delete" action
        // and carry no unsupported reason. Otherwise a 422 is thrown with that reason, or with a
        // default message when there is none.
        if (!list.Supported || list.Table == null || list.NavigateOnly || !list.Actions.Contains("delete", StringComparer.Ordinal) || list.DeleteUnsupportedReason is not null)
            throw new ApiException(422, "list_delete_unsupported", list.DeleteUnsupportedReason ?? "Ta lista nie pozwala usuwać rekordów.");
        // This string is compared again inside the transaction and against the pending entry, so
        // any catalog change between the two requests invalidates the token.
        var definition = DeleteDefinition(list);
        var scope = FormSessionScope.From(await database.GetStatusAsync(ct), module, $"{menu}/{item}", "List");
        PendingDelete? pending = null;
        // `TryRemove` runs before the other comparisons, so a token whose scope, definition or
        // selection no longer matches is still consumed. The client must ask for a new one.
        if (request.ConfirmationToken is not null)
        {
            // The token is single-use and binds the session scope, the definition and the
            // selection it was issued for.
            if (!_deletePending.TryRemove(request.ConfirmationToken, out pending) || pending.Expires < DateTimeOffset.UtcNow
                || pending.Scope != scope || pending.Definition != definition || !pending.Request.SelectedIds.SequenceEqual(request.SelectedIds, StringComparer.Ordinal))
                throw new ApiException(409, "list_delete_expired", "Potwierdzenie usuwania wygasło lub zmieniła się lista. Wybierz Usuń ponownie.");
        }
        // Cancel returns only after the token check, so cancelling with a valid token discards the
        // pending entry. Cancelling with a stale token throws the 409 instead.
        if (request.Cancel) return new(false, 0, null, [], []);
        // Linked planner tasks are removed from Google only with a grant taken before the
        // transaction; the markers it stages are cleared when the transaction fails.
        var grant = pending is { GoogleLinked: > 0 } && SourcePlannerGoogleDeletion.Matches(list) ? await googleCalendar.DeletionGrantAsync(scope, ct) : null;
        // Filled by `DeleteConfirmedAsync` with each staged marker, so the catch below knows what
        // to clear.
        var markers = new List<string>();
        IReadOnlySet<string> writable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // `owner` and `writable` are captured by the lambda and read when it is invoked. It
        // therefore sees any values the `deleteOwner` and `cellColumns` callbacks assigned before
        // that.
        var owner = "id";
        var action = new NavigationContextAction("$delete", "delete", "", true, true, null, []);
        try
        {
            // Writable columns are fields present natively, not read-only, whose physical column
            // appears in the resolved column set, compared case-insensitively.
            return await database.ListScriptOperationAsync(configuration, list, action, request.SelectedIds, request.Panels ?? new Dictionary<string, NavigationPanelValue>(), scope,
                (c, tx, info, current, token) => DeleteConfirmedAsync(module, menu, item, list, definition, pending, owner, request, writable, grant, markers, current, c, tx, info, token),
                ct, deletion: true,
                cellColumns: (resolved, columns) => writable = resolved.Fields.Where(field => field.NativePresent && !field.ReadOnly && field.PhysicalColumn is not null && columns.Contains(field.PhysicalColumn)).Select(field => field.PhysicalColumn!).ToHashSet(StringComparer.OrdinalIgnoreCase),
                deleteOwner: column => owner = column);
        }
        catch when (grant is not null && markers.Count > 0)
        {
            // `CancellationToken.None` lets the cleanup run even when the request token has
            // already been cancelled. The bare `throw` keeps the original exception.
            await googleCalendar.ClearUncommittedDeletionsAsync(scope, grant, markers, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Wydaje żeton potwierdzenia albo usuwa potwierdzone rekordy listy w bieżącej transakcji.
    /// </summary>
    private async Task<NavigationDeleteResult> DeleteConfirmedAsync(
        string module,
        string menu,
        string item,
        NavigationItem list,
        string definition,
        PendingDelete? pending,
        string ownerColumn,
        NavigationDeleteRequest request,
        IReadOnlySet<string> writableFields,
        GoogleCalendarDeleteGrant? grant,
        ICollection<string> markers,
        FormSessionScope current,
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        CancellationToken cancellation)
    {
        // License and program access are checked again inside the transaction, because the token
        // may have been issued under different rights.
        var session = await licenses.StatusAsync(cancellation, false);
        SourceFormProgramAccess.Require(configuration, programs, session, module, list.Table);
        // A null `programs` skips this check; only an explicit false rejects.
        if (programs?.AllowsModule(module, session, true) == false)
            throw new ApiException(409, "list_delete_source_changed", "Program lub źródło listy zmieniło się. Otwórz ją ponownie.");
        if (DeleteDefinition(catalog.GetCurrent(module, menu, item)) != definition) throw new ApiException(409, "list_delete_source_changed", "Program lub źródło listy zmieniło się. Otwórz ją ponownie.");
        // The key column resolved now must equal the one stored with the token.
        if (pending is not null && pending.OwnerColumn != ownerColumn)
            throw new ApiException(409, "list_delete_source_changed", "Klucz listy zmienił się po potwierdzeniu. Wybierz Usuń ponownie.");
        var targets = new Dictionary<string, Dictionary<string, string>>();
        {
            using var _measure = OperationTrace.Measure("navigation.delete-records");
            // `targets` maps each selected id to its stored row, keyed by the resolved owner
            // column.
            foreach (var id in request.SelectedIds) targets[id] = await FormService.ReadRecord(c, tx, info.Database, list.Table, id, true, cancellation, ownerColumn);
        }
        // The settlement deletion rule is checked only when records are keyed by the default "id"
        // column.
        if (ownerColumn == "id") await RequireSettlementDeletionAsync(list.Table, targets, c, tx, info.Database, cancellation);
        // Lists with lifecycle diagnostics or more than one list script are rejected, so at most
        // one script is prepared below.
        if (list.ListLifecycleDiagnostics.Count != 0 || list.ListScripts.Count > 1) throw new ApiException(422, "list_delete_script", "Usuwanie wymaga obsługi źródłowego skryptu listy.");
        var google = SourcePlannerGoogleDeletion.Matches(list);
        var scriptTrace = OperationTrace.Measure("navigation.delete-script");
        // Google capabilities are passed only for planner lists matched by
        // `SourcePlannerGoogleDeletion`.
        var script = list.ListScripts.Count == 0 ? null : PrepareScript(list, "fondelete", session, google ? SourcePlannerGoogleDeletion.Capabilities : null).ForHooks(DeleteHooks);
        scriptTrace.Dispose();
        if (script is not null && !script.Analysis.IsSupported) throw new PascalRuntimeException(script.Analysis.Diagnostics);
        var pluginTrace = OperationTrace.Measure("navigation.delete-plugins");
        // Delete plugins for the table are loaded from the path in the `MergedModulesPath`
        // setting.
        var plugins = startup.PrepareDeletePlugins(configuration["MergedModulesPath"]!, list.Table);
        pluginTrace.Dispose();
        var digests = new Dictionary<string, string>(script?.SourceHashes ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        // Plugin hashes overwrite script hashes with the same key, since keys are compared
        // case-insensitively.
        foreach (var hash in plugins.Hashes) digests[hash.Key] = hash.Value;
        // Both the count and every value must match. Adding one plugin after confirmation raises
        // the count by one and fails here.
        if (pending is not null && (pending.Sources.Count != digests.Count ||
            digests.Any(pair => pending.Sources.GetValueOrDefault(pair.Key) != pair.Value)))
            throw new ApiException(409, "list_delete_source_changed", "Pascal zmienił się po potwierdzeniu. Wybierz Usuń ponownie.");
        var versions = targets.ToDictionary(pair => pair.Key, pair => FormService.StoredVersion(pair.Value));
        if (pending is null)
        {
            // Expired entries are pruned first, so only live tokens count toward the limit.
            foreach (var stale in _deletePending.Where(pair => pair.Value.Expires < DateTimeOffset.UtcNow).ToArray())
                _deletePending.TryRemove(stale.Key, out _);
            // The limit of 64 applies to the whole dictionary, not to one user.
            if (_deletePending.Count >= 64) throw new ApiException(429, "list_delete_limit", "Zamknij wcześniejsze potwierdzenia usuwania.");
            var googleLinked = google ? targets.Values.Count(SourcePlannerGoogleDeletion.Linked) : 0;
            // A batch linking more than 50 Google tasks is rejected before any token is issued.
            if (googleLinked > 50) throw new ApiException(422, "google_calendar_delete_limit", "Usuń najwyżej 50 zadań powiązanych z Google w jednej partii.") { IsValidation = true };
            // 32 random bytes become a 64-character uppercase hex token.
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            // Potwierdzenie wiąże tożsamość, zakres, definicję, klucz, skrypty Pascal i wersje rekordów.
            _deletePending[token] = new(current, request with { ConfirmationToken = null }, definition, ownerColumn, new Dictionary<string, string>(digests), versions, DateTimeOffset.UtcNow.AddMinutes(5), googleLinked);
            // The first phase returns no deletion, only the record count, the token and the
            // linked-task count.
            return new(false, request.SelectedIds.Count, token, [], []) { GoogleLinked = googleLinked };
        }
        // Every record version must equal the one captured at token issue. A record edited in
        // between yields a 409 and nothing is deleted.
        if (pending.Versions.Count != versions.Count || versions.Any(pair => pending.Versions.GetValueOrDefault(pair.Key) != pair.Value))
            throw new ApiException(409, "record_changed", "Rekord zmienił się po otwarciu potwierdzenia. Odśwież dane przed usunięciem.");
        var context = new PascalExecutionContext(new(), "0", list.Table, "List")
        {
            LoginIdentity = new(current.UserId, current.BranchId)
        };
        // Hooks read the developer flag as the string "true" or "false".
        context.HostValues["list:developer"] = session.Developer ? "true" : "false";
        // An alternate-key write policy exists only when the key is not "id". It limits hook
        // writes to the selected rows and the writable columns.
        var alternateWrite = ownerColumn == "id" ? null : new SourceSelectedRowsWritePolicy(list.Table, request.SelectedIds, writableFields, ownerColumn, true, false);
        var runs = new List<HookRun>();
        // Every hook run shares `context` and appends to `runs`, which the result returns.
        string RunHook(string name, params string[] args) => RunDeleteHook(script, context, runs, list, name, args);
        // Every statement a hook writes passes the alternate-key policy and the table checks, and
        // only transactional tables may be touched.
        var host = new NavigationPascalHost(context, c, tx, info, request.SelectedIds, true, cancellation,
            writeValidator: sql => ExecuteDeleteStatements(sql, info, c, tx, alternateWrite, cancellation), configuration: configuration, license: session) { Buffers = database.SourceBuffers };
        if (alternateWrite is not null) host.BindAlternateDeletionSelection(ownerColumn, targets);
        context.Host = host;
        // The key column is quoted as an identifier while the id value stays a parameter.
        var where = $" WHERE {DatabaseSession.Identifier(ownerColumn)}=@id";
        // Jeden identyfikator audytu dotyczy wszystkich usuniętych rekordów tego żądania.
        long? deleteAuditId = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, cancellation);
        // "fondeletebefore" runs once before any record, and "fondeleteend" once after all of
        // them.
        RunHook("fondeletebefore", []);
        // Zmienna opc_kosz wskazuje tabele, w których usunięcie oznacza rekord przez row_status=-2.
        var settlementDeletionTable = "";
        // The schema is checked first. Without a `dk_variables` table the list stays empty, and
        // every table is deleted physically.
        await using (var exists = DatabaseSession.Command(c, tx, "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=@db AND table_name='dk_variables'"))
        {
            BusinessDb.AddWithValue(exists.Parameters, "@db", info.Database);
            if (Convert.ToInt32(await exists.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) > 0)
            {
                await using var command = DatabaseSession.Command(c, tx, $"SELECT wartosc FROM {DatabaseSession.Identifier(info.Database)}.dk_variables WHERE nazwa='opc_kosz' LIMIT 1");
                settlementDeletionTable = Convert.ToString(await command.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) ?? "";
            }
        }
        // For example, "towary, zlecenia" splits into two names, and a table "ZLECENIA" matches
        // case-insensitively.
        var mutableSettlementTables = settlementDeletionTable.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Contains(list.Table, StringComparer.OrdinalIgnoreCase);
        int deleted = 0, handled = 0;
        foreach (var id in request.SelectedIds)
        {
            // Hooks see the id of the row currently being processed.
            context.RecordId = id;
            var row = targets[id];
            GoogleCalendarDeleteTarget? googleTarget = null;
            // Only the script's own call for this row captures its Google event. Without it,
            // googleTarget stays null and a linked row fails below.
            if (google) host.DeleteGoogleCalendarItem = arguments => CaptureGoogleTarget(context, arguments, row, ref googleTarget);
            // Marking a row as deleted requires `row_status` in the row that was read.
            if (mutableSettlementTables && !row.ContainsKey("row_status"))
                throw new ApiException(422, "list_delete_trash", "Tabela kosza wymaga pola row_status.");
            // The same CSV row text goes to plugins and to "fondelete".
            var rowText = SourceDeleteHookArguments.RowCsv(row);
            // Pluginy listy wykonują się przed hookiem fondelete; pierwszy zwrot false kończy obsługę rekordu.
            var pluginDeleted = false;
            foreach (var plugin in plugins.Plugins.Where(item => MatchesRecord(item, id)))
            {
                var signature = plugin.Script.HookSignatures[plugin.Name];
                // Plugins get the native Param1/Param2 (the id and the row), padded or cut to the
                // declared arity.
                var result = plugin.Script.Execute(plugin.Name, context, SourceDeleteHookArguments.Resolve(plugin.Script, signature, id, rowText)).Result;
                runs.Add(new(plugin.Name, "plugin", result));
                // The first plugin returning "false" ends the plugin loop, and "fondelete" is then
                // skipped.
                if (result.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    pluginDeleted = true;
                    break;
                }
            }
            if (!pluginDeleted) pluginDeleted = RunHook("fondelete", [id, rowText]).Equals("false", StringComparison.OrdinalIgnoreCase);
            // The capture callback is cleared so later hooks cannot capture an event for this row.
            host.DeleteGoogleCalendarItem = null;
            // A row taken over by a plugin or hook skips the native statement and counts as
            // handled. The audit notes whether the row still exists (code 1) or is gone (code 3).
            if (pluginDeleted)
            {
                handled++;
                await using (var count = DatabaseSession.Command(c, tx, $"SELECT COUNT(*) FROM {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(list.Table)}{where}"))
                {
                    BusinessDb.AddWithValue(count.Parameters, "@id", id);
                    var exists = Convert.ToInt32(await count.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) != 0;
                    // A boundary failure is recorded when the row disappeared or its stored
                    // version changed during the hooks.
                    var settlementBoundaryFailed = !exists;
                    if (!settlementBoundaryFailed)
                    {
                        var before = await FormService.ReadRecord(c, tx, info.Database, list.Table, id, false, cancellation, ownerColumn);
                        settlementBoundaryFailed = FormService.StoredVersion(before) != versions[id];
                    }
                    await LegacyRecordAudit.RecordAsync(
                        c, tx, info.Database, deleteAuditId, database.AdministrationUser, current.BranchId, list.Table, id, list.Variant,
                        false, settlementBoundaryFailed, cancellation, exists ? 1 : 3);
                }
                continue;
            }
            // For listed trash tables this sets `row_status=-2`; otherwise it deletes the row.
            await using var delete = DatabaseSession.Command(c, tx, $"{(mutableSettlementTables ? "UPDATE " : "DELETE FROM ")}{DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(list.Table)}{(mutableSettlementTables ? " SET row_status=-2" : "")}{where}");
            BusinessDb.AddWithValue(delete.Parameters, "@id", id);
            var rows = await delete.ExecuteNonQueryAsync(cancellation);
            // Only alternate keys require exactly one affected row. With the "id" key, zero rows
            // still count as deleted.
            if (alternateWrite is not null && rows != 1)
                throw new ApiException(409, "record_changed", "Rekord zmienił się podczas usuwania. Transakcję wycofano.");
            if (google && SourcePlannerGoogleDeletion.Linked(row))
            {
                // A linked row needs both the grant and the event captured by the script;
                // otherwise the whole transaction fails.
                if (googleTarget is null || grant is null)
                    throw new ApiException(422, "google_calendar_delete_source", "Źródłowe usuwanie zadania nie potwierdziło identyfikatora powiązanego zdarzenia Google.");
                var marker = await googleCalendar.StageDeletionAsync(grant, googleTarget, cancellation);
                // The marker is recorded before queueing, so a failed queue insert still clears it
                // in `DeleteAsync`.
                markers.Add(marker);
                await database.QueueGoogleDeletionAsync(c, tx, info, grant.QueueOwner, marker, cancellation);
            }
            deleted++;
            // "fondeleteafter" runs only for rows deleted natively.
            RunHook("fondeleteafter", [id]);
            await LegacyRecordAudit.RecordAsync(c, tx, info.Database, deleteAuditId, database.AdministrationUser, current.BranchId, list.Table, id, list.Variant, false, true, cancellation, 3);
        }
        RunHook("fondeleteend", [""]);
        // The total is every selected record, while `Deleted` and `Handled` split it between
        // native deletes and rows taken over by hooks.
        return new(true, targets.Count, null, context.Messages.ToArray(), runs) { Deleted = deleted, Handled = handled };
    }
}
