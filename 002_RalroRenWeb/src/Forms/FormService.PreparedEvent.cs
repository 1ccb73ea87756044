/*
 * Runs one prepared form event by trying a fixed sequence of special cases, where the first match
 * does its work and, in almost every case, returns. The connection, transaction, info and
 * cancellation token come from output.connection, and the form state comes from its run. Branches
 * that open another form set form.openRequested and copy it to flow.TerminalOpen, so both hold the
 * same command. Each action they take is recorded in form.runs as a HookRun. If no special case
 * matches, every hook is run against every prepared script, and on native hosts any matching XML
 * save event runs afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class PreparedEventRun
    {
        /// <summary>
        /// Branch order is significant: an event that fits more than one case is handled only by
        /// the first. The one exception is the manual correction basis, which can fall through when
        /// its result is the default value.
        /// </summary>
        internal async Task RunPreparedEventAsync()
        {
            var run = output.connection;
            var form = run.run;
            FormService service = form.service;
            // Created before the branches because the name-swap branch passes it to
            // ContactNameSwap as its action, and the final XML save-event step fills its xmlAction
            // and uses it to match events.
            var saveEvent = new SqlActionMatch();
            saveEvent.parent = this;

            // Rows are reread and the restore button is dropped from the context only when the
            // restore call returns true. The event ends here either way.
            if (form.eventPlan.NativeHandler == RestoreFinalCorrectionHandler)
            {
                if (await service.RestoreDetachedFinalCorrectionAsync(
                    form.lease, form.context, storedBefore, form.selection,
                    run.c, run.tx, run.info, form.license, run.token))
                {
                    form.savedCorrectionRows = await InvoiceChildService.ReadSavedRowsAsync(
                        run.c, run.tx, run.info, form.id, false, run.token);
                    form.context.Buttons.RemoveAll(button => button.Name == RestoreFinalCorrectionButton);
                    form.context.Messages.Add(new PascalMessage("success", "Przywrócono powiązanie korekty z fakturą końcową.", null, null, null));
                }
                return;
            }

            // A Restored result rereads the saved correction rows and adds a success message. Any
            // non-default result ends the event, while the default result lets the later branches
            // handle it.
            if (form.manualInvoiceCorrectionBasis is not null)
            {
                ManualCorrectionBasisResult basis = await service.HandleManualInvoiceCorrectionBasisAsync(
                    form.lease, form.manualInvoiceCorrectionBasis,
                    storedBefore, form.selection,
                    run.c, run.tx, run.info, form.license, run.token);
                if (basis == ManualCorrectionBasisResult.Restored)
                {
                    form.savedCorrectionRows = await InvoiceChildService.ReadSavedRowsAsync(
                        run.c, run.tx, run.info, form.id, false, run.token);
                    form.context.Messages.Add(new PascalMessage("success", "Przywrócono powiązanie korekty z zaliczką zakupu.", null, null, null));
                }
                if (basis != default(ManualCorrectionBasisResult)) return;
            }

            // Binds the context to the plan's hooks when the plan marks its native arguments as
            // empty.
            if (form.eventPlan.EmptyNativeArguments)
                NativeEmptyHookArguments.Bind(form.context, form.eventPlan.Hooks);

            // Only native hosts report a changed field, so on other hosts the source-specific date
            // rules never run. On native hosts they run only for change events or events with no
            // kind.
            string? changedField = form.lease.Plan.NativeHost ? form.request.Field : null;
            if (changedField is not null && form.request.EventKind is null or "change")
                SourceSpecificDates.Apply(form.lease.Plan.Form, form.context, changedField);

            // Both names are read before ApplyBulk, with an empty string when a value is missing,
            // so SwapNames works on the values as they stood when the event began.
            if (form.eventPlan.SwapReservationName)
            {
                var swap = new ContactNameSwap();
                swap.action = saveEvent;
                swap.first = form.context.Values.GetValueOrDefault("a_imie") ?? "";
                swap.last = form.context.Values.GetValueOrDefault("a_nazwisko") ?? "";
                FormLifecyclePlan.ApplyBulk(form.context, swap.SwapNames);
                form.runs.Add(new HookRun("zamienImiezNazwiskiem", "native", ""));
                return;
            }

            // The record and the user must both have valid physical ids. A missing record is a 422
            // validation error and a missing user is a 403, both raised before any access check on
            // the reminder form.
            if (form.eventPlan.Reminder is { } reminder)
            {
                if (!SourceListRow.ValidPhysical(form.context.RecordId))
                    throw new ApiException(422, "form_reminder_unsaved", "Zapisz rekord przed dodaniem przypomnienia.") { IsValidation = true };
                if (!SourceListRow.ValidPhysical(form.lease.Scope.UserId))
                    throw new ApiException(403, "form_reminder_identity", "Dodanie przypomnienia wymaga zalogowanego użytkownika.");
                // Access to the reminder form is checked twice: against the license through
                // RequireProgramAccess, and against the database scope for a new record with id
                // "0".
                XmlForm reminderForm = service._catalog.Get("00_system", "dk_cron:default");
                service.RequireProgramAccess(reminderForm, form.license);
                await service._database.RequireFormScopeAsync(run.c, run.tx, run.info, reminderForm.Module, reminderForm.Key, "0", null, run.token);
                // The reminder defaults use the context's OperationNow clock when one is supplied
                // and fall back to LocalNow otherwise.
                Dictionary<string, string> reminderDefaults = SourceFormReminders.Defaults(reminder, form.context, form.lease.Scope.UserId,
                    form.context.OperationNow?.Invoke() ?? form.context.LocalNow());
                FormOpenCommand reminderCommand = new(reminderForm.Module, reminderForm.Key, "0", reminderForm.Caption);
                // The open command carries a token issued for this scope, these defaults and the
                // lease's continuation cancellation. The command is copied with only OpenToken
                // changed.
                form.openRequested = reminderCommand with { OpenToken = service._sourceOpens.Issue(form.lease.Scope, reminderCommand, reminderDefaults, null, null, null, form.lease.SourceContinuationCancellation, null, null, null, null) };
                if (form.flow is not null) form.flow.TerminalOpen = form.openRequested;
                form.runs.Add(new HookRun("DodajPrzypomnienie", "native", ""));
                return;
            }

            // Read-only forms fail before any contact data is touched. The refresh itself is
            // delegated to the service.
            if (form.eventPlan.ContactRefresh)
            {
                if (form.readOnly) throw ReadOnlyFormFailure();
                await service.RefreshSourceContactAsync(
                    form.lease.Plan.Form, form.context, run.c, run.tx, run.info, form.license, run.token);
                form.runs.Add(new HookRun("faktualizuj", "native", ""));
                return;
            }

            // Same read-only guard. Copying the contract lines also gets the selection and the
            // confirmation, so the service can ask its own questions.
            if (form.eventPlan.ContractLineCopy)
            {
                if (form.readOnly) throw ReadOnlyFormFailure();
                await service.CopySourceContractLinesAsync(
                    form.lease, form.context, form.selection, form.confirmation, run.c, run.tx, run.info, form.license, run.token);
                form.runs.Add(new HookRun("WczytajPozycjeUmowy", "native", ""));
                return;
            }

            // Applies only on native hosts. The duplicate site is looked up against the flow's
            // original request when a flow exists, so a resumed flow is judged by the request that
            // started it.
            if (form.lease.Plan.NativeHost && CmsPromotionDuplicateSite(form.lease.Plan.Form, form.eventPlan, form.flow?.OriginalRequest ?? form.request) is { } promotionDuplicate)
            {
                NativeSourceQuestion promotionQuestion = NativeSourceQuestion.Read(["Czy chcesz utworzyć nowy rekord na podstawie aktualnego?", "Uwaga", 36m], promotionDuplicate);
                // With no confirmation, the question is thrown as NativeFormConfirmation instead
                // of going ahead. Only an answer of 6 saves and duplicates. Any other answer ends
                // the event and does nothing.
                if ((form.confirmation ?? throw new NativeFormConfirmation(promotionQuestion)).Answer(promotionQuestion) == 6)
                {
                    // The current record is saved through the host's SaveForm call before the
                    // duplicate is opened. Without an AsyncInvoke adapter this fails instead of
                    // opening the duplicate.
                    if (form.context.AsyncInvoke is null) throw SourceFormDraft.Failure("Brak kontekstu zapisu kodu promocyjnego.");
                    await form.context.AsyncInvoke("SaveForm", Array.Empty<object?>());
                    form.openRequested = await service.OpenCmsPromotionDuplicateAsync(
                        form.lease, form.context, run.c, run.tx, run.info, form.license, run.token);
                    if (form.flow is not null) form.flow.TerminalOpen = form.openRequested;
                    form.runs.Add(new HookRun("utworzDuplikatCod", "native", "open_requested"));
                }
                return;
            }

            // Needs a writable form and a saved reservation, where an id of "0" is rejected as a
            // validation error.
            if (form.eventPlan.ClearConsignmentBarcodes)
            {
                if (form.readOnly) throw ReadOnlyFormFailure();
                if (form.id == "0") throw new ApiException(422, "consignment_barcode_unsaved", "Zapisz rezerwację przed wyczyszczeniem oznaczeń.") { IsValidation = true };
                // The call site comes from the XML source of the fonfunction_btn2 button. If the
                // button or its location is missing, it falls back to the form module with line
                // and column 0.
                XElement? consignmentButton = SourceXmlButtons.ObjectSource("fonfunction_btn2", null, form.lease.Plan.Layout)?.Source;
                XmlSourcePoint? consignmentSite = consignmentButton is null ? null : XmlSourceLocations.Find(consignmentButton).FirstOrDefault();
                PascalHostCallSite consignmentCall = new(consignmentSite?.File ?? form.module, "odznacz_kod_kreskowy",
                    consignmentSite?.Line ?? 0, consignmentSite?.Column ?? 0);
                NativeSourceQuestion consignmentQuestion = NativeSourceQuestion.Read(["Wyczyścić oznaczenia kodów wszystkich pozycji tej rezerwacji?", "Wyczyść oznaczenie", 36m], consignmentCall);
                // The same confirmation protocol as the promotion duplicate: no confirmation
                // throws the question, and marks are cleared only on an answer of 6.
                if ((form.confirmation ?? throw new NativeFormConfirmation(consignmentQuestion)).Answer(consignmentQuestion) == 6)
                {
                    await service.ClearConsignmentBarcodeMarksAsync(
                        form.lease, form.context, run.c, run.tx, run.info, form.license, run.token);
                    form.runs.Add(new HookRun("odznacz_kod_kreskowy", "native", ""));
                }
                return;
            }

            // Builds a new document of the current form's type, prefilled from the current
            // context, after confirmation tied to the btn21 button's source location.
            if (form.eventPlan.GeneratedDocumentCopy)
            {
                if (form.readOnly) throw ReadOnlyFormFailure();
                XmlForm generatedCopyForm = form.lease.Plan.Form;
                XmlSourcePoint? generatedCopySite = XmlSourceLocations.Find(SourceXmlButtons.ObjectSource("btn21", null, form.lease.Plan.Layout).Source).FirstOrDefault();
                PascalHostCallSite generatedCopyCall = new(generatedCopySite?.File ?? form.module, "utworzNapodstawie",
                    generatedCopySite?.Line ?? 0, generatedCopySite?.Column ?? 0);
                NativeSourceQuestion generatedCopyQuestion = NativeSourceQuestion.Read(["Utworzyć nowy dokument na podstawie bieżącej treści?", "Utwórz na podstawie", 36m], generatedCopyCall);
                if ((form.confirmation ?? throw new NativeFormConfirmation(generatedCopyQuestion)).Answer(generatedCopyQuestion) == 6)
                {
                    // The permission and database-scope checks run only after a positive answer,
                    // so a declined question never reaches them.
                    if (!PascalPermissionScope.Check(1, generatedCopyForm.Table, "0")) throw new ApiException(403, "document_template_copy_access", "Bieżące konto nie może dodawać dokumentów tego typu.");
                    await service._database.RequireFormScopeAsync(run.c, run.tx, run.info, generatedCopyForm.Module, generatedCopyForm.Key, "0", null, run.token);
                    Dictionary<string, string> generatedCopyDefaults = SourceGeneratedDocumentCopy.Defaults(generatedCopyForm, form.context);
                    FormOpenCommand generatedCopyCommand = new(generatedCopyForm.Module, generatedCopyForm.Key, "0", generatedCopyForm.Caption);
                    form.openRequested = generatedCopyCommand with { OpenToken = service._sourceOpens.Issue(form.lease.Scope, generatedCopyCommand, generatedCopyDefaults, null, null, null, form.lease.SourceContinuationCancellation, null, null, null, null) };
                    if (form.flow is not null) form.flow.TerminalOpen = form.openRequested;
                    form.runs.Add(new HookRun("utworzNapodstawie", "native", "open_requested"));
                }
                return;
            }

            // Needs the stored record as it was before the event, and fails if there is none. A
            // HookRun is recorded only when the service actually returns an open command.
            if (form.eventPlan.NativeHandler == ReceiptInvoiceHandler)
            {
                if (form.readOnly) throw ReadOnlyFormFailure();
                if (storedBefore is null) throw ReceiptInvoiceUnavailable();
                form.openRequested = await service.IssueInvoiceFromReceiptAsync(
                    form.lease, form.context, storedBefore, form.confirmation,
                    run.c, run.tx, run.info, form.license, run.token);
                if (form.flow is not null) form.flow.TerminalOpen = form.openRequested;
                if (form.openRequested is not null) form.runs.Add(new HookRun("utworzFaktureDoParagonu", "native", "open_requested"));
                return;
            }

            // Chooses between the correction and the correction to zero by whether the plan's
            // hooks contain fWystawKorekteDoZera, ignoring case. That same flag picks the hook
            // name recorded in form.runs.
            if (purchaseAdvanceIssue is not null)
            {
                bool zeroHook = form.eventPlan.Hooks.Contains("fWystawKorekteDoZera", StringComparer.OrdinalIgnoreCase);
                form.openRequested = await service.OpenSourcePurchaseAdvanceCorrectionAsync(
                    zeroHook, purchaseAdvanceIssue, form.context, form.lease,
                    run.c, run.tx, run.info, form.license, run.token, form.confirmation);
                if (form.flow is not null) form.flow.TerminalOpen = form.openRequested;
                if (form.openRequested is not null)
                    form.runs.Add(new HookRun(zeroHook ? "fWystawKorekteDoZera" : "fWystawKorekte", "native", "open_requested"));
                return;
            }

            // Only the handler named exactly LinkExistingReceipt links. Any other handler in
            // receipt-link mode unlinks.
            if (form.receiptLink)
            {
                if (form.readOnly) throw ReadOnlyFormFailure();
                bool linked = form.eventPlan.NativeHandler == "LinkExistingReceipt";
                form.receiptLinkChanged = await service.ChangeReceiptLinkAsync(
                    form.lease, storedBefore, linked, form.selection,
                    run.c, run.tx, run.info, form.license, run.token);
                // Unlinking rereads the saved correction rows, while linking does not. Both add a
                // message and a run only when the link actually changed.
                if (form.receiptLinkChanged)
                {
                    if (!linked)
                        form.savedCorrectionRows = await InvoiceChildService.ReadSavedRowsAsync(
                            run.c, run.tx, run.info, form.id, false, run.token);
                    form.context.Messages.Add(new PascalMessage("success", linked ? "Powiązano fakturę z paragonem." : "Odłączono paragon od faktury.", null, null, null));
                    form.runs.Add(new HookRun(linked ? "powiazZparagonem" : "usunpowiazZparagonem", "native", "saved"));
                }
                return;
            }

            // Both proforma handlers share one service call, and the advance flag picks the kind
            // of document. Unlike the receipt branch, a run is recorded even when no open command
            // comes back.
            if (form.eventPlan.NativeHandler is "IssueInvoiceFromProforma" or "IssueAdvanceFromProforma")
            {
                if (form.readOnly) throw ReadOnlyFormFailure();
                bool advance = form.eventPlan.NativeHandler == "IssueAdvanceFromProforma";
                form.openRequested = await service.OpenProformaInvoiceAsync(
                    form.lease, form.context, storedBefore, run.c, run.tx, run.info,
                    form.license, run.token, advance, false);
                if (form.flow is not null) form.flow.TerminalOpen = form.openRequested;
                form.runs.Add(new HookRun(advance ? "WystawZaliczkeZProformy" : "WystawFaktureZproformy", "native", "open_requested"));
                return;
            }

            // Any other named native handler goes through the host's AsyncInvoke adapter.
            // Cancellation prefers the flow's execution token over the run token.
            if (form.eventPlan.NativeHandler is { } nativeHandler)
            {
                CancellationToken cancellation = form.flow?.ExecutionCancellation ?? run.token;
                cancellation.ThrowIfCancellationRequested();
                if (form.context.AsyncInvoke is null) throw new ApiException(422, "form_native_context", "Ten host nie udostępnia adaptera wywołania natywnego.");
                // ImportujKursy is matched ignoring case and also needs the service's currency
                // import adapter.
                if (nativeHandler.Equals("ImportujKursy", StringComparison.OrdinalIgnoreCase) && service._currencyImport is null) throw new ApiException(422, "reference_import_context", "Ten host nie udostępnia adaptera importu kursów.");
                // The active call site is swapped for one built from the pressed button's XML
                // source, so host calls made during the handler point at that button. The previous
                // site is restored in the finally block, even when the handler throws.
                PascalHostCallSite outer = form.context.ActiveHostCallSite;
                string? button = form.flow?.OriginalRequest?.Button ?? form.request.Button;
                XElement? buttonSource = button is null ? null
                    : SourceXmlButtons.ObjectSource(button,
                        form.flow?.OriginalRequest?.ButtonItem ?? form.request.ButtonItem,
                        form.lease.Plan.Layout)?.Source;
                XmlSourcePoint? site = buttonSource is null ? null : XmlSourceLocations.Find(buttonSource).FirstOrDefault();
                form.context.ActiveHostCallSite = new PascalHostCallSite(site?.File ?? form.module, nativeHandler,
                    site?.Line ?? 0, site?.Column ?? 0);
                try
                {
                    // A direct save that closes after saving passes the single argument true
                    // instead of the plan's arguments.
                    object?[] nativeArguments = form.flow?.DirectSave?.CloseAfterSave == true ? [true] : form.eventPlan.Arguments;
                    object? nativeResult = await form.context.AsyncInvoke(nativeHandler, nativeArguments);
                    // The handler's result is stored as invariant-culture text, and a null result
                    // becomes an empty string.
                    form.runs.Add(new HookRun(nativeHandler, "native", Convert.ToString(nativeResult, CultureInfo.InvariantCulture) ?? ""));
                }
                finally { form.context.ActiveHostCallSite = outer; }
                return;
            }

            if (form.eventPlan.IsPrint)
            {
                // Print hooks are wrapped so the legacy print flow can run the prepared scripts
                // against this context and record them in form.runs.
                SourcePrintHooks nativeHooks = new(form.eventPlan.Scripts, form.context, form.runs, form.lease.Plan.NativeHost);
                // Native hosts pass no version to CompleteAsync, and other hosts pass the lease
                // version.
                string? printVersion = form.lease.Plan.NativeHost ? null : form.lease.Version;
                // The print event names its template by id: a form with print templates prints the
                // file that id resolves to.
                string template = form.lease.Plan.Layout.PrintTemplates.Count == 0 ? (string)form.eventPlan.Arguments[0]!
                    : (await service.ResolvePrintCommandAsync(form.lease.Plan, form.context,
                        form.eventPlan.PrintTemplateId, form.license, run.token, run.c, run.tx, run.info)).FileName;
                // Preparation can be cancelled through the flow's execution token when a flow
                // exists. The result is then handed to the form's printing for completion.
                LegacyPrintPreparation printPreparation = await new LegacyPrintFlow(nativeHooks).PrepareAsync(
                    template, form.flow?.ExecutionCancellation ?? run.token);
                await form.printing.CompleteAsync(printPreparation, printVersion);
                return;
            }

            // Hooks form the outer loop and scripts the inner loop, so every hook is tried against
            // every script in order. Each pair has its own try block, so a handoff from one pair
            // is recorded and the loop carries on with the next.
            foreach (string hook in form.eventPlan.Hooks)
            {
                foreach (FormPreparedScript script in form.eventPlan.Scripts)
                {
                    try
                    {
                        CancellationToken cancellation = form.flow?.ExecutionCancellation ?? run.token;
                        cancellation.ThrowIfCancellationRequested();
                        // Advance issuing applies only to button events. The name decides the
                        // flags: fWystawKoncowaProforma starts with fWystawKoncowa and ends with
                        // Proforma, so both flags are true. A plain fWystawKorekte sets neither.
                        if (form.request.Button is not null && AdvanceIssueHook(form.lease.Plan.Form, script, hook))
                        {
                            if (storedBefore is null) throw new ApiException(422, "invoice_advance_unsaved", "Zapisz dokument przed wystawieniem zaliczki.") { IsValidation = true };
                            FormOpenCommand? advanceOpen = await service.ModifyFinalInvoiceAsync(
                                form.lease, storedBefore, run.c, run.tx, run.info, form.license, run.token,
                                hook.StartsWith("fWystawKoncowa", StringComparison.OrdinalIgnoreCase), hook.EndsWith("Proforma", StringComparison.OrdinalIgnoreCase),
                                question => form.confirmation?.AnswerInput(question) ?? throw new NativeFormConfirmation(question));
                            // A returned open command is thrown as a handoff, so the catch below
                            // records it like any other handoff.
                            if (advanceOpen is not null) throw new NativeFormHandoff(advanceOpen);
                            continue;
                        }
                        // A new purchase-advance draft whose id_dl field changed runs only the
                        // fUstawPolaFak part of the source script, with one empty-string argument,
                        // instead of the whole change hook.
                        if (!form.readOnly && form.id == "0" && form.newAdvanceKind && form.request.Field == "id_dl" &&
                            form.lease.Plan.Form is { Module: "04_faktury", Key: "dk_faktury:idzakupowa" } &&
                            hook.Equals("fonchange_doid_dl", StringComparison.OrdinalIgnoreCase) && InvoiceAdvanceDraft.IsSource(script))
                        {
                            string? oldPaymentDate = form.context.Values.GetValueOrDefault("termin_platnosci");
                            await FormLifecyclePlan.RunAsync([script with { Script = script.Script.ForHooks("fUstawPolaFak") }],
                                "fUstawPolaFak", form.context, form.runs, new object?[] { "" });
                            // If that run set the payment term to the literal Zapłacona, the value
                            // from before the run is put back, or an empty string when there was
                            // none.
                            if (form.context.Values.GetValueOrDefault("termin_platnosci") == "Zapłacona")
                                form.context.Values["termin_platnosci"] = oldPaymentDate ?? "";
                            continue;
                        }
                        // An advance type change materializes exactly one sales draft row. It does
                        // nothing when a draft already exists.
                        if (form.invoiceAdvanceTypeChange && form.newAdvanceKind && hook.Equals("fonchange_doid_dl", StringComparison.OrdinalIgnoreCase) && InvoiceAdvanceDraft.IsSource(script))
                        {
                            if (form.advanceDraftExists) continue;
                            var prepared = InvoiceAdvanceDraft.Prepare(form.context, output.materializedDraftIds.Count != 0,
                                question => form.confirmation?.AnswerInput(question) ?? throw new NativeFormConfirmation(question));
                            // A null preparation, including a declined question, puts id_dl back
                            // to its previous value and skips this script.
                            if (prepared is null) { form.context.Values["id_dl"] = form.previous["id_dl"]; continue; }
                            // DraftRelationId must already be set here, because reading Value on a
                            // null nullable throws InvalidOperationException.
                            long parentId = form.context.DraftRelationId!.Value;
                            await FormLifecyclePlan.RunAsync([script with { Script = script.Script.ForHooks("fUstawPolaFak") }],
                                "fUstawPolaFak", form.context, form.runs, new object?[] { "" });
                            XmlForm sales = service._catalog.Get(form.module, "dk_faktury_pr:sprzedaz");
                            long created = await InvoiceChildService.MaterializeAsync(run.c, run.tx, run.info, sales,
                                prepared.Position(parentId, false), form.lease.Scope, run.token);
                            form.selectedDraftRows = await InvoiceChildService.ReadDraftRowsAsync(run.c, run.tx, run.info, parentId, run.token);
                            // After the insert, the draft relation must hold exactly one row whose
                            // id is the one just created. Any other row count or id means the
                            // relation is taken, and the event fails with a 409.
                            if (form.selectedDraftRows.Count != 1 || form.selectedDraftRows[0].GetValueOrDefault("id") != created.ToString(CultureInfo.InvariantCulture))
                                throw new ApiException(409, "invoice_draft_scope", "Relacja szkicu zaliczki jest zajęta.");
                            ((InvoiceFormPascalHost)form.context.Host).Invoke("RefreshAllTables", []);
                            continue;
                        }
                        // Before a correction hook runs on a native invoice whose stored id_dl is
                        // "6", the service must allow the correction. This check applies only when
                        // the hook's signature belongs to the dk_faktury unit.
                        if (form.lease.Plan.NativeInvoice && storedBefore?.GetValueOrDefault("id_dl") == "6" && (hook.Equals("fWystawKorekte", StringComparison.OrdinalIgnoreCase) || hook.Equals("fWystawKorekteDoZera", StringComparison.OrdinalIgnoreCase)) && script.Script.HookSignatures.TryGetValue(hook, out var advanceIssueSignature) && advanceIssueSignature.UnitName == "dk_faktury")
                            await service.RequireAdvanceCorrectionIssueAsync(
                                form.lease.Scope, storedBefore, run.c, run.tx, run.info, form.license, run.token);
                        // Native hosts map arguments through the hook's own signature when the
                        // script declares one. Otherwise the plan's shared arguments are used.
                        await FormLifecyclePlan.RunAsync([script], hook, form.context, form.runs,
                            form.lease.Plan.NativeHost && script.Script.HookSignatures.TryGetValue(hook, out var hookSignature) ? form.eventPlan.ArgumentsFor(hookSignature) : form.eventPlan.Arguments);
                        // A requested application close stops all remaining hooks and scripts and
                        // also skips the XML save events below.
                        if (SourceApplicationClose.Requested(form.context)) return;
                    }
                    catch (NativeFormHandoff handoff)
                    {
                        // Only one terminal open is allowed per event. A second handoff fails with
                        // a 422 instead of replacing the first command.
                        if ((form.flow?.TerminalOpen ?? form.openRequested) is not null) throw new ApiException(422, "form_open_unsupported_multiple", "Handler może wydać jedno końcowe polecenie otwarcia.");
                        form.openRequested = handoff.Command;
                        if (form.flow is not null) form.flow.TerminalOpen = handoff.Command;
                        form.runs.Add(new HookRun(hook, script.Name, "open_requested"));
                    }
                    catch (CartReceiptPrepared receipt)
                    {
                        // A prepared fiscal receipt ends the whole event at once. Its id is kept
                        // for the caller, and no later hooks or save events run.
                        form.preparedCartReceipt = receipt.Id;
                        form.runs.Add(new HookRun(hook, script.Name, "fiscal_receipt_prepared"));
                        return;
                    }
                }
            }

            // XML save events run only on native hosts after the hooks have finished.
            if (form.lease.Plan.NativeHost)
            {
                // xmlAction must be assigned before the Any call, because MatchesAction compares
                // each event with it. The event runs only when the request maps to an action and
                // at least one save event matches.
                saveEvent.xmlAction = form.lease.Plan.XmlAction(form.request);
                if (saveEvent.xmlAction is not null && form.lease.Plan.XmlSaveEvents.Events.Any(saveEvent.MatchesAction))
                    form.lease.Plan.RunXmlEvent(saveEvent.xmlAction, form.context, NativeDatabase(form.context), form.runs);
            }
        }
    }
}
