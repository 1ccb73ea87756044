/*
 * Defines the JSON shapes for a saved database connection profile and for a request to create or
 * change one. Both records reject unknown JSON members when read. The profile's init-only extras
 * are left out of written JSON while they are null or false, so clients see them only when they
 * carry information.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Database;

/// <summary>
/// Reading JSON that contains a member not declared here fails rather than ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DatabaseProfile(
    int Id,
    string Caption,
    string Protocol,
    string Host,
    int Port,
    string Database,
    string Username,
    string SslMode,
    DateTimeOffset? LastOpened,
    bool CreatedByAppTest,
    bool ReadOnly = false,
    bool CanConnect = true,
    string? Source = null,
    bool HasSavedPassword = false,
    string? CompatibilityNote = null)
{
    /// <summary>
    /// Notice and CredentialNotice are written only when set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Notice { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CredentialNotice { get; init; }

    /// <summary>
    /// Shared, Shareable and Hidden are written only when true; a false value leaves the member
    /// out.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Shared { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Shareable { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RowColor { get; init; }

    /// <summary>Hidden from the list by a delete; a restore brings it back.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Hidden { get; init; }
}

/// <summary>
/// Has no Id, and SslMode falls back to "Preferred" when it is left out.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DatabaseProfileRequest(
    string Caption,
    string Protocol,
    string Host,
    int Port,
    string Database,
    string Username,
    string SslMode = "Preferred");
