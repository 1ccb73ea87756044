/*
 * Records slow database commands and other timed operations to daily log files without blocking
 * the code being measured. An ActivityListener on the MySqlConnector source turns each Execute
 * activity that runs longer than the threshold into an entry. Entries go into a bounded channel,
 * which the background loop drains in batches of up to 64 and writes out by category and local
 * date. Counters and per-group latency histograms are shared between writers and readers through
 * Interlocked, and Status reports them. Shutdown disposes the listener and completes the channel
 * before the last entries are drained.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Tools;
using Microsoft.Extensions.Hosting;

namespace RalroRen.Web.Diagnostics;

public sealed partial class OperationTimings : BackgroundService, IOperationTimingSink
{
    /// <summary>
    /// With no LocalPreferences the file preference counts as on, so only configuration or Turbo
    /// mode decides whether logging is enabled.
    /// </summary>
    public bool Enabled => _configured && (_preferences?.Current.LogToFile ?? true);
    public double ThresholdMs { get; }
    private sealed record Queued(DateTimeOffset AtUtc, string Category, object Entry);
    private sealed record Header(string Kind, DateOnly Date, string TimeZone);
    /// <summary>
    /// Holds 512 entries. TryWrite never waits even in Wait mode, so a full queue makes Enqueue
    /// drop the entry and count it rather than stall the caller.
    /// </summary>
    private readonly System.Threading.Channels.Channel<Queued> _queue = System.Threading.Channels.Channel.CreateBounded<Queued>(new System.Threading.Channels.BoundedChannelOptions(512) { SingleReader = true, FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait });
    private readonly string _directory;
    /// <summary>
    /// Entry times are converted to this zone to choose the date of the day file.
    /// </summary>
    private readonly TimeZoneInfo _zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");
    private readonly ActivityListener _sqlListener;
    private static readonly int[] LatencyBoundsMs = [25, 50, 100, 200, 400, 800, 1600, 3200, 6400, 12800, 30000, 60000];
    /// <summary>
    /// Each group has three rows of counts, which Status reports as Server, Network and User. Each
    /// row has one slot per bound plus one more, so 12 bounds give 13 counts.
    /// </summary>
    private readonly Dictionary<string, long[][]> _latencies = new[] { "login", "forms", "navigation", "backup", "rag", "mcp", "startup", "form.open-client", "form.child-client", "form.page-client", "form.save-client", "list.load-client", "list.refresh-after-save" }.ToDictionary(name => name, _ => new[] { new long[LatencyBoundsMs.Length + 1], new long[LatencyBoundsMs.Length + 1], new long[LatencyBoundsMs.Length + 1] }, StringComparer.Ordinal);
    private static readonly string[] Days = ["niedziela", "poniedzialek", "wtorek", "sroda", "czwartek", "piatek", "sobota"];
    private readonly long _maximumFileBytes; private long _dropped, _written, _failures, _stale, _sizeRotations;
    private readonly bool _configured; private readonly LocalPreferences? _preferences;
    public OperationTimings(IConfiguration configuration, LegacyRuntimeMode mode, IHostEnvironment? environment = null, LocalPreferences? preferences = null)
    {
        _preferences = preferences;
        // Logging is on by default and Turbo mode forces it on even when the setting is false.
        _configured = configuration.GetValue("PerformanceLogging", true) || mode.Turbo;
        ThresholdMs = configuration.GetValue("SlowLogThresholdMs", 100d);
        if (!double.IsFinite(ThresholdMs) || ThresholdMs < 0) throw new ArgumentException("SlowLogThresholdMs must be finite and non-negative.");
        var directory = configuration["SlowLogDirectory"] ?? configuration["PerformanceDirectory"] ?? "slowlogs";
        // A relative directory resolves under LogRoot. A rooted path is kept as it is.
        _directory = Path.GetFullPath(directory, LogRoot(environment));
        // Out-of-range sizes are pulled to the limits: 1000 becomes 4096 and 2 GiB becomes 1 GiB.
        _maximumFileBytes = Math.Clamp(configuration.GetValue("SlowLogMaxFileBytes", 32L * 1024 * 1024), 4096, 1024L * 1024 * 1024);
        _sqlListener = new ActivityListener
        {
            ShouldListenTo = source => _configured && source.Name == "MySqlConnector",
            Sample = (ref options) => Enabled && options.Name == "Execute" ? ActivitySamplingResult.AllData : ActivitySamplingResult.None,
            SampleUsingParentId = (ref options) => Enabled && options.Name == "Execute" ? ActivitySamplingResult.AllData : ActivitySamplingResult.None,
            ActivityStopped = RecordSql
        };
        ActivitySource.AddActivityListener(_sqlListener);
    }
    public object Status()
    {
        // Each counter is read through Interlocked, so the values are a set of separate reads, not
        // one atomic snapshot.
        return new { Enabled, Directory = _directory, ThresholdMs, TimeZone = _zone.Id, MaximumFileBytes = _maximumFileBytes, Written = Interlocked.Read(ref _written), Dropped = Interlocked.Read(ref _dropped), Failures = Interlocked.Read(ref _failures), Stale = Interlocked.Read(ref _stale), SizeRotations = Interlocked.Read(ref _sizeRotations), QueueDepth = _queue.Reader.Count, LatencyBucketsMs = LatencyBoundsMs, Latencies = _latencies.ToDictionary(pair => pair.Key, pair => new { Server = CopyCounts(pair.Value[0]), Network = CopyCounts(pair.Value[1]), User = CopyCounts(pair.Value[2]) }) };
    }
    private static long[] CopyCounts(long[] counts) { var copy = new long[counts.Length]; for (var i = 0; i < copy.Length; i++) copy[i] = Interlocked.Read(ref counts[i]); return copy; }
    /// <summary>
    /// Maps an operation name to a histogram key, or returns null. For example, "GET /api/forms/12"
    /// has its first space at index 3, leaving the route "/api/forms/12", which maps to "forms". A
    /// name with no space maps to null.
    /// </summary>
    private static string? LatencyGroup(string operation)
    {
        if (operation is "form.open-client" or "form.child-client" or "form.page-client" or "form.save-client" or "list.load-client" or "list.refresh-after-save") return operation;
        if (operation == "POST /api/login") return "login";
        if (operation == "GET /api/bootstrap") return "startup";
        var start = operation.IndexOf(' '); if (start < 0) return null;
        var route = operation.AsSpan(start + 1);
        if (route.StartsWith("/api/forms", StringComparison.Ordinal)) return "forms";
        if (route.StartsWith("/api/navigation", StringComparison.Ordinal)) return "navigation";
        if (route.StartsWith("/api/backup", StringComparison.Ordinal)) return "backup";
        if (route.StartsWith("/api/rag", StringComparison.Ordinal)) return "rag";
        return route.StartsWith("/mcp", StringComparison.Ordinal) || route.StartsWith("/api/mcp", StringComparison.Ordinal) ? "mcp" : null;
    }
    /// <summary>
    /// TryWrite also fails once the writer is completed, so entries arriving during shutdown are
    /// counted as dropped.
    /// </summary>
    private void Enqueue(Queued entry) { if (!_queue.Writer.TryWrite(entry)) Interlocked.Increment(ref _dropped); }
    private void RecordSql(Activity activity)
    {
        // A command that takes exactly the threshold is not logged. Only longer ones are.
        var duration = activity.Duration.TotalMilliseconds; if (!Enabled || activity.OperationName != "Execute" || duration <= ThresholdMs) return;
        // Returns the first non-empty value among the given tag names, so newer and older tag
        // names are both accepted, and returns "" when none has a value.
        string? Tag(params string[] names) => names.Select(name => Convert.ToString(activity.GetTagItem(name), System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? "";
        // The entry time is start plus duration, which is when the command finished. The SQL text
        // is redacted before it is queued.
        var entry = new SlowSqlEntry(new DateTimeOffset(activity.StartTimeUtc).Add(activity.Duration), "sql.execute", Tag("db.namespace", "db.name"), SlowSqlText.Redact(Tag("db.query.text", "db.statement")), duration, activity.Status == ActivityStatusCode.Error ? "error" : "completed", Tag("db.response.status_code", "error.type") is { Length: > 0 } code ? code : null, activity.TraceId.ToString());
        Enqueue(new Queued(entry.AtUtc, "sql", entry));
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Returns false once the writer is completed and the queue is empty, which ends the
            // loop normally.
            while (await _queue.Reader.WaitToReadAsync(stoppingToken))
            {
                // The pause lets more entries build up, so each write usually handles a larger
                // batch.
                await Task.Delay(150, stoppingToken);
                var batch = new List<Queued>(64);
                while (batch.Count < 64 && _queue.Reader.TryRead(out var entry)) batch.Add(entry);
                await Write(batch);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            _sqlListener.Dispose();
            _queue.Writer.TryComplete();
            // Drains whatever is still queued after the writer is closed, so the last entries are
            // still written.
            var batch = new List<Queued>(); while (_queue.Reader.TryRead(out var entry)) batch.Add(entry);
            await Write(batch);
        }
    }
    private async Task Write(IReadOnlyList<Queued> batch)
    {
        if (batch.Count == 0) return;
        try
        {
            Directory.CreateDirectory(_directory);
            // Walks from the log directory up to the root. A link anywhere on that path raises an
            // IOException, and the whole batch is counted as failed.
            for (var directory = new DirectoryInfo(_directory); directory is not null; directory = directory.Parent)
                if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Slow log directory link");
            // A batch that crosses local midnight splits into one group per day, written earliest
            // first.
            foreach (var group in batch.GroupBy(entry => (entry.Category, Date: DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(entry.AtUtc, _zone).DateTime))).OrderBy(group => group.Key.Date))
                await WriteDay(group.Key.Category, group.Key.Date, group.ToArray());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Interlocked.Add(ref _failures, batch.Count); }
    }
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _sqlListener.Dispose();
        _queue.Writer.TryComplete();
        await base.StopAsync(cancellationToken);
        // base.StopAsync waits for the loop, which drains the queue itself. This drain is needed
        // only when the loop never started or had already finished.
        if (ExecuteTask is null || ExecuteTask.IsCompleted)
        {
            var batch = new List<Queued>(); while (_queue.Reader.TryRead(out var entry)) batch.Add(entry);
            await Write(batch);
        }
    }
    public override void Dispose() { _sqlListener.Dispose(); base.Dispose(); }
    private static string LogRoot(IHostEnvironment? environment)
    {
        // Looks upward for the first folder that holds both Directory.Build.props and a modules
        // folder. Otherwise the content root, or the current directory, is used.
        for (var directory = new DirectoryInfo(environment?.ContentRootPath ?? Directory.GetCurrentDirectory()); directory is not null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "Directory.Build.props")) && Directory.Exists(Path.Combine(directory.FullName, "modules"))) return directory.FullName;
        return environment?.ContentRootPath ?? Directory.GetCurrentDirectory();
    }
}
