/*
 * Immutable record holding one SQL execution's time, operation, database, statement text, duration
 * in milliseconds, and optional state, error code and trace ID.
 */
using System;

namespace RalroRen.Web.Diagnostics
{
    public sealed record SlowSqlEntry(
        DateTimeOffset AtUtc,
        string Operation,
        string Database,
        string Sql,
        double TotalMs,
        string? State,
        string? ErrorCode,
        string? TraceId);
}
