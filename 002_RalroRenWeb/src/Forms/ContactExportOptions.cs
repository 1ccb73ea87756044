/*
 * Carries the owners and regions chosen for a contact export, as read-only lists.
 */
namespace RalroRen.Web.Forms;

public sealed record ContactExportOptions(
    IReadOnlyList<SourceContactExportOwner> Owners,
    IReadOnlyList<string> Regions);
