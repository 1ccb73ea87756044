/*
 * Records exchanged as JSON for list actions: a request naming an operation on selected ids with
 * optional arguments, a result counting affected items, panel options and capability flags.
 */
namespace RalroRen.Web.Navigation;

using System.Text.Json.Serialization;
using RalroRen.Web.Forms;

/// <summary>
/// Deserializing a request whose JSON has any property not on this record throws instead of
/// dropping it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NativeListRequest(
    string Operation,
    IReadOnlyList<string> SelectedIds,
    IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null,
    string? MarkId = null,
    string? Hex = null,
    IReadOnlyList<string>? Groups = null,
    long? Recipient = null,
    string? Text = null);

public sealed record NativeListResult(
    int Count,
    IReadOnlyList<string>? Recipients = null)
{
    /// <summary>
    /// Defaults to an empty array, so readers need no null check unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<SourceBrowserDocument> ExternalUrls { get; init; } = Array.Empty<SourceBrowserDocument>();
}

public sealed record NavigationPanelOption(
    string Value,
    string Caption)
{
    /// <summary>
    /// Never written to or read from JSON.
    /// </summary>
    [JsonIgnore]
    public string? Predicate { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }
}

public sealed record NativeListOptions(
    bool CanWrite,
    bool CanMark,
    IReadOnlyList<ListMark> Marks,
    bool CanGroup,
    IReadOnlyList<SourceGroup> Groups,
    bool CanMail,
    bool CanSms,
    bool CanNotify,
    bool CanMap)
{
    public string? MapUnsupportedReason { get; init; }

    /// <summary>
    /// Left out of the output when false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CanImportDirectories { get; init; }
}
