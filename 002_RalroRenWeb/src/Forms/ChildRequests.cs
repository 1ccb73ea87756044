/*
 * Immutable records that carry a source identity and session id for printing, attachment
 * archiving, importing and inline editing of child records, plus a record pairing navigation
 * buttons with messages.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// Disallow makes System.Text.Json throw on any JSON property that maps to no member, so a
/// misspelled field fails rather than being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ChildPrintRequest(
    string SourceIdentity,
    string SessionId,
    string? RecordId = null,
    int Offset = 0,
    Dictionary<string, string>? Values = null,
    string? Search = null,
    SourceChildSearchOptions? SearchOptions = null,
    string? TemplateId = null)
{
    /// <summary>
    /// Set outside the constructor, by initializer or JSON, and null when absent.
    /// </summary>
    public SourceListRow? SourceRow { get; init; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ChildAttachmentArchiveRequest(
    string SourceIdentity,
    string SessionId,
    IReadOnlyList<string>? SelectedIds);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ChildImportRequest(
    string SessionId,
    string SourceIdentity,
    Dictionary<string, string>? Values = null,
    string? Revision = null,
    IReadOnlyList<Dictionary<string, string>>? Rows = null);

public sealed record ChildInitialization(
    IReadOnlyList<NavigationContextAction> Buttons,
    IReadOnlyList<Pascal.PascalMessage> Messages);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ChildInlineRequest(
    string SourceIdentity,
    string SessionId,
    string RecordId,
    string Field,
    string? Version = null,
    string? Value = null,
    Dictionary<string, string>? Values = null);
