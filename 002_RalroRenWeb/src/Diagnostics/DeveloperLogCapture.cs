/*
 * Keeps one developer log capture at a time in memory and fills it from the host's log lines,
 * per-request timings, interpreter profiles and UI actions sent with each poll. Entries can also
 * be copied to rotating files on disk. A capture is held by a lease: Set starts or renews it, Read
 * renews it and returns entries past a cursor, and it lapses after 15 s without renewal or once
 * the access grant changes. All capture state changes under _gate. Entries bound for disk pass
 * through a bounded channel that the background loop drains in batches into one file per weekday.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Diagnostics;

internal sealed record DeveloperLogEntry(long Id, DateTimeOffset At, string Source, string Operation, string Detail);

internal sealed class DeveloperLogCapture(DeveloperAccess access, IConfiguration configuration) : BackgroundService, ILoggerProvider
{
    /// <summary>
    /// Capacity caps the entries kept per capture, LeaseMs is how long a capture stays live after
    /// its last Set or Read, and DetailLimit caps detail length in UTF-16 chars.
    /// </summary>
    private const int Capacity = 600, LeaseMs = 15000, DetailLimit = 1000;
    private const long FileLimit = 4 * 1024 * 1024;
    private readonly object _gate = new();
    /// <summary>
    /// With Wait mode TryWrite returns false when the channel is full instead of blocking, so Add
    /// never waits while holding _gate; each refused entry is counted in _diskDropped.
    /// </summary>
    private readonly Channel<DeveloperLogEntry> _disk = Channel.CreateBounded<DeveloperLogEntry>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private readonly string _directory = Path.GetFullPath(configuration["DeveloperLogDirectory"] ?? ProductIdentity.LocalPath("logs", "developer"));
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// _retained outlives the lease and a disable, so Snapshot can still export it; _active is the
    /// capture currently taking entries and is read without the lock.
    /// </summary>
    private Capture? _retained, _active;
    private long _diskDropped, _diskFailures;
    /// <summary>
    /// Liveness is computed on every read: a passed deadline or a replaced grant ends the capture
    /// with no write needed.
    /// </summary>
    internal Capture? Active => Volatile.Read(ref _active) is { } capture && Environment.TickCount64 < Volatile.Read(ref capture.Until) && ReferenceEquals(capture.Grant, access.Current) ? capture : null;
    /// <summary>
    /// The log-reading and monitor endpoints are excluded so that polling does not fill the capture
    /// with its own requests.
    /// </summary>
    internal Capture? ForRequest(PathString path) =>
        path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/developer/logs") && !path.StartsWithSegments("/api/tools/service/monitor") ? Active : null;

    /// <summary>
    /// The host's own log lines reach the running capture under the "log" source, the logger's
    /// category as the operation; with no capture nothing is formatted. ASP.NET Core's own lines
    /// below Warning are left out: its request lines repeat the "http" entries of ForRequest, and
    /// would repeat every read of the log itself.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    private sealed class Logger(DeveloperLogCapture owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => level != LogLevel.None && owner.Active is not null
            && (level >= LogLevel.Warning || !category.StartsWith("Microsoft.", StringComparison.Ordinal));
        public void Log<TState>(LogLevel level, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Record checks Active again under the lock, so a capture that lapses between these
            // checks gets nothing.
            if (IsEnabled(level) && owner.Active is { } capture)
                owner.Record(capture, "log", category, formatter(state, exception) + (exception is null ? "" : " · " + exception.GetType().Name));
        }
    }

    /// <summary>
    /// The grant is taken before the lock and checked again inside it, so a grant that changes in
    /// between fails with Expired. Re-enabling with the same id and grant reuses the retained
    /// capture and keeps its entries and sequence; anything else starts an empty one.
    /// </summary>
    internal void Set(Guid id, bool enabled, bool toDisk)
    {
        DeveloperAccessState grant = access.RequireEnabled();
        lock (_gate)
        {
            if (!ReferenceEquals(grant, access.RequireEnabled()))
                throw Expired();
            // Disabling clears only _active; _retained stays available to Snapshot.
            if (!enabled)
            {
                if (_active?.Id == id)
                    Volatile.Write(ref _active, null);
                return;
            }
            // Only another window's live capture blocks; an expired one is simply replaced.
            if (Active is { } other && other.Id != id)
                throw new ApiException(409, "developer_log_busy", "Pełne logi są już otwarte w innym oknie.") { IsValidation = true };
            if (_retained is null || _retained.Id != id || !ReferenceEquals(_retained.Grant, grant))
                _retained = new Capture(this, id, grant);
            _retained.ToDisk = toDisk;
            Volatile.Write(ref _retained.Until, Environment.TickCount64 + LeaseMs);
            Volatile.Write(ref _active, _retained);
        }
    }

    internal void Forget()
    {
        lock (_gate)
        {
            Volatile.Write(ref _active, null);
            _retained = null;
        }
    }
    /// <summary>
    /// Forget takes _gate again while it is already held, which Monitor allows.
    /// </summary>
    internal void ForgetRevoked()
    {
        lock (_gate)
            if (_retained is not null && !ReferenceEquals(_retained.Grant, access.Current))
                Forget();
    }

    /// <summary>
    /// A cursor beyond Sequence belongs to an earlier capture, so reading restarts from 0 and reset
    /// tells the client. For example, after=50 against Sequence=10 returns entries from id 1. UI
    /// actions are added first, so they appear in the same reply.
    /// </summary>
    internal object Read(Guid id, long after, IReadOnlyList<DeveloperLogAction> actions)
    {
        access.RequireEnabled();
        lock (_gate)
        {
            Capture capture = Active is { } value && value.Id == id ? value : throw Expired();
            Volatile.Write(ref capture.Until, Environment.TickCount64 + LeaseMs);
            bool reset = after > capture.Sequence;
            if (reset) after = 0;
            foreach (var action in actions)
                Add(capture, "ui", action.Action, string.Join(" / ", new[] { action.Module, action.Menu, action.Item, action.Control }.Where(value => value is not null)));
            var entries = capture.Entries.Where(entry => entry.Id > after).Take(120).ToArray();
            // At most 120 entries per call; with none returned, nextId stays at the given cursor.
            return new { entries, nextId = entries.LastOrDefault()?.Id ?? after, reset, evicted = capture.Evicted, diskDropped = Interlocked.Read(ref _diskDropped), diskFailures = Interlocked.Read(ref _diskFailures) };
        }
    }
    /// <summary>
    /// Reads _retained rather than Active, so the export still works after the lease lapses or the
    /// capture is disabled, as long as the grant is unchanged.
    /// </summary>
    internal DeveloperLogEntry[] Snapshot(Guid id, out DateTimeOffset started)
    {
        DeveloperAccessState grant = access.RequireEnabled();
        lock (_gate)
        {
            if (_retained is not { } capture || capture.Id != id || !ReferenceEquals(capture.Grant, grant) || !ReferenceEquals(grant, access.RequireEnabled()))
                throw Expired();
            started = capture.Started;
            return capture.Entries.ToArray();
        }
    }
    internal void Record(Capture capture, string source, string operation, string detail)
    {
        lock (_gate)
            if (ReferenceEquals(Active, capture))
                Add(capture, source, operation, detail);
    }
    /// <summary>
    /// Ids start at 1 and rise by one; once 600 entries are held, the oldest is dropped for each
    /// new one and Evicted counts the losses.
    /// </summary>
    private void Add(Capture capture, string source, string operation, string detail)
    {
        DeveloperLogEntry entry = new(++capture.Sequence, DateTimeOffset.UtcNow, source, Limit(operation, 240), Limit(detail, DetailLimit));
        if (capture.Entries.Count == Capacity)
        {
            capture.Entries.Dequeue();
            capture.Evicted++;
        }
        capture.Entries.Enqueue(entry);
        if (capture.ToDisk && !_disk.Writer.TryWrite(entry))
            Interlocked.Increment(ref _diskDropped);
    }
    /// <summary>
    /// Keeps maximum-1 chars plus an ellipsis, or one char fewer when the cut would end on a high
    /// surrogate. For example, a maximum of 240 gives 239 chars plus "…".
    /// </summary>
    private static string Limit(string text, int maximum) => text.Length <= maximum ? text : text[..(char.IsHighSurrogate(text[maximum - 2]) ? maximum - 2 : maximum - 1)] + "…";
    private static ApiException Expired() => new(409, "developer_log_expired", "Sesja zbierania logów wygasła. Rozwiń panel ponownie.") { IsValidation = true };
    /// <summary>
    /// Line endings and NULs are removed so each entry stays on one line.
    /// </summary>
    internal static string Line(DeveloperLogEntry entry) => $"{entry.At:O}  [{entry.Source}] {entry.Operation}  {entry.Detail.ReplaceLineEndings(" ").Replace("\0", "")}";

    /// <summary>
    /// After entries arrive, the 400 ms pause lets more collect before a flush of up to 256. The
    /// loop ends once the writer is completed and the channel is empty.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (await _disk.Reader.WaitToReadAsync(stoppingToken))
            {
                await Task.Delay(400, stoppingToken);
                await FlushAsync();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
    /// <summary>
    /// Forget stops new entries before the channel is completed. The final flush runs only when the
    /// loop has ended, so it never overlaps the loop's own flush.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        Forget();
        _disk.Writer.TryComplete();
        await base.StopAsync(cancellationToken);
        if (ExecuteTask?.IsCompleted != false)
            await FlushAsync();
    }
    private async Task FlushAsync()
    {
        List<DeveloperLogEntry> batch = [];
        while (batch.Count < 256 && _disk.Reader.TryRead(out var entry))
            batch.Add(entry);
        if (batch.Count == 0)
            return;
        try
        {
            Directory.CreateDirectory(_directory);
            // A reparse point anywhere on the directory path makes the whole batch count as
            // failed.
            for (DirectoryInfo? part = new(_directory); part is not null; part = part.Parent)
                if (part.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException();
            // A batch that spans local midnight is split across two day files.
            foreach (var day in batch.GroupBy(entry => DateOnly.FromDateTime(entry.At.LocalDateTime)))
                await AppendDayAsync(day.Key, day);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Interlocked.Add(ref _diskFailures, batch.Count);
        }
    }
    private async Task AppendDayAsync(DateOnly date, IEnumerable<DeveloperLogEntry> entries)
    {
        // There are seven files, one per weekday, and each is reused a week later.
        string path = Path.Combine(_directory, $"developer-{(int)date.DayOfWeek}.log");
        byte[] header = Encoding.ASCII.GetBytes(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\n");
        byte[] bytes = Encoding.UTF8.GetBytes(string.Join('\n', entries.Select(entry => JsonSerializer.Serialize(entry, Json))) + "\n");
        // Up to three attempts, with 60 ms and 120 ms pauses; the third IOException reaches
        // FlushAsync and is counted.
        for (int attempt = 0; ; attempt++)
            try
            {
                if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException();
                await using FileStream file = new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.Asynchronous);
                byte[] previous = new byte[header.Length];
                int read = await file.ReadAtLeastAsync(previous, previous.Length, throwOnEndOfStream: false);
                // yyyy-MM-dd compares bytewise in date order. A complete header with a later date
                // means the file already belongs to a newer day, and these older entries are
                // dropped silently.
                if (read == header.Length && previous[^1] == 0x0A && previous.AsSpan().SequenceCompareTo(header) > 0)
                    return;
                // A different or missing header, or a write that would pass 4 MiB, truncates the
                // file and starts it with this date. An overflowing day therefore loses its
                // earlier lines.
                if (!previous.AsSpan().SequenceEqual(header) || file.Length + bytes.Length > FileLimit)
                {
                    file.SetLength(0);
                    file.Position = 0;
                    await file.WriteAsync(header);
                }
                file.Position = file.Length;
                await file.WriteAsync(bytes);
                return;
            }
            catch (IOException) when (attempt < 2)
            {
                await Task.Delay(60 * (attempt + 1));
            }
    }

    /// <summary>
    /// Receives each request's timing record and turns it into an "http" entry, plus "pascal"
    /// entries when an interpreter profile is attached.
    /// </summary>
    internal sealed class Capture : IOperationTimingSink
    {
        private readonly DeveloperLogCapture owner;
        internal readonly Guid Id;
        internal readonly DeveloperAccessState Grant;
        internal readonly DateTimeOffset Started;
        internal readonly Queue<DeveloperLogEntry> Entries = new();
        /// <summary>
        /// Until is a TickCount64 deadline, written with Volatile because Active reads it outside
        /// the lock; Sequence and Evicted change only under _gate.
        /// </summary>
        internal long Until;
        internal long Sequence;
        internal long Evicted;
        internal bool ToDisk;
        public Capture(DeveloperLogCapture owner, Guid id, DeveloperAccessState grant)
        {
            this.owner = owner;
            Id = id;
            Grant = grant;
            Started = DateTimeOffset.UtcNow;
        }
        public bool Enabled => ReferenceEquals(owner.Active, this);
        public void Record(TimingEntry entry)
        {
            if (!Enabled)
                return;
            // At most 12 stages are listed.
            string stages = string.Join(" · ", entry.Stages.Take(12).Select(stage => FormattableString.Invariant($"{stage.Name} ×{stage.Count} {stage.TotalMs:0.##} ms")));
            string detail = FormattableString.Invariant($"HTTP {entry.Status} · {entry.TotalMs:0.##} ms") + (entry.FormKey is null ? "" : " · " + entry.FormKey) + (entry.TraceId is null ? "" : " · " + entry.TraceId) + (stages.Length == 0 ? "" : " · " + stages);
            owner.Record(this, "http", entry.Operation, detail);
            if (entry.Pascal is { } profile)
            {
                // Routine timings and host-adapter timings go into separate entries.
                RecordPascal(entry, profile, false);
                RecordPascal(entry, profile, true);
            }
        }
        private void RecordPascal(TimingEntry entry, PascalTimingProfile profile, bool isHost)
        {
            // Sorted by self time, then total time; only the top 5 are listed, with a note of how
            // many there were.
            var clusters = profile.Timings.Where(timing => timing.Key.IsHost == isHost).OrderByDescending(timing => timing.SelfMs).ThenByDescending(timing => timing.TotalMs).ToArray();
            int outsideLimit = isHost ? profile.UntrackedHostCalls : profile.UntrackedRoutineCalls;
            if (clusters.Length == 0 && outsideLimit == 0)
                return;
            List<string> parts = [];
            if (entry.FormKey is not null) parts.Add(Limit(entry.FormKey, 80));
            if (entry.TraceId is not null) parts.Add(entry.TraceId);
            if (clusters.Length > 5) parts.Add($"Najwolniejsze {5} z {clusters.Length}");
            if (outsideLimit > 0) parts.Add($"Wywołania poza limitem pomiaru: {outsideLimit}");
            foreach (var timing in clusters.Take(5))
            {
                string name = timing.Key.UnitOrType is { Length: > 0 } unit ? unit + "." + timing.Key.Name : timing.Key.Name;
                string line = timing.Key.Line > 0 ? $" (wiersz {timing.Key.Line})" : "", interrupted = timing.Interrupted > 0 ? $" · przerwane {timing.Interrupted}" : "";
                parts.Add(FormattableString.Invariant($"{Limit(name, 70)}{line} ×{timing.Count} · własny {timing.SelfMs:0.##} ms · łącznie {timing.TotalMs:0.##} ms · maks. {timing.MaxMs:0.##} ms{interrupted}"));
            }
            string operation = (isHost ? "Adaptery EXE" : "Funkcje") + " · " + entry.Operation;
            owner.Record(this, "pascal", operation, string.Join(" | ", parts));
        }
    }
}
