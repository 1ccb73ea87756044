/*
 * Scopes attachment read, local-file read and rebuild callbacks, and a backup request, to one
 * ambient operation that flows with the current async context through AsyncLocal. Constructing
 * either operation makes it Current and remembers the outer one; Dispose puts the outer one back,
 * so nested operations unwind in stack order. Disposing the attachment operation clears its
 * callbacks atomically, so a later Read, ReadLocal or Rebuild through a kept reference fails with
 * an API error. Staged cleanups collect during a replacement and are then either dropped by
 * PreserveStagedFiles or run by DiscardStagedFilesAsync. The backup operation records a request
 * and enqueues it only when success is reported before disposal.
 */
using RalroRen.Web.Attachments;

namespace RalroRen.Web.Database;

/// <summary>Nested source transaction for one indivisible form upload.</summary>
internal sealed class SourceAttachmentOperation : IDisposable
{
    /// <summary>
    /// AsyncLocal values set inside an awaited async method are not seen by its caller after it
    /// returns, so Bind must run in the flow that later reads Current.
    /// </summary>
    private static readonly AsyncLocal<SourceAttachmentOperation?> Ambient = new();
    private readonly SourceAttachmentOperation? _previous;
    /// <summary>
    /// Not readonly so Dispose can null it; a null _read is the expiry signal that RequireActive,
    /// Read, RequireDeleteActive and ReadLocal all test.
    /// </summary>
    private Func<string, CancellationToken, Task<AttachmentDownload>>? _read;
    private Func<string, CancellationToken, Task<SourceLocalAttachment>>? _local;
    private Func<string, CancellationToken, Task>? _rebuild;
    /// <summary>
    /// Stays null until the first StageCleanup and goes back to null once the staged files are
    /// preserved or discarded.
    /// </summary>
    private List<Func<Task>>? _stagedCleanup;

    internal static SourceAttachmentOperation? Current => Ambient.Value;

    private SourceAttachmentOperation(
        Func<string, CancellationToken, Task<AttachmentDownload>> read,
        Func<string, CancellationToken, Task<SourceLocalAttachment>>? local,
        Func<string, CancellationToken, Task>? rebuild
    )
    {
        _read = read;
        _local = local;
        _rebuild = rebuild;
        // The outer operation is captured before this one replaces it, so Dispose can restore it.
        _previous = Ambient.Value;
        Ambient.Value = this;
    }

    internal static SourceAttachmentOperation Bind(
        Func<string, CancellationToken, Task<AttachmentDownload>> read,
        Func<string, CancellationToken, Task<SourceLocalAttachment>>? local = null,
        Func<string, CancellationToken, Task>? rebuild = null
    ) => new(read, local, rebuild);

    /// <summary>Completes source-attachment repair after the logged maintenance APPLY has changed documents.</summary>
    internal Task Rebuild(string directory, CancellationToken ct) =>
        (Volatile.Read(in _rebuild) ?? throw new ApiException(
            422,
            "attachment_rebuild_context",
            "Odbudowa wymaga aktywnej transakcji konserwacji.")).Invoke(directory, ct);

    /// <summary>Rejects source operations outside the source PATCH/POST transaction that created them.</summary>
    internal void RequireActive()
    {
        // Copy and delete share this liveness test; only the error code differs.
        if (Volatile.Read(in _read) is null)
        {
            throw new ApiException(
                409,
                "attachment_copy_expired",
                "Operacja kopiowania załącznika wygasła. Uruchom ją ponownie.");
        }
    }

    /// <summary>Reads a documented online source attachment node inside the active source write.</summary>
    internal Task<AttachmentDownload> Read(string id, CancellationToken ct)
    {
        var read = Volatile.Read(in _read)
            ?? throw new ApiException(
                409,
                "attachment_copy_expired",
                "Operacja kopiowania załącznika wygasła. Uruchom ją ponownie.");
        // Cancellation is checked after expiry, so a disposed operation reports expiry even when
        // the token is also cancelled.
        ct.ThrowIfCancellationRequested();
        return read(id, ct);
    }

    /// <summary>Rejects source local-delete reads outside the source PATCH transaction that started them.</summary>
    internal void RequireDeleteActive()
    {
        if (Volatile.Read(in _read) is null)
        {
            throw new ApiException(
                409,
                "attachment_delete_expired",
                "Operacja lokalnego pliku załącznika wygasła. Uruchom ją ponownie.");
        }
    }

