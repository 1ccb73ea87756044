/*
 * Serialises company-registry reads for one instance through a single-slot semaphore and caches
 * every reply. Repeated reads of the same NIP and series, and repeated CAPTCHA answers, reuse
 * stored replies instead of calling the client again. The replies form a tree: each Step holds one
 * reply and its follow-up steps, keyed by a SHA-256 hash of the trimmed answer. Read walks that
 * tree until a reply carries CSV, the prompt cancels, or five challenges go unsolved. Remember
 * keeps a running total of characters held and enforces a cap for the whole instance.
 */
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal sealed class SourceRegistryReads
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// One random owner id per instance is passed on every client call and when cancelling a
    /// CAPTCHA.
    /// </summary>
    private readonly string _owner = Guid.NewGuid().ToString("N");
    private readonly Dictionary<(string Nip, int Series), Step> _queries = [];
    private int _characters;

    internal async Task<string> Read(SourceRegistryClient client, string nip, int series, Func<SourceRegistryClient.Captcha, string?>? prompt, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // At most 16 distinct NIP and series pairs can be cached; a repeated pair reuses its
            // root step.
            if (!_queries.TryGetValue((nip, series), out var step))
            {
                if (_queries.Count >= 16) throw new ApiException(422, "registry_action_limit", "Jedna akcja przekroczyła limit odczytów rejestru firm.");
                step = Remember(await client.ReadStepAsync("nip", nip, _owner, null, null, ct, series));
                _queries.Add((nip, series), step);
            }
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var csv = step.Reply.Csv;
                if (csv != null)
                {
                    // The "nip=" field of the CSV must equal the requested NIP after normalisation
                    // through SourceNativeFieldActions.Value. A missing or empty field skips the
                    // check.
                    var found = csv.Split(';').FirstOrDefault(value => value.StartsWith("nip=", StringComparison.OrdinalIgnoreCase))?[4..];
                    if (!string.IsNullOrEmpty(found) && SourceNativeFieldActions.Value("nip", found) != nip) throw new ApiException(502, "registry_response", "Rejestr firm zwrócił dane innego numeru NIP.");
                    return csv;
                }
                var challenge = step.Reply.Challenge ?? throw new ApiException(502, "registry_response", "Brak odpowiedzi rejestru firm.");
                if (prompt == null) throw new ApiException(422, "registry_captcha", "Rejestr firm wymaga CAPTCHA w interaktywnym formularzu.");
                var answer = prompt(challenge);
                // A prompt answer of "#2" cancels the challenge with the client and returns an
                // empty string instead of CSV.
                if (answer == "#2")
                {
                    client.CancelCaptcha(_owner, challenge.Token);
                    return "";
                }
                if (string.IsNullOrWhiteSpace(answer) || answer.Length > 100 || answer.Any(char.IsControl)) throw new ApiException(422, "registry_captcha_answer", "Wpisz znaki z obrazka CAPTCHA.");
                // The key comes from the trimmed answer, so "ab" and " ab " share one cached step,
                // although the client is sent the answer untrimmed.
                var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(answer.Trim())));
                if (!step.Next.TryGetValue(key, out var next))
                {
                    next = Remember(await client.ReadStepAsync("nip", nip, _owner, challenge.Token, answer, ct, series));
                    step.Next.Add(key, next);
                }
                step = next;
            }
            // Reached after five replies in a row that carried only challenges.
            throw new ApiException(422, "registry_captcha_limit", "Przekroczono liczbę prób CAPTCHA. Uruchom odczyt ponownie.");
        }
        finally
        {
            // The gate is released on every path, including the exceptions thrown above.
            _gate.Release();
        }
    }

    private Step Remember(SourceRegistryClient.Reply reply)
    {
        // The total grows with each reply's CSV length plus its challenge image length and is
        // never reduced. Once it passes 1048576 characters, this call and every later one throws.
        _characters += (reply.Csv?.Length ?? 0) + (reply.Challenge?.Image.Length ?? 0);
        if (_characters > 1_048_576) throw new ApiException(422, "registry_action_limit", "Odczyty rejestru przekroczyły limit pamięci jednej akcji.");
        return new(reply);
    }

    private sealed class Step(SourceRegistryClient.Reply reply)
    {
        internal SourceRegistryClient.Reply Reply { get; } = reply;
        internal Dictionary<string, Step> Next { get; } = [];
    }
}
