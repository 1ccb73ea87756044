/*
 * Connects the assistant to two kinds of chat model. One is a local Ollama server, where it lists
 * the installed chat models and checks whether a chosen model can chat and call tools. The other
 * is a managed HTTPS gateway, which reports quota status, opens a turn and relays chat payloads.
 * `Begin` must come before `Chat`, because the 64-character token it returns is what `Chat` sends.
 * Every failure becomes an `ApiException` flagged `IsUserNotice`, with a status code and a short
 * message the caller can show as is.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Rag;

/// <summary>
/// `SupportsTools` is null when the tag listing had no capabilities array, so tool support stays
/// unknown until `/api/show` is asked.
/// </summary>
internal sealed record OllamaChatModel(string Name, bool? SupportsTools);

internal static class LocalOllamaModels
{
    /// <summary>
    /// Builds a settings profile that only points at local Ollama. The configured URL, or the
    /// loopback default on port 11434, must be a loopback endpoint; otherwise a 422 is thrown
    /// before any request is made.
    /// </summary>
    internal static RagSettings Profile(IConfiguration configuration)
    {
        var url = configuration["Assistant:LocalOllamaUrl"] ?? "http://127.0.0.1:11434";
        if (!RagSettingsStore.Endpoint(url).IsLoopback)
            throw new ApiException(422, "assistant_ollama_address",
                "Adres lokalnej Ollamy musi wskazywać ten komputer.")
            {
                IsUserNotice = true
            };
        return new RagSettings
        {
            ChatProvider = "ollama",
            OllamaUrl = url
        };
    }

    /// <summary>
    /// Calls `/api/tags` under the 4-second limit in `Read` and keeps only local chat models. The
    /// document is disposed once parsing ends.
    /// </summary>
    internal static async Task<OllamaChatModel[]> List(
        RagModelClient client,
        RagSettings profile,
        CancellationToken ct)
    {
        var response = await Read(client, profile, "/api/tags", null, ct);
        using (response)
            return ReadChatModels(response.RootElement, true);
    }

    internal static OllamaChatModel[] ReadChatModels(JsonElement response, bool localOnly)
    {
        // A missing or non-array "models" property counts as a broken reply (502), while an empty
        // array simply gives an empty result.
        if (!response.TryGetProperty("models", out var models) ||
            models.ValueKind != JsonValueKind.Array)
            throw new ApiException(502, "assistant_ollama_models",
                "Ollama zwróciła nieprawidłową listę modeli.")
            {
                IsUserNotice = true
            };
        // Ordinal keys with `TryAdd` keep the first entry for each exact name and drop later
        // duplicates.
        var models2 = new Dictionary<string, OllamaChatModel>(StringComparer.Ordinal);
        foreach (var model in models.EnumerateArray())
        {
            // The "model" field is preferred over "name". An entry with neither fails `ValidName`
            // and is skipped no matter what `localOnly` is, because `&&` binds tighter than `||`.
            var name = String(model, "model") ?? String(model, "name");
            if (!ValidName(name) || localOnly &&
                (IsRemote(model) || IsCloudName(name!)))
                continue;
            var capabilities = Capabilities(model);
            // An entry with no capabilities array is kept as unknown. One whose capabilities lack
            // "completion", e.g. ["embedding"], is dropped.
            if (capabilities is null || capabilities.Contains("completion"))
                models2.TryAdd(name!, new OllamaChatModel(
                    name!,
                    capabilities?.Contains("tools")));
        }
        // Sorting ignores case, so "Alpha", "beta" and "Gamma" come out in that order.
        return models2.Values
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns whether the chosen model supports tools. It throws if the name is invalid or
    /// cloud-suffixed, is not among the local chat models, or is reported by `/api/show` as remote
    /// or unable to chat.
    /// </summary>
    internal static async Task<bool> RequireLocalChat(
        RagModelClient client,
        RagSettings profile,
        string? name,
        CancellationToken ct)
    {
        if (!ValidName(name) || IsCloudName(name!))
            throw MissingLocalModel();
        // Matches the name exactly and ordinally against a list that has already dropped remote,
        // cloud and non-chat entries.
        var known = (await List(client, profile, ct))
            .FirstOrDefault(item => item.Name == name)
            ?? throw MissingLocalModel();
        // When the listing already carried capabilities, the answer comes from it without a second
        // request.
        if (known.SupportsTools is { } supportsTools)
            return supportsTools;

        // Reached only when tool support is unknown, so the model's own details are fetched and
        // checked again.
        var response = await Read(
            client,
            profile,
            "/api/show",
            new { model = name },
            ct);
        using var _ = response;
        if (IsRemote(response.RootElement))
            throw MissingLocalModel();
        var capabilities = Capabilities(response.RootElement);
        if (capabilities is not null && !capabilities.Contains("completion"))
            throw new ApiException(422, "assistant_ollama_chat_model",
                "Ten model Ollamy nie obsługuje rozmowy. Wybierz inny model.")
            {
                IsUserNotice = true
            };
        // If the details still have no capabilities array, the model is treated as lacking tools.
        return capabilities?.Contains("tools") is true;
    }

    /// <summary>
    /// Every local Ollama call passes through here. The caller's token is linked to a 4-second
    /// deadline, and only the document from `Send`'s tuple is returned; the caller must dispose it.
    /// </summary>
    private static async Task<JsonDocument> Read(
        RagModelClient client,
        RagSettings profile,
        string path,
        object? body,
        CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            return (await client.Send(
                profile,
                profile.OllamaUrl,
                path,
                body,
                null,
                deadline.Token)).Item1;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the 4-second deadline fired. If the caller cancelled, the
            // `OperationCanceledException` propagates unchanged.
            throw new ApiException(504, "assistant_ollama_timeout",
                    "Lokalna Ollama nie odpowiedziała. Sprawdź, czy jest uruchomiona, i odśwież listę.")
                {
                    IsUserNotice = true
                };
        }
        catch (ApiException ex) when (ex.Code == "rag_service_connection")
        {
            // Only the client's connection-failure code is remapped; any other `ApiException`
            // passes through untouched.
            throw new ApiException(503, "assistant_ollama_connection",
                    "Nie można połączyć się z lokalną Ollamą. Uruchom ją i odśwież listę.")
                {
                    IsUserNotice = true
                };
        }
    }

    /// <summary>
    /// Names must be 1 to 190 characters with no whitespace or control characters, so "llama3 8b"
    /// is rejected.
    /// </summary>
    private static bool ValidName(string? name)
    {
        return name is { Length: > 0 and <= 190 } &&
               name.All(character => !char.IsControl(character) &&
                                    !char.IsWhiteSpace(character));
    }

    /// <summary>
    /// The suffix check ignores case, so "x:Cloud" and "y-CLOUD" both count.
    /// </summary>
    internal static bool IsCloudName(string name)
    {
        return name.EndsWith(":cloud", StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith("-cloud", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A non-empty string in either field marks the model as remote. Non-string values are ignored.
    /// </summary>
    private static bool IsRemote(JsonElement model)
    {
        return !string.IsNullOrEmpty(String(model, "remote_model")) ||
               !string.IsNullOrEmpty(String(model, "remote_host"));
    }

    /// <summary>
    /// Returns null when the element is not an object, or the property is missing or not a string.
    /// </summary>
    private static string? String(JsonElement item, string name)
    {
        return item.ValueKind == JsonValueKind.Object &&
               item.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Null means no capability information, which differs from an empty set. An empty array gives
    /// an empty set, so the model is dropped from listings and rejected by `RequireLocalChat`.
    /// </summary>
    private static HashSet<string>? Capabilities(JsonElement model)
    {
        if (model.ValueKind != JsonValueKind.Object ||
            !model.TryGetProperty("capabilities", out var capabilities) ||
            capabilities.ValueKind != JsonValueKind.Array)
            return null;
        return capabilities.EnumerateArray()
            .Where(value => value.ValueKind == JsonValueKind.String)
            .Select(value => value.GetString()!)
            .ToHashSet(StringComparer.Ordinal);
    }

    private static ApiException MissingLocalModel()
    {
        return new ApiException(422, "assistant_ollama_model",
                "Wybierz model dostępny w lokalnej Ollamie. Odśwież listę, jeśli model został usunięty.")
        {
            IsUserNotice = true
        };
    }
}

internal sealed record ManagedAssistantStatus(
    string Model,
    bool Ready,
    int Limit,
    int Used,
    string Message);

internal sealed record ManagedAssistantTurn(
    string Token,
    string Provider,
    string Model);

/// <summary>
/// Owns one `HttpClient` for the gateway endpoint, disposes it in `Dispose`, and applies a separate
/// deadline to each call.
/// </summary>
public sealed class ManagedAssistantClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;

    /// <summary>
    /// With redirects off, a 3xx reply is not followed and lands in `Send`'s error path. With
    /// cookies off, no state is carried between calls.
    /// </summary>
    public ManagedAssistantClient(IConfiguration configuration)
        : this(configuration,
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
    }

    internal ManagedAssistantClient(IConfiguration configuration, HttpMessageHandler handler)
    {
        // The client-wide timeout is disabled because `Send` enforces its own per-call deadline of
        // 8 or 110 seconds.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _endpoint = RagSettingsStore.Endpoint(
            configuration["Assistant:ManagedEndpoint"] ?? "https://assistant-gateway.example/desktop-ai.php");
        // Plain HTTP is accepted only for a loopback gateway; any other non-HTTPS endpoint fails
        // construction.
        if (_endpoint.Scheme != Uri.UriSchemeHttps && !_endpoint.IsLoopback)
            throw new InvalidOperationException(
                "The managed assistant gateway requires HTTPS.");
    }

    internal async Task<ManagedAssistantStatus> Status(
        string serial,
        CancellationToken ct)
    {
        // The reply must be a JSON object; it is mapped onto the status record using web naming
        // rules.
        var response = await Send(new { action = "status", serial }, TimeSpan.FromSeconds(8), ct);
        using (response)
            return response.RootElement.Deserialize<ManagedAssistantStatus>(
                       JsonSerializerOptions.Web)
                   ?? throw InvalidReply();
    }

    internal async Task<ManagedAssistantTurn> Begin(
        string serial,
        CancellationToken ct)
    {
        var response = await Send(new { action = "start", serial }, TimeSpan.FromSeconds(8), ct);
        using (response)
        {
            var turn = response.RootElement.Deserialize<ManagedAssistantTurn>(
                JsonSerializerOptions.Web);
            // The reply is rejected unless the token is exactly 64 characters, the model is 1 to
            // 190 characters, and the provider is one of the three listed values.
            if (turn is null ||
                turn.Token is not { Length: 64 } ||
                turn.Model is not { Length: > 0 and <= 190 } ||
                turn.Provider is not "ollama" and not "av4" and not "openai")
                throw InvalidReply();
            return turn;
        }
    }

    /// <summary>
    /// Sends the turn token with the caller's payload and allows up to 110 seconds, because a model
    /// reply takes far longer than a status check.
    /// </summary>
    internal Task<JsonDocument> Chat(
        ManagedAssistantTurn turn,
        object payload,
        CancellationToken ct)
    {
        return Send(
            new { action = "chat", turn = turn.Token, payload },
            TimeSpan.FromSeconds(110),
            ct);
    }

    private async Task<JsonDocument> Send(object payload, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = JsonContent.Create(payload)
            };
            // Reading headers first lets the body load under the same deadline, with the buffered
            // body capped at 4,000,000 bytes.
            using var response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token);
            await response.Content.LoadIntoBufferAsync(4_000_000, deadline.Token);
            // A literal JSON null body becomes a generic service error.
            var document = await response.Content.ReadFromJsonAsync<JsonDocument>(deadline.Token)
                           ?? throw InvalidReply();
            // Only a 2xx reply with an object root is returned, and the caller then owns and
            // disposes the document. Anything else is disposed here.
            if (response.IsSuccessStatusCode &&
                document.RootElement.ValueKind == JsonValueKind.Object)
                return document;

            using (document)
            {
                var code = document.RootElement.ValueKind == JsonValueKind.Object &&
                           document.RootElement.TryGetProperty("code", out var element) &&
                           element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : null;
                // Maps the gateway's "code" string to a specific notice. An unknown or missing
                // code, including a 2xx reply with a non-object root, becomes the generic 502.
                throw code switch
                {
                    "quota" => Notice(429, "assistant_monthly_limit",
                        "Wykorzystano limit zapytań Asystenta AI w tym miesiącu dla tego numeru seryjnego."),
                    "license" => Notice(403, "assistant_license",
                        "Numer seryjny nie uprawnia do korzystania z Asystenta AI. Sprawdź rejestrację programu."),
                    "model" => Notice(503, "assistant_managed_model",
                        "Domyślny model Asystenta AI nie został jeszcze skonfigurowany."),
                    "turn" => Notice(409, "assistant_managed_turn",
                        "Sesja odpowiedzi Asystenta AI wygasła lub osiągnęła limit kroków."),
                    "provider" or "provider_auth" or "provider_model" => Notice(502,
                        "assistant_managed_provider",
                        "Domyślny model Asystenta AI nie odpowiedział. Spróbuj ponownie za chwilę."),
                    _ => InvalidReply()
                };
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only for the per-call deadline; cancellation requested by the caller
            // propagates unchanged.
            throw Notice(504, "assistant_managed_timeout",
                "Usługa Asystenta AI Selsalina nie odpowiedziała w wyznaczonym czasie.");
        }
        catch (HttpRequestException)
        {
            // Network failures collapse into the generic 502. `ApiException`s thrown inside the
            // try are not caught here.
            throw InvalidReply();
        }
        catch (JsonException)
        {
            // A malformed JSON body is reported the same way as an unreachable service.
            throw InvalidReply();
        }
    }

    private static ApiException InvalidReply()
    {
        return Notice(
            502,
            "assistant_managed_service",
            "Usługa Asystenta AI Selsalina jest chwilowo niedostępna.");
    }

    private static ApiException Notice(int status, string code, string message)
    {
        return new ApiException(status, code, message)
        {
            IsUserNotice = true
        };
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
