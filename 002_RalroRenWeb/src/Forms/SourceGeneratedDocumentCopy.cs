using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Copies the persisted name, dates, greeting, body and signature of a
// generated document when a new one is created from it.
internal static class SourceGeneratedDocumentCopy
{
    internal const string Hook = "utworzNapodstawie";

    /// <summary>
    /// Only button btn21 on the default generated-document form, with the hook compared
    /// case-insensitively, triggers the copy.
    /// </summary>
    internal static bool Matches(XmlForm? form, LegacyFormLayoutAction? button, string hook) =>
        form is not null && button is not null &&
        form.Module == "04_dokumenty_gen" &&
        form.Key == "dk_dokumenty_gen:default" &&
        button.Kind == "xml-button" && button.Name == "btn21" &&
        hook.Equals(Hook, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only persisted fields from this list are copied; a field with no value in the context gets
    /// an empty string.
    /// </summary>
    internal static Dictionary<string, string> Defaults(XmlForm form,
        PascalExecutionContext context) =>
        form.Fields.Where(field => field.Persist && field.Name is
            "nazwa" or "data_od" or "data_do" or
            "tresc_naglowek" or "tresc" or "tresc_stopka")
            .ToDictionary(field => field.Name,
                field => context.Values.GetValueOrDefault(field.Name, ""),
                StringComparer.OrdinalIgnoreCase);
}
