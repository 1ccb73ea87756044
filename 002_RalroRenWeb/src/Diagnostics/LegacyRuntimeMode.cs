/*
 * Looks for a small "debugmode" marker file, either in the configured directory or else in the
 * application base directory and then its drive root. The first marker accepted turns on debug
 * mode, records its directory, sets the license flag from the marker's first line, and sets Turbo
 * if a "turbo" file sits beside it.
 */
namespace RalroRen.Web.Diagnostics;

public sealed class LegacyRuntimeMode
{
    public bool DebugMode { get; }
    public bool Turbo { get; }
    public bool DeveloperLicense { get; }
    public string? MarkerDirectory { get; }
    public LegacyRuntimeMode(IConfiguration configuration)
    {
        var configured = configuration["DebugModeDirectory"];
        // Distinct removes the duplicate when the base directory is itself a root.
        var candidates = configured is null
            ? new[] { AppContext.BaseDirectory, Path.GetPathRoot(AppContext.BaseDirectory)! }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : [Path.GetFullPath(configured)];
        foreach (var directory in candidates)
        {
            try
            {
                var debugPath = Path.Combine(directory, "debugmode");
                var debugFile = new FileInfo(debugPath);
                // Markers that are missing, larger than 1024 bytes or reparse points are skipped,
                // and the next candidate is tried.
                if (!debugFile.Exists || debugFile.Length > 1024 || debugFile.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                DebugMode = true;
                MarkerDirectory = directory;
                using var reader = File.OpenText(debugPath);
                DeveloperLicense = reader.ReadLine() == "DEVELOPER_LICENSE_KEY_PLACEHOLDER";
                var turboFile = new FileInfo(Path.Combine(directory, "turbo"));
                Turbo = turboFile.Exists && !turboFile.Attributes.HasFlag(FileAttributes.ReparsePoint);
                // Only the first accepted candidate is used; an I/O error moves on to the next
                // one, though flags set before the error remain.
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
