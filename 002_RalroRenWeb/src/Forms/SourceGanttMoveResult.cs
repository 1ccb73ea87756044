/*
 * Carries a saved flag, an id, an optional version and warning messages.
 */
namespace RalroRen.Web.Forms;

using RalroRen.Web.Database;

internal sealed record SourceGanttMoveResult(bool Saved, string Id, string? Version, IReadOnlyList<string> Warnings);
