/*
 * Helpers for deleting list rows inside one caller-supplied connection and transaction. Delete SQL
 * is split into statements, and each one is checked and handed to the delete engine for its single
 * target table. Pascal hooks run around the deletion, and the before-hook can veto it. Related
 * child rows and settlement corrections are read with FOR UPDATE and checked before anything is
 * removed. Failures throw ApiException with status 422, which stops the whole operation.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Statements are handled one at a time. The optional alternate-write policy validates each
    /// statement before the general validation runs. A statement must resolve to exactly one target
    /// table, or it is refused. The async table check and delete engine are blocked on with
    /// GetAwaiter().GetResult().
    /// </summary>
    private void ExecuteDeleteStatements(string sql, ConnectionInfo info, DbConnection connection, DbTransaction transaction, SourceSelectedRowsWritePolicy? alternateWrite, CancellationToken ct)
    {
        foreach (string statement in NavigationPascalHost.SplitStatements(sql))
        {
            alternateWrite?.Validate(statement);
            var targets = PascalDatabaseHost.ValidateStatement(statement, info.Database, true, null);
            if (targets.Count != 1) throw new ApiException(422, "list_delete_sql", "Hook usuwania wymaga adaptera tej operacji SQL; zmiany wycofano.");
            string target = targets[0];
            database.RequireTableAllowedAsync(target, ct, true).GetAwaiter().GetResult();
            DeleteEngine(connection, transaction, info.Database, target, ct).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Returns an empty string when there is no script or it has no hook with this name. The
    /// message count is recorded first, so a rejection reports only the messages this hook
    /// produced. Each run is logged against the file of the list's first script. Only
    /// "fondeletebefore" can block: a result of "false", in any letter case, throws.
    /// </summary>
    private static string RunDeleteHook(PascalPreparedScript? script, PascalExecutionContext context, List<HookRun> runs, NavigationItem list, string name, params string[] args)
    {
        if (script == null || !script.HookSignatures.TryGetValue(name, out var signature)) return "";
        int before = context.Messages.Count;
        string result = script.Execute(name, context, SourceDeleteHookArguments.Resolve(script, signature, args.Cast<object>().ToArray())).Result;
        runs.Add(new HookRun(name, list.ListScripts[0].File, result));
        if (name == "fondeletebefore" && result.Equals("false", StringComparison.OrdinalIgnoreCase))
            throw ApiUserMessages.HookRejected(context.Messages.Skip(before), "Pascal zablokował usuwanie. Zmiany wycofano.");
        return result;
    }

    /// <summary>
    /// An empty RecordId matches every id; otherwise the ids must be equal by ordinal comparison.
    /// </summary>
    private static bool MatchesRecord(SourceRecordPlugin plugin, string id) => plugin.RecordId.Length == 0 || plugin.RecordId == id;

    /// <summary>
    /// Returns false when Pascal produced no deletion target. A second target within the same
    /// googleTarget slot throws, so at most one Google event is captured.
    /// </summary>
    private static bool CaptureGoogleTarget(PascalExecutionContext context, IReadOnlyList<object> arguments, Dictionary<string, string> row, ref GoogleCalendarDeleteTarget? googleTarget)
    {
        var target = SourcePlannerGoogleDeletion.Invoke(context, arguments, row);
        if (target is null) return false;
        if (googleTarget is not null) throw new ApiException(422, "google_calendar_delete_source", "Pascal próbuje usunąć to samo zdarzenie Google więcej niż raz.");
        googleTarget = target;
        return true;
    }

    private static string SettlementParameters(Dictionary<string, long> parameters, IEnumerable<long> values)
    {
        List<string> names = [];
        foreach (long value in values.Distinct())
        {
            string name = "@settlement" + parameters.Count;
            parameters.Add(name, value);
            names.Add(name);
        }
        return "(" + string.Join(',', names) + ")";
    }

    private static async Task RequireNoDetachedCorrectionAsync(DbConnection connection, DbTransaction transaction, Dictionary<string, long> parameters, IEnumerable<long> basisIds, string rows, string caption, CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(connection, transaction, $"SELECT f.id,k.id {rows} AND f.id IN {SettlementParameters(parameters, basisIds)} ORDER BY f.id LIMIT 1 FOR UPDATE");
        foreach (var (name, value) in parameters) BusinessDb.AddWithValue(command.Parameters, name, value);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (await reader.ReadAsync(ct))
            throw new ApiException(422, "invoice_settlement_delete", $"{caption} ID {reader.GetInt64(0)} ma odpiętą korektę ID {reader.GetInt64(1)}. Przywróć powiązanie w formularzu korekty. Usuwanie przerwano.") { IsValidation = true };
        parameters.Clear();
    }

    /// <summary>
    /// With no program selection every module is allowed.
    /// </summary>
    private bool ModuleAllowed(XmlForm form, LicenseStatus license) => programs?.AllowsModule(form.Module, license, false) ?? true;

    /// <summary>
    /// The Primary module SQL access check runs first when it is set. After that, the table must
    /// also pass the database allow-list.
    /// </summary>
    private void RequireModuleTable(string name, CancellationToken ct)
    {
        ModuleSqlAccess.Primary?.Invoke(name);
        database.RequireTableAllowedAsync(name, ct, true).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Rows are keyed by their physical id and locked for update. The query fetches up to 10001
    /// rows so that the limit can be detected: the count check runs before each insert, so the
    /// 10001st row throws. The size limit sums key and value lengths over all rows.
    /// </summary>
    private static async Task<Dictionary<string, Dictionary<string, string>>> LoadRelatedRowsAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, NavigationContextRequest request, string table, string relation, CancellationToken ct)
    {
        var rows = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        long size = 0;
        var placeholders = request.SelectedIds.Select((_, i) => "@related" + i);
        await using var command = DatabaseSession.Command(connection, transaction, "SELECT * FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table) + " WHERE " + DatabaseSession.Identifier(relation) + " IN (" + string.Join(',', placeholders) + ") ORDER BY id LIMIT 10001 FOR UPDATE");
        for (var i = 0; i < request.SelectedIds.Count; i++) BusinessDb.AddWithValue(command.Parameters, "@related" + i, request.SelectedIds[i]);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Column names are looked up case-insensitively, which is why "id" finds the key
            // column regardless of its letter case.
            var row = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => FormService.StoredValue(reader, i), StringComparer.OrdinalIgnoreCase);
            size += row.Sum(pair => (long)pair.Key.Length + (pair.Value?.Length ?? 0));
            if (rows.Count >= 10000 || size > 16_000_000) throw RelatedXmlFailure("Zakres pozycji przekracza limit jednej operacji.");
            var id = row.GetValueOrDefault("id");
            if (id == null || !SourceListRow.ValidPhysical(id) || !rows.TryAdd(id, row)) throw RelatedXmlFailure("Niejednoznaczny klucz pozycji.");
        }
        return rows;
    }

    /// <summary>
    /// The source qualifies only when its parent link has no read query and connects the list's
    /// table to this table. The relation must match the link's child field or the field derived
    /// from the "where" attribute. Finally, the legacy child actions must allow "edit".
    /// </summary>
    private static bool EditableChildSource(LegacyFormShowTable source, NavigationItem list, string table, string relation)
    {
        var link = source.ParentLink;
        if (link is null || link.ReadQuery is not null || link.ParentTable != list.Table || !link.ChildTable.Equals(table, StringComparison.OrdinalIgnoreCase)) return false;
        if (!link.ChildField.Equals(relation, StringComparison.OrdinalIgnoreCase)
            && !(SourceChildRelation.TryLink(list.Table, table, source.QueryAttributes.GetValueOrDefault("where", ""))?.ChildField.Equals(relation, StringComparison.OrdinalIgnoreCase) ?? false))
            return false;
        return LegacyChildActions.Allows(source, "edit");
    }

    private static bool PersistedNonRelationField(FormField field, string relation) => field.Persist && field.Name != relation;

    private static void BindSelectedProducts(DbCommand command, NavigationContextRequest request)
    {
        for (var i = 0; i < request.SelectedIds.Count; i++) BusinessDb.AddWithValue(command.Parameters, "@product" + i, request.SelectedIds[i]);
    }
}
