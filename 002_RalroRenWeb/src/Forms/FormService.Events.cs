using System.Data.Common;
using System.Runtime.CompilerServices;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    // An event paused in a modal flow keeps its run here until the next segment resumes it; the
    // entry goes with the flow.
    private static readonly ConditionalWeakTable<SourceModalFlow, FormEventRun> PausedEventRuns = new();

    /// <summary>
    /// Runs one segment of a form event: a fresh event on the open session, or the continuation of
    /// a flow paused on a linked form, a question, a selection or a rates import. Each segment
    /// runs in its own transaction; the session takes the event's state after the commit.
    /// </summary>
    private async Task<FormEventResult> EventSegmentAsync(string module, string key, string id, FormEventRequest request,
        CancellationToken ct, SourceReferenceFormReply? referenceReply, SaveFormRequest? directSave)
    {
        var license = await RequireLicense(ct);
        ValidateId(id, true);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        RequireProgramAccess(lease.Plan.Form, license);
        FormEventRun run;
        if (referenceReply is not null || request.ResumeToken is not null)
        {
            // A continuation takes its flow by the token the previous segment published.
            var flow = referenceReply is not null
                ? _modalFlows.TakeReference(request.ResumeToken ?? referenceReply.Flow.Token, lease.Id, lease.Scope, referenceReply, directSave is not null)
                : _modalFlows.Take(request.ResumeToken!, lease.Id, lease.Scope, request.ConfirmationToken, request.ConfirmationAnswer,
                    request.InputAnswer, request.InputCancelled, request.SelectionToken, request.SelectedId, directSave is not null,
                    directSave?.CloseAfterSave == true);
            if (!PausedEventRuns.TryGetValue(flow, out run!))
            {
                _modalFlows.Finish(flow, true);
                throw new ApiException(409, "form_modal_expired", "Kontynuacja wygasła lub została już wykonana.");
            }
            run.lease = lease;
            run.parentLease = parentLease;
            run.license = license;
            run.scope = lease.Scope;
        }
        else
        {
            _modalFlows.RequireIdle(lease.Id);
            run = PrepareEventRun(module, key, id, request, lease, parentLease, license, directSave);
            // A quick receipt from the user cart is printed with the device settings read before
            // the event.
            if (IsCartReceiptAction(lease.Scope, run.eventPlan))
                run.cartFiscalSettings = await new Devices.DeviceSettings(_configuration).GetAsync(ct);
        }
        try
        {
            // Read-only forms run their events without a write transaction; every writing branch
            // of the event refuses them itself.
            if (run.readOnly)
                await _database.QueryAsync((c, tx, info, token) => run.RunAsync(c, tx!, info, token), ct);
            else
                await _database.MutateAsync(_configuration, (c, tx, info, token) => run.RunAsync(c, tx!, info, token), true, ct);
        }
        catch (Exception error) when (!run.flow.HasCommittedSegment && error is NativeFormConfirmation or NativeFormSelection)
        {
            // Before anything was committed, a question or a selection rolls the event back and
            // is asked through a token; the event then runs again from the start with the answer.
            _modalFlows.Finish(run.flow);
            var unchanged = new FormEventResult(lease.Id, new Dictionary<string, string>(), [], [], lease.Plan.Buttons(lease.Context))
            {
                Version = lease.Version,
                RecordId = lease.Scope.RecordId,
            };
            return error is NativeFormConfirmation question
                ? unchanged with
                {
                    ConfirmationRequested = _confirmations.Issue(request, lease, question.Question, run.confirmation,
                        run.cepikReads, run.registryReads, run.httpEffects, run.selection, parentLease)
                }
                : unchanged with { SelectionRequested = _selections.Issue(request, lease, ((NativeFormSelection)error).Selection) };
        }
        catch (Exception error)
        {
            // A failed segment leaves no flow behind; a flow that committed earlier segments
            // marks the session interrupted.
            PausedEventRuns.Remove(run.flow);
            var committed = run.flow.HasCommittedSegment;
            var saving = run.flow.Save is not null;
            _modalFlows.Finish(run.flow, committed);
            // A save that fails after earlier segments were committed says so.
            if (committed && saving) throw SourceSavePartialFailure(error);
            throw;
        }
        // The receipt prepared by the cart script is printed after its commit.
        if (run.flow.Execution.IsCompleted && run.preparedCartReceipt is { } receipt)
            await CompleteCartReceiptAsync(lease.Scope, receipt, run.cartFiscalSettings, run.context, ct, run.cartElzabIdleConfirmed);
        return CompleteEventSegment(run);
    }

    /// <summary>
    /// Builds the run of a new event: the request values applied to a working copy of the session
    /// context, the event's hooks, and the answers and reads carried by a confirmation or selection
    /// token.
    /// </summary>
    private FormEventRun PrepareEventRun(string module, string key, string id, FormEventRequest request,
        FormSessions.Lease lease, FormSessions.Lease? parentLease, Licensing.LicenseStatus? license, SaveFormRequest? directSave)
    {
        var form = lease.Plan.Form;
        ValidateRequest(form, request.Values);
        FormLifecyclePlan.NormalizeSourceInput(form, request.Values);
        ValidateNativePolicy(form, lease.Context, request.Values);
        ValidateNativeInput(form, request.Values);
        var confirmation = _confirmations.Take(request, lease, parentLease);
        var selection = confirmation?.Selection ?? _selections.Take(request, lease);
        var context = FormSessions.Clone(lease.Context);
        var run = new FormEventRun
        {
            service = this, module = module, key = key, id = id, request = request, lease = lease, parentLease = parentLease,
            license = license!, scope = lease.Scope, directSave = directSave!, context = context,
            previous = new Dictionary<string, string>(context.Values, StringComparer.OrdinalIgnoreCase),
            readOnly = license?.ReadOnly == true || IsReadOnlyForm(context),
            confirmation = confirmation!, selection = selection!,
            cepikReads = confirmation?.CepikReads ?? new(), registryReads = confirmation?.RegistryReads ?? new(),
            httpEffects = confirmation?.HttpEffects ?? new(),
            previewEntry = request.PreviewEntry ?? confirmation?.PreviewEntry ?? selection?.PreviewEntry!,
            scannerEntry = request.ScannerEntry ?? confirmation?.ScannerEntry!,
            runs = [], externalUrls = [], eventVersion = lease.Version!,
            virtualEventBuffers = new SourceRuntimeBuffers(),
        };
        run.ApplyRequestValues();
        SourceDynamicControls.Receive(context, request.DynamicValues, !run.readOnly);
        // A preview button runs its one handler, a direct save the form's own SaveForm over all its
        // scripts; any other event runs the hooks its request names.
        if (run.previewEntry is { } preview)
        {
            RequireFormPreviewAction(preview, lease, parentLease, request.PreviewEntry is null);
            run.eventPlan = PreviewActionEvent(lease.Plan, preview.Call);
        }
        else run.eventPlan = directSave is null
            ? lease.Plan.Event(request, context)
            : new FormLifecycleEvent(lease.Plan.Scripts, [], []) { NativeHandler = "SaveForm", Lifecycle = request.Lifecycle };
        // A sales invoice switched to the advance kind (id_dl 6) prepares its advance draft, once.
        run.invoiceAdvanceTypeChange = InvoiceAdvanceDraft.Applies(lease.Plan, run.eventPlan, request);
        run.newAdvanceKind = request.Field == "id_dl" && context.Values.GetValueOrDefault("id_dl") == "6"
            && run.previous.GetValueOrDefault("id_dl") != "6";
        run.advanceDraftExists = InvoiceAdvanceDraft.Exists(context);
        // GetKSeFByKsefNumber answers only a button of the purchase invoice form.
        run.ksefPurchaseAction = request.Button is not null && form is { Module: "04_faktury", Key: "dk_faktury:idzakupowa" };
        run.manualInvoiceCorrectionBasis = request.Button is { } button ? ManualInvoiceCorrectionBasisHook(lease.Plan, run.eventPlan, button)! : null!;
        run.contactSave = run.eventPlan.ContactSave!;
        run.receiptLink = run.eventPlan.NativeHandler is SourceReceiptLink.Link or SourceReceiptLink.Unlink;
        run.flow = new SourceModalFlow(lease.Scope, lease.Id, context, run.eventPlan, run.runs)
        {
            OriginalRequest = request,
            DirectSave = directSave!,
        };
        return run;
    }

    /// <summary>
    /// After the segment's commit: a paused flow is published with what it waits for; a finished
    /// event commits its context to the session and returns the changed values.
    /// </summary>
    private FormEventResult CompleteEventSegment(FormEventRun run)
    {
        var lease = run.lease;
        var flow = run.flow;
        var context = run.context;
        var host = context.Host;
        // The stored context keeps no connection or transaction.
        context.Host = null;
        if (!flow.Execution.IsCompleted)
        {
            // The script waits: its state so far is the session's, and the flow answers the next
            // request that carries its token.
            lease.Commit(context, context.RecordId, run.eventVersion);
            context.Host = host;
            _modalFlows.Publish(flow, lease.Scope);
            PausedEventRuns.AddOrUpdate(flow, run);
            var waiting = EventResult(run);
            if (flow.ReferencePending)
                return waiting with { ReferenceWork = new SourceReferenceFormWork(run.referenceScope, flow, lease.Plan, lease.SourceContinuationCancellation) };
            if (flow.Question is not null)
                return waiting with { ConfirmationRequested = flow.Question.Command(flow.Token) with { ResumeToken = flow.Token } };
            if (flow.Selection is not null)
                return waiting with { SelectionRequested = flow.Selection.Command(flow.Token, lease.Scope.Module) with { ResumeToken = flow.Token } };
            var open = flow.Next.Task.Result;
            return waiting with { OpenRequested = open is null ? null : open with { ContinuationToken = flow.Token } };
        }
        PausedEventRuns.Remove(flow);
        _modalFlows.Finish(flow);
        var closing = run.closeRequested || flow.CloseRequested;
        // Scanner calls leave the context before it is stored; their windows are bound to the
        // stored revision.
        run.scanners = SourceScannerCalls.Take(context);
        lease.Commit(context, context.RecordId, run.eventVersion);
        // The parent form opened under this one takes what the event changed in it.
        if (run.eventRelatedParent is not null) run.eventRelatedParent.Host = null;
        var relatedParent = CommitRelatedParent(run.parentLease, run.eventRelatedParent, run.eventParentBefore, run.eventParentAfter);
        var result = EventResult(run) with
        {
            RelatedParent = relatedParent,
            CloseRequested = closing,
            OpenRequested = run.openRequested ?? flow.TerminalOpen,
            PrintDocument = PublishFormPreview(run.printing, lease, run.parentLease),
            Scanners = IssueEventScanners(run),
        };
        if (run.directSave is null) return result;
        var saved = DirectSaveOutcome(lease, context, flow, result);
        // A saved and closed form tells its dialogs and the flows waiting on it before the session
        // goes, as the transactional save does.
        if (saved.Saved && saved.CloseRequested)
        {
            _virtualDialogs.ClosedRecord(lease.Id, lease.Scope, false, saved.RecordId);
            run.closedModalValues = _modalFlows.PrepareClosedForm(lease.Id, lease.Scope, lease.Plan.Form, context)!;
            _modalFlows.ClosedForm(lease.Id, lease.Scope, saved.RecordId, run.closedModalValues);
            _sessions.Close(lease.Id, lease.Scope);
            _sourceOdtInputs.Release(lease.Id);
            _sourceFileInputs.Release(lease.Id);
        }
        return result with { DirectSaveResult = saved };
    }

    /// <summary>
    /// The values the event changed or the client must correct, the messages, hook runs, buttons and
    /// host effects of the event's context.
    /// </summary>
    private static FormEventResult EventResult(FormEventRun run)
    {
        var form = run.lease.Plan.Form;
        var changed = run.context.Values.Where(run.ValueChanged).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var values = SourcePrivateFields.Project(form, SourceSetupForms.PublicValues(form, changed));
        return new FormEventResult(run.lease.Id, values.ToDictionary(pair => pair.Key, pair => pair.Value ?? "", StringComparer.OrdinalIgnoreCase),
            run.context.Messages.ToArray(), run.runs.ToArray(), run.lease.Plan.Buttons(run.context))
        {
            HostEffects = FormHostEffects.Project(run.context, true),
            Version = run.eventVersion ?? run.lease.Version,
            RecordId = run.context.RecordId,
            ExternalUrls = TakeExternalUrls(run),
        };
    }

    /// <summary>
    /// Scanner windows the scripts asked for, each bound to this session; null when there are none.
    /// </summary>
    private IReadOnlyList<SourceScannerCommand>? IssueEventScanners(FormEventRun run)
    {
        if (run.scanners.Count == 0) return null;
        foreach (var call in run.scanners) SourceScannerCalls.RequireCallbackRoute(call);
        return IssueFormScanners(run.scanners, run.lease, run.parentLease);
    }

    /// <summary>
    /// Pages the scripts asked to open are handed to the browser once; a later segment of the same
    /// event returns only the pages added since.
    /// </summary>
    private static SourceBrowserDocument[] TakeExternalUrls(FormEventRun run)
    {
        var documents = run.externalUrls.Select(run.AddExternalBrowser).ToArray();
        run.externalUrls.Clear();
        return documents;
    }

    private sealed partial class FormEventRun
    {
        private FormEventConnection connection;
        private SourceHostCallbacks callbacks;

        /// <summary>
        /// One segment in the given transaction: the first starts the event's hooks, a later one
        /// rebinds the paused script to this transaction and hands it the answer. Returns when the
        /// event has finished (true) or waits again (false).
        /// </summary>
        internal async Task<bool> RunAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            await service._database.RequireFormScopeAsync(c, tx, info, module, key, lease.Scope.RecordId, lease.Scope, token);
            bool resume = connection is not null;
            connection ??= new FormEventConnection { run = this };
            connection.c = c;
            connection.tx = tx;
            connection.info = info;
            connection.token = token;
            if (!resume)
            {
                var output = new FormEventDocumentOutput { connection = connection, materializedDraftIds = [] };
                var owner = new PreparedEventRun { output = output };
                // A saved record is read as stored before the event, locked for the transaction.
                if (id != "0" && (string?)lease.Plan.SourceTable.Attribute("maintable") != "virtual")
                    owner.storedBefore = (await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, id, !readOnly, token, PhysicalKeyName(context)))!;
                eventRelatedParent = owner.nativeParent = (await service.PrepareRelatedParentAsync(lease.Parent, parentLease, lease.Plan.Form, id, c, tx, info, license, token, false, !readOnly))!;
                // The parent's stored row before and after the event tells whether only its audit
                // columns moved, so the parent session can take the new version.
                if (eventRelatedParent is not null)
                    eventParentBefore = await service.ReadRelatedParentAsync(parentLease!, c, tx, info, false, token);
                callbacks = new SourceHostCallbacks { owner = owner };
                // Rows ticked in a table before its button was pressed are checked and handed to
                // the script.
                if (eventPlan.ButtonSelection is { } buttonSelection)
                    await service.BindButtonSelectionAsync(lease, context, buttonSelection, c, tx, info, license, token);
                AttachHost(c, tx, info, token);
                flow.Execution = owner.RunPreparedEventAsync();
            }
            else
            {
                AttachHost(c, tx, info, token);
                flow.Save?.Bind(callbacks.owner.CreateSourceSaveSql(), callbacks.BindSaveState, callbacks.DispatchInvoiceHostAsync);
                flow.Resume();
            }
            // The segment ends when the script finishes or waits for the browser.
            await Task.WhenAny(flow.Execution, flow.Next.Task);
            if (!flow.Execution.IsCompleted)
            {
                flow.Save?.Detach();
                return false;
            }
            await flow.Execution;
            RequireCompletedNativeDatabase(context);
            RequireUnchangedInactiveOptions(context, previous);
            if (eventRelatedParent is not null)
                eventParentAfter = await service.ReadRelatedParentAsync(parentLease!, c, tx, info, false, token);
            return true;
        }

        /// <summary>
        /// Attaches the form's host to this transaction and points its browser-facing calls
        /// (questions, selections, opens, saves, reloads, links) at this run.
        /// </summary>
        private void AttachHost(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            var previousHost = context.Host;
            var host = service.AttachNativeHost(lease.Plan, context, c, tx, info, context.RecordId, token, license, callbacks.owner.nativeParent,
                (previousHost as InvoiceFormPascalHost)?.Printing, readOnly, virtualEventBuffers);
            // A paused script keeps the host it started with; it now works on this transaction.
            if (previousHost is InvoiceFormPascalHost previousInvoice && host is InvoiceFormPascalHost nextInvoice && !ReferenceEquals(previousInvoice, nextInvoice))
            {
                previousInvoice.Rebind(nextInvoice);
                context.Host = host = previousInvoice;
            }
            else if (previousHost is SetupFormPascalHost previousSetup && host is SetupFormPascalHost nextSetup && !ReferenceEquals(previousSetup, nextSetup))
            {
                previousSetup.Rebind(nextSetup);
                context.Host = host = previousSetup;
            }
            if (host is InvoiceFormPascalHost invoice)
            {
                NativeDatabase(context).CepikReads = cepikReads;
                NativeDatabase(context).RegistryReads = registryReads;
                NativeDatabase(context).HttpEffects = httpEffects;
                callbacks.invoiceHost = callbacks.sourceHost = callbacks.confirmationHost = invoice;
                invoice.ConfirmSourceAction = AskQuestion;
                invoice.BindSourceInputs(ReadInputAnswer);
                invoice.SelectSourceRecord = callbacks.SelectSourceRecordId;
                invoice.SelectSourceList = callbacks.SelectSourceRecordList;
                invoice.LoadCurrentForm = callbacks.ReloadRecord;
                invoice.SaveCurrentForm = callbacks.SaveRecord;
                invoice.CloseCurrentForm = RunCloseAsync;
                invoice.OpenSourceForm = callbacks.owner.output.HandOffRecordOpen;
                invoice.OpenSourceUrl = AddExternalUrl;
                invoice.RefreshKsefXml = callbacks.RefreshKsefXml;
                invoice.QueueFiscalDrawer = callbacks.OpenFiscalDrawer;
                invoice.FiscalizeDocument = connection.PrintFiscalSale;
                printing = invoice.Printing!;
                if (ksefPurchaseAction)
                    invoice.ImportKsefPurchase = async () => ksefPurchaseImported = await service.ImportKsefPurchaseAsync(lease.Plan, scope, context, invoice,
                        ReadInputAnswer, connection.c, connection.tx, connection.info, connection.token);
                if (cartFiscalSettings is not null)
                    service.BindCartReceipt(invoice, context, scope, cartFiscalSettings);
                if (request.ActiveTable is { } table && SourceOperationalForms.UserCart(lease.Plan.Form))
                    service.BindCartTableFocus(invoice, lease, context, table, c, tx, info, license, token);
                context.AsyncInvoke = callbacks.DispatchInvoiceHostAsync;
            }
            else if (host is SetupFormPascalHost setup)
            {
                callbacks.setupHost = setup;
                setup.BindSettings(ReadQueryAnswer);
                context.AsyncInvoke = callbacks.InvokeSetupHostAsync;
            }
            flow.Host = callbacks.invoiceHost;
            flow.SetupHost = callbacks.setupHost;
        }
    }
}
