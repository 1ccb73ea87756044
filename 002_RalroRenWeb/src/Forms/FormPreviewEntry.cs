/*
 * Pairs a preview owner record with the source preview call it belongs to.
 */
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

internal sealed record FormPreviewEntry(
    FormPreviewOwner Owner,
    SourcePreviewCall Call);
