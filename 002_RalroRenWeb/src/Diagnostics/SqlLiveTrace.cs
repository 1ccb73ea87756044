/*
 * Records MySqlConnector "Execute" activities that run inside a Scope owned by this instance,
 * keeping a bounded capture list for one caller key and a separate service list that clients page
 * through by a shared revision counter. Scope pushes an AsyncLocal Frame, and the listener's
 * Sample and Started read it to decide whether to collect. Started registers a Pending entry and
 * Stopped freezes its final snapshot. Additions and completions bump _revision and, through
 * Changed, wake WaitForChangesAsync long polls. All list, counter and key state is mutated under
 * _gate, and WorkProgress maps a processed count to a bounded percentage.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Diagnostics;

/// <summary>
/// Metadata captured from the trusted MySqlConnector ActivitySource.
/// </summary>
public sealed class SqlLiveTrace : IDisposable
{
    /// <summary>
    /// Guards the fields below; listener callbacks run on whichever thread executes the command, so
    /// list and counter access happens under this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Capture entries for the current _key in start order; the first node is the oldest and is the
    /// one evicted once Count exceeds _capacity.
    /// </summary>
    private readonly LinkedList<Pending> _entries = new();
    /// <summary>
    /// Service entries, kept independently of _key and _epoch; one Pending can sit in both lists at
    /// once.
    /// </summary>
    private readonly LinkedList<Pending> _serviceEntries = new();
    private readonly ActivityListener _listener;
    private readonly int _capacity;
    private readonly DeveloperLogCapture? _developerLogs;
    private string? _key;
    private bool _enabled;
    private bool _serviceEnabled;
    private Func<bool>? _captureAuthorization,
        _serviceAuthorization;
    /// <summary>
    /// _sequence issues entry ids starting at 1; _revision rises when entries are added, completed
    /// or cleared and serves as the paging cursor; _epoch is bumped whenever the capture list is
    /// discarded, so late Stopped callbacks from an earlier epoch are ignored.
    /// </summary>
    private long _sequence, _revision, _evicted, _epoch, _serviceEvicted;
    /// <summary>
    /// Replaced on every Changed; waiters take the current Task under _gate, so a change that
    /// happens after they read it completes the task they hold.
    /// </summary>
    TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Called under _gate. The new source is installed before the old one completes, and
    /// RunContinuationsAsynchronously keeps awaiting continuations from running inline while the
    /// lock is held.
    /// </summary>
    void Changed()
    {
        var prior = _changed;
        _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        prior.TrySetResult();
    }

    /// <summary>
    /// Returns when there is something new, when the wait expires or when ct is cancelled; only the
    /// timeout is swallowed, so cancellation surfaces as an exception from WaitAsync.
    /// </summary>
    public async Task WaitForChangesAsync(
        string key,
        long after,
        int waitMs,
        CancellationToken ct)
    {
        Task task;
        lock (_gate)
        {
            CheckCaptureAuthorization();
            // A key mismatch, or a revision that already moved past the caller's cursor, returns
            // at once so the caller reads the delta immediately; after = 41 with _revision = 42
            // does not wait.
            if (_key != key || _revision != after || waitMs <= 0) return;
            task = _changed.Task;
        }
        try
        {
            // The wait is capped at 25 seconds, so waitMs = 60000 still returns after 25000 ms.
            await task.WaitAsync(TimeSpan.FromMilliseconds(Math.Min(waitMs, 25_000)), ct);
        }
        catch (TimeoutException)
        {
            // Long polling always returns a well-formed delta, including an empty one.
        }
    }


    public SqlLiveTrace(IConfiguration configuration) : this(configuration, null) { }

    internal SqlLiveTrace(
        IConfiguration configuration,
        DeveloperLogCapture? developerLogs)
    {
        _developerLogs = developerLogs;
        // Capacity per list is bounded to 100..5000; a configured 20 becomes 100, and a missing
        // value gives 1000.
        _capacity = Math.Clamp(
            configuration.GetValue("SqlTraceCapacity", 1000),
            100,
            5000);
        // Both sampling callbacks ignore the creation options and defer to Sample, so the ambient
        // Frame alone decides what is recorded.
        _listener = new ActivityListener
        {
            ShouldListenTo = static source => source.Name == "MySqlConnector",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => Sample(),
            SampleUsingParentId = (ref ActivityCreationOptions<string> _) => Sample(),
            ActivityStarted = Started,
            ActivityStopped = Stopped
        };
        ActivitySource.AddActivityListener(_listener);
    }

    /// <summary>
    /// Identifies one Scope call; FinishScope matches it by reference, so two scopes with equal key
    /// and database stay distinct despite record equality.
    /// </summary>
    private sealed record Frame(
        SqlLiveTrace Owner,
        string? Key,
        string Database);

    /// <summary>
    /// Mutable holder for one command; Revision advances whenever its state changes so it reappears
    /// in later pages, and Completed, once set, is returned instead of re-reading Activity.
    /// </summary>
    private sealed class Pending
    {
        public long Id, Revision;
        public readonly Frame Frame;
        public Activity? Activity;
        public SqlTraceEntry? Completed;

        public Pending(
            long id,
            long revision,
            Activity activity,
            Frame frame)
        {
            Id = id;
            Revision = revision;
            Frame = frame;
            Activity = activity;
        }
    }

    /// <summary>
    /// Both values flow with the async context, so a Scope or Suppress set in one request is
    /// invisible to unrelated concurrent work.
    /// </summary>
    private static readonly AsyncLocal<Frame?> Ambient = new();
    private static readonly AsyncLocal<int> Suppressed = new();

    /// <summary>
    /// G5's own SQLite diagnostics must not become data plane SQL about
    /// SQL. This scope suppresses only the current async logical operation.
    /// </summary>
    public static IDisposable Suppress()
    {
        var previous = Suppressed.Value;
        // Restoring the saved value rather than decrementing means disposing an outer scope also
        // undoes an inner one left undisposed.
        Suppressed.Value++;
        return new Restore(() => Suppressed.Value = previous);
    }

    private ActivitySamplingResult Sample()
    {
        // AllData can create request ExecuteStart/End activities and
        // their display Frames. Gate it at the ActivitySource, beneath the
        // current data-plane Scope AsyncLocal — never by relying on a later
        // data-plane Scope to guard an eagerly allocated ExecuteStart.
        Frame? frame;
        // Commands outside any Scope of this instance, or inside Suppress, are not sampled.
        if (Suppressed.Value != 0 ||
            (frame = Ambient.Value)?.Owner != this)
            return ActivitySamplingResult.None;
        // DeveloperLogs always rides AllData. It never controls or
        // influences the SQL Trace's independent authorization/enabled gate.
        if (_developerLogs?.Active is not null)
            return ActivitySamplingResult.AllData;
        // Reached only when no developer log is active; sampling then requires capture enabled for
        // the frame's key, or a service trace that is enabled and still authorized.
        lock (_gate)
        {
            CheckCaptureAuthorization();
            return _enabled && _key == frame.Key || ServiceEnabled()
                ? ActivitySamplingResult.AllData
                : ActivitySamplingResult.None;
        }
    }

    /// <summary>
    /// Disposal first finalizes the frame's completed entries and then restores the enclosing
    /// frame, which allows nested scopes.
    /// </summary>
    public IDisposable Scope(string? key, string database)
    {
        var previous = Ambient.Value;
        var frame = new Frame(this, key, database);
        Ambient.Value = frame;
        return new Restore(() =>
        {
            FinishScope(frame);
            Ambient.Value = previous;
        });
    }

    private void Started(Activity activity)
    {
        Frame? frame;
        // Started also sees activities sampled for developer logs or by other listeners, so the
        // Execute name, owner and suppression tests are repeated here.
        if (activity.OperationName != "Execute" ||
            (frame = Ambient.Value)?.Owner != this ||
            Suppressed.Value != 0) return;
        var developerLog = _developerLogs?.Active;
        if (developerLog is not null)
        {
            activity.SetCustomProperty("g5.developer.logs", developerLog);
            _developerLogs!.Record(developerLog, "sql",
                "Start " + activity.SpanId, "Wykonanie zapytania");
        }
        lock (_gate)
        {
            CheckCaptureAuthorization();
            var capture = _enabled && _key == frame.Key;
            var service = ServiceEnabled();
            // Re-evaluated under the lock because Sample ran earlier, and the key, enabled flag or
            // authorization may have changed since.
            if (!capture && !service) return;
            // One Pending object is shared by both lists, so a completion updates both views at
            // once.
            var pending = new Pending(
                ++_sequence,
                ++_revision,
                activity,
                frame);
            // These properties tie the activity back to its Pending and to the epoch current at
            // start, which Stopped compares later.
            activity.SetCustomProperty("g5.sql.pending", pending);
            activity.SetCustomProperty("g5.sql.owner", this);
            activity.SetCustomProperty("g5.sql.epoch", _epoch);
            activity.SetCustomProperty("g5.sql.database", frame.Database);
            if (capture)
            {
                _entries.AddLast(pending);
                if (_entries.Count > _capacity)
                {
                    _entries.RemoveFirst();
                    _evicted++;
                }
            }
            if (service)
            {
                _serviceEntries.AddLast(pending);
                if (_serviceEntries.Count > _capacity)
                {
                    _serviceEntries.RemoveFirst();
                    _serviceEvicted++;
                }
            }
            Changed();
        }
    }

    /// <summary>
    /// Returns the first tag among names that converts to a non-empty invariant string, or an empty
    /// string when none does; a missing db.query.text falls back to db.statement.
    /// </summary>
    static string Tag(Activity activity, params string[] names) => names
        .Select(name => Convert.ToString(
            activity.GetTagItem(name),
            CultureInfo.InvariantCulture)).FirstOrDefault(value => !string.IsNullOrEmpty(value))
        ?? "";

    /// <summary>
    /// While running, builds a live view with status "running" and a duration measured from start
    /// to now, since Activity.Duration stays zero until stop.
    /// </summary>
    static SqlTraceEntry Entry(Pending pending, bool completed = false)
    {
        if (pending.Completed is { } fixedEntry) return fixedEntry;
        var activity = pending.Activity!;
        var sql = Sanitize(Tag(activity, "db.query.text", "db.statement"));
        var status = !completed ? "running" :
            activity.Status == ActivityStatusCode.Error ? "error" : "ok";
        // The database name prefers the tags and falls back to the database stored from the Frame
        // at start; duration is rounded to two decimals, so 12.3456 ms becomes 12.35.
        return new(pending.Id, activity.StartTimeUtc,
            Tag(activity, "db.namespace", "db.name") is { Length: > 0 } name
                ? name : (string?)activity.GetCustomProperty("g5.sql.database") ?? "",
            sql, status,
            Math.Round((activity.Duration == TimeSpan.Zero
                ? DateTime.UtcNow - activity.StartTimeUtc : activity.Duration).TotalMilliseconds, 2),
            Tag(activity, "db.response.status_code", "error.type") is { Length: > 0 } error ? error : null,
            Tag(activity, "db.connection_id") is { Length: > 0 } connection ? connection : null);
    }

    /// <summary>
    /// The 100 ms match timeout bounds the cost of scanning very long statements.
    /// </summary>
    static readonly Regex Secrets = new(
        "password|passwd|haslo|secret|token|identified\\s+by|authentication_string",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Any keyword match hides the whole statement, and a match timeout counts as a match;
    /// otherwise text over 8192 characters is cut to 8192 and a truncation marker is appended.
    /// </summary>
    static string Sanitize(string sql)
    {
        bool restricted;
        try { restricted = Secrets.IsMatch(sql); }
        catch (RegexMatchTimeoutException) { restricted = true; }
        return restricted ? "[zapytanie dotyczące poświadczeń — treść ukryta]"
            : sql.Length <= 8192 ? sql
            : sql[..8192] + "\n[treść skrócona]";
    }

    /// <summary>
    /// The developer log record is written outside the lock and whether or not the SQL trace
    /// captured this activity.
    /// </summary>
    void Stopped(Activity activity)
    {
        var developerLog = _developerLogs?.Active;
        if (developerLog is not null && activity.GetCustomProperty("g5.developer.logs") ==
            developerLog)
        {
            var error = Tag(activity, "db.response.status_code", "error.type");
            var text = SlowSqlText.Redact(Tag(activity, "db.query.text", "db.statement"));
            _developerLogs!.Record(developerLog, "sql", "Koniec " + activity.SpanId,
                FormattableString.Invariant($"{activity.Duration.TotalMilliseconds:0.##} ms{(error.Length > 0 ? " · " + error : "")} · {text}"));
        }
        lock (_gate)
        {
            // Activities not registered by this instance's Started carry no owner or pending
            // property and are ignored.
            if (activity.GetCustomProperty("g5.sql.owner") != this) return;
            if (activity.GetCustomProperty("g5.sql.pending") is not Pending pending) return;
            // Service traffic is not bound to the capture epoch, so a command
            // still held by the service trace must record its terminal state.
            if (!Equals(activity.GetCustomProperty("g5.sql.epoch"), _epoch)
                && !_serviceEntries.Contains(pending))
                return;
            // The snapshot is computed once here while the Activity still holds its tags; later
            // reads return it without touching the Activity.
            pending.Completed = Entry(pending, completed: true);
            // A fresh revision makes the finished entry reappear to a client whose cursor already
            // passed its start revision.
            pending.Revision = ++_revision;
            Changed();
        }
    }

    /// <summary>
    /// Activity status can still change after Stopped took the snapshot; this turns a non-error
    /// snapshot into "error" once and bumps the revision. Running entries and entries whose
    /// Activity was released are left as they are. Runs under _gate.
    /// </summary>
    void FinalStatus(Pending pending)
    {
        if (pending.Completed is { } entry &&
            pending.Activity is { } activity)
        {
            if (activity.Status == ActivityStatusCode.Error
                && entry.State != "error")
            {
                pending.Completed = entry with {
                    State = "error",
                    ErrorCode = Tag(activity,
                        "db.response.status_code", "error.type")
                };
                pending.Revision = ++_revision;
                Changed();
            }
        }
    }

    /// <summary>
    /// Runs on Scope disposal. Each completed entry of this frame gets a last status check and then
    /// drops its Activity reference; running entries keep theirs so Stopped can still finish them,
    /// and Distinct avoids visiting a Pending held by both lists twice.
    /// </summary>
    void FinishScope(Frame frame)
    {
        lock (_gate)
        {
            // Reads already materialized their only projection; clearing
            // ordinary finished commands keeps a long selected SELECT from
            // retaining its disposed Activity and all incidental tags forever.
            foreach (var pending in _entries.Concat(_serviceEntries)
                .Distinct().Where(
                p => ReferenceEquals(p.Frame, frame) &&
                    p.Completed is not null))
            {
                FinalStatus(pending);
                pending.Activity = null;
            }
        }
    }
    /// <summary>
    /// Returns capture entries changed after the cursor, ordered by revision; the returned cursor
    /// is the page's largest revision, or the current revision when the page is empty. With after =
    /// 10, revisions 8, 11, 12 and limit 1, the page holds 11, and the next call yields 12.
    /// </summary>
    public SqlTracePage Read(string key, long after = 0, int limit = 250)
    {
        lock (_gate)
        {
            CheckCaptureAuthorization();
            // A different key gets an empty, disabled page and never sees this key's entries.
            if (_key != key) return new(false, _revision, _sequence + 1, 0, []);
            foreach (var pending in _entries) FinalStatus(pending);
            var page = _entries.Where(pending => pending.Revision > after)
                .OrderBy(pending => pending.Revision)
                .Take(Math.Clamp(limit, 1, 1000)).ToArray();
            // The oldest retained id and the eviction count let a client detect entries lost to
            // the capacity limit; with an empty list the next id to be issued is reported.
            return new(_enabled, page.Length == 0 ? _revision : page.Max(pending => pending.Revision),
                _entries.First?.Value.Id ?? _sequence + 1, _evicted,
                page.Select(pending => Entry(pending)).ToArray());
        }
    }

    /// <summary>
    /// A supplied authorize must pass now and is rechecked on later operations; passing null
    /// removes any ongoing check.
    /// </summary>
    public void Capture(
        string key,
        bool enabled,
        Func<bool>? authorize = null)
    {
        lock (_gate)
        {
            CheckCaptureAuthorization();
            // A failed authorization leaves the existing capture state untouched.
            if (authorize is not null && !authorize()) return;
            // Switching keys discards the previous key's entries and bumps the epoch, so their
            // pending completions are dropped by Stopped.
            if (_key != key)
            {
                _entries.Clear();
                _evicted = 0;
                _epoch++;
                _key = key;
            }
            _captureAuthorization = authorize;
            _enabled = enabled;
            Changed();
        }
    }

    /// <summary>
    /// Called under _gate; Reset re-enters the same monitor, which Monitor locks allow.
    /// </summary>
    void CheckCaptureAuthorization()
    {
        if (_captureAuthorization?.Invoke() == false) Reset();
    }

    /// <summary>
    /// Unlike Reset, keeps the key and enabled flag; the revision bump gives waiters on this key a
    /// change to wake for.
    /// </summary>
    public void Clear(string key)
    {
        lock (_gate)
        {
            if (_key != key) return;
            _entries.Clear();
            _evicted = 0;
            _epoch++;
            _revision++;
            Changed();
        }
    }

    /// <summary>
    /// Clears capture state whatever the key; the service list is untouched.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            // Invalidate a Start that passed the synchronous listener test but
            // had not yet acquired ownership before the identity switch.
            _enabled = false;
            _captureAuthorization = null;
            _key = null;
            _entries.Clear();
            _evicted = 0;
            _epoch++;
            Changed();
        }
    }

    /// <summary>
    /// Called under _gate. Service capture stays on only while an authorization delegate exists and
    /// returns true; the first failed check turns it off and discards the service entries.
    /// </summary>
    bool ServiceEnabled()
    {
        if (!_serviceEnabled) return false;
        if (_serviceAuthorization?.Invoke() ?? false) return true;
        _serviceEnabled = false;
        _serviceEntries.Clear();
        return false;
    }

    /// <summary>
    /// Discards existing service entries and their eviction count whether enabling or disabling.
    /// </summary>
    public void CaptureService(bool enabled, Func<bool> authorize)
    {
        lock (_gate)
        {
            _serviceAuthorization = authorize;
            _serviceEnabled = enabled;
            _serviceEntries.Clear();
            _serviceEvicted = 0;
        }
    }

    /// <summary>
    /// For commands outside MySqlConnector. Returns 0 when service tracing is off; real ids start
    /// at 1, so 0 never names an entry.
    /// </summary>
    public long BeginServiceCommand(string database, string sql)
    {
        lock (_gate)
        {
            if (!ServiceEnabled()) return 0;
            var id = ++_sequence;
            // Created already Completed in the "running" state with a null Activity, so Entry,
            // FinalStatus and FinishScope never read an Activity for it.
            var pending = new Pending(
                id,
                ++_revision,
                new Activity("service-sqlite"),
                new Frame(this, "service-sqlite", database))
            {
                Activity = null,
                Completed = new SqlTraceEntry(
                    id,
                    DateTimeOffset.UtcNow,
                    database,
                    Sanitize(sql),
                    "running",
                    0,
                    null,
                    null)
            };
            _serviceEntries.AddLast(pending);
            if (_serviceEntries.Count > _capacity)
            {
                _serviceEntries.RemoveFirst();
                _serviceEvicted++;
            }
            return id;
        }
    }

    /// <summary>
    /// Looks the id up linearly; an id of 0, an evicted entry or a cleared list leaves nothing to
    /// update.
    /// </summary>
    public void CompleteServiceCommand(long id, double durationMs, string? errorCode)
    {
        lock (_gate)
        {
            var pending = _serviceEntries.FirstOrDefault(entry => entry.Id == id);
            if (pending?.Completed is not { } entry) return;
            pending.Completed = entry with {
                State = errorCode is null ? "ok" : "error",
                DurationMs = durationMs,
                ErrorCode = errorCode
            };
            pending.Revision = ++_revision;
        }
    }

    /// <summary>
    /// Same paging rules as Read, over the service list with a fixed page size of 250.
    /// </summary>
    public SqlTracePage ReadService(long after)
    {
        lock (_gate)
        {
            if (!ServiceEnabled())
            {
                _serviceEntries.Clear();
                return new(false, _revision, _sequence + 1, 0, Array.Empty<SqlTraceEntry>());
            }
            foreach (var pending in _serviceEntries) FinalStatus(pending);
            var page = _serviceEntries.Where(pending => pending.Revision > after)
                .OrderBy(pending => pending.Revision).Take(250).ToArray();
            return new(true, page.Length == 0 ? _revision : page.Max(pending => pending.Revision),
                _serviceEntries.First?.Value.Id ?? _sequence + 1, _serviceEvicted,
                page.Select(pending => Entry(pending)).ToArray());
        }
    }

    /// <summary>
    /// Unsubscribes the listener last, after capture and service state are both cleared.
    /// </summary>
    public void Dispose()
    {
        Reset();
        lock (_gate)
        {
            _serviceEntries.Clear();
            _serviceEnabled = false;
            _serviceAuthorization = null;
        }
        _listener.Dispose();
    }

    /// <summary>
    /// Runs its action at most once, so disposing a Scope or Suppress handle twice does not restore
    /// twice.
    /// </summary>
    sealed class Restore(Action restore) : IDisposable
    {
        bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            restore();
        }
    }
}

internal static class WorkProgress
{
    /// <summary>
    /// Returns 100 only when finished; otherwise the share is truncated and capped at 99, with a
    /// total below 1 treated as 1. 50 of 200 gives 25, 300 of 200 gives 99, and 5 of 0 gives 99.
    /// </summary>
    internal static int Percent(
        double processed,
        int total,
        bool finished) =>
        finished ? 100 :
        (int)Math.Clamp(100.0 * processed / Math.Max(1, total), 0, 99);
}
