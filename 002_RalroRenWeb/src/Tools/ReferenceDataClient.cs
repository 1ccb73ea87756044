/*
 * Fetches the currency table and the interest feed one after the other, then hands both byte
 * arrays to `ReferenceDataParser.Parse`. A single 25-second deadline covers both downloads. Each
 * body is size-capped, and redirects are followed by hand, at most twice, only to HTTPS hosts on
 * an allow-list. Network failures, timeouts and invalid responses all surface as `ApiException`s
 * with a 502 or 504 status.
 */
using System.Net;
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

public sealed class ReferenceDataClient : IDisposable
{
    /// <summary>
    /// Four MiB per response. The limit is enforced on both the declared and the actually received
    /// length.
    /// </summary>
    internal const int MaximumResponseBytes = 4 * 1024 * 1024;
    internal static readonly Uri CurrenciesUri = new("https://api.nbp.pl/api/exchangerates/tables/a/last/14/?format=json");
    internal static readonly Uri InterestUri = new("https://rates-feed.example/odsetki.xml");
    private readonly HttpClient _http; private readonly TimeProvider _clock; private readonly Uri _currencies = CurrenciesUri, _interest = InterestUri;
    /// <summary>
    /// Without a clock, the system time is used.
    /// </summary>
    public ReferenceDataClient(HttpClient http, TimeProvider? clock = null) { _http = http; _clock = clock ?? TimeProvider.System; }
    public ReferenceDataClient(HttpClient http, IConfiguration configuration) : this(http)
    {
        _currencies = new((configuration["NbpApiEndpoint"] ?? "https://api.nbp.pl/api/") + "exchangerates/tables/a/last/14/?format=json");
        _interest = new(configuration["InterestRatesEndpoint"] ?? InterestUri.OriginalString);
    }
    public async Task<ReferenceDataSnapshot> DownloadAsync(CancellationToken ct = default)
    {
        // The linked source lets the code tell the two kinds of cancellation apart. If
        // cancellation arrives while the caller's token is not cancelled, it came from the
        // 25-second deadline and is reported as a 504. Caller cancellation propagates as is.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(25));
        try
        {
            var currencies = await ReadAsync(_currencies, "NBP", timeout.Token); var interest = await ReadAsync(_interest, "odsetek", timeout.Token); ct.ThrowIfCancellationRequested();
            // The download stamp is UTC, while "today" for validation comes from the local date.
            return ReferenceDataParser.Parse(currencies, interest, _clock.GetUtcNow(), DateOnly.FromDateTime(_clock.GetLocalNow().DateTime));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new ApiException(504, "reference_data_timeout", "Przekroczono czas pobierania kursów i odsetek. Zachowano poprzednie dane."); }
        catch (HttpRequestException) { throw new ApiException(502, "reference_data_unavailable", "Nie udało się pobrać kursów lub odsetek. Zachowano poprzednie dane."); }
        catch (IOException) { throw new ApiException(502, "reference_data_unavailable", "Przerwano pobieranie kursów lub odsetek. Zachowano poprzednie dane."); }
    }
    private async Task<byte[]> ReadAsync(Uri uri, string source, CancellationToken ct)
    {
        // The counter runs from 0 to 2, so at most two redirects are followed. A third redirect
        // response throws.
        for (var redirect = 0; redirect <= 2; redirect++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri); request.Headers.Accept.ParseAdd(source == "NBP" ? "application/json" : "application/xml");
            // Reading headers first allows the `Content-Length` check to reject a response before
            // its body is read.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                // A relative `Location` is resolved against the URI that was just requested.
                if (response.Headers.Location is null || redirect == 2) throw Unavailable(source); var next = new Uri(uri, response.Headers.Location);
                // Each redirect hop must use HTTPS on the default port, with no user info, and
                // stay on the host allowed for its source.
                if (next.Scheme != Uri.UriSchemeHttps || !next.IsDefaultPort || next.UserInfo.Length != 0 || source == "NBP" && next.Host != "api.nbp.pl" || source == "odsetek" && next.Host is not ("rates-feed.example" or "www.rates-feed.example")) throw Unavailable(source); uri = next; continue;
            }
            if (!response.IsSuccessStatusCode) throw Unavailable(source);
            if (response.Content.Headers.ContentLength is > MaximumResponseBytes) throw TooLarge();
            await using var input = await response.Content.ReadAsStreamAsync(ct); await using var output = new MemoryStream(); var buffer = new byte[16 * 1024]; int read;
            // Received bytes are counted, because `Content-Length` may be absent or understate the
            // body.
            while ((read = await input.ReadAsync(buffer, ct)) > 0) { if (output.Length + read > MaximumResponseBytes) throw TooLarge(); await output.WriteAsync(buffer.AsMemory(0, read), ct); }
            // An empty body is treated as an unavailable service rather than passed to the parser.
            return output.Length == 0 ? throw Unavailable(source) : output.ToArray();
        }
        throw Unavailable(source);
    }
    private static ApiException Unavailable(string source) => new(502, "reference_data_unavailable", $"Usługa {source} nie zwróciła prawidłowej odpowiedzi. Zachowano poprzednie dane.");
    private static ApiException TooLarge() => new(502, "reference_data_size", "Odpowiedź usługi kursów lub odsetek jest zbyt duża. Zachowano poprzednie dane.");
    /// <summary>
    /// Disposing the client also disposes the `HttpClient` it was given.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

public sealed record ReferenceDataImportResult(bool Skipped, bool Changed, ReferenceDataSnapshot? Snapshot = null) { public bool Reused { get; init; } }
