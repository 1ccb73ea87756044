/*
 * Runs one list action inside the caller's connection and transaction. It checks licence, table
 * and program access, then builds a Pascal host and the specialised write rules for the action
 * (assignment, warehouse repair, quick production, press import or stock document). Finally it
 * either starts the script or resumes a paused flow. When the script stops at an input boundary,
 * it packs the run into a `Pending` record and returns without completing. A record dialog is kept
 * in `pausedRecord` with no token, and every other input kind gets an issued token. When the
 * script finishes, it records audits and draft or print side effects and projects host values into
 * the `NavigationContextResult`.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    private sealed partial class ListActionRun
    {
        /// <summary>
        /// Executes or resumes the action and returns either a completed result or a paused one
        /// that carries the pending input. The caller owns the connection and transaction, and
        /// every database step here, including the stock savepoint, runs inside them.
        /// </summary>
        public async Task<NavigationContextResult> ExecuteAsync(
            ApiSessionUser current,
            CancellationToken token,
            DbConnection connection,
            DbTransaction transaction,
            DatabaseInfo info)
        {
            // The confirmation hook runs first, before any licence or database work. A failure
            // here stops the action without touching the session.
            requireConfirmation?.Invoke();
            // This licence status feeds every `SourceFormProgramAccess.Require` call below, as
            // well as the developer flag, the host and the read-only preview decision.
            var license = await service._licenses.StatusAsync(token, false);
            var sourceRows = request.SourceRows;
            // Selected source rows are checked against the list only when the request carries
            // them. A request with plain selected ids skips this step.
            if (sourceRows != null)
                await service._session.RequireSourceListRowsAsync(connection, transaction, info, definition, sourceRows,
                    request.Panels, license, token, false, null, false, null);
            // A baseline is taken only when some dialog result records a `Before` state. Otherwise
            // `bufferBaseline` keeps the value it already had.
            if (dialogs.Any(dialog => dialog.Result.Before != null))
                bufferBaseline = service._session.SourceBuffers.SnapshotForResult();
            // Script writes go to `stagedBuffers`, not straight into the session buffers. This is
            // either a copy of the baseline or a fork of the live session buffers.
            stagedBuffers = bufferBaseline?.SnapshotForResult() ?? service._session.SourceBuffers.Fork();
            SourceFormProgramAccess.Require(service._menu, service._programs, license, module, definition.Table);
            prepared = service.PrepareScript(definition, action.Handler, license, null);
            // Assignment plans are resolved only for plain runs. Scanner and preview runs keep the
            // prepared script as it is.
            var assignment = scannerEntry is null && previewEntry is null
                ? SourceListAssignment.Resolve(definition, action, prepared, service._assignmentRules)
                : null;
            if (assignment is not null)
            {
                // An assignment works on selected record ids, so a request carrying source rows is
                // rejected with 422 before any assignment state is applied.
                if (request.SourceRows != null)
                    throw new ApiException(422, "list_row_action_adapter", "Przypisanie wymaga identyfikatorów zaznaczonych rekordów.");
                // The assignment plan replaces the prepared script, and its sources replace the
                // script hashes for the confirmation and continuation checks below. Assignments
                // need an administration identity with authorization, plus access to the lookup
                // table.
                prepared = assignment.Plan;
                assignmentSources = assignment.Sources;
                await service._session.RequireAdministrationIdentityAsync(
                    connection, transaction, info, token, requireAuthorization: true);
                SourceFormProgramAccess.Require(service._menu, service._programs, license, module, assignment.LookupTable);
                await service._session.RequireTableAllowedAsync(assignment.LookupTable, token, true);
            }
            // The source map that must match is the assignment sources when an assignment applies,
            // and the prepared script hashes otherwise.
            var sources = assignmentSources ?? prepared.SourceHashes;
            RequireConfirmationSources(confirmed, sources);
            // A scanner callback must still see the same script sources that were recorded with
            // its entry.
            if (scannerEntry is not null)
                SourceScannerCalls.RequireSameSources(scannerEntry.Sources, prepared.SourceHashes);
            // The preview must match in count and in every key's hash. For example, two sources in
            // both maps with one differing hash still fail with 409. The count check catches keys
            // that exist only in the preview owner.
            if (previewEntry is not null
                && (prepared.SourceHashes.Count != previewEntry.Owner.Sources.Count
                    || prepared.SourceHashes.Any(pair => previewEntry.Owner.Sources.GetValueOrDefault(pair.Key) != pair.Value)))
                throw new ApiException(409, "source_preview_changed", "Skrypt listy zmienił się od otwarcia podglądu.");
            // The same count-and-hash comparison guards a resumed continuation against `sources`.
            // Any change forces the user to reopen the option.
            if (continuation is not null
                && (sources.Count != continuation.Sources.Count
                    || sources.Any(pair => continuation.Sources.GetValueOrDefault(pair.Key) != pair.Value)))
                throw new ApiException(409, "list_source_changed", "Skrypt zmienił się od otwarcia okna wyboru. Otwórz opcję ponownie.");

            // A resumed run keeps its existing flow. A new flow takes its cancellation from the
            // thread window collector when one is bound, otherwise from the session. It also takes
            // a factory for new contexts and the number of answers already given.
            flow ??= new SourceListInputFlow(
                threadWindow?.Collector.Cancellation ?? service._session.SourceContinuationCancellation,
                cancellation => CreateContext(current, connection, transaction, info, cancellation),
                answers.Count);
            var context = flow.Context;
            // The host from a paused flow is remembered here. Further down, the freshly built host
            // only rebinds input into it, and the paused host stays in use.
            var pausedHost = continuation?.Flow == null ? null : context.Host as NavigationPascalHost;
            context.KsefBatch = IsKsefBatch(definition, action.Handler);
            context.SourceScannerTransport = scannerTransport;
            service._session.BindSourceListWindow(context, definition, threadWindow);
            // Host values are strings, so the licence developer flag is stored as "true" or
            // "false".
            context.HostValues["list:developer"] = license.Developer ? "true" : "false";
            // By default, script routine arguments are adapted for printing from the table and
            // selected ids. The mail blacklist branch later replaces this adapter.
            context.SourceArgumentAdapter = (unit, routine, args) =>
                NavigationPrintArguments.Adapt(definition.Table, request.SelectedIds, unit, routine, args);
            // Each specialised handler is created only when its own matcher accepts the
            // definition, handler or prepared script. Any that is null is skipped in every later
            // branch.
            var repair = NavigationWarehouseRepair.Matches(definition, action.Handler, prepared)
                ? new NavigationWarehouseRepair(context, request.SelectedIds)
                : null;
            var quickProduction = NavigationQuickProduction.Matches(prepared, action.Handler)
                ? new NavigationQuickProduction(context, prepared, action.Handler)
                : null;
            var pressImport = NavigationPressImport.IsAction(definition, action) ? NavigationPressImport.Bind(context, prepared, action.Handler) : null;
            var stockContract = NavigationStockDocument.Resolve(prepared, action.Handler);
            // A resumed stock draft is accepted only when the continuation also carries a flow and
            // the stock contract is unchanged. Otherwise the run fails with 409.
            if (continuation?.Stock is { } resumedStock
                && (continuation.Flow is null || stockContract != resumedStock.Contract))
                throw new ApiException(409, "list_input_profile_changed", "Zmienił się profil wznowionego szkicu.");
            // A resumed draft reuses its relation id, so restored rows and new writes share one
            // draft id.
            var stock = stockContract is null ? null : new NavigationStockDocument(context, connection, transaction, stockContract,
                continuation?.Stock?.RelationId);
            var stockDefaults = continuation?.Stock?.Defaults;
            FormOpenRequest? openRequested = null;
            // Stock documents need the form service, access to both parent and child tables, and a
            // transactional child table, all checked before anything is bound or written.
            if (stock != null)
            {
                if (service._formService == null) throw SourceDocumentDraft.Failure("Brak obsługi formularza dokumentu.");
                SourceFormProgramAccess.Require(service._menu, service._programs, license, module, stock.ParentTable, stock.ChildTable);
                await service._session.RequireTableAllowedAsync(stock.ChildTable, token, true);
                await FormService.RequireTransactionalTable(connection, transaction, info.Database, stock.ChildTable, token);
                stock.Bind();
                // The child table must hold no row for this draft id yet. `FOR UPDATE` locks any
                // row found, and an occupied range fails instead of mixing two drafts.
                await using (var existing = DatabaseSession.Command(connection, transaction,
                    $"SELECT id FROM {DatabaseSession.Identifier(stock.ChildTable)} WHERE id_dokumentu=@draft LIMIT 1 FOR UPDATE"))
                {
                    BusinessDb.AddWithValue(existing.Parameters, "@draft", stock.RelationId);
                    if (await existing.ExecuteScalarAsync(token) != null)
                        throw SourceDocumentDraft.Failure("Zakres szkicu jest zajęty. Ponów wystawienie dokumentu.");
                }
                // Draft writes start after this savepoint, so both the pause path and the
                // completion path can roll them back. A resumed draft is restored after the
                // savepoint so that its rows are discarded too.
                await using (var sp = DatabaseSession.Command(connection, transaction, "SAVEPOINT stock_document_draft"))
                {
                    await sp.ExecuteNonQueryAsync(token);
                    if (continuation?.Stock is { } restored)
                        await restored.RestoreAsync(stock, connection, transaction, info, token);
                }
            }
            if (quickProduction is not null)
            {
                // Quick production needs an administration identity but not authorization, and
                // checks access under the fixed module "10_produkcja".
                await service._session.RequireAdministrationIdentityAsync(
                    connection, transaction, info, token, requireAuthorization: false);
                SourceFormProgramAccess.Require(service._menu, service._programs, license,
                    "10_produkcja", NavigationQuickProduction.WriteTables);
                foreach (var table in NavigationQuickProduction.WriteTables)
                    await service._session.RequireTableAllowedAsync(table, token, true);
            }
            if (repair is not null)
            {
                // Warehouse repair checks access to a fixed set of warehouse tables under
                // "03_magazyn". Write permission is then checked table by table.
                SourceFormProgramAccess.Require(service._menu, service._programs, license, "03_magazyn",
                    "dk_dokumenty", "dk_dokumenty_pr", "dk_dokumenty_prp", "dk_magazyn");
                foreach (var table in NavigationWarehouseRepair.WriteTables)
                    await service._session.RequireTableAllowedAsync(table, token, true);
            }
            if (pressImport != null)
            {
                // Press import adds the production configuration table to its write tables and
                // locks the configuration before the script runs.
                await service._session.RequireAdministrationIdentityAsync(
                    connection, transaction, info, token, requireAuthorization: true);
                var tables = pressImport.WriteTables.Append("dk_prod_config").ToArray();
                SourceFormProgramAccess.Require(service._menu, service._programs, license, module, tables);
                foreach (var table in tables) await service._session.RequireTableAllowedAsync(table, token, true);
                await NavigationPressImport.LockConfigurationAsync(connection, transaction, token);
            }

            // Exactly one write validator is used. The first specialised handler present wins, in
            // the order press import, repair, quick production, stock, and otherwise the generic
            // script write policy applies.
            var scriptWrites = new SourceScriptWritePolicy(context, info.Database);
            Action<string> validateWrite = pressImport != null ? pressImport.ValidateWrite
                : repair != null ? repair.ValidateWrite
                : quickProduction != null ? quickProduction.ValidateWrite
                : stock != null ? stock.ValidateWrite
                : scriptWrites.Validate;
            Func<string, string>? readRepair = repair == null ? null : repair.Read;
            // The host gets the staged buffers, so script buffer writes stay off the session
            // buffers.
            var host = new NavigationPascalHost(
                context, connection, transaction, info, request.SelectedIds, true, token, answers,
                validateWrite, service._menu, license, readRepair, null, null, request.SourceRows, 200)
            {
                Buffers = stagedBuffers,
                HttpEffects = httpEffects,
                ReferenceImportAvailable = service._referenceImport != null,
                SourceModule = module,
            };
            host.ScriptWrites = scriptWrites;
            schema.Bind(host, flow, connection, transaction, info,
                name => BindSchemaAsync(name, host, license, connection, transaction, info, token), token, null);
            // Write batches are allowed only for generic runs. Every specialised handler keeps
            // single validated writes.
            host.Database.AllowWriteBatches = pressImport == null && repair == null &&
                                              quickProduction is null && stock is null;
            // The context must point at the host before selection, picker and print bindings run
            // scripts through it.
            context.Host = host;
            if (service._formService != null)
            {
                // Source selection gets an origin form named after the list and a JSON snapshot of
                // the request's identifying fields, so the selection can be tied back to this
                // invocation.
                var origin = new XmlForm($"{definition.Table}:{definition.Variant}", module, definition.Table, definition.Variant,
                    definition.Caption, Array.Empty<FormField>());
                var invocation = JsonSerializer.Serialize(new
                    { request.Key, request.SelectedIds, request.SourceRows, request.WindowInstance, request.ThreadWindow, request.ThreadScope });
                host.SourceSelection = (items, multiple, prompt) =>
                    SelectSource(origin, invocation, host, license, items, multiple, prompt, connection, transaction, info, token);
            }
            // Offer numbers must be 1 to 20 ASCII digits with no leading zero, so "0123" and "12a"
            // fail. `HashSet.Add` counts only new numbers: repeats are free, and the ninth
            // distinct number throws.
            if (showAllegroOffers && service._allegro != null) host.ShowAllegroOffer = number =>
            {
                if (number.Length is < 1 or > 20 || number[0] == '0' || !number.All(char.IsAsciiDigit))
                    throw new ApiException(422, "allegro_offer_number", "Zaznaczony wiersz zawiera nieprawidłowy numer oferty Allegro.");
                if (allegroOffers.Add(number) && allegroOffers.Count > 8)
                    throw new ApiException(422, "allegro_offer_limit", "Wybierz do ośmiu różnych ofert do otwarcia.");
            };
            // With an assignment, the picker and the selected-row writes are limited to the
            // assignment's fields on the selected ids.
            if (assignment is not null)
            {
                host.AssignmentPicker = (items, prompt) => PickAssignment(assignment, host, license, items, prompt);
                host.SelectedWrites = new SourceSelectedRowsWritePolicy(
                    definition.Table, request.SelectedIds, assignment.Fields, "id", Developer: false, ProgramSettings: false);
            }
            else if (service._formService != null
                && service._config != null
                && module == "04_faktury"
                && definition.Table == "dk_faktury"
                && action.Handler.Equals("PrzypiszDOInnegoMagazynu", StringComparison.OrdinalIgnoreCase))
            {
                // The invoice warehouse reassignment reads its confirmation setting from the
                // list's variant config and uses its own picker.
                var confirmation = service._config.Get(module, $"dk_faktury:{definition.Variant}");
                host.AssignmentPicker = (items, prompt) => AssignToOtherWarehouse(confirmation, host, license, items, prompt);
            }
            // The blacklist binding receives whether LoginUserStatus is 0. It also takes over the
            // routine argument adapter that was set earlier.
            if (mailBlacklist)
            {
                SourceFormProgramAccess.Require(service._menu, service._programs, license, module, "dk_blacklist", "dk_mailbox");
                host.Database.BindSourceMailBlacklist(request.SelectedIds,
                    Convert.ToDecimal(host.Invoke("LoginUserStatus", Array.Empty<object?>())) == 0);
                context.SourceArgumentAdapter = host.Database.BlacklistRoutineArguments;
            }
            // Cells are bound by source row keys when source rows were sent, and by selected ids
            // otherwise.
            service._session.BindSourceListCells(
                host, definition, threadWindow, request.SourceRows?.Select(row => row.Key).ToArray() ?? request.SelectedIds, request.CellPages,
                currentCellColumns, allowedCellColumns,
                request.FirstCellPage, authorizeFirst);
            // Without group state the script reads an empty string.
            host.ReadSelectedGroups = () => selectedGroupState is null ? "" :
                SourceSelectedGroups.Format(selectedGroupState.Groups, selectedGroupIds);
            // A fresh run starts the dialog counter at 0, and a resumed flow starts it at the
            // number of dialogs so far. The check after the script requires it to equal
            // `dialogs.Count`.
            dialogIndex = continuation?.Flow == null ? 0 : dialogs.Count;
            host.OpenRecordForm = items => OpenRecordAsync(items, host, license, connection, transaction, info, token);
            // Generic runs get menu-field write permission on the selected rows only when config
            // is available. An earlier assignment policy is never overwritten here.
            if (assignment is null && repair is null && quickProduction is null && stock is null && pressImport is null && service._config != null)
                host.SelectedWrites = new SourceSelectedRowsWritePolicy(
                    definition.Table, request.SelectedIds, service.SelectedMenuFields(definition, license), "id", Developer: false, ProgramSettings: false);
            // Copy state is reset on every run. Copy binding needs a selected-writes policy and is
            // skipped for assignments.
            copies = null;
            copyAudit = null;
            if (assignment is null)
            {
                copyWrites = host.SelectedWrites;
                if (copyWrites != null)
                    host.BindCopies((table, id) => CopyRecord(table, id, host, license, connection, transaction, info, token));
            }
            if (stock != null)
                host.OpenVirtualForm = items => OpenDocumentDraftAsync(
                    items, stock, stockDefaults, host, license, current, connection, transaction, info, token);
            host.BindSelectionProjection(definition, "id", null, null);
            // Database variables are populated only when the prepared script uses static keys or
            // needs dynamic ones.
            if (prepared.DatabaseVariableKeys.Count > 0 || prepared.RequiresDynamicDatabaseVariables) host.PopulateSourceVariables();
            // Input files resolve only within this run's file session and scope.
            host.InputFileExists = path => service._listFiles.Exists(
                fileSession, scope, path);
            host.ReadInputFile = path => service._listFiles.Read(
                fileSession, scope, path);
            SourceImageImport? imageImport = null;
            if (files.Count > 0)
            {
                // Image import needs a resolvable XML form for the list. The list must allow "add"
                // and the form's "ok" button must be visible and enabled, otherwise it fails with
                // 403.
                var form = service._config?.ResolveNavigationForm(
                    module, definition.Table, $"{definition.Table}:{definition.Variant}", candidate => CanImportInto(candidate, license))
                    ?? throw new ApiException(422, "source_image_import", "Brak formularza XML bieżącej listy.");
                SourceRecordForms.RequireSource(form, service._config.ReadConfig(form.Module));
                if (!definition.Actions.Contains("add", StringComparer.Ordinal)
                    || form.StandardButtons.Any(button =>
                        button.Name == "ok" && (button.Hidden || !button.Enabled)))
                    throw new ApiException(403, "source_image_import",
                        "Bieżąca lista lub formularz wyłącza dodawanie.");
                SourceFormProgramAccess.Require(service._menu, service._programs, license, form.Module, form.Table);
                await service._session.RequireImageImportAsync(connection, transaction, info, form, token);
                // The audit and actor are captured before the import is bound, so each imported
                // image is recorded against them.
                var importAudit = await LegacyRecordAudit.CaptureAsync(
                    connection, transaction, info.Database, true, token);
                var importActor = service._session.AdministrationUser
                    ?? throw new ApiException(403, "source_image_import", "Brak tożsamości do dziennika importu.");
                imageImport = new SourceImageImport(
                    form,
                    scope.UserId,
                    context.LocalNow,
                    files,
                    path => service._listFiles.Read(
                        fileSession, scope, path),
                    () => CheckImageImport(host, token),
                    id => RecordImportedImage(form, importAudit, importActor, id, current, connection, transaction, info, token));
                host.BindImageImport(imageImport);
            }
            if (service._config != null && service._reports != null)
            {
                var printForm = service._config.ResolveNavigationForm(
                    module, definition.Table, $"{definition.Table}:{definition.Variant}", candidate => CanPrintFrom(candidate, license));
                // An interactive preview needs scanner transport, a thread window and a licence
                // that is not read-only. Without a print form it falls back to an information-only
                // form.
                var interactivePreview = scannerTransport && threadWindow != null && !license.ReadOnly;
                if (printForm != null || interactivePreview)
                {
                    var config = printForm ?? new XmlForm("information", module, definition.Table, "List", definition.Caption, Array.Empty<FormField>());
                    print = new SourcePrintHost(
                        service._config,
                        config,
                        new PascalDatabaseHost(connection, transaction, info, context, false, token) { HttpEffects = httpEffects },
                        context, service._menu, service._printing)
                    {
                        CollectListPreviews = true,
                        InteractivePreview = interactivePreview,
                        InformationListOnly = printForm == null,
                    };
                    print.RequirePrint = () => RequirePrint(printForm, license);
                    host.Printing = print;
                }
            }
            // Repair arguments are bound only after the host is fully assembled.
            repair?.BindArguments();
            // On resume, printing continues from the paused host's printer and the paused host
            // takes over the new input bindings. From here on, `host` is the paused one.
            if (pausedHost != null)
            {
                print?.ContinueListFrom(pausedHost.Printing);
                pausedHost.RebindInput(host);
                host = pausedHost;
                context.Host = host;
            }
            // `AsyncInvoke` is assigned after the possible host swap, so it uses the host that
            // actually runs the script.
            context.AsyncInvoke = (name, args) => InvokeAsync(name, args, host, license, connection, transaction, info, token);
            // The current "tpl" buffer is saved and put back in the `finally` block, so a run
            // never leaves its own template behind. A resumed flow gets its stored template back
            // first.
            var pausedTemplate = host.Buffers.GetNamed("tpl");
            if (continuation?.Flow != null && flow.Template != null)
                host.Buffers.SetNamed("tpl", flow.Template);
            try
            {
                // Warehouse repair runs only when LoginUserStatus is 0, checked before the script
                // starts.
                if (repair != null && Convert.ToDecimal(host.Invoke("LoginUserStatus", Array.Empty<object?>()), CultureInfo.InvariantCulture) != 0)
                    throw new ApiException(403, "warehouse_repair_role", "Odbudowa dokumentów magazynowych wymaga uprawnień administratora.");
                // The request token cancels the flow only while this request is being served.
                using (flow.BindRequestCancellation(token))
                {
                    NavigationInput? pending;
                    using (OperationTrace.Measure("pascal.list-active"))
                    {
                        if (continuation?.Flow == null)
                            flow.Start(() => EvaluateAsync(host, license, connection, transaction, info, token));
                        else
                        {
                            // Settings and reference-data answers require settings access. A
                            // record-dialog answer must come from the right record window, and the
                            // last dialog result is applied to the buffers before the flow resumes
                            // with its record id.
                            if (continuation.InputKind is "settings" or "reference-data")
                                host.RequireSettingsAccess();
                            if (continuation.InputKind == "record-dialog")
                            {
                                if (recordContinuation is null)
                                    throw new ApiException(409, "list_dialog_scope", "Wynik musi pochodzić z właściwego okna rekordu.");
                                dialogs[^1].Result.Apply(host.Buffers);
                                flow.ResumeRecord(dialogs[^1].Result.RecordId);
                            }
                            else if (continuation.InputKind == "reference-data")
                                flow.ResumeReference(referenceReply.Failure);
                            else flow.Resume(request.Answer);
                        }
                        // A non-null `pending` means the script stopped at an input boundary, and
                        // null means it ran to completion.
                        pending = await flow.UntilBoundaryAsync();
                    }
                    // The blacklist and native database work must be complete whether the run
                    // pauses or completes.
                    host.Database.RequireCompletedMailBlacklist();
                    if (pending != null)
                    {
                        FormService.RequireCompletedNativeDatabase(context);
                        NavigationStockSnapshot? stockAfter = null;
                        // Before pausing, the draft is captured as a snapshot and its rows are
                        // rolled back. The snapshot is what the resumed run restores after the
                        // savepoint.
                        if (stock != null)
                        {
                            stockAfter = await NavigationStockSnapshot.CaptureAsync(stock, connection, transaction, info, stockDefaults, token);
                            await using (var sp = DatabaseSession.Command(connection, transaction, "ROLLBACK TO SAVEPOINT stock_document_draft"))
                                await sp.ExecuteNonQueryAsync(token);
                        }
                        // Tokens and the answer are cleared from the stored request so the resumed
                        // request supplies its own. Record dialogs expire after 30 minutes and
                        // other inputs after 5.
                        var pausedRequest = request with { InputToken = null, Answer = null, DialogToken = null };
                        var paused = new Pending(pausedRequest, definition, scope, sources, answers.ToArray(),
                            DateTimeOffset.UtcNow.AddMinutes(pending.Kind == "record-dialog" ? 30 : 5))
                        {
                            Flow = flow,
                            Schema = schema,
                            Stock = stockAfter,
                            FileSession = fileSession,
                            Files = files,
                            InputKind = pending.Kind,
                            HttpEffects = httpEffects,
                            Dialogs = dialogs,
                            ThreadWindowBinding = threadWindow?.Token,
                        };
                        // The flow keeps the script's template before the `finally` block restores
                        // the earlier one.
                        flow.Template = host.Buffers.GetNamed("tpl");
                        // A record dialog is stored in `pausedRecord` without an issued token.
                        // Every other input kind is issued a token, and reference-data and
                        // schema-rebuild inputs also get their work objects.
                        if (pending.Kind == "record-dialog")
                        {
                            pausedRecord = paused;
                            return new NavigationContextResult(false, false, Array.Empty<PascalMessage>(), null, null);
                        }
                        issuedFlowToken = service.IssueInput(paused);
                        return new NavigationContextResult(false, false, Array.Empty<PascalMessage>(), pending, issuedFlowToken)
                        {
                            ReferenceWork = pending.Kind == "reference-data"
                                ? new SourceReferenceListWork(service._session.ReferenceImportScope(info), issuedFlowToken) : null,
                            SchemaWork = pending.Kind == "schema-rebuild"
                                ? new SourceMenuSchemaWork(issuedFlowToken, schema) : null,
                        };
                    }
                }
                // At completion the dialog counter must have reached `dialogs.Count`, otherwise
                // the run fails with 409.
                if (dialogIndex != dialogs.Count)
                    throw new ApiException(409, "list_dialog_changed", "Funkcja nie wykorzystała wyniku otwartego rekordu.");
                imageImport?.Complete();
                // A rollback requested by the script turns into an abort failure before any
                // audits, drafts or previews are produced.
                if (context.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
                    throw PascalDatabaseHost.SourceAbortFailure(context);
                // Each copy created by the script is audited as an insert into the list table
                // under its variant.
                if (copies != null)
                    foreach (var id in copies.Created)
                        await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database,
                            copyAudit, service._session.AdministrationUser, current.BranchId, definition.Table,
                            id.ToString(CultureInfo.InvariantCulture), definition.Variant, true, false, token);
                if (stock != null)
                {
                    // A draft is captured only when stock defaults exist. The rows are always
                    // rolled back, and the captured draft is then issued through the form service
                    // as a form to open.
                    var draft = stockDefaults == null ? null : await SourceDocumentDraft.CaptureAsync(
                        connection, transaction, info, stock.RelationId, token, stock.ParentTable, stock.Variant, false);
                    await using (var sp = DatabaseSession.Command(connection, transaction, "ROLLBACK TO SAVEPOINT stock_document_draft"))
                    {
                        await sp.ExecuteNonQueryAsync(token);
                        if (draft != null)
                            openRequested = service._formService!.IssueDocumentDraft(
                                current, module, draft, stockDefaults, connection, transaction, info, license, token);
                    }
                }
                // Every list preview call gets its arguments filled from the prepared script.
                print?.PreparePreview();
                if (print != null)
                    foreach (var call in print.ListPreviewCalls)
                        SourceListInvocation.PreviewArguments(prepared, call);
                // Scanner calls are taken out of the context. Each one needs a callback route, and
                // the list script must provide a scanner callback.
                scanners = SourceScannerCalls.Take(context);
                if (scanners.Count != 0)
                {
                    foreach (var call in scanners)
                        SourceScannerCalls.RequireCallbackRoute(call);
                    RequireListScannerCallback(prepared);
                }
                if (host.Database.SourceMailBlacklistChanged)
                    context.Messages.Add(new PascalMessage("info", "Zaktualizowano czarną listę nadawców."));
                if (showAllegroOffers && allegroOffers.Count == 0)
                    context.Messages.Add(new PascalMessage("info", "Zaznaczone rekordy nie mają numerów ofert Allegro."));
                // The list refreshes when the host asked for it, after any warehouse repair, or
                // when the blacklist changed.
                var result = new NavigationContextResult(true,
                    host.Refresh || repair != null || host.Database.SourceMailBlacklistChanged,
                    context.Messages.ToArray(), null, null)
                {
                    OpenRequested = openRequested,
                    NotificationsRevision = SourceNotificationRefresh.Read(context),
                    MailUnreadRevision = SourceMailUnreadRefresh.Read(context),
                    PrintPreviewClose = context.HostValues.GetValueOrDefault("ui:PrintPreviewClose"),
                    RequiredFieldPreference = context.HostValues.GetValueOrDefault("ui:RequiredFieldPreference"),
                    OpenSupportToken = SourceSupportOpen.Read(context),
                };
                var applicationUpdates = SourceApplicationUpdates.Read(context);
                // An empty update list is returned as null.
                result.ApplicationUpdates = applicationUpdates is { Count: > 0 } ? applicationUpdates : null;
                result.OpenMessageToken = SourceMessageOpen.Read(context);
                result.ComposeMessageToken = SourceMessageOpen.ReadCompose(context);
                result.RefreshNoModal = SourceNoModalRefresh.Read(context);
                result.RefreshLists = SourceNamedListRefresh.Read(context);
                // Only host effects whose keys start with "export:" reach the result.
                result.ExportEffects = FormHostEffects.Project(context, true)
                    .Where(p => p.Key.StartsWith("export:", StringComparison.Ordinal))
                    .ToDictionary(p => p.Key, p => p.Value);
                // The clipboard is returned only when a revision was set, and then only its text
                // and revision entries.
                result.Clipboard = context.HostValues.ContainsKey("clipboard:Revision")
                    ? context.HostValues.Where(p => p.Key is "clipboard:Text" or "clipboard:Revision")
                        .ToDictionary(p => p.Key, p => p.Value)
                    : null;
                return result;
            }
            finally
            {
                // This runs on every exit, including the pause returns, and puts back the template
                // that was in place before this run.
                host.Buffers.SetNamed("tpl", pausedTemplate);
            }
        }
    }
}
