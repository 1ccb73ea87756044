/*
 * Holds the settings passed as runtime options (module roots, host capabilities, a source cache
 * and syntax persistence) and the records an analysis yields: a support flag, diagnostics and
 * available hook names.
 */
namespace RalroRen.Web.Pascal;

public sealed class PascalRuntimeOptions
{
    /// <summary>
    /// Defaults to an empty array rather than null, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> ModuleRoots { get; init; } = Array.Empty<string>();

    public PascalHostCapabilities? HostCapabilities { get; init; }

    public Modules.SourceArtifactCache? SourceCache { get; init; }

    internal PascalSyntaxPersistence? SyntaxPersistence { get; init; }
}

public sealed record PascalAnalysis(
    bool IsSupported,
    IReadOnlyList<PascalDiagnostic> Diagnostics,
    IReadOnlyList<string> AvailableHooks);

/// <summary>
/// Line and Column default to 0, and the other optional positional values to null, when not given.
/// </summary>
public sealed record PascalDiagnostic(
    string Code,
    string Message,
    int Line = 0,
    int Column = 0,
    string? Routine = null,
    string? UnitName = null,
    string? SourcePath = null)
{
    public string? HostFunction { get; init; }

    public string? Subject { get; init; }

    public string? ValueType { get; init; }

    public int? MinimumArguments { get; init; }

    public int? MaximumArguments { get; init; }

    public int? ActualArguments { get; init; }

    public string? HostRequirement { get; init; }

    public PascalSourceSearch? SourceSearch { get; init; }
}
