namespace RalroRen.Web.Forms;

/// <summary>Source-form presentation capabilities backed by operational Pascal actions.</summary>
public static class SourceOperationalForms
{
    /// <summary>Whether a form is the source-driven User Cart presentation case.</summary>
    public static bool UserCart(XmlForm form)
    {
        // Module, key, table and variant must all match exactly, compared ordinally and
        // case-sensitively.
        return form.Module == "04_sprzedaz"
            && form.Key == "dk_sprzedaz:default"
            && form.Table == "dk_sprzedaz"
            && form.Variant == "default";
    }

    /// <summary>
    /// Only module and key are checked, so this overload can match forms that the XmlForm overload
    /// rejects.
    /// </summary>
    public static bool UserCart(string module, string key) => module == "04_sprzedaz" && key == "dk_sprzedaz:default";

    /// <summary>
    /// The positions table must be named dk_sprzedaz_pr and also be the child table of its parent
    /// link.
    /// </summary>
    internal static bool CartPositions(string module, string key, LegacyFormShowTable table) =>
        UserCart(module, key) && table.Name == "dk_sprzedaz_pr" && table.ParentLink?.ChildTable == "dk_sprzedaz_pr";
}
