/*
 * Holds a child list's fingerprint together with its Pascal execution context.
 */
namespace RalroRen.Web.Forms;

using RalroRen.Web.Pascal;

internal sealed record ChildListState(string Fingerprint, PascalExecutionContext Context);
