/*
 * Recognises the invoice form action that reprints a fiscal receipt and builds the warning
 * messages shown for it. TryFiscalNumber splits a stored value into a positive number and an
 * optional printer day. HistoryDay reuses that parser to read a day from a history line for the
 * same number. Message combines the saved number, the document date and whichever day is known
 * into one warning under the shared title.
 */
using System.Globalization;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Library knowledge for reprinting a fiscal receipt copy.</summary>
internal static class SourceFiscalCopy
{
    internal const string Handler = "ShowFiscalCopyDetails";
    private const string Title = "Kopia paragonu";

    /// <summary>
    /// Scripts are matched by file name only, ignoring directory and case; module, key and button
    /// must match exactly.
    /// </summary>
    internal static bool Matches(XmlForm form, string button, string hook) =>
        form is not null && form.Module == "04_faktury" && form.Key == "dk_faktury:idsprzedazowa"
        && button is "btnZwrotParagonu" or "btnWystawParagonN1"
        && hook.Equals("DrukujKopieParagonu", StringComparison.OrdinalIgnoreCase)
        && form.ScriptNames.Any(static name => Path.GetFileName(name).Equals("dk_faktury.pas", StringComparison.OrdinalIgnoreCase));

    internal static PascalMessage MissingReceipt() =>
        new("warning", "Brak dostępnego, powiązanego paragonu w oddziale dokumentu.", Title);

    internal static bool TryFiscalNumber(string? value, out int number, out string digits, out DateOnly? printerDay)
    {
        var text = value?.Trim() ?? "";
        var separator = text.IndexOf('/');
        // Text before the first slash is the number. Digits is set even when parsing later fails.
        digits = separator < 0 ? text : text[..separator];
        printerDay = null;
        // NumberStyles.None rejects signs, inner spaces and separators, and zero is refused:
        // "0042" gives 42, while "0" or "-5" fail.
        if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number <= 0) return false;
        if (separator < 0) return true;
        // Text after the first slash must be a d/M/yyyy or dd/MM/yyyy date. Any other text there
        // fails the whole value.
        if (!DateOnly.TryParseExact(text.AsSpan(separator + 1), ["d/M/yyyy", "dd/MM/yyyy"], CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var day)) return false;
        printerDay = day;
        return true;
    }

    internal static DateOnly? HistoryDay(string text, int fiscalNumber)
    {
        text = text.Trim();
        if (!text.StartsWith(HistoryPrefix, StringComparison.Ordinal)) return null;
        var detail = text[HistoryPrefix.Length..];
        var separator = detail.IndexOf(" dnia: ", StringComparison.Ordinal);
        // The line needs a fiscal value equal to fiscalNumber, then " dnia: ", then a yyyy-MM-dd
        // HH:mm:ss stamp. Any mismatch yields null.
        if (separator < 0 || !TryFiscalNumber(detail[..separator], out var stored, out _, out var day)
            || stored != fiscalNumber
            || !DateTime.TryParseExact(detail[(separator + " dnia: ".Length)..], "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var executed)) return null;
        // A printer day stored in the value wins over the date part of the execution stamp.
        return day ?? DateOnly.FromDateTime(executed);
    }

    internal const string HistoryPrefix = "::Fiskalizacja dokumentu: ";

    internal static PascalMessage Message(string savedNumber, string? documentDate,
        DateOnly? historyDay = null)
    {
        if (!TryFiscalNumber(savedNumber, out var fiscalNumber, out var digits, out var printerDay))
            return new("warning", "W zapisanym paragonie brakuje poprawnego numeru fiskalnego.", Title);
        // A null or unparsable document date gives the missing-date sentence instead of failing.
        var savedDate = DateTime.TryParseExact(documentDate, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime)
            ? $" Data dokumentu {dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}."
            : " Brak zapisanej daty dokumentu.";
        // The printer day from the saved number takes precedence over historyDay. With neither,
        // the text asks for a manual check.
        var day = printerDay.HasValue
            ? $" Dzień fiskalizacji zapisany przez drukarkę {printerDay.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}."
            : historyDay.HasValue
                ? $" Dzień fiskalizacji według historii {historyDay.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}."
                : " Historia nie potwierdza dnia fiskalizacji. Sprawdź dzień na oryginale lub w archiwum urządzenia.";
        var operation = "Kopię wydrukuj na urządzeniu, które wystawiło paragon. "
                        + "Na Posnet Temo HS w menu Kopia elektroniczna wybierz pamięć podręczną przed raportem dobowym "
                        + "lub Zawartość IND po raporcie. Dla IND najpierw ustaw zakres dat obejmujący dzień wydruku paragonu. "
                        + $"Następnie wybierz Paragony i wpisz {digits} jako numer początkowy i końcowy.";
        // Digits are quoted as saved, so leading zeros survive.
        return new("warning", $"Zapisany numer fiskalny {digits}.{savedDate}{day} {operation}", Title);
    }
}
