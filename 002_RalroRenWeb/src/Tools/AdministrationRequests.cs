/*
 * Request records for the administration tools are bound from JSON, and any property they don't
 * declare makes deserialization throw; the option and reset records carry plain data back.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Tools;

/// <summary>
/// If IssuedSessionId and IssuedLoggedInAt are missing from the JSON, they stay null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AdministrationApplyRequest(string ConnectionId, string Fingerprint,
    string? IssuedSessionId = null, DateTimeOffset? IssuedLoggedInAt = null);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AdministrationCacheRequest(string ConnectionId);

/// <summary>
/// Omitted fields take the defaults Tables null, Offset 0 and Limit 32, and this record checks
/// neither range.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AdministrationMaintenanceRequest(
    string ConnectionId,
    string[]? Tables = null,
    int Offset = 0,
    int Limit = 32
);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AdministrationMaintenanceTableRequest(string ConnectionId, string Table);

public sealed record AdministrationMaintenanceTableOption(
    string Caption,
    string DefaultTable,
    string Location
);

public sealed record AdministrationDefaultsReset(
    string Table,
    string Caption,
    int Existing,
    IReadOnlyList<string> Defaults
);
