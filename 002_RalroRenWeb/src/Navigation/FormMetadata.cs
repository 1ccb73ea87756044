/*
 * Records describing a statistic and its combo filters for JSON output. Positional members and the
 * click-search fields are serialized, while the SQL, conditions, labels, script, source names and
 * diagnostics are marked JsonIgnore so they stay with the server-side record.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed record StatisticsCombo(
    string Name,
    string Caption,
    string Field,
    IReadOnlyList<StatisticsChoice> Choices)
{
    /// <summary>
    /// Excluded from JSON, and its internal init means only code inside this assembly can set it.
    /// </summary>
    [JsonIgnore]
    internal SourceSummarySql? ChoiceSource { get; init; }
}

public sealed record SourceStatistic(
    string Id,
    string Caption,
    string Type,
    string Step,
    string Fingerprint,
    IReadOnlyList<string> VisibleFields,
    IReadOnlyList<StatisticsCombo> Combos,
    bool Supported,
    string UnsupportedReason)
{
    [JsonIgnore] public string Sql { get; init; } = "";
    /// <summary>
    /// These ignored properties default to empty values, so code that reads a statistic built
    /// without them gets no null.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<NavigationCondition> Conditions { get; init; } = Array.Empty<NavigationCondition>();
    [JsonIgnore] public IReadOnlyDictionary<string, string> Labels { get; init; } = new Dictionary<string, string>();
    [JsonIgnore] public string Script { get; init; } = "";
    [JsonIgnore] public string Function { get; init; } = "";
    [JsonIgnore] public string SourceName { get; init; } = "";
    [JsonIgnore] public string ClickSearchName { get; init; } = "";
    public string? ClickSearch { get; init; }
    public string? ClickSearchUnavailableReason { get; init; }
    /// <summary>
    /// Unlike the fully ignored properties, Hint is skipped only when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Hint { get; init; }
    [JsonIgnore] public PascalPreparedScript? PreparedScript { get; init; }
    [JsonIgnore] public XmlDefinitionDiagnostic? XmlSource { get; init; }
}
