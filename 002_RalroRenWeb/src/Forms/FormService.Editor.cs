/*
 * Deletes one child row from a form draft, either through a declared delete command that updates
 * the row or through delete hooks followed by a hard delete or archive update. The method first
 * checks that the draft source and the target row exist, then sets up a Pascal context and a
 * navigation host that share the transaction. It rejects combinations of script, XML event and
 * command declarations it cannot run, then either binds and runs the command, or fires callbacks
 * and hooks around the delete. Finally it recaptures the draft and rebinds it to the parent view.
 */
using System.Data.Common;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns true when the row is removed or updated. Every rejection is thrown as an exception.
    /// </summary>
    internal async Task<bool> DeleteCurrentEditorChildDraftAsync(SourceFormDraft draft, SourceModule module, SourceTableDeclaration table, EngineRunLimits runs, Action<string, object[]> callbacks, FormSessionScope scope, FormSessions.Lease lease, FormRequest request, SourceTableDeclaration source, FormViewData parent, RalroRen.Web.Licensing.LicenseStatus license, DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken token)
    {
        await RequireDraftSourceAsync(lease, draft, source, parent, c, tx, info, license, token);
        IReadOnlyList<long> existingRows = await MaterializeFormDraftAsync(draft, c, tx, info, license, token);
        // The native id is resolved from the draft, the child table, the requested row id and the
        // rows materialized just above. Later steps use it as the id for reading, deleting and
        // hooks.
        long nativeId = SourceDraftNativeId(draft, table, request.RowId, existingRows);
        await RequireSourceDraftRowAsync(source, RowId(nativeId), parent, draft, c, tx, info, token);
        // Snapshot taken before any hook runs. It feeds command binding, the row CSV passed to
        // hooks and the row_status check for archived tables.
        Dictionary<string, string> snapshot = await ReadRecord(c, tx, info.Database, table.ChildTable, RowId(nativeId), true, token);
        AttachNativeHost(lease.Plan, parent, c, tx, info, "0", token, license, null, null, false, null);
        PascalExecutionContext pascal = new(new(), RowId(draft.RelationId), table.ChildTable, "List") { LoginIdentity = parent.LoginIdentity, LocalNow = parent.LocalNow, Cancellation = token };
        NavigationPascalHost host = new(pascal, c, tx, info, new(RowId(nativeId)), true, token, null, NativeDatabase(parent).ValidateWrite, pascalRap, license) { ParentControls = parent.Host, Buffers = buffers.SourceBuffers };
        // Links the host back into the context so that script calls made through the context reach
        // this host.
        pascal.Host = host;
        PascalPreparedScript? deletionScript = null;
        XElement[] scripts = source.Source?.Elements("script").ToArray() ?? [];
        if (scripts.Length != 0)
        {
            // A script is taken only when exactly one script element exists. With two or more,
            // script is null and the next line throws.
            string? script = scripts.Length != 1 ? null : SourceChildMenuActions.Script(source);
            if (script is not { Length: > 0 }) throw new ApiException(422, "child_inline_script", "Hooki usuwania wymagają jednego źródłowego skryptu src.");
            deletionScript = scriptCompiler.WithHostCapabilities(NavigationPascalHost.Capabilities).Prepare(scriptResolver.ResolveScript(module, script), ["fondeletebefore", "fondelete", "fondeleteafter", "fondeleteend"]);
        }
        SourceChildDeleteCommand? deleteCommand = SourceChildDeleteCommand.Read(source);
        XElement[] deleteEvents = SourceChildDeleteEvents.Declarations(source);
        // Because && binds tighter than ||, this throws when XML events and a command are both
        // declared, or when any query attribute key starts with "ondelete", whatever else is
        // declared.
        if (deleteEvents.Length != 0 && deleteCommand is not null || source.QueryAttributes.Keys.Any(key => key.StartsWith("ondelete", StringComparison.Ordinal)))
            throw new ApiException(422, "child_delete_xml_event", "Źródłowe zdarzenie XML usuwania wymaga adaptera; szkicu nie zmieniono.");
        if (source.QueryAttributes.GetValueOrDefault("ondel", "").Length > 0 && deleteCommand is null)
            throw new ApiException(422, "child_delete_command", "Polecenie ondel wymaga adaptera; szkicu nie zmieniono.");
        if (deleteCommand is not null)
        {
            if (!deleteCommand.Matches(source)) throw new ApiException(422, "child_delete_command", "Polecenie ondel nie należy do tej tabeli.");
            // The values are bound from the relation id, user, branch, local time, a copy of the
            // parent values and the pre-delete snapshot.
            Dictionary<string, string> bound = deleteCommand.Bind(RowId(draft.RelationId), scope.UserId, scope.BranchId, DateTime.Now, parent.Values.ToDictionary(pair => pair.Key, pair => pair.Value), snapshot);
            var columns = await Columns(c, tx, info.Database, table.ChildTable, token);
            // Every bound name must match a child-table column, ignoring case, before the names
            // are put into the SQL as identifiers.
            if (bound.Keys.Any(name => !columns.Any(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))) throw new ApiException(422, "child_delete_command", "Polecenie ondel wskazuje nieznaną kolumnę.");
            // With bound keys a and b the statement becomes SET a=@v0,b=@v1. Keys and Values of
            // the same dictionary enumerate in the same order, so @v{i} below lines up with each
            // name.
            await using (DbCommand command = DatabaseSession.Command(c, tx, $"UPDATE {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(table.ChildTable)} SET {string.Join(',', bound.Keys.Select((name, index) => $"{DatabaseSession.Identifier(name)}=@v{index}"))} WHERE id=@id"))
            {
                int i = 0;
                foreach (string value in bound.Values) BusinessDb.AddWithValue(command.Parameters, $"@v{i++}", value);
                BusinessDb.AddWithValue(command.Parameters, "@id", nativeId);
                await command.ExecuteNonQueryAsync(token);
            }
        }
        else
        {
            // Order: the _Del callback, the script's before hook, the before callback, the
            // script's delete hook, XML events, then the delete callback.
            callbacks($"f{source.Name}_Del", [""]);
            if (deletionScript is not null) ChildHook(deletionScript, "fondeletebefore", pascal, runs, []);
            callbacks($"fondeletebefore_{source.Name}", []);
            string deleteArguments = SourceDeleteHookArguments.RowCsv(snapshot);
            if (deletionScript is not null) ChildHook(deletionScript, "fondelete", pascal, runs, [RowId(nativeId), deleteArguments]);
            if (deleteEvents.Length != 0)
            {
                // The hooks above may have changed the row, so it is checked again and re-read. A
                // missing row gives a 409 error.
                await RequireSourceDraftRowAsync(source, RowId(nativeId), parent, draft, c, tx, info, token);
                SourceChildDeleteEvents.Run(deleteEvents, host.Database, pascal, RowId(nativeId), await ReadRecord(c, tx, info.Database, table.ChildTable, RowId(nativeId), false, token) ?? throw new ApiException(409, "record_missing", "Pozycja usuwania już nie istnieje."));
            }
            callbacks($"fondelete_{source.Name}", [RowId(nativeId), deleteArguments]);
            bool archive = false;
            // Only rows already stored for the draft are looked up in the trash setting. Other
            // rows always take the DELETE branch.
            if (draft.StoredRows.Any(row => row.Table == table.ChildTable && row.Id == nativeId))
            {
                draft = SourceStoredDraftRows.RequestDelete(draft, table.ChildTable, nativeId);
                await using DbCommand trash = DatabaseSession.Command(c, tx, $"SELECT wartosc FROM {DatabaseSession.Identifier(info.Database)}.dk_variables WHERE nazwa='opc_kosz' LIMIT 1");
                // The setting is a comma list: "a, b" becomes ["a","b"], with empty entries
                // dropped.
                string[] configured = (SqlTextValue.Value(await trash.ExecuteScalarAsync(token), "wartość tekstowa SQL", "database_text_encoding")).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                archive = configured.Contains(table.ChildTable, StringComparer.OrdinalIgnoreCase);
                if (archive && !snapshot.ContainsKey("row_status")) throw new ApiException(422, "child_trash_schema", "Tabela kosza wymaga pola row_status.");
            }
            // Archiving sets row_status to -2 instead of deleting. Both forms also require the
            // relation field to equal the draft's relation id.
            await using (DbCommand delete = DatabaseSession.Command(c, tx, $"{(archive ? "UPDATE " : "DELETE FROM ")}{DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(table.ChildTable)}{(archive ? " SET row_status=-2" : "")} WHERE id=@id AND {DatabaseSession.Identifier(table.RelationField)}=@draft"))
            {
                BusinessDb.AddWithValue(delete.Parameters, "@id", nativeId); BusinessDb.AddWithValue(delete.Parameters, "@draft", draft.RelationId);
                // Exactly one affected row is required, which catches hooks that moved or removed
                // the row.
                if (await delete.ExecuteNonQueryAsync(token) != 1) throw SourceFormDraft.Failure("Hook zmienił usuwaną pozycję.");
                if (deletionScript is not null)
                {
                    // The after and end hooks run only once the delete has succeeded.
                    ChildHook(deletionScript, "fondeleteafter", pascal, runs, []);
                    ChildHook(deletionScript, "fondeleteend", pascal, runs, [""]);
                }
            }
        }
        // Recaptures the draft against the rows read at the start, then rebinds it to the parent
        // view.
        draft = await CaptureFormDraftAsync(draft, c, tx, info, token, existingRows);
        draft.Bind(parent);
        return true;
    }
}
