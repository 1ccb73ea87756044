/*
 * Recognises the two form buttons that create a reminder and builds the default fields for the new
 * reminder. Match compares module, form key, button name and lower-cased hook exactly against two
 * fixed combinations, and only for "xml-field-button" buttons. Defaults then fills a string map
 * from the current record, and any field missing from the record reads as an empty string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

internal static class SourceFormReminders
{
    internal static SourceFormReminder? Match(XmlForm form, LegacyFormLayoutAction? button, string hook)
    {
        if (button is not { Kind: "xml-field-button" }) return null;
        return (form.Module, form.Key, button.Name, hook.ToLowerInvariant()) switch
        {
            ("02_dane_kontaktowe_klient", "dk_firmy:idfirma", "button2", "dodajprzypomienie2")
                => SourceFormReminder.Contact,
            ("21_hprojekt_preview", "dk_hprojekty:default", "b1", "dodajprzypomienie")
                => SourceFormReminder.HrProject,
            _ => null
        };
    }

    internal static Dictionary<string, string> Defaults(SourceFormReminder kind,
        PascalExecutionContext context, string userId, DateTime now)
    {
        // Missing record fields become "", so the name never contains "null" and an empty phone
        // number is skipped.
        string Value(string field) => context.Values.GetValueOrDefault(field) ?? "";
        var contact = kind == SourceFormReminder.Contact;
        var arguments = new Dictionary<string, string>
        {
            ["data_zadania"] = now.AddDays(7).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["f1"] = context.RecordId, ["idu"] = userId, ["typ_cyklu"] = "0",
            ["s1"] = contact ? "dk_firmy" : "dk_hprojekty",
            ["s2"] = contact ? "idfirma" : "", ["typ"] = "2",
            ["nazwa"] = contact
                ? "Przypomnienie do firmy: " + Value("nazwa") + " " + Value("imie") + " " + Value("nazwisko")
                : "Przypomnienie do projektu HR " + Value("tytul"),
            ["telefon"] = new[] { Value("komorka"), Value("telefon"), Value("telefon2") }.FirstOrDefault(value => value.Length > 0) ?? "",
            ["email"] = Value("email")
        };
        // Only the contact reminder gets idf, and it repeats the record id already stored in f1.
        if (contact) arguments["idf"] = context.RecordId;
        return arguments;
    }
}
