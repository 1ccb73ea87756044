/*
 * Immutable records that carry schema data: a module's table, view and issue definitions, plus
 * tables with their columns and indexes marked as existing. They hold no logic.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace RalroRen.Web.Schema;

/// <summary>
/// Views defaults to null when omitted.
/// </summary>
public sealed record SchemaDefinition(
    string Module,
    string SourceHash,
    IReadOnlyList<SchemaTableDefinition> Tables,
    IReadOnlyList<SchemaIssue> Issues,
    IReadOnlyList<SchemaViewDefinition>? Views = null)
{
    /// <summary>
    /// These init-only members are not part of the positional constructor or deconstruction, so
    /// only code in the same assembly can set them, through object initializers.
    /// </summary>
    internal XDocument? SourceDocument { get; init; }
    internal int CompilationBytes { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    internal string ConfigSourceHash { get; init; } = "";
    internal string ExpandedXmlFingerprint { get; init; } = "";
    internal bool CompleteNewTables { get; init; }
}

public sealed record SchemaExistingTable(
    string Name,
    string Kind,
    IReadOnlyList<SchemaExistingColumn> Columns,
    IReadOnlyList<SchemaExistingIndex> Indexes);

public sealed record SchemaExistingColumn(
    string Name,
    string ColumnType,
    string DataType,
    bool IsNullable,
    string? Default,
    string Extra,
    int? StorageCharacterLimit = null);

public sealed record SchemaExistingIndex(string Name, IReadOnlyList<string> Columns, bool Unique);

public sealed record SchemaViewBranchDefinition(string ConditionTable, string SelectSql);

public sealed record SchemaViewDefinition(string Name, IReadOnlyList<SchemaViewBranchDefinition> Branches);
