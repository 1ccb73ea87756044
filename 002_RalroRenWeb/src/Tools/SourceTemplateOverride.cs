/*
 * Plain records carry template listings, single template documents and change requests; an asset
 * record turns itself into a listing entry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

public sealed record SourceTemplateEntry(string Module, string ModuleCaption, string File, string Name, string Id);

public sealed record SourceTemplateListing(string Scope, bool CanWrite, string? WriteReason, IReadOnlyList<SourceTemplateEntry> Entries)
{
    public bool CanOpenFiles { get; init; }
}

public sealed record SourceTemplateDocument(SourceTemplateEntry Entry, string? Content, string? Version, bool CanRestore);

/// <summary>
/// JSON with a property this record lacks fails to deserialize instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SourceTemplateChange(string? Scope, string? Module, string? File, long? Id, string? Version, string? Action, string? Name, string? Content);

internal sealed record SourceTemplateAsset(string Module, string Caption, string File, string Path)
{
    /// <summary>
    /// Module "a" and file "b.txt" give "a:b.txt".
    /// </summary>
    internal string Key => Module + ":" + File;
    /// <summary>
    /// An empty or null name falls back to File; an id of 42 becomes "42" under invariant culture,
    /// and a null id stays null.
    /// </summary>
    internal SourceTemplateEntry Entry(long? id = null, string? name = null) => new(Module, Caption, File, string.IsNullOrEmpty(name) ? File : name, id?.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
