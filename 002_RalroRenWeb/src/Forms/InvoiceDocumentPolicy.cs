/*
 * Validates invoice documents, passed as field dictionaries or name-to-value lookups, against
 * fixed rules for kind, currency, numbering and links, and throws an ApiException with status 422
 * when a rule fails. RequireSalesWorkflow sends a sale to the advance, final or plain rules, and
 * each of these ends in RequireSale. RequireSale gathers one message per bad field and throws them
 * together. Other checks compare a before lookup with an after lookup so that saved identity,
 * currency and kind cannot change. Kinds with a fixed VAT rate map to a LineRatePolicy, which is
 * checked on incoming rows or on stored rows through SQL.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Forms;

public static class InvoiceDocumentPolicy
{
    /// <summary>
    /// Runs the shared sale checks for a domestic PLN sale of kind "0" with no foreign currency;
    /// with ordinaryOnly set, the proforma flag must also be "0".
    /// </summary>
    public static void RequireStandardSale(IReadOnlyDictionary<string, string> values,
        bool ordinaryOnly = false)
    {
        RequireSale(values, ordinaryOnly, false);
    }

    /// <summary>
    /// The sale the current values describe: an advance or a final invoice by their own rules,
    /// otherwise a sale of its kind (domestic or a dedicated kind, foreign currency allowed), a
    /// correction with the correction messages.
    /// </summary>
    internal static void RequireSalesWorkflow(IReadOnlyDictionary<string, string> values,
        bool correction = false, bool advance = false)
    {
        // A missing kind counts as the domestic kind "0".
        var kind = values.GetValueOrDefault("id_dl") ?? "0";
        var proforma = values.GetValueOrDefault("proforma") == "1";
        // Kind "6" always takes the advance rules, even when advance is false. A kind that is
        // neither "0" nor a dedicated sales kind is passed to RequireSale as "0", so the id_dl
        // check reports it: for example, id_dl "12" is compared with "0" and gives an error.
        if (advance || kind == "6")
            RequireAdvance(values, proforma);
        else if (values.GetValueOrDefault("koncowa") == "1")
            RequireFinal(values, proforma);
        else
            RequireSale(values, false, true, kind == "0" || HasDedicatedSalesKind(kind) ? kind : "0",
                false, correction);
    }

    internal static void RequireAdvance(
        IReadOnlyDictionary<string, string> values,
        bool proforma = false, bool allowOffer = false)
    {
        // A non-proforma advance runs with ordinaryOnly set, so its proforma field must be "0"; a
        // proforma advance may hold "0" or "1" here and is narrowed by the next check.
        RequireSale(values, !proforma, true, "6");
        // A proforma advance needs the flag exactly "1" and wystaw_dok_mag exactly "0"; a missing
        // wystaw_dok_mag also fails.
        if (proforma && (values.GetValueOrDefault("proforma") != "1" ||
            values.GetValueOrDefault("wystaw_dok_mag") != "0"))
        {
            throw new ApiException(422, "invoice_advance_proforma",
                "Proforma zaliczkowa zachowuje typ proformy i zapis " +
                "bez dokumentu magazynowego.")
            { IsValidation = true };
        }
        // A missing, empty or "0" value counts as no link. A correction link is always refused,
        // and an offer link is refused unless allowOffer is set.
        if (values.GetValueOrDefault("id_korektyref") is not (null or "" or "0") ||
            (!allowOffer && values.GetValueOrDefault("id_oferty") is not (null or "" or "0")))
        {
            throw new ApiException(422, "invoice_advance_reference",
                "Powiązanie zaliczki z korektą lub ofertą wymaga odrębnej obsługi.")
            { IsValidation = true };
        }
    }

    internal static void RequireFinal(
        IReadOnlyDictionary<string, string> values,
        bool proforma)
    {
        // Passing final makes RequireSale demand koncowa "1", and a non-proforma final runs with
        // ordinaryOnly, so its proforma field must be "0".
        RequireSale(values, !proforma, true, "0", true);
        // The stored proforma flag must match the proforma argument exactly. A proforma final also
        // needs wystaw_dok_mag "0", and neither kind of final may link to a correction or an
        // offer.
        if (values.GetValueOrDefault("proforma") !=
            (proforma ? "1" : "0") ||
            (proforma &&
             values.GetValueOrDefault("wystaw_dok_mag") != "0") ||
            values.GetValueOrDefault("id_korektyref") is not (null or "" or "0") ||
            values.GetValueOrDefault("id_oferty") is not (null or "" or "0"))
        {
            throw InvoiceFinalDraft.Invalid();
        }
    }

    internal static void RequireAdvanceCorrection(
        IReadOnlyDictionary<string, string> values)
    {
        // Runs the kind "6" sale rules with proforma forced to "0" and the correction message
        // prefix.
        RequireSale(values, true, true, "6", false, true);
        // All four references must be positive integers, and row_status must be missing, empty or
        // "0".
        if (!PositiveId(values.GetValueOrDefault("id_korektyref")) ||
            !PositiveId(values.GetValueOrDefault("id_zamowienia")) ||
            !PositiveId(values.GetValueOrDefault("id_faktury_zal")) ||
            !PositiveId(values.GetValueOrDefault("a_id")) ||
            values.GetValueOrDefault("row_status") is not (null or "" or "0"))
        {
            throw AdvanceIdentityError();
        }
    }

    private static bool SavedAdvanceState(
        Func<string, string?> value) =>
        value("id_dl") == "6" && value("id_dt") == "0" &&
        IsCurrencyCode(value("waluta_kod")) && value("proforma") is "0" or "1" &&
        value("koncowa") is null or "" or "0" &&
        value("id_korektyref") is null or "" or "0" &&
        value("row_status") is null or "" or "0" or "1" &&
        PositiveId(value("id_zamowienia")) &&
        PositiveId(value("id_faktury_zal")) && PositiveId(value("a_id")) &&
        !string.IsNullOrWhiteSpace(value("nrdok"));

    /// <summary>
    /// NumberStyles.None accepts digits only, so "+5", " 5", "5.0", null and values beyond the long
    /// range fail, and "0" fails the positivity test.
    /// </summary>
    private static bool PositiveId(string? value) =>
        long.TryParse(value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var id) && id > 0;

    internal static void RequireUnchangedAdvanceIdentity(
        Func<string, string?> before, Func<string, string?> after)
    {
        // Identity lookups are compared as raw strings, so null and "" count as different
        // everywhere except for id_proformy.
        var oldId = before("id_proformy");
        var newId = after("id_proformy");
        // id_proformy treats null and "" as "0", so "" then "0" passes. When the old proforma id
        // is positive, the offer id must also stay the same: with before "12", an offer change
        // from "3" to "4" throws.
        if (AdvanceIdentityFields.Any(name => before(name) != after(name)) ||
            (string.IsNullOrEmpty(oldId) ? "0" : oldId) !=
            (string.IsNullOrEmpty(newId) ? "0" : newId) ||
            PositiveId(oldId) && before("id_oferty") != after("id_oferty"))
        {
            throw AdvanceIdentityError();
        }
    }

    /// <summary>
    /// Shared error for advance corrections and for advance identity changes.
    /// </summary>
    private static ApiException AdvanceIdentityError() =>
        new(422, "invoice_advance_identity",
            "Dokument zachowuje numer, typ proformy, walutę, nabywcę, zamówienie " +
            "i identyfikator pierwszej zaliczki.")
        { IsValidation = true };

    /// <summary>
    /// Only exactly three ASCII capitals pass: "EUR" passes, "eur", "EURO" and null fail.
    /// </summary>
    internal static bool IsCurrencyCode(string? value) =>
        value?.Length == 3 && value.All(char.IsAsciiLetterUpper);

    /// <summary>
    /// A domestic sale of kind "0" counts as issued from a receipt when it carries a positive
    /// receipt id.
    /// </summary>
    internal static bool IsInvoiceFromReceipt(
        Func<string, string?> value) =>
        value("id_dt") == "0" && value("id_dl") == "0" &&
        PositiveId(value("id_paragon_fkt"));

    /// <summary>
    /// A comma becomes a dot, so "4,25" parses as 4.25. Only a sign and a decimal point are
    /// allowed, so whitespace or thousands separators fail, and null parses as empty and fails.
    /// </summary>
    internal static bool TryRate(string? value, out decimal rate) =>
        decimal.TryParse((value ?? string.Empty).Replace(',', '.'),
            System.Globalization.NumberStyles.AllowDecimalPoint |
            System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out rate);

    /// <summary>
    /// Zero and negative rates are rejected.
    /// </summary>
    internal static bool PositiveRate(string? value) =>
        TryRate(value, out var rate) && rate > 0;

    internal static void RequirePurchaseCorrection(Func<string, string?> value)
    {
        var currency = value("waluta_kod");
        // The document must be a purchase (id_dt "1") of a purchase-correctable kind. PLN needs no
        // rate, but any other value, including a missing one, must be a valid code with a positive
        // rate. The proforma and final flags must be unset, and the source invoice id must be
        // positive.
        if (value("id_dt") != "1" ||
            !SupportsCorrectionSelection(
                value("id_dl"), true) ||
            (currency != "PLN" && (!IsCurrencyCode(currency) ||
            !PositiveRate(value("waluta_kurs")))) ||
            value("proforma") is not (null or "" or "0") ||
            value("koncowa") is not (null or "" or "0") ||
            !PositiveId(value("id_korektyref")))
            throw new ApiException(422, "invoice_purchase_correction_profile",
                "Edycja wymaga obsługiwanego rodzaju korekty zakupu, " +
                "aktywnej faktury źródłowej oraz prawidłowej waluty i kursu.")
                { IsValidation = true };
    }

    internal static void RequireUnchangedCorrectionCurrency(
        Func<string, string?> before, Func<string, string?> after)
    {
        var oldCurrency = before("waluta_kod");
        var newCurrency = after("waluta_kod");
        // When both sides are PLN or empty, the rates are not compared; "" to "PLN" also passes
        // here.
        if ((oldCurrency is null or "" or "PLN") && newCurrency is null or "" or "PLN")
            return;
        // Otherwise the code must be identical and the rates must parse to equal decimals, with
        // the old rate positive. "4,50" and "4.5" count as equal, while a change from EUR to USD
        // or from 4.5 to 4.6 throws.
        if (oldCurrency != newCurrency || !TryRate(before("waluta_kurs"),
            out var oldRate) || oldRate <= 0 ||
            !TryRate(after("waluta_kurs"), out var newRate) ||
            newRate != oldRate)
            throw new ApiException(422, "invoice_correction_currency",
                "Korekta walutowa zachowuje walutę i kurs zapisane przy jej wystawieniu.")
                { IsValidation = true };
    }

    /// <summary>
    /// A receipt is open only while each of these five fields is missing, empty or "0".
    /// </summary>
    private static bool HasOpenReceiptState(Func<string, string?> value) =>
        value("paragon_status") is null or "" or "0" &&
        value("paragon_opis") is null or "" or "0" &&
        value("paragon_zwrot") is null or "" or "0" &&
        value("id_paragon_fkt") is null or "" or "0" &&
        value("id_korektyref") is null or "" or "0";

    internal static void RequireStoredReceipt(
        IReadOnlyDictionary<string, string> stored)
    {
        // The stored row must be a receipt (kind "4") and still be open.
        if (stored.GetValueOrDefault("id_dl") != "4" || !HasOpenReceiptState(name => stored.GetValueOrDefault(name)))
            throw ReceiptUnavailable();
    }

    /// <summary>
    /// A receipt keeps its kind between the stored row and the session, and stays editable only
    /// while it is open (no fiscal status, description, return, linked invoice or correction).
    /// </summary>
    internal static void RequireEditable(Pascal.PascalExecutionContext context,
        IReadOnlyDictionary<string, string?> stored)
    {
        // Both the stored row and the session values must hold kind "4", and the openness test
        // reads only the stored row.
        if (stored.GetValueOrDefault("id_dl") != "4" || context.Values.GetValueOrDefault("id_dl") != "4"
            || !HasOpenReceiptState(name => stored.GetValueOrDefault(name)))
            throw ReceiptUnavailable();
    }

    internal static ApiException ReceiptUnavailable()
    {
        return new ApiException(422, "invoice_receipt_state",
            "Edycja paragonu wymaga niezafiskalizowanego dokumentu bez zwrotu " +
            "i powiązanej faktury. Typ zapisanego paragonu jest stały.");
    }

    /// <summary>
    /// Identical kinds always pass, including both null.
    /// </summary>
    internal static void RequireStableKind(string? current,
        string? proposed)
    {
        if (current == proposed)
            return;
        // Any move into or out of the receipt kind "4" gets the receipt error.
        if (current == "4" || proposed == "4")
            throw ReceiptUnavailable();
        // A change that touches an invoice kind (1, 3, 5, 6, 8) or a cross-border kind on either
        // side throws. A change between other values passes, for example null to "0", while "0" to
        // "5" throws.
        var invoice = current is "1" or "3" or "5" or "6" or "8" ||
            proposed is "1" or "3" or "5" or "6" or "8";
        if (invoice || CrossBorder(current) || CrossBorder(proposed))
            throw new ApiException(422, "invoice_kind_changed",
                "Zapisany dokument musi zachować rodzaj i serię numeracji.")
                { IsValidation = true };
    }

    private static bool CrossBorder(string? kind) =>
        kind is "2" or "7" or "9" or "10" or "11";

    /// <summary>
    /// Covers kinds 1, 3, 4, 5 and 8 plus the cross-border kinds; "0" and "6" are not included.
    /// </summary>
    internal static bool HasDedicatedSalesKind(string? kind) =>
        kind is "1" or "3" or "4" or "5" or "8" || CrossBorder(kind);

    /// <summary>
    /// A proforma counts as typed when it has a dedicated sales kind other than the receipt kind.
    /// </summary>
    internal static bool IsTypedProforma(Func<string, string?> value) =>
        value("proforma") == "1" && value("id_dl") is { } kind &&
        kind != "4" && HasDedicatedSalesKind(kind);

    internal static void RequireTypedProformaOptions(
        Func<string, string?> value)
    {
        // Each option must be missing, empty or "0".
        if (value("wystaw_dok_mag") is not (null or "" or "0") ||
            value("ksieguj") is not (null or "" or "0") ||
            value("id_faktury_zal") is not (null or "" or "0") ||
            value("id_paragon_fkt") is not (null or "" or "0"))
            throw TypedProformaChanged();
    }

    internal static ApiException TypedProformaChanged()
    {
        return new ApiException(422, "invoice_typed_proforma",
            "Proforma zachowuje swój rodzaj i numer. Zapis proformy wymaga wyłączenia " +
            "dokumentu magazynowego i księgowania oraz braku powiązania z paragonem " +
            "lub grupą zaliczek.")
            { IsValidation = true };
    }

    /// <summary>
    /// Covers all dedicated sales kinds except the receipt "4".
    /// </summary>
    internal static bool SupportsDedicatedSalesCorrection(string? kind) =>
        kind is "10" or "11" or "1" or "2" or "3" or "5" or "7" or "8" or "9";

    internal static bool SupportsDedicatedPurchaseCorrection(string? kind) =>
        kind is "1" or "2" or "3" or "4" or "5" or "6" or "7";

    /// <summary>
    /// An empty or "0" kind is always selectable, and other kinds depend on the direction.
    /// </summary>
    internal static bool SupportsCorrectionSelection(
        string? kind, bool purchase) =>
        kind is null or "" or "0" || (purchase
            ? SupportsDedicatedPurchaseCorrection(kind)
            : SupportsDedicatedSalesCorrection(kind));

    internal static void RequireStableCorrectionKind(string? current,
        string? proposed, bool purchase)
    {
        // Sales corrections follow RequireStableKind. Purchase corrections treat null and "" as
        // "0" and allow no other change.
        if (!purchase)
            RequireStableKind(current, proposed);
        else if ((string.IsNullOrEmpty(current) ? "0" : current) !=
            (string.IsNullOrEmpty(proposed) ? "0" : proposed))
            throw new ApiException(422, "invoice_kind_changed",
                "Korekta zakupu musi zachować zapisany rodzaj dokumentu.")
                { IsValidation = true };
    }

    /// <summary>
    /// Kinds with no fixed line rate return null, including "9" even though it counts as
    /// cross-border.
    /// </summary>
    internal static LineRatePolicy? FixedLineRate(string? kind) => kind switch
    {
        "3" => Margin,
        "5" => Exempt,
        "8" => Debit,
        "2" => ExportGoods,
        "7" => IntraCommunityGoods,
        "10" or "11" => ExportServices,
        _ => null
    };

    internal static void RequireFixedRateLine(
        IReadOnlyDictionary<string, string> row, LineRatePolicy expected)
    {
        var residue = row.GetValueOrDefault("s_stawka_vat_dec");
        // The trimmed rate is matched against the policy rates ignoring case, so " 0 EX " passes
        // export goods, while a missing rate fails. A residue must be empty or parse to zero:
        // "0,00" passes, but "1,000" becomes 1.000 and fails.
        if (!expected.Rates.Contains(row.GetValueOrDefault("stawka_vat")?.Trim(),
                StringComparer.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(residue)
            && (!decimal.TryParse(residue.Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var amount)
                || amount != 0))
            throw expected.Invalid();
    }

    internal static async Task RequireStoredFixedRatesAsync(
        System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction transaction, string database,
        string id, LineRatePolicy expected, CancellationToken ct)
    {
        // Builds one placeholder per policy rate (@rate0, @rate1, ...) so the IN list and the
        // bound parameters stay in step.
        var rates = expected.Rates.Select((_, index) => $"@rate{index}").ToArray();
        // Finds any stored line of the document whose trimmed lowercase rate is outside the list
        // or whose residue is nonzero. Missing values become '' and 0, and BINARY makes the match
        // exact, which works because the policy rates are stored lowercase.
        await using var command = DatabaseSession.Command(connection, transaction,
            "SELECT 1 FROM " + DatabaseSession.Identifier(database) + ".`dk_faktury_pr` " +
            "WHERE id_dokumentu=@id AND (" +
            "BINARY LOWER(TRIM(IFNULL(stawka_vat,''))) NOT IN (" + string.Join(',', rates) + ") OR " +
            "IFNULL(s_stawka_vat_dec,0)<>0) LIMIT 1");
        BusinessDb.AddWithValue(command.Parameters, "@id", id);
        for (var i = 0; i < rates.Length; i++)
            BusinessDb.AddWithValue(command.Parameters, rates[i], expected.Rates[i]);
        // A row found means at least one line breaks the policy.
        if (await command.ExecuteScalarAsync(ct) is not null)
            throw expected.Invalid();
    }

    /// <summary>
    /// Holds the error code, the message and the allowed lowercase rate spellings for one
    /// fixed-rate kind.
    /// </summary>
    internal sealed record LineRatePolicy(string Code, string Message,
        IReadOnlyList<string> Rates)
    {
        internal ApiException Invalid() =>
            new(422, Code, Message) { IsValidation = true };
    }

    /// <summary>
    /// Fields that must compare equal before and after an advance edit.
    /// </summary>
    private static readonly string[] AdvanceIdentityFields =
    [
        "nrdok", "id_zamowienia", "id_faktury_zal", "id_korektyref",
        "a_id", "waluta_kod", "proforma"
    ];
    private static readonly LineRatePolicy Exempt = new(
        "invoice_exempt_vat",
        "W dokumencie bez VAT każda pozycja musi mieć stawkę „zw”.",
        ["zw"]);
    private static readonly LineRatePolicy Debit = new(
        "invoice_debit_note_vat",
        "W nocie obciążeniowej każda pozycja musi mieć stawkę 0%.",
        ["0"]);
    private static readonly LineRatePolicy Margin = new(
        "invoice_margin_vat",
        "W pozycji faktury marża kod VAT sprzedaży musi wynosić „0”.",
        ["0"]);
    /// <summary>
    /// Rates stay lowercase because both checks compare them in lowercase or without regard to
    /// case.
    /// </summary>
    private static readonly LineRatePolicy ExportGoods = new(
        "invoice_export_goods_vat",
        "W eksporcie towarów wybierz stawkę „0” lub „0 EX”.",
        ["0", "0 ex"]);
    private static readonly LineRatePolicy IntraCommunityGoods = new(
        "invoice_intra_community_goods_vat",
        "W WDT wybierz stawkę „0” lub „0 WDT”.",
        ["0", "0 wdt"]);
    private static readonly LineRatePolicy ExportServices = new(
        "invoice_export_services_vat",
        "W eksporcie usług wybierz oznaczenie „np”, „np I” lub „np II”.",
        ["np", "np i", "np ii"]);

    private static void RequireSale(
        IReadOnlyDictionary<string, string> values, bool ordinaryOnly,
        bool allowForeignCurrency, string kind = "0", bool final = false,
        bool correction = false)
    {
        string Value(string key) => values.GetValueOrDefault(key) ?? "";
        // Echoes a value back only when it is a signed integer of up to five digits. Any other
        // value is replaced by one fixed word for empty and another for everything else.
        string Invalid(string key) =>
            System.Text.RegularExpressions.Regex.IsMatch(Value(key),
                "\\A[+-]?[0-9]{1,5}\\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)
                ? Value(key)
                : Value(key).Length == 0 ? "pusta" : "nieprawidłowa";
        // A field is blank when it is empty or parses to zero, so "0", "0,00" and "" are blank but
        // "abc" is not.
        bool Blank(string key) =>
            Value(key).Length == 0 ||
            decimal.TryParse(Value(key).Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var amount) &&
            amount == 0;
        // Holds at most one message per field, with field names compared ignoring case.
        var errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (Value("id_dt") != "0")
            errors["id_dt"] = "Kierunek dokumentu (id_dt): " +
                Invalid("id_dt") + "; ten profil wymaga sprzedaży (0).";
        if (Value("id_dl") != kind)
            errors["id_dl"] = "Rodzaj dokumentu (id_dl): " +
                Invalid("id_dl") + "; ten profil wymaga faktury krajowej (0).";
        var currency = Value("waluta_kod");
        var isCurrency = IsCurrencyCode(currency);
        // A currency is foreign only when it is a valid non-PLN code and the caller allows foreign
        // currency. With foreign currency off, "EUR" is reported by name, while "eur" gets the
        // invalid-value word.
        var foreign = currency is not "PLN" && isCurrency && allowForeignCurrency;
        if (currency != "PLN" && !foreign)
            errors["waluta_kod"] = "Waluta (waluta_kod): " +
                (isCurrency ? currency : currency.Length == 0 ? "pusta" : "nieprawidłowa") +
                "; ten profil wymaga PLN.";
        // A foreign document also needs a rate above zero.
        if (foreign && !PositiveRate(Value("waluta_kurs")))
            errors["waluta_kurs"] = "Kurs waluty (waluta_kurs) musi być liczbą większą od zera.";
        var printCurrency = Value("waluta_kod_wyd");
        // A PLN printout is allowed for non-final dedicated kinds other than receipts, and for
        // domestic kind "0" unless ordinaryOnly is set without correction. For example, an EUR
        // advance correction of kind "6" printed in PLN fails, while an EUR domestic correction
        // printed in PLN passes.
        var sameCurrencyPrint = printCurrency == "PLN" && !final && (
            HasDedicatedSalesKind(kind) && kind != "4" ||
            kind == "0" && (!ordinaryOnly || correction));
        // A foreign document must otherwise print in its own currency, and a final document gets
        // its own message.
        if (foreign && printCurrency != currency && !sameCurrencyPrint)
            errors["waluta_kod_wyd"] = final
                ? "W polu Waluta wydruku (waluta_kod_wyd) wybierz " + currency +
                  ", czyli walutę tej faktury końcowej. Przeliczenie wydruku wymaga " +
                  "zgodnych kwot zestawienia i salda."
                : "Wybrana waluta wydruku (waluta_kod_wyd) wymaga osobnego przeliczenia dla tego dokumentu.";
        var proformaValid = ordinaryOnly
            ? Value("proforma") == "0"
            : Value("proforma") is "0" or "1";
        if (!proformaValid)
            errors["proforma"] = "Proforma (proforma): " +
                Invalid("proforma") + "; niedopuszczona wartość w tej operacji.";
        // An advance amount is never accepted here, whatever the profile.
        if (!Blank("zaliczka"))
            errors["zaliczka"] =
                "Zaliczka (zaliczka): wartość niezerowa lub nieprawidłowa; wymagany pełny profil zaliczek.";
        // A final document needs koncowa exactly "1", and any other document needs it blank.
        if (final ? Value("koncowa") != "1" : !Blank("koncowa"))
            errors["koncowa"] = "Dokument końcowy (koncowa): wartość niedozwolona w tej operacji.";
        // A single exception carries a prefix, chosen in the order final, correction, non-domestic
        // kind, ordinaryOnly, general, followed by every field message joined with spaces.
        if (errors.Count > 0)
            throw new ApiException(422, "invoice_numbering_unsupported",
                (final ? "Sprawdź warunki zapisu faktury końcowej. " :
                correction ? "Sprawdź rodzaj, walutę i kurs zapisywanej korekty. " : kind != "0"
                    ? "Ten rodzaj dokumentu wymaga sprzedaży bez proformy, zaliczki i dokumentu końcowego. "
                    : ordinaryOnly
                    ? "Ta operacja wymaga zwykłej krajowej Faktury sprzedaży w PLN bez zaliczki i dokumentu końcowego. "
                    : "Sprawdź warunki zapisu tego dokumentu. ") +
                string.Join(" ", errors.Values));
    }
}
