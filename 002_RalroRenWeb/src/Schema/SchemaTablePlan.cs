/*
 * Immutable records describe the expected shape of module tables: columns with SQL type, default,
 * key, index and technical flags; table conditions; alternative variants with their own issues and
 * source order; and the schema issues found.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Schema;

public sealed record SchemaIssue(string Severity, string Code, string Table, string Column, string Message);
public sealed record SchemaColumnDefinition(
    string Name, string SqlType, string DefaultSql, bool IsPrimaryKey, bool CreateIndex, bool Technical,
    string XmlType)
{
    /// <summary>
    /// An optional character limit for stored values, settable only inside this assembly through
    /// init.
    /// </summary>
    internal int? StorageCharacterLimit { get; init; }
}
public sealed record SchemaTableCondition(string Name, string Value);
public sealed record SchemaTableVariant(
    SchemaTableDefinition Definition,
    IReadOnlyList<SchemaIssue> Issues,
    int SourceOrder = 0)
{
}
public sealed record SchemaTableDefinition(
    string Name,
    string Caption,
    string PrimaryKey,
    IReadOnlyList<SchemaColumnDefinition> Columns,
    IReadOnlyList<SchemaTableCondition>? Conditions = null,
    IReadOnlyList<SchemaTableVariant>? Variants = null);