    /// <summary>Reads the stored local file inside the source delete transaction that started it.</summary>
    internal Task<SourceLocalAttachment> ReadLocal(string id, CancellationToken ct)
    {
        // The check runs against _read rather than _local, so an expired operation reports 409
        // before a missing local context can report 422.
        RequireDeleteActive();
        ct.ThrowIfCancellationRequested();
        return (_local ?? throw new ApiException(
            422,
            "attachment_delete_context",
            "Brakuje zalogowanego kontekstu lokalnego pliku załącznika.")).Invoke(id, ct);
    }

    /// <summary>Registers hot cleanup that a live replacement preserves and a dead writer removes.</summary>
    internal void StageCleanup(Func<Task> cleanup)
    {
        (_stagedCleanup ??= []).Add(cleanup);
    }

    /// <summary>A device confirmed that every staged file remains referenced by the committed rename.</summary>
    internal void PreserveStagedFiles()
    {
        // The callbacks are dropped without being invoked, so the files remain, and a later
        // DiscardStagedFilesAsync finds null and does nothing.
        _stagedCleanup = null;
    }

    /// <summary>Removes only hot files that can no longer be referenced after failed replacement.</summary>
    internal async Task DiscardStagedFilesAsync()
    {
        // The list is detached before any callback runs, so a repeated call runs nothing; an
        // exception from one callback propagates and the remaining ones are not run.
        var cleanup = _stagedCleanup;
        if (cleanup is null)
            return;
        _stagedCleanup = null;
        foreach (var item in cleanup)
            await item();
    }

    public void Dispose()
    {
        // Interlocked.Exchange publishes the nulls that the Volatile.Read checks observe; staged
        // cleanups are left untouched by Dispose.
        Interlocked.Exchange(ref _read, null);
        Interlocked.Exchange(ref _local, null);
        Interlocked.Exchange(ref _rebuild, null);
        // Restore only when this is still current, so disposing out of order does not unbind an
        // inner operation that is still active.
        if (Ambient.Value == this)
            Ambient.Value = _previous;
    }
}

/// <summary>Nested source transaction that schedules one completed backup.</summary>
internal sealed class SourceBackupOperation : IDisposable
{
    private static readonly AsyncLocal<SourceBackupOperation?> Ambient = new();
    private readonly SourceBackupOperation? _previous;
    private readonly Action? _enqueue;
    private readonly Func<ValueTask>? _enqueueAsync;
    /// <summary>
    /// _requested marks that a backup was asked for; _ended is set by Succeeded, SucceededAsync or
    /// Dispose, and after it nothing can be requested or enqueued.
    /// </summary>
    private bool _requested;
    private bool _ended;

    internal static SourceBackupOperation? Current => Ambient.Value;

    private SourceBackupOperation(Action? enqueue, Func<ValueTask>? enqueueAsync = null)
    {
        _enqueue = enqueue;
        _enqueueAsync = enqueueAsync;
        _previous = Ambient.Value;
        Ambient.Value = this;
    }

    internal static SourceBackupOperation Bind(Action enqueue) => new(enqueue, null);
    internal static SourceBackupOperation BindAsync(Func<ValueTask> enqueue) => new(null, enqueue);

    internal bool Request()
    {
        // Returns false when the operation has ended or has no enqueue delegate, which tells the
        // caller that no backup will follow.
        if (_ended || _enqueue is null && _enqueueAsync is null) return false;
        _requested = true;
        return true;
    }

    internal void Succeeded()
    {
        if (_ended) return;
        // A BindAsync operation is rejected here instead of blocking on its asynchronous delegate.
        if (_enqueueAsync is not null)
            throw new InvalidOperationException("Async backup admission requires SucceededAsync.");
        // The operation is marked ended before the delegate runs, so a second Succeeded does
        // nothing even if the enqueue throws.
        _ended = true;
        if (_requested)
            _enqueue!();
    }

    internal async ValueTask SucceededAsync()
    {
        if (_ended) return;
        _ended = true;
        // Without a prior Request, success only closes the operation.
        if (!_requested) return;
        if (_enqueueAsync is not null)
            await _enqueueAsync();
        else
            _enqueue!();
    }

    public void Dispose()
    {
        // Disposing without reported success drops any pending request.
        _ended = true;
        if (Ambient.Value == this)
            Ambient.Value = _previous;
    }
}
