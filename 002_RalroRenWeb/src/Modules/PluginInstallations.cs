/*
 * Validation and storage helpers for PluginInstallations: folder-name and hash checks, directory
 * checks that reject reparse points, and registration-file reading.
 */
namespace RalroRen.Web.Modules;

using System.Globalization;
using System.IO;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;

internal sealed partial class PluginInstallations
{
    /// <summary>
    /// One store folder per program number, formatted with invariant culture.
    /// </summary>
    private string ProgramStore(int program) => Path.Combine(Store, program.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, hyphens or underscores starting with a letter or
    /// digit, so "my_plugin-2" passes while "-x" and "a.b" fail.
    /// </summary>
    internal static bool ValidFolder(string? name) => name is { Length: > 0 and <= 64 }
        && char.IsAsciiLetterOrDigit(name[0])
        && name.All(static ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_');

    /// <summary>
    /// Exactly 64 characters of digits and upper-case A to F; lower-case hex is rejected.
    /// </summary>
    internal static bool ValidHash(string? hash) => hash is { Length: 64 }
        && hash.All(static ch => char.IsAsciiDigit(ch) || ch is >= 'A' and <= 'F');

    /// <summary>
    /// True only for an existing directory that is not a reparse point such as a symbolic link or
    /// junction.
    /// </summary>
    private static bool LocalFolder(string path) => Directory.Exists(path)
        && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    /// <summary>
    /// Returns the stored hash only when the file exists, is exactly 64 bytes, is not a reparse
    /// point and holds a valid hash; otherwise returns null.
    /// </summary>
    private static string? ReadRegistration(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != 64 || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            return null;
        var content = File.ReadAllText(path, Encoding.ASCII);
        return ValidHash(content) ? content : null;
    }

    private static void RequireDeveloper(LicenseService license)
    {
        if (!license.DeveloperEnabled)
            throw new ApiException(403, "modules_developer_only", "Instalacja wtyczek wymaga trybu developera.");
    }
}
