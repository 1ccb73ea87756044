/*
 * Builds the HTTP call behind the AskAI script function and later turns the provider's raw reply
 * text into the answer string. PrepareAsync loads shared RAG settings when a settings path is
 * configured. If those settings opt into shared source AI, the call targets either the OpenAI
 * responses endpoint or an ollama generate endpoint taken from them. Otherwise it targets the
 * configured SourceAI:Local or SourceAI:Cloud endpoint with an ollama-style body. The returned
 * Prepared carries the streaming flag and protocol, which Read must be given to parse the reply.
 * Argument, configuration and reply problems surface as 422 ApiExceptions.
 */
using System.Net;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Rag;

namespace RalroRen.Web.Forms;

internal static class SourceAiClient
{
    /// <summary>
    /// Shared settings are read only when RagSettingsPath is set, and they are used only when
    /// UseSharedSourceAi is true.
    /// </summary>
    internal static async Task<Prepared> PrepareAsync(IConfiguration configuration, IReadOnlyList<object?> arguments, CancellationToken ct)
    {
        string? path = configuration?["RagSettingsPath"];
        RagSettings? shared = string.IsNullOrEmpty(path) ? null
            : await new RagSettingsStore(configuration!).ReadAsync(ct);
        SourceHttpClient.Call call = Prepare(configuration, arguments, out bool streaming,
            shared?.UseSharedSourceAi == true ? shared : null, out string protocol, out string fingerprint);
        return new(call, streaming, protocol, fingerprint);
    }

