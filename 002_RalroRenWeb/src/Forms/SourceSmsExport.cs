/*
 * Checks an SMS export filter against the offered choices and turns it into typed values: a
 * numeric status, a date range, a phone prefix and the message text. Each failing rule throws a
 * 422 ApiException with its own error code.
 */
using System.Globalization;
using System.Xml;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public sealed record SmsExportOptions(
    IReadOnlyList<SourceExportChoice> Tables,
    IReadOnlyList<SourceExportChoice> Statuses,
    [property: System.Text.Json.Serialization.JsonIgnore]
    IReadOnlyList<SourceExportChoice> Templates,
    [property: System.Text.Json.Serialization.JsonIgnore]
    string Directory);

public sealed record SmsExportFilter(
    string Status,
    string From,
    string To,
    string Prefix,
    string Content);

internal static class SourceSmsExport
{
    internal const string Id = "plugin:eksport_sms";
    internal const string Table = "dk_serwis";
    internal const string FileName = "eksport-sms.zip";
    internal const string Columns = "id,komorka,status,data_zgloszenia";

    internal static (int Status, DateTime From, DateTime To, string Prefix, string Content) Validate(
        SmsExportOptions options,
        SmsExportFilter filter)
    {
        // Status must name an offered choice and be plain digits, since NumberStyles.None allows
        // no sign or spaces. From may equal To, and Content must be 1 to 2000 characters and not
        // only whitespace.
        if (filter is not null
            && options.Statuses.Any(choice => choice.Name == filter.Status)
            && int.TryParse(filter.Status, NumberStyles.None, CultureInfo.InvariantCulture, out var status)
            && Date(filter.From, out var from) && Date(filter.To, out var to)
            && to >= from && filter.Content is { Length: > 0 and <= 2_000 }
            && !string.IsNullOrWhiteSpace(filter.Content)) { }
        else throw new ApiException(422, "sms_export_filters", "Wybierz status, podaj poprawny zakres dat i wpisz treść SMS.");
        var prefix = filter.Prefix?.Trim() ?? "";
        // Prefix may be empty. Otherwise it is up to six digits with at most one leading plus:
        // "+48" passes, while "4+8" fails because TrimStart leaves the inner plus in place.
        if (prefix.Length > 6 || !prefix.TrimStart('+').All(char.IsAsciiDigit)
            || prefix.Count(ch => ch == '+') > 1 || prefix == "+")
            throw new ApiException(422, "sms_export_prefix", "Podaj poprawny prefiks numeru telefonu.");
        // Content goes into XML later, so characters XML cannot hold are rejected here.
        try { XmlConvert.VerifyXmlChars(filter.Content); }
        catch (XmlException) { throw new ApiException(422, "sms_export_content", "Treść SMS zawiera znaki niedozwolone w XML."); }
        return (status, from, to, prefix, filter.Content);
    }

    /// <summary>
    /// Minute or second precision is read in the invariant culture, and years below 1000 are
    /// rejected.
    /// </summary>
    private static bool Date(string value, out DateTime date) =>
        DateTime.TryParseExact(value, ["yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && date.Year >= 1_000;
}

public sealed record SourceSpecificDate(string Direction, string Target);
