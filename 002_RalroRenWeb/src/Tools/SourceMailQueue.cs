/*
 * Mail queue records: per-state counts for one scope, and a send request whose JSON rejects
 * unknown properties.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

internal sealed record SourceMailQueueView(string Scope, string Through, long Ready, long Waiting, long Uncertain,
    long Rejected);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record SourceMailQueueSend(string? Scope, string? Through);
