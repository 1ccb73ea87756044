using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Diagnostics;

public sealed partial class ErrorSubmissionService
{
    private const int SentPage = 50;

    /// <summary>
    /// The stored state of a report in errors/outbox, or null when it was never saved or sent.
    /// A file over the outbox size limit or not holding this report fails with 503.
    /// </summary>
    private Envelope? Read(string id)
    {
        if (!Hex(id, 32)) throw new ApiException(400, "error_submission_id", "Niepoprawny identyfikator zgłoszenia.");
        var path = FilePath(id);
        if (!File.Exists(path)) return null;
        try
        {
            RejectLinks(path);
            using var handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (handle.Length > 360_000) throw new IOException();
            var envelope = JsonSerializer.Deserialize<Envelope>(handle, Json);
            return envelope?.Id == id ? envelope : throw new IOException();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new ApiException(503, "error_submission_read", "Nie można odczytać zapisanego zgłoszenia w errors/outbox.");
        }
    }

    /// <summary>
    /// Sends the report exactly as its preview showed it; the preview token is used up. In local
    /// mode the report is only saved. Over HTTP the report is saved as "sending" first, then as
    /// "sent" with the server's reply code, "failed" on a refusal, or "uncertain" when no answer
    /// came, since the server may have taken it.
    /// </summary>
    private async Task<ErrorSubmissionResult> SendAsync(string id, ErrorSubmissionSend request, string? senderKey, CancellationToken ct)
    {
        ErrorSubmissionPreview preview;
        lock (_gate)
        {
            if (request?.PreviewToken is not { } token || !_previews.TryGetValue(token, out var entry)
                || entry.Expiry < DateTimeOffset.UtcNow || entry.Preview.Id != id)
                throw new ApiException(409, "error_submission_preview", "Podgląd zgłoszenia wygasł. Otwórz go ponownie przed wysłaniem.") { IsUserNotice = true };
            _previews.Remove(token);
            preview = entry.Preview;
        }
        await _sending.WaitAsync(ct);
        try
        {
            var (mode, endpoint) = Settings();
            var existing = Read(id);
            if (existing?.Status is "sent" || mode == "local" && existing?.Status is "saved")
                return Result(existing!, mode, already: true);
            var fields = new Dictionary<string, string>(preview.Fields, StringComparer.Ordinal);
            var envelope = new Envelope(id, mode == "local" ? "saved" : "sending", fields, DateTimeOffset.UtcNow)
            { SenderKey = senderKey, Operation = preview.Operation };
            Write(envelope);
            if (mode == "local") return Result(envelope, mode);
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using var content = new FormUrlEncodedContent(Keys.Select(key => KeyValuePair.Create(key, fields.GetValueOrDefault(key) ?? "")));
                using var response = await _http.PostAsync(endpoint, content, timeout.Token);
                // The reply is a short code; only its first 64 bytes are read.
                await response.Content.LoadIntoBufferAsync(64, timeout.Token);
                var reply = (await response.Content.ReadAsStringAsync(timeout.Token)).Trim();
                envelope = envelope with
                {
                    Status = response.IsSuccessStatusCode ? "sent" : "failed",
                    ResponseCode = response.IsSuccessStatusCode && int.TryParse(reply, out var code) ? code : null,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
            {
                envelope = envelope with { Status = "uncertain", UpdatedAt = DateTimeOffset.UtcNow };
                Write(envelope);
                if (ct.IsCancellationRequested) throw;
                return Result(envelope, mode);
            }
            Write(envelope);
            return Result(envelope, mode);
        }
        finally { _sending.Release(); }
    }

    /// <summary>
    /// The reports this account sent since its history was last cleared, newest first, SentPage a
    /// page from offset; a summary gives the counts only. Server statuses are read when the
    /// endpoint offers them, again on refresh, and kept for later pages.
    /// </summary>
    public async Task<SentErrorReportPage> ListSentAsync(int offset, bool summary, bool refresh, CancellationToken ct)
    {
        if (offset < 0) throw new ApiException(400, "error_submission_offset", "Niepoprawne przesunięcie listy.");
        var owner = CaptureDeveloperHistoryOwner() ?? throw DeveloperRequired();
        var cutoff = ReadHistoryCutoff(owner);
        var reports = new List<SentErrorReport>();
        if (Directory.Exists(OutboxPath))
        {
            RejectLinks(OutboxPath);
            foreach (var file in Directory.EnumerateFiles(OutboxPath, "*.json", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                try
                {
                    if (name.StartsWith(ScreenshotPrefix, StringComparison.Ordinal))
                    {
                        using var stream = File.OpenRead(file);
                        if (JsonSerializer.Deserialize<ScreenshotReceipt>(stream, Json) is { } receipt && receipt.SenderKey == owner)
                            reports.Add(receipt.Report);
                    }
                    else if (Hex(name, 32) && Read(name) is { Status: "sent" } envelope && envelope.SenderKey == owner)
                        reports.Add(new(envelope.Id, "error", envelope.UpdatedAt, envelope.Fields.GetValueOrDefault("oes") ?? "",
                            envelope.Fields.GetValueOrDefault("version") ?? "", envelope.Operation));
                }
                // One unreadable file does not hide the rest of the history.
                catch (Exception exception) when (exception is ApiException or IOException or UnauthorizedAccessException or JsonException) { }
            }
        }
        reports = reports.Where(report => report.SentAt > cutoff).OrderByDescending(report => report.SentAt).ToList();
        var endpoint = ReportStatusEndpoint();
        var errors = reports.Where(report => report.Kind == "error").Select(report => report.Id).ToArray();
        if (endpoint is not null && errors.Length > 0 && (refresh || errors.Any(id => !_reportStatuses.ContainsKey(id))))
        {
            await _statusReads.WaitAsync(ct);
            try
            {
                foreach (var batch in errors.Chunk(100))
                    foreach (var (id, status) in await FetchReportStatusesAsync(endpoint, batch, ct))
                        _reportStatuses[id] = (status, DateTimeOffset.UtcNow);
            }
            // The list is still shown with the statuses known so far.
            catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException && !ct.IsCancellationRequested) { }
            finally { _statusReads.Release(); }
        }
        reports = reports.Select(report => _reportStatuses.TryGetValue(report.Id, out var known) ? report with { Status = known.Status } : report).ToList();
        var page = summary ? [] : reports.Skip(offset).Take(SentPage).ToArray();
        return new(page, !summary && offset + SentPage < reports.Count, reports.Count,
            reports.Count(report => report.Status == "completed"), "To konto na tym komputerze", endpoint is not null);
    }
}
