/*
 * Records that carry the outcome of each database lifecycle hook, plus a status snapshot bundling
 * readiness, a cron string and the list of executions; the flags are set with init and never
 * change afterwards.
 */
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using Microsoft.AspNetCore.SignalR;

namespace RalroRen.Web.Database;

/// <summary>Result of one lifecycle hook.</summary>
public sealed record DatabaseLifecycleExecution(ModuleLifecycleEvent Event, string Status,
    bool Committed, double Milliseconds, IReadOnlyList<PascalDiagnostic> Diagnostics, string? ErrorId)
{
    internal bool ExceptionHandled { get; init; }
    internal bool StructureRebuilt { get; init; }
    internal bool ReportRequested { get; init; }
    public string? BackupFile { get; init; }
    public bool BackupQueued { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers get an empty list rather than null when no startup
    /// forms are set.
    /// </summary>
    internal IReadOnlyList<Forms.FormOpenCommand> StartupForms { get; init; } = Array.Empty<Forms.FormOpenCommand>();
    internal bool BioSysRequested { get; init; }
    internal string? VetoMessage { get; init; }
    /// <summary>
    /// The &amp;&amp; binds before the ||, so a status of "executed" counts as completed only with
    /// Committed true, while "hook_absent" counts as completed whatever Committed holds.
    /// </summary>
    public bool Completed => Status is "executed" && Committed || Status == "hook_absent";
}

/// <summary>Immutable snapshot visible to System Services without waiting for schema readiness.</summary>
public sealed record DatabaseLifecycleStatus(bool Ready, string Cron,
    IReadOnlyList<DatabaseLifecycleExecution> Executions);

public sealed record SourceCronToast(long Id, PascalMessage Message);
