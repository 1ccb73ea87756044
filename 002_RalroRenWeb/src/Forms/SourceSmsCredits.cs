/*
 * Fetches an SMS credit balance by posting a login to a form endpoint, and returns the trimmed
 * reply or the string "false" when no usable answer comes back. A bad endpoint throws a 422
 * ApiException. Transport errors and timeouts are retried once, while the caller's cancellation
 * propagates.
 */
using System.Text;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public static class SourceSmsCredits
{
    public const string DefaultEndpoint = "https://api.sms-gateway.example/smsmaxapi/smsmaxapi.php";

    public static async Task<string> ReadAsync(HttpClient http, string endpoint, string login, string password, CancellationToken ct)
    {
        // An absent credential is an expected "no data" answer and calls no external API.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password)) return "false";

        // Only absolute URLs with no user info or fragment are accepted, over HTTPS or over plain
        // HTTP to a loopback host; && binds tighter than ||, so http to a non-loopback host fails.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0
            || uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))
            throw new ApiException(422, "sms_credits_endpoint", "Adres odczytu kredytów SMS wymaga HTTPS.");

        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each attempt gets its own six-second limit, and the catch filter below tells
                // this apart from the caller's token, so only a timeout is retried.
                timeout.CancelAfter(TimeSpan.FromSeconds(6));
                using var request = new HttpRequestMessage(HttpMethod.Post, uri)
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["login"] = login,
                        ["password"] = password,
                        ["cmd"] = "credits",
                    }),
                };
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                // A non-success status returns at once and is not retried.
                if (!response.IsSuccessStatusCode) return "false";

                await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                // The buffer is one byte larger than the 4096 accepted, so filling it means the
                // body is too long and the reply is rejected rather than cut.
                var bytes = new byte[4097];
                var count = 0;
                while (count < bytes.Length)
                {
                    var read = await stream.ReadAsync(bytes.AsMemory(count), timeout.Token);
                    if (read == 0) break;
                    count += read;
                }
                if (count == bytes.Length) return "false";
                var body = Encoding.UTF8.GetString(bytes, 0, count).Trim();
                return body.Length == 0 || body.StartsWith("E:", StringComparison.Ordinal) || body.StartsWith("T:", StringComparison.Ordinal)
                    ? "false" : body;
            }
            catch (HttpRequestException)
            {
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
            }
        }
        ct.ThrowIfCancellationRequested();
        return "false";
    }
}
