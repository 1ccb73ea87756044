/*
 * Request naming a session and a PDF template; unknown JSON properties fail deserialization.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PdfTemplateSampleRequest(string SessionId, string TemplateId);
