/*
 * Records passed between the contacts connection and its callers, with grant details hidden from
 * JSON and ToString overrides that print no contact data.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Integrations;

internal sealed record GoogleContactsStatus(
    string ClientId,
    bool Connected,
    bool Pending,
    string Message)
{
    [JsonIgnore] internal string? GrantStamp { get; init; }
    [JsonIgnore] internal string? AccountKey { get; init; }
}
internal sealed record GoogleContactsRead(GooglePeopleBatch Batch, string AccountKey)
{
    /// <summary>
    /// Logging a batch shows only its record count.
    /// </summary>
    public override string ToString() => $"Google contacts batch ({Batch.Contacts.Count} records)";
}
internal sealed record GoogleContactsCursor(string? AccountKey, string? SyncToken)
{
    /// <summary>
    /// Hides both the account key and the sync token when the cursor is printed.
    /// </summary>
    public override string ToString() => "Google contacts cursor (private)";
}
internal sealed record GoogleContactsSyncResult(
    int Added,
    int Updated,
    int Exported,
    int Confirmed,
    int Conflicts,
    int Disconnected);
