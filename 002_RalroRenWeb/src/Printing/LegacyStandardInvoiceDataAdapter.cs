/*
 * Checks a legacy invoice input and turns it into LegacyStandardInvoiceData for the standard
 * invoice template. Prepare copies the header, print options, variables and payment values into
 * case-insensitive dictionaries. It then rejects every variant it does not rebuild by throwing
 * LegacyStandardInvoiceException with a code and a Polish message. Only after all checks pass does
 * it build the miscellaneous map, the root values, a "dozaplaty" node and a list of warnings. The
 * private helpers share one lookup rule: keys match in any case, and a missing key reads as an
 * empty string.
 */
using System.Globalization;
using System.Xml.Linq;

namespace RalroRen.Web.Printing;

public sealed class LegacyStandardInvoiceDataAdapter
{
    public LegacyStandardInvoiceData Prepare(
        LegacyStandardInvoiceInput input,
        DateTimeOffset? preparedAt = null)
    {
        // A null input throws ArgumentNullException before anything is copied or checked.
        ArgumentNullException.ThrowIfNull(input);
        // The copies use OrdinalIgnoreCase comparers, so later lookups match keys whatever their
        // case.
        var header = Copy(input.Header);
        var options = Copy(input.PrintOptions);
        var variables = Copy(input.Variables);
        var paymentValues = Copy(input.PaymentValues);

        // Required throws the MissingSnapshot code for an absent or empty key, so a missing id_dt
        // is reported as missing rather than as an unsupported document type.
        if (Required(header, "id_dt") != "0" || Required(header, "id_dl") != "0")
        {
            throw Unsupported(
                "DocumentType",
                "Pierwszy adapter TPL obsługuje zwykłą fakturę sprzedaży i proformę (id_dt=0, id_dl=0).");
        }

        if (Required(header, "waluta_kod") != "PLN" ||
            Required(header, "waluta_kod_wyd") != "PLN")
        {
            throw Unsupported("Currency", "Rozliczenia i wydruki w walutach innych niż PLN wymagają starego kontraktu kursów.");
        }

        if (Required(input.Company, "waluta") != "PLN")
        {
            throw Unsupported("CompanyCurrency", "Wymagany jest snapshot firmainfo('waluta')=PLN dla zwykłego wydruku PLN.");
        }

        // Each listed field must be empty or "0". For example, zaliczka = "1" throws
        // AdvancedInvoice with the field name in the message.
        foreach (var field in (ReadOnlySpan<string>)["id_korektyref", "id_faktury_zal", "zaliczka", "koncowa", "marza", "drukuj_w_pln", "fundusz_promocji2", "faktura_wydruk"])
        {
            if (Get(header, field) is not ("" or "0"))
                throw Unsupported("AdvancedInvoice", $"Pole '{field}' wymaga nieodtworzonego wariantu faktury.");
        }

        var proforma = Get(header, "proforma");
        if (proforma is not ("" or "0" or "1")) throw Unsupported("Proforma", "Nieznany wariant proformy.");
        // An unparsable row_status passes this check; only a value that parses to a negative
        // number rejects the invoice.
        if (decimal.TryParse(Get(header, "row_status"), out var rowStatus) && rowStatus < 0) throw Unsupported("DeletedInvoice", "Usunięta faktura nie może być drukowana.");
        var calculation = Required(header, "typ_obliczen_sprzedaz");
        if (calculation is not ("0" or "1")) throw Unsupported("CalculationType", "Nieznany sposób obliczania faktury.");
        // The results are discarded; these two calls only require that the fields are present and
        // non-empty.
        _ = Required(header, "nrdok");
        _ = Required(header, "data_dokumentu");
        // Amount uses the invariant culture, so "12.50" parses and "12,50" throws InvalidAmount.
        var gross = Amount(Required(paymentValues, "gross_amount"), "gross_amount");
        var cash = Amount(Required(paymentValues, "cash_total"), "cash_total");
        // NumberStyles.None accepts only plain digits, so "-1", "+2" or " 2" all throw
        // SettlementCount.
        if (!int.TryParse(Required(paymentValues, "settlement_count"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var settlementCount) || settlementCount < 0)
            throw Unsupported("SettlementCount",
                "Wymagany jest poprawny stan powiązanych rozliczeń z view_rozlicz_fak.");
        // Any linked settlement or non-zero cash rejects the print, so every invoice that reaches
        // the code below has cash equal to zero.
        if (settlementCount > 0 || cash != 0)
            throw Unsupported("Settlements",
                "Wpłaty częściowe/KP/KW/przelewy wymagają pełnej listy rozliczeń i oryginalnego " +
                "fwyliczPozostalo; nie używam wartości brutto jako zastępstwa.");
        // Lower-cased here so the wplacono test further down matches "Zapłacona" in any case.
        var payment = Get(header, "termin_platnosci").ToLowerInvariant();

        var misc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["dom_waluta"] = Get(input.Company, "waluta"),
            ["inlinemode"] = "false",
            ["getlang"] = "pl",
            ["waluta_kod_wyd"] = "PLN",
            ["typ"] = "0",
            ["fundusz_promocji2"] = "0",
            ["a_nazwa_ext"] = IntelligentName(header, "a_", Get(header, "a_osobafirma") == "1"),
            ["b_nazwa_ext"] = IntelligentName(header, "b_"),
            ["k_nazwa_ext"] = IntelligentName(header, "k_"),
            ["forma_platnosci"] = Get(header, "forma_platnosci").Length > 1 ? Get(header, "forma_platnosci") : "",
            ["termin_platnosci"] = Get(header, "termin_platnosci"),
            ["termin_p_data"] = Get(header, "termin_p_data"),
            ["shownetto"] = Get(variables, "shownetto") is ("" or "true") ? "1" : "0",
            ["zwolnienie_z_podatku"] = Get(header, "zwolnienie_z_podatkuvar"),
            ["lista_kpkw_var"] = Get(variables, "lista_kpkw"),
            ["towar_odebrano"] = Get(header, "towar_odebrano"),
            ["pokaz_zdjecie"] = "0",
            ["pokaz_zdjecie_auto"] = "false",
            ["status_platnosci_int"] = After(Get(header, "status_platnosci"), new DateTime(2010, 12, 30)) ? "1" : "0",
            ["konto_bankowe"] = Get(header, "konto_bankowe_2") == "0" ? "" : Get(header, "konto_bankowe_2")
        };

        var reverseCharge = LegacyInvoiceReverseChargeSnapshot.VisibleValue(header);
        if (reverseCharge is not null) misc["odwrotne_obciazenie"] = reverseCharge;

        var parent = Get(header, "nrdok_pow");
        // Commas become semicolons, then every semicolon becomes ", ". For example, "A,B;C"
        // becomes "A;B;C" and then "A, B, C".
        if (parent is { Length: > 0 }) misc["nrdok_pow"] = parent.Replace(',', ';').Replace(";", ", ", StringComparison.Ordinal);
        // A chosen account, or domyslne_konto = "true", stops the print, so wyswietl_konto is only
        // ever set to "false".
        if (misc["konto_bankowe"] != "" || Get(variables, "domyslne_konto") == "true") throw Unsupported("BankAccount", "Wybrane konto bankowe wymaga adaptera fWyswietlKonto/fGetInfoKontaBankowego.");
        misc["wyswietl_konto"] = "false";
        var dueDate = Get(header, "termin_p_data");
        // The suffix needs a non-blank due date and a term other than exactly "Zapłacona" (this
        // test is case-sensitive, unlike the one above). A date text of 19 characters keeps only
        // its first 10.
        misc["termin_platnosci_data"] = dueDate.Trim() is { Length: > 0 } && Get(header, "termin_platnosci").Trim() != "Zapłacona" ? (" (do dnia " + dueDate[..Math.Min(10, dueDate.Length)] + ")") : "";
        // Each variable is copied as given; an empty or missing value takes the default on the
        // right.
        foreach (var pair in new[]
                 {
                     ("ukryj_symbol_klienta", "false"), ("logo_po_lewej", "false"), ("domyslne_konto", "false"),
                     ("faktura_telefon", "false"), ("kod_kreskowy_pozycja", "false"), ("opc_wystawiajacy", "false"),
                     ("drukuj_dokf_date_waznosci", "")
                 })
            misc[pair.Item1] = Value(variables, pair.Item1, pair.Item2);
        
        // The first non-empty name wins, then the second, then "true".
        misc["drukuj_serie"] = Value(variables, "DrukujSerieProduktu", Value(variables, "drukuj_serie", "true"));
        misc["drukuj_w_kolumnie"] = Value(variables, "DrukujwKolumnie", Value(variables, "drukuj_w_kolumnie", "true"));
        misc["starywygladfaktury"] = Value(variables, "StaryWygladFaktury", "false");
        // drukuj_pkwiu, drukuj_symbol and drukuj_gtu are only added when at least one line carries
        // that value; otherwise the keys are absent from misc.
        if (input.Lines.Any(line => Get(line.Values, "pkwiu") != "")) misc["drukuj_pkwiu"] = Value(variables, "DrukujSymbolPKWIU", "true");

        if (input.Lines.Any(line => Get(line.Values, "symbol") != "")) misc["drukuj_symbol"] = Value(variables, "DrukujSymbolProduktuFak", "true");
        if (input.Lines.Any(line => Get(line.Values, "gtu") != "")) misc["drukuj_gtu"] = "true";

        // A group_foto in the header takes precedence over looking at the lines. It must be plain
        // non-negative digits; 0 switches photos off, and any other count copies pokaz_zdjecie
        // from the header.
        if (Get(header, "group_foto") != "")
        {
            if (!int.TryParse(Get(header, "group_foto"), NumberStyles.None, CultureInfo.InvariantCulture, out var groups) || groups < 0)
                throw Unsupported("PhotoSnapshot", "Nieprawidłowy źródłowy snapshot group_foto.");
            misc["pokaz_zdjecie"] = groups == 0 ? "0" : Get(header, "pokaz_zdjecie");
            misc["pokaz_zdjecie_auto"] = groups == 0 ? "false" : "true";
        }
        else if (input.Lines.Any(line => line.RelatedNodes.Count > 0))
        {
            // Automatic photos are on only if some related node of some line has a non-empty foto
            // descendant; with no related nodes at all, the defaults of "0"/"false" remain.
            misc["pokaz_zdjecie_auto"] = input.Lines.Any(line =>
                line.RelatedNodes.Any(node => node.Descendants("foto").Any(foto => foto.Value != ""))) ? "true" : "false";
        }

        // tytul is "-" when the document number contains "faktura" in any case.
        var rootValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["mini"] = "0",
            ["tytul"] = Get(header, "nrdok").Contains("faktura", StringComparison.OrdinalIgnoreCase) ? "-" : "",
            ["id_typ_dokumentu"] = "0",
            ["typ_dokumentu"] = "faktury",
            ["wplacono"] = payment is "zapłacona" or "zaplatil" or "bezahlt" or "paid" ? "1" : "0",
            ["pozostalo"] = Text(gross - cash),
            ["pozostalo_przed"] = "0",
            ["pozostalo_opis"] = ""
        };

