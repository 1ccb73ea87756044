/*
 * Immutable records that pair a Pascal run result with its runtime buffers, report each job's
 * state and progress, group jobs per scope with a revision number, and name a scope to cancel.
 */
namespace RalroRen.Web.Database;

internal sealed record SourceThreadExecutionResult(
    Pascal.PascalExecutionResult Execution,
    Forms.SourceRuntimeBuffers Buffers);

/// <summary>
/// Messages defaults to null, so an item can be built without any message list.
/// </summary>
public sealed record SourceThreadStatusItem(
    string Id,
    string Name,
    string Description,
    string State,
    Modules.ModuleLifecycleProgress Progress,
    string? ErrorCode,
    string? ErrorId,
    IReadOnlyList<Pascal.PascalMessage>? Messages = null);

public sealed record SourceThreadStatusSnapshot(
    string Scope,
    long Revision,
    IReadOnlyList<SourceThreadStatusItem> Jobs,
    bool Active);

public sealed record SourceThreadCancelRequest(string Scope);
