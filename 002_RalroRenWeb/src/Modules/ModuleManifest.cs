/*
 * Reads a JSON package manifest and accepts it only when its format, version and codec identifier
 * match the expected constants and every entry passes path, size and hash checks. Each entry's
 * stored path must follow from its kind: Pascal sources are stored as .mts, XML as .mtl, and other
 * resources keep their logical path unchanged. Any JSON failure, including those raised on purpose
 * during checking, surfaces as one InvalidDataException. Resolve then maps a checked relative path
 * under a package root.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Modules;

/// <summary>Package manifest for encoded editable modules.</summary>
public sealed record ModulePackageManifest(
    string Format,
    int Version,
    string Codec,
    string ApplicationVersion,
    IReadOnlyList<ModulePackageFile> Files);

/// <summary>Package entry. Source and XML files are replaced by their logical sidecars.</summary>
public sealed record ModulePackageFile(
    string Path,
    string LogicalPath,
    string Kind,
    long Size,
    long PlainSize,
    string Sha256,
    string PlainSha256);

public static class ModuleManifest
{
    public const string Format = "AsystentG5.Modules";
    public const int Version = 1;
    /// <summary>
    /// Web defaults, so properties bind case-insensitively from camelCase JSON names.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static ModulePackageManifest Load(string path)
    {
        var info = new FileInfo(path);
        // A missing file, or one over the size cap, is rejected before any parsing starts.
        if (!info.Exists || info.Length > 16_000_000)
            throw new InvalidDataException("Brak prawidłowego manifestu pakietu modułów.");

        try
        {
            using var stream = File.OpenRead(path);
            var manifest = JsonSerializer.Deserialize<ModulePackageManifest>(stream, JsonOptions)
                           ?? throw new JsonException();
            if (manifest.Format != Format || manifest.Version != Version || manifest.Codec != ModuleCipher.CodecId
                || manifest.Files is null || manifest.Files.Count is < 1 or > 50_000)
                throw new JsonException();

            // Case-insensitive, so paths that differ only in letter case count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                if (file is null) throw new JsonException();
                ValidateRelative(file.Path);
                ValidateRelative(file.LogicalPath);
                if (!seen.Add(file.Path) || file.Size is < 0 or > 50_004_096
                    || file.PlainSize is < 0 or > 50_000_000 || !ValidHash(file.Sha256) || !ValidHash(file.PlainSha256))
                    throw new JsonException();

                var extension = System.IO.Path.GetExtension(file.LogicalPath).ToLowerInvariant();
                // For example, kind "pascal" with logical path "ui/form.pas" expects
                // "ui/form.mts". A "resource" whose logical path ends in .pas, .xml, .mts or .mtl
                // throws, and so does any unknown kind.
                var expectedPath = file.Kind switch
                {
                    "pascal" when extension == ".pas" => System.IO.Path.ChangeExtension(file.LogicalPath, ".mts"),
                    "xml" when extension == ".xml" => System.IO.Path.ChangeExtension(file.LogicalPath, ".mtl"),
                    "resource" when extension is not ".pas" and not ".xml" and not ".mts" and not ".mtl" => file.LogicalPath,
                    _ => throw new JsonException()
                };
                if (!string.Equals(file.Path, expectedPath, StringComparison.OrdinalIgnoreCase))
                    throw new JsonException();
                if (file.Kind == "resource")
                {
                    // Resources are stored as-is, so their stored and plain sizes and hashes must
                    // agree.
                    if (file.Size != file.PlainSize || !file.Sha256.Equals(file.PlainSha256, StringComparison.OrdinalIgnoreCase))
                        throw new JsonException();
                    continue;
                }
                // Encoded entries are eight bytes larger than their plain size, except empty ones:
                // plain 100 gives 108, and plain 0 stays 0.
                if (file.Size != (file.PlainSize == 0 ? 0 : file.PlainSize + 8))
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
        // The trailing separator stops the prefix check below from treating a sibling folder such
        // as "pkg2" as inside "pkg".
        var baseFull = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull,
            relative.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Zasób manifestu wskazuje ścieżkę poza pakietem.");
        return full;
    }

    private static void ValidateRelative(string value)
    {
        // Rejects rooted paths, backslashes, colons, and empty, "." or ".." segments, so leading,
        // trailing or doubled slashes fail too.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || System.IO.Path.IsPathRooted(value)
            || value.Contains('\\') || value.Contains(':')
            || value.Split('/').Any(part => string.IsNullOrEmpty(part) || part is "." or ".."))
            throw new InvalidDataException("Nieprawidłowa względna ścieżka zasobu modułu.");
    }

    private static bool ValidHash(string value)
        => value?.Length == 64 && value.All(Uri.IsHexDigit);
}
