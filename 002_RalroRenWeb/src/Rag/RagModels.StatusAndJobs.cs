/*
 * Immutable records carry RAG status, settings requests, per-document indexing state and job
 * progress, plus extracted pages and chunks; a job's Percent is computed from its counters rather
 * than stored.
 */
namespace RalroRen.Web.Rag;

public sealed record RagDocumentState(string AttachmentId, string Name, string State, int Chunks, string? Error);

public sealed record RagStatus(RagScope Scope, bool DatabaseSupported, bool WritesAllowed, bool SchemaReady,
    string? ServerVersion, string Profile, IReadOnlyList<RagModule> Modules, RagSettings? Settings);

public sealed record RagSettingsRequest(RagScope Scope, RagSettings Settings) : IRagScopedRequest;

public sealed record RagJob(string? Id, string State, int Completed, int Unchanged, int Errors, int Total, string? Message,
    IReadOnlyList<RagDocumentState>? Documents)
{
    /// <summary>
    /// Set when the record is built; a with-expression copies the old value unless UpdatedAt is
    /// given again.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
    public bool ManagedElsewhere { get; init; }
    /// <summary>
    /// Completed, unchanged and failed documents all count as processed; widening to long keeps
    /// their sum from overflowing int, and the flag is true only for states starting with
    /// "completed", case-sensitively.
    /// </summary>
    public int Percent => RalroRen.Web.Diagnostics.WorkProgress.Percent((long)Completed + Unchanged + Errors, Total, State.StartsWith("completed", StringComparison.Ordinal));
}

public sealed record RagPage(int? Number, string Text);

public sealed record RagChunk(int Ordinal, int? Page, string Content);
