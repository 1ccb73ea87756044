using System.Diagnostics;

namespace RalroRen.Web.Diagnostics;

/// <summary>
/// Collects ordered, non-overlapping stage durations for one operation and passes
/// them to the configured timing sinks when the trace is disposed.
/// The ambient value is AsyncLocal so synchronous rendering code can include work
/// done by unchanged helper functions without passing timing objects through every
/// function signature.
/// </summary>
public sealed class OperationTrace : IDisposable
{
    private static readonly AsyncLocal<OperationTrace> Active = new();
    private static readonly AsyncLocal<PascalTimingScope> ActivePascal = new();
    private static readonly IDisposable Empty = new EmptyScope();
    // Source-provided routine identifiers are still bounded per operation.
    private const int PascalSymbolLimit = 256;
    private readonly OperationTrace _parent;
    private readonly long _start = Stopwatch.GetTimestamp();
    private readonly IOperationTimingSink _sink;
    private readonly IOperationTimingSink _additional;
    private readonly bool _bound;
    private readonly bool _profilePascal;
    private readonly Dictionary<string, TimingStage> _stages = new(StringComparer.Ordinal);
    private Dictionary<PascalTimingKey, PascalCounter> _pascalTimings;
    private int _untrackedRoutineCalls, _untrackedHostCalls;
    private string _operation;
    private string _additionalOperation;
    private bool _disposed;
    // Review-grid identity, set via Form(); stays null otherwise. Lets a timing row
    // be correlated with exact telemetry rows.
    private string _module;
    private string _formKey;
    // Data source of the query behind a review grid, set via Source(name);
    // null when not applicable.
    private string _source;

    public int Status { get; set; } = 200;

    public OperationTrace(IOperationTimingSink sink, string operation, IOperationTimingSink additional = null)
    {
        _sink = sink;
        _additional = additional;
        _operation = operation;
        // Nested traces remember the outer one so Dispose can put it back.
        _parent = Active.Value;
        // Per-routine profiling is switched on by the additional sink; its samples
        // are added to the entry recorded there.
        _profilePascal = additional?.Enabled ?? false;
        // The trace becomes ambient if either sink wants data, so Measure and Pascal scopes find
        // it even when the primary sink is off.
        _bound = sink.Enabled || _profilePascal;
        if (_bound) Active.Value = this;
    }

    /// <summary>
    /// Records the review grid's module and review key on the active request
    /// trace, so the persisted timing row can be correlated with exact telemetry.
    /// Like SetOperation it is a no-op outside an active trace.
    /// </summary>
    public static void Form(string module, string key)
    {
        var current = Active.Value;
        if (current is null) return;
        current._module = module;
        current._formKey = key;
    }

    /// <summary>Records the data source label of the query behind a review grid on the
    /// active request trace, so it persists on the timing row.</summary>
    internal static void Source(string name)
    {
        var current = Active.Value;
        if (current is not null) current._source = name;
    }

    public void SetOperation(string operation, string additionalOperation = null)
    {
        _operation = operation;
        _additionalOperation = additionalOperation;
    }

    public static IDisposable Measure(string name)
    {
        var current = Active.Value;
        // With no ambient trace a shared no-op scope is returned, so callers can always use a
        // using block.
        return current is null ? Empty : new Stage(current, name);
    }

    internal static IDisposable MeasureDeveloper(string category, string name)
    {
        var trace = Active.Value;
        if (trace?._additional?.Enabled != true) return Empty;
        // Prefix developer stages distinctly so lifecycle bookkeeping cannot be
        // mistaken for a user-meaningful workflow stage.
        return new Stage(trace, category + '.' + name);
    }

    internal static PascalTimingScope MeasurePascalRoutine(string unit, string routine, int line)
    {
        var trace = Active.Value;
        // Returns null when profiling is off; callers must handle a null scope.
        if (trace is null || !trace._profilePascal) return null;
        // The key is the original Pascal identity: never camelize or reinterpret
        // generated/user-supplied routine names.
        return new PascalTimingScope(trace, new PascalTimingKey(false, unit, routine, line));
    }

    internal static PascalTimingScope MeasurePascalHostCall(string name, string type = null)
    {
        var trace = Active.Value;
        if (trace is null || !trace._profilePascal) return null;
        // Host calls carry line 0 and the host flag, so they never share a key with a routine.
        return new PascalTimingScope(trace, new PascalTimingKey(true, type, name, 0));
    }

