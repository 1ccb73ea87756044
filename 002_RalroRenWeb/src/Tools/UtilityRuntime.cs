/*
 * Keeps an in-memory, lock-guarded queue of recent API request outcomes plus process uptime, and
 * declares the request and result records the tool endpoints exchange. Record appends entries and
 * trims the oldest beyond 600. Logs, SnapshotLogs and SupportLogs read copies under the same lock,
 * newest first for the first two.
 */
namespace RalroRen.Web.Tools;

using RalroRen.Web.Database;
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class UtilityRuntime {
    public const int Capacity = 200;
    /// <summary>
    /// More entries are retained than the 200 that Logs and SnapshotLogs return, so SupportLogs can
    /// see more of the last day.
    /// </summary>
    internal const int SupportCapacity = 600;
    private long _sequence;
    public object Uptime() => new { startedAt = StartedAt, now = DateTimeOffset.UtcNow, uptimeSeconds = _watch.Elapsed.TotalSeconds };
    public void Record(string method, string route, int status) {
        if (!route.StartsWith("/api/", StringComparison.Ordinal)) return;
        // Monitor and log-reading routes are skipped, so polling them adds no entries.
        if (route.StartsWith("/api/tools/service/monitor", StringComparison.Ordinal) || route.StartsWith("/api/developer/logs", StringComparison.Ordinal) || route == "/api/help/logs/send") return;
        lock (_gate) {
            // Any status of 400 or more, such as 404, becomes a warning with code request_failed;
            // _sequence increments under the lock, giving unique ascending numbers.
            _entries.Enqueue(new UtilityLogEntry(++_sequence, DateTimeOffset.UtcNow, status >= 400 ? "warning" : "info", status >= 400 ? "request_failed" : "request_completed", method, route, status));
            while (_entries.Count > SupportCapacity) _entries.Dequeue();
        }
    }
    public object Logs(int limit) {
        // The returned limit field reports Capacity, not the requested count.
        if (limit < 1 || limit > Capacity) throw new ApiException(400, "invalid_log_limit", "Liczba wpisów musi wynosić od 1 do 200.");
        lock (_gate) return new { entries = _entries.Reverse().Take(limit).ToArray(), limit = Capacity };
    }
    public IReadOnlyList<UtilityLogEntry> SnapshotLogs() { lock (_gate) return _entries.Reverse().Take(Capacity).ToArray(); }
    /// <summary>
    /// The window is inclusive at both ends and ordered oldest first.
    /// </summary>
    internal UtilityLogEntry[] SupportLogs(DateTimeOffset now) { var since = now.AddHours(-24); lock (_gate) return _entries.Where(entry => entry.Timestamp >= since && entry.Timestamp <= now).ToArray(); }
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private readonly Queue<UtilityLogEntry> _entries = new();
    private readonly object _gate = new();
}

/// <summary>
/// Unknown JSON properties fail deserialization; DaysInYear defaults to 365 when omitted.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record InterestRequest(decimal Principal, decimal AnnualRate, string StartDate, string EndDate, int DaysInYear = 365);
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CashierRequest(decimal Due, decimal Paid);
public sealed record EngineStatistics(string Name, int Tables);
public sealed record DatabaseStatistics(string Database, int Tables, int Views, decimal EstimatedRows, decimal DataBytes, decimal IndexBytes, decimal TotalBytes, bool CountsAreEstimates, IReadOnlyList<EngineStatistics> Engines);
public sealed record MaintenanceCheck(string Name, string Status, string Message);

/// <summary>One API request the runtime log keeps: Level is "info" or "warning", Code names the outcome.</summary>
public sealed record UtilityLogEntry(long Sequence, DateTimeOffset Timestamp, string Level, string Code, string Method, string Route, int Status);
