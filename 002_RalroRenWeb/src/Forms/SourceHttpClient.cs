/*
 * Turns script HTTP function arguments into a validated request and sends it with size and time
 * limits. Arguments checks the URL, headers, body and content type and packs them into a Call.
 * Send then runs that Call against a shared HttpClient and returns a Reply. Non-success statuses,
 * timeouts and read errors come back as a Reply with a warning, while size and encoding violations
 * are thrown as 422 ApiExceptions. Shared and LoopbackOnly reuse one transport, and the second
 * also refuses any target that is not a loopback IP literal.
 */
using RalroRen.Web.Database;
using System.Buffers;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Ograniczony klient HTTP dla funkcji skryptów; pilnuje limitów rozmiaru i czasu.</summary>
internal sealed class SourceHttpClient
{
    private readonly HttpClient transport;
    /// <summary>
    /// When true, Send refuses every target except a loopback IP address, before any connection is
    /// made.
    /// </summary>
    private readonly bool loopbackOnly;
    /// <summary>
    /// One 8,000,000-byte cap is used three times: for the UTF-8 size of the request body, for the
    /// declared Content-Length of the response, and for the running total of response bytes read.
    /// </summary>
    internal const int MaximumBytes = 8_000_000;
    /// <summary>Tylko DI przyjmuje transport; nie tworzy uchwytów.</summary>
    public SourceHttpClient(HttpClient http, bool loopbackOnly = false) { transport = http; this.loopbackOnly = loopbackOnly; }
    /// <summary>
    /// Redirects and cookies are turned off, and the client timeout is infinite because each Send
    /// sets its own deadline through a cancellation token.
    /// </summary>
    internal static SourceHttpClient Shared { get; } = new SourceHttpClient(new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate }) { Timeout = Timeout.InfiniteTimeSpan });
    private HttpClient Transport => transport;
    internal static SourceHttpClient LoopbackOnly { get; } = new SourceHttpClient(Shared.Transport, true);
    /// <summary>Sprawdza argumenty funkcji HTTP skryptu: adres, nagłówki, treść i typ treści.</summary>
    internal static Call Arguments(string name, IReadOnlyList<object> args)
    {
        bool post = name.Equals("sendPost", StringComparison.OrdinalIgnoreCase);
        // sendPost takes 2 to 4 arguments (URL, headers, body, content type). Other names take 1
        // to 3, and headers are read from args[2] only when exactly three are given.
        if (args.Count < (post ? 2 : 1) || args.Count > (post ? 4 : 3)) throw Failure("arguments", "Niepoprawne argumenty funkcji HTTP.");
        string raw = PascalDatabaseHost.Text(args[0]); if (!raw.Contains("://", StringComparison.Ordinal)) raw = "http://" + raw;
        if (raw.Length > 8192 || !Uri.TryCreate(raw, UriKind.Absolute, out Uri? url) || url.Scheme is not ("http" or "https") || url.UserInfo.Length != 0 || url.Fragment.Length != 0) throw Failure("url", "HTTP wymaga adresu http/https bez danych logowania i fragmentu.");
        object? headersSource = post ? args[1] : args.Count == 3 ? args[2] : null;
        if (headersSource is PascalNil) headersSource = null;
        var headers = new List<KeyValuePair<string, string>>();
        if (headersSource is not null and not PascalStringList) throw Failure("headers", "Nagłówki HTTP wymagają TStringList lub nil.");
        if (headersSource is PascalStringList header)
        {
            // Pascal numbers arrive as decimal, so Count is unboxed as decimal before the cast.
            int count = (int)((decimal)header.GetMember("Count")!); if (count > 100) throw Failure("headers", "HTTP przekracza limit 100 nagłówków.");
            for (int i = 0; i < count; i++)
            {
                string line = PascalDatabaseHost.Text(header.GetIndex([(decimal)i]));
                // Splits at whichever of '=' or ':' comes first. "Accept: a=b" gives name "Accept"
                // and value "a=b", while "X-A=b:c" gives name "X-A" and value "b:c".
                int split = line.IndexOf('='); int colon = line.IndexOf(':'); if (colon >= 0 && (split < 0 || colon < split)) split = colon;
                // A split of 0 or less means there is no separator or the name is empty, and both
                // are rejected.
                if (split <= 0 || line.Length > 16_384 || line.Any(c => c is '\0' or '\r' or '\n')) throw Failure("headers", "Niepoprawny nagłówek HTTP; użyj nazwa=wartość.");
                string headerName = line[..split].Trim(), value = line[(split + 1)..].Trim();
                // Names must use HTTP token characters. Host, Content-Length, Transfer-Encoding
                // and Connection are refused because the transport sets them itself.
                if (headerName.Length == 0 || headerName.Any(c => !char.IsAsciiLetterOrDigit(c) && !"!#$%&'*+-.^_`|~".Contains(c)) || value.Any(c => char.IsControl(c) && c != '\t') || headerName.Equals("Host", StringComparison.OrdinalIgnoreCase) || headerName.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || headerName.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) || headerName.Equals("Connection", StringComparison.OrdinalIgnoreCase)) throw Failure("headers", "Nagłówek HTTP jest niepoprawny lub zarządzany przez transport.");
                headers.Add(new KeyValuePair<string, string>(headerName, value));
            }
        }
        string body = post && args.Count >= 3 ? PascalDatabaseHost.Text(args[2]) : "", contentType = post && args.Count >= 4 ? PascalDatabaseHost.Text(args[3]) : "";
        // The limit counts UTF-8 bytes, not characters, so multi-byte text reaches it sooner.
        if (Encoding.UTF8.GetByteCount(body) > MaximumBytes) throw Failure("size", "Treść HTTP przekracza limit 8 MB.");
        if (contentType.Length > 256 || contentType.Any(char.IsControl)) throw Failure("content_type", "Niepoprawny typ treści HTTP.");
        if (contentType.Length > 0 && !MediaTypeHeaderValue.TryParse(contentType, out _)) throw Failure("content_type", "Niepoprawny typ treści HTTP.");
        return new Call(post, url, body, contentType, headers);
    }
    /// <summary>Wysyła żądanie; błędny status, przekroczenie czasu i błąd odczytu zwraca jako ostrzeżenie, przekroczenie limitu rozmiaru i złe kodowanie jako wyjątek.</summary>
    internal async Task<Reply> Send(Call call, CancellationToken ct, TimeSpan? timeout = null, bool preserveBytes = false)
    {
        if (loopbackOnly && (!System.Net.IPAddress.TryParse(call.Url.DnsSafeHost, out var address) || !System.Net.IPAddress.IsLoopback(address))) throw new ApiException(403, "source_http_external_disabled", "Ten przebieg testowy dopuszcza wyłącznie HTTP do lokalnego odbiornika. Nie wykonano połączenia z usługą zewnętrzną.");
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); TimeSpan limit = timeout ?? TimeSpan.FromSeconds(20); deadline.CancelAfter(limit);
        try
        {
            using var request = new HttpRequestMessage(call.Post ? HttpMethod.Post : HttpMethod.Get, call.Url);
            if (call.Post) request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(call.Body));
            if (call.Post && call.ContentType.Length > 0) request.Content!.Headers.ContentType = MediaTypeHeaderValue.Parse(call.ContentType);
            // A header the request refuses is tried again as a content header. For a GET this
            // first attaches an empty body so that a header such as Content-Type has somewhere to
            // go.
            foreach (var header in call.Headers) if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value)) {request.Content ??= new ByteArrayContent(Array.Empty<byte>()); if (!request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value)) throw Failure("headers", "Nagłówek nie pasuje do tego żądania HTTP.");}
            // ResponseHeadersRead returns before the body arrives, so the body can be streamed and
            // stopped at the cap.
            using var response = await Transport.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (!response.IsSuccessStatusCode) return Failed(call, "HTTP " + (int)response.StatusCode);
            // Rejects early when the server declares a length that is too large. Responses with no
            // declared length are still capped by the read loop.
            if (response.Content.Headers.ContentLength is > MaximumBytes) throw Failure("size", "Odpowiedź HTTP przekracza limit 8 MB.");
            await using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var bytes = new MemoryStream(); var buffer = new byte[16 * 1024];
            // The size check runs before each write, so the buffer never holds more than
            // MaximumBytes.
            while (true) {int count = await stream.ReadAsync(buffer, deadline.Token); if (count == 0) break; if (bytes.Length + count > MaximumBytes) throw Failure("size", "Odpowiedź HTTP przekracza limit 8 MB."); bytes.Write(buffer, 0, count);}
            // Registering the code-pages provider makes legacy charsets available. A missing
            // charset means strict UTF-8, and an unknown name throws ArgumentException, which ends
            // in the encoding failure below.
            string? charset = response.Content.Headers.ContentType?.CharSet?.Trim('"'); Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); Encoding encoding = string.IsNullOrEmpty(charset) ? new UTF8Encoding(false, true) : Encoding.GetEncoding(charset, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            // GetBuffer decodes without copying, and a leading byte order mark is removed. A byte
            // copy is made only when preserveBytes asks for it.
            return new Reply(encoding.GetString(bytes.GetBuffer(), 0, (int)bytes.Length).TrimStart('\uFEFF'), null) { ReceivedBytes = preserveBytes ? bytes.ToArray() : null };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Failed(call, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Przekroczono limit {limit.TotalSeconds} sekund.")); }
        catch (Exception ex) when (ex is HttpRequestException or IOException) { return Failed(call, "Nie udało się odczytać odpowiedzi serwera HTTP."); }
        catch (Exception ex) when (ex is DecoderFallbackException or ArgumentException) { throw Failure("encoding", "Niepoprawny typ treści lub kodowanie odpowiedzi HTTP."); }
    }
    /// <summary>
    /// For a failed GET the text is empty, and for a failed POST it is "error: " plus the reason.
    /// In both cases the reason is also the warning.
    /// </summary>
    private static Reply Failed(Call call, string why) => new(call.Post ? "error: " + why : "", why);
    /// <summary>
    /// Every validation error is a 422 whose code starts with "source_http_", for example
    /// "source_http_size".
    /// </summary>
    private static ApiException Failure(string code, string message) => new(422, "source_http_" + code, message);
    /// <summary>
    /// The fingerprint is the uppercase hex SHA-256 of the JSON-serialized call, so equal method,
    /// URL, body, type and headers give the same 64 characters.
    /// </summary>
    internal sealed record Call(bool Post, Uri Url, string Body, string ContentType, IReadOnlyList<KeyValuePair<string,string>> Headers) { internal string Fingerprint => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(this)))); }
    internal sealed record Reply(string Text, string? Warning = null) { internal byte[]? ReceivedBytes { get; init; } }
}
