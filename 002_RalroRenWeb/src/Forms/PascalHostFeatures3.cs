/*
 * Two helpers keep their state as strings in the Pascal context's HostValues. InvoiceFieldBlink
 * accepts calls only from functions3.blinkField and only in a strict order: a colour, then a 100
 * ms Delay, then the next colour, up to six frames. The frames are stored as JSON under the
 * field's Flash key, and any call out of that order throws a Pascal runtime diagnostic.
 * InvoiceFinalDraft stores a final-invoice draft as JSON in HostValues and checks the record's
 * values against it, throwing a 422 validation ApiException when they differ.
 */
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Native reproduction of functions3.blinkField. Each flash colour of the highlighted field is
/// recorded with its offset in 100 ms steps, and every new blink gets a monotonic revision.
/// </summary>
public static class InvoiceFieldBlink
{
    /// <summary>
    /// Every per-blink state key has this prefix, so Reset can find and drop them all.
    /// </summary>
    private const string Prefix = "native:invoiceBlink:";

    /// <summary>
    /// True only when the active host call is blinkField in unit functions3, compared
    /// case-insensitively.
    /// </summary>
    private static bool Source(PascalExecutionContext context)
    {
        var call = context.ActiveHostCallSite;
        return call is not null
            && call.UnitName.Equals("functions3", StringComparison.OrdinalIgnoreCase)
            && call.Routine.Equals("blinkField", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The keys are copied with ToArray before any removal, so the dictionary is not changed while
    /// it is being enumerated. The revision key is kept, so revisions keep rising after a reset.
    /// Field Flash keys do not carry the prefix and stay in place.
    /// </summary>
    public static void Reset(PascalExecutionContext context)
    {
        foreach (var key in context.HostValues.Keys
            .Where(key => key.StartsWith(Prefix, StringComparison.Ordinal) && key != "native:invoiceBlink:revision")
            .ToArray())
        {
            context.HostValues.Remove(key);
        }
    }

    /// <summary>
    /// Calls from any other routine, or for a field name not in Values, are ignored without error.
    /// </summary>
    public static void RecordColor(PascalExecutionContext context, string name, string color)
    {
        if (!Source(context) || !context.Values.ContainsKey(name))
        {
            return;
        }

        var previousLine = context.HostValues.GetValueOrDefault("native:invoiceBlink:firstLine");
        var line = context.ActiveHostCallSite!.Line.ToString(CultureInfo.InvariantCulture);
        var key = "field:" + name + ":Flash";
        if (context.HostValues.GetValueOrDefault("native:invoiceBlink:field") != name || previousLine == line)
        {
            context.HostValues["native:invoiceBlink:field"] = name;
            context.HostValues["native:invoiceBlink:firstLine"] = line;
            context.HostValues["native:invoiceBlink:time"] = "0";
            context.HostValues["native:invoiceBlink:sleeps"] = "0";
            context.HostValues["native:invoiceBlink:ready"] = "false";
            context.HostValues[key] = "[]";
            // The checked arithmetic makes an overflow of the counter throw instead of wrapping to
            // a negative value.
            var revision = checked(long.Parse(context.HostValues.GetValueOrDefault("native:invoiceBlink:revision", "0"), CultureInfo.InvariantCulture) + 1);
            context.HostValues["native:invoiceBlink:revision"] = revision.ToString(CultureInfo.InvariantCulture);
            context.HostValues["field:" + name + ":FlashRevision"] = revision.ToString(CultureInfo.InvariantCulture);
        }

        var frames = JsonSerializer.Deserialize<List<SetupFlashFrame>>(context.HostValues.GetValueOrDefault(key, "[]")) ?? [];
        // At most six frames are allowed. A ready value of "true" means a colour was already
        // recorded with no Delay after it.
        if (frames.Count >= 6 || context.HostValues.GetValueOrDefault("native:invoiceBlink:ready") == "true")
        {
            throw Failure();
        }

        // The frame offset is the current time, which is sleeps times 100. After three delays, for
        // example, the offset is 300.
        frames.Add(new SetupFlashFrame(
            int.Parse(context.HostValues["native:invoiceBlink:time"], CultureInfo.InvariantCulture),
            color));
        context.HostValues[key] = JsonSerializer.Serialize(frames);
        context.HostValues["native:invoiceBlink:ready"] = "true";
    }

    public static void Delay(PascalExecutionContext context, int milliseconds)
    {
        // Delay is accepted only for exactly 100 ms, only right after a colour, and only while the
        // stored field still exists in Values.
        if (!Source(context) || milliseconds != 100 || context.HostValues.GetValueOrDefault("native:invoiceBlink:ready") != "true"
            || context.HostValues.GetValueOrDefault("native:invoiceBlink:field") is not { } name
            || !context.Values.ContainsKey(name))
        {
            throw Failure();
        }

        var sleeps = int.Parse(context.HostValues["native:invoiceBlink:sleeps"], CultureInfo.InvariantCulture);
        // Five sleeps is the limit, which matches six frames at offsets 0 through 500.
        if (sleeps >= 5)
        {
            throw Failure();
        }

        context.HostValues["native:invoiceBlink:sleeps"] = (sleeps + 1).ToString(CultureInfo.InvariantCulture);
        context.HostValues["native:invoiceBlink:time"] = ((sleeps + 1) * 100).ToString(CultureInfo.InvariantCulture);
        // Clearing ready allows RecordColor to add the next frame.
        context.HostValues["native:invoiceBlink:ready"] = "false";
    }

    private static PascalRuntimeException Failure()
        => new(ImmutableArray.Create(new PascalDiagnostic(
            "unsupported_invoice_blink",
            "Opóźnienie nie należy do oryginalnej sekwencji wyróżnienia pola formularza.",
            0,
            0)));
}

/// <summary>
/// The final-invoice draft kept in the host values: its advance origin, remaining amount,
/// order positions and calculation mode, checked again before the invoice is saved.
/// </summary>
internal sealed record InvoiceFinalDraft(
    InvoiceAdvanceOrigin Origin,
    decimal Remaining,
    string OrderPositions,
    int LineCount,
    string Calculation,
    bool Proforma = false)
{
    private const string Key = "invoice:final-draft";
    private const string SavedKey = "invoice:final-saved-write";
    internal string Currency => Origin.Currency;

    internal static bool Exists(PascalExecutionContext context)
        => context.HostValues.ContainsKey(Key);

    /// <summary>
    /// Returns null when no draft has been bound.
    /// </summary>
    internal static InvoiceFinalDraft? Read(PascalExecutionContext context)
        => context.HostValues.TryGetValue(Key, out var json)
            ? JsonSerializer.Deserialize<InvoiceFinalDraft>(json)
            : null;

    internal void Bind(PascalExecutionContext context)
        => context.HostValues[Key] = JsonSerializer.Serialize(this);

    internal static void Clear(PascalExecutionContext context)
        => context.HostValues.Remove(Key);

    internal static bool SavedWrite(PascalExecutionContext context)
        => context.HostValues.ContainsKey(SavedKey);

    internal static void BindSavedWrite(PascalExecutionContext context)
        => context.HostValues[SavedKey] = "true";

    internal static void ClearSavedWrite(PascalExecutionContext context)
        => context.HostValues.Remove(SavedKey);

    private static readonly string[] SavedFields =
    [
        "id_dl",
        "id_dt",
        "koncowa",
        "proforma",
        "row_status",
        "id_korektyref",
        "id_oferty",
        "typ_obliczen_sprzedaz",
        "wystaw_dok_mag",
    ];

    /// <summary>
    /// Each listed column is compared after passing through field, so null, empty and "0" all count
    /// as the same value.
    /// </summary>
    internal static void RequireSavedFields(Func<string, string> before, Func<string, string> after)
    {
        InvoiceDocumentPolicy.RequireUnchangedAdvanceIdentity(before, after);
        if (SavedFields.Any(name => field(before(name)) != field(after(name))))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// The old rate must parse and be positive, and the new rate must parse and be equal to it.
    /// </summary>
    internal static void RequireSavedRate(string before, string after)
    {
        if (!InvoiceDocumentPolicy.TryRate(before, out var oldRate) || oldRate <= 0
            || !InvoiceDocumentPolicy.TryRate(after, out var newRate) || oldRate != newRate)
        {
            throw new ApiException(422, "invoice_final_rate_locked", "Faktura końcowa z aktywną korektą lub wydaniem magazynowym zachowuje dotychczasowy kurs waluty.") { IsValidation = true };
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and separators, and zero is rejected as well.
    /// </summary>
    internal static bool IsPositiveId(string? value)
        => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0;

    internal static string field(string? value)
        => string.IsNullOrEmpty(value) ? "0" : value;

    /// <summary>
    /// The record must be new (RecordId "0"). Its order, first advance id, buyer, currency and
    /// calculation mode must match the draft exactly, using ordinal string equality.
    /// </summary>
    internal void RequireValues(PascalExecutionContext context)
    {
        InvoiceDocumentPolicy.RequireFinal(context.Values, Proforma);
        var values = context.Values;
        if (context.RecordId != "0" || values.GetValueOrDefault("id_zamowienia") != Origin.OrderId
            || values.GetValueOrDefault("id_faktury_zal") != Origin.FirstId || values.GetValueOrDefault("a_id") != Origin.BuyerId
            || values.GetValueOrDefault("waluta_kod") != Currency)
        {
            throw Invalid();
        }

        if (values.GetValueOrDefault("typ_obliczen_sprzedaz") != Calculation)
        {
            throw Invalid();
        }
    }

    internal static ApiException Invalid()
        => new(422, "invoice_final_scope", "Faktura końcowa zachowuje walutę, nabywcę, zamówienie i pozycje źródłowe. Zmianę pozycji wykonaj w zamówieniu i otwórz nową fakturę końcową.") { IsValidation = true };
}
