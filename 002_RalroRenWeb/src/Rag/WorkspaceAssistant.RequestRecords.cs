/*
 * Immutable request payloads for assistant calls: chat questions with their message history,
 * opening a draft or a contract, and answering or searching a form identified by a token.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Rag;

public sealed record AssistantMessage(string Role, string Content);

public sealed record AssistantQuestion(
    RagScope Scope,
    IReadOnlyList<AssistantMessage> Messages,
    string? LocalModel = null,
    string? Provider = null,
    Guid? SubmissionId = null);

/// <summary>
/// Draft stays raw JsonElement, so its shape is not checked at binding.
/// </summary>
public sealed record AssistantOpenRequest(
    RagScope Scope,
    JsonElement Draft,
    string? ContactId = null);

public sealed record AssistantContractOpenRequest(
    RagScope Scope,
    string Query,
    string Id);

/// <summary>
/// Unknown JSON properties make System.Text.Json deserialization throw JsonException rather than
/// being ignored; the same holds for AssistantFormSelection.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AssistantFormReply(
    RagScope Scope,
    string Token,
    int? ConfirmationAnswer = null,
    string? InputAnswer = null,
    bool? InputCancelled = null,
    string? SelectedId = null,
    int SelectedTab = 0);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AssistantFormSelection(
    RagScope Scope,
    string Token,
    string Search = "",
    int Offset = 0,
    int Tab = 0);
