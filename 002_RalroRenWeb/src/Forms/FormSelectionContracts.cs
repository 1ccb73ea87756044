using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

/// <summary>Entire M6 selection command; non-serialisable source work lives in the session.</summary>
public sealed record FormSelectionCommand(string Token, string Caption)
{
    /// <summary>Opaque id for a selection-only persisted form session.</summary>
    public string? ResumeToken { get; init; }
    public bool Multiple { get; init; }
    public bool Tabbed { get; init; }
    /// <summary>Stable window-size preference key shared by source state and presentation.</summary>
    public string? WindowSizeKey { get; init; }
}

/// <summary>
/// Search, Offset and Tab default to an empty search on the first page of the first tab.
/// </summary>
public sealed record FormSelectionRequest(
    string SessionId,
    string Token,
    string Search = "",
    int Offset = 0,
    int Tab = 0);

public sealed record FormSelectionTab(
    int Index,
    string Caption,
    bool Supported,
    string? Diagnostic = null);

public sealed record FormSelectionRow(
    string Id,
    IReadOnlyList<string> Values)
{
    /// <summary>TFolderForm carries Count plus ID; SortCol 0 sorts primary keys numerically.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DisplayId { get; init; }
}

public sealed record FormSelectionColumn(
    string Name,
    string Type,
    bool Searchable)
{
    public string? Alignment { get; init; }
    public string? DisplayFormat { get; init; }

    internal static FormSelectionColumn FromSource(
        string name,
        XElement? field,
        bool searchable,
        string? type = null)
        => new(
            name,
            ((string?)field?.Attribute("type"))?.Trim() is { Length: > 0 } source ? source : type,
            searchable)
        {
            // Missing align or mtype attributes, or a null field, leave these properties null.
            Alignment = (string?)field?.Attribute("align"),
            DisplayFormat = (string?)field?.Attribute("mtype")
        };
}
