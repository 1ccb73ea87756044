namespace RalroRen.Web.Diagnostics;

/// <summary>An executed statement as captured by the database session. State records the outcome
/// reported for it; the statement text and any error code are kept because they are what an
/// operator uses to confirm a change actually reached the server. ServerConnectionId identifies
/// the physical server connection that ran it.</summary>
public sealed record SqlTraceEntry(long Id, DateTimeOffset StartedAt, string Database, string Sql, string State, double DurationMs, string? ErrorCode, string? ServerConnectionId);

/// <summary>An ordinal cursor is used rather than a timestamp because two statements can complete
/// within the same clock tick; a timestamp cursor would either skip them or repeat them forever.</summary>
public sealed record SqlTracePage(bool Enabled, long Cursor, long OldestId, long Evicted, IReadOnlyList<SqlTraceEntry> Entries);
