using RalroRen.Web.Database;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Prepares the print of one saved record. A sales invoice is rendered by the invoice
    /// documents with the chosen template file; any other record gets the general print of its
    /// stored values, unless the form prints through its own hooks or a template file, which run
    /// as the form's print event in its session (PrintRequested).
    /// </summary>
    public async Task<object> PreparePrintAsync(string module, string key, string id, SourcePrintRequest request,
        PrintJobStore jobs, InvoiceDocuments invoices, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        ValidateId(id);
        if (module == "04_faktury" && key == "dk_faktury:idsprzedazowa")
        {
            RequireProgramAccess(_catalog.Get(module, key), license);
            var template = request.TemplateId is null ? null
                : LegacyFormPrintTemplates.Select(new LegacyFormLayoutCatalog(_catalog).Get(module, key), request.TemplateId);
            return await invoices.PrepareAsync(id, ct, null, request.Version,
                template?.File is (null or "" or "#SYSTEM#" or "#standard#") ? null : template.File, template?.Caption);
        }
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        var sessionId = request.SessionId ?? (await LoadAsync(module, key, id, ct)).SessionId
            ?? throw new ApiException(422, "print_form_session", "Otwórz formularz przed wydrukiem.");
        using var lease = await _sessions.AcquireAsync(sessionId, scope, ct);
        RequireProgramAccess(lease.Plan.Form, license);
        // The template is chosen among those the licence and permissions leave (as the form shows them).
        var (selected, _) = await ResolvePrintCommandAsync(lease.Plan, lease.Context, request.TemplateId, license, ct, checkButtons: false);
        if (lease.Plan.HasPrintHooks || selected is not ("" or "#SYSTEM#" or "#standard#"))
        {
            return new FormObjectResult(null, null, null) { PrintRequested = true };
        }
        return await _database.QueryAsync<object>(async (c, tx, info, token) =>
        {
            var snapshot = await new DefaultPrintRequest
            {
                service = this, id = id, context = lease.Context, plan = lease.Plan, license = license,
                c = c, tx = tx, info = info, token = token
            }.ReadAsync(request.Version ?? lease.Version);
            var job = jobs.Add(snapshot.Rendered.Title, snapshot.Rendered.Html, snapshot.Rendered.Landscape,
                null, null, false, snapshot.MailRecipient);
            return new SourcePrintDocument(job.Id, job.Title, job.Html, "source-record", snapshot.Warnings, [])
            {
                CanPrepareMail = job.CanPrepareMail,
                CanPrintDuplicate = job.CanPrintDuplicate
            };
        }, ct);
    }
}
