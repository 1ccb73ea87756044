/*
 * Defines the fixed catalogue of tables the wide global search can scan, one record per results
 * panel, kept in legacy scope order in All. Each record names a database table, a module key and a
 * caption, plus space-separated column lists for the title, detail and searched fields. Variant
 * stays "default" except on three entries. Table is unique across the twenty entries, but Module
 * repeats: 03_magazyn and 02_dane_kontaktowe each appear twice, so Module alone cannot identify a
 * panel. No entry in All sets any of the four init-only flags, so every catalogue panel leaves
 * them false.
 */
namespace RalroRen.Web.Database;

using System.Diagnostics.CodeAnalysis;

/// <summary>Wide list — legacy <c>frmGlobalSearchFind.wideSearch(here = false)</c>.</summary>
[SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling", Justification = "Static catalogue of searchable legacy panels; the constructor argument list mirrors legacy table metadata.")]
internal sealed record GlobalSearchTable(string Table, string Module, string Caption, string Title, string Detail, string Search, string Variant = "default")
{
    /// <summary>
    /// This flag is init-only, so it can be set only in an object initializer or a with-expression,
    /// for example All[0] with { SearchFullName = true }; the copy then differs from the original
    /// under record equality.
    /// </summary>
    internal bool SearchFullName { get; init; }

    /// <summary>
    /// This defaults to false. Like the other flags, it takes part in the synthesized record Equals
    /// and GetHashCode, so two panels that differ only here are not equal.
    /// </summary>
    internal bool ExactMatch { get; init; }

    /// <summary>
    /// This is false on every catalogue entry unless a caller builds a copy with the flag set; the
    /// shared All array itself cannot be changed through this property.
    /// </summary>
    internal bool ActiveOnly { get; init; }

    /// <summary>
    /// This starts false, as it does on every entry listed below. A panel needing it must set it
    /// when the record is created, because no setter exists afterwards.
    /// </summary>
    internal bool MatchFormattedNumber { get; init; }

    /// <summary>Legacy search scope order from <c>frmGlobalSearchFind.wideSearch</c>, one panel per case.</summary>
    internal static readonly GlobalSearchTable[] All =
    [
        new("dk_zamowienia", "05_zamowienia", "Zamówienia", "nrdok", "a_nazwa a_imie a_nazwisko", "nrdok a_nazwa a_nazwisko a_nip a_email"),
        new("dk_faktury", "04_faktury", "Faktury i paragony", "nrdok", "a_nazwa a_imie a_nazwisko", "nrdok a_nazwa a_nazwisko a_nip a_email", "idsprzedazowa"),
        new("dk_oferty", "03_oferty", "Zapytania i oferty", "symbol", "d_nazwa d_imie d_nazwisko", "symbol d_nazwa d_nazwisko d_nip d_email d_komorka", "wychodzaca"),
        new("dk_planner", "02_zaplanowane_zadania", "Zaplanowane zadania", "tytul", "typ d_nazwa d_imie d_nazwisko", "tytul d_nazwa d_nazwisko d_nip d_email d_komorka"),
        new("dk_ks_koresp", "03_ksiazka_korespondencji", "Książka korespondencji", "symbol", "nazwa imie nazwisko", "symbol nazwa imie nazwisko email nip komorka telefon"),
        new("dk_dokumenty", "03_magazyn", "Dokumenty magazynowe", "nrdok", "a_nazwa a_imie a_nazwisko", "nrdok a_nazwa a_imie a_nazwisko a_nip"),
        new("dk_zlecenia_tlum", "39_zlecenia_tlumaczenia", "Zlecenia tłumaczeń", "nrdok", "a_nazwa a_imie a_nazwisko", "nrdok a_nazwa a_imie a_nazwisko a_nip a_email a_komorka a_telefon"),
        new("dk_projekty", "01_projekty", "Projekty", "symbol", "nazwa w_imie w_nazwisko", "symbol i_nazwa i_imie i_nazwisko i_nip i_email i_komorka"),
        new("dk_rejestr_zgloszen", "03_rejestr_zgloszen", "Zgłoszenia", "symbol", "tytul d_imie d_nazwisko", "symbol tytul d_nazwa d_imie d_nazwisko d_email d_telefon"),
        new("dk_serwis", "10_serwisrekl", "Serwis i reklamacje", "symbol", "nazwa imie nazwisko", "symbol nazwa imie nazwisko nip telefon email"),
        new("dk_magazyn", "03_magazyn", "Indeks produktów", "symbol", "nazwa", "symbol nazwa"),
        new("dk_dyspozycje", "11_dyspoyzcje", "Dyspozycje", "nrdok", "a_nazwa a_imie a_nazwisko", "nrdok a_nazwa a_imie a_nazwisko a_nip a_email a_komorka"),
        new("dk_ubezpieczenia", "03_ubezpieczenia", "Ubezpieczenia", "symbol", "nazwa imie nazwisko", "symbol nazwa imie nazwisko nr_polisy nip telefon"),
        new("dk_rejestr_umow", "03_rejestr_umow", "Rejestr umów", "symbol", "nazwa imie nazwisko", "symbol nazwa imie nazwisko nip telefon"),
        new("dk_rej_pojazdow", "01_rejestr_pojazdow", "Rejestr pojazdów", "nr_rej", "marka nr_nadwozia seria_dow_rej", "symbol nr_rej nr_nadwozia seria_dow_rej a_imie a_nazwisko a_nip a_telefon"),
        new("dk_firmy", "02_dane_kontaktowe", "Dane kontaktowe", "nazwa", "imie nazwisko", "nip nazwa imie nazwisko telefon komorka regon krs email", "idfirma"),
        new("dk_pracownicy", "02_dane_kontaktowe", "Pracownicy kontrahentów", "nazwa", "imie nazwisko", "nip nazwa imie nazwisko telefon komorka email"),
        new("dk_produkcja", "10_produkcja", "Produkcja", "a_nazwa", "a_imie a_nazwisko", "a_nip a_nazwa a_imie a_nazwisko a_telefon a_komorka a_email"),
        new("dk_kasa", "04_dokumenty_kasowe", "Dokumenty kasowe", "a_nazwa", "a_imie a_nazwisko", "a_nip a_nazwa a_imie a_nazwisko"),
        new("dk_bilingi_dt", "09_bilingi", "Bilingi", "symbol", "konto uwagi", "symbol konto uwagi"),
    ];
}
