/*
 * Holds one application test outcome as an immutable record with source location, status, timing,
 * diagnostics and native calls, plus optional criteria for filtering such outcomes. Its derived Ok
 * flag reads only the Status string.
 */
namespace RalroRen.Web.Tools;

public sealed record ApplicationFunctionTest(
    string Source,
    string Name,
    int Line,
    string Signature,
    string Status,
    string Detail,
    int Attempts,
    double Milliseconds,
    IReadOnlyList<Pascal.PascalDiagnostic> Diagnostics,
    IReadOnlyList<string> NativeCalls,
    string? ErrorId = null)
{
    public DateTimeOffset? CheckedAt { get; init; }
    
    /// <summary>
    /// Kind is "function" unless an initializer sets another value.
    /// </summary>
    public string Kind { get; init; } = "function";
    
    public string? SourceVersion { get; init; }
    
    public Diagnostics.XmlDefinitionDiagnostic? XmlSource { get; init; }

    public string? DefinitionSource { get; init; }

    public string? PreviousStatus { get; init; }

    public DateTimeOffset? PreviousCheckedAt { get; init; }

    public string? ScenarioId { get; init; }

    public string? ScenarioVersion { get; init; }

    public int Assertions { get; init; }

    /// <summary>
    /// Only "executed" maps to true, and only "source-error" or "execution-error" map to false; any
    /// other Status, including unexpected spellings, gives null.
    /// </summary>
    public bool? Ok => Status switch
    {
        "executed" => true,
        "source-error" or "execution-error" => false,
        _ => null
    };
}

public sealed record ApplicationTestFilter(
    string? Query = null,
    string? Status = null,
    string? Result = null,
    DateOnly? CheckedFrom = null,
    DateOnly? CheckedTo = null);
