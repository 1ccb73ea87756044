using RalroRen.Web.Pascal;

namespace RalroRen.Web.Sending;

/// <summary>
/// Phone numbers as scripts hand them to SendSMS: one text (plain or %binary%) holding several
/// numbers separated by ';' or ',', each reduced to the local digits the SMS queue stores.
/// </summary>
internal static class SourceSmsNumbers
{
    internal static readonly char[] Delimiter = [';', ','];

    internal static string Input(string? value) => PascalBinaryText.Decode(value ?? "").Trim();

    /// <summary>
    /// Digits only, without the Polish prefix: "+48 600-100-200", "0048600100200" and
    /// "600100200" all give "600100200". Other international numbers keep their digits.
    /// </summary>
    internal static string LocalDigits(string number)
    {
        var digits = new string(number.Where(char.IsAsciiDigit).ToArray());
        if (digits.StartsWith("0048", StringComparison.Ordinal) && digits.Length == 13) return digits[4..];
        if (digits.StartsWith("48", StringComparison.Ordinal) && digits.Length == 11) return digits[2..];
        return digits;
    }
}

/// <summary>The SMS gateway's separator between the numbers of one message.</summary>
internal static class MassAlphaSmsSender
{
    internal const string PhoneSeparator = ",";
}
