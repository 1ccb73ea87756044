using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Opens the record dialog a child or list script asks for with OpenForm/OpenModal: table,
    /// variant and record id ("0" or empty for a new record). The dialog starts from the caller's
    /// buffers, and its result returns the record and the buffers as the dialog left them.
    /// </summary>
    internal async Task<ListVirtualDialog> OpenListRecordDialogAsync(FormSessionScope caller,
        IReadOnlyList<string> arguments, SourceRuntimeBuffers buffers, CancellationToken ct, CancellationToken owner)
    {
        owner.ThrowIfCancellationRequested();
        string table = arguments.Count > 0 ? arguments[0] : "";
        string variant = arguments.Count > 1 && arguments[1].Length > 0 ? arguments[1] : "default";
        string id = arguments.Count > 2 && arguments[2].Length > 0 ? arguments[2] : "0";
        if (id != "0" && !SourceListRow.ValidPhysical(id))
            throw new ApiException(422, "list_dialog_target", "Nieobsługiwane źródłowe okno listy.");
        var status = await _database.GetStatusAsync(ct);
        // The caller scope must still match the current status; a changed session invalidates the
        // dialog request.
        if (FormSessionScope.From(status, caller.Module, caller.FormKey, caller.RecordId) != caller)
            throw new ApiException(409, "list_dialog_scope", "Zmieniono sesję listy. Otwórz opcję ponownie.");
        var form = _catalog.ResolveTableForm(table, variant, caller.Module)
            ?? throw new ApiException(422, "list_dialog_target", "Nieobsługiwane źródłowe okno listy.");
        RequireProgramAccess(form, await RequireLicense(ct));
        var command = new FormOpenCommand(form.Module, form.Key, id, form.Caption);
        var pending = _virtualDialogs.IssueRecord(caller, command, VirtualDialogFingerprint(form, true));
        try
        {
            pending.InitialBuffers = buffers.SnapshotForResult();
            pending.Buffers.CommitFrom(pending.InitialBuffers);
            command = command with { ContinuationToken = pending.Token };
            command = command with
            {
                OpenToken = _sourceOpens.Issue(caller, command, new Dictionary<string, string>(), pending.Token)
            };
            return new ListVirtualDialog(pending.Token, command);
        }
        catch
        {
            _virtualDialogs.Revoke(pending.Token);
            throw;
        }
    }

    /// <summary>
    /// Takes the finished record dialog once: a declined dialog is cancelled, an accepted one
    /// returns its record and the caller's buffers before and after it.
    /// </summary>
    internal ListRecordResult TakeListRecordDialog(string token, FormSessionScope caller)
    {
        var pending = _virtualDialogs.Get(token, caller);
        RequireVirtualDialogFingerprint(pending);
        pending = _virtualDialogs.Take(token, caller);
        return pending.Accepted
            ? new ListRecordResult(pending.RecordId ?? pending.Command.RecordId, pending.InitialBuffers, pending.Buffers)
            : new ListRecordResult("0") { Cancelled = true };
    }
}