    private void RecordPascal(PascalTimingKey key, long elapsed, long self, bool completed)
    {
        // Locks the same dictionary as stage recording and Dispose, so Pascal samples, stages and
        // the final snapshot never interleave.
        lock (_stages)
        {
            _pascalTimings ??= [];
            // Once 256 distinct keys exist, a new key is not stored but counted as untracked;
            // calls for keys already present keep accumulating, so a 257th routine shows only in
            // the untracked totals.
            if (!_pascalTimings.TryGetValue(key, out var counter) && _pascalTimings.Count >= PascalSymbolLimit)
            {
                if (key.IsHost) _untrackedHostCalls++; else _untrackedRoutineCalls++;
                return;
            }
            // A missing key leaves counter at its default, so the first sample starts from zero:
            // Count 1, Max equal to elapsed.
            _pascalTimings[key] = new PascalCounter(
                counter.Count + 1,
                counter.Interrupted + (completed ? 0 : 1),
                counter.TotalTicks + elapsed,
                counter.SelfTicks + self,
                Math.Max(counter.MaxTicks, elapsed));
        }
    }

    private PascalTimingProfile PascalProfile() =>
        _pascalTimings is null
            ? null
            : new PascalTimingProfile(
                _pascalTimings.Select(pair => new PascalTiming(
                    pair.Key,
                    pair.Value.Count,
                    pair.Value.Interrupted,
                    Stopwatch.GetElapsedTime(0, pair.Value.TotalTicks).TotalMilliseconds,
                    Stopwatch.GetElapsedTime(0, pair.Value.SelfTicks).TotalMilliseconds,
                    Stopwatch.GetElapsedTime(0, pair.Value.MaxTicks).TotalMilliseconds)).ToArray(),
                _untrackedRoutineCalls,
                _untrackedHostCalls);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // An unbound trace never became ambient, so there is nothing to restore or record.
        if (!_bound) return;
        // Restores the outer trace even when nothing is recorded, so a nested trace never leaves
        // itself ambient.
        Active.Value = _parent;
        // The sinks' Enabled flags are read again here, so a sink switched off during the request
        // is skipped even though the trace was bound.
        if (!_sink.Enabled && _additional?.Enabled != true) return;
        lock (_stages)
        {
            var entry = new TimingEntry(DateTimeOffset.UtcNow, _operation, Status,
                Stopwatch.GetElapsedTime(_start).TotalMilliseconds,
                [.. _stages.Values.OrderByDescending(stage => stage.TotalMs)],
                Activity.Current?.TraceId.ToString()) { Module = _module, FormKey = _formKey, Source = _source };
            if (_sink.Enabled) _sink.Record(entry);
            if (_additional?.Enabled == true)
                _additional.Record(entry with { Operation = _additionalOperation ?? entry.Operation, Pascal = PascalProfile() });
        }
    }

    internal sealed class PascalTimingScope : IDisposable
    {
        private readonly OperationTrace _owner;
        private readonly PascalTimingKey _key;
        private readonly PascalTimingScope _parent;
        private readonly long _started;
        // Child routines complete before their parent. Interlocked keeps the
        // accumulator thread-safe.
        private long _childTicks;
        private bool _completed, _disposed;

        internal PascalTimingScope(OperationTrace owner, PascalTimingKey key)
        {
            _owner = owner; _key = key;
            _parent = ActivePascal.Value;
            ActivePascal.Value = this;
            _started = Stopwatch.GetTimestamp();
        }

        internal void Complete() => _completed = true;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            long elapsed = Stopwatch.GetTimestamp() - _started;
            // Restoring the previous scope before recording keeps the next sibling from being
            // attributed to this scope as its parent.
            ActivePascal.Value = _parent;
            // Only a parent of the same trace gets this time subtracted from its self time; a
            // scope left over from an outer trace is restored but not charged.
            if (_parent is not null && ReferenceEquals(_parent._owner, _owner))
                Interlocked.Add(ref _parent._childTicks, elapsed);
            // Pascal exceptions and exits can unwind past the natural end; such a
            // sample is counted as Interrupted.
            _owner.RecordPascal(_key, elapsed, Math.Max(0, elapsed - Interlocked.Read(ref _childTicks)), _completed);
        }
    }
    private readonly record struct PascalCounter(int Count, int Interrupted, long TotalTicks, long SelfTicks, long MaxTicks);
    private sealed class EmptyScope : IDisposable { public void Dispose() { } }
    private sealed class Stage : IDisposable
    {
        private OperationTrace _owner;
        private string _name;
        private readonly long _start = Stopwatch.GetTimestamp();
        private bool _disposed;
        public Stage(OperationTrace owner, string name) { _owner = owner; _name = name; }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Elapsed time is taken before the lock so waiting on the lock is not counted in the
            // stage.
            double elapsed = Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
            lock (_owner._stages)
            {
                if (_owner._stages.TryGetValue(_name, out var existing))
                    _owner._stages[_name] = existing with
                    {
                        Count = existing.Count + 1,
                        TotalMs = existing.TotalMs + elapsed,
                        MaximumMs = Math.Max(existing.MaximumMs, elapsed)
                    };
                else if (_owner._stages.Count < 128)
                    _owner._stages.Add(_name, new TimingStage(_name, 1, elapsed, elapsed));
            }
        }
    }
}
