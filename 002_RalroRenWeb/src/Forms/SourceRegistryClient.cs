/*
 * Looks up a company by NIP, REGON or KRS through form POSTs to a registry gateway and returns
 * either CSV data or a CAPTCHA challenge. ReadStepAsync checks the input and, if a CAPTCHA answer
 * is given, uses up its pending token. It then makes up to three POST attempts under one 20-second
 * budget and acts on the body prefix that remains after RegistryText strips leading PHP
 * deprecation notices. Pending challenges live in a dictionary guarded by _gate: a captcha= reply
 * adds one, and a matching answer, CancelCaptcha or Dispose removes it. ReadAsync runs one step
 * and treats a challenge as an error.
 */
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
namespace RalroRen.Web.Forms;
/// <summary>
/// Client for the CEIDG registry gateway. Looks up a company by NIP, REGON or KRS, follows the gateway's session
/// negotiation and keeps pending CAPTCHA challenges until the user answers them.
/// </summary>
public sealed partial class SourceRegistryClient(HttpClient http)
    : IDisposable
{
    public static SourceRegistryClient Shared { get; internal set; } = new();
    /// <summary>
    /// The client has no timeout of its own; each call is limited instead by the 20-second linked
    /// token in ReadStepAsync.
    /// </summary>
    public SourceRegistryClient() : this(new HttpClient { Timeout = Timeout.InfiniteTimeSpan }) { }
    /// <summary>
    /// A CeidgEndpoint setting replaces the default endpoint; when the setting is absent, the
    /// default's own string is reused.
    /// </summary>
    public SourceRegistryClient(IConfiguration configuration) : this() =>
        Endpoint = new(configuration["CeidgEndpoint"] ?? Endpoint.OriginalString);
    private Uri Endpoint { get; } = new("https://registry-gateway.example/ceidg/index.php");
    /// <summary>Matches one PHP deprecation notice that the gateway may put in front of its response.</summary>
    private static readonly System.Text.RegularExpressions.Regex PhpContextDeprecation = new(
        "\\A\\s*<br\\s*/?>\\s*<b>Deprecated</b>:\\s*" +
        "Calling stream_context_set_option\\(\\) with 2 arguments is deprecated, " +
        "use stream_context_set_options\\(\\) instead in\\s*" +
        "<b>[^<>\\r\\n]{1,512}\\.php</b>\\s*" +
        "on line\\s*<b>[1-9][0-9]{0,5}</b>\\s*<br\\s*/?>\\s*",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.NonBacktracking,
        TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Maps a 64-character hex token to its pending challenge; read and changed only while holding
    /// _gate.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    // Strips up to four leading deprecation notices. The stripped body and the notice count are returned only when a
    // data= report follows; otherwise the trimmed response is returned with a count of zero.
    private static (string Body, int Count) RegistryText(string response)
    {
        // Trimming, then removing a byte-order mark, then trimming again clears whitespace on
        // either side of a mark.
        var working = response.Trim().TrimStart('\uFEFF').Trim();
        // Kept so the unstripped text is returned when stripping does not expose a data= report.
        var original = working;
        var count = 0;
        // At most four notices are removed; if a fifth remains, the text cannot start with data=,
        // so the original is returned.
        for (var i = 0; i < 4; i++)
        {
            var deprecated = PhpContextDeprecation.Match(working);
            if (!deprecated.Success) break;
            working = working[deprecated.Length..];
            count++;
        }
        // Example: one notice followed by "data=..." gives ("data=...", 1); one notice followed by
        // "sid=abc" gives the original text with 0, which starts with '<' and so later counts as
        // markup.
        return count > 0 && working.StartsWith("data=", StringComparison.OrdinalIgnoreCase) ? (working, count) : (original, 0);
    }
    /// <summary>Legacy one-request adapter used outside the form pipeline.</summary>
    public async Task<string> ReadAsync(string kind, string value, CancellationToken ct) =>
        (await ReadStepAsync(kind, value, "", null, null, ct)).Csv ??
        throw new ApiException(422, "registry_captcha", "Usługa rejestru firm wymaga weryfikacji CAPTCHA.");

    /// <summary>
    /// The owner ties a CAPTCHA token to its caller, and series is sent as the version field and
    /// recorded in diagnostics.
    /// </summary>
    public async Task<Reply> ReadStepAsync(string kind, string value, string owner,
        string? captchaToken, string? captchaText, CancellationToken ct, int? series = null)
    {
        ct.ThrowIfCancellationRequested();
        // The kind is checked, the value is normalized by SourceNativeFieldActions.Value, and a
        // value that normalizes to empty is refused.
        if (kind is not ("nip" or "regon" or "krs")) throw SourceNativeFieldActions.Unavailable();
        value = SourceNativeFieldActions.Value(kind, value);
        if (value.Length == 0) throw SourceNativeFieldActions.Unavailable();
        Dictionary<string, string>? extra = null;
        if (captchaToken is not null)
        {
            // The answer must be non-blank, at most 100 characters and free of control characters.
            if (string.IsNullOrWhiteSpace(captchaText) || captchaText.Length > 100 || captchaText.Any(char.IsControl))
                throw new ApiException(422, "registry_captcha_answer", "Wpisz znaki z obrazka.");
            lock (_gate)
            {
                // The token must exist, belong to the same owner, kind and value, and not be
                // expired; on any mismatch the entry is left for the expiry purge.
                if (captchaToken.Length > 128 || !_pending.TryGetValue(captchaToken, out var p) ||
                    p.Owner != owner || p.Kind != kind || p.Value != value || p.Expires < DateTimeOffset.UtcNow)
                    throw new ApiException(409, "registry_captcha_expired", "Weryfikacja CAPTCHA wygasła. Kliknij przycisk pola ponownie.");
                // Removed before the request is sent, so a token works once even if the answer
                // request then fails.
                _pending.Remove(captchaToken);
            }
            // On the first attempt the trimmed answer is posted as the only form field.
            extra = new() { ["captcha"] = captchaText.Trim() };
        }
        else if (captchaText is not null)
            throw new ApiException(422, "registry_captcha_answer", "Brak bieżącej weryfikacji CAPTCHA.");
        // One budget covers all three attempts and the retry delays; a timeout becomes 504, while
        // caller cancellation passes through unchanged because the catch filters check ct.
        using var fetchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        fetchCts.CancelAfter(TimeSpan.FromSeconds(20));
        var requestToken = fetchCts.Token;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var observation = new ApiServiceDiagnostic("CEIDG-gateway", captchaToken is null ? "lookup" : "captcha-answer",
            0, null, "none", "none", 0, 0d, series);
        // Stamps the response kind and the elapsed time onto the diagnostic and adds stage,
        // attempt, HTTP status, content type and byte count to the message; the caller throws the
        // result.
        ApiException Fail(int status, string code, string reason, string kind)
        {
            observation = observation with { ResponseKind = kind, ElapsedSeconds =
                Math.Round(watch.Elapsed.TotalSeconds, 3) };
            return new(status, code, reason + $" CEIDG: etap={observation.Stage}, próba={observation.Attempt}/3, HTTP={observation.UpstreamStatus?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "brak"}, odpowiedź={kind}, typ={observation.ContentKind}, bajtów={observation.ResponseBytes}.")
                { ServiceDiagnostic = observation };
        }
        // Empty until the gateway assigns a session with sid=; later attempts send it back.
        var sid = "";
        // Names the last retryable outcome, which chooses the message and response kind if all
        // attempts run out.
        var stage = "unknown";
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The status, content type and byte count are reset so the diagnostic describes only
            // the current attempt.
            observation = observation with { Attempt = attempt + 1, UpstreamStatus = null, ContentKind = "none", ResponseBytes = 0 };
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
            var values = extra ?? new Dictionary<string, string>
            {
                ["sid"] = sid, [kind] = value,
                ["version"] = series?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    ?? typeof(SourceRegistryClient).Assembly.GetName().Version?.ToString() ?? "",
            };
            request.Content = new FormUrlEncodedContent(values);
            // Cleared so any retry after a CAPTCHA answer sends the normal lookup fields with the
            // session id.
            extra = null;
            string body;
            int deprecationCount;
            try
            {
                // Only the headers are awaited here, so the body can be streamed and capped below.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestToken);
                var mime = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
                observation = observation with
                {
                    UpstreamStatus = (int)response.StatusCode,
                    ContentKind = mime switch
                    {
                        "text/plain" => "plain", "text/html" => "html",
                        "application/json" => "json", "application/xml" or "text/xml" => "xml",
                        null => "none", _ => "other",
                    },
                };
                if (!response.IsSuccessStatusCode)
                    throw Fail(502, "registry_unavailable", "Bramka rejestru firm zwróciła błąd HTTP. Sprawdź dostępność usługi.", "http-error");
                await using var responseBody = await response.Content.ReadAsStreamAsync(requestToken);
                // The strict UTF8Encoding throws DecoderFallbackException on invalid bytes, which
                // the catch below reports as invalid-utf8.
                using var response8 = new MemoryStream();
                var buffer = new byte[8192];
                int read;
                while ((read = await responseBody.ReadAsync(buffer, requestToken)) != 0)
                {
                    // Example: with 520000 bytes buffered, an 8192-byte read gives 528192, which
                    // exceeds 524288 (512 KiB), so the call fails before writing.
                    observation = observation with { ResponseBytes = checked((int)response8.Length + read) };
                    if (response8.Length + read > 524288)
                        throw Fail(502, "registry_response", "Odpowiedź usługi rejestru firm przekracza limit 512 KiB.", "response-limit");
                    response8.Write(buffer, 0, read);
                }
                (body, deprecationCount) = RegistryText(new UTF8Encoding(false, true).GetString(response8.ToArray()));
            }
            catch (HttpRequestException)
            { throw Fail(502, "registry_unavailable", "Nie udało się połączyć z usługą rejestru firm. Sprawdź internet i spróbuj ponownie.", "connection-error"); }
            catch (IOException)
            { throw Fail(502, "registry_unavailable", "Przerwano odczyt odpowiedzi rejestru firm. Spróbuj ponownie.", "read-interrupted"); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw Fail(504, "registry_timeout", "Usługa rejestru firm nie odpowiedziała w wymaganym czasie.", "timeout"); }
            catch (DecoderFallbackException)
            { throw Fail(502, "registry_response", "Usługa rejestru firm zwróciła nieprawidłowe kodowanie UTF-8.", "invalid-utf8"); }
            // Example: "sid= ab12 " yields the session "ab12"; an empty or over-256-character
            // session, or one with control characters, is rejected.
            if (body.StartsWith("sid=", StringComparison.OrdinalIgnoreCase))
            {
                // The gateway assigned a session; the request is repeated with it.
                sid = body[4..].Trim();
                if (sid.Length is > 256 or 0 || sid.Any(char.IsControl))
                    throw Fail(502, "registry_response", "Bramka rejestru firm zwróciła nieprawidłowy identyfikator sesji.", "invalid-session");
                stage = "session-loop";
                // The next attempt repeats the lookup with the new session.
                continue;
            }
            if (body.StartsWith("data=", StringComparison.OrdinalIgnoreCase))
            {
                // A registry_response error from RegistryCsv is reported as a report missing the
                // name field; the stripped notice count goes with the reply.
                try { return new(SourceNativeFieldActions.RegistryCsv(body[5..]), null) { ProviderDeprecationCount = deprecationCount }; }
                catch (ApiException e) when (e.Code == "registry_response")
                { throw Fail(502, "registry_response", "Raport data= nie zawiera wymaganego pola nazwa. Nie zaimportowano danych.", "invalid-report"); }
            }
            // After trimming, the whole body must equal "not found".
            if (body.Equals("not found", StringComparison.OrdinalIgnoreCase))
                throw Fail(404, "registry_not_found", "Nie znaleziono podmiotu o podanym numerze.", "not-found");
            if (body.StartsWith("captcha=", StringComparison.OrdinalIgnoreCase))
            {
                byte[] image;
                try { image = Convert.FromBase64String(body[8..]); }
                catch (FormatException) { throw Fail(502, "registry_response", "Usługa zwróciła nieprawidłowy obraz CAPTCHA.", "invalid-captcha"); }
                // Only JPEG and PNG leading byte signatures are accepted, which also sets the data
                // URI type.
                var mime = image is [0xFF, 0xD8, 0xFF, ..]
                    ? "image/jpeg"
                    : image is [137, 80, 78, 71, 13, 10, 26, 10, ..] ? "image/png" : null;
                if (mime is null)
                    throw Fail(502, "registry_response", "Usługa zwróciła nieobsługiwany obraz CAPTCHA.", "invalid-captcha");
                // 32 random bytes make a 64-character token, which is under the 128-character
                // limit checked when the answer comes back.
                var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                lock (_gate)
                {
                    // Expired entries are purged first, iterating over a copy so removal is
                    // allowed, and only then is the 64-entry cap checked.
                    foreach (var p in _pending.ToArray()) if (p.Value.Expires < DateTimeOffset.UtcNow) _pending.Remove(p.Key);
                    if (_pending.Count >= 64)
                        throw new ApiException(429, "registry_busy", "Zakończ bieżącą weryfikację lub spróbuj ponownie za kilka minut.");
                    // The challenge can be answered for five minutes.
                    _pending[id] = new(owner, kind, value, DateTimeOffset.UtcNow.AddMinutes(5));
                }
                // A null Csv with a challenge tells the caller to show the image and call again
                // with the token and its text.
                return new(null, new(id, $"data:{mime};base64,{Convert.ToBase64String(image)}"));
            }
            if (body.StartsWith("info:", StringComparison.OrdinalIgnoreCase))
                throw Fail(422, "registry_info", "Usługa rejestru firm nie udostępniła danych podmiotu. Spróbuj ponownie później.", "provider-info");
            // A rejected gateway key fails at once rather than being retried like other provider
            // errors.
            if (body.StartsWith("error:", StringComparison.OrdinalIgnoreCase) &&
                body[6..].Trim().Equals("Bad user key", StringComparison.OrdinalIgnoreCase))
                throw Fail(502, "registry_credentials", "Bramka rejestru odrzuciła swój klucz dostępu do GUS. Administrator usługi powinien sprawdzić klucz integracji; to nie jest hasło użytkownika programu.", "provider-credentials");
            // Other provider errors are retried; the 250 ms wait happens only after the first two
            // attempts, and a third error ends the loop.
            if (body.StartsWith("error:", StringComparison.OrdinalIgnoreCase) ||
                body.StartsWith("error=", StringComparison.OrdinalIgnoreCase))
            {
                stage = "provider-error";
                // Provider error: wait 250 ms before the next attempt.
                if (attempt < 2)
                try { await Task.Delay(250, requestToken); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw Fail(504, "registry_timeout", "Usługa rejestru firm nie odpowiedziała w wymaganym czasie.", "timeout");
                }
                continue;
            }
            if (body.Length == 0)
                throw Fail(502, "registry_response", "Bramka rejestru firm zwróciła pustą odpowiedź.", "empty-response");
            // Markup is recognized by a leading '<' or by an HTML content type.
            if (body.StartsWith('<') || observation.ContentKind == "html")
                throw Fail(502, "registry_response", "Bramka rejestru firm zwróciła stronę HTML/XML zamiast raportu data=. Sprawdź działanie bramki usługi.", "unexpected-markup");
            throw Fail(502, "registry_response", "Nieznany format odpowiedzi bramki rejestru firm. Oczekiwano data=, sid=, captcha=, info: albo not found.", "unknown-format");
        }
        // Reached only when every attempt ended in sid= or a provider error; for example three
        // sid= replies give session-loop.
        throw Fail(502, "registry_response", stage == "session-loop"
            ? "Bramka rejestru firm powtarza negocjację sesji i nie zwraca raportu."
            : "Bramka rejestru firm trzykrotnie zwróciła błąd dostawcy; nie otrzymano raportu.", stage);
    }
    /// <summary>
    /// Removes the token only when it belongs to this owner; an unknown token or another owner's
    /// token is ignored.
    /// </summary>
    internal void CancelCaptcha(string owner, string token)
    {
        lock (_gate)
            if (_pending.TryGetValue(token, out var p) && p.Owner == owner) _pending.Remove(token);
    }
    /// <summary>
    /// Clears pending challenges and disposes the HttpClient, including one passed in by the
    /// caller.
    /// </summary>
    public void Dispose() { lock (_gate) _pending.Clear(); http.Dispose(); }
    public sealed record Captcha(string Token, string Image);
    /// <summary>
    /// ReadStepAsync returns either Csv or Challenge, never both.
    /// </summary>
    public sealed record Reply(string? Csv, Captcha? Challenge)
    {
        /// <summary>Number of PHP deprecation notices stripped from the gateway response.</summary>
        public int ProviderDeprecationCount { get; init; }
    }
    /// <summary>
    /// Records who asked for the challenge and for which kind and value, so an answer can be
    /// checked against the original request.
    /// </summary>
    private sealed record Pending(string Owner, string Kind, string Value, DateTimeOffset Expires);
}
