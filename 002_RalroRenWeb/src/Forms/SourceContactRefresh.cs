/*
 * Recognises the contact refresh button. This is an xml-field-button named btn4 that is visible
 * only when d_id exists and runs the faktualizuj hook, on one of four module and form-key pairs.
 * Fields names the 20 contact columns involved.
 */
namespace RalroRen.Web.Forms;

internal static class SourceContactRefresh
{
    internal const string Hook = "faktualizuj";

    /// <summary>
    /// The hook is compared case-insensitively, but module, form key, button kind, name and
    /// dynamicvisible must match exactly. Each module is accepted only with its own key:
    /// 02_windykacja needs dk_windykacja:default.
    /// </summary>
    internal static bool Matches(
        XmlForm form, LegacyFormLayoutAction? button, string hook)
    {
        return button is { Kind: "xml-field-button", Name: "btn4" } &&
            button.Attributes.GetValueOrDefault("dynamicvisible") == "ifidexist#d_id" &&
            hook.Equals(Hook, StringComparison.OrdinalIgnoreCase) &&
            (
                form.Module is "02_zaplanowane_zadania_connect" &&
                    form.Key == "dk_planner_connect:default"
                || form.Module is "02_spr_zlecenia" && form.Key == "dk_zleceniasprawy:default"
                || form.Module is "02_sprawy_spadkowe" &&
                    form.Key == "dk_spr_spad:default"
                || form.Module is "02_windykacja" && form.Key == "dk_windykacja:default"
            );
    }

    internal static readonly IReadOnlyList<string> Fields = new[]
    {
        "nazwa", "imie", "nazwisko", "ulica", "numer_budynku", "numer_lokalu",
        "panpani", "kraj", "kod_pocztowy", "miejscowosc", "nip", "regon", "telefon",
        "komorka", "pesel", "krs", "bank", "osobafirma", "symbol", "email"
    };
}
