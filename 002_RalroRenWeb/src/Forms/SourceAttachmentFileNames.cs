/*
 * Rejects names Windows cannot use: blank names, names ending in a dot or space, a reserved device
 * name before the first dot (such as "nul.txt"), or invalid file-name characters.
 */
using System.Text.RegularExpressions;

namespace RalroRen.Web.Forms;

internal static class SourceAttachmentFileNames
{
    internal static bool Regular(string name)
        => !string.IsNullOrWhiteSpace(name) && !name.EndsWith('.') && !name.EndsWith(' ') &&
           !Regex.IsMatch(name.Split('.')[0].Trim(), @"\A(?:CON|PRN|AUX|NUL|CLOCK\$|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])\z",
               RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
           name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
