using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// A request on one open form record: the session it belongs to, the table or template it names
/// and the values it carries. Unknown JSON members are rejected instead of ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FormRequest(
    string SessionId,
    string? SourceIdentity = null,
    string? RowId = null,
    string? TemplateId = null,
    string? Revision = null,
    string? Name = null,
    string? Category = null,
    string? FileName = null,
    string? ContentBase64 = null,
    Dictionary<string, string?>? Values = null,
    Dictionary<string, string?>? CurrentValues = null,
    bool FillEmpty = true,
    int Offset = 0,
    string Search = "");
