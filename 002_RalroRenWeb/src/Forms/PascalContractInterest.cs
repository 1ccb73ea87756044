using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Host function support for the legacy CalcInt interest function.</summary>
public static class PascalContractInterest
{
    private static ApiException Invalid(string reason) =>
        new(422, "interest_argument", "CalcInt: " + reason);
    /// <summary>
    /// CalcInt returns a string and takes five or more arguments, with no upper limit.
    /// </summary>
    public static Pascal.PascalHostFunctionSignature Signature { get; } = new("string", 5, int.MaxValue, true);
}