        // The XElement copy constructor deep-copies each node, so the settlement node is added to
        // new elements and the input list stays untouched.
        var additionalNodes = input.AdditionalRootNodes.Select(node => new XElement(node)).ToList();
        var settlements = new XElement("dozaplaty",
            new XAttribute("brutto", Text(gross)), new XAttribute("wplacono", Text(cash)),
            new XAttribute("procent1", "0"), new XAttribute("popotraceniu", ""),
            new XAttribute("przedpotraceniem", ""));
        additionalNodes.Add(settlements);

        // The first warning is always present, so the list is never empty.
        var warnings = new List<string>
        {
            "Odczytowy adapter standardowego TPL: nie wykonano jeszcze skutków fonprintbefore/fonprintFaktura ani pytania/transportu KSeF."
        };
        // The barcode warning appears unless the input already has a "barcode" root node or
        // ukryj_barcode is "1".
        if (!additionalNodes.Any(node => node.Name.LocalName == "barcode") &&
            Get(options, "ukryj_barcode") != "1")
            warnings.Add("Kod kreskowy dokumentu wymaga wyniku oryginalnego fKodKreskowyImg/adaptera kodów; nie został wygenerowany.");
        if (Get(header, "towar_info") != "" || Get(header, "id_projekt") is not ("" or "0") ||
            Get(header, "id_dokumentu") is not ("" or "0"))
            warnings.Add("Dodatkowe powiązania dokumentu wymagają pełnego snapshotu źródłowego; lista MissingValuePaths pokaże nieprzygotowane dane.");

