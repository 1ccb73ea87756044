using RalroRen.Web.Pascal;

namespace RalroRen.Web.Modules;

/// <summary>Result of executing the first matching module top-level subprogram.</summary>
public sealed record ModuleLifecycleResult(
    string Status,
    string Source,
    string Hook,
    string Result,
    IReadOnlyList<PascalDiagnostic> Diagnostics,
    IReadOnlyList<PascalMessage> Messages)
{
    public string? ErrorId { get; init; }
    /// <summary>
    /// Only the literal status "executed" counts as run.
    /// </summary>
    public bool Executed => Status == "executed";
    /// <summary>
    /// True when every diagnostic only reports missing source.
    /// </summary>
    public bool Notice => PascalMissingSource.OnlyMissing(Diagnostics);
    /// <summary>True when a legacy Yes/No hook deliberately returned False, so a caller defaults are not applied.</summary>
    public bool Cancelled => Executed && Result.Equals("false", StringComparison.OrdinalIgnoreCase);
}
