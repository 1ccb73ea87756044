/*
 * Builds and measures campaign content, and exposes the campaign HTTP endpoints. CampaignContent
 * holds five fixed email templates. Render wraps editor HTML, checked by Clean, in a branded table
 * layout chosen by template id, then passes the result through MailHtml.Clean. MeasureSms counts
 * GSM-7 or UTF-16 units to work out how many SMS parts a body needs. MapCampaigns registers routes
 * under one group whose filter rejects every request when LanRemoteSession is set, and hands each
 * route to CampaignCommunications.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Mail;

namespace RalroRen.Web.Tools;

public sealed record CampaignTemplate(string Id, string Name, string Description, string Color, string Starter);
public sealed record CampaignSaved(Guid Id, string Title, string Kind, DateTimeOffset Updated, int Sent, int Total, bool Started);
/// <summary>
/// Encoding is "GSM-7" or "Unicode"; Units is the counted total; PartSize is the per-part limit
/// that applies to that total.
/// </summary>
public sealed record SmsParts(string Encoding, int Units, int Parts, int PartSize);

public static class CampaignContent
{
    /// <summary>
    /// Render finds a template with SingleOrDefault, so each Id must stay unique; a duplicate would
    /// make the lookup throw.
    /// </summary>
    public static readonly IReadOnlyList<CampaignTemplate> Templates =
    [
        new("letter", "List firmowy", "Spokojny, klasyczny list z podpisem firmy", "#2457a7", "<p>Dzień dobry,</p><p>Wpisz treść wiadomości do swoich klientów.</p><p>Z pozdrowieniami</p>"),
        new("offer", "Nowa oferta", "Wyrazisty nagłówek i miejsce na korzyści", "#007f70", "<p><strong>Poznaj naszą nową ofertę</strong></p><p>Opisz produkt lub usługę i korzyści dla klienta.</p><ul><li>Pierwsza korzyść</li><li>Druga korzyść</li></ul><p>Skontaktuj się z nami, aby dowiedzieć się więcej.</p>"),
        new("news", "Newsletter", "Aktualności i krótkie informacje", "#6650a4", "<p><strong>Co nowego w naszej firmie?</strong></p><p>Najważniejsza wiadomość tego miesiąca.</p><p><strong>Warto wiedzieć</strong></p><p>Dodaj kolejną aktualność i przydatny odnośnik.</p>"),
        new("invite", "Zaproszenie", "Eleganckie zaproszenie na spotkanie", "#ab6230", "<p><strong>Zapraszamy na spotkanie</strong></p><p>Przedstaw temat wydarzenia.</p><p><strong>Kiedy:</strong> wpisz datę i godzinę<br><strong>Gdzie:</strong> wpisz miejsce lub link</p><p>Odpowiedz na tę wiadomość, aby potwierdzić udział.</p>"),
        new("thanks", "Podziękowanie", "Ciepła wiadomość po zakupie lub współpracy", "#a44470", "<p><strong>Dziękujemy za zaufanie!</strong></p><p>Dodaj kilka słów podziękowania za zakup lub współpracę.</p><p>Jesteśmy do dyspozycji, jeśli potrzebujesz pomocy.</p>")
    ];

    public static string Clean(string html)
    {
        // Null input, or more than 1,000,000 UTF-16 characters, is rejected with 422 before
        // reaching MailHtml.ForEditor.
        if (html is null || html.Length > 1_000_000) throw new ApiException(422, "campaign_html", "HTML wiadomości może mieć do 1 MB.");
        return MailHtml.ForEditor(html);
    }

    public static string Render(string template, string html, string subject, CampaignBrand brand)
    {
        // An unknown template id becomes a 422 error, so the switch below only ever sees the five
        // known ids.
        var t = Templates.SingleOrDefault(x => x.Id == template) ?? throw new ApiException(422, "campaign_template", "Wybierz jeden z pięciu szablonów.");
        // Only the invite and thanks layouts center the logo and the message body.
        var centered = t.Id is "invite" or "thanks";
        // An empty Logo produces no img tag at all; a non-empty value is HTML-encoded into the src
        // attribute.
        var logo = brand.Logo.Length > 0 ? $"<img alt=\"Logo firmy\" src=\"{WebUtility.HtmlEncode(brand.Logo)}\" style=\"max-width:180px;max-height:80px;display:block;margin:{(centered ? "0 auto 18px" : "0 0 18px")}\">" : "";
        var name = WebUtility.HtmlEncode(brand.Name);
        var subjectHtml = WebUtility.HtmlEncode(subject);
        var heading = $"<h1 style=\"font-size:27px;line-height:1.3;margin:18px 0 0\">{subjectHtml}</h1>";
        // The discard arm can only be "thanks", because the lookup above has already rejected
        // other ids.
        var header = t.Id switch
        {
            "letter" => $"<td style=\"padding:30px;border-top:4px solid {t.Color}\">{logo}<strong>{name}</strong></td>",
            "offer" => $"<td style=\"padding:36px 30px;background-color:{t.Color};color:#ffffff\">{logo}<small>OFERTA · {name}</small>{heading}</td>",
            "news" => $"<td style=\"padding:24px 30px;border-top:10px solid {t.Color}\">{logo}<strong style=\"color:{t.Color};letter-spacing:2px\">NEWSLETTER</strong><p>{name}</p>{heading}</td>",
            "invite" => $"<td style=\"padding:40px 30px;background-color:#faf2e9;border-bottom:3px solid {t.Color};text-align:center;color:{t.Color}\">{logo}<small>{name}</small>{heading}</td>",
            _ => $"<td style=\"padding:40px 30px;background-color:#fbeff5;text-align:center;color:{t.Color}\">{logo}<strong>{name}</strong>{heading}<p style=\"font-size:14px\">Dobrze, że jesteś z nami.</p></td>"
        };
        var alignment = centered ? "text-align:center;" : "";
        // The body goes through Clean again here, so null or oversized HTML fails inside Render as
        // well.
        var message = $"<div style=\"background-color:#eef2f6;padding:28px 12px;font-family:Arial,sans-serif\"><table role=\"presentation\" width=\"100%\" style=\"max-width:640px;margin:0 auto;border-collapse:collapse;background-color:#ffffff\"><tr>{header}</tr><tr><td style=\"padding:30px;font-size:16px;line-height:1.7;color:#263446;{alignment}\">{Clean(html)}</td></tr><tr><td style=\"padding:20px 30px;border-top:1px solid #e3e8ee;color:#697586;font-size:12px\">{name}</td></tr></table></div>";
        return MailHtml.Clean(message, false);
    }

    public static SmsParts MeasureSms(string body)
    {
        // These are the GSM 03.38 default alphabet, costing one unit each, and its extension
        // table, costing two units each (escape plus character).
        var basic = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        var extended = "\f^{}\\[~]|€";
        var gsmUnits = 0;
        var unicode = false;
        foreach (var ch in body)
        {
            if (basic.Contains(ch)) gsmUnits++;
            else if (extended.Contains(ch)) gsmUnits += 2;
            else { unicode = true; break; }
        }
        // In Unicode mode the units are UTF-16 code units; for example "Zażółć" counts 6.
        if (unicode) gsmUnits = body.Length;
        var single = unicode ? 70 : 160;
        // Concatenated parts hold less (153/67 instead of 160/70) because each part carries a
        // header.
        var multi = unicode ? 67 : 153;
        var parts = gsmUnits == 0 ? 0 : 1;
        var carried = 0;
        // A message that fits in one part skips packing. For example, 161 GSM units fill one part
        // with 153 and a second with 8, giving 2.
        if (gsmUnits > single)
            foreach (var rune in body.EnumerateRunes())
            {
                // Units are counted per rune, so a surrogate pair (2 units) or an extended GSM
                // character (2 units) is never split across two parts.
                var units = unicode ? rune.Utf16SequenceLength : extended.Contains((char)rune.Value) ? 2 : 1;
                // A new part starts when the next rune would overflow the current one.
                if (carried + units > multi) { parts++; carried = 0; }
                carried += units;
            }
        return new(unicode ? "Unicode" : "GSM-7", gsmUnits, parts, gsmUnits <= single ? single : multi);
    }
}

public static class CampaignEndpoints
{
    public static void MapCampaigns(this WebApplication app)
    {
        var group = app.MapGroup("/api/addons/campaigns");
        group.AddEndpointFilter(async (context, next) =>
        {
            // The filter throws 403 before any handler runs whenever the LanRemoteSession setting
            // is true.
            if (context.HttpContext.RequestServices.GetRequiredService<IConfiguration>().GetValue<bool>("LanRemoteSession")) throw new ApiException(403, "mail_local_only", "Wysyłka przez lokalne konta poczty jest dostępna na tym stanowisku Windows.");
            return await next(context);
        });
        group.MapGet("/context", (CampaignCommunications service, CancellationToken ct) => service.ContextAsync(ct));
        group.MapPost("/preview", (CampaignDraft request, CampaignCommunications service, CancellationToken ct) => service.PreviewAsync(request, ct));
        group.MapPost("/prepare", (CampaignDraft request, CampaignCommunications service, CancellationToken ct) => service.PrepareAsync(request, ct));
        group.MapPost("/send", (CampaignSend request, CampaignCommunications service, CancellationToken ct) => service.SendAsync(request, ct));
        group.MapPost("/drafts", (CampaignDraft request, CampaignCommunications service, CancellationToken ct) => service.SaveDraftAsync(request, ct));
        group.MapPost("/drafts/{id:guid}/open", (Guid id, CampaignRestore request, CampaignCommunications service, CancellationToken ct) => service.RestoreAsync(id, request.Scope, ct));
        // Here the scope comes from the query string, while opening a draft reads it from the
        // request body. A successful delete returns 204.
        group.MapDelete("/drafts/{id:guid}", async (Guid id, string scope, CampaignCommunications service, CancellationToken ct) => { await service.DeleteAsync(id, scope, ct); return Results.NoContent(); });
    }
}
