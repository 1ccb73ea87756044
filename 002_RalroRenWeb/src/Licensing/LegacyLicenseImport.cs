using System.Globalization;
using System.Security.Cryptography;

namespace RalroRen.Web.Licensing;

public sealed class LegacyLicenseImport(Database.LegacyDatabaseProfiles profiles, IConfiguration configuration)
{
    /// <summary>
    /// Returns the first serial that passes validation, or null when no candidate file holds one.
    /// Plain serials come back normalized. An '@' form is accepted only when exactly one XOR mask
    /// turns it into a valid serial.
    /// </summary>
    public async Task<string?> FindAsync(CancellationToken ct)
    {
        var directories = new List<string>();
        if (await profiles.GetSourceDirectoryAsync(ct) is { } configured)
            directories.AddRange([configured, Path.Combine(configured, "config"), Path.Combine(configured, "modules", "63")]);
        var roaming = Path.GetFullPath(configuration["LegacyCommonDataPath"] ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        var legacyData = Path.Combine(roaming, "Meteoryt", "Asystent");
        // Year folders are searched newest first. Only names from 2014 to 2099 count, and at most
        // 256 entries are enumerated.
        if (SafeDirectory(legacyData))
            foreach (var yearDir in Directory.EnumerateDirectories(legacyData).Take(256).Where(SafeDirectory).Where(p => { var y = int.TryParse(Path.GetFileName(p), out var v) && v is >= 2014 and <= 2099; return y; }).OrderByDescending(p => int.Parse(Path.GetFileName(p), CultureInfo.InvariantCulture)))
                directories.AddRange([Path.Combine(yearDir, "63"), Path.Combine(yearDir, "modules"), Path.Combine(yearDir, "modules", "63"), yearDir]);
        // Each directory is limited to 30 files, taken in descending ordinal name order. The
        // distinct list is capped at 120 files.
        var files = directories.Where(SafeDirectory).SelectMany(d => Directory.EnumerateFiles(d, "asystent_register*-63.ini", SearchOption.TopDirectoryOnly).Where(SafeFile).OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Take(30)).Distinct(StringComparer.OrdinalIgnoreCase).Take(120).ToArray();
        foreach (var path in files)
        {
            ct.ThrowIfCancellationRequested();
            // Files over 128 000 bytes are skipped before they are read.
            if (new FileInfo(path).Length > 128_000) continue;
            string? raw = null;
            var section = "";
            var lines = await File.ReadAllLinesAsync(path, System.Text.Encoding.UTF8, ct);
            foreach (var raw1 in lines)
            {
                var line = raw1.Trim();
                // When Serial appears more than once in [Licencja], the last one wins. Keys in
                // other sections are ignored.
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (section.Equals("Licencja", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = line.Split('=', 2);
                    if (parts.Length == 2 && parts[0].Trim().Equals("Serial", StringComparison.OrdinalIgnoreCase))
                        raw = parts[1].Trim();
                }
            }
            // A missing value and one longer than 256 characters are both skipped.
            if (raw is not { Length: <= 256 }) continue;
            if (!raw.StartsWith('@')) { if (Valid(raw)) return LegacySerial.Normalize(raw); continue; }
            byte[] payload;
            try { payload = Convert.FromHexString(raw[1..]); } catch (FormatException) { continue; }
            var roots = new List<string>();
            // Every single-byte mask is tried. A result counts only if it is pure ASCII digits and
            // '-' and it validates.
            for (var mask = 0; mask < 256; mask++)
            {
                var x = payload.Select(b => (byte)(b ^ mask)).ToArray();
                try { if (x.All(b => b is >= 48 and <= 57 or 45)) { var serial = System.Text.Encoding.ASCII.GetString(x); if (Valid(serial)) roots.Add(serial); } }
                finally { CryptographicOperations.ZeroMemory(x); }
            }
            // Zero or several matches make the file ambiguous, so the search moves on to the next
            // file.
            if (roots.Count == 1) return roots[0];
        }
        return null;
    }

    /// <summary>
    /// Refusing linked paths keeps a crafted configuration or shortcut copy from exfiltrating
    /// any file the app service can read.
    /// </summary>
    private static bool SafeDirectory(string path) => Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    private static bool SafeFile(string path) => File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    /// <summary>
    /// Validity depends on the local date, so the same file can pass today and fail later.
    /// </summary>
    private static bool Valid(string value) => LegacySerial.InvalidReason(LegacySerial.Decode(value), DateOnly.FromDateTime(DateTime.Now)) is null;
}
