/*
 * Declares the source photo list shapes: a command with token, size limit, camera flag and field
 * commands, two request bodies, and an internal upload of gallery parts.
 */
using System.Net.Mime;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed record SourcePhotoListCommand(
    string Token,
    int MaximumSize,
    bool AutoCamera,
    IReadOnlyList<SourcePhotoListFieldCommand> Fields);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SourcePhotoListReviewRequest(
    string Token,
    string ThreadWindow,
    Dictionary<string, string> Fields);

/// <summary>
/// Clients may leave out KeyCode and ChoiceId, which default to null, but any undeclared property
/// makes deserialization fail.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SourcePhotoListMethodRequest(
    string Token,
    string ThreadWindow,
    Dictionary<string, string> Fields,
    string Field,
    string Kind,
    int? KeyCode = null,
    string? ChoiceId = null);

internal sealed record SourcePhotoListUpload(
    string Token,
    string ThreadWindow,
    GalleryCollectorPart[] Photos);
