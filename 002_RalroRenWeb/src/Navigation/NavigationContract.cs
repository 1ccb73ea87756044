/*
 * Describes a navigation context request as read from JSON, along with two internal records that
 * code can attach to it afterwards. The serializer neither reads nor writes members marked
 * JsonIgnore, so they are filled only by code setting them through init.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RalroRen.Web.Forms;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Navigation;

internal sealed record ListPreviewEntry(ListPreviewOwner Owner, SourcePreviewCall Call);

internal sealed record ScannerListEntry(
    FormSessionScope Scope,
    NavigationItem Definition,
    IReadOnlyDictionary<string, string> Sources,
    string Value);

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being skipped, and the trailing
/// parameters are null when they are absent.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationContextRequest(
    string Key,
    IReadOnlyList<string> SelectedIds,
    IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null,
    string? InputToken = null,
    string? Answer = null,
    string? DialogToken = null)
{
    public string? ThreadWindow { get; init; }
    public string? WindowInstance { get; init; }
    public string? ThreadScope { get; init; }
    public IReadOnlyDictionary<string, string>? CellPages { get; init; }
    public string? FirstCellPage { get; init; }
    public IReadOnlyList<SourceListRow>? SourceRows { get; init; }
    [JsonIgnore] internal ScannerListEntry? ScannerEntry { get; init; }
    [JsonIgnore] internal ListPreviewEntry? PreviewEntry { get; init; }
    [JsonIgnore] internal SourceMenuSchema? SchemaReply { get; init; }
}
