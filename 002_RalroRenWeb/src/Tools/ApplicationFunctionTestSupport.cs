/*
 * Immutable records for a scenario's source identity and its cases of JSON arguments, expected
 * text and a fixed local time.
 */
using System;
using System.Text.Json;

namespace RalroRen.Web.Tools;

public sealed record ApplicationScenarioCase(JsonElement[] Arguments, string Expected, DateTime LocalNow);
public sealed record ApplicationScenario(
    string Id,
    string Source,
    string Routine,
    string SourceSha256,
    ApplicationScenarioCase[] Cases);
