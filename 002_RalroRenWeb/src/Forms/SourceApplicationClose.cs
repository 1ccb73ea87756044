/*
 * Marks a close-revision request in the context's host values, where callers can test and clear
 * it; Request stores a fresh GUID and returns nil to the script.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceApplicationClose
{
    internal const string Effect = "application:CloseRevision";
    internal static object? Request(PascalExecutionContext context)
    {
        context.HostValues[Effect] = Guid.NewGuid().ToString("N");
        return PascalNil.Instance;
    }
    internal static bool Requested(PascalExecutionContext context) => context.HostValues.ContainsKey(Effect);
    internal static void Reset(PascalExecutionContext context) => context.HostValues.Remove(Effect);
}
