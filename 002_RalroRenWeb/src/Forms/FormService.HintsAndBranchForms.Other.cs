using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Another version's hint-context check (PreferenceRevision, SourceAutoHints.PreferenceKeys, the
// context's preference revision and RelatedParentRevisionsMatch exist nowhere). Kept out of the build;
// this version's RequireHintContext in FormService.HintsAndBranchForms compares the prompt. Below it, the hint choice's
// transaction body from SelectHintAsync (SourceConfirmationWrites, SourceAutoHints.SelectAsync,
// RunEventHookAsync, InvoiceDraftRows.Repricing exist nowhere); this version runs FormService.DefaultPrintAndHintScopes
// HintChoice.ApplyAsync.
public sealed partial class FormService
{
    private async Task RequireHintContext(FormSessions.Lease lease,
        PascalExecutionContext context, SourceAutoHints.Prompt prompt,
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        LicenseStatus? license, CancellationToken ct)
    {
        // The prompt is rebuilt from a fresh context, and the preference revision and the related
        // parent revisions are compared, so edits made since the search surface as a 409.
        var fresh = ProductContext(lease, context.Values);
        if (SourceAutoHints.ReadPrompt(lease.Plan, fresh, prompt.Field) != prompt ||
            await PreferenceRevision(info.Database, c, tx,
                SourceAutoHints.PreferenceKeys(lease.Plan, prompt.Field), ct) !=
            context.Preferences.Revision ||
            !RelatedParentRevisionsMatch(lease, lease.Parent, c, tx, info,
                license, ct))
            throw HintChanged();
    }
    // SelectHintAsync, MutateAsync body:
    /*
            await _database.MutateAsync<bool>(_configuration, async (c, tx, info, token) =>
                {
                    await RequireHintContext(lease, context, selection.Prompt, c, tx, info, license, token);
                    SourceConfirmationWrites.Require(lease.Plan.Form.Type,
                        confirmationRequest.Event, confirmationRequest.Value, c, tx, confirmation,
                        token);
                    var parentBefore = await PrepareRelatedParentAsync(lease.Parent, parentLease, lease.Plan.Form, id,
                        c, tx, info, license, token);
                    RequireRelatedChildValues(lease.Parent, context);
                    AttachNativeHost(lease.Plan, context, c, tx, info, id, token, license,
                        parentBefore, null, true);
                    await SourceAutoHints.SelectAsync(context, confirmationRequest.Event,
                        selection.Prompt, choice, token);
                    RequireCompletedNativeDatabase(context);
                    RequireUnchangedRelatedParent(parentBefore, parentLease?.Context);
                    var hook = await RunEventHookAsync(lease, context, confirmationRequest.Event,
                        confirmationRequest.Index, c, tx, info, license, token, true,
                        confirmationRequest.Value);
                    if (hook is not null)
                        runs.Add(hook);
                    // repriced is never assigned in this method, so this verification is skipped
                    // here.
                    if (repriced is not null)
                        await repriced.VerifyAsync(context, id, c, tx, token);
                    FormSessions.ValidateState(context);
                    return true;
                },
    */
}
