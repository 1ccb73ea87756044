/*
 * Immutable records describing a database schema snapshot, the changes and issues planned against
 * it, and a failure report for a module's schema run.
 */
namespace RalroRen.Web.Schema;

/// <summary>
/// The defaults assume a 16 * 1024 = 16384-byte page size, no overflow storage and enforced check
/// constraints unless the caller says otherwise.
/// </summary>
public sealed record SchemaSnapshot(
    IReadOnlyList<SchemaExistingTable> Tables,
    int InnoDbPageSize = 16 * 1024,
    bool MySqlOverflowStorage = false,
    bool EnforcesCheckConstraints = true)
{
    /// <summary>
    /// These are internal init-only properties, so only code in this assembly can set them, through
    /// an object initializer.
    /// </summary>
    internal bool SqlServer { get; init; }
    internal string? MetadataDatabase { get; init; }
}

public sealed record SchemaChange(string Kind, string Table, string? Column, string? Sql);

public sealed record SchemaPlan(
    string? Module,
    string? Database,
    string SourceHash,
    string Fingerprint,
    IReadOnlyList<SchemaChange> Changes,
    IReadOnlyList<SchemaIssue> Issues)
{
    public bool CanResume { get; init; }
    internal SchemaSnapshot? ProjectedSnapshot { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers need no null check when no variants were set.
    /// </summary>
    internal IReadOnlyList<SchemaTableVariant> SelectedVariants { get; init; } = Array.Empty<SchemaTableVariant>();

    internal SchemaPlan? Compiler2Plan { get; init; }
}

/// <summary>
/// Every field after Message defaults to null, so a failure needs only its stage, file, code and
/// message.
/// </summary>
public sealed record ModuleSchemaFailure(
    string Stage,
    string SourceFile,
    string Code,
    string Message,
    string? Table = null,
    string? Column = null,
    int? DatabaseCode = null,
    string? Checkpoint = null,
    int? ConfirmedSteps = null,
    int? PlannedSteps = null,
    string? ErrorId = null);
