/*
 * Request body whose JSON deserialization throws on any property the record doesn't declare;
 * ConfirmRemoval defaults to false.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AdditionalFieldsRequest(string SessionId, string Version,
    IReadOnlyList<AdditionalFieldDefinition> Fields, bool ConfirmRemoval = false);
