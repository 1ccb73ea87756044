using System.Net;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Integrations;

namespace RalroRen.Tests.Host;

// Reading Google contacts for the sync: the pages of an answer, the full read that replaces an
// expired sync token, and answers that are refused rather than synced half. The answers are given
// here; nothing goes to the network.
public sealed class GooglePeopleReadTests
{
    private sealed class Answers(params (HttpStatusCode Status, string Json)[] answers) : HttpMessageHandler
    {
        private int _next;
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!.Query);
            var (status, json) = answers[_next++];
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    private const string Live = """{"resourceName":"people/c1","metadata":{"sources":[{"type":"CONTACT","id":"c1","etag":"e1"}]},"names":[{"displayName":"Jan"}]}""";
    private const string Deleted = """{"resourceName":"people/c2","metadata":{"deleted":true}}""";

    [Fact]
    public async Task AnExpiredSyncTokenGivesAFullReadOfAllPages()
    {
        var answers = new Answers(
            (HttpStatusCode.BadRequest, """{"error":{"details":[{"reason":"EXPIRED_SYNC_TOKEN"}]}}"""),
            (HttpStatusCode.OK, $$"""{"connections":[{{Live}}],"nextPageToken":"p2"}"""),
            (HttpStatusCode.OK, $$"""{"connections":[{{Deleted}}],"nextSyncToken":"s2"}"""));

        var batch = await new GooglePeopleClient(new HttpClient(answers)).ReadAsync("token", "s1", default);

        Assert.Contains("syncToken=s1", answers.Asked[0]);
        Assert.DoesNotContain("syncToken=s1", answers.Asked[1]);
        Assert.Contains("pageToken=p2", answers.Asked[2]);
        Assert.Equal(("s2", true), (batch!.NextSyncToken, batch.FullSync));
        Assert.Equal(("c1", "e1", false), (batch.Contacts[0].ContactId, batch.Contacts[0].ETag, batch.Contacts[0].Deleted));
        Assert.Equal((null, true), (batch.Contacts[1].ContactId, batch.Contacts[1].Deleted));
    }

    [Theory]
    [InlineData("""{"connections":[],"nextPageToken":"p2"}""", """{"connections":[],"nextPageToken":"p2"}""")] // a page cursor repeated
    [InlineData("""{"connections":[{"resourceName":"people/c1","metadata":{}}],"nextSyncToken":"s2"}""", null)] // a live contact with no source
    [InlineData("""{"connections":[]}""", null)] // a last page without a sync token
    public async Task AnIncompleteAnswerIsRefused(string first, string? second)
    {
        var answers = second is null ? new Answers((HttpStatusCode.OK, first)) : new Answers((HttpStatusCode.OK, first), (HttpStatusCode.OK, second));
        var error = await Assert.ThrowsAsync<ApiException>(() => new GooglePeopleClient(new HttpClient(answers)).ReadAsync("token", null, default));
        Assert.Equal(502, error.StatusCode);
    }
}
