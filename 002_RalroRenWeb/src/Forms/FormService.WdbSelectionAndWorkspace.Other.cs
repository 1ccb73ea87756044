using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Another version's workspace task and note openers (SourceWorkspaceWindows, WorkspaceWindowMembersAsync,
// the runtime state's shared values, RequireWorkspaceNoteAsync and ProcessFormEventAsync exist nowhere).
// Kept out of the build; this version opens the task with LoadCoreAsync in FormService.WdbSelectionAndWorkspace and the note
// with FormService.WorkspaceRecords LoadWorkspaceNoteAsync. Its cart table focus (Lease.LookupAsync, FormTableFocusView.Tree)
// is another version's too; this version binds FormService.WorkspaceRecords TableFocusProvider.
public sealed partial class FormService
{
    internal Task<FormRecord> OpenWorkspaceExistingTaskAsync(
        PascalRuntime runtime,
        string modules,
        string scope,
        string id,
        CancellationToken ct)
    {
        // NumberStyles.None rejects signs, spaces and separators, and the positive check rejects
        // zero, so "0" can never open a new record here.
        if (!long.TryParse(id, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var number) || number <= 0)
        {
            throw new ApiException(400, "calendar_task_id", "Podaj dodatni identyfikator zadania.");
        }
        var recordId = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return _openingDialogs.Begin(
            async job =>
            {
                var opened = await LoadCoreAsync(
                    "02_zaplanowane_zadania",
                    "dk_planner:default",
                    recordId,
                    null,
                    null,
                    job.Cancellation, job: job);
                var normalized = SourceWorkspaceWindows.Normalize(scope);
                var members = await _database!.WorkspaceWindowMembersAsync(normalized, job.Cancellation);
                if (members.Count == 0)
                {
                    throw new ApiException(409, "calendar_workspace_changed",
                        "Okno kalendarza zmieniło składników. Odśwież kalendarz, a następnie otwórz zadanie ponownie.");
                }
                // The first member's scope is the live target used when the note target check
                // applies to the runtime and modules.
                var liveScope = members[0].ServerScope;
                // If the request qualifies as a note target, only the live scope is used and only
                // if it still qualifies; otherwise every member window of the workspace is a
                // target.
                var targets = SourceWorkspaceWindows.ValidNoteTarget(runtime, modules)
                    ? SourceWorkspaceWindows.ValidNoteTarget(liveScope, runtime, modules)
                        ? [liveScope]
                        : []
                    : members.Select(member => member.ServerScope).ToArray();
                if (targets.Length == 0)
                {
                    throw new ApiException(409, "calendar_workspace_changed",
                        "Okno wskazane po kliknięciu nie należy już do aktualnego kalendarza. Odśwież kalendarz i wybierz zadanie ponownie.");
                }
                job.Cancellation.ThrowIfCancellationRequested();
                for (var i = 0; i < targets.Length; i++)
                {
                    job.Cancellation.ThrowIfCancellationRequested();
                    // Shared values are copied only when null or accepted as note values, for each
                    // target window in order.
                    await _runtimeState!.AddSharedValuesAsync(runtime, targets[i], opened.SessionId,
                        value => value == null || SourceWorkspaceWindows.NoteValue(value), job.Cancellation);
                }
                job.Cancellation.ThrowIfCancellationRequested();
                // The primary selection is set only after all shared values were added, so windows
                // never point at the task before its values are present.
                await _runtimeState!.SetWorkspacePrimarySelectionsAsync(runtime, targets,
                    opened.SessionId, "Task", recordId, job.Cancellation);
                return opened;
            },
            _database!.SourceContinuationCancellation,
            ct);
    }
    internal Task<FormRecord> OpenWorkspaceNoteAsync(string scope, string id, CancellationToken ct) => _openingDialogs.Begin(job => _database!.MutateAsync(_configuration!, async (c, tx, info, token) =>
    {
        var normalized = SourceWorkspaceWindows.Normalize(scope);
        await _database!.RequireWorkspaceNoteAsync(c, tx, info, normalized, id, token);
        job.Revalidate = async t => await _database!.RequireWorkspaceNoteAsync(c, tx, info, normalized, id, t);
        var form = "03_sprzedaz_faktury";
        var key = "dk_sprzedaz_faktury:default";
        var owner = await ProcessFormEventAsync(form, key, id, "Copy",
            new(), token, true,
            null, null, null, false, null, _configuration, _database, null, null, null, false, job);
        // Without a session the Copy result is returned as is, because there is no owner session
        // to load into.
        if (string.IsNullOrWhiteSpace(owner.SessionId))
        {
            return owner;
        }
        try
        {
            var load = await ProcessFormEventAsync(form, key, id, "Load",
                new(), token, job: job);
            // The Load result keeps the Copy session, version and save right, and appends its
            // events and actions after the Load ones.
            return load with
            {
                SessionId = owner.SessionId,
                Version = owner.Version,
                CanSave = owner.CanSave,
                Events = load.Events.Concat(owner.Events).ToArray(),
                Actions = (load.Actions ?? []).Concat(owner.Actions ?? []).ToArray()
            };
        }
        catch
        {
            // If Load fails, the session opened by Copy is closed before rethrowing.
            await CloseAsync(form, key, id, owner.SessionId);
            throw;
        }
    }), _database!.SourceContinuationCancellation, ct);
    private void BindCartTableFocus(InvoiceFormPascalHost host, FormSessions.Lease lease, PascalExecutionContext context, FormTableFocusView view, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction?transaction, ConnectionInfo info, Licensing.LicenseStatus license, CancellationToken ct)
    {
        object?tree = null;
        host.ActiveTableTree = () => lease.LookupAsync(async token =>
            tree ??= await view.Tree((context.ReadString("bPlatnoscKartaa").Length == 0
                ? context.ReadString("ptPlatKarta")
                : context.ReadString("bPlatnoscKartaa")).Trim(), context.ReadString("ptPlatPrzelew").Trim(), connection, transaction, info, license, token), ct);
    }
}
