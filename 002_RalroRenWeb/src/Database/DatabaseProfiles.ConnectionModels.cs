/*
 * Request records bound from JSON when connecting to a stored profile. The Disallow attribute
 * makes deserialization fail on any property the record does not declare, so a misspelled field is
 * rejected rather than ignored.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LegacyProfileConnectRequest(
    string? Password = null,
    bool RememberPassword = true,
    DatabaseProfileTarget? ExpectedTarget = null)
{
    public bool OfferProfileFolderSettings { get; init; }

    public bool CreateMissingDatabase { get; init; }

    public bool InitializeEmptyDatabase { get; init; }

    public string? ProgressId { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, which would list Password, with fixed text.
    /// </summary>
    public override string ToString()
    {
        return "LegacyProfileConnectRequest { hasło ukryte }";
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DatabaseProfileTarget(
    string Host,
    int Port,
    string Database,
    string Username,
    string SslMode)
{
    public string? Protocol { get; init; }
}
