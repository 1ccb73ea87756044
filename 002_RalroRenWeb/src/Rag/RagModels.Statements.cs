/*
 * Immutable record shapes for statements: a full statement row, requests to save, archive and
 * search statements, the list and search responses, and a request carrying assistant form values
 * and items. The response and row records only group values. The four request records are marked
 * so that deserializing them rejects JSON properties they do not declare.
 */
namespace RalroRen.Web.Rag;

/// <summary>
/// Dates and timestamps are plain strings here, so this record neither parses nor checks their
/// format, and the review and view counts are ordinary ints.
/// </summary>
public sealed record RagSttusionData(
    string Id,
    string Source,
    string SourceId,
    string Title,
    string Category,
    string Document,
    string Content,
    string Execution,
    string Preview,
    string EffectiveFrom,
    string ExpiresAt,
    string CreatedBy,
    string CreatedAt,
    string UpdatedAt,
    string Status,
    int ReviewCount,
    int ViewCount);

/// <summary>
/// Disallow makes System.Text.Json throw a JsonException when the body has a property this record
/// lacks, so a misspelled field fails the request instead of being silently dropped.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record StatementSaveRequest(
    RagScope Scope,
    string Title,
    string Category,
    string Execution,
    string Preview,
    string EffectiveFrom,
    string ExpiresAt,
    string Content,
    bool PublishToScorpio);

[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record StatementArchiveRequest(RagScope Scope, string Id);

/// <summary>
/// Total, Draft and Published are counts stored beside Data, and nothing in this record ties them
/// to the length of Data.
/// </summary>
public sealed record StatementDataResponse(
    IReadOnlyList<RagSttusionData> Data,
    int Total,
    int Draft,
    int Published,
    IReadOnlyList<string> Categories,
    Dictionary<string, int> Targets);

public sealed record RagSttusionDocument(
    string Id,
    string Document,
    string Source,
    string Status);

public sealed record StatementTextGroup(
    int Score,
    string Document,
    IReadOnlyList<string> Lines);

public sealed record StatementDefinition(
    string Id,
    string Title,
    string Meaning,
    string SourceObjectId);

/// <summary>
/// Relation may be null, and Mode takes its default only when the constructor call leaves it out.
/// </summary>
public sealed record StatementSearchResponse(
    StatementSearchItem? Relation,
    IReadOnlyList<StatementSearchItem> Related,
    IReadOnlyList<string> Categories,
    string Mode = "model_shape");

[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record StatementSearchRequest(
    RagScope Scope,
    string SessionId,
    string Id,
    string Value,
    string Separator,
    int Threshold,
    int Limit,
    string Like,
    int Behavior,
    string Model,
    bool BusinessOnly,
    bool IncludeArchived);

/// <summary>
/// Id, Document, Category and Status sit beside the full Data row, so they can be read without
/// opening Data.
/// </summary>
public sealed record StatementSearchItem(
    string Id,
    string Text,
    int Score,
    string Document,
    string Category,
    string Status,
    RagSttusionData Data);

/// <summary>
/// Items stays a raw JsonElement, so this record does not fix the shape of the items, while Values
/// holds only string pairs.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record AssistantPositionsRequest(
    RagScope Scope,
    string Kind,
    string Module,
    string FormKey,
    string SessionId,
    Dictionary<string, string> Values,
    System.Text.Json.JsonElement Items);