        // Header, options and misc are this method's own dictionaries, while Company, Lines and
        // Vat are passed through from the input as they are.
        var snapshot = new LegacyInvoiceSnapshot
        {
            Header = header, Company = input.Company, PrintOptions = options,
            Miscellaneous = misc, RootValues = rootValues, Lines = input.Lines,
            Vat = input.Vat, AdditionalRootNodes = additionalNodes,
            AdditionalMiscellaneousNodes = LegacyInvoiceCommentSnapshot.Build(input.Comments, preparedAt)
        };
        return new LegacyStandardInvoiceData(snapshot, warnings);
    }

    private static Dictionary<string, string> Copy(IReadOnlyDictionary<string, string> source) =>
        new(source, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This is a linear scan. An absent key yields a default pair whose Value is null, which
    /// becomes "". If two keys differ only in case, the first one enumerated wins.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> values, string key) =>
        values.FirstOrDefault(value => value.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value ?? "";

    /// <summary>
    /// An empty value counts as missing, so the fallback also replaces "".
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        var value = Get(values, key);
        return value is { Length: > 0 } ? value : fallback;
    }

    private static string Required(IReadOnlyDictionary<string, string> values, string key)
    {
        var value = Get(values, key);
        return value is { Length: > 0 } ? value :
            throw Unsupported("MissingSnapshot", $"Brakuje jawnego snapshotu pola '{key}'.");
    }

    private static decimal Amount(string value, string key) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) ? amount :
            throw Unsupported("InvalidAmount", $"Nieprawidłowy snapshot kwoty '{key}'.");

    /// <summary>
    /// Parsing uses the invariant culture and allows surrounding spaces; text that does not parse
    /// gives false rather than an error.
    /// </summary>
    private static bool After(string value, DateTime boundary) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed) && parsed > boundary;

    /// <summary>
    /// With nazwa "X", imie "A" and nazwisko "B", concatenate gives "X A B", and an empty nazwa
    /// gives "A B". Each "|" then becomes an HTML line break.
    /// </summary>
    private static string IntelligentName(IReadOnlyDictionary<string, string> values, string prefix, bool concatenate = false)
    {
        var name = Get(values, prefix + "nazwa");
        if (concatenate || name == "")
            name = (concatenate ? name + " " : "") + Get(values, prefix + "imie") + " " + Get(values, prefix + "nazwisko");
        return name.Replace("|", "<br />", StringComparison.Ordinal);
    }

    private static string Text(decimal amount) => amount.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// This only creates the exception; each caller throws it.
    /// </summary>
    private static LegacyStandardInvoiceException Unsupported(string code, string message) => new(code, message);
}
