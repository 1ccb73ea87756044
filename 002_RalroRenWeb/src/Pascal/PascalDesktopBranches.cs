/*
 * Decides, without running the interpreter, a comparison of a zero-argument ifcloud call against
 * the literal 0 or 1. It does so only when the host enables native desktop branches and declares
 * that function with the matching signature.
 */
namespace RalroRen.Web.Pascal;

/// <summary>Jednolita istniejąca macierz Asystenta dla warunków desktopowych wrapperów.</summary>
internal static class PascalDesktopBranches
{
    /// <summary>Szybki fast path zamiast formalnego opisu PValue, ale ta sama jawna macierz.</summary>
    internal static bool? Condition(
        Expression expression,
        PascalHostCapabilities? capabilities)
    {
        if (capabilities?.UseNativeDesktopBranches != true ||
            expression is not Binary { Operator: "=" or "<>" } comparison ||
            capabilities.Function("ifcloud") is not { NativeFirst: true,
                MinimumArguments: 0, MaximumArguments: 0, ReturnType: "integer" })
            return null;
        var call = comparison.Left as Call ?? comparison.Right as Call;
        var literal = comparison.Left as Literal ?? comparison.Right as Literal;
        if (call is not { Arguments.Count: 0 } ||
            !call.Identifier.Equals("ifcloud", StringComparison.OrdinalIgnoreCase) ||
            literal?.Value is not decimal status ||
            status is not (decimal.Zero or decimal.One))
            return null;
        // Answers as if ifcloud returned 0: "= 0" and "<> 1" are true, "= 1" is false. A null
        // result from the checks above leaves evaluation to the caller.
        return comparison.Operator == "="
            ? status == decimal.Zero
            : status != decimal.Zero;
    }
}
