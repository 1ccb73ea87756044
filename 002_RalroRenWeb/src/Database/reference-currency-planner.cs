/*
 * Records that carry a reference-currency update: the existing rows as read, a plan pairing them
 * with connection and session context, and the outcome counts.
 */
using System.Collections.Immutable;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

internal sealed record ReferenceCurrencyBefore(
    long Id,
    string Code,
    string Rate,
    string Date);

/// <summary>
/// MissingTable defaults to false, so only a caller that finds the target table absent needs to
/// pass it.
/// </summary>
internal sealed record ReferenceCurrencyPlan(
    ConnectionInfo Connection,
    DateTimeOffset Login,
    string User,
    string Branch,
    string Schema,
    ImmutableArray<ReferenceCurrencyBefore> Rows,
    bool MissingTable = false);

public sealed record ReferenceCurrencyApplied(
    int Updated,
    int Unchanged,
    IReadOnlyList<string> Unavailable,
    IReadOnlyList<string> Newer);
