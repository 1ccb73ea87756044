/*
 * Runs context actions and maintenance for navigation lists, each inside a database operation
 * supplied by `database`. TrainingContextAsync executes an action's Pascal script through a
 * `NavigationPascalHost` and then picks a write path: an XML target, a native grid update, a
 * training update or a read-only import. It gathers the results as explicit database applications.
 * When the script needs a virtual dialog, the request is parked in `_trainingPending` under the
 * dialog token, and a later call carrying that token must match the same scope, action key,
 * selection, panels and list source. XmlContextAsync and PrepareAllegroDraftsAsync run single
 * handlers, and PrepareXmlTargetAsync checks and maps an UPDATE target table.
 * RefreshSourceListAsync and InitializeUpdateMarkersAsync run the ButtonRefresh and
 * `foninitialize` lifecycle steps; refresh commits only when the script executed and was not
 * cancelled.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Runs one list action inside `ListScriptOperationAsync` and returns the callback's result. If
    /// the script raises `NavigationOpenRequired` for the table it targets, the action is parked
    /// instead: a virtual dialog is opened and its token is returned. Pascal runtime failures are
    /// rethrown through `ListPascalFailure`.
    /// </summary>
    private async Task<NavigationContextResult> TrainingContextAsync(
        NavigationItem list, NavigationContextAction action, NavigationContextRequest request,
        FormSessionScope scope, CancellationToken ct, Pending? confirmed = null, Action? requireConfirmation = null)
    {
        // Dialogs and form resolution below both need the form host and catalog, so a list without
        // them is rejected with 422 before any database work.
        if (forms == null || formCatalog == null)
            throw new ApiException(422, "list_dialog_host", "Okno listy wymaga hosta formularzy.");
        // This path only continues through a dialog token; an input token or an answer belongs to
        // other action kinds and is rejected with 400.
        if (request.InputToken != null || request.Answer != null)
            throw new ApiException(400, "list_dialog_request", "Parametry okna nie odpowiadają tej opcji.");
        // Stays null on a first call; it is set only when a dialog token is being resumed.
        TrainingPending? pending = null;
        // A resumed call must match what was stored when the dialog opened. The stored entry and a
        // live dialog in this scope must exist, and the key, the ordered selection (compared
        // ordinally), the panels and the list source must all match. Otherwise the call fails with
        // 409.
        if (request.DialogToken is string token)
        {
            // Panels are compared by their JSON text, so the same values serialized in a different
            // member order would count as a change.
            if (!_trainingPending.TryGetValue(token, out pending) || !forms.IsListVirtualDialogAlive(token, scope)
                || pending.Scope != scope || pending.Request.Key != request.Key
                || !pending.Request.SelectedIds.SequenceEqual(request.SelectedIds, StringComparer.Ordinal)
                || JsonSerializer.Serialize(pending.Request.Panels) != JsonSerializer.Serialize(request.Panels) || !NavigationCatalog.SameSource(pending.Definition, list))
                throw new ApiException(409, "list_dialog_expired", "Okno nie odpowiada już bieżącej liście lub zaznaczeniu.");
        }
        // These three locals are assigned inside the callback and read by the
        // `NavigationOpenRequired` filter. A dialog is parked only when the before-snapshot and
        // row hashes were already taken and the requested table equals the resolved target.
        IReadOnlyList<SourceNativeRow>? sourceHashes = null;
        Dictionary<string, Dictionary<string, string>>? before = null;
        string? target = null;
        try
        {
            // Every step in this callback shares connection `c` and transaction `tx`; the
            // `NavigationContextResult` it returns becomes the method's result.
            return await database.ListScriptOperationAsync(configuration, list, action, request.SelectedIds, request.Panels, scope, async (c, tx, info, scope, ct) =>
            {
                // License features drive module filtering, the developer host flag and the
                // `Require` checks that follow.
                var licenseFeatures = await licenses.StatusAsync(ct);
                // Field names of the form resolved for `table:variant`. When `programs` is null
                // every module is allowed, and when no form resolves the array is empty, so the
                // DBTARGET test below finds nothing.
                var sourceFieldNames = formCatalog.ResolveNavigationForm(list.Module, list.Table, (list.Table + ":" + list.Variant),
                    form => programs?.AllowsModule(form.Module, licenseFeatures) ?? true)?.Fields.Select(field => field.Name).ToArray()
                    ?? [];
                // Every table the action may touch: the action's target tables plus each list
                // field's editor-source table, without duplicates. For example, targets
                // [dk_ewidencja] plus an editor source dk_proponowane give [dk_ewidencja,
                // dk_proponowane].
                var tables = action.Targets.Select(target => target.Table)
                    .Concat([.. list.Fields.Where(field => field.EditorSource != null).Select(field => field.EditorSource!.Table)])
                    .Distinct(StringComparer.Ordinal).ToArray();
                // Program access is checked for all touched tables before any row is read.
                SourceFormProgramAccess.Require(configuration, programs, licenseFeatures, list.Module, tables);
                // Snapshot of the selected rows before the script runs. When a dialog is parked it
                // is reduced to a fingerprint by `TrainingFingerprint`.
                before = await TrainingRows(c, tx, info, request.SelectedIds, ct);
                // The developer flag is exposed to the script as the strings "true" or "false".
                var operationContext = new PascalExecutionContext([], "0", list.Table, "List")
                {
                    HostValues = { ["list:developer"] = licenseFeatures.Developer ? "true" : "false" }
                };
                database.BindSourceListWindow(operationContext, list);
                // Script SQL goes through the scope's normalizer when one exists and is passed
                // through unchanged otherwise.
                var host = new NavigationPascalHost(operationContext, c, tx, info, [], true, ct,
                    sql => scope.NormalizedSql == null ? sql : scope.NormalizedSql(operationContext, sql), null,
                    configuration, licenseFeatures)
                { Buffers = database.SourceBuffers };
                // The context must point back at the host so that script calls reach this host's
                // buffers and connection.
                operationContext.Host = host;
                // XML target state is filled only on the XML branch and is read again after the
                // script to build post-state applications.
                ulong? xmlTargetId = null;
                bool xmlNumeric = false;
                SourceNativeXmlTarget? xmlTarget = null;
                // The training target is declared from the first touched table other than
                // dk_proponowane and may be null. The later branches and write restrictions depend
                // on it.
                var trainingTarget = SourceNativeTrainingUpdate.DeclaredTarget(list, tables.FirstOrDefault(table => !SourceScriptCapability.SameTable(table, "dk_proponowane")));
                // The CSV projection of the list is built only when the action asks for input rows
                // to be materialized.
                var report = action.MaterializeInputRows ? SourceReportPresenter.Csv(list, systemTitle: false) : null;
                // A read-only import needs report values and a non-empty arranged-column list
                // whose every index lies in [0, column count). With 3 columns, [0,2] qualifies but
                // [3] does not.
                bool readOnlyImport = report is { Values.Length: > 0 }
                    && action.ArrangedColumnIndexes is { Count: > 0 } indexes
                    && indexes.All(index => index >= 0 && index < report.Columns.Length);
                // Materialized rows come either from the CSV report (read-only import) or from the
                // list's single native XML report projection.
                if (action.MaterializeInputRows)
                    if (readOnlyImport)
                        host.ImportRows = SourceReportPresenter.ImportedRows(report, action.ArrangedColumnIndexes);
                    else
                    {
                        // The XML path needs exactly one report that parses as XML, no literal
                        // fields, and no duplicate or aggregate columns. FunctionPush.Xml must
                        // also name IdTable or one of the projection's columns; a missing
                        // FunctionPush.Xml fails the `!= true` test.
                        if (list.Reports.Count(report => FormReportProjection.TryParseXml(list, report, out _)) is not 1
                            || FormReportProjection.TryParseXml(list, list.Reports.First(report => FormReportProjection.TryParseXml(list, report, out _)), out var projection) is not true
                            || list.Fields.Any(field => field.Role == "literal")
                            || FormReportProjection.HasDuplicate(projection) || OverlayProjection.HasAggregate(projection)
                            || list.FunctionPush.Xml?.Any(transfer => transfer.SourceField == "IdTable" || projection.Columns.Any(column => column.Identifier == transfer.SourceField || column.Name == transfer.SourceField)) != true)
                            throw new ApiException(422, "source_delayed_transfer_unsupported",
                                "Odczyt listy z buforem wymaga jednego natywnego raportu XML, bez literałów, agregatów ani powtórzonych kolumn, jawnie wskazanego w FunctionPush.Xml albo read-only raportu WWW.");
                        // Rows from the XML projection are marked consumable, unlike those from
                        // the CSV import branch.
                        host.ImportRows = SourceReportPresenter.XmlRows(projection);
                        host.ImportRowsConsumable = true;
                    }
                // The XML target branch is taken only for writing actions that `xmlTargetAction`
                // accepts. The branches below are checked in order, and at most one runs.
                if (!action.ReadOnly && xmlTargetAction(action))
                {
                    // `xmlNumeric` is still false here; it is replaced by the value the prepared
                    // target reports.
                    xmlTarget = await PrepareXmlTargetAsync(list, action.Targets.First().Table, host.FixedDestinationRows, xmlNumeric, c, tx, info, licenseFeatures, ct);
                    // The first mapped row supplies the target id, so preparation must have
                    // produced at least one row.
                    xmlTargetId = xmlTarget.Rows[0].Id;
                    xmlNumeric = xmlTarget.Numeric;
                    target = xmlTarget.Table;
                    host.TargetDialog = target;
                    // The metadata result is discarded here.
                    _ = await database.ColumnMetadataAsync(info.Database, target, "id", ct);
                    host.XmlTargetId = xmlTargetId;
                    actionXmlRows(action, xmlTarget.Rows);
                    // Where the XML row has both `name` and `name$full` and the host row lacks
                    // `name$full`, the host row gets the plain `name` value under `name$full`. For
                    // example, xmlRow {kod:"A", kod$full:"Alpha"} sets host.Row["kod$full"] = "A".
                    var xmlRow = xmlTarget.Rows[0].Values;
                    foreach (var col in xmlRow.Keys.Where(col => col.EndsWith("$full", StringComparison.Ordinal)
                        && xmlRow.ContainsKey(col[..^"$full".Length]) && !host.Row.ContainsKey(col)))
                        host.Row[col] = xmlRow[col[..^"$full".Length]];
                    // Loaded target values are not persisted directly; the post-state application
                    // built after the script handles that write.
                    host.PersistLoadedTarget = false;
                    // Native values of every mapped row; the raw-SQL path and the parked dialog
                    // both read these.
                    sourceHashes = [.. xmlTarget.Rows.Select(row => row.Native)];
                    // dk_proponowane is marked loaded when it is touched but is not itself the XML
                    // target.
                    if (tables.Any(table => SourceScriptCapability.SameTable(table, "dk_proponowane") && !SourceScriptCapability.SameTable(target, table)))
                        host.LoadedTables.Add("dk_proponowane");
                    // When training tables are involved but the target is not among the touched
                    // tables, an explicit application is needed. It uses the training target's
                    // generic application or, failing that, an XML answer for the target id.
                    if ((trainingTarget != null || tables.Any(table => SourceScriptCapability.SameTable(table, "dk_u_szkolenia")))
                        && !tables.Any(table => SourceScriptCapability.SameTable(table, target)))
                    {
                        host.ExplicitDatabaseApplications.Add(trainingTarget?.GenericApplication ?? SourceNativeXmlApplication.Answer(xmlTargetId.Value, target));
                        host.LoadedTables.Add(target);
                    }
                }
                else if (!action.ReadOnly && !readOnlyImport && SourceNativeDataGridUpdate.AllRequested(tables)
                         // This compatibility pair was also exposed as a
                         // training report. It remains read-only/disabled at
                         // run (see list.pas: hmcmbWynikPr resets lSearch).
                         && !list.Reports.Any(report => report.Script is { Module: "02_szkolenia", File: "szkolenia_helper.pas", Function: "ConvToReportData" }))
                {
                    // The native grid update only covers dk_ewidencja and dk_proponowane; any
                    // other touched table gets a 422.
                    if (!tables.All(table => SourceScriptCapability.SameTable(table, "dk_ewidencja") || SourceScriptCapability.SameTable(table, "dk_proponowane")))
                        throw new ApiException(422, "source_native_update_unsupported", "Operacja natywna iD32 wykonuje tylko UPDATE zaznaczonego zestawu dk_ewidencja. Pozostałe działania, na przykład dk_firmy, wymagają jawnej bezpośredniej implementacji operacji.");
                    // The pending operation is keyed by list table and action key, so its
                    // permission is bound to that list action.
                    host.BeginPendingOperation("iD32_native_update", "list:edit:" + list.Table + ":" + action.Key, "list", list.Table + "/" + action.Key);
                    host.EnableNativeUpdate = true;
                    host.IgnoreMissingRecordedListRow = true;
                    // Selected rows are located by the physical columns of the `numerwew` and
                    // `strona` fields, falling back to those names when no physical column is
                    // declared.
                    sourceHashes = await SourceNativeDataGridUpdate.PrepareRows(c, tx, info.Database, host.FixedDestinationRows,
                        list.Field("numerwew").PhysicalColumn ?? "numerwew", list.Field("strona").PhysicalColumn ?? "strona", ct);
                    // On this branch the target comes from whatever dialog table the host resolved
                    // while preparing rows, and it may be null.
                    target = host.TargetDialog;
                    if (target != null)
                    {
                        // Permission is required for dk_u_szkolenia, or whenever no form field
                        // equals DBTARGET after trimming and dropping trailing `$`, compared
                        // case-insensitively.
                        if (SourceScriptCapability.SameTable(target, "dk_u_szkolenia") || !sourceFieldNames.Any(field => string.Equals(field.Trim().TrimEnd('$'), "DBTARGET", StringComparison.OrdinalIgnoreCase)))
                            SourceNativeXmlTarget.RequirePermission(target, sourceHashes);
                    }
                }
                else if (trainingTarget != null
                    && (action.Handler == null
                        || (!action.Handler.Equals("pDaneSzkolen", StringComparison.OrdinalIgnoreCase)
                            && !action.Handler.Equals("pCoachPrices", StringComparison.OrdinalIgnoreCase)
                            && !action.Handler.Equals("ShowAppoint", StringComparison.OrdinalIgnoreCase)
                            && !action.Handler.Equals("ShowAppoint2", StringComparison.OrdinalIgnoreCase)
                            && !action.Handler.Equals("mnuSessNew", StringComparison.OrdinalIgnoreCase)
                            && !action.Handler.Equals("mnuSeskHandN", StringComparison.OrdinalIgnoreCase)
                            && !action.Handler.Equals("mnExportTrainNr", StringComparison.OrdinalIgnoreCase)))
                    && !tables.Any(table => SourceScriptCapability.SameTable(table, trainingTarget.Table)))
                {
                    // Action names are description text; permissions must bind
                    // the selected record and its exact local Pascal program,
                    // not every label such as "Nowy" or "Raport".
                    host.BeginPendingOperation("iD32_native_training_update", "list:edit:" + list.Table + ":" + action.Key,
                        "list", list.Table + "/" + action.Key,
                        new Pending(list, action, request, host.Scope,
                            host.Sql, host.Rows, host.LastInsertId, [.. host.Changes], [.. host.LoadedTables]));
                    // The `Pending` record above copies the host's changes and loaded tables as
                    // they stand before the script, so later changes do not alter it.
                    target = trainingTarget.Table;
                    // The learned iD32 binding presents the notes column as a
                    // trainee memo and writes edited text on List Refresh. The
                    // code GET, telephone GET, grid Save and the printed
                    // "image with text" all reject/ignore a declared memo.
                    if (SourceScriptCapability.SameTable(target, "dk_uczestnicy"))
                        list.Fields.FirstOrDefault(field => field.Role == "memo" && string.Equals(field.Name, "notatka", StringComparison.OrdinalIgnoreCase))?.Exclusions.Add("list:" + action.Key);
                }
                else if (readOnlyImport && action.Handler?.Equals("UpdTime", StringComparison.Ordinal) == true)
                {
                    // Its target-less writes below are keyed by the selected rows, located as above.
                    sourceHashes = await SourceNativeDataGridUpdate.PrepareRows(c, tx, info.Database, host.FixedDestinationRows,
                        list.Field("numerwew").PhysicalColumn ?? "numerwew", list.Field("strona").PhysicalColumn ?? "strona", ct);
                    // Inner joined columns are source state for this import
                    // action. The WWW bridge must reject a Save of them
                    // before SourceBuffer persists a write specification.
                    foreach (var joined in list.Fields.Where(field => field.Kind == "joined"))
                        host.NonPersistentSourceFields.Add(joined.Name);
                }
                // Write restrictions apply only when the resolved target is the training table;
                // a null target never matches, so trainingTarget is non-null below.
                if (target != null && target == trainingTarget?.Table)
                {
                    // Only a row actually displayed in the current grid
                    // view can source REESTR.DYP. A stale detached DataGrid is
                    // a read-only context in iD32.
                    var selected = request.SelectedIds.First();
                    // Takes the first selected id, so at least one must be selected. The matching
                    // imported row is null when there are no imported rows or no row has that
                    // "id".
                    var selectedRow = host.ImportRows?.FirstOrDefault(row => row.TryGetValue("id", out var rowId) && rowId == selected);
                    // Writes to dk_szkolenia_tasks fall under AUTO_DETAIL_ASSIGN when the training
                    // parent table differs from the target, or when the handler is DetailComp or
                    // pDetailComp.
                    host.RestrictScriptWrites(action, "AUTO_DETAIL_ASSIGN", tg =>
                        string.Equals(tg.Table, "dk_szkolenia_tasks", StringComparison.OrdinalIgnoreCase)
                        && (!SourceScriptCapability.SameTable(trainingTarget.ParentTable, target)
                            || action.Handler.Equals("DetailComp", StringComparison.OrdinalIgnoreCase) || action.Handler.Equals("pDetailComp", StringComparison.OrdinalIgnoreCase)));
                    // AUTO_DETAIL_ASSIGN_PR applies only on an iD32 host and only to
                    // dk_szkolenia_tasks_pr. It covers the mnRODOForNotConf handler,
                    // mnAdCommentOperator or AfterInsert on a row whose plan is "0", and any case
                    // where the parent table differs from the target.
                    host.RestrictScriptWrites(action, "AUTO_DETAIL_ASSIGN_PR", tg =>
                        host.Native == "iD32" && SourceScriptCapability.SameTable(tg.Table, "dk_szkolenia_tasks_pr")
                        && (action.Handler.Equals("mnRODOForNotConf", StringComparison.OrdinalIgnoreCase)
                            || ((action.Handler.Equals("mnAdCommentOperator", StringComparison.OrdinalIgnoreCase) || action.Handler.Equals("AfterInsert", StringComparison.OrdinalIgnoreCase))
                                && selectedRow?.TryGetValue("plan", out var plan) == true && plan == "0")
                            // These iD32 list actions are intentionally absent.
                            || !SourceScriptCapability.SameTable(trainingTarget.ParentTable, target)));
                }
                // The bridge method (trailing `$` removed) is tried first with logging, then once
                // more without logging if that returned false. Only when neither runs does the
                // buffer runner execute the script handler. Its result is then forced to Executed
                // = true, with Wrote taken from the host.
                var meteoryt = action.Bridge != null && host.RunScriptMethod(action.Bridge.Methods[0].Name.TrimEnd('$'), parameters: action.Bridge.Methods[0].Parameters)
                    ? new PascalExecutionResult(operationContext.Diagnostics, true, false)
                    : // Compiled/interpreted live row captures this dispatch list, but the database read above preserves its context name.
                        action.Bridge != null && host.RunScriptMethod(action.Bridge.Methods[0].Name.TrimEnd('$'), log: false, parameters: action.Bridge.Methods[0].Parameters)
                        ? new PascalExecutionResult(operationContext.Diagnostics, true, false)
                        : new PascalBufferScriptRunner(
                            sql => scope.NormalizedSql == null ? sql : scope.NormalizedSql(operationContext, sql),
                            islandNames: FormCatalog.ReferencedIslandNames(action.Script), virtualTableQuery: host.Database.VirtualTableQuery)
                            .Execute(action.Script!.RedirectedAlias(action.Handler), host, action.Handler, [.. action.Parameters], action.Handler.Length)
                        with
                        { Executed = true, Wrote = host.Wrote };
                // Pending message rows are replayed through a virtual `__messageInfo` dialog only
                // for non-native lists. This happens only when neither the host nor the action
                // already handles pending messages, and only after a completed, uncancelled run.
                if (!host.IsSourceNativeList && host.AppendMeteorytPendingMessageRows
                    && !host.PendingOperationMessages && !action.PendingOperationMessages
                    && meteoryt.Executed && !meteoryt.Cancelled)
                {
                    // The host keeps the dialog's token and first command so that script message
                    // calls can reach it.
                    var first = await forms.OpenListVirtualDialogAsync(scope, "__messageInfo", ct);
                    host.Virtual = new(first.Token, first.Command);
                    ulong first_id = 0;
                    // Each command runs paired messages and then posts the command id to fetch the
                    // next, until no command is returned. A virtual failure with no prior
                    // diagnostics replaces the result with a parity failure; otherwise the message
                    // diagnostics are appended.
                    while (first.Command != null)
                    {
                        var (m, w) = await operationContext.Host!.RunPairedMessagesAsync(first, first_id, ct);
                        host.PendingOperationMessages |= w;
                        meteoryt = host.LastVirtualFailure is ApiException virt && meteoryt.Diagnostics.Count == 0
                            ? AccessPolicy.CreateParityFailure(virt)
                            : meteoryt with { Diagnostics = [.. meteoryt.Diagnostics, .. m.Diagnostics] };
                        // The id just handled is passed to the next `RunPairedMessagesAsync` call.
                        first_id = first.Command!.Id;
                        first = await forms.PostListVirtualAsync(scope, first.Token, first.Command.Id, ct);
                    }
                }
                // Only the native list/import is authoritative for a List
                // Script. Repeating Pascal registration or Bridge diagnostics
                // here would turn PostMessage delivery to a newly opened child
                // window into a second foreground modal in Web.
                if (!host.Canceled && !host.OpenDirty && readOnlyImport)
                    meteoryt = meteoryt with { Diagnostics = [], Executed = true };
                // After the script, XML targets turn the host's final row and changed panels into
                // explicit applications.
                if (xmlTargetId is ulong rowId && xmlTarget != null)
                {
                    // Arranged report columns seed `name$full` keys with the host's current `name`
                    // value, or null when it is absent. Then every host row value overwrites or
                    // adds its own key. Keys are case-insensitive.
                    var postState = action.ArrangedColumnIndexes?.Select(index => report!.Columns[index].Name)
                        .ToDictionary(name => name + "$full", name => host.Row.TryGetValue(name, out var value) ? value : null, StringComparer.OrdinalIgnoreCase)
                        ?? new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (name, value) in host.Row)
                        postState[name] = value;
                    // Changed keys have the form `table:id` + U+001F + field. The part after the
                    // separator names the field, so "dk_x:12␟nazwa" yields "nazwa" and is listed
                    // as missing if the host reports it so.
                    host.ExplicitDatabaseApplications.Add(SourceNativeXmlUpdate.TableApplication(host.Row,
                        [new(xmlTargetId.Value, SourceNativeXmlUpdate.PostState(xmlTarget.Table, postState, list, xmlTargetId.Value,
                            host.Changed.Keys, host.Changed.Where(change => host.MissingChangedFields.Contains(change.Key.Split('\u001F')[1])).Select(change => change.Key.Split('\u001F')[1])))]));
                    // Changes the list declares on dk_proponowane are looked up under
                    // `dk_proponowane:{id}` plus the separator and field, and each match becomes
                    // one item application.
                    if (tables.Any(table => SourceScriptCapability.SameTable(table, "dk_proponowane")))
                        foreach (var change in list.Changed.Where(change => string.Equals(change.Table, "dk_proponowane", StringComparison.OrdinalIgnoreCase)))
                            if (host.Changed.TryGetValue("dk_proponowane:" + xmlTargetId + "\u001F" + change.Field, out var value))
                                host.ExplicitDatabaseApplications.Add(SourceNativeDataGridUpdate.Item(change.GetHashCode(StringComparison.Ordinal), value));
                    // Native iD32 call-scoped panels such as martimmportly
                    // (importtime) or TmpSzkolen (dp) are keyed; their matching
                    // changed fields use that key, others use the table name.
                    var scopedTarget = trainingTarget?.Table == xmlTarget.Table ? trainingTarget.ConfigurationKey + ":" + xmlTargetId.Value : xmlTarget.Table.ToLowerInvariant();
                    // Panel scope is `ConfigurationKey:id` when the XML table is the training
                    // table, and the lower-cased table name otherwise. For example, key "cfg" and
                    // id 7 select panels starting with "cfg:7.".
                    var scoped = host.DataPanels.Where(pair => pair.Key.StartsWith(scopedTarget + ".", StringComparison.Ordinal)).ToArray();
                    // A scoped panel counts as changed when any changed key starts with its panel
                    // key. Declared list changes on the XML table that the host actually changed
                    // add `scope.name` entries.
                    var changedPanels = scoped.Where(pair => host.Changed.Keys.Any(key => key.StartsWith(ListXmlFields.PanelKey(pair.Key), StringComparison.Ordinal))).Select(pair => pair.Key)
                        .Concat(list.Changed.Where(change => string.Equals(change.Table, xmlTarget.Table, StringComparison.OrdinalIgnoreCase)
                            && host.Changed.ContainsKey(xmlTarget.Table + ":" + xmlTargetId.Value + "\u001F" + change.Field)).Select(change => scopedTarget + "." + change.Name))
                        .Distinct(StringComparer.OrdinalIgnoreCase);
                    // Panels are restored only when the XML table is not among the touched tables;
                    // otherwise none are.
                    var restored = tables.Any(table => SourceScriptCapability.SameTable(table, xmlTarget.Table)) ? [] : scoped.Where(pair => changedPanels.Any(pair.Key.StartsWith)).ToArray();
                    host.RestoreDataPanels(restored);
                    // The restored panels become SET applications with date-times normalized for
                    // those keys.
                    host.ExplicitDatabaseApplications.AddRange(SourceNativeXmlUpdate.Set(host.DataPanels, restored)
                        .NormalizeNativeSetDateTimes(restored.Select(pair => pair.Key)));
                }
                // Writes are applied and applications added only for a completed, uncancelled run.
                if (meteoryt.Executed && !meteoryt.Cancelled)
                {
                    // Host writes are applied first, so the checks below see the host's final
                    // `Changed` and application set.
                    host.ApplyDatabaseWrites();
                    // Parity writes are derived from FormBuffers as one post
                    // of each open loader; translation must not expose a second
                    // SELECT variant or 100 rows when the tail updates four.
                    if (readOnlyImport && host.Changed.Count != 0 && !host.Buffers.LoaderRegistered)
                    {
                        // The (table, id) pairs come from the part of each changed key before
                        // U+001F that contains ':'. The id is parsed as an invariant ulong, so
                        // "dk_x:12" gives ("dk_x", 12) and a non-numeric id throws.
                        var changedTargets = host.Changed.Keys.Select(key => key.Split('\u001F', 2)[0]).Where(key => key.Contains(':', StringComparison.Ordinal)).Select(key =>
                        {
                            var parts = key.Split(':', 2);
                            return (parts[0], ulong.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
                        }).ToHashSet();
                        IReadOnlyDictionary<string, IReadOnlyList<SourceNativeDataRow>>? rows = null;
                        {
                            // With a known overlay, the XML lookup is wrapped so that each query
                            // is first filtered for the fixed destination rows.
                            if (IsKnownOverlay(host.FixedDestinationRows) is { } overlayFilter && host._xmlLookup is { } filteredLookup)
                            {
                                // FormBuffers overlays repeat a separable
                                // "AND NOT (EntityId = ...)" disjunction around
                                // every source Pascal string before InterBase
                                // evaluates LOCALPLANS. Preserve the selected
                                // overlay row set while producing MySQL's native
                                // predicate; do not search model text for the
                                // quote/comma representation of the filter.
                                host._xmlLookup = async text =>
                                {
                                    // A null query text is passed through unfiltered.
                                    var r = await filteredLookup(text is null ? null : InterbaseLocalPlansOverlay.FilteredQuery(text, overlayFilter, host.FixedDestinationRows));
                                    // Each overlay query repeats its own
                                    // positional matrix; a plan/category mask
                                    // can leave trailing blanks in a row even
                                    // when no post changed any destination.
                                    static IReadOnlyList<string?> trim(IEnumerable<string?> row)
                                    {
                                        // Trailing null or whitespace values are dropped, so
                                        // ["a","", " "] becomes ["a"], while blanks in the middle
                                        // stay.
                                        var values = row.ToArray();
                                        while (values.Length != 0 && string.IsNullOrWhiteSpace(values[^1]))
                                            values = values[..^1];
                                        return values;
                                    }
                                    // A null lookup result stays null; otherwise every row is
                                    // trimmed.
                                    return r is null ? null : (IReadOnlyList<IReadOnlyList<string?>>)[.. r.Select(trim)];
                                };
                            }
                            // Posted loader rows are kept only for changed (table, id) targets.
                            // Each row's fields are cut down to those with a matching changed key,
                            // and rows left with no changes are dropped.
                            rows = (await host.LoadLoaderPostRowsAsync(host.Changed.Keys.Select(key => key.Split('\u001F')[0]), action.GridExcludedLoaderColumns))
                                .Where(pair => changedTargets.Contains(pair.Key))
                                .ToDictionary(pair => pair.Key, pair => (IReadOnlyList<SourceNativeDataRow>)pair.Value
                                    .Select(row => new SourceNativeDataRow(row.Key, row.Value.Where(field => host.Changed.ContainsKey(pair.Key.Table + ":" + pair.Key.Id + "\u001F" + field.Key)).ToDictionary(StringComparer.OrdinalIgnoreCase)))
                                    .Where(row => row.Changes.Count != 0).ToArray());
                        }
                        // Each target with remaining rows gets one table application listing the
                        // distinct changed field names across its rows.
                        host.ExplicitDatabaseApplications.AddRange(rows.Where(pair => pair.Value.Count != 0).Select(pair =>
                            SourceNativeDataGridUpdate.TableApplication([.. pair.Value.SelectMany(row => row.Changes.Keys).Distinct(StringComparer.OrdinalIgnoreCase)], pair.Value)));
                    }
                    // Web edits pass through SourceBuffer's NULL-empty IB set
                    // rule; native narrow/JS normalization would turn NULL to ''.
                    if ((!host.IsSourceNativeList || host.Changes.Any(ChangePolicy.ComparableChange))
                        && !host.Buffers.LoaderRegistered && !host.ExplicitDatabaseApplications.Any(application => application.Kind == "table" && application.Table == target))
                    {
                        // Without a resolved target, applications are derived from the SQL the
                        // script wrote.
                        if (target == null)
                        {
                            // For each touched table this gathers fields whose editor source is
                            // that table and list-role fields tied to it by a geometry constraint.
                            // Every changed field name is added to all tables.
                            var tableFields = tables.ToDictionary(table => table, table => list.Fields.Where(field => field.EditorSource?.Table == table || field.Role == "list"
                                && list.Constraints.Any(constraint => constraint.Kind == "geometry" && constraint.Subject == field.Name && constraint.Related?.Equals(table, StringComparison.OrdinalIgnoreCase) == true)).Select(field => field.Name).Concat(host.Changes.Select(change => change.Field)).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
                            // Each SELECT written for a touched table is normalized against the
                            // host row. The first line of the result is parsed as an integer, and
                            // any remaining text is passed on. Rows are keyed by the first source
                            // hash, and only native actions are kept.
                            host.ExplicitDatabaseApplications.AddRange(tables.SelectMany(table => SourceNativeRawSql.SelectsForTable(host.Database.WrittenSql, table))
                                .Select(sql => SourceNativeRuntime.NormalizeWriteSql(sql, host.Row, host.AppendToField, host.RenamedListFields, app => host.NonPersistentSourceFields.Contains(app.Field)))
                                .Select(procedure => { var parts = procedure.Split('\n', 2); var clone = new Dictionary<string, string?>(host.Row, StringComparer.OrdinalIgnoreCase); return SourceNativeDataGridUpdate.Row(sourceHashes![0], int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), tableFields.SelectMany(table => table.Value).Where(clone.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(field => field, field => clone[field], StringComparer.OrdinalIgnoreCase), parts.Length == 2 ? parts[1] : null); })
                                .Where(LearnedOperations.NativeAction));
                            // Every touched table is added to the backup set for this path.
                            host.BackupTables.UnionWith(tables);
                        }
                        else host.ExplicitDatabaseApplications.Add(new SourceDatabaseApplication(
                            "table", LearnedOperations.NativeAction(target) && target != "dk_ewidencja" ? "missing" : "exact_update",
                            Table: target, GenericApplication: trainingTarget?.GenericApplication, Policy: trainingTarget?.Policy));
                        if (meteoryt.Executed && !meteoryt.Cancelled) host.BackupTables.Add(target);
                    }
                }
                // The pattern binds the plan count to `registered` only when PersistLocalPlans is
                // non-null and non-empty.
                if (action.PersistLocalPlans?.Length is > 0 and int registered)
                {
                    var planKey = "sharedMemory:data.localPlans";
                    var plan = host.DataPanels.TryGetValue(planKey, out var value) ? value : null;
                    // An empty or whitespace LOCALPLANS panel is rejected before anything is
                    // encoded.
                    if (string.IsNullOrWhiteSpace(plan))
                        throw new ApiException(422, "iterbase_local_plans_empty", "Panel LOCALPLANS ma pustą treść, odrzucono zapis Webdesk::Frm::Main::Item11.localPlans.");
                    var encoded = ListXmlFields.EncodeInterbaseLocalPlans(plan);
                    // The expected field count is the registered count when it is between 4 and 8,
                    // and 5 otherwise. A count of 6 expects 6, while 2 or 10 expect 5.
                    var expected = registered is > 3 and < 9 ? registered : 5;
                    if (ListXmlFields.SplitEncodedFields(encoded).Length != expected)
                        throw new ApiException(422, "iterbase_local_plans_malformed", "Panel LOCALPLANS musi zawierać pełne " + expected + " pól rejestrowanych danych przed zapisem Webdesk::Frm::Main::Item11.localPlans.");
                    // Encoded plans are written without a row id to dk_u_kategorie as an exact
                    // update of the shared-memory key.
                    host.ExplicitDatabaseApplications.Add(new SourceDatabaseApplication("table_update_without_id", "exact_update", Table: "dk_u_kategorie",
                        Changes: [new("sharedMemory.Webdesk::Frm::Main::Item11.localPlans", encoded)]));
                }
                // MeteorytPM bounded list helpers often ensure a recorded
                // parent group. Pascal owns group text, comment, AutoSaveComm,
                // RefreshGroups and ordinary Save diagnostics. Adding this
                // legacy table write around a row/comment failure falsely
                // succeeds the list operation (for example when the selected
                // RODO question is not visible).
                if (trainingTarget != null && host.AppendMeteorytPendingMessageRows && host.TargetDialog != trainingTarget.Table
                    && host.DataPanels.Any(panel => panel.Key.StartsWith(trainingTarget.ConfigurationKey + ":", StringComparison.Ordinal))
                    && meteoryt.Executed && !meteoryt.Cancelled)
                {
                    // A null detail application means the training target contributes no group
                    // write.
                    var detail = trainingTarget.DetailApplication(host);
                    if (detail != null)
                    {
                        // The parent id is the training panel's value for IdColumn. A missing
                        // panel throws 422, and `Single` throws unless exactly one column matches.
                        var parent = (LearnedOperations.Read(host.DataPanels, trainingTarget.ConfigurationKey, false) ?? throw new ApiException(422, "source_training_required", "Panel szkoleń nie zawiera rekordu szkolenia."))
                            .Single(pair => string.Equals(pair.Key, trainingTarget.IdColumn, StringComparison.OrdinalIgnoreCase)).Value;
                        // The detail write is guarded by the parent id, the period column and the
                        // configuration key, and may update or insert.
                        host.ExplicitDatabaseApplications.Add(new SourceDatabaseApplication("native_detail_group",
                            SourceApplicationPolicy.ExactUpdateOrInsert, Table: trainingTarget.Table, GenericApplication: detail,
                            ParentPath: [new SourceParentReference(trainingTarget.ParentTable, parent)],
                            ParentGuard: new SourceParentGuard(trainingTarget.IdColumn, parent, trainingTarget.ParentPeriodColumn, trainingTarget.ConfigurationKey,
                                LearnedTargets.DetailGuardColumns(trainingTarget.Table))));
                    }
                }
                // The result reports a pending write only when execution completed and the host
                // still has atomic persistence pending. The host's open, table and panel flags are
                // copied across.
                return new NavigationContextResult(meteoryt.Cancelled, meteoryt.Executed && host.AtomicPersistencePending,
                    // TOP(0) execution still registers normally. Only the
                    // explicit authorization-compatibility observation is
                    // supportive and must not suppress persistence/messages.
                    [.. meteoryt.Diagnostics.Where(item => item.Code != "pascal_top_zero_rows")], null, null) { OpenRequested = host.OpenRequested, TableRequested = host.TableRequested, HasDataPanels = host.HasDataPanels };
            }, ct);
        }
        catch (NavigationOpenRequired required) when (required.Virtual && request.DialogToken == null && required.Table == target && before != null && sourceHashes != null)
        {
            // Earlier parked dialogs for the same scope, key, selection, panels and source are
            // removed, so reopening replaces the entry rather than adding another.
            foreach (var old in _trainingPending.Where(p => p.Value.Scope == scope && p.Value.Request.Key == request.Key
                && p.Value.Request.SelectedIds.SequenceEqual(request.SelectedIds, StringComparer.Ordinal)
                && JsonSerializer.Serialize(p.Value.Request.Panels) == JsonSerializer.Serialize(request.Panels)
                && NavigationCatalog.SameSource(p.Value.Definition, list)).Select(p => p.Key).ToArray())
                _trainingPending.TryRemove(old, out _);
            // At most 64 parked dialogs are kept across all scopes; beyond that the call fails
            // with 429.
            if (_trainingPending.Count >= 64)
                throw new ApiException(429, "list_dialog_limit", "Zamknij wcześniejsze okna listy.");
            // The parked entry keeps the original request, the row hashes and the
            // before-fingerprint. A follow-up call carrying this token is checked against them.
            var dialog = await forms.OpenListVirtualDialogAsync(scope, required.Table, ct);
            _trainingPending[dialog.Token] = new(request, list, scope, sourceHashes, TrainingFingerprint(before));
            // The response reports neither cancellation nor a write; it only hands the client the
            // dialog token and open command.
            return new(false, false, [], null, null) { DialogToken = dialog.Token, OpenRequested = dialog.Command };
        }
        catch (PascalRuntimeException exception)
        {
            // Pascal runtime failures are rethrown in a list-specific form built from the list and
            // action.
            throw ListPascalFailure(list, action, exception);
        }
    }
    /// <summary>
    /// Returns a fixed UPDATE only for this exact installation list, its single list script and a
    /// non-toolbar, writable Pascal action. mnUstawZaplanowane sets status 0 and
    /// mnUstawZrealizowane sets status 1; every other shape yields null. `:id:` stands for the
    /// selected row.
    /// </summary>
    private static string? InstallationStatusStatement(NavigationItem? list, NavigationContextAction action) =>
        list is { Module: "02_instalacje", Menu: "menu1", Name: "item1" or "item2", Table: "dk_instalacje" }
            && list.ListScripts is [{ Module: "02_instalacje", File: "dk_instalacje_list.pas" }]
            && action is { Kind: "pascal", Toolbar: false, ReadOnly: false }
            ? action.Key == "menu1/mnUstawZaplanowane"
              && action.Handler.Equals("mnUstawZaplanowane", StringComparison.OrdinalIgnoreCase)
                ? "UPDATE dk_instalacje SET status=0,modyf_time=NOW() WHERE id=:id:"
                : action.Key == "menu1/mnUstawZrealizowane"
                  && action.Handler.Equals("mnUstawZrealizowane", StringComparison.OrdinalIgnoreCase)
                  ? "UPDATE dk_instalacje SET status=1,modyf_time=NOW() WHERE id=:id:" : null : null;
    /// <summary>
    /// Combines the persisted field names of the resolved menu form with the physical columns of
    /// non-computed list fields, then passes them to `MenuWriteFields`. A missing form contributes
    /// nothing.
    /// </summary>
    private IReadOnlySet<string> SelectedMenuFields(NavigationItem list, LicenseStatus license)
    {
        var menu = formCatalog?.ResolveNavigationForm(list.Module, list.Table, (list.Table + ":" + list.Variant),
            form => programs?.AllowsModule(form.Module, license) ?? true);
        return MenuWriteFields([.. menu?.Fields.Where(f => f.Persist).Select(f => f.Name) ?? [], .. list.Fields.Where(f => !f.Computed && f.PhysicalColumn != null).Select(f => f.PhysicalColumn!)]);
    }
    /// <summary>
    /// Runs an XML handler inside the list-script operation. Dialog tokens, input tokens and
    /// answers are all rejected with 400.
    /// </summary>
    private Task<NavigationContextResult> XmlContextAsync(
        NavigationItem list, NavigationContextAction action, NavigationContextRequest request,
        FormSessionScope scope, CancellationToken ct, Action? requireConfirmation = null)
    {
        if (request.InputToken != null || request.DialogToken != null || request.Answer != null)
            throw new ApiException(400, "list_xml_input", "To polecenie XML nie przyjmuje odpowiedzi okna.");
        return database.ListScriptOperationAsync(configuration, list, action, request.SelectedIds, request.Panels, scope, async (c, tx, info, scope, ct) =>
        {
            var licenseFeatures = await licenses.StatusAsync(ct);
            // Access is checked for every table of every list source before the host is built.
            SourceFormProgramAccess.Require(configuration, programs, licenseFeatures, list.Module, [.. list.Sources.SelectMany(source => source.Tables)]);
            var metadata = await database.ColumnMetadataAsync(info.Database, list.Bookmark.Table, "id", ct);
            // XML applications the script registers are applied at once through `ApplyXmlByHost`
            // on the same connection and transaction, wrapped in a completed task.
            var host = await NavigationPascalHost.CreateAsync(c, tx, metadata, list, action, scope,
                database.SourceBuffers, configuration, c => formCatalog!.ResolveNavigationForm(list.Module, list.Table, (list.Table + ":" + list.Variant),
                    form => programs?.AllowsModule(form.Module, licenseFeatures) ?? true)?.Fields,
                licenseFeatures, sql => scope.NormalizedSql!(sql, info.Database),
                app => Task.FromResult(ApplyXmlByHost(app, c, tx, ct)), ct);
            // Message rows are enabled by the action flag or by a handler name ending in "message"
            // (case-insensitive).
            host.AppendMeteorytPendingMessageRows = action.PendingOperationMessages || action.Handler.EndsWith("message", StringComparison.OrdinalIgnoreCase);
            // System.id=:id: names the selected row, not a database field.
            host.XmlTargetId = request.SelectedIds[0] is { Length: > 0 } selected
                && ulong.TryParse(selected, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var xmlId) ? xmlId : null;
            var script = action.Script ?? throw new ApiException(422, "list_handler_missing", "Procedura listy nie istnieje.");
            // Registered operation projections begin a pending operation keyed by list table and
            // action key before the script runs.
            if (action.Bridge?.RegisteredOperationProjection == true)
                host.BeginPendingOperation("iD32_operation_projection", "list:edit:" + list.Table + ":" + action.Key, "list", list.Table + "/" + action.Key);
            host.PendingOperationHeaders = [script.RedirectedAlias(action.Handler)];
            var result = new PascalBufferScriptRunner(sql => scope.NormalizedSql!(sql, info.Database),
                islandNames: FormCatalog.ReferencedIslandNames(script.MethodDefinitions()),
                virtualTableQuery: host.Database.VirtualTableQuery).Execute(script, host, action.Handler, [], action.Handler.Length);
            // A registration on the host counts as executed even when the script result reports
            // otherwise.
            return new NavigationContextResult(result.Cancelled, result.Executed || host.Registered != null, [.. result.Diagnostics], null, null) { Wrote = host.Wrote, OpenRequested = host.OpenRequested, TableRequested = host.TableRequested, HasDataPanels = host.HasDataPanels };
        }, ct);
    }
    /// <summary>
    /// Checks that the table is declared for the list, that it has a resolvable form with program
    /// access, and that it passes table and SQL allowances. It must also have a single InnoDB-style
    /// primary key on `id`. Only then are the given rows mapped to target rows and permission
    /// checked.
    /// </summary>
    internal async Task<SourceNativeXmlTarget> PrepareXmlTargetAsync(NavigationItem list, string table, IReadOnlyList<SourceListRow> rows, bool numeric, DbConnection c, DbTransaction? tx, ConnectionInfo info, LicenseStatus license, CancellationToken ct)
    {
        var column = SourceNativeXmlTarget.DeclaredColumn(list, table) ?? throw new ApiException(422, "list_xml_target_scope",
            "Tabela UPDATE " + table + " nie jest zadeklarowanym tableedit ani tabelą nazwanego złączenia fieldid.");
        var form = formCatalog?.ResolveNavigationForm(list.Module, table, table + ":" + list.Variant,
            f => programs?.AllowsModule(f.Module, license) ?? true)
            ?? throw new ApiException(422, "list_xml_target_definition", "Brak jednoznacznej definicji pól XML dla tabeli docelowej " + table + ".");
        SourceFormProgramAccess.Require(configuration, programs, license, form.Module, [table]);
        ModuleSqlAccess.Primary?.Invoke(table);
        await database.RequireTableAllowedAsync(table, ct, true);
        // The query returns the engine together with each primary-key column, in key order.
        await using (var schema = DatabaseSession.Command(c, tx, "SELECT t.ENGINE,k.COLUMN_NAME FROM information_schema.TABLES t LEFT JOIN information_schema.KEY_COLUMN_USAGE k ON k.TABLE_SCHEMA=t.TABLE_SCHEMA AND k.TABLE_NAME=t.TABLE_NAME AND k.CONSTRAINT_NAME='PRIMARY' WHERE t.TABLE_SCHEMA=@db AND t.TABLE_NAME=@table ORDER BY k.ORDINAL_POSITION"))
        {
            BusinessDb.AddWithValue(schema.Parameters, "@db", info.Database);
            BusinessDb.AddWithValue(schema.Parameters, "@table", table);
            await using var reader = await schema.ExecuteReaderAsync(ct);
            var primary = await reader.ReadAsync(ct);
            // Exactly one row is allowed: a transactional engine with primary-key column `id`. A
            // missing table gives no row and a composite key such as (id, strona) gives two, so
            // both are rejected.
            var transaction = primary && !reader.IsDBNull(0) && BusinessDb.IsTransactionalTable(reader.GetString(0))
                && !reader.IsDBNull(1) && reader.GetString(1).Equals("id", StringComparison.OrdinalIgnoreCase) && !await reader.ReadAsync(ct);
            if (!transaction)
                throw new ApiException(422, "list_xml_target_transaction", "Cel UPDATE " + table + " wymaga tabeli InnoDB z pojedynczym fizycznym kluczem głównym id.");
        }
        // Rows are mapped by the declared column, numerically or not as the caller asked.
        var targets = await SourceNativeXmlUpdate.MapTargets(c, tx, info.Database, table, column, rows, numeric, ct);
        SourceNativeXmlTarget.RequirePermission(table, targets);
        return new(table, column, form, targets);
    }
    /// <summary>
    /// Warehouse maintenance is checked first. Otherwise the planner and contract lists are matched
    /// by module and table, and null means the list has no maintenance refresh.
    /// </summary>
    private static RefreshPolicy? MaintenancePolicy(NavigationItem definition)
    {
        if (HasWarehouseMaintenance(definition)) return RefreshPolicy.Warehouse;
        return definition switch
        {
            { Module: "02_zaplanowane_zadania", Table: "dk_planner" } => RefreshPolicy.Planner,
            { Module: "03_rejestr_umow", Table: "dk_rejestr_umow" } => RefreshPolicy.Contracts,
            _ => null
        };
    }
    /// <summary>
    /// Rebuilds the scope from the current connection and login so it can be compared with the
    /// scope the client opened. Any difference in connection time, user, branch, login time or menu
    /// entry fails the refresh with 409.
    /// </summary>
    private static FormSessionScope RefreshSession(NavigationItem list, ConnectionInfo info, ApplicationLoginResult login) => new(info.ConnectedAt,
        login.User.Id, login.Branch?.Id, login.LoggedInAt, list.Module, list.Menu + "/" + list.Name, "List");
    /// <summary>
    /// Runs ButtonRefresh inside a maintenance transaction. The transaction commits only when the
    /// delegate passed as commit returns true. Known permission and source errors come back as
    /// failure results rather than exceptions.
    /// </summary>
    private async Task<(ModuleLifecycleResult Result, bool NativeWrote)> RefreshSourceListAsync(NavigationItem definition, RefreshPolicy policy,
        FormSessionScope? expected, SourceThreadListWindow threadWindow, CancellationToken ct)
    {
        // Without the opening scope nothing runs, and the write-required failure is returned.
        if (expected == null) return (RefreshFailure("list_refresh_write_required",
            "Bieżący profil nie ma dostępu do pełnego zakresu przeliczenia tej listy."), false);
        (Action<PascalExecutionContext, string> validate, string failure, string message) scope = policy switch
        {
            RefreshPolicy.Warehouse => (WarehouseRefreshWrites.Validate, "warehouse_refresh_write_required", "Przeliczenie dokumentów wymaga prawa zapisu."),
            RefreshPolicy.Planner => (PlannerRefreshWrites.Validate, "planner_refresh_write_required", "Przeliczenie zadań wymaga prawa zapisu."),
            _ => (ContractListRefresh.ValidateWrite, "list_refresh_write_required", "Przeliczenie rejestru umów wymaga prawa zapisu.")
        };
        // Failure code and message are kept as locals so the catch clauses, which cannot see the
        // switch result's tuple fields by name, can reuse them.
        var scopeFailure = scope.failure;
        var scopeMessage = scope.message;
        // Set inside the callback and read by the commit delegate, so the decision is made after
        // the script finishes.
        bool commit = false;
        try
        {
            return await database.ListMaintenanceAsync(configuration, definition, async (connection, transaction, info, login, token) =>
            {
                if (expected != RefreshSession(definition, info, login))
                    throw new ApiException(409, "list_source_changed", "Połączenie lub użytkownik zmienił się przed odświeżeniem. Otwórz listę ponownie.");
                var license = await licenses.StatusAsync(token);
                programs?.RequireBookmark(definition.Bookmark, license);
                // The modules program must be configured and allowed, the list's module must be
                // allowed, and the catalog entry must still match the list definition; otherwise
                // the refresh fails with 409.
                if (!ProgramSelection.ConfiguredModule(configuration, "modules") || programs?.AllowsModule("modules", license, false) == false
                    || programs?.AllowsModule(definition.Module, license, true) == false
                    || !NavigationCatalog.SameSource(definition, catalog.GetCurrent(definition.Module, definition.Menu, definition.Name)))
                    throw new ApiException(409, "list_source_changed", "Menu lub program zmienił się przed odświeżeniem. Otwórz listę ponownie.");
                if (policy == RefreshPolicy.Warehouse)
                {
                    // Warehouse refresh needs the document, warehouse, update and message tables.
                    SourceFormProgramAccess.Require(configuration, programs, license, definition.Module, ["dk_dokumenty", "dk_dokumenty_pr", "dk_dokumenty_prp", "dk_magazyn"]);
                    SourceFormProgramAccess.Require(configuration, programs, license, "00_system", ["dk_updates", "dk_messages"]);
                    // The invoice family is required only when the connected
                    // schema exposes it.
                    await using var invoiceTable = BusinessDb.Command("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name='dk_faktury'", connection, transaction);
                    // The invoice module is required only when dk_faktury exists in the connected
                    // schema.
                    if (Convert.ToInt32(await invoiceTable.ExecuteScalarAsync(token)) != 0)
                        SourceFormProgramAccess.Require(configuration, programs, license, "04_faktury", ["dk_faktury", "dk_faktury_pr"]);
                }
                else if (policy == RefreshPolicy.Planner)
                {
                    SourceFormProgramAccess.Require(configuration, programs, license, definition.Module, ["dk_planner", "dk_planner_pr"]);
                }
                else
                {
                    SourceFormProgramAccess.Require(configuration, programs, license, definition.Module, ["dk_rejestr_umow", "dk_aneksy", "dk_umowy_pr"]);
                    SourceFormProgramAccess.Require(configuration, programs, license, "00_system", ["dk_updates", "dk_attachments"]);
                }
                // The context carries the login user and branch, so lifecycle scripts run as the
                // current user.
                var context = new PascalExecutionContext([], "0", definition.Table, "List") { LoginIdentity = new(login.User.Id, login.Branch?.Id) };
                database.BindSourceListWindow(context, definition, threadWindow);
                context.HostValues["list:developer"] = license.Developer ? "true" : "false";
                // Each SQL statement is checked by the policy's validator; contract refreshes also
                // get a read hook.
                var pascalHost = new NavigationPascalHost(context, connection, transaction, info, [], true, token, null,
                    sql => scope.validate(context, sql), configuration, license, policy == RefreshPolicy.Contracts ? sql => ContractListRefresh.Read(sql, info.Database) : null)
                { Buffers = database.SourceBuffers };
                // Contract refresh writes go through a marker reset transform.
                if (policy == RefreshPolicy.Contracts) pascalHost.Database.WriteTransform = sql => ContractListRefresh.ResetMarker(context, sql);
                context.Host = pascalHost;
                // The lifecycle step runs synchronously against the list table with the host's
                // declared capabilities.
                var recalculated = startup.Execute(ModuleLifecycleEvent.ButtonRefresh, context, NavigationPascalHost.Capabilities, definition.Table);
                // When the script flagged a rollback, MySQL access-denied codes 1044, 1142 and
                // 1143 become a permission failure. Other aborts replace the result with the abort
                // diagnostics only if it had executed.
                if (context.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
                {
                    var abort = PascalDatabaseHost.SourceAbortFailure(context);
                    if (abort.InnerException is PascalDatabaseAbortException { SqlCode: 1044 or 1142 or 1143 })
                        recalculated = RefreshFailure(scopeFailure, "Konto SQL nie ma uprawnień do wykonania przeliczenia tej listy.");
                    else if (recalculated.Executed) recalculated = RefreshFailure(abort.Diagnostics);
                }
                // Commit requires a completed, uncancelled run, and the native-write flag requires
                // both commit and a host write.
                commit = recalculated.Executed && !recalculated.Cancelled;
                return (recalculated, commit && pascalHost.Wrote);
            }, () => commit, ct, true);
        }
        catch (ApiException exception) when (exception.Code is "write_not_authorized" or "application_write_role" or "license_read_only" or "database_read_only")
        { return (RefreshFailure(scopeFailure, scopeMessage), false); }
        catch (ApiException exception) when (exception.Code == "form_program_restriction")
        { return (RefreshFailure(scopeFailure, exception.Message), false); }
        catch (ApiException exception) when (exception.Code is "list_refresh_write_required" or "list_source_changed"
            or "navigation_table_missing" or "navigation_item_unsupported")
        { return (RefreshFailure(exception.Code, exception.Message), false); }
    }
    /// <summary>
    /// Wraps a single diagnostic at position 0,0 into a failed lifecycle result.
    /// </summary>
    private static ModuleLifecycleResult RefreshFailure(string code, string message) =>
        RefreshFailure([new PascalDiagnostic(code, message, 0, 0)]);

    /// <summary>
    /// Holds what `foninitialize` produced, together with any reminder mail scope and session to
    /// activate afterwards.
    /// </summary>
    sealed record UpdateInitialization(
        PascalCompatibilityClass Compatibility,
        IReadOnlyList<string> VisibleFields,
        string HookResult,
        IReadOnlyList<PascalDiagnostic> Diagnostics,
        string? ReminderMailScope,
        ReminderMailSession? ReminderSession);

    /// <summary>
    /// Runs a list's `foninitialize` hook once, in a maintenance operation that never commits. It
    /// returns null when the list has lifecycle diagnostics, does not have exactly one list script,
    /// or has no such hook.
    /// </summary>
    private async Task<UpdateInitialization?> InitializeUpdateMarkersAsync(NavigationItem definition,
        CancellationToken ct, SourceThreadListWindow? threadWindow = null)
    {
        if (definition.ListLifecycleDiagnostics.Count != 0 || definition.ListScripts.Count != 1)
            return null;
        var license = await licenses.StatusAsync(ct);
        var source = definition.ListScripts[0];
        // Only the planner task list script gets the task reminder capabilities.
        var taskList = definition.Module == "02_zaplanowane_zadania"
            && definition.Table == "dk_planner" && source.Module == "02_zaplanowane_zadania"
            && source.File == "zadania_list.pas";
        var script = PrepareScript(definition, "foninitialize", license, taskList ? TaskReminderCapabilities : null);
        if (!script.ForHooks(["foninitialize"]).HookSignatures.ContainsKey("foninitialize")) return null;
        try
        {
            // The commit delegate always returns false, so anything written during initialization
            // is not committed.
            var initialization = await database.ListMaintenanceAsync(configuration, definition,
                async (connection, transaction, info, application, token) =>
                {
                    // Windows opened by the script are allocated per user and database, with 0
                    // when the user has no id.
                    var context = new PascalExecutionContext(new(), "0", definition.Table, "List")
                    {
                        LoginIdentity = new(application.User.Id, application.Branch?.Id),
                        WindowAllocator = instance => new(database, application.User.Id ?? 0, info.Database, instance)
                    };
                    SourceScriptChainHost.DefineScripts(context, script);
                    var host = new NavigationPascalHost(context, connection, transaction, info, [script],
                        application.User.Administrator, token, threadWindow is null ? null : () => threadWindow, null,
                        configuration, license)
                    {
                        Buffers = database.SourceBuffers,
                        SourceModule = definition.Module
                    };
                    // Reminder capabilities are isolated on this host before the script runs.
                    TaskReminderCapabilities.Isolate(host);
                    context.Host = host;
                    var result = await script.ExecuteAsync("foninitialize", context);
                    // Diagnostic messages posted during execution are merged after the result's
                    // own diagnostics.
                    var diagnostics = result.Diagnostics.Concat(context.Messages
                        .Where(message => message.Type == PascalMessageType.Diagnostic)
                        .SelectMany(message => message.Diagnostics))
                        .ToArray();
                    // Source windows are processed unless the compatibility class is
                    // UnsupportedPartial.
                    if (result.Compatibility != PascalCompatibilityClass.UnsupportedPartial)
                        host.GetOrCreateSourceWindows().Each(configuration, context, connection, transaction);
                    return new UpdateInitialization(result.Compatibility, context.VisibleFields,
                        result.Result, diagnostics, host.ActiveReminderMailScope,
                        host.ActiveReminderSession);
                }, () => false, ct, false);
            // Reminder delivery is activated only after the operation returns, and only when a
            // mail scope was set.
            if (initialization.ReminderMailScope is { } scope) reminderDelivery?.Activate(scope, initialization.ReminderSession);
            return initialization;
        }
        catch (ApiException ex) when (ex.Code is "write_not_authorized" or "application_write_role") { return null; }
    }

    /// <summary>
    /// Resolves the configured script for this action and runs it through `RunListActionAsync` with
    /// the explicit hook `przeniesdoprzygotowanych`. Without a resolved script the action still
    /// runs, but no host is attached.
    /// </summary>
    private Task<NavigationContextResult> PrepareAllegroDraftsAsync(NavigationItem list,
        NavigationContextAction action, NavigationContextRequest request, FormSessionScope scope,
        Func<NavigationItem> readCurrent, SourceThreadListWindow? window, CancellationToken ct)
    {
        return database.ListScriptOperationAsync(configuration, list, action, request.SelectedIds, request.Panels, scope,
            async (connection, transaction, info, loadedScope, token) =>
            {
                var application = loadedScope.Application;
                // No configured script is resolved when the connection has no database name.
                var script = info.Database is null
                    ? null
                    : await ResolveConfiguredScriptAsync(connection, action, application.User.LicenseView,
                        info.Database, token);
                // `readCurrent` is called separately here and for the context, so each call reads
                // the current list definition.
                OverrideReportedCaption(script, ReportCallerCaption(readCurrent().Title));
                var context = RemoteExecutionContext(readCurrent(), request.SelectedIds, request.Panels,
                    application.User.Id, application.User.Administrator);
                if (script is not null && database is not null)
                    SourceScriptChainHost.DefineScripts(context, script);
                if (script is not null)
                {
                    // This host is bound to the single resolved script and marked as an explicit
                    // hook request.
                    var host = new NavigationPascalHost(context, connection, transaction, info,
                        [script],
                        application.User.Administrator,
                        token,
                        window is null ? null : () => window,
                        null,
                        configuration,
                        application.User.LicenseView,
                        null,
                        databaseSession: database,
                        explicitHookName: "przeniesdoprzygotowanych")
                    {
                        ExplicitHookRequest = true,
                        Buffers = database!.SourceBuffers,
                        SourceModule = list.Module
                    };
                    // Panel SQL reads go through a snapshot on the same connection, transaction
                    // and loaded scope.
                    var snapshot = new PanelSqlSnapshot(connection, transaction, loadedScope);
                    host.ConfigureSnapshot(snapshot, () => loadedScope);
                    context.Host = host;
                }
                // The script may be null here, in which case no host was attached to the context.
                return await RunListActionAsync(connection, transaction, info, list, context, action,
                    application.User.LicenseView, application.User.Id, application.User.Administrator, loadedScope,
                    window, token, script);
            }, ct);
    }
}
