/*
 * Defines immutable records for tracked application issues and for a report that groups the issues
 * of one run, with its engine, completeness flag and warnings. Each issue holds its identity in
 * positional parameters and its tracking, test and verification details in init-only properties,
 * so it can change only by copying, for example with a with-expression.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

public sealed record ApplicationIssue(
    string Id,
    string Code,
    string Source,
    string Routine,
    string Host,
    int Line,
    string Message)
{
    /// <summary>
    /// A newly built issue starts with State "new" and Responsibility "review" unless its
    /// initializer sets them.
    /// </summary>
    public string State { get; init; } = "new";
    public string Responsibility { get; init; } = "review";
    public string Reason { get; init; } = "Wymaga odtworzenia i testu regresyjnego.";
    public DateTimeOffset FirstSeen { get; init; }
    public DateTimeOffset LastSeen { get; init; }
    public string[] Observations { get; init; } = [];
    /// <summary>
    /// Computed from Observations rather than stored: three observations give 3, and it can't be
    /// set on its own.
    /// </summary>
    public int Occurrences => Observations.Length;
    public string[] IncidentIds { get; init; } = [];
    public string[] Locations { get; init; } = [];
    public string[] Targets { get; init; } = [];
    public string? LastTestStatus { get; init; }
    public DateTimeOffset? LastTestAt { get; init; }
    public string? FailingScenario { get; init; }
    public string? ScenarioVersion { get; init; }
    public string? FailedRun { get; init; }
    public string? VerifiedRun { get; init; }
    public DateTimeOffset? VerifiedAt { get; init; }
    public string? VerifiedEngine { get; init; }
    public string? VerifiedSourceVersion { get; init; }
    public ApplicationIssueEvent[] History { get; init; } = [];
}

public sealed record ApplicationIssuesReport(
    int SchemaVersion,
    string RunId,
    DateTimeOffset At,
    string Engine,
    bool Complete,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ApplicationIssue> Issues)
{
    /// <summary>
    /// Independent of Complete, so a report can be complete while TestComplete keeps its default of
    /// false.
    /// </summary>
    public bool TestComplete { get; init; }
}