    private static SourceHttpClient.Call Prepare(IConfiguration configuration, IReadOnlyList<object?> arguments,
        out bool streaming, RagSettings? shared, out string protocol, out string fingerprint)
    {
        protocol = "ollama"; fingerprint = "";
        // Expected arguments: non-blank content text, then an optional instruction string, a
        // streaming bool, a model string and a fifth string.
        if (arguments.Count is < 1 or > 5 || arguments[0] is not string content || string.IsNullOrWhiteSpace(content)
            || (arguments.Count > 1 && arguments[1] is not string) || (arguments.Count > 2 && arguments[2] is not bool)
            || (arguments.Count > 3 && arguments[3] is not string) || (arguments.Count > 4 && arguments[4] is not string))
            throw new ApiException(422, "source_ai_arguments", "AskAI wymaga treści, opcjonalnej instrukcji, flagi logicznej i nazwy modelu.");
        // Only an empty fifth argument is accepted.
        if (arguments.Count == 5 && PascalDatabaseHost.Text(arguments[4]).Length != 0)
            throw new ApiException(422, "source_ai_images",
                "AskAI w tym profilu obsługuje tekst. Źródłowe adresy obrazów wymagają osobnej obsługi.");
        streaming = arguments.Count > 2 && (bool)arguments[2]!;
        string instruction = arguments.Count > 1 ? PascalDatabaseHost.Text(arguments[1]) : "";
        if (instruction.Length == 0) instruction = "Jesteś pracownikiem firmy";
        // The limit counts UTF-8 bytes of content and instruction together, so multibyte
        // characters weigh more than one toward the 256,000 total.
        if (System.Text.Encoding.UTF8.GetByteCount(content) + System.Text.Encoding.UTF8.GetByteCount(instruction) > 256_000)
            throw new ApiException(422, "source_ai_size", "Treść i instrukcja dla AI przekraczają 256 kB.");
        string model = arguments.Count > 3 ? PascalDatabaseHost.Text(arguments[3]).Trim() : "";
        // A configured default model wins over shared settings; an empty configured value is not
        // null, so it leaves the model empty and fails the check below.
        if (model.Length == 0) model = configuration?["SourceAI:DefaultModel"]?.Trim() ??
            (shared == null ? "gemma4:31b" : shared.SourceAiLocalProvider == "openai" ? shared.OpenAiModel : shared.OllamaModel);
        // A `:cloud` suffix selects the cloud provider or endpoint and is cut off (6 characters)
        // before validation, e.g. `llama3:cloud` becomes `llama3` with cloud true.
        bool cloud = model.EndsWith(":cloud", StringComparison.OrdinalIgnoreCase);
        if (cloud) model = model[..^6];
        // The name must be 1–128 characters, start with an ASCII letter or digit, and contain only
        // ASCII letters, digits and `- . / : _`.
        if (model.Length is 0 or > 128 || !char.IsAsciiLetterOrDigit(model[0]) || model.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '/' or ':' or '_')))
            throw new ApiException(422, "source_ai_model", "AskAI otrzymał niepoprawną nazwę modelu.");
        if (shared != null)
        {
            // Shared settings are validated and model consent is checked before any request is
            // built.
            RagSettingsStore.Validate(shared);
            RagSettingsStore.RequireModelConsent(shared, model, cloud);
            protocol = cloud ? shared.SourceAiCloudProvider : shared.SourceAiLocalProvider;
            string baseUrl = protocol == "openai" ? configuration?["Assistant:OpenAiUrl"] ?? "https://api.openai.com" : shared.OllamaUrl;
            string path = protocol == "openai" ? "/v1/responses" : "/api/generate";
            string key = protocol == "openai" ? shared.OpenAiKey : shared.OllamaKey;
            if (protocol == "openai" && string.IsNullOrWhiteSpace(key)) throw new ApiException(422, "source_ai_configuration", "Podaj klucz OpenAI we wspólnych ustawieniach AI.");
            // An empty key sends no Authorization header; only the openai protocol demands one.
            ValidateKey(key); KeyValuePair<string, string>[] headers = string.IsNullOrEmpty(key) ? Array.Empty<KeyValuePair<string, string>>()
                : new[] { new KeyValuePair<string, string>("Authorization", "Bearer " + key) };
            // The OpenAI body disables storage and caps output at 1800 tokens; the ollama body
            // passes the instruction as `system`.
            string body = protocol == "openai"
                ? JsonSerializer.Serialize(new { model, instructions = instruction, input = content, stream = streaming, store = false, max_output_tokens = 1800 })
                : JsonSerializer.Serialize(new { model, prompt = content, system = instruction, stream = streaming });
            // A secret is attached only for one gateway host and is mixed into the fingerprint.
            string? secret = protocol == "ollama" && RagSettingsStore.Endpoint(baseUrl).Host == "av4.ai-gateway.example" ? shared.Av4Secret : null;
            SourceHttpClient.Call call = new(true, new Uri(baseUrl.TrimEnd('/') + path), body, "application/json; charset=utf-8", headers);
            // Hashes the call's own fingerprint plus the secret (empty when null) before the URL
            // is replaced, so the fingerprint reflects baseUrl plus path and still changes with
            // the secret.
            fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(call.Fingerprint + ":" + secret)));
            return call with { Url = RagModelClient.Address(shared, baseUrl, path, secret) };
        }
        string prefix = cloud ? "SourceAI:Cloud" : "SourceAI:Local";
        // The endpoint must be absolute and carry no user info, query or fragment.
        if (!Uri.TryCreate(configuration?[prefix + ":Endpoint"], UriKind.Absolute, out Uri? endpoint)
            || endpoint.UserInfo.Length > 0 || endpoint.Fragment.Length > 0 || endpoint.Query.Length > 0)
            throw new ApiException(422, "source_ai_configuration", "Skonfiguruj adres API dla wybranego modelu AI.");
        // Counts as loopback only when the host is a literal IP, so a host name such as localhost
        // still needs https.
        bool loopback = IPAddress.TryParse(endpoint.DnsSafeHost, out IPAddress? ip) && IPAddress.IsLoopback(ip);
        if (endpoint.Scheme != "https" && !(loopback && endpoint.Scheme == "http"))
            throw new ApiException(422, "source_ai_configuration", "Adres API AI wymaga HTTPS lub lokalnego adresu IP.");
        string? key2 = configuration?[prefix + ":ApiKey"];
        // A key is required only for cloud models on non-loopback endpoints.
        if (cloud && !loopback && string.IsNullOrWhiteSpace(key2)) throw new ApiException(422, "source_ai_configuration", "Skonfiguruj poprawny klucz API dla wybranego dostawcy AI.");
        ValidateKey(key2);
        IReadOnlyList<KeyValuePair<string, string>> headers2 = string.IsNullOrEmpty(key2)
            ? Array.Empty<KeyValuePair<string, string>>()
            : new[] { new KeyValuePair<string, string>("Authorization", "Bearer " + key2) };
        SourceHttpClient.Call direct = new SourceHttpClient.Call(true, endpoint,
            JsonSerializer.Serialize(new { model, prompt = content, system = instruction, stream = streaming }),
            "application/json; charset=utf-8", headers2);
        fingerprint = direct.Fingerprint;
        return direct;
    }

    private static void ValidateKey(string? key)
    {
        // Null or empty keys pass; otherwise at most 4096 ASCII characters with no control or
        // whitespace characters, which keeps the header value well formed.
        if (key != null && (key.Length > 4096 || key.Any(c => !char.IsAscii(c) || char.IsControl(c) || char.IsWhiteSpace(c))))
            throw new ApiException(422, "source_ai_configuration", "Skonfiguruj poprawny klucz API dla wybranego dostawcy AI.");
    }

    /// <summary>
    /// Protocol defaults to ollama, so OpenAI replies parse correctly only when callers pass the
    /// prepared protocol.
    /// </summary>
    internal static string Read(SourceHttpClient.Reply reply, bool streaming, string protocol = "ollama")
    {
        if (reply.Warning != null) throw new ApiException(422, "source_ai_provider", "Usługa AI nie zwróciła odpowiedzi. " + reply.Warning);
        try
        {
            if (protocol == "openai") return ReadOpenAi(reply.Text, streaming);
            if (!streaming)
            {
                // A non-streaming ollama reply is one JSON object, and it must report done true.
                var (part, done) = ReadPart(reply.Text);
                return done ? part : throw InvalidReply();
            }
            using StringReader lines = new(reply.Text);
            StringBuilder builder = new();
            bool complete = false;
            string? line;
            // Streaming ollama replies carry one JSON object per line whose parts are
            // concatenated; the stream must end on a done object and nothing may follow it, e.g.
            // `{"response":"Hel","done":false}` then `{"response":"lo","done":true}` gives
            // "Hello".
            while ((line = lines.ReadLine()) != null)
                if (!string.IsNullOrWhiteSpace(line))
                {
                    if (complete) throw InvalidReply();
                    var (part, done) = ReadPart(line);
                    builder.Append(part); complete = done;
                }
            return complete ? builder.ToString() : throw InvalidReply();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // Parse failures, wrong-kind accessors and missing properties all become the same
            // reply error.
            throw InvalidReply();
        }
    }

    /// <summary>
    /// The streaming OpenAI reply is read as server-sent events, with data lines collected until a
    /// blank line ends each event.
    /// </summary>
    private static string ReadOpenAi(string value, bool streaming)
    {
        if (!streaming)
        {
            using JsonDocument document = JsonDocument.Parse(value);
            return ExtractResponse(document.RootElement);
        }
        using StringReader lines = new(value);
        string? complete = null;
        StringBuilder data = new();
        void Event()
        {
            if (data.Length == 0) return;
            string raw = data.ToString();
            data.Clear();
            // The `[DONE]` sentinel carries no JSON and is skipped.
            if (raw == "[DONE]") return;
            using JsonDocument document = JsonDocument.Parse(raw);
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("type", out JsonElement type) || type.ValueKind != JsonValueKind.String) throw InvalidReply();
            // Any typed event arriving after response.completed makes the stream invalid.
            if (complete != null) throw InvalidReply();
            string eventType = type.GetString()!;
            if (eventType is "error" or "response.failed" or "response.incomplete") throw InvalidReply();
            // Only the completed event yields text; delta and other event types are ignored.
            if (type.GetString() == "response.completed") complete = ExtractResponse(root.GetProperty("response"));
        }
        string? line;
        while ((line = lines.ReadLine()) != null)
        {
            if (line.Length == 0) Event();
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                if (data.Length > 0) data.Append('\n');
                // Data lines of one event are joined with newlines after the spaces following
                // `data:` are dropped; other fields such as `event:` are ignored.
                data.Append(line.AsSpan(5).TrimStart(' '));
            }
        }
        // Flushes the last event when the stream does not end with a blank line.
        Event();
        return complete ?? throw InvalidReply();
    }

    private static (string Text, bool Done) ReadPart(string value)
    {
        using JsonDocument document = JsonDocument.Parse(value);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw InvalidReply();
        // Any error property, whatever its value, is reported as a provider rejection.
        if (root.TryGetProperty("error", out _)) throw new ApiException(422, "source_ai_provider", "Usługa AI odrzuciła żądanie. Sprawdź dostępność modelu.");
        if (!root.TryGetProperty("response", out JsonElement response) || response.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("done", out JsonElement marker) || marker.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw InvalidReply();
        return (response.GetString()!, marker.GetBoolean());
    }

    private static ApiException InvalidReply() => new(422, "source_ai_reply", "Usługa AI nie zwróciła kompletnej odpowiedzi w oczekiwanym formacie.");

    internal static string ExtractResponse(JsonElement root)
    {
        // Accept only a completed OpenAI response; any incomplete or changed shape is an unusable AI reply.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("status", out JsonElement status)
            || status.GetString() != "completed" || !root.TryGetProperty("output", out JsonElement output)
            || output.ValueKind != JsonValueKind.Array) throw InvalidReply();
        List<string> parts = new();
        // Collects output_text parts from every output item, skipping items without a content
        // array, and joins them with newlines.
        foreach (JsonElement item in output.EnumerateArray())
        {
            if (item.TryGetProperty("content", out JsonElement content) && content.ValueKind == JsonValueKind.Array)
                foreach (JsonElement entry in content.EnumerateArray())
                    if (entry.TryGetProperty("type", out JsonElement entryType) && entryType.GetString() == "output_text"
                        && entry.TryGetProperty("text", out JsonElement text) && text.ValueKind == JsonValueKind.String)
                        parts.Add(text.GetString()!);
        }
        string result = string.Join("\n", parts);
        // A whitespace-only answer counts as invalid.
        return string.IsNullOrWhiteSpace(result) ? throw InvalidReply() : result;
    }

    /// <summary>
    /// Bundles the call with the streaming flag and protocol that Read needs, plus the fingerprint.
    /// </summary>
    internal sealed record Prepared(SourceHttpClient.Call Call, bool Streaming, string Protocol, string Fingerprint);
}
