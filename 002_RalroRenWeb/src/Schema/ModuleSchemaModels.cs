/*
 * Records carrying per-module schema results, with issues, source-default details and failure, and
 * an aggregate that gathers them under one status and change count.
 */
namespace RalroRen.Web.Schema;

public sealed record ModuleSchemaResult(string Module, string Version, string Status, int Changes, IReadOnlyList<SchemaIssue> Issues)
{
    public string SourceDefaultsStatus { get; init; }
    public int SourceDefaultsRows { get; init; }
    public bool SourceCacheHit { get; init; }
    public bool PhysicalAnalysisSkipped { get; init; }
    public ModuleSchemaFailure Failure { get; init; }
}

/// <summary>
/// Diagnostic is optional and is null when the caller omits it.
/// </summary>
public sealed record ModuleSchemaSynchronizationResult(string Status, int Changes, IReadOnlyList<ModuleSchemaResult> Modules, string? Diagnostic = null);
