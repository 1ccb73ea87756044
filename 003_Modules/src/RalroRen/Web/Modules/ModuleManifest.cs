/*
 * Loads and checks a module package manifest stored as JSON, and maps manifest-relative paths to
 * full paths under a package root. Load rejects a missing or oversized file, then checks the
 * format, version, codec, entry count and every file entry. Any JsonException, including those
 * thrown by its own checks, becomes an InvalidDataException. Load and Resolve share
 * ValidateRelative, so a path that Load accepts also passes the first check in Resolve.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Modules;

public static class ModuleManifest
{
    public const string Format = "AsystentG5.Modules";
    public const int Version = 1;
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static ModulePackageManifest Load(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > 16_000_000L)
            throw new InvalidDataException("Brak prawidłowego manifestu pakietu modułów.");
        try
        {
            using var stream = File.OpenRead(path);
            var manifest = JsonSerializer.Deserialize<ModulePackageManifest>(stream, JsonOptions) ?? throw new JsonException();
            // A null Files list fails, and the list must hold between 1 and 50,000 entries.
            if (manifest.Format != Format || manifest.Version != Version || manifest.Codec != ModuleCipher.CodecId || manifest.Files is null || manifest.Files.Count is < 1 or > 50_000)
                throw new JsonException();
            // The set ignores letter case, so two entries whose paths differ only in case count as
            // duplicates.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in manifest.Files)
            {
                if (item is null)
                    throw new JsonException();
                ValidateRelative(item.Path);
                ValidateRelative(item.LogicalPath);
                if (!paths.Add(item.Path) || item.Size is < 0 or > 50_004_096L ||
                    item.PlainSize is < 0 or > 50_000_000L || !ValidHash(item.Sha256) || !ValidHash(item.PlainSha256))
                    throw new JsonException();
                var extension = Path.GetExtension(item.LogicalPath).ToLowerInvariant();
                // Kind fixes the stored path. A pascal entry "a/b.pas" must be stored as
                // "a/b.mts", and an xml entry "x.xml" as "x.mtl". A resource keeps its logical
                // path but may not end in any of those four extensions. Any other kind, or a
                // mismatched extension, fails.
                var expectedPath = item.Kind switch
                {
                    "pascal" when extension == ".pas"
                        => Path.ChangeExtension(item.LogicalPath, ".mts"),
                    "xml" when extension == ".xml"
                        => Path.ChangeExtension(item.LogicalPath, ".mtl"),
                    "resource" when extension is not (
                        ".pas" or ".xml"
                        or ".mts" or ".mtl")
                        => item.LogicalPath,
                    _ => throw new JsonException()
                };
                if (!string.Equals(item.Path, expectedPath, StringComparison.OrdinalIgnoreCase))
                    throw new JsonException();
                // A resource is stored unchanged, so its size and hash must equal the plain ones.
                // Other kinds must be 8 bytes larger than the plain size (100 gives 108), except
                // that an empty file stays at 0.
                if (item.Kind == "resource")
                {
                    if (item.Size != item.PlainSize || !item.Sha256.Equals(item.PlainSha256, StringComparison.OrdinalIgnoreCase))
                        throw new JsonException();
                }
                else if (item.Size != (item.PlainSize == 0 ? 0 : item.PlainSize + 8))
                    throw new JsonException();
            }
            return manifest;
        }
        catch (JsonException)
        {
            throw new InvalidDataException("Nieprawidłowy manifest pakietu modułów.");
        }
    }

    public static string Resolve(string root, string relative)
    {
        ValidateRelative(relative);
        // The trailing separator keeps a root "/pkg" from matching a sibling "/pkg2" in the prefix
        // test.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Zasób manifestu wskazuje ścieżkę poza pakietem.");
        return full;
    }

    private static void ValidateRelative(string value)
    {
        // Each segment between slashes must be non-empty and not "." or "..". This rejects "a//b",
        // a leading or trailing slash, and any parent-directory step.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || Path.IsPathRooted(value) || value.Contains('\\') || value.Contains(':') || value.Split('/').Any(part => string.IsNullOrEmpty(part) || part == ".." || part == "."))
            throw new InvalidDataException("Nieprawidłowa względna ścieżka zasobu modułu.");
    }

    /// <summary>
    /// Accepts exactly 64 hex digits of either case, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static bool ValidHash(string? value) => value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);
}
