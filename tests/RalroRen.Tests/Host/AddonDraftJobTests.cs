/*
 * Drives the add-on draft endpoints of the shared web host with HTTP posts and reads their JSON
 * answers. PreviewAsync posts one preview with a fixed body text. Recipients joins the returned
 * recipient array with commas so a whole list compares as one string. The second test feeds a
 * preview's eml output straight into the import endpoint.
 */
using System.Net;
using System.Text.Json;

namespace RalroRen.Tests.Host;

// The add-ons' drafts through the running host: the mailing and bulk-SMS previews de-duplicate
// their recipients after normalising them (a domain's case, a number's spaces, brackets and
// hyphens), and the mailing's .eml reads back as the same draft; a number with a letter and an
// HTML .eml are refused.
[Collection("web host")]
public sealed class AddonDraftJobTests(WebHostFixture host)
{
    private static string Recipients(JsonElement draft) =>
        string.Join(",", draft.GetProperty("recipients").EnumerateArray().Select(recipient => recipient.GetString()));

    private Task<(HttpStatusCode Status, JsonElement Body)> PreviewAsync(string kind, string recipients, string sender = "", string subject = "") =>
        host.PostAsync($"/api/addons/drafts/{kind}/preview", new { sender, recipients, subject, body = "Zapraszamy" });

    [Fact]
    public async Task TheMailingAndBulkSmsPreviewsNormaliseAndDeduplicateTheirRecipients()
    {
        // Three addresses arrive split by a newline and a semicolon. The first and third differ
        // only in the domain's case, so two remain and duplicateCount is 1. The sender's domain is
        // lowercased as well.
        var mailing = (await PreviewAsync("mailing", "a@Example.com\nb@example.com; a@EXAMPLE.com", "biuro@Firma.pl", "Oferta")).Body;
        Assert.Equal(("a@example.com,b@example.com", 1, "biuro@firma.pl"),
            (Recipients(mailing), mailing.GetProperty("duplicateCount").GetInt32(), mailing.GetProperty("sender").GetString()));
        // "+48 600-100-200" and "+48600100200" become one number once spaces and hyphens are
        // dropped. "(600) 100 300" loses its brackets and spaces and keeps no prefix.
        var sms = (await PreviewAsync("bulk-sms", "+48 600-100-200, (600) 100 300\n+48600100200")).Body;
        Assert.Equal(("+48600100200,600100300", 1), (Recipients(sms), sms.GetProperty("duplicateCount").GetInt32()));
        // A letter inside a number makes the whole preview answer 400 with an error code instead
        // of a draft.
        var letter = await PreviewAsync("bulk-sms", "600 1x0 200");
        Assert.Equal((HttpStatusCode.BadRequest, "invalid_addon_draft"), (letter.Status, letter.Body.GetProperty("errorCode").GetString()));
    }

    [Fact]
    public async Task TheMailingsEmlImportsBackAsTheSameDraft()
    {
        // The subject holds a non-ASCII letter, so the round trip also shows it survives being
        // written to and read from the .eml.
        var eml = (await PreviewAsync("mailing", "a@example.com, b@example.com", "biuro@firma.pl", "Oferta źródłowa")).Body.GetProperty("eml").GetString();
        var draft = (await host.PostAsync("/api/addons/eml/import", new { content = eml })).Body;
        Assert.Equal(("mailing", "Oferta źródłowa", "Zapraszamy", "a@example.com,b@example.com"), (draft.GetProperty("kind").GetString(),
            draft.GetProperty("subject").GetString(), draft.GetProperty("body").GetString(), Recipients(draft)));
        // A message whose Content-Type is text/html is refused with 422.
        var html = await host.PostAsync("/api/addons/eml/import", new { content = "From: a@b.pl\r\nTo: c@d.pl\r\nSubject: x\r\nContent-Type: text/html\r\n\r\n<p>x</p>\r\n" });
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "eml_format_unsupported"), (html.Status, html.Body.GetProperty("errorCode").GetString()));
    }
}
