/*
 * Supports background calls started from Pascal scripts. PascalBackgroundReference parses a
 * selector and relabels parse diagnostics. PascalBackgroundCall keeps a prepared script, hook and
 * source hashes. Bind turns up to four string arguments into call values. RequireSameSources is
 * run against a newer snapshot of the call.
 */
namespace RalroRen.Web.Pascal;

internal static class PascalBackgroundReference
{
    internal static PascalSourceCallReference Parse(string selector)
    {
        // A leading "[!" is rewritten to "[" so the general call-reference parser accepts the
        // selector.
        try { return PascalSourceCallReference.Parse(selector.StartsWith("[!", StringComparison.Ordinal) ? "[" + selector[2..] : selector); }
        catch (PascalRuntimeException exc)
        {
            // The diagnostics are rebuilt so their messages name StartThread instead of
            // CallFunction, and the original exception is kept as the inner one.
            throw new PascalRuntimeException(exc.Diagnostics.Select(d => d with
            {
                Message = d.Message.Replace("CallFunction", "StartThread", StringComparison.Ordinal)
            }).ToArray(), exc);
        }
    }
}

internal sealed record PascalBackgroundCall(string Reference, string SourcePath, string Hook, PascalPreparedScript Script, IReadOnlyDictionary<string, string> SourceHashes)
{
    internal object?[] Bind(IReadOnlyList<string> arguments)
    {
        var parsed = PascalBackgroundReference.Parse(Reference);
        // Arguments are padded with empty strings to four slots and any beyond four are dropped.
        // Inline arguments from the reference then overwrite slots from index 0.
        var values = Enumerable.Range(0, 4).Select(index => index < arguments.Count ? arguments[index] : "").ToArray();
        for (var index = 0; index < parsed.InlineArguments.Length; index++) { values[index] = parsed.InlineArguments[index]; }
        var signature = Script.HookSignatures[Hook];
        if (signature.ArgumentCount > 4)
        {
            throw PascalSourceCallReference.Failure("thread_signature", "RunCode przekazuje najwyżej cztery parametry. Funkcja wymaga większej liczby argumentów.", Hook);
        }
        // By-reference parameters get a value from PascalEvaluator.BackgroundTemporary, while
        // other parameters receive the plain string.
        return values.Take(signature.ArgumentCount).Select((value, index) =>
            signature.Parameters[index].ByReference ? PascalEvaluator.BackgroundTemporary(value) : (object?)value).ToArray();
    }

    internal void RequireSameSources(PascalBackgroundCall current)
    {
        // The counts must match and each stored hash must appear unchanged in the current call.
        // This rejects added, removed and edited sources, as well as a different path or hook.
        if (SourcePath != current.SourcePath || Hook != current.Hook || SourceHashes.Count != current.SourceHashes.Count
            || SourceHashes.Any(pair => !current.SourceHashes.TryGetValue(pair.Key, out var hash) || hash != pair.Value))
        {
            throw PascalSourceCallReference.Failure("thread_source_changed", "Źródła zadania zmieniły się po jego zgłoszeniu. Uruchom je ponownie.", Hook);
        }
    }
}
