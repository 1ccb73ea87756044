/*
 * Holds short-lived HTML mail previews in memory, each behind a random single-use URL. Create
 * drops expired entries and evicts the earliest ones until the store is within its count and size
 * caps, then stores the preview for one minute. ReadAsync removes the entry on first read and
 * rejects it if the account's revision has changed. Otherwise it serves the HTML with no caching
 * and a restrictive Content-Security-Policy.
 */
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using Microsoft.AspNetCore.Http;

namespace RalroRen.Web.Mail;

public sealed class MailPreviewStore
{
    private readonly Dictionary<string, Preview> previews = new(StringComparer.Ordinal);
    private readonly object gate = new();
    public string Create(Guid account, long revision, string html, bool images)
    {
        if (html.Length > 10_000_000) throw new ApiException(422, "mail_html_size", "Podgląd HTML przekracza limit.");
        lock (gate)
        {
            foreach (var expired in previews.Where(pair => pair.Value.Expires < DateTimeOffset.UtcNow).Select(pair => pair.Key).ToArray()) previews.Remove(expired);
            // Fewer than eight entries may remain, and their HTML plus the new one must fit in
            // 16,000,000 characters. For example, three entries totalling 15,000,000 and a new
            // 2,000,000 force evictions until the sum fits. Every entry lives one minute, so the
            // soonest expiry is the oldest entry.
            while (previews.Count > 0 && (previews.Count >= 8 || previews.Values.Sum(value => value.Html.Length) + html.Length > 16_000_000))
                previews.Remove(previews.MinBy(pair => pair.Value.Expires).Key);
            // 32 random bytes give a 64-character hex key.
            var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            previews[key] = new(account, revision, html, images, DateTimeOffset.UtcNow.AddMinutes(1));
            return $"/mail-preview/{key}";
        }
    }
    public async Task<IResult> ReadAsync(string key, LocalMailboxStore accounts, HttpContext context, Microsoft.Extensions.Configuration.IConfiguration configuration, CancellationToken ct)
    {
        if (configuration.GetValue<bool>("LanRemoteSession")) throw new ApiException(403, "mail_local_only", "Poczta jest lokalna.");
        Preview view;
        // The entry is removed before any check, so a key works at most once even when the
        // revision check fails.
        lock (gate) if (!previews.Remove(key, out view!) || view.Expires < DateTimeOffset.UtcNow) return Results.NotFound();
        var account = await accounts.GetAsync(view.Account, ct);
        if (account.Revision != view.Revision) return Results.NotFound();
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
        // With Images set, http and https images may load; otherwise only data: images do.
        // Scripts, forms and base changes stay blocked.
        context.Response.Headers.ContentSecurityPolicy = "default-src 'none'; script-src 'none'; style-src 'unsafe-inline'; img-src data:" + (view.Images ? " https: http:" : "") + "; base-uri 'none'; form-action 'none'; frame-ancestors 'self'";
        return Results.Content("<!doctype html><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><style>body{font:15px/1.6 system-ui;color:#172033;background:white;margin:20px;overflow-wrap:anywhere}img{max-width:100%;height:auto}table{max-width:100%}pre{white-space:pre-wrap}blockquote{border-left:3px solid #d2dbe7;padding-left:12px;margin-left:4px}</style>" + view.Html, "text/html; charset=utf-8");
    }
    private sealed record Preview(Guid Account, long Revision, string Html, bool Images, DateTimeOffset Expires);
}

public sealed record RecordAttachmentMailDraft(string Id, string Recipient, string Subject, IReadOnlyList<MailFile> Attachments)
{
    internal static void RequireLocal(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Shares the LanRemoteSession check used by ReadAsync, with a longer message.
        if (configuration.GetValue<bool>("LanRemoteSession"))
            throw new ApiException(403, "mail_local_only", "Poczta jest dostępna na lokalnym stanowisku właściciela konta Windows.");
    }
}
