using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Another version's hint-context check (PreferenceRevision, SourceAutoHints.PreferenceKeys, the
// context's preference revision and RelatedParentRevisionsMatch exist nowhere). Kept out of the build;
// this version's RequireHintContext in FormService.3 compares the prompt.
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
}
