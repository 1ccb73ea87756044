using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;

namespace RalroRen.Desktop;

/// <summary>
/// Which MariaDB the private server runs: the version, whether it is brought up to that version at
/// start, and where its Windows archive (a zip holding bin\mariadbd.exe) is downloaded from, with the
/// archive's SHA-256. Read from the MariaDb section of the configuration.
/// </summary>
internal sealed record MariaDbSettings(string Version, bool AutomaticUpdates, Uri? DownloadUrl, string? Sha256)
{
    internal static MariaDbSettings FromConfiguration(IConfiguration configuration)
    {
        var section = configuration.GetSection("MariaDb");
        Uri? url = Uri.TryCreate(section["DownloadUrl"], UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps
            ? parsed
            : null;
        // Without a download address there is nothing to update from, so automatic updates are off.
        return new(section["Version"] ?? "", url is not null && section.GetValue("AutomaticUpdates", true), url, section["Sha256"]);
    }
}

/// <summary>
/// Prepares MariaDB runtimes under Root\runtime\VERSION: the one shipped beside the program, one
/// installed before, or one downloaded and unpacked for the configured version. Keeps a log and one
/// report per installation under Root.
/// </summary>
internal sealed class MariaDbInstaller(string root, MariaDbSettings settings)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string _root = Path.GetFullPath(root);

    private string RuntimeRoot => Path.Combine(_root, "runtime");

    /// <summary>
    /// The configured version when it is installed, else the runtime shipped with the program, else
    /// the newest installed one; null when there is none.
    /// </summary>
    internal MariaDbPrepared? BundledRuntime() =>
        Installed(settings.Version) ?? Shipped() ?? InstalledVersions().Select(Installed).FirstOrDefault(runtime => runtime is not null);

    /// <summary>
    /// Another runtime than the configured one, for a start that failed: the shipped runtime, else
    /// the newest other installed version.
    /// </summary>
    internal Task<MariaDbPrepared> FallbackAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fallback = Shipped() ?? InstalledVersions().Where(version => version != settings.Version)
            .Select(Installed).FirstOrDefault(runtime => runtime is not null);
        return fallback is not null
            ? Task.FromResult(fallback)
            : throw new ApiException(503, "mariadb_fallback_unavailable", "Brak zapasowej wersji MariaDB na tym komputerze.");
    }

    /// <summary>
    /// Makes the configured version ready: an installed copy is used as it is, otherwise the archive is
    /// downloaded, checked against its SHA-256 and unpacked. Stages: download, unpacking, cleanup.
    /// </summary>
    internal async Task<MariaDbPrepared> PrepareAsync(Action<MariaDbInstallProgress> progress, CancellationToken ct)
    {
        if (settings.Version.Length == 0)
            return BundledRuntime() ?? throw new ApiException(503, "mariadb_version_missing", "Nie wskazano wersji MariaDB do instalacji.");
        if (Installed(settings.Version) is { } ready) return ready;
        if (settings.DownloadUrl is null || string.IsNullOrWhiteSpace(settings.Sha256))
            throw new ApiException(503, "mariadb_download_unavailable", "Nie skonfigurowano źródła pobierania MariaDB.");
        Directory.CreateDirectory(RuntimeRoot);
        var archive = Path.Combine(RuntimeRoot, "." + Guid.NewGuid().ToString("N") + ".zip");
        var unpacked = Path.Combine(RuntimeRoot, "." + Guid.NewGuid().ToString("N"));
        try
        {
            await DownloadAsync(archive, progress, ct);
            progress(new MariaDbInstallProgress("unpacking", "Rozpakowywanie MariaDB…", 0));
            await Task.Run(() => ZipFile.ExtractToDirectory(archive, unpacked), ct);
            progress(new MariaDbInstallProgress("unpacking", "Rozpakowywanie MariaDB…", 100));
            // Archives hold the runtime either at their top or in one folder named after the release.
            var top = File.Exists(Server(unpacked)) ? unpacked
                : Directory.GetDirectories(unpacked).SingleOrDefault(folder => File.Exists(Server(folder)))
                  ?? throw new InvalidDataException("Archiwum MariaDB nie zawiera programu serwera.");
            progress(new MariaDbInstallProgress("cleanup", "Porządkowanie plików instalacji…", null));
            var target = Path.Combine(RuntimeRoot, settings.Version);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(top, target);
            return Installed(settings.Version) ?? throw new InvalidDataException("Instalacja MariaDB jest niekompletna.");
        }
        finally
        {
            try
            {
                if (File.Exists(archive)) File.Delete(archive);
                if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    internal async Task SaveReportAsync(string installationId, object report)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "reports")).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, installationId + ".json"),
            JsonSerializer.Serialize(report, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
    }

    internal void Log(MariaDbInstallProgress progress)
    {
        try
        {
            Directory.CreateDirectory(_root);
            File.AppendAllText(Path.Combine(_root, "installation.log"), string.Create(CultureInfo.InvariantCulture,
                $"{DateTimeOffset.UtcNow:O} {progress.Stage} {progress.Percent?.ToString() ?? "?"}% {progress.Message}{Environment.NewLine}"));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private async Task DownloadAsync(string archive, Action<MariaDbInstallProgress> progress, CancellationToken ct)
    {
        using var response = await Http.GetAsync(settings.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            hash.AppendData(buffer, 0, read);
            done += read;
            // The download fills the first 60 percent of the overall bar.
            int? percent = total is > 0 ? (int)(done * 60 / total.Value) : null;
            progress(new MariaDbInstallProgress("download", "Pobieranie MariaDB " + settings.Version + "…", percent, done, total)
            {
                Download = new(done, total, done / Math.Max(clock.Elapsed.TotalSeconds, 0.001), percent)
            });
        }
        if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), settings.Sha256!.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Pobrane archiwum MariaDB ma nieprawidłową sumę kontrolną.");
    }

    private MariaDbPrepared? Installed(string version) =>
        version.Length > 0 && File.Exists(Server(Path.Combine(RuntimeRoot, version)))
            ? new MariaDbPrepared(version, Path.Combine(RuntimeRoot, version))
            : null;

    /// <summary>The runtime in the program's MariaDB folder; its version is the name of its VERSION file's line.</summary>
    private static MariaDbPrepared? Shipped()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "MariaDB");
        if (!File.Exists(Server(folder))) return null;
        var versionFile = Path.Combine(folder, "VERSION");
        return new MariaDbPrepared(File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "", folder);
    }

    /// <summary>Installed versions, newest first.</summary>
    private IEnumerable<string> InstalledVersions() =>
        Directory.Exists(RuntimeRoot)
            ? Directory.GetDirectories(RuntimeRoot).Select(Path.GetFileName).OfType<string>()
                .Where(name => !name.StartsWith('.'))
                .OrderByDescending(name => Version.TryParse(name, out var version) ? version : new Version())
            : [];

    private static string Server(string folder) =>
        Path.Combine(folder, "bin", OperatingSystem.IsWindows() ? "mariadbd.exe" : "mariadbd");
}
