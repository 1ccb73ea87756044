/*
 * Allows one save per attachment-editor window. The first Run records the fingerprint and starts
 * the save. A later call with the same fingerprint gets the same task, and a different fingerprint
 * is refused with 409. Fingerprint and task are read and written only under _gate.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal sealed class SourceAttachmentEditorWrite
{
    private readonly object _gate = new();
    private string? _fingerprint;
    private Task<string>? _task;
    internal string? SavedId
    {
        get
        {
            // Stays null while the save is running or after it failed or was cancelled.
            lock (_gate) return _task is { IsCompletedSuccessfully: true } ? _task.Result : null;
        }
    }

    internal Task<string> Run(string fingerprint, Func<Task<string>> save)
    {
        lock (_gate)
        {
            if (_task is not null)
            {
                if (_fingerprint != fingerprint)
                    throw new ApiException(409, "attachment_editor_write_changed",
                        "Podjęto już próbę zapisu tego okna. Zamknij je i sprawdź wynik przed kolejną zmianą.");
                return _task;
            }
            _fingerprint = fingerprint;
            // Awaiters' continuations are queued instead of running inline when Complete sets the
            // result.
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _task = completion.Task;
            // _task is assigned before the save starts, so concurrent callers share it. Failures
            // surface through the returned task.
            _ = Complete(completion, save);
            return _task;
        }
    }

    private async Task Complete(TaskCompletionSource<string> completion, Func<Task<string>> save)
    {
        try { completion.TrySetResult(await save()); }
        catch (OperationCanceledException exception) { completion.TrySetCanceled(exception.CancellationToken); }
        catch (Exception exception) { completion.TrySetException(exception); }
    }
}
