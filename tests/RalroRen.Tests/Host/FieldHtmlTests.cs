using System.Net;

namespace RalroRen.Tests.Host;

// A form's HTML field is cleaned for the editor: scripts, event handlers and script links go, the
// markup and a web link stay (the link opens in a new window); a request without HTML is refused.
[Collection("web host")]
public sealed class FieldHtmlTests(WebHostFixture host)
{
    [Fact]
    public async Task TheFieldsHtmlIsCleaned()
    {
        var html = """<p onclick="x()">Ala <b>ma</b> kota<script>alert(1)</script></p><a href="javascript:alert(1)">zły</a><a href="https://example.com">dobry</a>""";
        var cleaned = (await host.PostAsync("/api/forms/field-html", new { html })).Body.GetProperty("html").GetString();
        Assert.Equal("""<p>Ala <b>ma</b> kota</p><a>zły</a><a href="https://example.com" target="_blank" rel="noopener noreferrer">dobry</a>""", cleaned);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await host.PostAsync("/api/forms/field-html")).Status);
    }
}
