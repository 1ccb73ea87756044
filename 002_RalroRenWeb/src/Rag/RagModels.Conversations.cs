/*
 * Immutable records carry RAG conversation data: storage totals, versioned conversation headers,
 * chat messages with their cited hits, search results, and the request that opens a conversation
 * for a scope and attachment target.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Attachments;

namespace RalroRen.Web.Rag;

public sealed record RagStorage(IReadOnlyList<RagStorageTable> Tables, long TotalBytes);
public sealed record RagConversation(string Id, string Title, long Version, DateTime UpdatedAt);

public sealed record RagChatMessage(string Role, string Content, IReadOnlyList<RagHit> Sources, bool SourcesChanged = false)
{
    /// <summary>
    /// Left out of JSON output, so per-source versions stay server-side; it defaults to an empty
    /// dictionary when not set.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> SourceVersions { get; init; } =
        new Dictionary<string, string>();
}

internal sealed record RagConversationContext(string Id, long Version, IReadOnlyDictionary<string, string> SourceVersions);
internal sealed record RagSearchContext(IReadOnlyList<RagHit> Hits, IReadOnlyList<RagFile> Files);
public sealed record RagConversationView(RagConversation Conversation, IReadOnlyList<RagChatMessage> Messages);
public sealed record RagConversationRequest(RagScope Scope, AttachmentTarget Target, string? Title = null) : IRagCaseRequest, IRagScopedRequest;
