using RalroRen.Web.Database;
namespace RalroRen.Web.Navigation;
/// <summary>Ścieżka lokalnego CHM w katalogu programu.</summary>
public static class SourceGlobalHelpFile
{
    /// <summary>Zwraca ścieżkę pliku <c>Asystent.chm</c>.
    /// Brakujący plik lub dowiązanie (reparse point) jest odrzucane.</summary>
    /// <param name="applicationPath">Katalog programu.</param>
    public static string Target(string applicationPath)
    {
        // The directory is made absolute before combining, so the returned path never depends on a
        // relative input.
        string root = Path.GetFullPath(applicationPath);
        string file = Path.Combine(root, "Asystent.chm");
        // A symbolic link or other reparse point is treated the same as a missing file.
        if (!File.Exists(file) || new FileInfo(file).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new ApiException(404, "source_help_missing", "Nie znaleziono lokalnej instrukcji Asystent.chm w katalogu programu.", null);
        return file;
    }
}
