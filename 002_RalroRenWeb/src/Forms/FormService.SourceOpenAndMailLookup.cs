/*
 * Opens a form from a pending open request found by its token, and looks up mail contacts by
 * e-mail address. OpenSourceAsync either hands off to related-form loading or loads the form
 * itself. It then may activate a starting page, binds the result to a virtual dialog or modal
 * continuation, and checks the scenario-editor request. If any later step throws, it closes the
 * session that was opened. LookupMailContactAsync checks the license and program access before
 * querying contacts, and caps the result list.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService {
    /// <summary>Opens the form that an issued open token names, as a cancellable opening job.</summary>
    internal Task<FormRecord> LoadSourceOpenAsync(SourceOpenRequest request, CancellationToken ct) =>
        _openingDialogs.Begin(job => OpenSourceAsync(request, job.Cancellation, job), _database.SourceContinuationCancellation, ct);

    internal async Task<FormRecord> OpenSourceAsync(SourceOpenRequest request, CancellationToken ct, SourceOpeningDialogs.Job job) {
        // The pending open is fetched by the request token together with the current database
        // status, so the owner's cancellation can be linked to this job below.
        SourceOpenSessions.Pending pending = _sourceOpens.Take(request.Token, await _database.GetStatusAsync(ct));
        using CancellationTokenRegistration registration = pending.OwnerCancellation.Register(job.Cancel);
        // Checked after registering, because Register runs job.Cancel at once if the owner token
        // is already cancelled; when ct is the job's own token, that surfaces here before any
        // loading.
        ct.ThrowIfCancellationRequested();
        RelatedFormRequest related = pending.Related;
        // Related requests return early, so none of the page, binding or cleanup steps below apply
        // to them.
        if (related != null)
            return await LoadRelatedCoreAsync(pending.Scope.Module, pending.Scope.FormKey, pending.Scope.RecordId, related, ct, pending.Defaults, job);

        bool hasInitialBuffers = false;
        string virtualDialog = pending.VirtualDialog;
        // A virtual dialog must pass its fingerprint check before loading; whether it carries
        // initial buffers is passed on to the load.
        if (virtualDialog != null) {
            SourceVirtualDialogs.Pending dialog = _virtualDialogs.Get(virtualDialog, pending.Scope);
            RequireVirtualDialogFingerprint(dialog);
            hasInitialBuffers = dialog.InitialBuffers != null;
        }
        FormRecord record = await LoadCoreAsync(pending.Command.Module, pending.Command.FormKey, pending.Command.RecordId, null, new(pending.Defaults), ct, null, null, false, false, pending.VirtualDialog, pending.DocumentDraft, null, null, null, null, null, pending.Command.ModalValuesIdName, job, pending.Command.CompanyCreation, hasInitialBuffers, pending.InvoiceAdvance, pending.InvoiceFinal, null, pending.CampaignHistoryContact, pending.FormDraft, null, false);
        try {
            string initialPage = pending.Command.InitialPage;
            // A starting page is applied only when one was requested and the load produced a
            // session.
            if (initialPage != null && record.SessionId is string sessionId) {
                FormSessionScope scope = FormSessionScope.From(await _database.GetStatusAsync(ct), record.Form.Module, record.Form.Key, record.RecordId);
                // If page activation fails, the session is closed here and the error is rethrown.
                try {
                    using FormSessions.Lease lease = await _sessions.AcquireAsync(sessionId, scope, ct);
                    InvoiceFormPascalHost.ActivateSourcePage(lease.Context, record.SourceLayout ?? lease.Plan.Layout, initialPage);
                    // The activated page is committed to the lease, and host effects are projected
                    // again so the returned record reflects that page.
                    lease.Commit(lease.Context, null, null);
                    record = record with { HostEffects = FormHostEffects.Project(lease.Context, true) };
                } catch {
                    _sessions.Close(sessionId, scope);
                    throw;
                }
            }

            string dialogToken = pending.VirtualDialog;
            // A virtual dialog binding takes precedence; otherwise a continuation is bound, as
            // closed when the record asked to close.
            if (dialogToken != null) {
                _virtualDialogs.Bind(dialogToken, record, FormSessionScope.From(await _database.GetStatusAsync(ct), record.Form.Module, record.Form.Key, record.RecordId));
            } else if (pending.Command.ContinuationToken is string continuation) {
                FormSessionScope scope = FormSessionScope.From(await _database.GetStatusAsync(ct), record.Form.Module, record.Form.Key, record.RecordId);
                if (record.CloseRequested)
                    _modalFlows.BindClosed(continuation, record, scope);
                else
                    _modalFlows.Bind(continuation, record, scope);
            }

            // The editor is granted only for an applicable, saveable form with a session and a
            // supported, enabled "button_glowna1" script button.
            if (pending.Command.InitialScenarioEditor) {
                if (!SourceCallCenterEditor.Applies(record.Form) || !record.CanSave || record.SessionId == null
                    || !record.ScriptButtons.Any(button => button.Name == "button_glowna1" && button.Supported && button.Enabled))
                    throw CallCenterEditorDenied();
                record = record with { InitialScenarioEditor = true };
            }
            return record;
        } catch {
            // The session is closed using the pending scope, with the module, key and record id
            // replaced by those of the loaded form.
            if (record.SessionId is string openedSession)
                _sessions.Close(openedSession, pending.Scope with { Module = record.Form.Module, FormKey = record.Form.Key, RecordId = record.RecordId });
            throw;
        }
    }

    public async Task<MailContactLookup> LookupMailContactAsync(string email, CancellationToken ct) {
        email = MailContactEmail(email);
        XmlForm form = MailContactForm();
        LicenseStatus license = await RequireLicense(ct);
        RequireProgramAccess(form, license);
        DatabaseStatus status = await _database.GetStatusAsync(ct);
        FormSessionScope scope = FormSessionScope.From(status, form.Module, form.Key, "0");
        IReadOnlyList<MailContactChoice> contacts = await _database.FindMailContactsAsync(form, scope, email, ct, null);
        // A null license counts as not read-only; writing also needs user role 0 and an allowed
        // connection.
        bool canWrite = license?.ReadOnly != true
            && status.ApplicationSession?.User.Role == 0
            && status.Connection is ConnectionInfo connection
            && WriteAllowed(connection);
        // At most 50 contacts are returned, with a flag when more exist; for example, 73 matches
        // give 50 entries and true.
        return new MailContactLookup(email, scope, contacts.Take(50).ToArray(), contacts.Count > 50, canWrite);
    }
}
