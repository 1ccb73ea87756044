/*
 * Immutable outcome of a calendar move: saved flag, identifier, version and any warnings.
 */
namespace RalroRen.Web.Forms;

internal sealed record SourceCalendarMoveResult(bool Saved, string Id, string Version, IReadOnlyList<string> Warnings);
