/*
 * Immutable record holding one table's column layout for a user and connection, with its keys,
 * columns, sort state and warnings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Columns;

public sealed record ColumnLayout(
    string Table,
    string Key,
    string ConnectionId,
    string UserId,
    bool Locked,
    string Source,
    IReadOnlyList<ColumnKey> Keys,
    IReadOnlyList<ColumnValue> Columns,
    string? SortColumn,
    bool SortDescending,
    IReadOnlyList<string> Warnings,
    string? ModuleCaption = null)
{
    /// <summary>
    /// Left out of serialized JSON when false, so only a locked configuration writes this property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ConfigurationLocked { get; init; }

    public bool PartialViews { get; init; }

    public ColumnNavigationOrigin Origin { get; init; }

    public string? SettingsKind { get; init; }
}
