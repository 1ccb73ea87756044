using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

// Slow side of the reference data file: downloads the feed and publishes it
// through ReferenceDataStore. Kept apart from ReferenceDataStore so the file
// reading path never depends on a download. The caller passes the internet
// preference in explicitly, so this service reads no configuration itself.
public sealed class ReferenceDataImport
{
    private readonly ReferenceDataClient _client;
    private readonly ReferenceDataStore _store;

    public ReferenceDataImport(ReferenceDataClient client, ReferenceDataStore store)
    {
        _client = client;
        _store = store;
    }

    /// <summary>
    /// Returns the first flag true and downloads nothing when disabled, though cancellation is
    /// still honoured.
    /// </summary>
    public async Task<ReferenceDataImportResult> RunAsync(bool enabled, CancellationToken ct = default)
    {
        // Downloads only when the caller's internet preference allows it; an
        // import that completed while waiting for the gate is reused.
        if (!enabled)
        {
            ct.ThrowIfCancellationRequested();
            return new ReferenceDataImportResult(true, false);
        }
        // Generation is captured before waiting, so a publish by the import holding the gate shows
        // up as a change.
        var seen = _store.Generation;
        await _store.ImportGate.WaitAsync(ct);
        try
        {
            if (_store.Generation != seen)
            {
                var current = await _store.ReadAsync(ct);
                // Reuses the other import's result instead of downloading the same feed again.
                return new ReferenceDataImportResult(false, false, current) { Reused = true };
            }
            var snapshot = await _client.DownloadAsync(ct);
            return await _store.PublishAsync(snapshot, ct);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // File errors become a 503 while the previously published file stays in place.
            throw new ApiException(503, "reference_data_store_unavailable",
                "Nie udało się zapisać magazynu kursów i odsetek. Poprzedni zapis pozostaje dostępny.",
                ex);
        }
        finally
        {
            _store.ImportGate.Release();
        }
    }
}
