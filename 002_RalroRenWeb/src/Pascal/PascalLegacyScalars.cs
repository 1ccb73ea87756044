/*
 * Evaluates a fixed set of legacy Pascal built-in functions on already evaluated arguments.
 * Contains lower-cases a name before checking it against the set, but Invoke matches the name
 * exactly, so callers must pass it lower-case or Invoke reaches the default case and throws. Local
 * helpers read each argument as text, where nil becomes "" and booleans become "True" or "False",
 * or as an integer. Several cases delegate to other Pascal helper types. Two cases throw a
 * PascalRuntimeException on non-Windows hosts.
 */
using System.Net.Sockets;

namespace RalroRen.Web.Pascal;
internal static class PascalLegacyScalars
{
    internal static bool Contains(string name) => name.ToLowerInvariant() is
        "chartoint" or "dectotime" or "timetodec" or "urlencode" or "urldecode"
        or "posex" or "str_replace" or "hextotcolor" or "tcolortohex" or "capitalize"
        or "savetofile" or "iif" or "isidle" or "getsha" or "imalive" or "getipaddress";
    internal static object Invoke(string name, IReadOnlyList<object> args)
    {
        string arg(int position) => args[position] is PascalNil ? ""
            : args[position] is bool flag ? (flag ? "True" : "False") : PascalEvaluator.Text(args[position]);

        // Accepts decimal text or hex written with a "$" or "0x" prefix, so "$1F" becomes "1F" and
        // parses as 31. A missing prefix means decimal parsing. Text that fails to parse yields
        // the fallback.
        int integer(int position, int fallback)
        {
            var raw = arg(position).Trim();
            var body = raw.StartsWith('$') ? raw[1..] : raw.StartsWith("0x",
                StringComparison.OrdinalIgnoreCase) ? raw[2..] : null;
            return int.TryParse(body ?? raw, body == null ? System.Globalization.NumberStyles.Integer
                : System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;
        }
        switch (name)
        {
            case "getipaddress": return PascalLocalAddress.Shared.Read();

            case "savetofile":
                {
                    // Only reports whether the first argument is one of the array kinds. The
                    // result is a bool.
                    return args[0] is PascalArray or PascalOpenArray or Array;
                }

            case "getsha":
                return PascalNativeHashes.GetSha(arg(0), args.Count > 1 ? arg(1) : "");

            case "urlencode": return PascalNativeUrl.Encode(arg(0));
            case "urldecode": return PascalNativeUrl.Decode(arg(0));

            case "isidle":
                return false;

            case "imalive":
                return PascalNil.Instance;

            case "timetodec":
                {
                    if (!OperatingSystem.IsWindows())
                        throw new PascalRuntimeException([new PascalDiagnostic("unsupported_platform",
                            "Natywne TimeToDec wymaga konwersji daty Windows OLE.", 0, 0, null, null, null)], null);
                    var time = PascalOleVariants.DateFromText(arg(0));
                    // Adds minutes and seconds as a fraction of an hour, so 01:30:00 gives 1 +
                    // 1800/3600 = 1.5 and returns "1.5". G15 with the invariant culture keeps the
                    // dot separator.
                    return (time.Hour + (time.Minute * 60 + time.Second) / 3600d)
                        .ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
                }

            case "chartoint":
                {
                    var text = arg(0);
                    // The position is 1-based and defaults to 1. Out of range returns 0m. In range
                    // returns the character itself, so "abc" with 2 gives 'b'.
                    var i = integer(1, 1);
                    return i >= 1 && i <= text.Length ? text[i - 1] : 0m;
                }

            case "posex":
                {
                    var needle = arg(0); var text = arg(1); var start = integer(2, 1);
                    // The search starts at the 1-based start. For "b" in "abcb" from 3, IndexOf
                    // from index 2 finds 3, and adding 1 returns 4. A miss gives -1 + 1 = 0. The
                    // int result widens to decimal to match 0m.
                    return needle.Length == 0 || start < 1 || start > text.Length ? 0m
                        : text.IndexOf(needle, start - 1, StringComparison.Ordinal) + 1;
                }

            case "str_replace":
                {
                    var search = arg(0); var replacement = arg(1); var subject = arg(2);
                    // The empty-search guard is needed because string.Replace throws on an empty
                    // old value.
                    return search.Length == 0 ? subject : subject.Replace(search, replacement, StringComparison.Ordinal);
                }

            case "capitalize":
                {
                    var text = arg(0);
                    // "hELLO" becomes "Hello".
                    return text.Length == 0 ? "" : text[..1].ToUpperInvariant() + text[1..].ToLowerInvariant();
                }

            case "iif":
                if (!OperatingSystem.IsWindows())
                    throw new PascalRuntimeException([new PascalDiagnostic("unsupported_platform",
                        "Natywna konwersja Boolean w iif wymaga Windows OLE.", 0, 0, null, null, null)], null);
                return PascalOleVariants.Boolean(args[0]) ? arg(1) : arg(2);

            case "hextotcolor":
                {
                    var hex = arg(0);
                    // Empty text means white. A leading '#' is stripped and at most ten characters
                    // are kept. Text without '#' is not shortened.
                    if (hex.Length == 0)
                        hex = "FFFFFF";
                    else if (hex[0] == '#')
                        hex = hex[1..Math.Min(11, hex.Length)];
                    int Component(int position) => position < hex.Length &&
                        int.TryParse(hex.AsSpan(position, Math.Min(2, hex.Length - position)),
                            System.Globalization.NumberStyles.AllowHexSpecifier,
                            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;
                    // Pairs are read as red, green and blue, with red in the low byte. "#FF8000"
                    // gives 255 | 128<<8 | 0<<16 = 33023. Missing or unparseable pairs count as 0.
                    return (decimal)(Component(0) | (Component(2) << 8) | (Component(4) << 16));
                }

            case "tcolortohex": return PascalNativeColors.LegacyHex(args[0]);

            case "dectotime":
                {
                    // Commas are accepted as the decimal separator. Text that won't parse counts
                    // as 0.
                    var literal = arg(0).Replace(',', '.');
                    var value = double.TryParse(literal, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
                    if (!double.IsFinite(value))
                        throw new OverflowException("DecToTime: liczba poza zakresem daty.");
                    var days = Math.Floor(value);
                    var fraction = value - days;
                    var seconds = Math.Round(days * 3600 + fraction * 360, MidpointRounding.ToEven);
                    // Only the time-of-day part of the date is formatted, so totals past a day
                    // wrap around.
                    return DateTime.UnixEpoch.AddSeconds(seconds).ToString(
                        "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }

            default:
                throw new ArgumentException("Unknown legacy scalar", nameof(name));
        }
    }
}
