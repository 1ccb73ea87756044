/*
 * Holds local preference settings as an immutable record read from JSON with System.Text.Json; the
 * three constructor settings must be present, and the other settings take their initializer
 * defaults when absent.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

/// <summary>
/// Any JSON property that matches no member makes deserialization throw instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LocalPreferenceValue(
    [property: JsonRequired] int PageSize,
    [property: JsonRequired] bool ConfirmPrint,
    [property: JsonRequired] bool ShowTechnicalNames
)
{
    public int FontSize { get; init; } = 12;
    public int? RowHeight { get; init; }
    public bool ShowRecordHints { get; init; } = true;
    public bool ConfirmExit { get; init; } = true;
    public bool BufferWindows { get; init; } = true;
    public bool WarnOnExport { get; init; } = true;
    public bool CheckUpdates { get; init; } = true;
    public bool LogToFile { get; init; } = true;
    public bool StartWithWindows { get; init; }
    public bool MinimizeToTray { get; init; }
    /// <summary>
    /// Nullable flags stay null when the JSON omits them, so callers can tell an unset flag from
    /// false.
    /// </summary>
    public bool? MinimizeOnClose { get; init; }
    public bool? CompactListActions { get; init; }
    public bool? DisableRequiredFields { get; init; }
    public LocalSpeechPreference Speech { get; init; }
    public bool? ReferenceDataUpdates { get; init; }
    public bool? StartLocalDatabase { get; init; }
    public string? DatabaseDirectory { get; init; }
}
