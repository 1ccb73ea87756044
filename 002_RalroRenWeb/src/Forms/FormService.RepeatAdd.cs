/*
 * Opens a fresh new-record form after a successful save on a form that allows repeat adding, then
 * retires the saved session. A form with a related parent is reloaded through the related path
 * with the stored defaults. Any other form loads as record "0" with the stored origin, defaults
 * and dialog options. The new form then replaces the old one as the child in the modal and virtual
 * dialog flows. If that replacement fails, the new session is closed and the error is rethrown. On
 * success the old session is closed and its product selection and cart invoice entries are
 * removed.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    internal async Task<FormRecord> OpenRepeatAddAsync(
        string module,
        string key,
        string? id,
        FormKeepAliveRequest request,
        CancellationToken ct,
        SourceOpeningDialogs.Job job)
    {
        // Repeat add starts from an existing saved record, so a new-record id is rejected.
        ValidateId(id, allowNew: false);
        _modalFlows.RequireIdle(request.SessionId);
        var databaseStatus = await _database.GetStatusAsync(ct).ConfigureAwait(false);
        var scope = FormSessionScope.From(databaseStatus, module, key, id);
        var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct).ConfigureAwait(false);
        try
        {
            // While the new form loads, cancelling the session's source continuation cancels the
            // job.
            using (var registration = lease.SourceContinuationCancellation.Register(job.Cancel))
            {
                ct.ThrowIfCancellationRequested();
                var source = _catalog.Get(module, key);
                var repeatAdd = lease.RepeatAddOpen;
                // A 409 error is raised unless the lease marked repeat add as ready with stored
                // data and the catalog source enables a new record after add.
                if (!lease.RepeatAddReady || repeatAdd is null || !source.NewRecordAfterAdd)
                    throw new ApiException(409, "form_repeat_add_unavailable", "Nowy rekord można otworzyć po poprawnym zapisie formularza z włączonym ponownym dodawaniem.");
                FormRecord candidate;
                var parent = lease.Parent;
                if (parent is not null)
                    candidate = await LoadRelatedCoreAsync(parent.Scope.Module, parent.Scope.FormKey, parent.Scope.RecordId,
                        new RelatedFormRequest(parent.SourceIdentity, "0", parent.SessionId), ct, repeatAdd.Defaults, job)
                        .ConfigureAwait(false);
                else
                    candidate = await LoadCoreAsync(module, key, "0", repeatAdd.Origin, new(repeatAdd.Defaults), ct, recordScope: scope with { RecordId = "0" }, job: job,
                        modalValuesIdName: _modalFlows.ValuesMode(lease.Id, lease.Scope),
                        virtualDialog: repeatAdd.VirtualDialog, calendar: repeatAdd.Calendar,
                        resourcePlanner: repeatAdd.ResourcePlanner).ConfigureAwait(false);
                try
                {
                    var databaseStatusNow = await _database.GetStatusAsync(ct).ConfigureAwait(false);
                    var currentScope = FormSessionScope.From(databaseStatusNow, candidate.Form.Module, candidate.Form.Key, candidate.RecordId);
                    // Both replacements use a scope built from the candidate's own form, key and
                    // record id and the current database status.
                    _modalFlows.ReplaceChild(lease.Id, lease.Scope, candidate, currentScope);
                    _virtualDialogs.ReplaceChild(lease.Id, lease.Scope, candidate, currentScope);
                }
                catch
                {
                    // The candidate's session is closed so that a failed replacement leaves no
                    // extra session behind. Its scope is the old scope with the module, form key
                    // and record id swapped.
                    string? childSessionId = candidate.SessionId;
                    if (childSessionId is not null)
                        _sessions.Close(childSessionId, scope with
                        {
                            Module = candidate.Form.Module,
                            FormKey = candidate.Form.Key,
                            RecordId = candidate.RecordId
                        });
                    throw;
                }
                // The job is detached from the session's cancellation before that session is
                // closed.
                registration.Dispose();
                _sessions.Close(lease.Id, lease.Scope);
                // Entries keyed by the old session id are dropped together with the session.
                _productSelections.TryRemove(lease.Id, out _);
                _workspaceCartInvoices.TryRemove(lease.Id, out _);
                return candidate;
            }
        }
        finally { lease.Dispose(); }
    }
}
