namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Opens a record of a form (id "0" for a new one), optionally from a navigation list. The
    /// opening runs as a cancellable dialog job, so questions asked while opening can be answered.
    /// </summary>
    public Task<FormRecord> LoadAsync(string module, string key, string id, FormNavigationOrigin? origin,
        CancellationToken ct) =>
        _openingDialogs.Begin(job => LoadCoreAsync(module, key, id, origin, null, job.Cancellation, job: job),
            _database.SourceContinuationCancellation, ct);

    public Task<FormRecord> LoadAsync(string module, string key, string id, CancellationToken ct) =>
        LoadAsync(module, key, id, null, ct);
}
