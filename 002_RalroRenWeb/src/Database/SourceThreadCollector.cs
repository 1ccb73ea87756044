using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

/// <summary>
/// Groups the background jobs that one source list window or one script run starts with
/// StartThread. Jobs admitted for a collector stop when it is closed.
/// </summary>
internal sealed class SourceThreadCollector(SourceThreadOwner owner, string module) : IPascalThreadCollector
{
    private readonly CancellationTokenSource _closed = new();

    /// <summary>Connection and login that started the collector; jobs run only for the same owner.</summary>
    internal SourceThreadOwner Owner { get; } = owner;

    /// <summary>Module whose scripts the jobs of this collector run.</summary>
    internal string Module { get; } = module;

    /// <summary>Cancelled once the collector is closed.</summary>
    internal CancellationToken Cancellation => _closed.Token;

    /// <summary>Cancels every job of the collector; a second close does nothing.</summary>
    public void Close()
    {
        try { _closed.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}

/// <summary>
/// A reserved queue slot. Exactly one of Publish or Discard is called; both are null when the
/// same job was already queued for the collector.
/// </summary>
internal sealed record SourceThreadAdmission(Action? Publish, Action? Discard);

/// <summary>
/// Ambient StartThread context of one source operation: jobs are reserved while the scripts run
/// and published only when the operation succeeds.
/// </summary>
internal sealed class SourceThreadOperation : IDisposable
{
    private static readonly AsyncLocal<SourceThreadOperation?> Ambient = new();
    private readonly SourceThreadOperation? _previous;
    private readonly Func<string, SourceThreadCollector>? _create;
    private readonly Func<SourceThreadCollector, SourceThreadRequest, SourceThreadAdmission?>? _reserve;
    private readonly List<SourceThreadAdmission> _pending = [];
    private bool _ended;

    internal static SourceThreadOperation? Current => Ambient.Value;

    private SourceThreadOperation(Func<string, SourceThreadCollector>? create,
        Func<SourceThreadCollector, SourceThreadRequest, SourceThreadAdmission?>? reserve)
    {
        _create = create;
        _reserve = reserve;
        _previous = Ambient.Value;
        Ambient.Value = this;
    }

    /// <summary>Binds the operation; without a collector factory or reservation StartThread is refused.</summary>
    internal static SourceThreadOperation Bind(Func<string, SourceThreadCollector>? create,
        Func<SourceThreadCollector, SourceThreadRequest, SourceThreadAdmission?>? reserve) => new(create, reserve);

    internal SourceThreadCollector? CreateCollector(string module) => _ended ? null : _create?.Invoke(module);

    /// <summary>Number of jobs reserved so far; DiscardFrom drops the ones reserved after it.</summary>
    internal int Checkpoint()
    {
        lock (_pending) return _pending.Count;
    }

    internal void DiscardFrom(int checkpoint)
    {
        SourceThreadAdmission[] dropped;
        lock (_pending)
        {
            if (checkpoint < 0 || checkpoint >= _pending.Count) return;
            dropped = _pending.Skip(checkpoint).ToArray();
            _pending.RemoveRange(checkpoint, _pending.Count - checkpoint);
        }
        foreach (var admission in dropped) admission.Discard?.Invoke();
    }

    /// <summary>Publishes every job reserved by the operation once its work has been committed.</summary>
    internal void Succeeded()
    {
        SourceThreadAdmission[] published;
        lock (_pending)
        {
            if (_ended) return;
            _ended = true;
            published = _pending.ToArray();
            _pending.Clear();
        }
        foreach (var admission in published) admission.Publish?.Invoke();
    }

    /// <summary>Pascal StartThread(name, parameters): reserves the job for the script's collector.</summary>
    internal static object? InvokeNative(SourceThreadOperation? operation, SourceThreadCollector? collector,
        IReadOnlyList<object?> args, bool requireCollector, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var request = SourceThreadRequest.Read(args);
        if (operation is null || operation._reserve is null || operation._ended)
            throw new ApiException(422, "thread_context", "StartThread działa tylko w zapisie lub akcji listy z aktywną sesją.");
        if (collector is null)
            throw new ApiException(422, requireCollector ? "thread_collector" : "thread_context",
                "StartThread wymaga kolektora zadań modułu.");
        var admission = operation._reserve(collector, request)
            ?? throw new ApiException(409, "thread_stopped", "Sesja zadania zmieniła się. Uruchom operację ponownie.");
        lock (operation._pending) operation._pending.Add(admission);
        return PascalNil.Instance;
    }

    public void Dispose()
    {
        SourceThreadAdmission[] dropped;
        lock (_pending)
        {
            _ended = true;
            dropped = _pending.ToArray();
            _pending.Clear();
        }
        // Jobs of an operation that did not succeed are discarded, never started.
        foreach (var admission in dropped) admission.Discard?.Invoke();
        if (Ambient.Value == this)
            Ambient.Value = _previous;
    }
}
