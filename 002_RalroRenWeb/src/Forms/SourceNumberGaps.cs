/*
 * Lists the missing sequence numbers between consecutive values as "n;" entries. Each number is
 * parsed from the text after the first six characters; short or unparsable values count as 0.
 */
using System.Globalization;
using System.Text;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal static class SourceNumberGaps
{
    internal static string Render(IEnumerable<string> values)
    {
        var output = new StringBuilder();
        var previous = 0;
        foreach (var value in values)
        {
            // "ABCDEF12" gives 12, and "ABC" or "ABCDEFxy" gives 0.
            var number = int.TryParse(value.Length > 6 ? value[6..] : "", NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            // No gap is counted after the first value, or after a value that parsed as zero.
            if (previous > 0)
            {
                // Using long avoids overflow. With previous 3 and number 7, missing is 3 and the
                // output gains "4;5;6;". Values that descend or repeat add nothing.
                var missing = (long)number - previous - 1;
                if (missing > 0)
                {
                    // Fails early when more than 250000 numbers are missing or when two characters
                    // per number would already pass 500000.
                    if (missing > 250_000 || output.Length + missing * 2 > 500_000) throw Limit();
                    for (var item = previous + 1L; item < number; item++)
                    {
                        var text = item.ToString(CultureInfo.InvariantCulture) + ";";
                        if (output.Length + text.Length > 500_000) throw Limit();
                        output.Append(text);
                    }
                }
            }
            previous = number;
        }
        return output.ToString();
    }

    private static ApiException Limit() => new(422, "source_number_gaps_limit", "Lista luk numeracji przekracza limit 500000 znaków. Zawęź okres lub warunek VNRDokCheck.");
}
