/*
 * Carries one immutable snapshot of an install job's progress and outcome.
 */
namespace RalroRen.Desktop;

/// <summary>
/// Percent and TotalBytes are nullable, so either value can be absent.
/// </summary>
internal sealed record MariaDbInstallState(
    string Id,
    bool Busy,
    bool Succeeded,
    bool RestartRequired,
    string Stage,
    string Message,
    int? Percent,
    string Version,
    long CompletedBytes,
    long? TotalBytes,
    double ElapsedSeconds,
    DateTimeOffset UpdatedAt);
