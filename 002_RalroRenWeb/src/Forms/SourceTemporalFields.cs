/*
 * Converts date values between what a form shows and what it stores, for date columns and for
 * integer columns edited with a date editor, where the integer holds Unix seconds. The value
 * 1900-12-30 serves as the empty date of optional check editors: `Display` shows 0 as that date,
 * and `Storage` turns it back into 0.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
namespace RalroRen.Web.Forms;
public static class SourceTemporalFields
{
    internal static bool SqlDate(string type) => type is "date" or "datetime" or "timestamp";
    internal static bool IsLegacyEmptyDate(string value)
    {
        var text = value.Trim().AsSpan();
        // Only values starting with this date can count as the legacy empty date.
        if (!text.StartsWith("1900-12-30".AsSpan(), StringComparison.Ordinal)) return false;
        if (text.Length == 10) return true;
        if (text[10] is not (' ' or 'T')) return false;
        var time = text[11..];
        if (time.SequenceEqual("00:00".AsSpan()) || time.SequenceEqual("00:00:00".AsSpan())) return true;
        // Also accepts a fraction of one to seven zeros, as in "1900-12-30T00:00:00.000".
        return time.Length is >= 10 and <= 16 && time.StartsWith("00:00:00.".AsSpan(), StringComparison.Ordinal)
            && time[9..].IndexOfAnyExcept('0') < 0;
    }
    internal static bool IsEmptySqlDate(string value) => string.IsNullOrWhiteSpace(value) || IsLegacyEmptyDate(value);
    public static bool Optional(string type, string editor) =>
        editor is "datecheck" or "datetimecheck" && type is "date" or "datetime" or "int" or "integer" or "bigint";
    public static bool UnixMask(FormField field) =>
        field.Type is "int" or "integer" or "bigint" && field.Editor.ToLowerInvariant() is "date" or "datetime" or "datecheck" or "datetimecheck";
    public static bool Optional(FormField field) => Optional(field.Type, field.Editor);
    public static string Display(FormField field, string value)
    {
        if (!UnixMask(field) || value.Length == 0) return value;
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
        {
            // Zero is shown as the empty-date value so the check editor reads it as unset, and
            // `Storage` maps it back to 0.
            if (Optional(field) && seconds == 0) return field.Editor == "datecheck"
                ? "1900-12-30" : "1900-12-30 00:00:00";
            try
            {
                // Seconds are read as UTC, and values outside the `DateTime` range become a
                // `date_format` error.
                var parsed = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
                return parsed.ToString(field.Editor is "date" or "datecheck" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException) { throw Invalid(field); }
        }
        return FormLifecyclePlan.NativeDateTimeValue(value);
    }
    public static long Storage(FormField field, string value)
    {
        // An optional field that gets the empty-date value stores 0, matching `Display`.
        if (Optional(field) && FormLifecyclePlan.NativeDateCheckValue(value) == "1900-12-30") return 0;
        if (value.Length == 0) return 0;
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)) return seconds;
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) throw Invalid(field);
        // The parsed time is taken as UTC without conversion, so "1970-01-02" stores 86400.
        return new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc)).ToUnixTimeSeconds();
    }
    private static ApiException Invalid(FormField field) => new(422, "date_format", "Wpisz poprawną datę w polu: " + field.Caption + " (" + field.Name + ").");
}
