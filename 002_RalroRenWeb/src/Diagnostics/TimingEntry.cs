using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Diagnostics;

public sealed record TimingStage(string Name, int Count, double TotalMs, double MaximumMs);

/// <summary>
/// One completed timing run: when it happened, what it was, how long it took
/// and how long each named sub-stage took.
/// </summary>
public sealed record TimingEntry(
    DateTimeOffset AtUtc,
    string Operation,
    int Status,
    double TotalMs,
    IReadOnlyList<TimingStage> Stages,
    string? TraceId = null)
{
    /// <summary>Module the run belongs to.</summary>
    public string? Module { get; init; }

    /// <summary>Key of the form the run belongs to, when one exists.</summary>
    public string? FormKey { get; init; }

    /// <summary>Source of the run.</summary>
    public string? Source { get; init; }

    /// <summary>
    /// Pascal profile of this run: per-key call counts, interruptions, and total, self and maximum
    /// times, plus counts of untracked routine and host calls. Null means the run carries no
    /// profile. Because the property is internal, System.Text.Json leaves it out of serialization
    /// by default, so it reaches JSON output only if it is included explicitly or copied into a
    /// public shape.
    /// </summary>
    internal PascalTimingProfile? Pascal { get; init; }
}

/// <summary>
/// Key of a Pascal routine or host call: unit or type, name and line.
/// </summary>
internal readonly record struct PascalTimingKey(
    bool IsHost,
    string UnitOrType,
    string Name,
    int Line)
{
    /// <summary>One-based routine line (0 for a bare host call).</summary>
    public int Line { get; init; } = Line;
}

/// <summary>Aggregated time of one key within one run.</summary>
internal sealed record PascalTiming(
    PascalTimingKey Key,
    int Count,
    int Interrupted,
    double TotalMs,
    double SelfMs,
    double MaxMs);

/// <summary>Pascal timing profile of one run.</summary>
internal sealed record PascalTimingProfile(
    IReadOnlyList<PascalTiming> Timings,
    int UntrackedRoutineCalls,
    int UntrackedHostCalls);
