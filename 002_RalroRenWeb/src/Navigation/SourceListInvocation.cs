/*
 * Resolves a list hook in a prepared Pascal script, checks its parameter contract and runs it with
 * string arguments. The non-preview entries trim the name and drop a leading '%'. Each entry
 * narrows the script with ForHooks and validates through Signature before running. Pascal or API
 * failures get the hook's signature and arguments attached before being rethrown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Printing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public static class SourceListInvocation
{
    public static PascalHookSignature Signature(PascalPreparedScript script, string hook)
    {
        hook = hook.Trim().TrimStart('%');
        script = script.ForHooks([hook]);
        if (!script.HookSignatures.TryGetValue(hook, out var signature))
        {
            // Maps the search status to a diagnostic code. Incomplete uses, an ambiguous symbol
            // and a host function each get their own code; anything else is reported as missing.
            var sourceSearch = script.DescribeHookSearch(hook);
            var code = sourceSearch.Status == "incomplete-uses" ? "list_hook_source_incomplete"
                : sourceSearch.Status == "ambiguous" ? "symbol_collision"
                : sourceSearch.Status == "host-function" ? "list_hook_native_entry" : "list_hook_missing";
            throw new PascalRuntimeException([new PascalDiagnostic(code, "Nie znaleziono źródłowej funkcji " + hook, 0, 0,
                hook, sourceSearch.RootUnit, sourceSearch.RootSource) { Subject = hook, SourceSearch = sourceSearch }]);
        }
        string[] scalarTypes = ["string", "ansistring", "widestring", "char", "integer", "longint", "int64", "byte",
            "word", "cardinal", "single", "double", "extended", "real", "currency", "boolean", "variant", "date", "datetime", "tdatetime"];
        // A list hook takes at most four by-value parameters of the listed scalar types, compared
        // case-insensitively. ValueType reports the type of the first offending parameter.
        if (signature.ArgumentCount > 4 || signature.Parameters.Any(p => p.ByReference || !scalarTypes.Contains(p.Type, StringComparer.OrdinalIgnoreCase)))
            throw new PascalRuntimeException([new PascalDiagnostic("list_hook_arguments", "Funkcja listy wymaga innego kontraktu argumentów.", 0, 0, signature.Name, signature.UnitName, null)
            { Subject = signature.Name, ValueType = signature.Parameters.FirstOrDefault(p => p.ByReference || !scalarTypes.Contains(p.Type, StringComparer.OrdinalIgnoreCase))?.Type,
                MaximumArguments = 4, MinimumArguments = 0, ActualArguments = signature.ArgumentCount }]);
        return signature;
    }
    /// <summary>
    /// Blocks the calling thread until the asynchronous run finishes.
    /// </summary>
    public static string Execute(PascalPreparedScript script, string hook, PascalExecutionContext context, params string[] arguments) =>
        ExecuteAsync(script, hook, context, arguments).GetAwaiter().GetResult();
    internal static ValueTask<string> ExecuteSelectionAsync(PascalPreparedScript script, string hook, PascalExecutionContext context, Func<string> selection, string groups = "")
    {
        hook = hook.Trim().TrimStart('%');
        var plan = script.ForHooks([hook]);
        // An unsupported script goes straight to ExecuteAsync, which raises its analysis
        // diagnostics.
        if (!plan.Analysis.IsSupported) return ExecuteAsync(script, hook, context);
        var signature = Signature(plan, hook);
        // The selection is computed only when the hook takes at least one argument. groups becomes
        // the second argument.
        return ExecuteAsync(script, hook, context, signature.ArgumentCount > 0 ? selection() : "", groups);
    }
    public static async ValueTask<string> ExecuteAsync(PascalPreparedScript script, string hook, PascalExecutionContext context, params string[] arguments)
    {
        hook = hook.Trim().TrimStart('%');
        var plan = script.ForHooks([hook]);
        plan.HookSignatures.TryGetValue(hook, out var signature);
        // Arguments are fitted to the declared count: missing ones become empty strings and extras
        // are dropped. For example, a three-parameter hook called with ["a"] gets ["a", "", ""].
        // An unknown hook gets no arguments.
        var actual = Enumerable.Range(0, signature?.ArgumentCount ?? 0).Select(i => (object?)(i < arguments.Length ? arguments[i] : "")).ToArray();
        try
        {
            if (!plan.Analysis.IsSupported) throw new PascalRuntimeException(plan.Analysis.Diagnostics);
            Signature(plan, hook);
            return (await plan.ExecuteAsync(hook, context, actual)).Result;
        }
        catch (Exception error) when (error is PascalRuntimeException or ApiException)
        {
            // The signature is attached only when the hook was found, and the same exception is
            // rethrown.
            if (signature is not null) Diagnostics.ErrorPascalInvocations.Attach(error, signature, actual);
            throw;
        }
    }
    internal static object?[] PreviewArguments(PascalPreparedScript script, SourcePreviewCall call)
    {
        var plan = script.ForHooks([call.Handler]);
        if (!plan.Analysis.IsSupported) throw new PascalRuntimeException(plan.Analysis.Diagnostics);
        // The preview call's handler name is used as given, without trimming.
        return SourcePreviewActions.Arguments(Signature(plan, call.Handler), call);
    }
    internal static async Task<string> ExecutePreviewAsync(PascalPreparedScript script, PascalExecutionContext context, SourcePreviewCall call)
    {
        var plan = script.ForHooks([call.Handler]);
        var arguments = PreviewArguments(plan, call);
        try { return (await plan.ExecuteAsync(call.Handler, context, arguments)).Result; }
        catch (Exception error) when (error is PascalRuntimeException or ApiException)
        { Diagnostics.ErrorPascalInvocations.Attach(error, plan.HookSignatures[call.Handler], arguments); throw; }
    }
}
