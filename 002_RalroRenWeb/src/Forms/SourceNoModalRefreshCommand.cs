using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Immutable browser refresh effect. The server supplies either a table with the owning forms or an already
/// validated list of target tables.
/// </summary>
public sealed record SourceNoModalRefreshCommand(
    string Token,
    string? Table,
    IReadOnlyList<string> Forms)
{
    /// <summary>
    /// Set only by the server when every table is targeted; Table and Forms then carry nothing the
    /// browser must match.
    /// </summary>
    public bool AllTables { get; init; }

    /// <summary>
    /// Omitted from the JSON when null, so commands built from a table and forms serialize without
    /// this property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? TargetTables { get; init; }
}
