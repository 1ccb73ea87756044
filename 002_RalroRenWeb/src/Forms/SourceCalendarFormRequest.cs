/*
 * An immutable request record in which only Scope and Fingerprint are required; Id defaults to "0"
 * and the rest to null.
 */
namespace RalroRen.Web.Forms;

internal sealed record SourceCalendarFormRequest(
    string Scope,
    string Fingerprint,
    string Id = "0",
    string? Start = null,
    string? End = null,
    string? Resource = null,
    string? ExpectedStart = null,
    string? ExpectedEnd = null,
    string? Owner = null);
