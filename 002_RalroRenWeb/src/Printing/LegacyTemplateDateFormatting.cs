/*
 * Renders a date string through a Delphi-style date mask. The value is parsed once, and then the
 * mask is read left to right: quoted literals, am/pm tokens, non-letters and runs of one letter
 * are each handled in turn. A first pass by HasMeridiem decides whether hours print on a 12-hour
 * clock. A letter run that matches no token throws NotSupportedException.
 */
using System.Globalization;
using System.Text;

namespace RalroRen.Web.Printing;

public static class LegacyTemplateDateFormatting
{
    private static readonly string[] MeridiemTokens = ["am/pm", "ampm", "a/p"];

    public static string Format(string value, string mask)
    {
        // The invariant culture is tried first and the current culture second; if both parses
        // fail, or the mask is longer than 2048 characters, the method throws before writing any
        // output.
        if (mask.Length > 2048
            || (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var moment)
                && !DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out moment)))
            throw new NotSupportedException("format requires a valid date and a bounded Delphi date mask.");
        // An empty mask falls back to the single token c, which prints the date, plus the time
        // unless it is exactly midnight.
        if (mask.Length == 0) mask = "c";
        var builder = new StringBuilder();
        var culture = CultureInfo.CurrentCulture;
        var hour12 = HasMeridiem(mask);
        // Holds the lowercased letter of the last letter run, so m or mm right after an h run
        // prints minutes instead of the month; separators in between don't reset it, so the mm in
        // hh:mm is minutes.
        char previous = '\0';
        for (var mask_index = 0; mask_index < mask.Length;)
        {
            var character = mask[mask_index];
            // Quoted text is copied without its quotes; an unclosed quote copies the rest of the
            // mask.
            if (character is '"' or '\'')
            {
                var end = mask.IndexOf(character, mask_index + 1);
                if (end < 0) end = mask.Length;
                builder.Append(mask.AsSpan(mask_index + 1, end - mask_index - 1));
                mask_index = Math.Min(end + 1, mask.Length);
                continue;
            }

            // The first letter's case sets the output case, so AM/PM at 15:00 gives PM, while ampm
            // gives the culture's PM designator.
            var meridiem = MeridiemTokens.FirstOrDefault(token =>
                mask.AsSpan(mask_index).StartsWith(token.AsSpan(), StringComparison.OrdinalIgnoreCase));
            if (meridiem != null)
            {
                var token = moment.Hour < 12
                    ? meridiem == "ampm" ? culture.DateTimeFormat.AMDesignator : meridiem == "a/p" ? "a" : "am"
                    : meridiem == "ampm" ? culture.DateTimeFormat.PMDesignator : meridiem == "a/p" ? "p" : "pm";
                if (char.IsUpper(character)) token = token.ToUpper(culture);
                builder.Append(token);
                mask_index += meridiem.Length;
                continue;
            }

            // Non-letters are copied as they are, except that '/' becomes '-'.
            if (!char.IsLetter(character)) { builder.Append(character == '/' ? '-' : character); mask_index++; continue; }
            var start = mask_index++;
            while (mask_index < mask.Length && char.ToLowerInvariant(mask[mask_index]) == char.ToLowerInvariant(character)) mask_index++;
            var count = mask_index - start;
            // Numeric tokens are zero-padded to the run length: at 2024-03-05 09:07, yy gives 24,
            // d gives 5 and dd gives 05; zzz for 7 ms gives 007. In 12-hour mode hour 0 prints as
            // 12 and hour 13 as 1. Any other run length yields -1 and goes on to the text tokens.
            var value_part = char.ToLowerInvariant(character) switch
            {
                'y' when count is 2 or 4 => count == 2 ? moment.Year % 100 : moment.Year,
                'm' when count is 1 or 2 => previous == 'h' ? moment.Minute : moment.Month,
                'd' when count is 1 or 2 => moment.Day,
                'h' when count is 1 or 2 => hour12 ? moment.Hour % 12 == 0 ? 12 : moment.Hour % 12 : moment.Hour,
                'n' when count is 1 or 2 => moment.Minute,
                's' when count is 1 or 2 => moment.Second,
                'z' when count is 1 or 3 => moment.Millisecond,
                _ => -1,
            };
            if (value_part >= 0) builder.Append(value_part.ToString(new string('0', count), CultureInfo.InvariantCulture));
            else
            {
                // Text tokens use the current culture's names and patterns; runs that neither
                // switch matches, such as yyy or zz, throw.
                var text = char.ToLowerInvariant(character) switch
                {
                    'm' when count == 3 => culture.DateTimeFormat.GetAbbreviatedMonthName(moment.Month),
                    'm' when count == 4 => culture.DateTimeFormat.GetMonthName(moment.Month),
                    'd' when count == 3 => culture.DateTimeFormat.GetAbbreviatedDayName(moment.DayOfWeek),
                    'd' when count == 4 => culture.DateTimeFormat.GetDayName(moment.DayOfWeek),
                    'd' when count == 5 => moment.ToString("yyyy-MM-dd", culture),
                    'd' when count == 6 => moment.ToString("D", culture),
                    't' when count == 1 => moment.ToString("HH:mm", culture),
                    't' when count == 2 => moment.ToString("HH:mm:ss", culture),
                    'c' when count == 1 => moment.ToString("yyyy-MM-dd", culture) + (moment.TimeOfDay == TimeSpan.Zero ? "" : moment.ToString(" HH:mm:ss", culture)),
                    _ => throw new NotSupportedException("Unsupported Delphi date token: " + mask[start..mask_index]),
                };
                builder.Append(text);
            }
            previous = char.ToLowerInvariant(character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Quoted sections are skipped so that a literal am/pm inside them doesn't switch to 12 hours;
    /// an unclosed quote ends the search with false.
    /// </summary>
    private static bool HasMeridiem(string mask)
    {
        for (var mask_index = 0; mask_index < mask.Length;)
        {
            var character = mask[mask_index];
            if (character is '"' or '\'')
            {
                var end = mask.IndexOf(mask[mask_index], mask_index + 1);
                if (end < 0) return false;
                mask_index = end;
            }
            else if (MeridiemTokens.Any(token =>
                mask.AsSpan(mask_index).StartsWith(token.AsSpan(), StringComparison.OrdinalIgnoreCase)))
                return true;
            mask_index++;
        }
        return false;
    }
}
