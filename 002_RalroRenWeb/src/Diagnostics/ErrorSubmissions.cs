/*
 * Records exchanged when an error report is previewed and sent: contact details, user input, the
 * send request carrying a preview token, and the preview result.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Diagnostics;

public sealed record ErrorSubmissionContact(
    string Company = "",
    string Nip = "",
    string CompanyEmail = "",
    string UserName = "",
    string UserEmail = "",
    string Serial = "")
{
    public string ReplyEmail => string.IsNullOrWhiteSpace(UserEmail) ? CompanyEmail : UserEmail;
}

/// <summary>
/// Deserialization fails on any JSON property not declared here.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ErrorSubmissionInput(string? Company = null, string? Email = null, string? Description = null);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ErrorSubmissionSend(string PreviewToken);

public sealed record ErrorSubmissionPreview(
    string Id,
    string PreviewToken,
    string Mode,
    string Destination,
    IReadOnlyDictionary<string, string> Fields,
    string Status,
    string? FilePath,
    string? Message,
    bool CanSend)
{
    /// <summary>
    /// Kept out of JSON output and reachable only inside this assembly.
    /// </summary>
    [JsonIgnore]
    internal string? Operation { get; init; }
}
