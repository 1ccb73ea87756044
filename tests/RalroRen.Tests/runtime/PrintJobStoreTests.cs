using RalroRen.Web.Database;
using RalroRen.Web.Printing;

namespace RalroRen.Tests.Runtime;

// A print preview is a job in PrintJobStore: the template's copy headings and duplicate marker
// decide which copies it may print; an information page never prints or mails.
public sealed class PrintJobStoreTests
{
    /// <summary>
    /// &lt;rwydruk&gt; marks where the copy heading goes, and &lt;ifbtnduplicate&gt; wraps text
    /// meant only for a duplicate. Together they let the job choose copies and print duplicates.
    /// </summary>
    private const string Invoice = "<html><head></head><body><h1><rwydruk></rwydruk></h1>" +
        "<ifbtnduplicate>Data duplikatu: 2026-03-05</ifbtnduplicate><p>FV 1/2026</p></body></html>";

    [Fact]
    public void AnInvoiceWithCopyHeadingsPrintsOriginalCopyAndDuplicate()
    {
        var job = new PrintJobStore().Add("FV 1/2026", Invoice);

        var both = job.RenderHtml(PrintCopy.OriginalAndCopy);
        var duplicate = job.RenderHtml(PrintCopy.Duplicate);

        Assert.True(job.CanPrintDuplicate && job.CanChoosePrintCopy);
        // In the stored preview the duplicate-only block is hidden.
        Assert.Contains("display: none", job.Html);
        // Original and copy are rendered into one document, with a forced page break before the
        // copy.
        Assert.Matches("ORYGINAŁ.*<div style=\"break-before: page; page-break-before: always\">.*KOPIA", both.Replace("\n", ""));
        Assert.Contains("DUPLIKAT", duplicate);
        Assert.Contains("display: revert", duplicate);
    }

    [Fact]
    public void AnInformationPageIsNeitherPrintedNorMailed()
    {
        var store = new PrintJobStore();
        var job = store.Add("Informacja", Invoice, informationOnly: true, mailRecipient: "jan@example.com");

        var error = Assert.Throws<ApiException>(() => store.GetPrintable(job.Id));

        Assert.Equal((403, "print_information_only"), (error.StatusCode, error.Code));
        Assert.False(job.CanPrepareMail || job.CanPrintDuplicate);
        // An information page ignores the copy choice and renders exactly as stored.
        Assert.Equal(job.Html, job.RenderHtml(PrintCopy.Duplicate));
    }

    [Fact]
    public void MailGoesOnlyFromThePreviewAsItStandsNow()
    {
        var store = new PrintJobStore();
        var job = store.Add("FV 1/2026", Invoice, mailRecipient: "jan@example.com");

        Assert.Equal("jan@example.com", store.GetMailRecipient(job));
        // Setting a printer changes the job, and after that the preview can no longer be mailed as
        // it stood.
        store.SetPreferredPrinter(job.Id, "Biuro");

        Assert.Equal("print_mail_unavailable", Assert.Throws<ApiException>(() => store.GetMailRecipient(job)).Code);
        // An unknown job id is reported as expired.
        Assert.Equal("print_expired", Assert.Throws<ApiException>(() => store.Get("brak")).Code);
    }
}
