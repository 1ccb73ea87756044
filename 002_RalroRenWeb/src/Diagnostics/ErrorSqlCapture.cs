/*
 * Records the SQL commands run during one scoped operation, so an error report can show the failed
 * command, the last command and a planned command. MySqlConnector commands are observed through an
 * ActivityListener on its "Execute" activities. Other DbCommand types go through the static
 * Execute*Async helpers, which skip MySqlCommand so nothing is recorded twice. State lives in a
 * Frame held in an AsyncLocal and set by BeginOperation, so only code flowing from that call,
 * including child tasks, records into it, and only while it is open. Every frame change happens
 * under the frame's Gate.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
namespace RalroRen.Web.Diagnostics;
public sealed record ErrorSqlCommand(DateTimeOffset StartedAt, string Provider, string Sql, string State,
    double DurationMs, string? ErrorCode = null, bool Truncated = false, string? Note = null);
public sealed record ErrorSqlSnapshot(ErrorSqlCommand? Failed, ErrorSqlCommand? Last, ErrorSqlCommand? Planned);
public sealed class ErrorSqlCapture : IDisposable
{
    /// <summary>
    /// AsyncLocal values flow into awaited continuations and child tasks, but a value set inside a
    /// child does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<Frame?> Ambient = new();
    private readonly ActivityListener _listener;
    public ErrorSqlCapture()
    {
        _listener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "MySqlConnector",
            Sample = (ref ActivityCreationOptions<ActivityContext> options) => Sample(options.Name),
            SampleUsingParentId = (ref ActivityCreationOptions<string> options) => Sample(options.Name),
            ActivityStarted = Started,
            ActivityStopped = Stopped,
        };
        ActivitySource.AddActivityListener(_listener);
    }
    /// <summary>
    /// Asks for full data only for "Execute" activities inside an open frame that this instance
    /// owns; any other activity gets None from this listener.
    /// </summary>
    private ActivitySamplingResult Sample(string name)
    {
        var frame = Ambient.Value;
        return name == "Execute" && frame is { Closed: false } && ReferenceEquals(frame.Owner, this)
            ? ActivitySamplingResult.AllData
            : ActivitySamplingResult.None;
    }
    /// <summary>Begins one isolated capture frame. Child tasks inherit it; the parent never sees overlapping requests.</summary>
    public IDisposable BeginOperation()
    {
        // The outer frame is kept so that disposing a nested operation restores it.
        var previous = Ambient.Value;
        var frame = new Frame(this);
        Ambient.Value = frame;
        return new Restore(() =>
        {
            // Closing under the Gate makes Stopped callbacks that still hold this frame through
            // the activity stop writing to it.
            lock (frame.Gate) frame.Closed = true;
            Ambient.Value = previous;
        });
    }
    private void Started(Activity activity)
    {
        if (activity.OperationName != "Execute" || Ambient.Value is not { Closed: false } frame || !ReferenceEquals(frame.Owner, this)) return;
        try
        {
            lock (frame.Gate)
            {
                frame.Refresh();
                // SQL text is empty at start; Refresh fills it in later from the activity's tags.
                var pending = new Pending(new ErrorSqlCommand(new(activity.StartTimeUtc), "MariaDB/MySQL", "", "running", 0), activity);
                frame.Track(pending);
                // The frame and entry ride on the activity itself, because Stopped may run where
                // the ambient frame is different or gone.
                activity.SetCustomProperty("g5.error.sql", (frame, pending));
            }
        }
        catch { }
    }
    private void Stopped(Activity activity)
    {
        if (activity.GetCustomProperty("g5.error.sql") is not (Frame { } frame, Pending pending) || !ReferenceEquals(frame.Owner, this)) return;
        try
        {
            lock (frame.Gate)
            {
                if (frame.Closed) return;
                pending.Stopped = true;
                frame.Remember(pending);
                // Reads the final tags, status and duration now that the activity has stopped.
                frame.Refresh(pending);
            }
        }
        catch { }
    }
    public static ErrorSqlSnapshot? Snapshot()
    {
        if (Ambient.Value is not { Closed: false } frame) return null;
        try
        {
            lock (frame.Gate)
            {
                frame.Refresh();
                // Returns null when nothing was recorded. Failed and Last give the entry's current
                // Command after this refresh.
                return frame.Last is null && frame.Failed is null && frame.Planned is null ? null : new(frame.Failed?.Command, frame.Last?.Command, frame.Planned);
            }
        }
        catch { return null; }
    }
    /// <summary>Remembers a command that is planned but not executed yet.</summary>
    public static void Plan(string provider, string sql, string? note)
    {
        if (Ambient.Value is not { Closed: false } frame) return;
        lock (frame.Gate)
            frame.Planned = new(DateTimeOffset.UtcNow, provider, ErrorSqlText.Clean(sql, out var truncated), "not_executed", 0, null, truncated, ErrorRedaction.Text(note, 600));
    }
    /// <summary>Marks a command as failed after its result was inspected.</summary>
    public static void RejectResult(DbCommand command, string provider, string code, string note)
    {
        if (Ambient.Value is not { Closed: false } frame) return;
        try
        {
            lock (frame.Gate)
            {
                frame.Refresh();
                var sql = ErrorSqlText.Clean(command.CommandText, out var truncated);
                // Reuses the most recent recorded entry with the same cleaned SQL, so its start
                // time and duration are kept. Otherwise a new entry is made with zero duration.
                var source = frame.Recent.LastOrDefault(item => item.Command.Sql == sql)?.Command;
                var effective = (source ?? new ErrorSqlCommand(DateTimeOffset.UtcNow, provider, sql, "error", 0, null, truncated)) with
                { State = "error", ErrorCode = code, Note = ErrorRedaction.Text(note, 600) };
                var pending = new Pending(effective) { Stopped = true, CapturedSql = true };
                frame.Remember(pending);
                frame.Failed = pending;
            }
        }
        catch { }
    }
    public static async Task<DbDataReader> ExecuteReaderAsync(DbCommand command, string provider, CancellationToken ct, CommandBehavior behavior = CommandBehavior.Default)
    {
        // capture is null when no frame is open. Complete runs only on success. Fail records the
        // error and the exception is rethrown unchanged.
        using var capture = BeginCommand(command, provider);
        try
        {
            var reader = await command.ExecuteReaderAsync(behavior, ct);
            capture?.Complete();
            return reader;
        }
        catch (Exception ex) { capture?.Fail(ex); throw; }
    }
    public static async Task<int> ExecuteNonQueryAsync(DbCommand command, string provider, CancellationToken ct)
    {
        using var capture = BeginCommand(command, provider);
        try { var result = await command.ExecuteNonQueryAsync(ct); capture?.Complete(); return result; }
        catch (Exception ex) { capture?.Fail(ex); throw; }
    }
    public static async Task<object?> ExecuteScalarAsync(DbCommand command, string provider, CancellationToken ct)
    {
        using var capture = BeginCommand(command, provider);
        try { var result = await command.ExecuteScalarAsync(ct); capture?.Complete(); return result; }
        catch (Exception ex) { capture?.Fail(ex); throw; }
    }
    private static CommandCapture? BeginCommand(DbCommand command, string provider)
    {
        // MySqlCommand is left to the activity listener.
        if (command is MySqlCommand || Ambient.Value is not { Closed: false } frame) return null;
        lock (frame.Gate)
        {
            frame.Refresh();
            var pending = new Pending(new ErrorSqlCommand(DateTimeOffset.UtcNow, provider, ErrorSqlText.Clean(command.CommandText, out var truncated), "running", 0, null, truncated));
            frame.Track(pending);
            return new CommandCapture(frame, pending);
        }
    }
    /// <summary>
    /// Returns the first non-empty tag in the order given, or "". For example, with no
    /// db.query.text and db.statement "SELECT 1", it yields "SELECT 1".
    /// </summary>
    private static string Tag(Activity activity, params string[] names) =>
        names.Select(name => Convert.ToString(activity.GetTagItem(name), CultureInfo.InvariantCulture)!)
            .FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? "";
    private static string? Empty(string value) => value.Length == 0 ? null : value;
    public void Dispose() => _listener.Dispose();

    private sealed class Pending(ErrorSqlCommand command, Activity? activity = null)
    {
        public ErrorSqlCommand Command = command;
        public readonly Activity? Activity = activity;
        public bool Stopped;
        public bool CapturedSql;
    }
    private sealed class Frame(ErrorSqlCapture owner)
    {
        /// <summary>
        /// Recent keeps at most eight entries. Enqueueing a ninth drops the oldest.
        /// </summary>
        private const int RecentLimit = 8;
        public readonly ErrorSqlCapture Owner = owner;
        public readonly object Gate = new();
        public Pending? Last;
        public Pending? Failed;
        public readonly Queue<Pending> Recent = [];
        public ErrorSqlCommand? Planned;
        public bool Closed;
        public void Track(Pending pending) { Last = pending; Remember(pending); }
        public void Remember(Pending pending)
        {
            // The Contains check stops Stopped from adding a second copy of an entry already added
            // by Track at start.
            if (!Recent.Contains(pending)) Recent.Enqueue(pending);
            while (Recent.Count > RecentLimit) Recent.Dequeue();
        }
        public void Refresh() { foreach (var item in Recent) Refresh(item); }
        public void Refresh(Pending pending)
        {
            if (pending.Activity is not { } activity) return;
            // An error status wins. Otherwise a stopped activity is "ok" and a running one is
            // "running".
            var state = activity.Status == ActivityStatusCode.Error ? "error" : pending.Stopped ? "ok" : "running";
            // Once the SQL was taken after the stop and the state has not changed, the tags are
            // not read again.
            if (pending.CapturedSql && pending.Command.State == state) return;
            pending.Command = pending.Command with
            {
                Sql = ErrorSqlText.Clean(Tag(activity, "db.query.text", "db.statement"), out var truncated),
                Truncated = truncated,
                State = state,
                DurationMs = Math.Round(activity.Duration.TotalMilliseconds, 2),
                ErrorCode = Empty(Tag(activity, "db.response.status_code", "error.type")),
            };
            // CapturedSql becomes true only after the stop, so running commands keep being
            // refreshed.
            pending.CapturedSql = pending.Stopped;
            // Failed moves to the erroring command that started latest. An error that started 5 ms
            // before the current Failed does not replace it, while an equal start time does.
            if (state == "error" && (Failed is null || pending.Command.StartedAt >= Failed.Command.StartedAt)) Failed = pending;
        }
    }
    private sealed class Restore(Action action) : IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// The restore action runs at most once, even if Dispose is called twice.
        /// </summary>
        public void Dispose() { if (!_disposed) { _disposed = true; action(); } }
    }
    private sealed class CommandCapture(Frame frame, Pending pending) : IDisposable
    {
        /// <summary>
        /// Timing starts when BeginCommand creates the capture, so it covers the execute call up to
        /// Complete or Fail.
        /// </summary>
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        public void Complete()
        {
            lock (frame.Gate)
                pending.Command = pending.Command with { State = "ok", DurationMs = _watch.Elapsed.TotalMilliseconds };
        }
        public void Fail(Exception error)
        {
            lock (frame.Gate)
            {
                pending.Command = pending.Command with
                {
                    State = "error",
                    DurationMs = _watch.Elapsed.TotalMilliseconds,
                    ErrorCode = error is DbException ex ? ex.ErrorCode.ToString(CultureInfo.InvariantCulture) : error.GetType().Name,
                };
                // Unlike Refresh, this sets Failed without comparing start times.
                frame.Failed = pending;
            }
        }
        public void Dispose() => _watch.Stop();
    }
}
