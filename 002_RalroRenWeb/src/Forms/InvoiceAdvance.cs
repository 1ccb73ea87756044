/*
 * Builds an advance-invoice draft for a new sales invoice and checks it again at save time. When
 * the document-kind field changes and the matching hook script is present, Prepare checks that the
 * form is a blank new invoice. It then asks for the order total, the advance amount and the VAT
 * rate through the supplied answer callback, and stores the result as JSON in the context's host
 * values. ForSave reads that state back and rejects the save if the record, the document kind, the
 * references, the currency or the advance policy no longer match. An answer of "#2" returns null
 * at any prompt, and validation failures throw a 422 ApiException flagged as validation.
 */
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Amounts are gross values. SourceRates is optional; when it is set, Positions emits one row per
/// rate instead of one row computed from AdvanceGross and VatRate.
/// </summary>
internal sealed record InvoiceAdvanceDraft(decimal OrderGross, decimal AdvanceGross,
    int VatRate, string Currency, InvoiceAdvanceOrigin Origin = null, bool Proforma = false)
{
    /// <summary>
    /// Bind writes this host-value slot, and Read, Exists and Clear use it, so all of them share
    /// one draft per context.
    /// </summary>
    const string StateKey = "invoice:advance-draft";
    const string SavedWriteKey = "invoice:advance-saved-order";
    internal const string Hook = "fonchange_doid_dl";
    public IReadOnlyList<ProformaAdvanceRate> SourceRates { get; init; }

    /// <summary>
    /// Every condition must hold: a native sales invoice form, a change on id_dl, the hook name
    /// listed on the event (case-insensitive), and at least one script that IsSource accepts.
    /// </summary>
    internal static bool Applies(
        FormLifecyclePlan plan, FormLifecycleEvent sourceEvent, FormEventRequest request)
    {
        bool applies = plan.NativeInvoice
            && plan.Form.Table == "dk_faktury"
            && plan.Form.Variant == "idsprzedazowa"
            && request.Field == "id_dl";
        if (applies)
        {
            // An event with no kind counts as a change.
            applies = request.EventKind is null or "change";
        }
        return applies
            && sourceEvent.Hooks.Contains(Hook, StringComparer.OrdinalIgnoreCase)
            && sourceEvent.Scripts.Any(IsSource);
    }

    /// <summary>
    /// Only the file name is compared, so the script's directory is ignored. The hook signature
    /// must also come from the dk_faktury unit.
    /// </summary>
    internal static bool IsSource(FormPreparedScript script) =>
        Path.GetFileName(script.Name).Equals("dk_faktury.pas", StringComparison.OrdinalIgnoreCase)
        && script.Script.HookSignatures.TryGetValue(Hook, out PascalHookSignature signature)
        && signature.UnitName == "dk_faktury";

    internal static bool Exists(PascalExecutionContext context) =>
        context.HostValues.ContainsKey(StateKey);

    internal static void Clear(PascalExecutionContext context) =>
        context.HostValues.Remove(StateKey);

    /// <summary>
    /// Overwrites any earlier draft. Because the draft goes through JSON, Read returns a new
    /// instance rather than this one.
    /// </summary>
    internal void Bind(PascalExecutionContext context) =>
        context.HostValues[StateKey] = JsonSerializer.Serialize(this);

    internal static void BindSavedWrite(PascalExecutionContext context, string order) =>
        context.HostValues[SavedWriteKey] = order;

    internal static string SavedWriteOrder(PascalExecutionContext context) =>
        context.HostValues.GetValueOrDefault(SavedWriteKey);

    internal static void ClearSavedWrite(PascalExecutionContext context) =>
        context.HostValues.Remove(SavedWriteKey);

    internal static ApiException SaveUnavailable() => Invalid(
        "invoice_advance_save",
        "Pozycję zaliczki tworzy formularz na podstawie wprowadzonych kwot. " +
        "Aby je zmienić, wybierz ponownie rodzaj dokumentu.");

    /// <summary>
    /// Returns null when no draft is stored. Otherwise it either returns the draft or throws, so
    /// the caller never gets a draft that failed these checks.
    /// </summary>
    internal static InvoiceAdvanceDraft ForSave(PascalExecutionContext context)
    {
        // A missing or empty value becomes "0", so unset fields compare equal to the "0" used when
        // the draft has no origin.
        string Reference(string key)
        {
            var value = context.Values.GetValueOrDefault(key);
            return value is { Length: > 0 } ? value : "0";
        }

        var draft = Read(context);
        if (draft is null)
        {
            return null;
        }
        // For example, with no origin, an empty id_zamowienia and a missing id_faktury_zal both
        // read as "0" and pass. The buyer id is checked only when an origin exists.
        if (context.RecordId != "0" || context.Values.GetValueOrDefault("id_dl") != "6" ||
            Reference("id_zamowienia") != (draft.Origin?.OrderId ?? "0") ||
            Reference("id_faktury_zal") != (draft.Origin?.FirstId ?? "0") ||
            (draft.Origin is { } expectedOrigin &&
                Reference("a_id") != expectedOrigin.BuyerId))
        {
            throw SaveUnavailable();
        }

        draft.RequireCurrency(context);
        // The last flag is true only when the draft carries source rates and the source proforma
        // issue has kind "6".
        InvoiceDocumentPolicy.RequireAdvance(
            context.Values, draft.Proforma,
            draft.SourceRates is not null &&
                SourceProformaIssue.Read(context) is { Kind: "6" });
        return draft;
    }

    internal static InvoiceAdvanceDraft Read(PascalExecutionContext context) =>
        context.HostValues.TryGetValue(StateKey, out string json)
            ? JsonSerializer.Deserialize<InvoiceAdvanceDraft>(json)
            : null;

    internal void RequireCurrency(PascalExecutionContext context)
    {
        // An exact string comparison, so any difference in the code, including a missing value,
        // rejects the save.
        if (context.Values.GetValueOrDefault("waluta_kod") != Currency)
        {
            throw Invalid(
                "invoice_advance_currency",
                "Kwoty zaliczki podano w innej walucie. Przygotuj zaliczkę ponownie w wybranej walucie.");
        }
    }

    /// <summary>
    /// Rows are paired with the expected positions by order, and the counts must be equal. Only the
    /// expected fields are checked, so a row may carry extra fields. Text that differs is still
    /// accepted when both sides parse as the same number, for example "100.00" against "100".
    /// </summary>
    internal void RequirePosition(InvoiceDraftSnapshot snapshot)
    {
        var positions = Positions(snapshot.RelationId);
        if (snapshot.Rows.Count != positions.Count)
        {
            throw SaveUnavailable();
        }
        foreach (var (row, position) in snapshot.Rows.Zip(positions))
        {
            foreach (var (field, expected) in position)
            {
                string actual = row.Values.GetValueOrDefault(field);
                if (actual == expected)
                {
                    continue;
                }
                decimal storedAmount, expectedAmount;
                if (!decimal.TryParse(expected, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out storedAmount) ||
                    !decimal.TryParse(actual, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out expectedAmount) ||
                    storedAmount != expectedAmount)
                {
                    throw SaveUnavailable();
                }
            }
        }
    }

    /// <summary>
    /// With source rates, each rate's values are copied as invariant-culture text. Without them,
    /// the single row comes from Position.
    /// </summary>
    internal IReadOnlyList<Dictionary<string, string>> Positions(long relation) => SourceRates is null
        ? [Position(relation)]
        : SourceRates.Select(rate => new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["id_dokumentu"] = relation.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            ["nazwa"] = "Zaliczka",
            ["typ"] = "1",
            ["jednostka"] = "szt.",
            ["sztuk"] = "1",
            ["s_cena_netto"] = rate.Net.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            ["s_cena_brutto"] = rate.Gross.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            ["stawka_vat"] = rate.Code,
            ["s_stawka_vat_dec"] = rate.Rate.ToString(
                System.Globalization.CultureInfo.InvariantCulture)
        }).ToArray();

    /// <summary>
    /// Refuses unless the record is new with a negative draft relation id, the draft has no
    /// positions, no order is linked, and the proforma and final flags are off. The draft is bound
    /// only after every answer is given.
    /// </summary>
    internal static InvoiceAdvanceDraft Prepare(
        PascalExecutionContext context, bool hasPositions,
        Func<NativeSourceQuestion, string> answer)
    {
        // Each question names the hook and a line number as its call site.
        string Ask(string text, string caption, string value, int line) =>
            answer(new NativeSourceQuestion(text, caption,
                new PascalHostCallSite("dk_faktury", Hook, line, 1)) {
                InputType = "varchar",
                DefaultValue = value
            });
        // The negative-pattern test also rejects a null draft relation id.
        if (context.RecordId != "0" || context.DraftRelationId is not < 0)
        {
            throw Invalid(
                "invoice_advance_saved",
                "Rodzaj zapisanego dokumentu jest stały. Otwórz nową fakturę zaliczkową.");
        }
        if (hasPositions)
        {
            throw Invalid(
                "invoice_advance_positions",
                "Usuń pozycje szkicu przed wybraniem faktury zaliczkowej.");
        }
        if (context.Values.GetValueOrDefault("id_zamowienia") is not (null or "" or "0"))
        {
            throw Invalid(
                "invoice_advance_order",
                "Zaliczka do powiązanego zamówienia wymaga osobnego sposobu zapisu. Wybierz nowy dokument.");
        }
        if (context.Values.GetValueOrDefault("id_dt") != "0" ||
            context.Values.GetValueOrDefault("proforma") != "0" ||
            context.Values.GetValueOrDefault("koncowa") is not (null or "" or "0"))
        {
            throw Invalid(
                "invoice_advance_context",
                "Zaliczkę przygotujesz na nowej fakturze sprzedaży bez proformy i dokumentu końcowego.");
        }
        InvoiceDocumentPolicy.RequireAdvance(context.Values, false, false);

        string currency = context.Values["waluta_kod"];
        string order = Ask(
            $"Wprowadź wartość całości zamówienia (brutto) w {currency}.",
            "Wartość zamówienia", "", 4479);
        // Cancelling here leaves any earlier bound draft untouched.
        if (order == "#2")
        {
            return null;
        }
        decimal orderGross = Amount(order, "zamówienia");
        // For a fresh advance the available amount is the whole order, so the advance may equal
        // the order total but not exceed it.
        var draft = AskAmounts(
            orderGross, orderGross, currency, null, answer);
        draft?.Bind(context);
        return draft;
    }

    internal static InvoiceAdvanceDraft AskAmounts(
        decimal orderGross, decimal available, string currency,
        InvoiceAdvanceOrigin origin,
        Func<NativeSourceQuestion, string> answer, bool proforma = false)
    {
        string Ask(string text, string caption, string value, int line) =>
            answer(new NativeSourceQuestion(text, caption,
                new PascalHostCallSite("dk_faktury", Hook, line, 1)) {
                InputType = "varchar",
                DefaultValue = value
            });
        // The remaining-amount note appears only with an origin, for example " Pozostało 1234.50
        // PLN." for 1234.5.
        var remaining = origin is null
            ? ""
            : FormattableString.Invariant($" Pozostało {available:F2} {currency}.");
        string amount = Ask(
            $"Wprowadź wartość zaliczki (brutto) w {currency}.{remaining}",
            "Wartość zaliczki", "", 4484);
        if (amount == "#2")
        {
            return null;
        }
        decimal advance = Amount(amount, "zaliczki");
        // For example, an available amount of 500.00 rejects 500.01 and accepts 500.00.
        if (advance > available)
        {
            throw Invalid(
                "invoice_advance_amount",
                "Wartość zaliczki nie może przekraczać kwoty pozostałej do rozliczenia.");
        }
        string vat = Ask("Stawka VAT sprzedaży (%):", "Stawka VAT", "23", 4510);
        if (vat == "#2")
        {
            return null;
        }
        // NumberStyles.None after Trim accepts digits only, so "23" passes while "+23" and "23.5"
        // fail, as does anything above 100.
        if (!int.TryParse(vat.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int rate)
            || rate is < 0 or > 100)
        {
            throw Invalid(
                "invoice_advance_vat", "Wpisz całkowitą stawkę VAT od 0 do 100.");
        }
        return new InvoiceAdvanceDraft(orderGross, advance, rate, currency, origin, proforma);
    }

    /// <summary>
    /// The order flag switches the name and the amount from the advance to the order total. Net
    /// comes from gross and the whole-percent rate.
    /// </summary>
    internal Dictionary<string, string> Position(long relation, bool order = false) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["id_dokumentu"] = relation.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["nazwa"] = order ? "Wartość zamówienia" : "Zaliczka",
        ["typ"] = "1",
        ["jednostka"] = "szt.",
        ["sztuk"] = "1",
        ["s_cena_brutto"] = (order ? OrderGross : AdvanceGross)
            .ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
        ["s_cena_netto"] = decimal.Round(
            (order ? OrderGross : AdvanceGross) / (1 + VatRate / 100m), 6,
            MidpointRounding.AwayFromZero).ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
        ["stawka_vat"] = VatRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["s_stawka_vat_dec"] = (VatRate / 100m).ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// A comma is turned into a dot, so "1234,5" parses as 1234.5. Signs, spaces and thousands
    /// separators fail under AllowDecimalPoint. A value must be above zero, at most 999,999,999.99,
    /// and have no more than two decimals, so "10.005" fails because rounding changes it.
    /// </summary>
    static decimal Amount(string input, string field)
    {
        if (decimal.TryParse(
                input.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var amount) &&
            amount is > 0 and <= 999_999_999.99m &&
            decimal.Round(amount, 2) == amount)
        {
            return amount;
        }
        throw Invalid(
            "invoice_advance_amount",
            $"Wpisz dodatnią wartość {field} z dokładnością do dwóch miejsc po przecinku.");
    }

    /// <summary>
    /// Status 422 with the validation flag set marks these as input errors rather than server
    /// faults.
    /// </summary>
    static ApiException Invalid(string code, string message) => new(
        422, code, message, null) { IsValidation = true };
}

/// <summary>
/// Holds one buyer option, with all four values, the id included, kept as strings.
/// </summary>
public sealed record InvoiceBuyerChoice(
    string Id, string Name, string TaxNumber, string City);
