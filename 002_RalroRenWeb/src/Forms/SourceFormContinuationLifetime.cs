namespace RalroRen.Web.Forms;

// Cancellation bound for continuations of a form's source effects, closed once
// independently of awaiting or running those effects.
internal sealed class SourceFormContinuationLifetime
{
    /// <summary>
    /// _closed makes Close idempotent; only the first caller cancels and disposes.
    /// </summary>
    private readonly CancellationTokenSource _source = new();
    private int _closed;

    internal CancellationToken Token { get; }

    internal SourceFormContinuationLifetime() => Token = _source.Token;

    internal void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // Cancel without awaiting; the continuation observes any cancellation
        // fault and disposes the source on the thread pool.
        var cancel = _source.CancelAsync();
        // Reading task.Exception marks any fault as observed, and disposal waits until
        // cancellation has finished.
        _ = cancel.ContinueWith(
            task => { _ = task.Exception; _source.Dispose(); },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
