/*
 * Builds the folder-picker question sent to the native side, and checks the path that comes back
 * before it is used. PathValue accepts only drive-letter paths or UNC paths with a server and
 * share. It rejects device prefixes, dot segments, stray colons and characters that are invalid in
 * Windows paths.
 */
namespace RalroRen.Web.Forms;

internal static class SourceDirectoryDialog
{
    /// <summary>
    /// A missing call site throws at once. Choosing Cancel returns the empty CancelValue, which
    /// PathValue then rejects as an empty path.
    /// </summary>
    internal static NativeSourceQuestion Question(RalroRen.Web.Pascal.PascalHostCallSite? site) =>
        new("Wybierz folder", "Wybierz folder",
            site ?? throw new RalroRen.Web.Database.ApiException(
                422, "source_directory_question", "Brakuje kontekstu wywołania wyboru katalogu."))
        {
            InputType = "directory",
            DefaultValue = "",
            CancelValue = ""
        };

    internal static string PathValue(string value)
    {
        // Slashes are unified only for the checks. The method returns the caller's original string
        // unchanged.
        var slashes = value.Replace('/', '\\');
        var local = slashes.Length >= 3
            && char.IsAsciiLetter(slashes[0])
            && slashes[1] == ':'
            && slashes[2] == '\\';
        // For example, \\server\share passes with two segments. \\server alone and \\?\ or \\.\
        // device paths fail.
        var unc = slashes.StartsWith("\\\\", StringComparison.Ordinal)
            && !slashes.StartsWith("\\\\?\\", StringComparison.Ordinal)
            && !slashes.StartsWith("\\\\.\\", StringComparison.Ordinal)
            && slashes[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Length >= 2;
        if (value.Length is > 32767 or 0
            || value.Any(static character => char.IsControl(character) || "<>\"|?*".Contains(character))
            || !local && !unc
            || slashes.Split('\\').Any(static part => part is "." or "..")
            || slashes[(local ? 2 : 0)..].Contains(':'))
            throw new RalroRen.Web.Database.ApiException(
                422, "source_directory_path",
                "Wybierz poprawny folder w oknie wyboru katalogu.");
        return value;
    }
}
