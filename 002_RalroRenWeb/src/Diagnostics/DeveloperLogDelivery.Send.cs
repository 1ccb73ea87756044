using System.Net.Http;
using System.Text;
using RalroRen.Web.Database;

namespace RalroRen.Web.Diagnostics;

/// <summary>
/// What a send of the developer log reports: how many lines went out.
/// </summary>
internal sealed record DeveloperLogSent(int Lines);

internal sealed partial class DeveloperLogDelivery
{
    /// <summary>
    /// Uploads the snapshot as text lines (as the download gives them) to the diagnostics address,
    /// or to the "DeveloperLogEndpoint" setting when it is set. The newest lines are kept within
    /// MaximumSnapshotLines and SnapshotBytes; a refused or failed upload gives a 502.
    /// </summary>
    public async Task<DeveloperLogSent> SendAsync(IReadOnlyList<DeveloperLogEntry> entries, CancellationToken ct)
    {
        var lines = new List<string>();
        var bytes = 0;
        foreach (var entry in entries.Reverse().Take(MaximumSnapshotLines))
        {
            var line = DeveloperLogCapture.Line(entry);
            bytes += Encoding.UTF8.GetByteCount(line) + 2;
            if (bytes > SnapshotBytes) break;
            lines.Add(line);
        }
        lines.Reverse();
        var endpoint = configuration["DeveloperLogEndpoint"] is { Length: > 0 } configured ? configured : Endpoint;
        using var content = new StringContent(string.Join("\r\n", lines), Encoding.UTF8, "text/plain");
        try
        {
            using var response = await _http.PostAsync(endpoint, content, ct);
            if (!response.IsSuccessStatusCode)
                throw new ApiException(502, "developer_log_send", "Serwer diagnostyki nie przyjął logów.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new ApiException(502, "developer_log_send", "Nie udało się wysłać logów do serwera diagnostyki.", exception);
        }
        return new DeveloperLogSent(lines.Count);
    }
}
