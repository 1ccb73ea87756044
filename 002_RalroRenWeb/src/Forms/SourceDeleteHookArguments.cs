/*
 * Decides how a Pascal delete hook may be called and builds its argument array, and flattens a row
 * dictionary into one string. Resolve rejects hooks that take reference or non-string parameters.
 * It also rejects hooks that declare more arguments than are supplied, unless the script helpers
 * accept the shortfall. Otherwise it pads or trims the arguments to the declared count.
 */
namespace RalroRen.Web.Forms;

internal static class SourceDeleteHookArguments
{
    internal static object[] Resolve(
        RalroRen.Web.Pascal.PascalPreparedScript script,
        RalroRen.Web.Pascal.PascalHookSignature signature,
        params object[] arguments)
    {
        // By precedence, the shortfall branch fails only if all three of its conditions hold. A
        // hook with at most three declared parameters that the script reports as unused on desktop
        // is still accepted.
        if (signature.Parameters.Any(parameter =>
                parameter.ByReference
                || !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase))
            || signature.ArgumentCount > arguments.Length
               && !NativeEmptyHookArguments.Compatible(script, signature)
               && (signature.ArgumentCount > 3 || !script.HookParametersUnusedOnDesktop(signature.Name)))
        {
            throw new RalroRen.Web.Database.ApiException(
                422,
                "delete_hook_signature",
                "Hook " + signature.Name + " wymaga innego kontraktu argumentów; usunięcie wycofano. "
                    + "Deklaracja: " + signature.UnitName + "." + signature.Name + "("
                    + string.Join(", ", signature.Parameters.Select(p =>
                        (p.ByReference ? "var " : "") + p.Name + ": " + p.Type)) + "). "
                    + "Przekazano: " + arguments.Length + ", zadeklarowano: "
                    + signature.ArgumentCount + ". "
                    + "Źródło: " + signature.SourcePath + ":" + signature.Line + ".");
        }

        // Pads missing positions with empty strings and drops extra arguments. For example, a hook
        // declaring 3 parameters called with one value gets [value, "", ""].
        return Enumerable.Range(0, signature.ArgumentCount)
            .Select(index => index < arguments.Length ? arguments[index] : string.Empty)
            .ToArray();
    }

    /// <summary>
    /// Writes each pair as key=value followed by "!@#", including after the last pair, in the
    /// dictionary's enumeration order. For example, a=1 and b=2 give "a=1!@#b=2!@#".
    /// </summary>
    internal static string RowCsv(
        IReadOnlyDictionary<string, string> row) =>
        string.Concat(row.Select(pair => pair.Key + "=" + pair.Value + "!@#"));
}
