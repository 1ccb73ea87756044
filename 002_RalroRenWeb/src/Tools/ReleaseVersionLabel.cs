/*
 * Turns an ISO UTC build stamp into a short release label: the stamp is parsed strictly and then
 * shown in Warsaw local time in a compact year.month.day.hourminute form.
 */
using System.Globalization;

namespace RalroRen.Web.Tools;

public static class ReleaseVersionLabel
{
    // Release labels show the UTC build instant in Europe/Warsaw local time,
    // including its DST offset.
    private const string DisplayFormat = "yy.M.d.HHmm";
    private static readonly TimeZoneInfo Warsaw =
        TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");

    public static string? FromBuildStamp(string? stamp)
    {
        // Only the exact form with a trailing Z parses, so a null stamp, fractional seconds or an
        // offset suffix give null rather than a label.
        if (!DateTimeOffset.TryParseExact(stamp, "yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
        {
            return null;
        }
        return FromReleaseDate(date);
    }

    /// <summary>
    /// The format drops leading zeros from month and day but keeps two-digit hours and minutes.
    /// </summary>
    public static string FromReleaseDate(DateTimeOffset date)
        => TimeZoneInfo.ConvertTime(date, Warsaw).ToString(
            DisplayFormat, CultureInfo.InvariantCulture);
}
