using System.Text;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Creator;
using RalroRen.Web.Database;

namespace RalroRen.Tests.Host;

// The creator's file import: an uploaded CSV is read into cells and kept for its own session only,
// three analyses at a time.
public sealed class CreatorUploadsTests
{
    /// <summary>
    /// An empty configuration, so the uploads run on their default limits.
    /// </summary>
    private static CreatorUploads Uploads() => new(new ConfigurationBuilder().Build());

    private static byte[] Csv(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void ACsvIsReadIntoCellsForItsSession()
    {
        var uploads = Uploads();
        // The byte order mark is dropped, the quoted cell keeps its semicolon with each doubled
        // quote made one, and both CRLF and LF end a row. "12,50" stays text, so a decimal comma
        // is not turned into a number.
        var upload = uploads.Add("s1", Csv("\uFEFFnazwa;cena\r\n\"Kawa; \"\"ziarno\"\"\";12,50\n"), "towary.csv", ';');

        var sheet = Assert.Single(uploads.Get("s1", upload.Id).Workbook.Sheets);
        Assert.Equal((2, 2), (sheet.LastRow, sheet.LastColumn));
        Assert.Equal("Kawa; \"ziarno\"", sheet.Cells[2][1].Value);
        Assert.Equal("12,50", sheet.Cells[2][2].Value);
        // Another session asking for the same id gets 409, not the upload.
        Assert.Equal(409, Assert.Throws<ApiException>(() => uploads.Get("s2", upload.Id)).StatusCode);
    }

    [Fact]
    public void AColumnWithALongValueIsProposedWithoutAnOptionList()
    {
        var uploads = Uploads();
        var upload = uploads.Add("s1", Csv("opis\n" + new string('x', 300) + "\nkrótki\n"), "opisy.csv", ';');
        var workbook = uploads.Get("s1", upload.Id).Workbook;

        var proposal = CreatorMapping.Propose(workbook, new CreatorSelection(Assert.Single(workbook.Sheets).Name, 1, 2, 3, 1, 1), uploads.Limits);

        var field = Assert.Single(proposal.Fields);
        // One value of 300 characters is enough to make the column multiline with no options, even
        // though the other value is short.
        Assert.Equal(("multiline", 0), (field.Type, field.Options?.Length ?? 0));
    }

    [Theory]
    [InlineData("a;\"b\"c\n", "towary.csv")] // text after a closing quote
    [InlineData("a;\"b\n", "towary.csv")] // a quote never closed
    [InlineData("a;b\n", "towary.txt")] // neither .csv nor .xlsx
    [InlineData("a;b\n", "towary.xlsx")] // not a workbook
    public void ABadFileIsRefused(string text, string name) =>
        Assert.Equal(422, Assert.Throws<ApiException>(() => Uploads().Add("s1", Csv(text), name, ';')).StatusCode);

    [Fact]
    public void ASessionKeepsThreeAnalysesAndANewSessionDropsThem()
    {
        var uploads = Uploads();
        var first = uploads.Add("s1", Csv("a\n"), "a.csv", ';');
        var second = uploads.Add("s1", Csv("a\n"), "a.csv", ';');
        uploads.Add("s1", Csv("a\n"), "a.csv", ';');
        // The fourth analysis in one session is refused with 429.
        Assert.Equal(429, Assert.Throws<ApiException>(() => uploads.Add("s1", Csv("a\n"), "a.csv", ';')).StatusCode);

        uploads.Remove("s1", first.Id);
        // Removing one frees a slot for the same session.
        uploads.Add("s1", Csv("a\n"), "a.csv", ';');
        uploads.Add("s2", Csv("a\n"), "a.csv", ';');
        // An upload in a new session has dropped the old session's analyses.
        Assert.Throws<ApiException>(() => uploads.Get("s1", second.Id));
    }
}
