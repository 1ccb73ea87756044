/*
 * An immutable record holding revision numbers, with parent revision and child origin both
 * optional.
 */
namespace RalroRen.Web.Forms;

internal sealed record ScannerFormEntry(
    FormSessionScope Scope,
    FormLifecyclePlan Plan,
    long Revision,
    long? ParentRevision,
    string Value,
    ScannerChildOrigin? Child = null);
