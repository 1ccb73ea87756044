/*
 * Gantt form request with scope, fingerprint, id, a From–To window, and optional resource, start
 * and end values.
 */
namespace RalroRen.Web.Forms;

internal sealed record SourceGanttFormRequest(string Scope, string Fingerprint, string Id,
    DateTime From, DateTime To, string? Resource = null, string? Start = null, string? End = null,
    string? ExpectedStart = null, string? ExpectedEnd = null);
