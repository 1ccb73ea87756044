using System.Data.Common;
using System.Security.Cryptography;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Another version's CancelPasswordDialogAsync and PreparePdfTemplateSampleAsync moved whole from
// FormService.SourceOpenAndPasswordDialog.cs (ClearSessionLocksAsync, ClearPasswordHeldLocksAsync, PrepareSelectionsAsync and a
// sourcePrint renderer exist nowhere here); FormService.SourceOpenAndPasswordDialog now runs FormService.PasswordDialogScopes's PasswordDialogClose
// and PdfTemplateSample. Kept out of the build.
public sealed partial class FormService
{
    public Task CancelPasswordDialogAsync(string token, CancellationToken ct)
    {
        PasswordDialog pending = PasswordPending(token);
        // Token validation runs synchronously, so an unknown or expired token throws before any
        // task is created.
        return Load();
        async Task Load()
        {
            using FormSessions.Lease lease = await _sessions.AcquireAsync(pending.SessionId, pending.Scope, ct);
            await _database.QueryAsync(async (c, t, info, cancel) =>
            {
                await _database.RequireFormScopeAsync(c, t, info, pending.Scope.Module, pending.Scope.FormKey,
                    pending.Scope.RecordId, pending.Scope, cancel);
                await _database.RequireAdministrationIdentityAsync(c, t, info, cancel, false);
                _database.RequireWritePermission(_configuration, info, false);
                // Locks held for the session are cleared before the dialog entry is dropped; if
                // clearing fails, the token stays valid until it expires.
                await _database.ClearSessionLocksAsync(info, xaOnly: true, token: cancel);
                await _database.ClearPasswordHeldLocksAsync(info, token: cancel);
            }, ct);
            lock (_passwordGate) _passwordDialogs.Remove(token);
        }
    }

    // Builds an unsaved sample of the current form for a chosen PDF template.
    internal Task<Printing.SourcePrintDocument> PreparePdfTemplateSampleAsync(string module, string key,
        string id, PdfTemplateSampleRequest? request, CancellationToken ct)
    {
        return Load();
        async Task<Printing.SourcePrintDocument> Load()
        {
            if (request == null) throw new ApiException(400, "print_pdf_sample_request", "Brak żądania próbnego PDF.");
            LicenseStatus license = await RequireLicense(ct);
            ValidateId(id, false);
            DatabaseStatus status = await _database.GetStatusAsync(ct);
            FormSessionScope scope = FormSessionScope.From(status, module, key, id);
            using FormSessions.Lease lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
            XmlForm form = lease.Plan.Form;
            RequireProgramAccess(form, license);
            // The template id must be 1 to 100 characters and name exactly one PDF template of the
            // leased form's layout.
            if (request.TemplateId is not { Length: > 0 and <= 100 }
                || lease.Plan.Layout.PrintTemplates.SingleOrDefault(t => t.Id == request.TemplateId)
                    is not { IsPdf: true })
                throw new ApiException(422, "print_pdf_sample_template", "Wybierz szablon PDF bieżącego formularza.");
            Printing.SourcePrintDocument document = await _database.QueryAsync(async (c, t, info, cancel) =>
            {
                await PrepareSelectionsAsync(lease.Plan.Form, lease.Context, c, t, info, cancel);
                // The sample is built from the leased plan and context and is never saved, so it
                // has no stored document or occurrence.
                return new Printing.SourcePrintDocument(sourcePrint.BuildTemplateSampleDocument(lease.Plan, lease.Context),
                    Document: null, Occurrence: null);
            }, ct);
            return document;
        }
    }
}
