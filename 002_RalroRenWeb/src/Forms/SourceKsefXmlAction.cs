namespace RalroRen.Web.Forms;

// Narrow bridge only — the real KSeF behavior lives in the PAS files and is
// invoked on the source route by pobierzXMLzKsef/importujKSEFXMLpoNumerze.
internal static class SourceKsefXmlAction
{
    /// <summary>
    /// Applies to both sales and purchase invoice forms, but only when the event runs
    /// pobierzXMLzKsef as its single hook.
    /// </summary>
    internal static bool Applies(XmlForm form, FormLifecycleEvent action) =>
        form.Module == "04_faktury"
        && form.Key is "dk_faktury:idsprzedazowa" or "dk_faktury:idzakupowa"
        && action.Hooks is [var hook]
        && hook.Equals("pobierzXMLzKsef", StringComparison.OrdinalIgnoreCase);
}
