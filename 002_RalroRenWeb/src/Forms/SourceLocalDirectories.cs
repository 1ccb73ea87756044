using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static partial class SourceLocalDirectories {
    /// <summary>
    /// Paths of 240 characters or more get the \\?\ prefix, unless it is already there.
    /// </summary>
    internal static string NativePath(string absolute) => absolute.Length >= 240 && !absolute.StartsWith(@"\\?\", StringComparison.Ordinal) ? @"\\?\" + absolute : absolute;
    internal static bool Exists(string value, CancellationToken ct = default) => Exists(value, true, ct, false);
    internal static bool FileExists(string value, CancellationToken ct = default) => Exists(value, false, ct, false);
    /// <summary>
    /// Create goes through the same check as Exists with creation turned on.
    /// </summary>
    internal static bool Create(string value, CancellationToken ct = default) => Exists(value, true, ct, true);
    /// <summary>
    /// Checks a local path for a directory or a file, and with create makes the directory with its
    /// parents. Text that is no path gives false; a network or device path, or one that passes
    /// through a link or mount point, is refused.
    /// </summary>
    private static bool Exists(string value, bool directory, CancellationToken ct, bool create)
    {
        ct.ThrowIfCancellationRequested();
        var (prefix, function) = create ? ("source_directory_create", "ForceDirectories")
            : directory ? ("source_directory", "DirectoryExists") : ("source_file", "FileExists");
        if (Full(value) is not { } full) return false;
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal)) throw NetworkScope(prefix, function);
        // Every existing part of the path must be a plain directory or file, not a link.
        for (var part = full; !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
        {
            var info = new FileInfo(NativePath(part));
            if (info.Exists || Directory.Exists(NativePath(part)))
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null) throw LinkScope(prefix, function);
        }
        if (!create) return directory ? Directory.Exists(NativePath(full)) : File.Exists(NativePath(full));
        try
        {
            Directory.CreateDirectory(NativePath(full));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The absolute form of a path, or null when the text is no path.</summary>
    internal static string? Full(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl)) return null;
        try { return Path.GetFullPath(value); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private static PascalRuntimeException Failure(string code, string message) => new([new PascalDiagnostic(code, message)]);
    /// <summary>
    /// Network and device paths are refused; only local paths are handled.
    /// </summary>
    private static PascalRuntimeException NetworkScope(string prefix, string function) => Failure(prefix + "_network_scope", function + ": ścieżki sieciowe i urządzenia wymagają osobnego kontekstu dostępu. Obsługiwane są ścieżki lokalne.");
    private static PascalRuntimeException LinkScope(string prefix, string function) => Failure(prefix + "_link_scope", function + ": ścieżka zawiera dowiązanie lub punkt montowania. Wskaż bezpośrednią ścieżkę lokalną.");
}
