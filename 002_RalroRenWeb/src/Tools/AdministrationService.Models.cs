using System.Text.Json.Serialization;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Tools;

public sealed record AdministrationPlan(
    string Database,
    string ConnectionId,
    string Fingerprint,
    IReadOnlyList<SchemaChange> Changes,
    IReadOnlyList<AdministrationModule> Modules,
    IReadOnlyList<SchemaIssue> Issues,
    bool CanApply,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    int VersionUpdates)
{
    /// <summary>
    /// Left out of serialized JSON when null, so plans without source details carry no
    /// SourceCaption key; readers must treat a missing key as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceCaption { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceLocation { get; init; }

    /// <summary>
    /// Null, not empty, means no defaults resets; an empty list is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<AdministrationDefaultsReset>? DefaultsResets { get; init; }

    /// <summary>
    /// The administration session the plan was issued for; the apply request sends both back and
    /// is refused when the session changed since.
    /// </summary>
    public string? IssuedSessionId { get; init; }

    public DateTimeOffset? IssuedLoggedInAt { get; init; }
}
