/*
 * Keeps a diagnostic trace of each fiscal device operation and stores it in memory and as JSON
 * files. TrackAsync opens a trace and puts it in an AsyncLocal slot, so the static helpers
 * (Record, Frame, Transport and the others) add events to whatever trace is current in the calling
 * async flow. When the operation ends, Save takes a snapshot, keeps it in a bounded queue of
 * recent records and writes it to disk, pruning old files from time to time. SupportEntries merges
 * finished and running traces into time-ordered log lines. The shared collections and the write
 * counter are guarded by _gate, and each trace also has its own lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using Microsoft.Extensions.Hosting;

namespace RalroRen.Web.Diagnostics;

public sealed class FiscalDiagnosticLog
{
    /// <summary>
    /// Bounds both the in-memory queue of finished records and the number of JSON files kept on
    /// disk.
    /// </summary>
    private const int FileCount = 96;
    private const int FileBytes = 262_144;
    /// <summary>
    /// A trace keeps its first 64 events plus the latest 320 (384 - 64); events in between are
    /// dropped and counted.
    /// </summary>
    private const int EventCount = 384;
    private const int FirstEvents = 64;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The slot flows with the async context, so helper calls anywhere under the tracked action
    /// reach its trace; a nested TrackAsync restores the outer trace when it finishes.
    /// </summary>
    private static readonly AsyncLocal<Trace?> Ambient = new();
    private readonly string _directory;
    private readonly object _gate;
    private readonly Queue<TraceRecord> _recent;
    private readonly HashSet<Trace> _active;
    private int _writes;
    public FiscalDiagnosticLog(IConfiguration configuration)
    {
        // An explicit diagnostics path wins; otherwise a non-empty jobs path gets a "diagnostics"
        // subfolder, else the local product log path is used.
        var path = configuration["FiscalDiagnosticsPath"]
            ?? (configuration["FiscalJobsPath"] is { Length: > 0 } jobs ? Path.Combine(jobs, "diagnostics") : ProductIdentity.LocalPath("logs", "fiscal"));
        _directory = Path.GetFullPath(path);
        _gate = new object();
        _recent = new Queue<TraceRecord>();
        _active = [];
    }
    internal DeveloperLogCapture? LiveCapture { get; init; }
    internal async Task<T> TrackAsync<T>(string operation, DevicePreferenceValue? settings, Func<Task<T>> action, Guid? job = null)
    {
        var previous = Ambient.Value;
        var live = LiveCapture?.Active;
        // Live publishing is chosen once, when the trace starts: every later Add is forwarded to
        // the capture that was active at that moment.
        var trace = new Trace(operation, live is null ? null : (name, detail) => LiveCapture!.Record(live, "fiscal", operation, name + "; " + detail));
        Ambient.Value = trace;
        try
        {
            trace.Add("start", settings is null ? "" : Settings(settings));
            if (job is { } id && id != Guid.Empty) trace.Add("job", id.ToString("N"));
            // Registered as active so SupportEntries can show it while it is still running.
            lock (_gate) _active.Add(trace);
            var result = await action();
            trace.Add("end", "result=ok");
            return result;
        }
        catch (Exception error)
        {
            trace.Add("end", "result=error " + ErrorDetails(error));
            // Only exception types and codes go into the trace; the exception itself is rethrown
            // unchanged.
            throw;
        }
        finally
        {
            Ambient.Value = previous;
            // Runs on success and on failure alike, after the slot is restored.
            Save(trace);
        }
    }
    /// <summary>
    /// Each of these helpers does nothing when no trace is current.
    /// </summary>
    internal static void Record(string action, string detail = "") => Ambient.Value?.Add(action, detail);
    internal static void Failure(string action, Exception error) => Ambient.Value?.Add(action, ErrorDetails(error));
    internal static void Identity(FiscalPrinterIdentity identity) => Ambient.Value?.Add("identity", "model=" + identity.Device + "; driver=" + identity.Driver);
    internal static void Connection(FiscalConnectionInfo info) => Ambient.Value?.Add("connection", FormattableString.Invariant($"model={info.Device}; driver={info.Driver}; vat={string.Join(",", info.VatRates.Select(value => value.ToString(CultureInfo.InvariantCulture)))}"));
    internal static void Frame(string direction, string command, ReadOnlySpan<byte> bytes, bool diagnostic = false)
    {
        var trace = Ambient.Value;
        if (trace is null) return;
        var detail = FormattableString.Invariant($"{command}; bytes={bytes.Length}");
        // A hex dump is added only for diagnostic frames or frames sent during a test receipt, and
        // covers at most 120 bytes (240 hex characters) plus an ellipsis; Add then truncates the
        // whole detail to 360 characters.
        if ((diagnostic || direction == "tx" && trace.Operation == "test_receipt") && bytes.Length > 0)
            detail += "; hex=" + Convert.ToHexString(bytes[..Math.Min(bytes.Length, 120)]) + (bytes.Length > 120 ? "…" : "");
        trace.Add(direction, detail);
    }
    internal static void Transport(string action, FiscalEndpoint endpoint)
    {
        var trace = Ambient.Value;
        if (trace is null) return;
        var detail = endpoint.ComPort is { } port ? FormattableString.Invariant($"COM{port}; 9600 8N1") : FormattableString.Invariant($"TCP; port={endpoint.Port}");
        trace.Add(action, detail);
    }
    private static string Settings(DevicePreferenceValue settings)
    {
        // This text is kept if the endpoint fails to parse with an ApiException.
        var port = "port=niepoprawny";
        try
        {
            var endpoint = FiscalEndpoint.Parse(settings.Endpoint);
            port = endpoint.ComPort is { } serial ? FormattableString.Invariant($"port=COM{serial}") : FormattableString.Invariant($"transport=TCP; port={endpoint.Port}");
        }
        catch (ApiException) { }
        var protocol = DevicePreferenceValue.IsFiscalProtocol(settings.Protocol) ? settings.Protocol : "nieustawiony";
        return FormattableString.Invariant($"protocol={protocol}; {port}; nameLength={settings.RowLength}; quantityDecimals={settings.QuantityDecimals}; autoDisconnect={settings.AutoDisconnect}");
    }
    private static string ErrorDetails(Exception error)
    {
        var parts = new List<string>(3);
        // Walks at most three levels of the exception chain, outermost first; for example, a
        // wrapper around a SocketException yields "Type; hresult=… / SocketException:code;
        // native=n".
        for (Exception? current = error; current is not null && parts.Count < 3; current = current.InnerException)
            parts.Add(current switch
            {
                ApiException api => $"{nameof(ApiException)}:{api.Code}; HTTP={api.StatusCode}",
                SocketException socket => $"{nameof(SocketException)}:{socket.SocketErrorCode}; native={socket.NativeErrorCode}",
                System.ComponentModel.Win32Exception win32 => $"{nameof(System.ComponentModel.Win32Exception)}:{win32.NativeErrorCode}",
                _ => FormattableString.Invariant($"{current.GetType().Name}; hresult=0x{current.HResult:X8}")
            });
        return string.Join(" / ", parts);
    }
    private void Save(Trace trace)
    {
        // The snapshot is taken before _gate is entered; the trace's own lock protects its events.
        var record = trace.Snapshot();
        lock (_gate)
        {
            _active.Remove(trace);
            _recent.Enqueue(record);
            while (_recent.Count > FileCount) _recent.Dequeue();
            try
            {
                Directory.CreateDirectory(_directory);
                // The name is 19 zero-padded UTC ticks, a dash and the 32-hex-digit id, so ordinal
                // name order matches start order.
                var path = Path.Combine(_directory, $"{record.Started.UtcTicks:D19}-{record.Id:N}");
                var temporary = path + ".tmp";
                try
                {
                    File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(record, Json));
                    // Writing to .tmp first and then moving means no partial .json file appears;
                    // the finally block removes a leftover .tmp if the write or the move failed.
                    File.Move(temporary, path + ".json");
                }
                finally { File.Delete(temporary); }
                // The counter is post-incremented from 0, so pruning runs on the 1st, 9th, 17th
                // and later saves.
                if (_writes++ % 8 == 0) Prune();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// The fiscal events of the last windowMs milliseconds (and not before from), finished and
    /// still running traces alike, as developer log lines in time order; at most count of them,
    /// the newest kept.
    /// </summary>
    internal DeveloperLogEntry[] SupportEntries(DateTimeOffset now, int windowMs, int count, DateTimeOffset from)
    {
        // The window starts at whichever is later, now minus windowMs or from.
        var start = now.AddMilliseconds(-windowMs) > from ? now.AddMilliseconds(-windowMs) : from;
        Trace[] active;
        List<TraceRecord> records;
        // Only the copies are made under the lock; running traces are snapshotted afterwards and
        // get an in_progress marker.
        lock (_gate) { records = [.. _recent]; active = [.. _active]; }
        records.AddRange(active.Select(trace => trace.Snapshot(inProgress: true)));
        return records
            .SelectMany(record => record.Entries.Select(entry => (At: record.Started.AddMilliseconds(entry.Ms), Record: record, Entry: entry)))
            .Where(item => item.At >= start && item.At <= now)
            .OrderBy(item => item.At)
            .TakeLast(count)
            .Select((item, index) => new DeveloperLogEntry(index, item.At, "fiscal", item.Record.Operation,
                $"trace={item.Record.Id:N}; {item.Entry.Event}: {item.Entry.Detail}"))
            .ToArray();
    }
    private IEnumerable<FileInfo> Files() => new DirectoryInfo(_directory).EnumerateFiles("*.json")
        .Where(file => file.Name.Length == 57 && file.Name[19] == '-' && !file.Attributes.HasFlag(FileAttributes.ReparsePoint))
        .OrderByDescending(file => file.Name, StringComparer.Ordinal);
    private void Prune()
    {
        var oldest = DateTime.UtcNow.AddDays(-2);
        foreach (var (file, index) in Files().Select((file, index) => (file, index)))
            if (index >= FileCount || file.LastWriteTimeUtc < oldest) file.Delete();
    }
    private static int LineBytes(DeveloperLogEntry entry)
        => Encoding.UTF8.GetByteCount(DeveloperLogCapture.Line(entry)) + 2;
    private sealed class Trace
    {
        private readonly Guid _id;
        private readonly DateTimeOffset _started;
        private readonly long _watch;
        private readonly object _sync;
        private readonly List<Entry> _first;
        private readonly Queue<Entry> _last;
        private readonly Action<string, string>? _publish;
        private int _omitted;
        public Trace(string operation, Action<string, string>? publish)
        {
            Operation = operation;
            _publish = publish;
            _id = Guid.NewGuid();
            _started = DateTimeOffset.UtcNow;
            _watch = Stopwatch.GetTimestamp();
            _sync = new();
            _first = [];
            _last = [];
        }
        internal string Operation { get; }
        internal void Add(string name, string detail)
        {
            // Keeps each detail on one line and bounded: at most 360 characters, with control
            // characters turned into spaces.
            detail = new string(detail.Take(360).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            var item = new Entry(Stopwatch.GetElapsedTime(_watch).TotalMilliseconds, name, detail);
            lock (_sync)
            {
                if (_first.Count < FirstEvents) _first.Add(item);
                else
                {
                    // Once the tail queue holds 320 events, each new event evicts the oldest one
                    // and adds one to the omitted count.
                    if (_last.Count == EventCount - FirstEvents) { _last.Dequeue(); _omitted++; }
                    _last.Enqueue(item);
                }
            }
            // Runs outside the lock, so a slow live capture does not block other writers to this
            // trace.
            _publish?.Invoke(name, $"trace={_id:N}; {detail}");
        }
        internal TraceRecord Snapshot(bool inProgress = false)
        {
            lock (_sync)
            {
                var items = new List<Entry>(_first);
                // The omitted marker sits between the head and the tail and takes the time of the
                // last head event.
                if (_omitted > 0) { var last = _first[^1]; items.Add(new Entry(last.Ms, "omitted", _omitted.ToString(CultureInfo.InvariantCulture))); }
                items.AddRange(_last);
                if (inProgress) items.Add(new Entry(Stopwatch.GetElapsedTime(_watch).TotalMilliseconds, "state", "in_progress"));
                return new TraceRecord(_id, _started, Operation, items.ToArray());
            }
        }
    }
    internal sealed record Entry(double Ms, string Event, string Detail);
    internal sealed record TraceRecord(Guid Id, DateTimeOffset Started, string Operation, Entry[] Entries);
}
