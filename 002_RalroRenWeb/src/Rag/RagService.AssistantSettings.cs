/*
 * Records for assistant provider configuration: the stored profiles, a request choosing a provider
 * and local model, a request for connection settings and prompt, and a request to test one
 * provider.
 */
using MySqlConnector;
using System.Text.Json;

namespace RalroRen.Web.Rag;

/// <summary>
/// Each init-only property has a default, so an instance built without initializers starts as the
/// default provider with empty model, token, key and prompt values.
/// </summary>
public sealed record AssistantProfiles
{
    public string Provider { get; init; } = "default";
    public string LocalModel { get; init; } = "";
    public string OllamaUrl { get; init; } = "https://ollama.com";
    public string OllamaModel { get; init; } = "";
    public string OllamaToken { get; init; } = "";
    public string Av4Model { get; init; } = "";
    public string Av4Secret { get; init; } = "";
    public string OpenAiModel { get; init; } = "";
    public string OpenAiKey { get; init; } = "";
    public string Prompt { get; init; } = "";
    public bool AllowRemoteProcessing { get; init; }

    /// <summary>
    /// Replacing the generated record ToString means logging or interpolating an instance prints
    /// only the type name, not the token, secret and key values.
    /// </summary>
    public override string ToString() => "AssistantProfiles";
}

/// <summary>
/// This request changes only the provider and local model, while the credentials and prompt arrive
/// through the settings request below.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record AssistantPreferenceRequest(
    RagScope Scope,
    string Provider,
    string LocalModel);

[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record AssistantSettingsRequest(
    RagScope Scope,
    string OllamaUrl,
    string OllamaModel,
    string OllamaToken,
    string Av4Model,
    string Av4Secret,
    string OpenAiModel,
    string OpenAiKey,
    string Prompt,
    bool AllowRemoteProcessing)
{
    /// <summary>
    /// Same fixed ToString, so the token, secret and key fields do not appear in text output.
    /// </summary>
    public override string ToString() => "AssistantSettingsRequest";
}

[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record AssistantProviderTest(
    RagScope Scope,
    string Provider);
