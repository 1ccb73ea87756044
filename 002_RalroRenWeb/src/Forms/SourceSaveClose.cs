/*
 * Records a save-and-close answer in the context's HostValues under one key. Capture takes a
 * "falseclose" or "trueclose" result from the save hooks of invoice or setup form hosts. Requested
 * and Accepted read the stored answer, and Reset removes it. Close and CloseAsync build the form's
 * "close" event and run its hooks in order.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceSaveClose
{
    private const string Key = "native:saveClose";

    internal static bool Requested(PascalExecutionContext context) =>
        context.HostValues.ContainsKey(Key);

    internal static bool Accepted(PascalExecutionContext context) =>
        context.HostValues.GetValueOrDefault(Key) == "trueclose";

    internal static void Reset(PascalExecutionContext context) =>
        context.HostValues.Remove(Key);

    internal static bool Capture(string hook, string result,
        PascalExecutionContext context)
    {
        var lifecycle = context.Host is InvoiceFormPascalHost or SetupFormPascalHost;
        // Any other host, hook or result leaves HostValues untouched and returns false, so the
        // caller treats the result normally.
        if (!lifecycle || hook.ToLowerInvariant() is not ("fonsavebefore" or "fonsaveafter") ||
            result is not ("falseclose" or "trueclose"))
        {
            return false;
        }
        context.HostValues[Key] = result;
        if (result == "trueclose")
        {
            // Accepting also sets the form's Tag field value to "1".
            context.HostValues["field:$form:Tag"] = "1";
        }
        return true;
    }

    /// <summary>
    /// With asynchronous false the core never awaits, so blocking on it returns once every hook has
    /// run.
    /// </summary>
    internal static void Close(FormLifecyclePlan plan, PascalExecutionContext context,
        List<HookRun> runs) =>
        CloseCoreAsync(plan, context, runs, false).GetAwaiter().GetResult();

    internal static Task CloseAsync(FormLifecyclePlan plan, PascalExecutionContext context,
        List<HookRun> runs) =>
        CloseCoreAsync(plan, context, runs, true);

    private static async Task CloseCoreAsync(FormLifecyclePlan plan,
        PascalExecutionContext context, List<HookRun> runs, bool asynchronous)
    {
        // Only the event name "close" is set; every other request value is empty, null, false or
        // 0.
        var close = plan.Event(new FormEventRequest("", new Dictionary<string, string>(), null,
            null, null, null, null, null, null, null, null, null, null, null, null, false, null,
            null, "close", null, null, 0), context);
        // Hooks run one after another, so an exception stops the ones after it.
        foreach (var hook in close.Hooks)
        {
            if (asynchronous)
            {
                await FormLifecyclePlan.RunAsync(close.Scripts, hook, context, runs, close.Arguments);
            }
            else
            {
                FormLifecyclePlan.Run(close.Scripts, hook, context, runs, close.Arguments);
            }
        }
    }
}
