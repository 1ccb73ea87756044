/*
 * Builds and checks keys for a selected joined-list row: a key holds 2 to 9 non-negative numbers
 * plus an HMAC-SHA256 tag bound to a window, a fingerprint and a tab. The secret is random for
 * each process, so keys fail to verify after a restart or in another process. Sign does not check
 * the format, so a key with a negative part, a zero first part or a single part never passes
 * Verify.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal static class JoinedSelectionKey
{
    private static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// For example, "j12_0_7:" followed by 64 uppercase hex digits. NonBacktracking keeps matching
    /// linear in the input length.
    /// </summary>
    private static readonly Regex Format = new(
        @"\Aj[1-9][0-9]{0,18}(?:_[0-9]{1,19}){1,8}:[A-F0-9]{64}\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    internal static bool Valid(string? value) => Format.IsMatch(value ?? "");
    internal static string Sign(IReadOnlyList<long> parts, string window, string fingerprint, int tab)
    {
        var payload = "j" + string.Join('_', parts.Select(part =>
            part.ToString(CultureInfo.InvariantCulture)));
        return payload + ":" + Convert.ToHexString(Digest(payload, window, fingerprint, tab));
    }

    /// <summary>
    /// Format comes first, then a fixed-time tag compare, then the part count, then parsing.
    /// NumberStyles.None rejects signs, and a 19-digit value above long.MaxValue fails TryParse.
    /// Every failure gives the same 409.
    /// </summary>
    internal static long[] Verify(string? value, string window, string fingerprint, int tab, int count)
    {
        if (!Valid(value)) throw Changed();
        var split = value!.IndexOf(':');
        var payload = value[..split];
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(value[(split + 1)..]),
            Digest(payload, window, fingerprint, tab))) throw Changed();
        var text = payload[1..].Split('_');
        if (text.Length != count) throw Changed();
        var result = new long[count];
        for (var i = 0; i < count; i++)
            if (!long.TryParse(text[i], NumberStyles.None, CultureInfo.InvariantCulture, out result[i]))
                throw Changed();
        return result;
    }

    /// <summary>
    /// The newline separators keep the window, fingerprint, tab and payload fields from running
    /// into one another.
    /// </summary>
    private static byte[] Digest(string payload, string window, string fingerprint, int tab) =>
        HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(
            window + '\n' + fingerprint + '\n' + tab.ToString(CultureInfo.InvariantCulture) + '\n' + payload));

    internal static ApiException Changed() => new(409, "child_select_rows_changed",
        "Wybrana pozycja zmieniła się lub pochodzi z innego okna. Otwórz listę ponownie.");
}
