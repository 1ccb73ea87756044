/*
 * Option and read-request records for a source-resource planner, both keyed by the same Scope and
 * Fingerprint pair.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

internal sealed record SourceResourcePlannerOptions(
    string Scope,
    string Fingerprint,
    string Caption,
    SourceResourcePlannerDisplay Display,
    bool AutoAdd,
    bool ReadOnly,
    string EmptyReason);

/// <summary>
/// Unless overridden, rows page from offset 0 with limit 200 and resources from offset 0 with limit
/// 100; ResourceToken stays null.
/// </summary>
internal sealed record SourceResourcePlannerRead(
    string Scope,
    string Fingerprint,
    DateOnly Day,
    int Offset = 0,
    int Limit = 200,
    int ResourceOffset = 0,
    int ResourceLimit = 100,
    string? ResourceToken = null);
