/*
 * Guards list migrations, native list operations and deletions against definitions or files that
 * change between planning and execution. PrintDefinition and DeleteDefinition turn a list
 * definition into a SHA-256 hex fingerprint, and the fingerprint is compared again inside the
 * transaction that does the work. DeleteEngine and RequireSettlementDeletionAsync take an open
 * connection and transaction. They reject tables whose engine is not transactional, and deletions
 * of invoices or orders that an active final invoice or correction still settles.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Serializes the list together with its print-relevant members to JSON, hashes the UTF-8 bytes
    /// and returns upper-case hex. Templates are reduced to Id, File and Conditions, and fields to
    /// Name, NoSum, Sum, Conditions and option values, so a change to any of those values changes
    /// the result.
    /// </summary>
    private static string PrintDefinition(NavigationItem list) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
    {
        list,
        where = list.Where,
        scripts = list.ListScripts,
        diagnostics = list.ListLifecycleDiagnostics,
        attributes = list.FilterAttributes,
        buttons = list.SourceButtons,
        maps = list.SourceMaps,
        templates = list.PrintTemplates.Select(p => new { p.Id, p.File, p.Conditions }),
        fields = list.Fields.Select(f => new { f.Name, f.NoSum, f.Sum, f.Conditions, options = f.Options.Select(o => new { o.Value, o.Conditions }) })
    }))));

    /// <summary>
    /// Accepts only the pending plan stored under the work's token when it holds this exact Schema
    /// instance, has kind "schema-rebuild" and has a flow. Anything else fails with 409 before any
    /// schema work starts.
    /// </summary>
    private async Task ApplyListSchemaAsync(SourceMenuSchemaWork work, string module, Func<NavigationItem> readCurrent, CancellationToken ct)
    {
        var pending = _pending.GetValueOrDefault(work.Token) ?? throw new ApiException(409, "list_input_expired", "Wygasł plan migracji.");
        if (!ReferenceEquals(pending.Schema, work.Schema) || pending.InputKind != "schema-rebuild" || pending.Flow == null)
            throw new ApiException(409, "menu_schema_scope", "Plan nie należy do tej operacji.");
        // The linked token cancels the apply when either the caller's token or the flow's own
        // cancellation fires.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, pending.Flow.Context.Cancellation);
        await work.Schema.ApplyAsync(database, configuration, async (c, tx, current, table, token) =>
        {
            // readCurrent is called inside the callback, so the definition checked is the one
            // current at apply time, not at planning time.
            var actual = readCurrent();
            // The list definition is compared again inside the authorising transaction, so a menu
            // edited after the plan was confirmed is rejected instead of migrated.
            if (!NavigationCatalog.SameSource(pending.Definition, actual) || PrintDefinition(actual) != PrintDefinition(pending.Definition)
                || DeleteDefinition(actual) != DeleteDefinition(pending.Definition))
                throw new ApiException(409, "menu_source_changed", "Menu lub jego definicja źródłowa zostały zmienione. Wygeneruj plan ponownie.");
            // Only the list's own table is repaired here.
            if (!string.Equals(actual.Table, table, StringComparison.OrdinalIgnoreCase))
                throw new ApiException(409, "menu_schema_scope", "Plan nie należy do tej operacji.");
            // Licence and program access are checked for the module and table only after the
            // definition and table checks pass.
            var license = await licenses.StatusAsync(token, false);
            SourceFormProgramAccess.Require(configuration, programs, license, module, table);
        }, cancellation.Token);
    }

    /// <summary>
    /// Uses GetCurrent, so the options reflect the current definition rather than what Get returns.
    /// </summary>
    public Task<NativeListOptions> NativeOptionsAsync(string module, string menu, string item, CancellationToken ct = default)
        => database.NativeListOptionsAsync(configuration, catalog.GetCurrent(module, menu, item), ct);

    public async Task<NativeListResult> NativeAsync(string module, string menu, string item, NativeListRequest request, SourceGroupsService groups, CancellationToken ct = default)
    {
        // Rejects unknown operations, invalid module identifiers, selections outside 1 to 200 ids,
        // duplicates and malformed ids. For example, ["5","5"] fails because Distinct gives 1 id
        // against a count of 2.
        if (request.Operation is not ("mark" or "group-add" or "group-move" or "group-remove" or "recipients-mail" or "recipients-sms" or "notify" or "map") || !FormCatalog.ValidIdentifier(module) || request.SelectedIds is not { Count: >= 1 and <= 200 } || request.SelectedIds.Distinct(StringComparer.Ordinal).Count() != request.SelectedIds.Count || request.SelectedIds.Any(id => !SourceGroups.ValidId(id)))
            throw new ApiException(400, "list_selection_invalid", "Zaznacz od 1 do 200 konkretnych rekordów.");
        // Configure runs before MergedModulesPath is read, because the source path is built from
        // that setting.
        ModuleSourcePaths.Configure(configuration);
        var sourceFile = Path.Combine(configuration["MergedModulesPath"]!, module, "menu.xml");
        // Only "map" fingerprints menu.xml up front. For other operations the hash stays null and
        // the recheck below returns early.
        var sourceHash = request.Operation == "map" ? ModuleXmlIncludes.Fingerprint(sourceFile) : null;
        // "map" reads the current definition so its later comparison starts from fresh data; other
        // operations use Get.
        var list = request.Operation == "map" ? catalog.GetCurrent(module, menu, item) : catalog.Get(module, menu, item);
        // Unsupported lists, lists without a table and navigate-only entries have no records to
        // operate on.
        if (!list.Supported || list.Table == null || list.NavigateOnly) throw new ApiException(422, "list_action_unsupported", "Nieobsługiwane źródło listy.");
        var scope = FormSessionScope.From(await database.GetStatusAsync(ct), module, $"{menu}/{item}", "List");
        // A synthetic "$native" action carries the requested operation through the shared
        // list-script path.
        var marker = new NavigationContextAction("$native", request.Operation, null, true, true, null, []);
        // The operation runs at Serializable isolation, and the inner callback receives the
        // recheck delegate defined below.
        return await database.ListScriptOperationAsync(configuration, list, marker, request.SelectedIds,
            request.Panels ?? new Dictionary<string, NavigationPanelValue>(), scope, (c, tx, current, actor, token) =>
            NativeAsync(c, tx, current, module, list, request, groups, menu, item, () =>
            {
                // The fingerprint and the definition are checked again inside the transaction, so
                // files edited between planning and execution abort the map.
                if (request.Operation != "map") return;
                // Three comparisons must all hold: the menu.xml fingerprint, the print definition
                // hash and the delete definition hash, each taken against the values captured
                // before the transaction.
                if (ModuleXmlIncludes.Fingerprint(sourceFile) != sourceHash || PrintDefinition(catalog.GetCurrent(module, menu, item)) != PrintDefinition(list) || DeleteDefinition(catalog.GetCurrent(module, menu, item)) != DeleteDefinition(list))
                    throw new ApiException(409, "native_list_source_changed", "Parametry, bazowe pliki lub definicja listy zostały zmienione. Odśwież listę i zaplanuj operację ponownie.");
            }, actor, token), ct, false, true, IsolationLevel.Serializable);
    }

    /// <summary>
    /// Hashes the members a deletion depends on, including SourceFingerprint. Print templates and
    /// fields are left out, so edits that touch only those do not change this hash.
    /// </summary>
    private static string DeleteDefinition(NavigationItem list)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
        {
            list,
            fingerprint = list.SourceFingerprint,
            where = list.Where,
            attributes = list.FilterAttributes,
            scripts = list.ListScripts,
            diagnostics = list.ListLifecycleDiagnostics
        }))));

    /// <summary>
    /// Looks up the table's storage engine and throws 422 unless IsTransactionalTable accepts the
    /// engine name, so a deletion never runs where a rollback could not undo it.
    /// </summary>
    private static async Task DeleteEngine(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, string db, string table, CancellationToken ct)
    {
        await using var query = DatabaseSession.Command(c, tx, "SELECT ENGINE FROM information_schema.tables WHERE table_schema=@db AND table_name=@table");
        query.Parameters.AddWithValue("@db", db); query.Parameters.AddWithValue("@table", table);
        if (!BusinessDb.IsTransactionalTable(Convert.ToString(await query.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture)))
            throw new ApiException(422, "list_delete_transaction", "Usuwanie wymaga tabel InnoDB; zmiany wycofano.");
    }

    private static async Task RequireSettlementDeletionAsync(string table, IReadOnlyDictionary<string, Dictionary<string, string>> records, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, string database, CancellationToken ct)
    {
        // Settlement rules exist only for these two tables; every other table returns without
        // checks.
        if (table is not ("dk_faktury" or "dk_zamowienia"))
            return;
        var schema = DatabaseSession.Identifier(database);
        // Shared by Placeholders, which adds @settlementN names here. The final query binds every
        // entry, so this dictionary must hold exactly the parameters its predicate uses.
        var parameters = new Dictionary<string, long>(StringComparer.Ordinal);
        string predicate;
        // Ids are bound as @settlementN parameters; a detached correction of a basis document
        // aborts the deletion and is locked until the transaction ends.
        string Placeholders(IEnumerable<long> values) => SettlementParameters(parameters, values);
        Task LockMovements(IEnumerable<long> ids, string rows, string caption) =>
            RequireNoDetachedCorrectionAsync(connection, transaction, parameters, ids, rows, caption, ct);
        string message;
        if (table == "dk_zamowienia")
        {
            await using var catalog = DatabaseSession.Command(connection, transaction, """
SELECT COUNT(*) FROM information_schema.columns WHERE table_schema=@db AND table_name='dk_faktury'
    AND column_name IN ('id_zamowienia','id_dt','proforma','row_status','koncowa')
""");
            catalog.Parameters.AddWithValue("@db", database);
            // All five columns must exist in dk_faktury before the order predicate can be built;
            // otherwise the order check is skipped.
            if (Convert.ToInt32(await catalog.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) != 5)
                return;
            // Matches final invoices with id_dt null or 0 that reference any selected order.
            predicate = "COALESCE(id_dt,0)=0 AND koncowa=1 AND id_zamowienia IN " + Placeholders(records.Keys.Select(ParseHandle));
            message = "Zamówienie jest powiązane z aktywną fakturą końcową. Usuwanie przerwano.";
        }
        else
        {
            // Keeps selected documents with id_dt and proforma empty or 0 and row_status empty, 0
            // or 1. Only these feed the advance, final and order checks.
            var documents = records.Where(pair =>
                pair.Value.GetValueOrDefault("id_dt") is null or "" or "0" &&
                pair.Value.GetValueOrDefault("proforma") is null or "" or "0" &&
                pair.Value.GetValueOrDefault("row_status") is null or "" or "0" or "1").ToArray();
            await RequireReceiptLinksBeforeDeletionAsync(documents, connection, transaction, schema, ct);
            // For documents whose id_dl is "6", collects the positive id_faktury_zal values.
            var groups = documents.Where(pair => pair.Value.GetValueOrDefault("id_dl") == "6").Select(pair => ParseHandle(pair.Value.GetValueOrDefault("id_faktury_zal"))).Where(id => id > 0).ToArray();
            // Each final document contributes its id, plus the negated id when the id is above 1.
            // Key "42" gives [42, -42] and key "1" gives [1]. Only the positive ids are locked
            // below.
            var finals = documents.Where(pair => pair.Value.GetValueOrDefault("koncowa") == "1").SelectMany(pair => { var current = ParseHandle(pair.Key); return current <= 1 ? [current] : new long[] { current, -current }; }).ToArray();
            // Built from all records, not the filtered documents: id_dt "1", id_dl "6" and no
            // correction reference.
            var purchaseAdvances = records.Where(pair => pair.Value.GetValueOrDefault("id_dt") == "1" && pair.Value.GetValueOrDefault("id_dl") == "6" && pair.Value.GetValueOrDefault("id_korektyref") is null or "" or "0").Select(pair => ParseHandle(pair.Key)).Where(id => id > 0).ToArray();
            // With no advances, finals or purchase advances there is no dependent invoice to look
            // for.
            if (groups.Length == 0 && finals.Length == 0 && purchaseAdvances.Length == 0)
                return;
            var orders = documents.Select(pair => ParseHandle(pair.Value.GetValueOrDefault("id_zamowienia"))).Where(id => id > 0).ToArray();
            if (orders.Length > 0)
            {
                await using var catalog = DatabaseSession.Command(connection, transaction, "SELECT 1 FROM information_schema.tables WHERE table_schema=@db AND table_name='dk_zamowienia'");
                catalog.Parameters.AddWithValue("@db", database);
                if (await catalog.ExecuteScalarAsync(ct) is not null)
                {
                    // Locks the referenced orders in ascending id order when that table exists.
                    // The parameters are cleared afterwards so the final query binds only its own.
                    await using var lockOrders = DatabaseSession.Command(connection, transaction, $"SELECT id FROM {schema}.`dk_zamowienia` WHERE id IN {Placeholders(orders)} ORDER BY id FOR UPDATE");
                    foreach (var (name, value) in parameters) lockOrders.Parameters.AddWithValue(name, value);
                    await lockOrders.ExecuteNonQueryAsync(ct);
                    parameters.Clear();
                }
            }
            // Checks the detached correction rows of the positive final ids and purchase advances
            // and locks them until the transaction ends.
            if (finals.Length > 0) await LockMovements(finals.Where(id => id > 0), FormService.DetachedFinalCorrectionRows(schema), "Faktura końcowa");
            if (purchaseAdvances.Length > 0) await LockMovements(purchaseAdvances, FormService.DetachedPurchaseAdvanceCorrectionRows(schema), "Zaliczka zakupu");
            var predicates = new List<string>();
            if (groups.Length > 0) predicates.Add("(COALESCE(id_dt,0)=0 AND koncowa=1 AND id_faktury_zal IN " + Placeholders(groups) + ")");
            if (finals.Length > 0) predicates.Add("(COALESCE(id_dt,0)=0 AND id_korektyref IN " + Placeholders(finals) + ")");
            if (purchaseAdvances.Length > 0) predicates.Add("(id_dt=1 AND id_korektyref IN " + Placeholders(purchaseAdvances) + ")");
            // Any one of the collected conditions is enough to block the deletion.
            predicate = string.Join(" OR ", predicates);
            // The message names a purchase advance only when purchase advances were selected.
            message = purchaseAdvances.Length == 0 ? "Zaliczka jest uwzględniona w aktywnej fakturze końcowej albo zaznaczona faktura końcowa ma aktywną korektę. Usuwanie przerwano." : "Aktywna korekta lub faktura końcowa nadal rozlicza jeden z zaznaczonych dokumentów. Usuwanie przerwano.";
        }
        // Looks for one non-proforma invoice with row_status of at least 0 that matches the
        // predicate, and locks it. Any hit aborts with a 422 validation error.
        await using var dependent = DatabaseSession.Command(connection, transaction, $"""
SELECT id FROM {schema}.`dk_faktury`
WHERE COALESCE(proforma,0)=0 AND COALESCE(row_status,0)>=0
    AND ({predicate}) LIMIT 1 FOR UPDATE
""");
        foreach (var (name, value) in parameters) dependent.Parameters.AddWithValue(name, value);
        if (await dependent.ExecuteScalarAsync(ct) != null)
            throw new ApiException(422, "invoice_settlement_delete", message) { IsValidation = true };
    }
}
