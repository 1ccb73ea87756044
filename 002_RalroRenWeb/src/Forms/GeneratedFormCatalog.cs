namespace RalroRen.Web.Forms;

/// <summary>
/// Names of the procedures that generated form scripts declare for their numbered buttons.
/// </summary>
internal static class GeneratedFormCatalog
{
    /// <summary>
    /// The procedure behind button <paramref name="index"/> of a hook, e.g. "fEndEditInline" and "1"
    /// give "fEndEditInline1".
    /// </summary>
    internal static string ButtonProcedure(string hook, string index) => hook + index;
}
