namespace RalroRen.Web.Forms;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Any JSON member not listed here fails deserialization instead of being ignored. Omitted optional
/// members take the defaults shown.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RecordDocumentTemplateRequest(
    string SessionId,
    string SourceIdentity,
    string? TemplateId = null,
    string? Revision = null,
    string? Name = null,
    string? Category = null,
    string? FileName = null,
    string? ContentBase64 = null,
    int Offset = 0,
    string Search = "")
{
    // The print node of the form; empty means the one parent table that refers to the form's table.
    public string? Node { get; init; }
    // The rules that pick a template for a record by a field's value range.
    public IReadOnlyList<RecordDocumentTemplateTerm> Terms { get; init; } = [];
    // The template used when no rule matches.
    public long? DefaultTemplateId { get; init; }
}

/// <summary>One rule of a print node: records whose Field lies between From and To use TemplateId.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RecordDocumentTemplateTerm(
    string Field,
    string? From = null,
    string? To = null,
    long? TemplateId = null);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FormBindingsClearRequest(
    string SessionId,
    string Field,
    Dictionary<string, string> Values);

/// <summary>
/// Limit falls back to 500 only when the member is absent. An explicit zero or negative value is
/// kept.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SessionFieldOptionsRequest(
    string SessionId,
    IReadOnlyList<string> Fields,
    Dictionary<string, string> Values,
    int Limit = 500);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FormFieldPickerRequest(
    string SessionId,
    string Field,
    Dictionary<string, string> Values,
    int Tab = 0,
    string Search = "",
    int Offset = 0,
    string? SelectedId = null,
    string? Fingerprint = null,
    string? Button = null,
    string? PickerToken = null,
    bool Cancelled = false)
{
    /// <summary>
    /// Declared as an init property rather than a constructor parameter, so it stays null when the
    /// JSON omits it. It is still a known member and is not rejected.
    /// </summary>
    public IReadOnlyList<string>? SmsIds { get; init; }
}
