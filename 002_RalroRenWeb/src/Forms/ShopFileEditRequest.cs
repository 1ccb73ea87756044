/*
 * A strict JSON request record: unknown properties fail deserialization, while an omitted Revision
 * or Text becomes null.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ShopFileEditRequest(
    string SourceIdentity,
    string RecordId,
    string SessionId,
    bool DoubleClick,
    string? Revision = null,
    string? Text = null);
