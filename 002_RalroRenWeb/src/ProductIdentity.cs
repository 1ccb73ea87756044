using System.Reflection;
using Microsoft.AspNetCore.StaticFiles;

namespace RalroRen.Web;

/// <summary>
/// The program's own name and the folders where it keeps its data. Every default path of a setting
/// that names no folder of its own comes from here.
/// </summary>
public static class ProductIdentity
{
    /// <summary>
    /// Name is the technical name (registry key, temporary folders, data folders, the health
    /// answer); DisplayName is what window titles and messages show.
    /// </summary>
    public sealed record ProductBrand(string Name, string DisplayName);

    /// <summary>
    /// The product name and version that the health endpoint reports for a readiness check.
    /// </summary>
    public sealed record ProductReadiness(string Name, string SemanticVersion);

    public static ProductBrand Brand { get; } = new("RalroRen", "RalroRen");

    /// <summary>
    /// The desktop shell's executable, beside the web assembly in the installation folder.
    /// </summary>
    public static string DesktopExecutable => Brand.Name + "Desktop.exe";

    /// <summary>
    /// The folder name under which data taken over from the older desktop program is kept apart.
    /// </summary>
    public static string LegacyName => "legacy";

    public static ProductReadiness Readiness { get; } = new(Brand.Name, SemanticVersionOf(typeof(ProductIdentity).Assembly));

    /// <summary>
    /// A path under this machine's per-user local data folder of the program (settings, caches,
    /// logs, the embedded database). With no parts it is the folder itself.
    /// </summary>
    public static string LocalPath(params string[] parts) =>
        Under(Environment.SpecialFolder.LocalApplicationData, parts);

    /// <summary>
    /// A path under the per-user (roaming) data folder of the program: what follows the user
    /// rather than the machine.
    /// </summary>
    public static string UserData(params string[] parts) =>
        Under(Environment.SpecialFolder.ApplicationData, parts);

    /// <summary>
    /// A path under the program's folder in the user's documents: files the user sees and edits.
    /// </summary>
    public static string DocumentsPath(params string[] parts)
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Without a documents folder (a service account, a bare Linux home) Documents under the
        // user's profile is taken, as the legacy profile lookup does.
        if (string.IsNullOrWhiteSpace(documents))
            documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
        return Path.GetFullPath(Path.Combine([documents, Brand.Name, .. parts]));
    }

    /// <summary>
    /// Creates the folder when it is missing and returns its full path.
    /// </summary>
    public static string Mkdir(string path) => Directory.CreateDirectory(path).FullName;

    /// <summary>
    /// Opens the first of the program's own files found under the relative path: beside the
    /// assembly first, then in the current folder. Null when neither holds it.
    /// </summary>
    public static Stream? OpenFirstExisting(string relativePath)
    {
        foreach (var root in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            var path = Path.GetFullPath(Path.Combine(root, relativePath));
            if (File.Exists(path))
                return File.OpenRead(path);
        }
        return null;
    }

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>
    /// The MIME type of a file by its extension; an unknown one is sent as plain bytes.
    /// </summary>
    public static string ContentType(string path) =>
        ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream";

    private static string Under(Environment.SpecialFolder folder, string[] parts)
    {
        // The folder need not exist yet (~/.local/share on a fresh account); whoever writes creates it.
        var root = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
        // Where the platform names no such folder (no home directory), the temporary folder keeps the program running.
        if (string.IsNullOrWhiteSpace(root))
            root = Path.GetTempPath();
        return Path.GetFullPath(Path.Combine([root, Brand.Name, .. parts]));
    }

    private static string SemanticVersionOf(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The build metadata after '+' (the source revision) is no part of the version's order.
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
