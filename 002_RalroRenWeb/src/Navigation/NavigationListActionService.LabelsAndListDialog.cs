/*
 * Handles three list context-menu branches: label printing, a confirmed Google contacts sync run,
 * and opening a one-off record dialog. LabelsAsync checks the request and the list, then reads
 * through database.LabelReadAsync with a callback that binds records and builds a print host. The
 * print host and applied layout are captured in locals, so they can be published to the job store
 * after the read returns. ExecuteActionAsync needs two calls: the first issues a pending token,
 * and the second returns that token with an answer. PrepareListDialogAsync holds a dialog slot
 * only while its dialog stays registered.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using ModelContextProtocol.Server;
using System.Data;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Navigation;

/// <summary> Ogólne gałęzie menu kontekstowego listy Delphi. </summary>
public sealed partial class NavigationListActionService
{
    public async Task<NavigationLabelsResult> LabelsAsync(
        NavigationLabelsRequest request, string module, FormCatalog forms,
        string menu, string item, PrintJobStore jobs, CancellationToken ct)
    {
        ValidateLabels(request); var sourceRows = request.SourceRows == null ? null : SourceListRow.Copy(request.SourceRows, request.SelectedIds, 200);
        var list = catalog.GetCurrent(module, menu, item);
        // SingleOrDefault throws if more than one visible label branch exists. When there is none,
        // the result is a 404.
        var action = list.ContextMenu.SingleOrDefault(x => x.LabelBranch && x.Visible)
            ?? throw new ApiException(404, "labels_missing", "Lista nie definiuje wydruku etykiet.");
        // This check runs before the list-support check, so a design or custom-layout request
        // against a source-preview action fails with address_layout_source_hook even on an
        // unsupported list.
        if (action.LabelSourcePreview && (request.Design || request.Layout != null))
            throw new ApiException(422, "address_layout_source_hook",
                "Źródłowy skrypt przygotowuje własny wydruk etykiet. Otwórz jego podgląd z menu listy.");
        if (!list.Supported || list.Table == null || list.NavigateOnly)
            throw new ApiException(422, "labels_list", list.UnsupportedReason ?? "Wybierz obsługiwaną listę.");
        var scope = FormSessionScope.From(await database.GetStatusAsync(ct), module, $"{menu}/{item}", "List");
        // Both locals are assigned inside the read callback and read after it returns. When
        // several previews or documents are looped, the last assignment wins.
        SourcePrintHost? print = null;
        PrintJobDefinition? appliedLayout = null;
        var result = await database.LabelReadAsync(list, action, request.SelectedIds, sourceRows, request.Panels, scope, (c, t, _, actor, _) =>
        {
            // A non-null schema switches the whole callback to the library address-label path. It
            // is only derived when the list itself has LabelSourcePreview set.
            var schema = list.LabelSourcePreview ? DelphiPascalScriptCatalog.EffectiveSchema(list.LabelSourceScript) : null;
            string? table = null;
            IReadOnlyList<SourceAddressLayoutField> mapped = Array.Empty<SourceAddressLayoutField>();
            if (schema != null && list.Keys.Count != 1) throw new ApiException(
                422, "address_layout_key", "Podgląd etykiety biblioteki wymaga jednego klucza rekordu.");
            if (schema != null)
            {
                // The format comparison is ordinal and case-sensitive, so only the exact string
                // "armex" passes.
                if (request.Design || request.Layout != null || request.Format != "armex") throw new ApiException(
                    422, "invalid_address_layout_format", "Uzupełnienie etykiety biblioteki wybiera gotowy Armex.");
                table = Identifier(list.BaseTables.SingleOrDefault(x => x.Primary)?.Table ?? list.Table!, 128);
                mapped = SourceAddressLayoutField.Validated(request.Fields?.Select(x => new SourceAddressLayoutField
                {
                    Name = x.Name, DataType = x.DataType, Length = x.Length, Align = "left", Language = request.Language
                }));
                // The stored "Etykiety adresowe" layout must come from the same script and carry
                // content equal to the schema; otherwise the result is a 409. Its PrintThresholds
                // and PrinterName are used later.
                appliedLayout = ValidatedCustomLayout(_warehouseSettings.CurrentData("Etykiety adresowe"));
                if (appliedLayout.SourceId != list.LabelSourceScript || !EqualVariant(appliedLayout.Content, schema))
                    throw new ApiException(409, "address_layout_other_script",
                        "Ekran etykiety biblioteki przypisany do innego Pascala nie trafia do tego wydruku.");
            }
            else if (request.Layout != null) throw new ApiException(422, "invalid_layout_source",
                "Własny schemat etykiety ma zastosowanie tylko w źródłowych podglądach.");
            // Records are bound on both paths. The result is only surfaced as
            // SourcePrintApprovalRequired when the action has LabelSourcePreview.
            var boundRecords = BindSourcePrintRecords(c, t, table, request.Format, mapped, appliedLayout?.PrintThresholds, actor);
            foreach (var source in action.SourcePrintPreviews)
            {
                // Shared must be exactly true, so a null value is treated as not shared.
                if (source.Shared != true) throw new ApiException(422, "print_preview_not_shared",
                    "Event etykiet udostępnia tylko uprzednio wspólnie zatwierdzony wydruk.");
                var binding = ReferenceEquals(schema, null)
                    ? SourcePrintHost.BindingKind.Records
                    : SourcePrintHost.BindingKind.AddressLabels;
                print = SourcePrint(source, list.Module, action.Branch, null, binding, "labels");
            }
            foreach (var document in action.ArmexDocuments)
            {
                if (document.Shared != true) throw new ApiException(422, "print_preview_not_shared",
                    "Event etykiet udostępnia tylko uprzednio zatwierdzoną wydrukówkę.");
                if (schema != null)
                {
                    var contract = SourcePrintArmexFields.Validated(document.Fields);
                    // The document's field contract must have exactly one translatable field, and
                    // its name must be "Adres" with exact case.
                    if (contract.Translatable?.Count!=1 || !string.Equals(contract.Translatable[0].Name,"Adres",StringComparison.Ordinal))
                        throw new ApiException(422,"invalid_address_armex",
                            "Etykieta biblioteki wymaga wspólnego pola tłumaczenia Adres.");
                    var bound = BindArmexPrintRecords(c,t,table,request.Format,mapped,appliedLayout!.PrintThresholds,
                        "Etykieta drukarki ARMEX zawiera więcej niż jeden rekord.");
                    var rows=new ArrayList();
                    foreach(var source in bound.Sources)
                    {
                        // Each bound row is expanded into one row per label. For example,
                        // QuantityMLabel "3" yields three rows with WaPosition "1", "2" and "3",
                        // all with QuantityLabel "(3)". A zero, negative or null quantity converts
                        // to a value below 1 and the row is skipped.
                        var total = Convert.ToInt64(source["QuantityMLabel"],CultureInfo.InvariantCulture);
                        if (total < 1) continue;
                        source["Locale"]=DelphiArmexWorkbook.Locale(request.Language);
                        source["QuantityLabel"]=$"({total})"; source["QuantitySuffixLabel"]="";
                        // piece is reused for every position, but each added row is a fresh
                        // case-insensitive copy, so rows do not share their WaPosition value.
                        var piece=new Dictionary<string,string?>(source,StringComparer.OrdinalIgnoreCase);
                        for(var was=1;was<=total;was++)
                        {
                            piece["WaPosition"]=was.ToString(CultureInfo.InvariantCulture);
                            rows.Add(new Dictionary<string,string?>(piece,StringComparer.OrdinalIgnoreCase));
                        }
                    }
                    // If every selected record had a non-positive quantity, no label rows exist
                    // and the request fails.
                    if(rows.Count==0) throw new ApiException(422,"no_positive_quantity",
                        "Wybrane rekordy nie mają dodatniej globalnej ilości etykiet.");
                    var register=SourcePrintDatabaseRegister.SharedFrom(document.Source,scope.Database);
                    var boundRows=SourcePrintRecordSet.OfValues(register,register.HeaderRow,rows,bound.Key);
                    // The branch is suffixed with ":armex". The continue skips both the
                    // dedicated-format rejection and the plain record binding below.
                    print=SourcePrint(document,list.Module,$"{action.Branch}:armex",boundRows,
                        SourcePrintHost.BindingKind.Records,"labels",bound.Key,appliedLayout);
                    continue;
                }
                // Here "dedicated" is matched case-insensitively, and it is rejected for ordinary
                // Armex documents.
                if (string.Equals(request.Format,"dedicated",StringComparison.OrdinalIgnoreCase))
                    throw new ApiException(422,"dedicated_not_armex",
                        "Etykieta drukarki dedykowanej używa prawdziwego szablonu dokumentu ARMEX (.Prn) z dużymi, InDesign metadata, nie etykiety adresowej §55.");
                print = SourcePrint(document, list.Module, action.Branch, null,
                    SourcePrintHost.BindingKind.Records, "labels");
            }
            // Only source-preview actions return a result object from the callback; for the others
            // the callback returns null.
            return action.LabelSourcePreview ? Task.FromResult(new NavigationLabelsResult
                { SourcePrintApprovalRequired = boundRecords })
                : (Task<NavigationLabelsResult>?)null;
        }, ct);
        // Page size comes from the request width and height when the format is exactly "dedicated"
        // (case-sensitive). Otherwise it is 210 by 297 when an address layout was applied, and
        // null by null when none was. For example, "armex" with a layout gives 210 and 297.
        var printDocument = print == null ? null : print.Publish(jobs,
            request.Format == "dedicated" ? request.Width : appliedLayout == null ? null : 210,
            request.Format == "dedicated" ? request.Height : appliedLayout == null ? null : 297,
            rawContent: null);
        // The layout's printer is attached only when a document was published and an address
        // layout was applied.
        if (printDocument != null && appliedLayout != null)
            jobs.SetPreferredPrinter(printDocument.JobId, appliedLayout.PrinterName);
        return result with { PrintDocument = printDocument };
    }

    /// <summary>
    /// Runs a Google contacts sync behind a confirmation round trip. It is cancelled by the
    /// caller's token or by either the thread window's collector or the database continuation
    /// token.
    /// </summary>
    internal async Task<NavigationContextResult> ExecuteActionAsync(NavigationContextAction action,
        NavigationItem list, Func<NavigationItem> current, string module, FormCatalog forms,
        SourceThreadListWindow? window, NavigationContextRequest request, FormSessionScope scope,
        CancellationToken ct)
    {
        if (googleContacts == null) throw GoogleContactsListHost.Invalid();
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, window?.Collector.Cancellation
            ?? database.SourceContinuationCancellation);
        var operationCt = cancellation.Token;
        Pending? confirmed = null;
        if (request.InputToken is string token)
        {
            // A token must name a pending GoogleContactsRun input, and the answer must be exactly
            // "6" or "7". An answer sent without a token is rejected the same way.
            if (!_pending.TryGetValue(token, out var pending) || pending.InputKind != PendingInputKind.GoogleContactsRun
                || request.Answer is not ("6" or "7"))
                throw InvalidConfirmation();
            confirmed = TakeActionConfirmation(token, pending, list, request, scope, window?.Token);
            // Answer "7" cancels after the pending entry has gone through TakeActionConfirmation,
            // so that token cannot be answered again.
            if (request.Answer == "7") return new(true, false, Array.Empty<PascalMessage>())
            { Cancelled = true };
        }
        else if (request.Answer != null) throw InvalidConfirmation();
        // The license and program access checks run on both calls, not only on the first.
        var license = await licenses.StatusAsync(operationCt);
        SourceFormProgramAccess.Require(configuration, programs, license, list.Module, [list.Table!]);
        var source = list.ListScripts[0];
        PascalPreparedScript prepareScript() => startup.PrepareList(source.Module, source.File);
        var plan = prepareScript();
        if (!plan.Analysis.IsSupported) throw new PascalRuntimeException(plan.Analysis.Diagnostics);
        // The script hashes stored in the Pending when the token was issued are checked against
        // the freshly prepared plan.
        RequireConfirmationSources(confirmed, plan.SourceHashes);
        await database.AdministrationQueryAsync(null, async (c, t, _, _) =>
        {
            await using var query = c.CreateCommand();
            query.Transaction = t;
            // The contact table queried depends on the list's sync profile: warehouse or operator.
            query.CommandText = "SELECT 1 FROM " + (list.GoogleContactsSync!.Profile == GoogleContactsSyncProfile.Warehouse
                    ? "__meteoryt_magazyn_google_kontakt" : "__meteoryt_operat_google_kontakt") + " WHERE ROWNUM < 2";
            var value = await query.ExecuteScalarAsync(ct);
            return value is decimal number && number == 1;
        }, operationCt);
        // The first call stops here, issuing a ten-minute GoogleContactsRun token bound to the
        // thread window and asking the client to open the sync screen.
        if (confirmed == null)
            return new(false, false, Array.Empty<PascalMessage>(), null,
                IssueInput(new Pending(request, list, scope, plan.SourceHashes, Array.Empty<string>(),
                    DateTimeOffset.UtcNow.AddMinutes(10)) { InputKind = PendingInputKind.GoogleContactsRun, ThreadWindowBinding = window?.Token }))
            {
                OpenGoogleContactsSync = true
            };
        // The pending command input is cleared before the run and is also passed to RunAsync as a
        // callback.
        confirmed.ClearCommandInput();
        var result = await googleContacts.RunAsync(scope, operationCt, confirmed.ClearCommandInput);
        // The second flag is true when anything was added or updated locally. The message is a
        // warning when any conflicts occurred.
        return new(true, result.Added + result.Updated > 0,
            new[] { new PascalMessage(result.Conflicts > 0 ? "warning" : "success",
                $"Kontakty Google. Dodano {result.Added}, zaktualizowano lokalnie {result.Updated}, wysłano {result.Exported}, potwierdzono {result.Confirmed}, konflikty {result.Conflicts}, odłączono {result.Disconnected}.") });
    }

    private async Task<NavigationContextResult> PrepareListDialogAsync(
        Pending pending, IReadOnlyList<string> arguments,
        SourceRuntimeBuffers? initialBuffers, CancellationToken ct)
    {
        if (forms == null) throw new ApiException(422,"list_dialog_host","Okno listy wymaga hosta formularzy.");
        // The per-pending limit of 8 is checked first, so an over-limit call never takes a slot.
        // Wait(0) fails immediately instead of queueing when no slot is free.
        if (pending.Dialogs.Count >= 8 || !_recordDialogSlots.Wait(0)) throw new ApiException(
            429,"list_dialog_limit","Zamknij wcześniejsze okna listy.");
        FormService.ListVirtualDialog? dialog = null;
        var inserted = false;
        try
        {
            // Cancellation is checked before and after opening, so a flow cancelled while the
            // dialog was opening does not register it.
            pending.Flow?.Context.Cancellation.ThrowIfCancellationRequested();
            var operation = pending.Flow?.Context.Cancellation ?? database.SourceContinuationCancellation;
            // Only when the first argument is "dk_zmiana_opiekun" is a contract owner write
            // attached to the dialog.
            var contractWrite = arguments.FirstOrDefault() == "dk_zmiana_opiekun" ? ContractOwnerWrite(pending, operation) : null;
            dialog = await forms.OpenListRecordDialogAsync(pending.Scope, arguments, initialBuffers,
                ct,operation,contractWrite);
            pending.Flow?.Context.Cancellation.ThrowIfCancellationRequested();
            // A duplicate dialog token makes TryAdd fail, which results in a 409.
            inserted = _recordDialogs.TryAdd(dialog.Token, new RecordDialogPending(
                pending,arguments.ToArray(),dialog.Command));
            if (!inserted) throw new ApiException(
                409,"list_dialog_prepare_failed","Nie udało się przygotować jednorazowego okna rekordu.");
            return new(false,false,Array.Empty<PascalMessage>())
            { OpenRequested = dialog.Command, DialogToken = dialog.Token };
        }
        finally
        {
            // When registration did not happen, any opened dialog is revoked and the slot is
            // released. After a successful registration the slot stays taken.
            if (!inserted)
            {
                if (dialog!=null) forms.RevokeListRecordDialog(dialog.Token,dialog.Command);
                _recordDialogSlots.Release();
            }
        }
    }

    private enum RefreshPolicy
    {
        Warehouse,
        Planner,
        Contracts
    }
}
