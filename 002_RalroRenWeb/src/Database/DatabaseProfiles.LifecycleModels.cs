/*
 * Request and result records for saving, hiding and recoloring database profiles, bound from JSON
 * with undeclared properties rejected. JsonRequired makes a missing ProfileIds or Color fail
 * deserialization instead of leaving it null.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Database;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DatabaseProfileSaveRequest(
    DatabaseProfileRequest Profile,
    int? ProfileId = null,
    string? Password = null,
    bool RememberPassword = true,
    bool VerifyPassword = false)
{
    /// <summary>
    /// Excluded from JSON, so a request body cannot set it, and its internal init means it can be
    /// set only from within this assembly.
    /// </summary>
    [JsonIgnore]
    internal string? SourceNotice { get; init; }

    public override string ToString()
    {
        return "DatabaseProfileSaveRequest { hasło ukryte }";
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HideDatabaseProfilesRequest([property: JsonRequired] int[] ProfileIds);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ColorDatabaseProfilesRequest(
    [property: JsonRequired] int[] ProfileIds,
    [property: JsonRequired] string Color);

public sealed record DatabaseProfileBatchResult(int Count, string? Notice = null);
