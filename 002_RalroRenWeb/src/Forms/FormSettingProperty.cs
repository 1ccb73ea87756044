/*
 * Declares two immutable request records for strict JSON binding, where an unrecognized property
 * makes deserialization fail instead of being ignored.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FormSelectionAttachmentDeleteRequest(
    string SessionId,
    string Token,
    string RecordId,
    string Version,
    int Tab = 0);

/// <summary>
/// Search and Tab are optional, so an omitted value takes its declared default.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FormSelectionLabelRequest(
    string SessionId,
    string Token,
    IReadOnlyList<string> SelectedIds,
    ChildLabelOptions Options,
    string Search = "",
    int Tab = 0);
