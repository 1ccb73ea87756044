/*
 * Exposes a local mailbox over minimal-API HTTP routes under /api/local-mail, plus one
 * preview-reading route outside that group. Account settings, passwords and labels go to
 * LocalMailboxStore; folder, message, flag, attachment, draft, send and release calls go to
 * LocalMailboxClient; contact lookups go to FormService. A group filter throws a 403 ApiException
 * for every grouped request while the LanRemoteSession setting is true. The preview route renders
 * a message body, stores it through MailPreviewStore and returns a URL that /mail-preview/{key}
 * later serves.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Mail;

public static class LocalMailboxEndpoints
{
    /// <summary>
    /// A null body or one over 2,000,000 UTF-16 characters gets a 422 ApiException before
    /// MailHtml.ForEditor runs. Otherwise the cleaned HTML comes back in the "html" field.
    /// </summary>
    internal static IResult CleanEditorHtml(CleanHtml request) => request.Html is null || request.Html.Length > 2_000_000
        ? throw new ApiException(422, "mail_html_size", "Treść HTML przekracza limit 2 MB.") : Results.Ok(new { html = MailHtml.ForEditor(request.Html) });

    public static void MapLocalMailbox(this WebApplication app)
    {
        var group = app.MapGroup("/api/local-mail");
        // The filter throws before calling next, so no handler runs and no store or client method
        // is reached on a remote session.
        group.AddEndpointFilter(async (context, next) =>
        {
            if (context.HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>().GetValue<bool>("LanRemoteSession"))
                throw new ApiException(403, "mail_local_only", "Poczta jest dostępna na lokalnym stanowisku właściciela konta Windows.");
            return await next(context);
        });
        group.MapGet("/accounts", async (LocalMailboxStore store, CancellationToken ct) => await store.ListAsync(ct));
        group.MapPost("/discover", async (MailDiscoveryRequest request, [FromServices] LocalMailboxDiscovery discovery, CancellationToken ct) => await discovery.DiscoverAsync(request, ct));
        group.MapPost("/contacts/lookup", async (ContactSearch request, [FromServices] FormService forms, CancellationToken ct) => await forms.LookupMailContactAsync(request.Email, ct));
        group.MapPost("/contacts/open", async (MailContactOpen request, [FromServices] FormService forms, CancellationToken ct) => await forms.OpenSourceMailContactAsync(request, ct));
        group.MapPost("/html", (CleanHtml request) => CleanEditorHtml(request));
        // The client sends back the revision it last read, together with the full settings object.
        group.MapPost("/accounts/{id:guid}", async (Guid id, SaveAccount request, LocalMailboxStore store, CancellationToken ct)
            => await store.SaveAsync(id, request.Revision, request.Settings, ct));
        group.MapPost("/accounts/{id:guid}/password", async (Guid id, MailPasswordChange request, LocalMailboxStore store, CancellationToken ct)
            => await store.ChangePasswordAsync(id, request, ct));
        // The account is deleted first and only then released in the client. If DeleteAsync
        // throws, ReleaseAsync is not reached. The revision comes from the query string.
        group.MapDelete("/accounts/{id:guid}", async (Guid id, long revision, LocalMailboxStore store, LocalMailboxClient mail, CancellationToken ct) =>
        {
            await store.DeleteAsync(id, revision, ct);
            await mail.ReleaseAsync(id, ct);
            return Results.NoContent();
        });
        group.MapPost("/accounts/{id:guid}/test", async (Guid id, LocalMailboxClient mail, CancellationToken ct) =>
        {
            await mail.TestAsync(id, ct);
            return Results.Ok(new { ok = true });
        });
        // Unlike /test, which takes only the id, this passes the unsaved settings and revision
        // from the body to TestDraftAsync.
        group.MapPost("/accounts/{id:guid}/test-settings", async (Guid id, SaveAccount request, LocalMailboxClient mail, CancellationToken ct) =>
        {
            await mail.TestDraftAsync(id, request.Revision, request.Settings, ct);
            return Results.Ok(new { ok = true });
        });
        group.MapGet("/{id:guid}/folders", async (Guid id, LocalMailboxClient mail, CancellationToken ct) => await mail.FoldersAsync(id, ct));
        // Missing text filters become "" and missing flags become false through == true. So
        // unread=false and an omitted unread are treated the same, and a read-only filter cannot
        // be expressed.
        group.MapGet("/{id:guid}/messages", async (Guid id, string? folder, string? query, string? cursor, string? from, string? to, string? subject,
            string? after, string? before, string? label, bool? unread, bool? starred, bool? attachments, LocalMailboxClient mail, CancellationToken ct)
            => await mail.MessagesAsync(id, folder, query, cursor, ct, new(from ?? "", to ?? "", subject ?? "",
                after ?? "", before ?? "", unread == true, starred == true, attachments == true, label ?? "")));
        group.MapGet("/{id:guid}/body", async (Guid id, string folder, uint uid, uint validity, LocalMailboxClient mail, CancellationToken ct)
            => await mail.BodyAsync(id, folder, uid, validity, ct));
        group.MapPost("/{id:guid}/flag", async (Guid id, FlagMessage request, LocalMailboxClient mail, CancellationToken ct) =>
        {
            // A single flag change reuses the batch path: a one-element uid list, action "read" or
            // "unread" from Seen, and "" for the remaining text field.
            await mail.BatchAsync(id, new(request.Folder, request.Validity, [request.Uid], request.Seen ? "read" : "unread", "", request.Revision), ct);
            return Results.NoContent();
        });
        group.MapGet("/{id:guid}/attachment", async (Guid id, string folder, uint uid, uint validity, int index, LocalMailboxClient mail, CancellationToken ct) =>
        {
            var (bytes, name) = await mail.AttachmentAsync(id, folder, uid, validity, index, ct);
            // The generic octet-stream type with a file name makes browsers download the
            // attachment rather than render it.
            return Results.File(bytes, "application/octet-stream", name);
        });
        group.MapPost("/{id:guid}/send", async (Guid id, MailDraft request, LocalMailboxClient mail, CancellationToken ct) => await mail.SendAsync(id, request, ct));
        group.MapGet("/{id:guid}/labels", async (Guid id, LocalMailboxStore store, CancellationToken ct) => await store.LabelsAsync(id, ct));
        group.MapPost("/{id:guid}/labels", async (Guid id, MailLabelSave request, LocalMailboxStore store, CancellationToken ct) => await store.SaveLabelAsync(id, request, ct));
        // version refers to the label and revision refers to the account. Both are required query
        // values.
        group.MapDelete("/{id:guid}/labels/{label:guid}", async (Guid id, Guid label, long version, long revision, LocalMailboxStore store, CancellationToken ct) =>
        {
            await store.DeleteLabelAsync(id, label, version, revision, ct);
            return Results.NoContent();
        });
        group.MapPost("/{id:guid}/folders", async (Guid id, MailFolderChange request, LocalMailboxClient mail, CancellationToken ct) =>
            Results.Ok(new { path = await mail.ChangeFolderAsync(id, request, ct) }));
        group.MapPost("/{id:guid}/batch", async (Guid id, MailBatch request, LocalMailboxClient mail, CancellationToken ct) => await mail.BatchAsync(id, request, ct));
        group.MapPost("/{id:guid}/drafts", async (Guid id, MailDraftSave request, LocalMailboxClient mail, CancellationToken ct) => await mail.SaveDraftAsync(id, request, ct));
        // ChangeFolderAsync's returned path is wrapped as { path } in a 200 response.
        group.MapDelete("/{id:guid}/drafts/{draft:guid}", async (Guid id, Guid draft, uint uid, uint validity, LocalMailboxClient mail, CancellationToken ct) =>
        {
            // RemoveDraftAsync takes the token before uid and validity, unlike the other client
            // calls.
            await mail.RemoveDraftAsync(id, draft, ct, uid, validity);
            return Results.NoContent();
        });
        group.MapPost("/{id:guid}/release", async (Guid id, LocalMailboxClient mail, CancellationToken ct) =>
        {
            await mail.ReleaseAsync(id, ct);
            return Results.NoContent();
        });
        // The account is read for its Revision, which is stored with the preview. A message with
        // no HTML is shown as encoded text inside pre, so "a<b" becomes "<pre>a&lt;b</pre>".
        group.MapPost("/{id:guid}/preview", async (Guid id, PreviewMessage request, LocalMailboxClient mail, LocalMailboxStore accounts, MailPreviewStore previews, CancellationToken ct) =>
        {
            var account = await accounts.GetAsync(id, ct);
            var body = await mail.BodyAsync(id, request.Folder, request.Uid, request.Validity, ct);
            return Results.Ok(new { url = previews.Create(id, account.Revision, body.Html ?? $"<pre>{WebUtility.HtmlEncode(body.Text)}</pre>", request.Images) });
        });
        // Mapped on app, not the group, so the LanRemoteSession filter does not run here.
        // ReadAsync gets the accounts, context and configuration to make its own checks.
        app.MapGet("/mail-preview/{key}", (string key, MailPreviewStore previews, LocalMailboxStore accounts, HttpContext context, Microsoft.Extensions.Configuration.IConfiguration cfg, CancellationToken ct)
            => previews.ReadAsync(key, accounts, context, cfg, ct));
    }
    /// <summary>
    /// Shared body for saving an account and testing unsaved settings.
    /// </summary>
    public sealed record SaveAccount(long Revision, MailAccountInput Settings);
    /// <summary>
    /// Seen true maps to the batch action "read" and false maps to "unread".
    /// </summary>
    public sealed record FlagMessage(string Folder, uint Uid, uint Validity, bool Seen, long Revision);
    /// <summary>
    /// Images defaults to false when the request omits it.
    /// </summary>
    public sealed record PreviewMessage(string Folder, uint Uid, uint Validity, bool Images = false);
    public sealed record CleanHtml(string Html);
    public sealed record ContactSearch(string Email);
}
