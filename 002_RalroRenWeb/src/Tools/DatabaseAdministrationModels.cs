/*
 * Immutable records carry database administration state: one record per schema module, and a
 * status record that holds those modules, warnings and connection details.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Tools;

/// <summary>
/// Records made without Changes or Kind get 0 and "config".
/// </summary>
public sealed record AdministrationModule(
    string Folder,
    string Name,
    string XmlVersion,
    string StoredVersion,
    bool NeedsUpgrade,
    int Tables,
    int Views,
    string SourceHash,
    string Status,
    IReadOnlyList<SchemaIssue> Issues,
    int Changes = 0,
    string Kind = "config");

public sealed record AdministrationStatus(
    string Database,
    string ConnectionId,
    long CatalogRevision,
    ApplicationIdentity? User,
    bool LocalWriteAllowed,
    bool SchemaWriteAllowed,
    bool SchemaEnabled,
    int Series,
    IReadOnlyList<AdministrationModule> Modules,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// System.Text.Json leaves Diagnostics out of the JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Diagnostics { get; init; }
    /// <summary>
    /// System.Text.Json writes this flag only when it is true, because false is the default for
    /// bool.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ModuleInventoryOnly { get; init; }
}
