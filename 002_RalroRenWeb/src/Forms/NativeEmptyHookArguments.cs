/*
 * Lets flagged hooks run without caller arguments by supplying empty strings. This applies only
 * when the signature has one to three by-value string parameters that the script never reads. Bind
 * marks hooks in the context's host values, and Resolve checks that mark and compatibility before
 * padding.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public static class NativeEmptyHookArguments
{
    private const string ScopeKey = "native:empty-hook:";
    public static bool Compatible(PascalPreparedScript script, PascalHookSignature signature)
    {
        var count = signature.ArgumentCount;
        return count is > 0 and <= 3 && signature.Parameters.All(p => !p.ByReference && p.Type.Equals("string", StringComparison.OrdinalIgnoreCase))
            && script.HookParametersUnused(signature.Name);
    }

    internal static void Bind(PascalExecutionContext context, IEnumerable<string> hooks)
    {
        foreach (var hook in hooks) context.HostValues[ScopeKey + hook.ToLowerInvariant()] = "true";
    }

    internal static object?[] Resolve(FormPreparedScript source, string hook, PascalExecutionContext context, object?[] arguments)
    {
        if (arguments.Length == 0 && context.HostValues.GetValueOrDefault(ScopeKey + hook.ToLowerInvariant()) == "true"
            && source.Script.HookSignatures.TryGetValue(hook, out var signature) && Compatible(source.Script, signature))
        {
            // For example, a hook with two string parameters called with none receives ["", ""].
            return Enumerable.Repeat<object?>("", signature.ArgumentCount).ToArray();
        }
        return arguments;
    }
}
