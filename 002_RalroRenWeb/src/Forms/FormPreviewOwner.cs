/*
 * Identifies a preview's owner by session, scope, lifecycle plan, revision and an optional parent
 * revision.
 */
namespace RalroRen.Web.Forms;

internal sealed record FormPreviewOwner(
    string SessionId,
    FormSessionScope Scope,
    FormLifecyclePlan Plan,
    long Revision,
    long? ParentRevision);
