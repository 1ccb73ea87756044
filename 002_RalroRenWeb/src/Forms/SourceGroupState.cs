using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

// Groups of one category with the selected entries and the versions the
// selection was read at.
public sealed record SourceGroupState(
    string Category, IReadOnlyList<SourceGroup> Groups,
    IReadOnlyList<string> Selected, string Version, string RecordVersion,
    bool CanWrite)
{
    public IReadOnlyDictionary<string, string> RecordChanges { get; init; } =
        new Dictionary<string, string>();
    /// <summary>
    /// Kept as text rather than bool; the default is "false".
    /// </summary>
    public string ShowAddons { get; init; } = "false";

    /// <summary>
    /// Not serialized, so the flag stays on the server and never reaches the JSON response.
    /// </summary>
    [JsonIgnore]
    internal bool IncludeBlankLinks { get; init; }
}
