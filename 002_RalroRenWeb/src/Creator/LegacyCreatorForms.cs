/*
 * Record types that carry creator data: row previews with captions, page lists with a revision, a
 * page request, and internal table and field layouts.
 */
using System.Collections.Concurrent;

namespace RalroRen.Web.Creator;

public sealed record LegacyCreatorRows(Database.RowPreview Data, IReadOnlyDictionary<string, string?> Captions)
{
    public string? FormKey { get; init; }
}
public sealed record LegacyCreatorPage(string Name, string Caption);
public sealed record LegacyCreatorPages(
    string Id,
    string Caption,
    string? Revision,
    string? SuggestedCaption,
    IReadOnlyList<LegacyCreatorPage> Pages)
{
    /// <summary>
    /// This is an init-only property outside the constructor, so it is false unless an initializer
    /// sets it.
    /// </summary>
    internal bool CanPublish { get; init; }
}

public sealed record LegacyCreatorPageRequest(string? Scope, string? Revision, string? Caption);

/// <summary>
/// Record equality compares Fields by reference, so two tables whose lists hold equal fields still
/// differ.
/// </summary>
internal sealed record LegacyCreatorTable(
    string Id,
    string Name,
    string Caption,
    string? Description,
    List<LegacyCreatorField> Fields);

internal sealed record LegacyCreatorField(
    string Name,
    string Parent,
    string Kind,
    string Caption,
    string Default,
    string Help,
    string Options,
    bool OnList,
    bool SameLine,
    int Width,
    int Height);
