/*
 * Immutable records for retrieval requests and results. The three request shapes share a scope and
 * attachment target through IRagCaseRequest, while the file, hit and answer records carry data
 * back.
 */
using System.Collections.Generic;
using RalroRen.Web.Attachments;

namespace RalroRen.Web.Rag;

public sealed record RagRequest
(
    RagScope Scope,
    AttachmentTarget Target
) : IRagCaseRequest;

public sealed record RagIndexRequest
(
    RagScope Scope,
    AttachmentTarget Target,
    bool AllRecords = false,
    bool Rebuild = false
) : IRagCaseRequest
{
	/// <summary>
	/// Init-only and null unless set in an object initializer, apart from the positional
	/// parameters.
	/// </summary>
	public IReadOnlyList<string>? AttachmentIds { get; init; }
}

public sealed record RagAskRequest
(
    RagScope Scope,
    AttachmentTarget Target,
    string Question
) : IRagCaseRequest
{
	/// <summary>
	/// Both conversation fields are optional, so a question can be sent with neither.
	/// </summary>
	public string? ConversationId { get; init; }
	public long? ConversationVersion { get; init; }
}

public sealed record RagFile(string Id, string Name, long Size, string Revision, AttachmentTarget Target);

public sealed record RagHit(string AttachmentId, string Name, int? Page, int Ordinal, string Content, double Distance);

public sealed record RagAnswer
(
    string Answer,
    IReadOnlyList<RagHit> Sources,
    string Provider,
    string Model
)
{
	public string? ConversationId { get; init; }
	/// <summary>
	/// Unlike the request's nullable version, this is non-nullable, so an answer built without
	/// setting it reports 0.
	/// </summary>
	public long ConversationVersion { get; init; }
}
