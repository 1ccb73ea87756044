/*
 * Keeps print previews in memory as immutable job records keyed by a random hex id, so that a
 * preview built once can later be opened, printed, mailed or bound to source actions. Add and
 * AddBatch prune old retention groups, run the HTML through LegacyPrintDuplicate.Prepare and store
 * the job. Get and GetPrintable read a job back and treat anything older than ten minutes as
 * expired. Updates never change a job in place: they replace the stored record with a modified
 * copy.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using System.Collections.Concurrent;

namespace RalroRen.Web.Printing;

public sealed record PrintJob(string Id, string Title, string Html, DateTimeOffset CreatedAt,
    bool Landscape = false)
{
    public PrintListLayout? ListLayout { get; internal init; }
    public decimal? PaperWidthMm { get; init; }
    public decimal? PaperHeightMm { get; init; }
    public string PreferredPrinter { get; init; } = "";
    internal string? MailRecipient { get; init; }
    public bool CanPrepareMail => MailRecipient is not null;
    public bool CanPrintDuplicate { get; internal init; }
    public bool CanChoosePrintCopy { get; internal init; }
    public string RenderHtml(bool duplicate = false) => RenderHtml(duplicate
        ? PrintCopy.Duplicate : PrintCopy.Original);
    /// <summary>
    /// Copies ranked strictly between Original and Duplicate render only when CanChoosePrintCopy is
    /// set, and Duplicate renders only when CanPrintDuplicate is set. Original and every refused
    /// copy return the stored Html unchanged.
    /// </summary>
    public string RenderHtml(PrintCopy copy) => (copy is > PrintCopy.Original and < PrintCopy.Duplicate
        ? CanChoosePrintCopy
        : copy is PrintCopy.Duplicate && CanPrintDuplicate)
        ? LegacyPrintDuplicate.Render(Html, copy) : Html;

    /// <summary>
    /// For an attachment, the cleaned HTML gets a doctype, and each ordinal "&lt;head&gt;" match
    /// gets a UTF-8 charset and a Content-Security-Policy. That policy allows only inline styles
    /// and data: images and blocks base changes and form posts.
    /// </summary>
    public static string PrepareMailHtml(string html, bool attachment) => attachment
        ? "<!doctype html>" + MailHtml.Clean(html, true).Replace("<head>",
            "<head><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" " +
            "content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:; " +
            "base-uri 'none'; form-action 'none'\">", StringComparison.Ordinal)
        : MailHtml.ForEditor(html);
    internal bool InformationOnly { get; init; }
    /// <summary>
    /// Defaults to the job's own Id, so a single job forms its own group; AddBatch gives all its
    /// pages one shared group.
    /// </summary>
    internal string RetentionGroup { get; init; } = Id;
    internal SourcePreviewBinding<FormPreviewOwner>? FormActions { get; init; }
    internal SourcePreviewBinding<ListPreviewOwner>? ListActions { get; init; }
    internal SourcePreviewBinding<ChildPreviewOwner>? ChildActions { get; init; }
}

public sealed record OpenPrintRequest(string JobId);
public sealed record DirectPrintRequest(string JobId, string PrinterName);

public sealed class PrintJobStore
{
    private readonly ConcurrentDictionary<string, PrintJob> _jobs =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Counts only jobs from the last ten minutes; expired jobs stay in the dictionary until Prune
    /// or Clear removes them.
    /// </summary>
    public int Count => _jobs.Values.Count(j => j.CreatedAt >= DateTimeOffset.UtcNow.AddMinutes(-10));

    public PrintJob Add(string title, string html, bool landscape = false,
        decimal? paperWidthMm = null, decimal? paperHeightMm = null,
        bool informationOnly = false, string? mailRecipient = null,
        PrintListLayout? listLayout = null)
    {
        // Width and height must both be given or both omitted, each between 10 and 1300 mm. For
        // example, 210 by 297 passes, while a width alone or 5 mm fails with 400.
        if ((paperWidthMm is null) != (paperHeightMm is null)
            || paperWidthMm is < 10 or > 1300 || paperHeightMm is < 10 or > 1300)
            throw new ApiException(400, "print_paper_size", "Niepoprawny rozmiar papieru.");
        Prune();
        var prepared = LegacyPrintDuplicate.Prepare(html);
        var job = new PrintJob(Guid.NewGuid().ToString("N"), title, prepared.Html, DateTimeOffset.UtcNow,
            landscape) { PaperWidthMm = paperWidthMm, PaperHeightMm = paperHeightMm,
                InformationOnly = informationOnly,
                MailRecipient = informationOnly ? null : mailRecipient,
                CanPrintDuplicate = !informationOnly && prepared.CanPrintDuplicate,
                CanChoosePrintCopy = !informationOnly && prepared.CanChoosePrintCopy,
                ListLayout = informationOnly ? null : listLayout };
        _jobs[job.Id] = job;
        return job;
    }

    private void Prune()
    {
        // Groups are ranked by their newest job, and all but the eight most recent are removed.
        // Because this runs before the new job is stored, nine groups can exist right after an
        // add.
        var removable = _jobs.Values.GroupBy(j => j.RetentionGroup)
            .OrderByDescending(g => g.Max(j => j.CreatedAt)).Skip(8);
        foreach (var group in removable)
            foreach (var job in group) _jobs.TryRemove(job.Id, out _);
    }

    internal IReadOnlyList<PrintJob> AddBatch(IReadOnlyList<SourcePrintDocument> pages)
    {
        // The limits are 100 pages and 8,000,000 HTML characters in total; lengths are summed as
        // long so the total cannot overflow int.
        if (pages.Count > 100 || pages.Sum(p => (long)p.Html.Length) > 8_000_000)
            throw new ApiException(422, "print_preview_size", "Lista przekracza limit podglądów.");
        Prune();
        var group = Guid.NewGuid().ToString("N");
        // Every page shares one group id and one timestamp, so a batch expires and is pruned as a
        // unit.
        var created = DateTimeOffset.UtcNow;
        // ToArray runs the lambda at once, so all pages are stored before returning rather than on
        // each enumeration.
        return pages.Select(page =>
        {
            var prepared = LegacyPrintDuplicate.Prepare(page.Html);
            var job = new PrintJob(Guid.NewGuid().ToString("N"), page.Title, prepared.Html,
                created) { RetentionGroup = group,
                    InformationOnly = page.InformationOnly,
                    CanPrintDuplicate = !page.InformationOnly && prepared.CanPrintDuplicate,
                    CanChoosePrintCopy = !page.InformationOnly && prepared.CanChoosePrintCopy };
            _jobs[job.Id] = job;
            return job;
        }).ToArray();
    }

    public PrintJob Get(string id)
    {
        // A null id is looked up as the empty string, and a stored job older than ten minutes
        // counts as missing.
        if (!_jobs.TryGetValue(id ?? "", out var found)
            || found.CreatedAt < DateTimeOffset.UtcNow.AddMinutes(-10))
            throw new ApiException(404, "print_expired", "Podgląd wydruku wygasł. Przygotuj go ponownie.");
        return found;
    }

    public void Clear() => _jobs.Clear();

    /// <summary>A disconnected session leaves no print preview behind for the next one.</summary>
    public Task DisconnectAsync(CancellationToken ct)
    {
        Clear();
        return Task.CompletedTask;
    }

    public PrintJob GetPrintable(string id)
    {
        var job = Get(id);
        // Information-only jobs remain readable through Get but are refused here with 403.
        return job.InformationOnly ? throw new ApiException(403,
            "print_information_only", "Ten podgląd służy do wyświetlania informacji.") : job;
    }

    /// <summary>
    /// Stores a copy carrying the binding only if the job exists and still matches the value just
    /// read; otherwise it returns false. Age is not checked here.
    /// </summary>
    internal bool BindFormActions(string id, SourcePreviewBinding<FormPreviewOwner> binding) =>
        _jobs.TryGetValue(id, out var current)
        && _jobs.TryUpdate(id, current with { FormActions = binding }, current);

    public string GetMailRecipient(PrintJob expected)
    {
        var job = GetPrintable(expected.Id);
        // The caller must hold the exact stored instance, because any binding or printer update
        // replaces it and an older reference then gets 409.
        return job.MailRecipient is not null && ReferenceEquals(job, expected) ? job.MailRecipient
            : throw new ApiException(409, "print_mail_unavailable",
                "Przygotuj ponownie wydruk z odbiorcą wiadomości.");
    }

    internal bool BindListActions(string id, SourcePreviewBinding<ListPreviewOwner> binding) =>
        _jobs.TryGetValue(id, out var current)
        && _jobs.TryUpdate(id, current with { ListActions = binding }, current);

    internal bool BindChildActions(string id, SourcePreviewBinding<ChildPreviewOwner> binding) =>
        _jobs.TryGetValue(id, out var current)
        && _jobs.TryUpdate(id, current with { ChildActions = binding }, current);

    internal void SetPreferredPrinter(string id, string name)
    {
        var current = Get(id);
        // If another update replaced the job after Get, TryUpdate fails and the name is not
        // stored.
        _jobs.TryUpdate(id, current with { PreferredPrinter = name }, current);
    }
}
