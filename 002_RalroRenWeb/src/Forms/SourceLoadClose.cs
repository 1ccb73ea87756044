namespace RalroRen.Web.Forms;

internal static class SourceLoadClose {
    private const string Key = "native:loadClose";
    internal static bool Requested(RalroRen.Web.Pascal.PascalExecutionContext context) => context.HostValues.ContainsKey(Key);
    internal static void Reset(RalroRen.Web.Pascal.PascalExecutionContext context) => context.HostValues.Remove(Key);
    /// <summary>
    /// Records a close request only when an invoice or setup form host's fonloadbefore hook returns
    /// exactly "close".
    /// </summary>
    internal static bool Capture(string hook, string result, RalroRen.Web.Pascal.PascalExecutionContext context) {
        if ((context.Host is not InvoiceFormPascalHost && context.Host is not SetupFormPascalHost) || !hook.Equals("fonloadbefore", StringComparison.OrdinalIgnoreCase) || result != "close") {
            return false;
        }
        context.HostValues[Key] = "close";
        return true;
    }
}
