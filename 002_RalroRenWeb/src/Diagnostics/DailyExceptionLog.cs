/*
 * Records every exception raised anywhere in the process at the moment it is first thrown, formats
 * it as a text entry and appends it to a per-day file in a chosen directory. Start hands out
 * disposable handles that share one reference-counted Sink per normalized directory, and it hooks
 * the AppDomain events when the first sink appears; Dispose unhooks them after the last sink is
 * removed. Thrown picks the sink of the ambient Bind scope, or else the first open sink in
 * _targets, where preferred sinks come first. Capture then queues the entry without blocking. One
 * background loop per sink drains the bounded queue in batches, and queue overflow and write
 * failures are counted and reported in the next file append.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Channels;

namespace RalroRen.Web.Diagnostics
{
    /// <summary>
    /// Kopia każdego wyjątku utworzonego w procesie, zapisywana przy pierwszej propagacji (FirstChance),
    /// zanim wyjątek zostanie obsłużony. Jeden wątek tła zapisuje kolejkę do pliku dziennego.
    /// </summary>
    public sealed class DailyExceptionLog : IDisposable
    {
        /// <summary>
        /// Serializes changes to Sinks, the reference counts, _targets and the event subscriptions.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Keys are full paths, and on Windows they compare case-insensitively, so "C:\Logs" and
        /// "c:\logs" share one sink.
        /// </summary>
        private static readonly Dictionary<string, Sink> Sinks = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        /// <summary>
        /// Snapshot that the event handlers read without locking; it is only ever replaced as a
        /// whole under Gate with Volatile.Write, never changed in place.
        /// </summary>
        private static Sink[] _targets = Array.Empty<Sink>();
        /// <summary>
        /// Formatting an entry can itself throw, which raises FirstChanceException again on the
        /// same thread; this per-thread flag makes that nested call return at once.
        /// </summary>
        [ThreadStatic] private static bool _inside;
        /// <summary>
        /// Null when the directory could not be normalized; every instance member is then a no-op.
        /// </summary>
        private readonly Sink? _sink;
        private readonly bool _preferred;
        private int _disposed;

        private DailyExceptionLog(Sink? sink, bool preferred)
        {
            _sink = sink;
            _preferred = preferred;
        }

        /// <summary>
        /// An invalid path returns a handle without a sink instead of throwing, so Status shows the
        /// problem. Calls with the same normalized path share one sink, and each returned handle
        /// must be disposed exactly once.
        /// </summary>
        public static DailyExceptionLog Start(
            string directory,
            bool processDefault = false,
            TimeProvider? clock = null,
            int queueCapacity = 4096)
        {
            string normalized;
            try { normalized = Path.GetFullPath(directory); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            { return new DailyExceptionLog(null, false); }

            lock (Gate)
            {
                if (!Sinks.TryGetValue(normalized, out Sink? sink))
                {
                    sink = new Sink(normalized, clock ?? TimeProvider.System, queueCapacity);
                    Sinks.Add(normalized, sink);
                }
                sink.References++;
                // Counts the processDefault handles; while the count is nonzero, this sink sorts
                // to the front of _targets and receives exceptions raised outside any Bind scope.
                if (processDefault) sink.Preferred++;
                // _targets still holds the previous array here, so the handlers are subscribed
                // only on the transition from zero sinks to one.
                if (_targets.Length == 0)
                {
                    AppDomain.CurrentDomain.FirstChanceException += Thrown;
                    AppDomain.CurrentDomain.ProcessExit += Exiting;
                    AppDomain.CurrentDomain.UnhandledException += Unhandled;
                }
                Volatile.Write(ref _targets, Sinks.Values.OrderByDescending(static s => s.Preferred > 0).ToArray());
                return new DailyExceptionLog(sink, processDefault);
            }
        }

        /// <summary>
        /// Rejestruje operację na czas scope. Nakładające się zakresy przywracają
        /// poprzedni wpis przez AsyncLocal, więc połączenia MCP i HTTP nie nadpisują się.
        /// </summary>
        public IDisposable Bind(string operation) => Bind(() => operation);

        /// <summary>
        /// Leniwy wariant: opis operacji jest wyliczany dopiero wtedy, gdy wystąpi wyjątek.
        /// </summary>
        public IDisposable Bind(Func<string> operation)
        {
            // The scope seen at entry is kept for Restore. A sinkless handle leaves Ambient
            // unchanged but still returns a Restore, so callers can dispose uniformly.
            ScopeState? previous = Ambient.Value;
            if (_sink is not null) Ambient.Value = new ScopeState(_sink, operation);
            return new Restore(previous);
        }

        /// <summary>
        /// A handle without a sink reports zero counters and a fixed invalid-directory message.
        /// </summary>
        public DailyExceptionStatus Status => _sink?.Status
            ?? new DailyExceptionStatus(0, 0, 0, 0, "Nieprawidłowy ErrorDirectory");

        /// <summary>Czeka do zakończenia zapisu wpisów zakolejkowanych wcześniej; używane w testach i zamykaniu.</summary>
        public Task FlushAsync(CancellationToken cancellation = default) => _sink?.FlushAsync(cancellation) ?? Task.CompletedTask;

        private static void Thrown(object? sender, FirstChanceExceptionEventArgs args)
        {
            // Suppressed is set inside the writer loop's flow, so exceptions raised while writing
            // files are not fed back into the queue.
            if (_inside || Suppressed.Value) return;
            _inside = true;
            try
            {
                ScopeState? ambient = Ambient.Value;
                Sink? sink = ambient?.Sink;
                // Falls back when there is no scope or the scope's sink is stopped. If every sink
                // is closed, the exception is simply not recorded.
                if (sink is null || sink.Closed) sink = Volatile.Read(ref _targets).FirstOrDefault(static s => !s.Closed);
                // Any failure while logging is swallowed, so the handler never disturbs the
                // exception already in flight.
                sink?.Capture(args.Exception, ambient?.Operation);
            }
            catch { }
            finally { _inside = false; }
        }

        private static void Exiting(object? sender, EventArgs args)
        {
            // Each Stop can wait up to 5 seconds for that sink's queue to drain.
            foreach (Sink sink in Volatile.Read(ref _targets)) sink.Stop();
        }

        private static void Unhandled(object sender, UnhandledExceptionEventArgs args)
        {
            // Only a terminating unhandled exception forces shutdown; otherwise ProcessExit does
            // it later.
            if (args.IsTerminating) Exiting(sender, args);
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, and a sinkless handle has nothing to release.
            if (Interlocked.Exchange(ref _disposed, 1) != 0 || _sink is null) return;
            bool stop;
            lock (Gate)
            {
                if (_preferred) _sink.Preferred--;
                // Dropping the last handle for a directory removes its sink. Stop runs after Gate
                // is released, so its wait does not block other Start or Dispose calls.
                stop = --_sink.References == 0;
                if (stop) Sinks.Remove(_sink.Directory);
                Volatile.Write(ref _targets, Sinks.Values.OrderByDescending(static s => s.Preferred > 0).ToArray());
                // Handlers are removed once no sink remains; a later Start subscribes them again.
                if (_targets.Length == 0)
                {
                    AppDomain.CurrentDomain.FirstChanceException -= Thrown;
                    AppDomain.CurrentDomain.ProcessExit -= Exiting;
                    AppDomain.CurrentDomain.UnhandledException -= Unhandled;
                }
            }
            if (stop) _sink.Stop();
        }

        private sealed record ScopeState(Sink Sink, Func<string> Operation);

        /// <summary>
        /// Dispose reinstates the scope that was current when its Bind ran, whatever is current
        /// now, so nested scopes are unwound in reverse order.
        /// </summary>
        private sealed class Restore : IDisposable
        {
            private readonly ScopeState? _previous;
            public Restore(ScopeState? previous) { _previous = previous; }
            public void Dispose() { Ambient.Value = _previous; }
        }

        /// <summary>
        /// AsyncLocal lets a scope follow the awaits of the flow that bound it, while values set in
        /// child flows do not leak back to the parent.
        /// </summary>
        private static readonly AsyncLocal<ScopeState?> Ambient = new();
        private static readonly AsyncLocal<bool> Suppressed = new();

        /// <summary>
        /// Day is fixed at capture time, so an entry queued before midnight still goes to that
        /// day's file.
        /// </summary>
        private sealed record Entry(string Day, string Text);
        /// <summary>
        /// A Work item is either an entry, or a flush barrier with a null Entry and a set Barrier.
        /// </summary>
        private sealed record Work(Entry? Entry, TaskCompletionSource? Barrier = null);

        private sealed class Sink
        {
            internal readonly string Directory;
            /// <summary>
            /// References and Preferred are changed only under Gate.
            /// </summary>
            internal int References;
            internal int Preferred;
            private readonly TimeProvider _clock;
            private readonly Channel<Work> _queue;
            private readonly Task _writer;
            /// <summary>
            /// The counters use Interlocked, because Capture runs on any throwing thread while the
            /// writer loop runs on the pool.
            /// </summary>
            private long _sequence;
            private long _queued;
            private long _written;
            private long _dropped;
            /// <summary>
            /// _dropped is cumulative for Status; _lost counts only the drops not yet reported in a
            /// file and is reset by Append.
            /// </summary>
            private long _lost;
            private long _failures;
            private string? _lastError;
            private int _closed;

            internal bool Closed => Volatile.Read(ref _closed) != 0;

            internal DailyExceptionStatus Status => new(Interlocked.Read(ref _queued), Interlocked.Read(ref _written),
                Interlocked.Read(ref _dropped), Interlocked.Read(ref _failures), Volatile.Read(ref _lastError));

            internal Sink(string directory, TimeProvider clock, int capacity)
            {
                Directory = directory;
                _clock = clock;
                // The capacity is clamped, so 0 becomes 4 and 100000 becomes 16384. With Wait
                // mode, TryWrite returns false when the queue is full, so Capture never blocks,
                // while FlushAsync's WriteAsync waits for space.
                _queue = Channel.CreateBounded<Work>(new BoundedChannelOptions(Math.Clamp(capacity, 4, 16384))
                {
                    SingleReader = true,
                    FullMode = BoundedChannelFullMode.Wait,
                    AllowSynchronousContinuations = false
                });
                // With flow suppressed, the writer task does not inherit the creator's AsyncLocal
                // values such as Ambient. The check is needed because SuppressFlow throws when
                // flow is already suppressed.
                if (ExecutionContext.IsFlowSuppressed()) _writer = Task.Run(WriteLoop);
                else using (ExecutionContext.SuppressFlow()) _writer = Task.Run(WriteLoop);
            }

            internal void Capture(Exception error, Func<string>? operation)
            {
                if (Closed) return;
                DateTimeOffset now = _clock.GetLocalNow();
                StringBuilder text = new(4096);
                // The per-sink sequence number orders entries from concurrent threads and makes
                // gaps visible.
                text.Append('[').Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
                    .Append("] PID=").Append(Environment.ProcessId).Append(" thread=").Append(Environment.CurrentManagedThreadId)
                    .Append(" #").Append(Interlocked.Increment(ref _sequence)).AppendLine(" FirstChance (przed obsługą wyjątku)");
                text.Append("Typ: ").AppendLine(error.GetType().FullName);
                // Only these recognized types contribute codes or messages, cut to the given
                // lengths; for any other type the message is replaced by a fixed notice.
                if (error is Database.ApiException api)
                {
                    text.Append("Kod: ").Append(ErrorRedaction.Identifier(api.Code, 100))
                        .Append(" HTTP=").AppendLine(api.StatusCode.ToString(CultureInfo.InvariantCulture));
                    text.Append("Komunikat: ").AppendLine(ErrorRedaction.Text(api.Message, 1800));
                    if (api.PascalLocation is not null) text.AppendLine(PascalErrorDescription.Summary(api));
                }
                else if (error is Pascal.PascalRuntimeException php) text.AppendLine(PascalErrorDescription.Summary(php.Diagnostics));
                else if (error is MySqlConnector.MySqlException sql)
                    text.Append("SQL kod: ").Append(sql.Number).Append(" SQLSTATE=").AppendLine(ErrorRedaction.Identifier(sql.SqlState, 8));
                else text.AppendLine("Komunikat: treść dowolnego wyjątku pominięta; sprawdź typ i stos.");

                // Takes the runtime exception's diagnostic list, or the single location of an API
                // exception; at most 10 are printed.
                IReadOnlyList<Pascal.PascalDiagnostic> diagnostics = error is Pascal.PascalRuntimeException runtime ? runtime.Diagnostics
                    : error is Database.ApiException api2 && api2.PascalLocation is not null ? new[] { api2.PascalLocation }
                    : Array.Empty<Pascal.PascalDiagnostic>();
                foreach (ErrorSourceDiagnostic diagnostic in diagnostics.Take(10).Select(PascalErrorDescription.Diagnostic))
                    text.Append("PAS: ").Append(diagnostic.SourcePath).Append(':')
                        .Append(diagnostic.Line).Append(':').Append(diagnostic.Column)
                        .Append(" · ").Append(diagnostic.Code).Append(" · ").AppendLine(diagnostic.Message);
                // Uses the first non-null of the API exception's XmlSource, the runtime
                // exception's context if it is an XML definition, or the ambient XML context.
                XmlDefinitionDiagnostic? xml = (error as Database.ApiException)?.XmlSource
                    ?? (error as Pascal.PascalRuntimeException)?.SourceContext as XmlDefinitionDiagnostic
                    ?? XmlDiagnosticContext.Current;
                foreach (string line in XmlDiagnosticContext.Lines(xml)) text.AppendLine(line);
                if (operation is not null)
                {
                    // The lazy operation text from Bind is computed only here; if it throws, a
                    // placeholder line is written instead.
                    try { text.Append("Operacja: ").AppendLine(ErrorRedaction.Route(operation())); }
                    catch { text.AppendLine("[kontekst operacji niedostępny]"); }
                }
                ErrorUiContext? ui = ErrorUiContext.Clean(ErrorUiContext.Current);
                if (ui is not null)
                    text.Append("Kontekst: ").Append(ui.Module).Append('/').Append(ui.Menu).Append('/').Append(ui.Item)
                        .Append(" formularz=").Append(ui.FormKey).Append(" kontrolka=").AppendLine(ui.Control);
                Activity? activity = Activity.Current;
                if (activity is not null) text.Append("Trace: ").AppendLine(activity.TraceId.ToString());

                StackFrame[] frames = new StackTrace(error, true).GetFrames() ?? Array.Empty<StackFrame>();
                foreach (StackFrame frame in frames.Take(24))
                {
                    MethodBase? method = frame.GetMethod();
                    // Frames whose method cannot be resolved are skipped without a line.
                    if (method is null) continue;
                    text.Append("  at ").Append(ErrorRedaction.Method(method));
                    string? path = ErrorRedaction.LocalPath(frame.GetFileName());
                    if (path is not null) text.Append(" in ").Append(path).Append(':').Append(frame.GetFileLineNumber());
                    text.AppendLine();
                }
                if (frames.Length > 24) text.AppendLine("  ... dalszy stos pominięty (limit 24 ramek)");
                text.AppendLine();

                string result = text.ToString();
                // A 20000-character entry keeps its first 16000 characters plus a truncation
                // notice.
                if (result.Length > 16000) result = result[..16000] + "\n[obcięto wpis do 16000 znaków]\n";
                var work = new Work(new Entry(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), result), null);
                // TryWrite fails when the queue is full or already completed; the entry is then
                // only counted.
                if (_queue.Writer.TryWrite(work)) Interlocked.Increment(ref _queued);
                else Lost(1);
            }

            private void Lost(int count)
            {
                Interlocked.Add(ref _dropped, count);
                Interlocked.Add(ref _lost, count);
            }

            internal async Task FlushAsync(CancellationToken cancellation)
            {
                if (Closed) return;
                // Continuations run asynchronously, so a waiting caller does not resume inline on
                // the writer loop when the barrier is set.
                var barrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The barrier travels through the same queue, so it completes only after every
                // earlier entry has been written or counted as failed.
                await _queue.Writer.WriteAsync(new Work(null, barrier), cancellation);
                await barrier.Task.WaitAsync(cancellation);
            }

            private async Task WriteLoop()
            {
                // Set in the writer's own flow, which carries no caller context, so exceptions
                // from its file I/O are ignored by Thrown.
                Suppressed.Value = true;
                // The loop ends once Stop completes the writer and the queue is empty.
                await foreach (Work first in _queue.Reader.ReadAllAsync())
                {
                    // Takes whatever is ready, up to 128 items, without waiting; for example, 300
                    // queued items give a first batch of 128.
                    List<Work> batch = new(128) { first };
                    while (batch.Count < 128 && _queue.Reader.TryRead(out Work? next)) batch.Add(next);
                    // Entries are grouped by day, so a batch spanning midnight makes one append to
                    // each of the two files.
                    foreach (var day in batch.Where(static w => w.Entry is not null).GroupBy(static w => w.Entry!.Day))
                        await Append(day.Key, day.Select(static w => w.Entry!).ToArray());
                    // A batch holding only barriers still writes any pending loss notice to
                    // today's file before releasing them; a batch with entries has already
                    // reported it in its first Append.
                    if (Interlocked.Read(ref _lost) > 0 && batch.All(static w => w.Entry is null))
                        await Append(_clock.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Array.Empty<Entry>());
                    // Barriers are released only after this batch's appends have finished.
                    foreach (Work work in batch) work.Barrier?.TrySetResult();
                }
                // Reports drops that happened after the last write.
                if (Interlocked.Read(ref _lost) > 0)
                    await Append(_clock.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Array.Empty<Entry>());
            }

            private async Task Append(string day, IReadOnlyList<Entry> entries)
            {
                string path = Path.Combine(Directory, "log-" + day + ".txt");
                // The pending count is taken and reset atomically; if the write fails, Lost adds
                // it back together with the entries.
                long pending = Interlocked.Exchange(ref _lost, 0);
                StringBuilder text = new();
                if (pending > 0)
                    text.Append('[').Append(_clock.GetLocalNow().ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
                        .Append("] DailyExceptionLog: utracono szczegóły kol=").Append(pending).AppendLine();
                foreach (Entry entry in entries) text.Append(entry.Text);
                try
                {
                    // The folder may not exist yet on a fresh profile (the error journal makes it
                    // only with its first incident), so it is created before the first append.
                    System.IO.Directory.CreateDirectory(Directory);
                    // Append mode with ReadWrite sharing lets other writers and readers keep the
                    // file open at the same time.
                    await using FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096,
                        FileOptions.Asynchronous | FileOptions.SequentialScan);
                    // UTF-8 without a BOM, so appending to an existing file never inserts a BOM
                    // mid-file.
                    byte[] bytes = new UTF8Encoding(false).GetBytes(text.ToString());
                    await stream.WriteAsync(bytes);
                    await stream.FlushAsync();
                    Interlocked.Add(ref _written, entries.Count);
                }
                catch (Exception ex)
                {
                    // Both the entries and the re-counted loss return to _lost, so the next
                    // successful Append reports them; Math.Min keeps the cast from overflowing.
                    Lost(entries.Count + (int)Math.Min(int.MaxValue, pending));
                    Interlocked.Increment(ref _failures);
                    // Only the exception type name is kept for Status.
                    Volatile.Write(ref _lastError, ex.GetType().Name);
                }
            }

            internal void Stop()
            {
                // Only the first call proceeds: it completes the queue so Capture and FlushAsync
                // stop, then waits up to 5 seconds for the writer to drain. A timeout is traced,
                // and a faulted writer's exception is swallowed.
                if (Interlocked.Exchange(ref _closed, 1) != 0) return;
                _queue.Writer.TryComplete();
                try { if (!_writer.Wait(TimeSpan.FromSeconds(5))) Trace.TraceError("Daily exception log: shutdown flush timed out."); }
                catch { }
            }
        }
    }
}
