/*
 * Recognises contact-save buttons, prepares the scripted helper call they trigger and limits the
 * SQL that call may run. Match uses the form's table, module and button name to choose Address
 * (prefix a_, link a_id) or Contract (no prefix, link idu, also needing id_akta_os). Prepare turns
 * the chosen record into a lifecycle event that calls SprawdzDaneKontaktoweExt with the record's
 * prefix and link. RequireInsert rejects any statement other than an insert of allowed contact
 * columns into dk_firmy.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed record SourceContactSave(
    string Prefix, string Link, string? BlockingLink = null)
{
    internal const string Helper = "SprawdzDaneKontaktoweExt";

    private static readonly SourceContactSave Address = new("a_", "a_id");
    private static readonly SourceContactSave Contract =
        new("", "idu", "id_akta_os");

    private static readonly Regex Insert = new(
        @"\AINSERT INTO `dk_firmy` \((?<fields>`[a-z0-9_]+`(?:,`[a-z0-9_]+`)*)\) " +
        @"VALUES \(@v[0-9]+(?:,@v[0-9]+)*\)\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase |
        RegexOptions.NonBacktracking);

    /// <summary>
    /// This is the allowlist for RequireInsert, compared case-insensitively. Any column outside it
    /// fails the whole insert.
    /// </summary>
    private static readonly HashSet<string> ContactFields = new(
        new[]
        {
            "add_id_users", "add_time", "id_opiekun", "id_oddzial", "nazwa", "ulica",
            "numer_budynku", "numer_lokalu", "kod_pocztowy", "miejscowosc", "kraj",
            "imie", "nazwisko", "telefon", "komorka", "osobafirma", "waluta_kod",
            "regon", "email", "nip", "symbol", "rabat", "bank", "pesel", "dowod",
            "wydany_przez", "miejsce_urodzenia", "data_urodzenia", "stan_cywilny",
            "rodzaj_meldunku", "miejsce_zatrudnienia", "imie_matki", "imie_ojca",
            "k_nazwa", "k_imie", "k_nazwisko", "k_ulica", "k_numer_budynku",
            "k_kod_pocztowy", "k_miejscowosc", "k_kraj", "row_status"
        }, StringComparer.OrdinalIgnoreCase);

    internal static SourceContactSave? Match(
        XmlForm form, LegacyFormLayoutAction? button, string hook)
    {
        // The hook name is compared case-insensitively, while variant and button kind must match
        // exactly.
        if (form.Variant != "default" || button is null ||
            button.Kind != "xml-field-button" ||
            !hook.Equals("ZapiszRekordKontaktowy", StringComparison.OrdinalIgnoreCase))
            return null;
        // Table and module names are matched exactly. Any combination not listed gives null.
        SourceContactSave? action = (form.Table, form.Module, button.Name) switch
        {
            ("dk_rezerwacje", "02_rezerwacje" or "02_rezerwacje_preview" or
                "02_rezerwacje_kemping" or "02_rezerwacje_parking" or
                "02_rezerwacje_hotel" or "02_rezerwacje_kemping_apk_user" or
                "02_rezerwacje_parking_apk_user", "button_dk2") => Address,
            ("dk_rezer_poj", "01_rejestr_pojazdow" or "01_rejestr_pojazdow_cz" or
                "01_rejestr_pojazdow_portal" or "01_rejestr_pojazdow_apk" or
                "01_rejestr_pojazdow_apk_preview" or "01_rejestr_pojazdow_apk_user" or
                "01_rejestr_pojazdow_portal_apk_preview", "button_dk2") => Address,
            ("dk_klient_kampanii", "06_call_center", "button_glowna3") => Address,
            ("dk_klient_kampanii", "06_kampanie", "button_podstawowe3") => Address,
            ("dk_rejestr_umow", "03_rejestr_umow_aps" or "03_rejestr_umow_user",
                "button_glowna2") => Contract,
            ("dk_rezer_poz", "12_rezerwacja_komis", "button_dk2") => Address,
            ("dk_zlecenia_rej_zgl", "03_rejestr_zgloszen_urz", "button_dk2c") => Address,
            _ => null
        };
        // The button must be visible only while the link is empty; for Address that is
        // "ifidnoexist#a_id". The form must also store the link field. For Contract, it must also
        // store id_akta_os.
        return action is not null &&
            button.Attributes.GetValueOrDefault("dynamicvisible") ==
            "ifidnoexist#" + action.Link &&
            form.Fields.Any(field => field.Name == action.Link && field.Persist) &&
            (action.BlockingLink is null ||
                form.Fields.Any(field => field.Name == action.BlockingLink &&
                    field.Persist)) ? action : null;
    }

    /// <summary>
    /// Returns null unless the shared script is supported and declares the helper in unit
    /// functions_autohint. The helper must take no by-reference parameters and must take string,
    /// string, boolean, string, with type names compared case-insensitively. The argument array
    /// fits that order: Prefix, Link, false, "forcesave". The event keeps this record in
    /// ContactSave.
    /// </summary>
    internal FormLifecycleEvent? Prepare(PascalPreparedScript? shared) =>
        shared is null || !shared.Analysis.IsSupported ||
            !shared.HookSignatures.TryGetValue(Helper, out var signature) ||
            !signature.UnitName.Equals(
                "functions_autohint", StringComparison.OrdinalIgnoreCase) ||
            signature.Parameters.Any(parameter => parameter.ByReference) ||
            !signature.Parameters.Select(parameter => parameter.Type.ToLowerInvariant())
                .SequenceEqual(new[] { "string", "string", "boolean", "string" }) ? null :
            new FormLifecycleEvent(
                new[] { new FormPreparedScript(signature.UnitName, shared) },
                new[] { Helper }, new object?[] { Prefix, Link, false, "forcesave" }) { ContactSave = this };

    /// <summary>
    /// The captured column list is split on commas and the backticks stripped, and each name is
    /// checked against ContactFields. For example, a statement that also writes `haslo` fails with
    /// a 422.
    /// </summary>
    internal static void RequireInsert(string sql)
    {
        var match = Insert.Match(sql);
        if (!match.Success || match.Groups["fields"].Value.Split(',')
                .Any(field => !ContactFields.Contains(field.Trim('`'))))
            throw new ApiException(422, "form_contact_write_scope",
                "Zapis kontaktu może dodać tylko dane kontaktowe do tabeli kontrahentów.");
    }
}
