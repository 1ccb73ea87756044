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
    /// The hash covers the list and the nested parts that decide printing, sums and field options;
    /// any change to them alters the hex string and invalidates plans built on the old one.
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

    private async Task ApplyListSchemaAsync(SourceMenuSchemaWork work, string module, Func<NavigationItem> readCurrent, CancellationToken ct)
    {
        var pending = _pending.GetValueOrDefault(work.Token) ?? throw new ApiException(409, "list_input_expired", "Wygasł plan migracji.");
        if (!ReferenceEquals(pending.Schema, work.Schema) || pending.InputKind != "schema-rebuild" || pending.Flow == null)
            throw new ApiException(409, "menu_schema_scope", "Plan nie należy do tej operacji.");
        // Either the caller's token or the cancellation of the pending flow stops the migration.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, pending.Flow.Context.Cancellation);
        await work.Schema.ApplyAsync(database, configuration, async (c, tx, current, database, _) =>
        {
            var actual = readCurrent();
            var sourcePath = ModuleXmlIncludes.AssertSupported(configuration["MergedModulesPath"]!, module, "menu.xml");
            // The source file fingerprint and both definition hashes are compared again inside the
            // transaction, so a menu edited after the plan was generated is rejected instead of
            // migrated.
            if (ModuleXmlIncludes.Fingerprint(sourcePath) != work.SourceHash || PrintDefinition(actual) != PrintDefinition(work.Source) || DeleteDefinition(actual) != DeleteDefinition(work.Source))
                throw new ApiException(409, "menu_source_changed", "Menu lub jego definicja źródłowa zostały zmienione. Wygeneruj plan ponownie.");
            var table = actual.Table!;
            // The primary key must name a field in either the current or the planned definition; a
            // null key fails before any schema change.
            if (actual.PrimaryKey == null || !actual.Fields.Concat(work.Source.Fields).Any(v => string.Equals(v.Name, actual.PrimaryKey, StringComparison.Ordinal))) throw new ApiException(422, "menu_schema_primary_key", "Lista musi wskazywać istniejący klucz podstawowy.");
            // Only table-backed fields without NoSum are compared, sorted by ordinal name, so
            // field order in the XML does not count as a change.
            var actualFields = actual.Fields.Where(v => actual.Fields.Any(i => i.Source == NavigationFieldSource.Table && !i.NoSum && string.Equals(i.Name, v.Name, StringComparison.Ordinal))).OrderBy(v => v.Name, StringComparer.Ordinal);
            var sourceFields = work.Source.Fields.Where(v => work.Source.Fields.Any(i => i.Source == NavigationFieldSource.Table && !i.NoSum && string.Equals(i.Name, v.Name, StringComparison.Ordinal))).OrderBy(v => v.Name, StringComparer.Ordinal);
            // Every identity of the plan (token, revision, flow, schema object, input kind and
            // both input steps) and every list property that shapes the query must still match, or
            // the plan is treated as belonging to another operation.
            if (work.Token != pending.Token || work.InputSequence != pending.Revision
                || !ReferenceEquals(work.Flow, pending.Flow) || !ReferenceEquals(work.Schema, pending.Schema) || work.InputKind != pending.InputKind
                || pending.Flow.CanProceed != true || pending.Flow.Input?.Current == null || pending.Flow.Input.Current.Value != work.Flow.Input?.Current?.Value
                || pending.Flow.Input.Next == null || pending.Flow.Input.Next.Value != work.Flow.Input?.Next?.Value || !work.Schema.Consents.Any(consent => consent.Kind == SourceMenuSchemaConsentKind.SchemaRebuild)
                || actual.Table != work.Source.Table || actual.PrimaryKey != work.Source.PrimaryKey || !actualFields.Select(v => v.Name).SequenceEqual(sourceFields.Select(v => v.Name), StringComparer.Ordinal)
                || actual.Where != work.Source.Where || actual.ForeignKey != work.Source.ForeignKey || actual.DecimalPlaces != work.Source.DecimalPlaces || actual.Distinct != work.Source.Distinct || actual.NavigateOnly != work.Source.NavigateOnly)
                throw new ApiException(409, "menu_schema_scope", "Plan nie należy do tej operacji.");
            var columns = await this.ExistingColumnsAsync(c, tx, database, table, ct);
            // Each field's presence in the live table must agree with the column snapshot stored
            // in the plan; a column added or dropped since planning aborts the migration.
            foreach (var field in actual.Fields.Concat(work.Source.Fields))
                if (columns.Contains(field.Name) != (pending.Schema.Columns?.Contains(field.Name) == true))
                    throw new ApiException(409, "menu_schema_scope", "Plan nie należy do tej operacji.");
        }, cancellation.Token);
    }

    public Task<NativeListOptions> NativeOptionsAsync(string module, string menu, string item, CancellationToken ct = default)
        => database.NativeListOptionsAsync(configuration, catalog.GetCurrent(module, menu, item), ct);

    public async Task<NativeListResult> NativeAsync(string module, string menu, string item, NativeListRequest request, SourceGroupsService groups, CancellationToken ct = default)
    {
        // Selections must hold 1 to 200 distinct, valid ids and use one of the eight known
        // operations; duplicates are rejected instead of being collapsed.
        if (request.Operation is not ("mark" or "group-add" or "group-move" or "group-remove" or "recipients-mail" or "recipients-sms" or "notify" or "map") || !FormCatalog.ValidIdentifier(module) || request.SelectedIds is not { Count: >= 1 and <= 200 } || request.SelectedIds.Distinct(StringComparer.Ordinal).Count() != request.SelectedIds.Count || request.SelectedIds.Any(id => !SourceGroups.ValidId(id)))
            throw new ApiException(400, "list_selection_invalid", "Zaznacz od 1 do 200 konkretnych rekordów.");
        ModuleSourcePaths.Configure(configuration);
        var sourceFile = Path.Combine(configuration["MergedModulesPath"]!, module, "menu.xml");
        // Only map records a source fingerprint and reads the current definition, because it is
        // the only operation that later checks the files for changes.
        var sourceHash = request.Operation == "map" ? ModuleXmlIncludes.Fingerprint(sourceFile) : null;
        var list = request.Operation == "map" ? catalog.GetCurrent(module, menu, item) : catalog.Get(module, menu, item);
        var timestampedConversion = Equals(list.EditDialog, "wizytowkaodebrana");
        if (!list.Supported || list.Table == null || list.NavigateOnly) throw new ApiException(422, "list_action_unsupported", "Nieobsługiwane źródło listy.");
        var scope = FormSessionScope.From(await database.GetStatusAsync(ct), module, $"{menu}/{item}", "List");
        var marker = new NavigationContextAction("$native", request.Operation, null, true, true, null, []);
        return await database.ListScriptOperationAsync(configuration, list, marker, request.SelectedIds, request.Panels, scope, async (c, tx, current, scope, token) =>
        {
            var selected = request.SelectedIds;
            ModuleSourcePaths.Configure(configuration);
            if (request.Operation == "map")
            {
                // The fingerprint is checked again inside the transaction, so files edited between
                // planning and execution abort the map.
                if (ModuleXmlIncludes.Fingerprint(sourceFile) != sourceHash)
                    throw new ApiException(409, "native_list_source_changed", "Pliki zostały zmienione. Odśwież listę i spróbuj ponownie.");
                if (ModuleXmlIncludes.Fingerprint(sourceFile) != sourceHash || PrintDefinition(catalog.GetCurrent(module, menu, item)) != PrintDefinition(list) || DeleteDefinition(catalog.GetCurrent(module, menu, item)) != DeleteDefinition(list))
                    throw new ApiException(409, "native_list_source_changed", "Parametry, bazowe pliki lub definicja listy zostały zmienione. Odśwież listę i zaplanuj operację ponownie.");
            }
            string? serial = null;
            List<ExternalSection>? editSections = null;
            var panels = timestampedConversion && request.Panels != null ? new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal) : null;
            foreach (var id in selected)
            {
                // For this edit dialog a non-GUID id must be a plain unsigned integer; a sign,
                // spaces or other text make int.Parse throw.
                object[] keyArguments = timestampedConversion && !Guid.TryParse(id, out _) ? [int.Parse(id, NumberStyles.None, CultureInfo.InvariantCulture)] : [id];
                if (string.IsNullOrWhiteSpace(list.EditDialog)) await database.LoadAsync(c, tx, list.Table!, keyArguments);
                else await database.LoadSectionedAsync(c, tx, list.Table!, keyArguments, sections: editSections, lockRows: timestampedConversion);
            }
            if (panels != null)
                foreach (var id in selected)
                {
                    // The key value is passed only for a single selection; with several ids each
                    // panel load is limited by keyFilter alone.
                    var source = await database.AssembleJointPanelsForSaveAsync(list.Table!, keyValue: selected.Count == 1 ? id : null, keyFilter: id, ct: ct, connection: c, transaction: tx, lockRows: true);
                    // The JSON round trip turns each panel section into a string-to-string
                    // dictionary; a later id overwrites an earlier id's section of the same key.
                    foreach (var section in source) panels[section.Key] = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(System.Text.Json.JsonSerializer.Serialize(section.Value))!;
                }
            IReadOnlyList<object?>[] values = [];
            if (request.Operation is "group-add" or "group-move" or "group-remove")
            {
                serial = list.Table;
                if (selected.Count > 200) throw new ApiException(422, "list_action_unsupported", "Nieobsługiwane źródło listy.");
                // For operator scope with no operator id, the first value is null instead of the
                // module id.
                values = selected.Select(id => (IReadOnlyList<object?>)new object?[] { request.GroupScope == "operator" && scope.OperatorId is null ? null : scope.ModuleId, serial, id }).ToArray();
                await database.NativeListGroupChangeAsync(c, tx, request.Operation, request.GroupName ?? "", selected, values, request.GroupScope ?? "global", scope.OperatorId, scope.ModuleId, serial, (int?)null, ct);
            }
            object? recipients = null;
            if (request.Operation is "recipients-mail" or "recipients-sms")
            {
                var channel = request.Operation == "recipients-mail" ? "mail" : "sms";
                var items = await groups.ListRecipientGroupsAsync(module, channel, ct); var existing = items.FirstOrDefault(v => v.Name == (request.GroupName ?? "")) ?? throw new ApiException(409, "source_group_changed", "Grupa odbiorców zmieniła się.");
                // An operator-scoped group needs an operator-scoped request from the same
                // operator, with surrounding spaces ignored; any other group must match the
                // requested scope and must not be requested as operator.
                if (existing.Scope == "operator" ? request.GroupScope != "operator" || scope.OperatorId?.Trim() != request.OperatorId?.Trim() : existing.Scope != request.GroupScope || request.GroupScope == "operator") throw new ApiException(409, "source_group_scope_required", "Zakres grupy nie zgadza się.");
                var skipped = 0; EditSession? gateway = null; if (Equals(list.EditDialog, "wizytowkaodebrana")) foreach (var id in selected) { object[] gatewayKeys = Guid.TryParse(id, out _) ? [id] : [int.Parse(id, NumberStyles.None, CultureInfo.InvariantCulture)]; await database.LoadAsync(c, tx, list.Table!, gatewayKeys); if (await gateway.ProcessReceivedCardRecipientAsync(c, tx, list.ListScripts.FirstOrDefault(script => FormCatalog.ValidIdentifier(script.Before ?? "") && script.Before!.StartsWith("baza.", StringComparison.Ordinal)), request.Operation == "recipients-mail" ? CommunicationService.RecipientKind.Mail : CommunicationService.RecipientKind.Sms, selected.Count > 1)) skipped++; }
                await database.ReplaceSourceGroupMembersAsync(c, tx, existing, selected, ct); recipients = new { outcome = "recipient_group_replaced", skipped };
            }
            // The map target is the default native target only when no current record exists;
            // otherwise it is the list script whose Before is "$map-target".
            if (request.Operation is "notify" or "map") await database.ApplyListTargetAsync(c, tx, request.Operation, selected, request.ManagerName, request.NotificationColor, sourceFile, request.Records, request.DicOwner, request.TargetFile, current != null && PrintDefinition(catalog.GetCurrent(module, menu, item)) == PrintDefinition(list), current == null ? (object)new NavigationContextAction("$native", "$native-default-map-target", null, true, false, null, []) : list.ListScripts.FirstOrDefault(script => script.Before == "$map-target"), panels, ct);
            return new NativeListResult("native_list_completed", selected.Count, values.FirstOrDefault(), map: request.Operation == "map", list: server => catalog.GetCurrent(module, menu, item).Compile(server), recipients: recipients);
        }, ct, false, true, IsolationLevel.Serializable);
    }

    /// <summary>
    /// This hash adds the source fingerprint to the definition, so file-level changes that leave
    /// the list unchanged still count as a different delete definition.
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

    private static async Task DeleteEngine(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, string db, string table, CancellationToken ct)
    {
        await using var query = DatabaseSession.Command(c, tx, "SELECT ENGINE FROM information_schema.tables WHERE table_schema=@db AND table_name=@table");
        query.Parameters.AddWithValue("@db", db); query.Parameters.AddWithValue("@table", table);
        // Deletion needs a transactional engine so a failed multi-row delete can be rolled back; a
        // missing table yields a null engine, which goes to the same test.
        if (!BusinessDb.IsTransactionalTable(Convert.ToString(await query.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture)))
            throw new ApiException(422, "list_delete_transaction", "Usuwanie wymaga tabel InnoDB; zmiany wycofano.");
    }

    private static async Task RequireSettlementDeletionAsync(string table, IReadOnlyDictionary<string, Dictionary<string, string>> records, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, string database, CancellationToken ct)
    {
        // Only invoices and orders have settlement links; every other table passes without a
        // check.
        if (table is not ("dk_faktury" or "dk_zamowienia"))
            return;
        var schema = DatabaseSession.Identifier(database);
        var parameters = new Dictionary<string, long>(StringComparer.Ordinal);
        string predicate;
        string message;
        if (table == "dk_zamowienia")
        {
            await using var catalog = DatabaseSession.Command(connection, transaction, """
SELECT COUNT(*) FROM information_schema.columns WHERE table_schema=@db AND table_name='dk_faktury'
    AND column_name IN ('id_zamowienia','id_dt','proforma','row_status','koncowa')
""");
            catalog.Parameters.AddWithValue("@db", database);
            // The order check runs only when dk_faktury has all five columns it filters on; if any
            // is missing, deletion of orders is not blocked here.
            if (Convert.ToInt32(await catalog.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) != 5)
                return;
            predicate = "COALESCE(id_dt,0)=0 AND koncowa=1 AND id_zamowienia IN " + Placeholders(records.Keys.Select(ParseId));
            message = "Zamówienie jest powiązane z aktywną fakturą końcową. Usuwanie przerwano.";
        }
        else
        {
            // Only documents with id_dt empty or 0, proforma empty or 0 and row_status empty, 0 or
            // 1 take part in the group, final and order checks; purchase advances are taken from
            // all records instead.
            var documents = records.Where(pair =>
                pair.Value.GetValueOrDefault("id_dt") is null or "" or "0" &&
                pair.Value.GetValueOrDefault("proforma") is null or "" or "0" &&
                pair.Value.GetValueOrDefault("row_status") is null or "" or "0" or "1").ToArray();
            await RequireReceiptLinksBeforeDeletionAsync(documents, connection, transaction, schema, ct);
            var groups = documents.Where(pair => pair.Value.GetValueOrDefault("id_dl") == "6").Select(pair => ParseId(pair.Value.GetValueOrDefault("id_faktury_zal"))).Where(id => id > 0).ToArray();
            // A final invoice with id above 1 contributes both its id and its negation to the set
            // matched against id_korektyref; for example id 42 yields 42 and -42, while id 1 or
            // lower yields only itself.
            var finals = documents.Where(pair => pair.Value.GetValueOrDefault("koncowa") == "1").SelectMany(pair => { var current = ParseId(pair.Key); return current <= 1 ? [current] : new long[] { current, -current }; }).ToArray();
            // A purchase advance is a record with id_dt 1 and id_dl 6 that is not itself a
            // correction, meaning id_korektyref is empty or 0; ids that parse to 0 or below are
            // dropped.
            var purchaseAdvances = records.Where(pair => pair.Value.GetValueOrDefault("id_dt") == "1" && pair.Value.GetValueOrDefault("id_dl") == "6" && pair.Value.GetValueOrDefault("id_korektyref") is null or "" or "0").Select(pair => ParseId(pair.Key)).Where(id => id > 0).ToArray();
            // When no selected invoice is an advance in a group, a final invoice or a purchase
            // advance, nothing later can settle it and the check ends without querying.
            if (groups.Length == 0 && finals.Length == 0 && purchaseAdvances.Length == 0)
                return;
            var orders = documents.Select(pair => ParseId(pair.Value.GetValueOrDefault("id_zamowienia"))).Where(id => id > 0).ToArray();
            if (orders.Length > 0)
            {
                await using var catalog = DatabaseSession.Command(connection, transaction, "SELECT 1 FROM information_schema.tables WHERE table_schema=@db AND table_name='dk_zamowienia'");
                catalog.Parameters.AddWithValue("@db", database);
                if (await catalog.ExecuteScalarAsync(ct) is not null)
                {
                    // Row locks on the referenced orders are taken in ascending id order, so two
                    // deletions touching overlapping orders acquire locks in the same sequence
                    // rather than crossing each other.
                    await using var lockOrders = DatabaseSession.Command(connection, transaction, $"SELECT id FROM {schema}.`dk_zamowienia` WHERE id IN {Placeholders(orders)} ORDER BY id FOR UPDATE");
                    foreach (var (name, value) in parameters) lockOrders.Parameters.AddWithValue(name, value);
                    await lockOrders.ExecuteNonQueryAsync(ct);
                    parameters.Clear();
                }
            }
            if (finals.Length > 0) await LockMovements(finals.Where(id => id > 0), FormService.DetachedFinalCorrectionRows(schema), "Faktura końcowa");
            if (purchaseAdvances.Length > 0) await LockMovements(purchaseAdvances, FormService.DetachedPurchaseAdvanceCorrectionRows(schema), "Zaliczka zakupu");
            var predicates = new List<string>();
            if (groups.Length > 0) predicates.Add("(COALESCE(id_dt,0)=0 AND koncowa=1 AND id_faktury_zal IN " + Placeholders(groups) + ")");
            if (finals.Length > 0) predicates.Add("(COALESCE(id_dt,0)=0 AND id_korektyref IN " + Placeholders(finals) + ")");
            if (purchaseAdvances.Length > 0) predicates.Add("(id_dt=1 AND id_korektyref IN " + Placeholders(purchaseAdvances) + ")");
            predicate = string.Join(" OR ", predicates);
            message = purchaseAdvances.Length == 0 ? "Zaliczka jest uwzględniona w aktywnej fakturze końcowej albo zaznaczona faktura końcowa ma aktywną korektę. Usuwanie przerwano." : "Aktywna korekta lub faktura końcowa nadal rozlicza jeden z zaznaczonych dokumentów. Usuwanie przerwano.";
        }
        // Proforma rows and rows with a negative row_status never block deletion; LIMIT 1 FOR
        // UPDATE locks the first blocking invoice so it cannot change before the delete commits.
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
