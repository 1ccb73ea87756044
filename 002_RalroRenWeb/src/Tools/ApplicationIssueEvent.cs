/*
 * Holds one issue event: its time, state, run id and engine.
 */
namespace RalroRen.Web.Tools;

public sealed record ApplicationIssueEvent(
    DateTimeOffset At,
    string State,
    string RunId,
    string Engine);
