/*
 * Deletes one child row of a related-form grid inside the caller's open transaction, or runs a
 * replacement command on it, and returns the messages gathered by the parent and delete contexts.
 * First it checks the parent link, the table, the soft-delete schema, whether the row belongs to
 * the parent, and the row version. Then it takes one of three paths. A replacement ondel command
 * updates columns instead of deleting. A relation unlink removes a link row scoped to owner and
 * target, either directly or through a Pascal hook. The default path runs hooks and XML events,
 * then deletes the row or marks row_status as -2. Every path writes an audit record and rechecks
 * that the related parent is unchanged before returning.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// A throw at any step leaves tx to the caller, so partial work is rolled back, not committed.
    /// relatedDelete selects the unlink path and replacement selects the update path; when both are
    /// null, the default delete runs.
    /// </summary>
    private async Task<PascalMessage[]> RelatedChildDeleteAsync(
        NavigationPascalLease lease,
        SourceFormChild source,
        string parentId,
        FormRecordDeleteRequest request,
        PascalHandler? hooks,
        ApplicationIdentity license,
        PascalSourceScope scope,
        NavigationPascalContext parentContext,
        RelatedDeleteRequest? relatedDelete,
        SourceChildDeleteCommand? replacement,
        bool sourceSoftDelete,
        bool invoiceProducts,
        string module,
        string[] xmlEvents,
        Action<string,object?[]> notify,
        DbConnection connection,
        DbTransaction tx,
        ConnectionInfo info,
        CancellationToken token
    )
    {
        await ChildParentAsync(lease, source, connection, tx, info, token, true, null, false, null);
        string table = source.ParentLink.ChildTable;
        // Every later ApiException depends on rolling back tx, so the child table must support
        // transactions before anything is written to it.
        await RequireTransactionalTable(connection, tx, info.Database, table, token);
        // The default path writes row_status=-2, so a soft-delete source needs a signed integer
        // column. A replacement command never writes that value, so it skips this check.
        if (sourceSoftDelete && replacement is null)
        {
            // BINARY comparisons make the schema and table match case-sensitively. DATA_TYPE
            // limits the match to integer types, and COLUMN_TYPE carries the sign, for example
            // "int(11) unsigned".
            await using var variant = DatabaseSession.Command(
                connection,
                tx,
                "SELECT COLUMN_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE BINARY TABLE_SCHEMA=BINARY @db AND BINARY TABLE_NAME=BINARY @table AND COLUMN_NAME='row_status' AND DATA_TYPE IN ('tinyint','smallint','mediumint','int','bigint')"
            );
            BusinessDb.AddWithValue(variant.Parameters, "@db", info.Database);
            BusinessDb.AddWithValue(variant.Parameters, "@table", table);
            var value = await variant.ExecuteScalarAsync(token);
            // No matching column gives a null scalar, which is not a string and so throws.
            // "tinyint(4)" passes, while "int(10) unsigned" is rejected.
            if (value is not string type || type.Contains("unsigned", StringComparison.OrdinalIgnoreCase))
                throw new ApiException(422, "child_trash_schema", "Usuwanie pozycji do kosza wymaga pola row_status o całkowitym typie ze znakiem.");
        }
        // This snapshot is taken before any write. It feeds the version check, the row CSV for
        // hooks, replacement binding, the relation target id and the audit comparison.
        var before = await ReadRecord(connection, tx, info.Database, table, request.RecordId, true, token);
        var parentRecord = await ReadRelatedParentAsync(lease, connection, tx, info, false, token);
        // Lease context values overwrite stored parent columns with the same key, so checks and
        // bindings see the form's current values.
        foreach (KeyValuePair<string,string> pair in lease.Context.Values)
            parentRecord[pair.Key] = pair.Value;
        string? bindingValue=SourceNavigationFormIdentity.ParentValue(lease.Context);
        // Invoice product rows are verified through the joined link query and the row's native id.
        // Every other row uses the plain child-row check against the parent.
        if(invoiceProducts)
            await database.RequireJoinedChildAsync(connection,tx,info,source.ParentLink.Query,parentId,request.RecordId,token,source.ParentLink.ParentTable,parentRecord,bindingValue,null,request.SourceRow.NativeId);
        else await RequireChildRowAsync(source,parentId,request.RecordId,parentRecord,connection,tx,info,token,bindingValue);
        // A version computed from the snapshot must equal the one the client loaded. Otherwise the
        // row or the table definition changed in between, and the request is refused with 409.
        if (LegacyChildActions.Version(source, before) != request.Version)
            throw new ApiException(409, "record_changed", "Rekord lub definicja tabeli zmieniły się od wczytania. Odśwież listę.");
        // Captured once before any write, then passed to each audit call below.
        long? dataVersion = await LegacyRecordAudit.CaptureAsync(connection, tx, info.Database, false, token);
        AttachNativeHost(lease.Plan,parentContext,connection,tx,info,parentId,token,license);
        // The relation path keys the context by the parent id. The other paths key it by the child
        // record id.
        var deleteContext = new PascalExecutionContext(
            new Dictionary<string, string>(),
            relatedDelete is null ? request.RecordId : parentId,
            table,
            "List"
        )
        {
            LoginIdentity = new PascalLoginIdentity(scope.UserId, scope.BranchId),
        };
        SourceNavigationFormIdentity.BindParentValue(deleteContext, lease.Context);
        // Stays null except on the relation path with a hook program. While it is null, the SQL
        // callback below accepts every statement.
        string? requiredUnlinkSql = null;
        var host = new NavigationPascalHost(
            deleteContext,
            connection,
            tx,
            info,
            new NavigationFormItem<string>(request.RecordId),
            true,
            token,
            null,
            sql =>
            {
                // Once the scoped unlink text is set, any SQL the host runs that does not contain
                // it is rejected as a scope change.
                if (requiredUnlinkSql is not null && !sql.Contains(requiredUnlinkSql, StringComparison.OrdinalIgnoreCase))
                    throw new ApiException(409, "child_record_scope", "Powiązanie lub rekord docelowy uległ zmianie. Odśwież listę.");
            },
            programs,
            license,
            PageSize: 200
        )
        {
            Buffers = database.SourceBuffers,
            ParentControls = parentContext.Host,
        };
        deleteContext.Host = host;
        PascalPreparedProgram? deleteProgram = null;
        if (source.Source?.Element("script") is { } inlineScript)
        {
            // Inline script bodies cannot run here. Only a script with a non-empty src is
            // prepared, and only the four delete events are requested from it.
            if (!string.IsNullOrWhiteSpace(inlineScript.Value) && inlineScript.Attribute("src") is null)
                throw new ApiException(422, "child_inline_script", "Skrypt inline tabeli wymaga adaptera; usunięcie wycofano.");
            if (inlineScript.Attribute("src")?.Value is { Length: > 0 } sourcePath)
                deleteProgram = pascal.WithHostCapabilities(
                        NavigationPascalHost.Capabilities
                    )
                    .Prepare(
                        files.ResolveScript(module, sourcePath),
                        ["fondeletebefore", "fondelete", "fondeleteafter", "fondeleteend"]
                    );
        }
        // Three event combinations are refused before any write: XML events together with a
        // replacement command, any query attribute starting with "ondelete", and a non-empty ondel
        // attribute on a source that has neither a replacement nor native relation delete.
        if (
            (xmlEvents.Length > 0 && replacement is not null)
            || source.QueryAttributes.Keys.Any(key =>
                key.StartsWith("ondelete", StringComparison.Ordinal)
            )
            || (
                replacement is null
                && !LegacyChildActions.NativeRelationDelete(source)
                && !string.IsNullOrWhiteSpace(source.QueryAttributes.GetValueOrDefault("ondel"))
            )
        )
            throw new ApiException(
                422,
                "child_delete_xml_event",
                "Źródłowe zdarzenie XML usuwania wymaga adaptera; usunięcie wycofano."
            );
        if (replacement is not null)
        {
            // Replacement path: program access for the table is checked before the before-hook
            // runs.
            SourceFormProgramAccess.Require(programs, access, license, lease.Scope.Module, [table]);
            if (deleteProgram is not null)
                ChildHook(
                    deleteProgram,
                    "fondeletebefore",
                    deleteContext,
                    hooks
                );
            // The hook may have run, so the parent and the row membership are checked again before
            // binding.
            RequireUnchangedRelatedParent(parentContext, lease.Context);
            await RequireChildRowAsync(source, parentId, request.RecordId, parentRecord, connection, tx, info, token, SourceNavigationFormIdentity.ParentValue(lease.Context));
            var values = replacement.Bind(
                SourceNavigationFormIdentity.SourceId(parentId,lease.Context),
                scope.UserId,
                scope.BranchId,
                parentContext.LocalNow?.Invoke() ?? DateTime.Now,
                parentRecord,
                before
            );
            var columns = await Columns(connection, tx, info.Database, table, token);
            // The command must target this source. Every bound name must be an existing column,
            // and "id" may never be overwritten, so the WHERE key stays stable.
            if (
                !replacement.Matches(source)
                || values.Keys.Any(name =>
                    !columns.Any(column => column.Name == name)
                    || string.Equals(name, "id", StringComparison.OrdinalIgnoreCase)
                )
            )
                throw new ApiException(
                    422,
                    "child_delete_command",
                    "Polecenie ondel wskazuje inną tabelę lub brakującą kolumnę. Nie wykonano zmian."
                );
            // For values {status, note} this builds SET status=@d0,note=@d1 with quoted
            // identifiers.
            await using var command = DatabaseSession.Command(
                connection,
                tx,
                $"UPDATE {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(table)} SET {string.Join(',', values.Keys.Select((name, i) => $"{DatabaseSession.Identifier(name)}=@d{i}"))} WHERE id=@id"
            );
            int value = 0;
            // Parameter numbers follow the enumeration order of values.Values, which must match
            // the order of values.Keys used to name @d0, @d1 and so on.
            foreach (string update in values.Values)
                BusinessDb.AddWithValue(command.Parameters, "@d" + value++, update);
            BusinessDb.AddWithValue(command.Parameters, "@id", request.RecordId);
            await command.ExecuteNonQueryAsync(token);
            Dictionary<string, string> after =
                await ReadRecord(connection, tx, info.Database, table, request.RecordId, false, token);
            // mismatch is true when the update changed the row version. It is recorded in the
            // audit entry.
            bool mismatch = Version(before) != Version(after);
            await LegacyRecordAudit.RecordAsync(
                connection,
                tx,
                info.Database,
                dataVersion,
                database.AdministrationUser!,
                scope.BranchId,
                table,
                request.RecordId,
                LegacyChildActions.Variant(source, null, false),
                Replace: false,
                mismatch,
                token
            );
            RequireUnchangedRelatedParent(parentContext, lease.Context);
            // Parent messages come first, then those from the delete hooks.
            return [.. parentContext.Messages, .. deleteContext.Messages];
        }
        // These notifications fire on the non-replacement paths only, before any row is removed.
        notify("f" + source.Name + "_Del", [""]);
        if (deleteProgram is not null)
            ChildHook(
                deleteProgram,
                "fondeletebefore",
                deleteContext,
                hooks
            );
        notify("fondeletebefore_" + source.Name, []);
        // The CSV of the pre-delete row is handed to fondelete hooks and to the fondelete
        // notification.
        var rowContent = SourceDeleteHookArguments.RowCsv(before);
        if (relatedDelete is not null)
        {
            // Relation path: the link row is re-verified against the parent, and access is checked
            // before anything is unlinked.
            await RequireChildRowAsync(source, parentId, request.RecordId, parentRecord, connection, tx, info, token, SourceNavigationFormIdentity.ParentValue(lease.Context));
            SourceFormProgramAccess.Require(programs, access, license, lease.Scope.Module, [table]);
            string ownerId = SourceNavigationFormIdentity.SourceId(parentId,lease.Context);
            // A missing target field gives an empty id, which then fails ValidPhysical with 422.
            string nativeId = before.GetValueOrDefault(relatedDelete.TargetField) ?? "";
            if (
                !SourceListRow.ValidPhysical(ownerId)
                || !SourceListRow.ValidPhysical(nativeId)
            )
                throw new ApiException(
                    422,
                    "child_delete_xml_event",
                    "Powiązanie lub jego rodzic nie ma poprawnego klucza źródłowego."
                );
            var tableName = DatabaseSession.Identifier(table);
            var ownerColumn = DatabaseSession.Identifier(relatedDelete.OwnerField);
            var targetColumn = DatabaseSession.Identifier(relatedDelete.TargetField);
            var targetTable = DatabaseSession.Identifier(relatedDelete.TargetTable);
            // Deletes the link only if it still ties this owner to this target and the target
            // record no longer exists in the target table. It is built once with literal values
            // for matching hook SQL, and once with parameter names for the direct delete.
            string ScopedSql(string row, string owner, string target)
            {
                return $"DELETE FROM {tableName} WHERE id={row} AND {ownerColumn}={owner} AND {targetColumn}={target} AND NOT EXISTS (SELECT relation.id FROM {targetTable} relation WHERE relation.id={target})";
            }
            bool hookAttempted = false;
            HookRun? hookRun = null;
            // Only messages added after this index count when judging whether the fondelete hook
            // accepted the delete.
            int messageStart = deleteContext.Messages.Count;
            if (deleteProgram is not null)
            {
                var scopedSql = ScopedSql(request.RecordId, ownerId, nativeId);
                requiredUnlinkSql = scopedSql;
                // Returns the SQL unchanged and only records whether the hook issued the scoped
                // unlink.
                host.BindWriteTransform(text =>
                {
                    if (text.Contains(scopedSql, StringComparison.OrdinalIgnoreCase))
                        hookAttempted = true;
                    return text;
                });
                hookRun = RunChildHook(
                    deleteProgram,
                    "fondelete",
                    deleteContext,
                    hooks,
                    [nativeId, rowContent]
                );
            }
            // A hook can ask for rollback through this host value. The request is then aborted
            // rather than continuing to audit.
            if (
                deleteContext.HostValues.GetValueOrDefault("database:rollbackRequired")
                == "true"
            )
                throw PascalDatabaseHost.SourceAbortFailure(deleteContext);
            // If the hook issued the unlink, the link row must now be gone. FOR UPDATE locks it if
            // it somehow still exists, and a surviving row is a 409.
            if (hookAttempted)
            {
                await using var lockLink = DatabaseSession.Command(
                    connection,
                    tx,
                    $"SELECT id FROM {tableName} WHERE id=@row FOR UPDATE"
                );
                BusinessDb.AddWithValue(lockLink.Parameters, "@row", request.RecordId);
                if (await lockLink.ExecuteScalarAsync(token) is not null)
                    throw new ApiException(
                        409,
                        "child_record_scope",
                        "Powiązanie lub rekord docelowy uległ zmianie. Odśwież listę."
                    );
            }
            else
            {
                // Without a hook unlink, the hook's result and messages must show acceptance
                // before the scoped delete runs directly.
                RequireChildHookAccepted(hookRun, deleteContext.Messages.Skip(messageStart));
                await using var delete = DatabaseSession.Command(
                    connection,
                    tx,
                    ScopedSql("@row", "@owner", "@target")
                );
                BusinessDb.AddWithValue(delete.Parameters, "@row", request.RecordId);
                BusinessDb.AddWithValue(delete.Parameters, "@owner", ownerId);
                BusinessDb.AddWithValue(delete.Parameters, "@target", nativeId);
                // Exactly one affected row proves the link, owner and target still matched. Zero
                // means something changed concurrently.
                if (await delete.ExecuteNonQueryAsync(token) != 1)
                    throw new ApiException(
                        409,
                        "child_record_scope",
                        "Powiązanie lub rekord docelowy uległ zmianie. Odśwież listę."
                    );
            }
            await LegacyRecordAudit.RecordAsync(
                connection,
                tx,
                info.Database,
                dataVersion,
                database.AdministrationUser!,
                scope.BranchId,
                table,
                request.RecordId,
                LegacyChildActions.Variant(source, null, false),
                Replace: false,
                true,
                token,
                3
            );
            RequireUnchangedRelatedParent(parentContext, lease.Context);
            // An optional configured relation message is appended after the hook messages.
            if (relatedDelete.Message is { Length: > 0 } relationMessage)
                deleteContext.Messages.Add(
                    new PascalMessage("info", relationMessage)
                );
            var messages = parentContext.Messages.Concat(deleteContext.Messages).ToArray();
            return messages;
        }
        // Default path: fondelete gets the record id and the row CSV. It runs before any XML event
        // or physical delete.
        if (deleteProgram is not null)
            ChildHook(
                deleteProgram,
                "fondelete",
                deleteContext,
                hooks,
                [request.RecordId, rowContent]
            );
        // XML events run against a re-verified, freshly read row. If the row has already vanished,
        // the request stops with 409.
        if (xmlEvents.Length > 0)
        {
            await RequireChildRowAsync(source, parentId, request.RecordId, parentRecord, connection, tx, info, token, SourceNavigationFormIdentity.ParentValue(lease.Context));
            SourceChildDeleteEvents.Run(
                xmlEvents,
                host.Database,
                deleteContext,
                request.RecordId,
                await ReadRecord(connection, tx, info.Database, table, request.RecordId, false, token)
                    ?? throw new ApiException(409, "record_missing", "Pozycja usuwania już nie istnieje.")
            );
        }
        notify("fondelete_" + source.Name, [request.RecordId, rowContent]);
        RequireUnchangedRelatedParent(parentContext, lease.Context);
        // The audit needs a logged-in administration user, so a missing one is a 401 before the
        // row is touched.
        ApplicationIdentity identity =
            database.AdministrationUser
            ?? throw new ApiException(401, "child_login_required", "Zaloguj się do aplikacji.");
        string optimistic = "";
        // opc_kosz is read only when dk_variables has a wartosc column; otherwise no table is
        // added by configuration.
        IReadOnlyList<Column> variables = await Columns(connection, tx, info.Database, "dk_variables", token);
        if (
            variables.Any(col =>
                col.Name == "wartosc"
            )
        )
        {
            await using var lockValue = DatabaseSession.Command(
                connection,
                tx,
                $"SELECT wartosc FROM {DatabaseSession.Identifier(info.Database)}.dk_variables WHERE nazwa='opc_kosz' LIMIT 1"
            );
            object? occ = await lockValue.ExecuteScalarAsync(token);
            optimistic = Convert.ToString(occ, CultureInfo.InvariantCulture) ?? "";
        }
        // "orders, order_items ,," becomes ["orders","order_items"], and the table name is matched
        // case-insensitively. A null scalar converts to "", which yields no tables.
        string[] optimisticTables = optimistic.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        bool soft = sourceSoftDelete || optimisticTables.Contains(table, StringComparer.OrdinalIgnoreCase);
        // Tables made soft by configuration were not schema-checked above, so they must at least
        // have a row_status value in the snapshot.
        if (soft && !before.ContainsKey("row_status"))
            throw new ApiException(422, "child_trash_schema", "Tabela kosza wymaga pola row_status.");
        // A soft delete moves the row to trash with row_status=-2. Otherwise the row is physically
        // removed.
        await using var deleteCmd = DatabaseSession.Command(
            connection,
            tx,
            soft
                ? $"UPDATE {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(table)} SET row_status=-2 WHERE id=@id"
                : $"DELETE FROM {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(table)} WHERE id=@id"
        );
        BusinessDb.AddWithValue(deleteCmd.Parameters, "@id", request.RecordId);
        await deleteCmd.ExecuteNonQueryAsync(token);
        // The after and end hooks run only once the delete or trash update has been executed.
        if (deleteProgram is not null)
        {
            ChildHook(
                deleteProgram,
                "fondeleteafter",
                deleteContext,
                hooks,
                [request.RecordId]
            );
            ChildHook(deleteProgram, "fondeleteend", deleteContext, hooks, [""]);
        }
        // Only a source-level soft delete is verified by re-reading. A row gone or not showing
        // "-2" means a hook or trigger undid the trash mark.
        if (sourceSoftDelete)
        {
            var deleted = await ReadRecord(
                connection,
                tx,
                info.Database,
                table,
                request.RecordId,
                false,
                token
            );
            if (deleted?.GetValueOrDefault("row_status") != "-2")
                throw new ApiException(
                    422,
                    "child_trash_not_applied",
                    "Usunięcie pozycji do kosza nie zostało zapisane. Zmiany wycofano."
                );
        }
        // Unlike the replacement path, this entry uses the identity checked before the delete.
        await LegacyRecordAudit.RecordAsync(
            connection,
            tx,
            info.Database,
            dataVersion,
            identity,
            scope.BranchId,
            table,
            request.RecordId,
            LegacyChildActions.Variant(source, null, false),
            Replace: false,
            true,
            token,
            3
        );
        // The parent is rechecked last, so hooks that altered it fail the whole delete.
        RequireUnchangedRelatedParent(parentContext, lease.Context);
        var relationMessages = parentContext.Messages.Concat(deleteContext.Messages).ToArray();
        return relationMessages;
    }
}
