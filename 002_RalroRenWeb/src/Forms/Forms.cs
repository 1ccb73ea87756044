/*
 * Immutable request and result records for form endpoints: a paged menu query, an action on one
 * native field with its outcome, and a form submission carrying print layout options.
 */
using System.Collections.Generic;
using RalroRen;
using RalroRen.Web.Printing;
using RalroRen.Web;
namespace RalroRen.Web.Forms;

public sealed record SourceMenuSelectionPageRequest(
    string Search = "",
    int Offset = 0,
    int Tab = 0);

/// <summary>
/// System.Text.Json throws during deserialization when the payload has a property this record does
/// not declare, so a misspelled key fails instead of being ignored.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record NativeFieldActionRequest(
    string SessionId,
    string Field,
    Dictionary<string, string> Values,
    string? CaptchaToken = null,
    string? CaptchaText = null,
    string? FileName = null,
    string? ContentBase64 = null);

public sealed record NativeFieldActionResult(
    string Kind,
    string Value,
    string Url,
    FormEventResult Applied)
{
    /// <summary>
    /// Challenge and UploadKind sit outside the positional constructor, so they stay null unless
    /// set in an object initializer.
    /// </summary>
    public SourceRegistryClient.Captcha? Challenge { get; init; }
    public string? UploadKind { get; init; }
}

/// <summary>
/// Unknown JSON properties are rejected here too; omitted options take the listed defaults, such as
/// Format "C6" and LayoutRevision "none".
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record FormObjectRequest(
    string SessionId,
    string Button,
    Dictionary<string, string> Values,
    string Format = "C6",
    bool Country = false,
    bool Marking = false,
    string Sender = "",
    AddressPrintLayout? Layout = null,
    bool Design = false,
    bool SaveLayout = false,
    string LayoutRevision = "none",
    int? ButtonItem = null);
