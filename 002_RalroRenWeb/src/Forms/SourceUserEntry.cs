/*
 * Immutable value holding a user's id, name and position.
 */
namespace RalroRen.Web.Forms;

public sealed record SourceUserEntry(string Id, string Name, string Position);
