using System.Data;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>Saves a form record posted by the client.</summary>
    public Task<FormSaveResult> SaveAsync(string module, string key, string id, SaveFormRequest request, CancellationToken ct) =>
        SaveCoreAsync(module, key, id, request, null, ct);

    /// <summary>
    /// A plain native record form saves through its open session's event pipeline; any other form,
    /// and every photo-list save, runs in one transaction (SaveTransaction.SaveInTransaction), and the session
    /// takes the saved state only after the commit. A question asked by the save scripts is
    /// returned as a confirmation request and the transaction is rolled back.
    /// </summary>
    private async Task<FormSaveResult> SaveCoreAsync(string module, string key, string id, SaveFormRequest request,
        PhotoListWrite? photo, CancellationToken ct)
    {
        if (request?.Values is null)
            throw new ApiException(400, "form_save_request", "Nieprawidłowe żądanie zapisu formularza.");
        ValidateId(id, true);
        var license = await RequireLicense(ct);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        var lease = request.SessionId is null ? null : await _sessions.AcquireAsync(request.SessionId, scope, ct);
        bool direct;
        try { direct = photo is null && lease is not null && DirectSaveEligible(lease); }
        catch { lease?.Dispose(); throw; }
        // The event pipeline acquires the session itself, so this lease is released first.
        if (direct)
        {
            lease!.Dispose();
            return await DirectSaveAsync(module, key, id, request, ct);
        }
        using (lease)
        {
            using var parentLease = await AcquireRelatedParentAsync(lease?.Parent, ct);
            if (lease is not null) _modalFlows.RequireIdle(lease.Id);
            var form = lease?.Plan.Form ?? SourceSetupForms.Constrain(_catalog.Get(module, key));
            RequireProgramAccess(form, license);
            if (license?.ReadOnly == true || lease is not null && IsReadOnlyForm(lease.Context))
                throw ReadOnlyFormFailure();
            ValidateRequest(form, request.Values);
            FormLifecyclePlan.NormalizeSourceInput(form, request.Values);
            ValidateNativeInput(form, request.Values);
            var prepared = lease is null ? Prepare(form) : new PreparedForm(lease.Plan, SelectorDefinitions(lease.Plan));
            // Questions are matched to the save through the same fields as any form event.
            var questionRequest = new FormEventRequest(request.SessionId, request.Values, null, null, null, null, null,
                null, null, request.ConfirmationToken, request.ConfirmationAnswer, request.SelectionToken,
                request.SelectedId, null, request.ResumeToken, false, null, null,
                request.CloseAfterSave ? "save-close" : "save", request.InputAnswer, request.InputCancelled,
                request.SelectedTab) { DynamicValues = request.DynamicValues };
            var confirmation = lease is null ? null : _confirmations.Take(questionRequest, lease, parentLease);
            var state = new SaveTransaction
            {
                service = this, module = module, key = key, id = id, photo = photo, request = request, lease = lease,
                license = license, parentLease = parentLease, confirmation = confirmation,
                saveCepikReads = confirmation?.CepikReads ?? new(), saveRegistryReads = confirmation?.RegistryReads ?? new(),
                saveHttpEffects = confirmation?.HttpEffects ?? new(), plan = prepared.Plan, scope = scope, form = form,
                prepared = prepared
            };
            SaveTransactionResult saved;
            try
            {
                saved = await _database.MutateAsync(_configuration, state.SaveInTransaction, true, ct, IsolationLevel.ReadCommitted);
            }
            catch (NativeFormConfirmation question) when (lease is not null)
            {
                return new FormSaveResult(false, false, id, lease.Version ?? request.Version, lease.Id,
                    lease.Context.Values.ToDictionary(pair => pair.Key, pair => pair.Value), [], [], [], [],
                    lease.Plan.Buttons(lease.Context))
                {
                    ConfirmationRequested = _confirmations.Issue(questionRequest, lease, question.Question, confirmation,
                        state.saveCepikReads, state.saveRegistryReads, state.saveHttpEffects, parent: parentLease)
                };
            }
            var context = saved.Context;
            var recordId = saved.SavedRecordId ?? context.RecordId;
            var version = Version(saved.Stored);
            var values = SourcePrivateFields.Project(form,
                SourceSetupForms.PublicValues(form, DtoValues(context, saved.Stored)));
            var print = saved.Printing?.Publish(_printJobs)
                ?? await ReservationPrintAfterCommitAsync(prepared.Plan, scope, saved, context, license, ct);
            var closing = lease is not null && (saved.CloseRequested || request.CloseAfterSave);
            if (lease is not null)
            {
                var draftScope = lease.Scope;
                lease.Commit(context, recordId, version);
                // The invoice's draft starts again from the positions the save wrote.
                if (state.invoice is not null)
                {
                    _invoiceDrafts.Clear(lease.Id, draftScope);
                    _workspaceCartInvoices.TryRemove(lease.Id, out _);
                    if (!closing)
                        _invoiceDrafts.InitializeSaved(lease.Id, lease.Scope, saved.CorrectionRows,
                            InvoiceChildService.CanAddSavedRows(context), !InvoiceChildService.SupportsSavedCorrection(context));
                }
                // A closed form tells its dialogs and modal flow before the session goes, and the
                // ODT and file inputs held for it are released last.
                if (closing)
                {
                    _virtualDialogs.ClosedRecord(lease.Id, lease.Scope, false, recordId);
                    _modalFlows.ClosedForm(lease.Id, lease.Scope, recordId, state.closedModalValues);
                    _sessions.Close(lease.Id, lease.Scope);
                    _sourceOdtInputs.Release(lease.Id);
                    _sourceFileInputs.Release(lease.Id);
                }
            }
            return new FormSaveResult(saved.Saved, true, recordId, version, lease?.Id ?? "", values, saved.Runs,
                saved.Messages, [], [], prepared.Plan.Buttons(context))
            {
                CloseRequested = closing,
                PrintDocument = print,
                HostEffects = FormHostEffects.Project(context, true)
            };
        }
    }
}
