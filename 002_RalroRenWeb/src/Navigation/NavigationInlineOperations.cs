/*
 * Holds two immutable request records, one for an inline field edit and one for printing envelopes
 * for selected ids; JSON deserialization rejects any property that maps to no parameter.
 */
#nullable enable
using System.Text.Json.Serialization;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Navigation;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationInlineRequest(
    string RecordId,
    string Field,
    string? Version = null,
    string? Value = null,
    IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null,
    string? Reason = null);

/// <summary>
/// An omitted property takes its default: format C6, marking on, country and design off, an empty
/// sender, and null panels, layout and source rows.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationEnvelopesRequest(
    IReadOnlyList<string> SelectedIds,
    string Format = "C6",
    bool Country = false,
    bool Marking = true,
    string Sender = "",
    IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null,
    AddressPrintLayout? Layout = null,
    bool Design = false,
    IReadOnlyList<SourceListRow>? SourceRows = null);
