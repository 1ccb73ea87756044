/*
 * Carries one chooser-branch request: the positional members give identity and selection, and the
 * init-only members add optional context such as cell pages, source rows and label options.
 * Unknown JSON members make deserialization fail.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

// One chooser branch already named by the authenticated child catalog. JSON members cannot be added.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ChildContextRequest(
    string SourceIdentity,
    string SessionId,
    string Key,
    IReadOnlyList<string> SelectedIds,
    string? DialogToken = null,
    Dictionary<string, string>? Values = null,
    string? InputToken = null,
    string? Answer = null)
{
    public IReadOnlyDictionary<string, string>? CellPages { get; init; }
    public string? FirstCellPage { get; init; }
    public SourceListRow? SourceRow { get; init; }
    public IReadOnlyList<SourceListRow>? SourceRows { get; init; }
    public ChildLabelOptions? LabelOptions { get; init; }
    public string? SelectionToken { get; init; }
    public string? SelectedId { get; init; }
    /// <summary>
    /// SelectedTab is 0 when the JSON omits it.
    /// </summary>
    public int SelectedTab { get; init; }
    /// <summary>
    /// JsonIgnore keeps this and SchemaReply out of the JSON, so only server code sets them.
    /// </summary>
    [JsonIgnore] internal ChildPreviewEntry? PreviewEntry { get; init; }
    [JsonIgnore] internal SourceMenuSchema? SchemaReply { get; init; }
}
