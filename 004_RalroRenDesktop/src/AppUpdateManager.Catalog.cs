using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRen.Desktop;

internal sealed partial class AppUpdateManager
{
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of
    /// fetching from another host. The client has no timeout of its own: manifest reads get
    /// ManifestTimeout, and downloads are limited only by the caller's token.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(20);

    private string VersionsRoot => Path.Combine(_root, "versions");

    /// <summary>
    /// Reads the catalog's manifest into the store. A manifest older than the stored one (a lower
    /// revision) is refused, so a stale copy of the catalog cannot bring back revoked versions.
    /// </summary>
    internal async Task RefreshAsync(CancellationToken ct)
    {
        // The hash stored below is taken over these exact bytes, before any parsing.
        var bytes = await ReadCatalogAsync("manifest.json", ct);
        var manifest = JsonSerializer.Deserialize<AppManifest>(bytes, Json)
            ?? throw new InvalidDataException("Lista wersji programu jest pusta.");
        if (manifest.Schema != 1) throw new InvalidDataException("Nieobsługiwany format listy wersji programu.");
        await UpdateStoreAsync(store =>
        {
            // An equal revision is accepted, so re-reading the same manifest works.
            if (manifest.Revision < store.Revision)
                throw new InvalidDataException("Serwer aktualizacji podał starszą listę wersji niż zapisana.");
            return store with
            {
                Revision = manifest.Revision,
                ManifestHash = Convert.ToHexString(SHA256.HashData(bytes)),
                CheckedAt = DateTimeOffset.UtcNow,
                Releases = manifest.Releases ?? [],
                RevokedVersions = manifest.RevokedVersions ?? []
            };
        }, ct);
    }

    /// <summary>
    /// The catalog's releases with what this computer has of them; revoked releases only when asked
    /// for. A revoked version can be neither downloaded nor started.
    /// </summary>
    internal IReadOnlyList<AppVersionView> Versions(bool includeRevoked)
    {
        var store = ReadStore();
        var history = ReadHistory();
        return store.Releases
            .Select(release =>
            {
                var installed = store.Installed.FirstOrDefault(item => item.Release.Version == release.Version);
                var revocation = store.RevokedVersions.FirstOrDefault(item => item.Version == release.Version);
                // Current means installed and living in the folder this process runs from.
                var current = installed is not null && SameDirectory(installed.Directory);
                // It can be downloaded only when neither installed nor revoked, and selected only
                // when installed, not revoked and not already running. The date is the latest
                // receipt, because the history only ever appends.
                return new AppVersionView(release.Version, release.Channel, release.ModifiedAt, release.Notes,
                    installed is not null, current, revocation is not null, revocation?.Reason ?? "",
                    installed is null && revocation is null, installed is not null && revocation is null && !current,
                    history.Downloads.LastOrDefault(item => item.Version == release.Version)?.DownloadedAt,
                    installed?.Baseline == true)
                {
                    CanOpenInstaller = revocation is null && _catalog is not null
                };
            })
            .Where(view => includeRevoked || !view.Revoked)
            .OrderByDescending(view => view.ModifiedAt)
            .ToArray();
    }

    /// <summary>The setup program of a catalog release; null without a catalog or for an unknown version.</summary>
    internal Uri? InstallerUri(string version, string product) =>
        _catalog is not null && ReadStore().Releases.Any(release => release.Version == version)
            ? new Uri(_catalog, "setup/" + Uri.EscapeDataString(AppSetupDownload.FileName(version)))
            : null;

    /// <summary>
    /// Downloads a release's zip, checks its size and SHA-256 against the manifest, unpacks it beside
    /// the other versions and checks the files listed in its package.json; only then is the version
    /// recorded as installed.
    /// </summary>
    internal async Task DownloadAsync(string version, Action<AppUpdateProgress> progress, CancellationToken ct)
    {
        var store = ReadStore();
        var release = store.Releases.FirstOrDefault(item => item.Version == version)
            ?? throw new InvalidDataException("Tego wydania nie ma na liście wersji.");
        if (store.RevokedVersions.Any(item => item.Version == version))
            throw new InvalidDataException("To wydanie zostało wycofane.");
        Directory.CreateDirectory(VersionsRoot);
        // Both temporary names carry a new GUID, so parallel downloads never share a path. They
        // sit under VersionsRoot, so the final Directory.Move stays on one volume.
        var archive = Path.Combine(VersionsRoot, "." + Guid.NewGuid().ToString("N") + ".zip");
        var unpacked = Path.Combine(VersionsRoot, "." + Guid.NewGuid().ToString("N"));
        try
        {
            await DownloadFileAsync(new Uri(_catalog ?? throw NoCatalog(), release.File), archive, release.Size, release.Sha256, progress, ct);
            progress(new AppUpdateProgress("unpacking", "Rozpakowywanie wersji " + version + "…", release.Size, release.Size));
            // The token only stops the extraction from starting; an extraction already running is
            // not interrupted.
            await Task.Run(() => ZipFile.ExtractToDirectory(archive, unpacked), ct);
            VerifyPackage(unpacked, release);
            var target = Path.Combine(VersionsRoot, version);
            // Directory.Move fails on an existing target, so a reinstall of the same version first
            // removes the old folder.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(unpacked, target);
            // The store is touched only after the files are in place; any earlier failure leaves
            // the install list as it was. An older entry for the same version is replaced.
            await UpdateStoreAsync(current => current with
            {
                Installed = [.. current.Installed.Where(item => item.Release.Version != version), new AppInstalled(release, target, false)]
            }, ct);
            var history = ReadHistory();
            await WriteJsonAsync(HistoryPath, history with { Downloads = [.. history.Downloads, new AppDownloadReceipt(version, DateTimeOffset.UtcNow)] }, ct);
            progress(new AppUpdateProgress("completed", "Wersja " + version + " jest gotowa do uruchomienia.", release.Size, release.Size));
        }
        finally
        {
            // After a successful move the unpacked folder no longer exists, so only the archive is
            // removed.
            DeleteQuietly(archive, unpacked);
        }
    }

    /// <summary>Downloads the setup program of a release into its own folder under the updates folder.</summary>
    internal async Task<AppSetupDownload> DownloadInstallerAsync(string version, Action<AppUpdateProgress> progress, CancellationToken ct)
    {
        var source = InstallerUri(version, "") ?? throw new InvalidDataException("Instalator tej wersji nie jest dostępny.");
        // Each installer gets its own GUID folder, because FileName(version) repeats for repeated
        // downloads.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "setup", Guid.NewGuid().ToString("N"))).FullName;
        var path = Path.Combine(folder, AppSetupDownload.FileName(version));
        try
        {
            await DownloadFileAsync(source, path, null, null, progress, ct);
        }
        catch
        {
            // The folder is removed only on failure; after success it holds the returned file.
            DeleteQuietly(path, folder);
            throw;
        }
        return new AppSetupDownload(version, path);
    }

    /// <summary>Records the version to start from now on.</summary>
    internal Task SelectAsync(string version, CancellationToken ct) =>
        UpdateStoreAsync(store => store.Installed.Any(item => item.Release.Version == version)
            ? store with { SelectedVersion = version }
            : throw new InvalidDataException("Ta wersja nie jest zainstalowana."), ct);

    /// <summary>
    /// The publisher's current update notice, when it names a version; a notice meant for setup
    /// ("setup") is given only to copies that are updated by setup.
    /// </summary>
    internal async Task<PublisherUpdate?> GetPublisherUpdateAsync(bool setupRequired, CancellationToken ct)
    {
        if (_catalog is null) return null;
        var manifest = JsonSerializer.Deserialize<PublisherUpdateManifest>(await ReadCatalogAsync("publisher/update.json", ct), Json);
        // A notice is ignored unless it has schema 1 and a non-empty version.
        if (manifest is not { Schema: 1, Update: { Version.Length: > 0 } update }) return null;
        return update.Mode == "setup" && !setupRequired ? null : update;
    }

    /// <summary>A required update newer than the running version, which stops database work.</summary>
    internal async Task<PublisherUpdate?> GetRequiredPublisherUpdateAsync(string currentVersion, bool setupRequired, CancellationToken ct)
    {
        PublisherUpdate? update;
        try { update = await GetPublisherUpdateAsync(setupRequired, ct); }
        catch (Exception error) when (InterruptionMessage(error) is not null || error is JsonException)
        {
            // An unreachable publisher never blocks work.
            return null;
        }
        // The versions are compared numerically, so "1.10.0" is newer than "1.9.0". If either
        // string does not parse, nothing blocks.
        return update is { Mode: "required" } &&
               Version.TryParse(update.Version, out var required) && Version.TryParse(currentVersion, out var current) &&
               required > current
            ? update
            : null;
    }

    /// <summary>The announcements whose time window includes now.</summary>
    internal async Task<PublisherAnnouncement[]> GetPublisherAnnouncementsAsync(CancellationToken ct)
    {
        if (_catalog is null) return [];
        var manifest = JsonSerializer.Deserialize<PublisherAnnouncementManifest>(await ReadCatalogAsync("publisher/announcements.json", ct), Json);
        var now = DateTimeOffset.UtcNow;
        // A missing start or end counts as open, so an announcement with neither is always shown.
        return manifest is { Schema: 1, Announcements: { } announcements }
            ? announcements.Where(item => (item.StartsAt ?? now) <= now && (item.EndsAt ?? now) >= now).ToArray()
            : [];
    }

    private string HistoryPath => Path.Combine(_root, "downloads.json");

    private AppUpdateStore ReadStore()
    {
        try
        {
            // A store with another schema, or one that cannot be read, is treated like no store at
            // all. Null lists become empty.
            if (File.Exists(_storePath) &&
                JsonSerializer.Deserialize<AppUpdateStore>(File.ReadAllBytes(_storePath), Json) is { Schema: StoreSchema } store)
                return store with
                {
                    Releases = store.Releases ?? [],
                    RevokedVersions = store.RevokedVersions ?? [],
                    Installed = store.Installed ?? []
                };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        // Without a store, this copy is the installed baseline and the selected version.
        var baseline = new AppRelease(typeof(AppUpdateManager).Assembly.GetName().Version?.ToString(3) ?? "", "installed", DateTimeOffset.MinValue, "", 0, "", "", "", false);
        // Revision 0 lets the first manifest of any non-negative revision be accepted.
        return new AppUpdateStore(StoreSchema, 0, "", null, [], [], [new AppInstalled(baseline, _currentDirectory, true)], "");
    }

    private AppDownloadHistory ReadHistory()
    {
        try
        {
            if (File.Exists(HistoryPath) &&
                JsonSerializer.Deserialize<AppDownloadHistory>(File.ReadAllBytes(HistoryPath), Json) is { Schema: 1 } history)
                return history with { Downloads = history.Downloads ?? [] };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        return new AppDownloadHistory(1, []);
    }

    private async Task UpdateStoreAsync(Func<AppUpdateStore, AppUpdateStore> change, CancellationToken ct)
    {
        // The gate makes read, change and write one step for callers in this process. A change
        // that throws leaves the file untouched.
        await _gate.WaitAsync(ct);
        try { await WriteJsonAsync(_storePath, change(ReadStore()), ct); }
        finally { _gate.Release(); }
    }

    /// <summary>Written through a temporary file, so a broken write never leaves half a file.</summary>
    private static async Task WriteJsonAsync<T>(string path, T value, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits in the target's folder so File.Move replaces the file in place.
        // Finally deletes it only when the move never happened.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Json), ct);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private async Task<byte[]> ReadCatalogAsync(string file, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 20-second limit covers both the headers and the body.
        timeout.CancelAfter(ManifestTimeout);
        try
        {
            using var response = await Http.GetAsync(new Uri(_catalog ?? throw NoCatalog(), file), timeout.Token);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new AppManifestTimeoutException(file, "read");
        }
    }

    private static async Task DownloadFileAsync(Uri source, string target, long? size, string? sha256,
        Action<AppUpdateProgress> progress, CancellationToken ct)
    {
        using var response = await Http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // The total shown may be null when there is no size in the manifest and no Content-Length.
        var total = size ?? response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        // CreateNew refuses an existing file rather than overwriting it.
        await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            done += read;
            // An oversized stream stops as soon as it passes the size, not after the whole body.
            if (size is { } limit && done > limit) throw new InvalidDataException("Pobrany plik jest większy niż podaje lista wersji.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            hash.AppendData(buffer, 0, read);
            progress(new AppUpdateProgress("downloading", "Pobieranie aktualizacji…", done, total));
        }
        if (size is { } expected && done != expected)
            throw new InvalidDataException("Pobrany plik ma inny rozmiar niż podaje lista wersji.");
        // ToHexString gives uppercase hex, so the manifest's hash may use either case.
        if (sha256 is not null && !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Pobrany plik ma nieprawidłową sumę kontrolną.");
    }

    /// <summary>
    /// package.json names the version and every file with its size and SHA-256; a missing or changed
    /// file refuses the package, and so does a package without the program.
    /// </summary>
    private void VerifyPackage(string folder, AppRelease release)
    {
        var manifest = Path.Combine(folder, "package.json");
        if (!File.Exists(manifest)) throw new InvalidDataException("Pakiet wersji nie zawiera opisu plików.");
        var package = JsonSerializer.Deserialize<AppPackage>(File.ReadAllBytes(manifest), Json);
        if (package is not { Schema: 1 } || package.Version != release.Version || package.Files is null)
            throw new InvalidDataException("Opis pakietu nie zgadza się z wybranym wydaniem.");
        // The trailing separator stops a sibling such as "…\abc2" from passing as inside "…\abc".
        // A path leaving the folder through ".." or an absolute path is refused.
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        foreach (var file in package.Files)
        {
            var path = Path.GetFullPath(Path.Combine(folder, file.Path));
            if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path) || new FileInfo(path).Length != file.Size ||
                !string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Plik " + file.Path + " pakietu jest uszkodzony.");
        }
        // The program must exist even if package.json does not list it.
        if (!File.Exists(Path.Combine(folder, _executableName)))
            throw new InvalidDataException("Pakiet wersji nie zawiera programu.");
    }

    private bool SameDirectory(string directory) =>
        Path.IsPathFullyQualified(directory) &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)), _currentDirectory, StringComparison.OrdinalIgnoreCase);

    private static InvalidOperationException NoCatalog() => new("Nie skonfigurowano serwera aktualizacji.");

    private static void DeleteQuietly(string file, string folder)
    {
        // If deleting the file throws, the folder is left in place as well. Leftovers are
        // tolerated rather than hiding the original error.
        try
        {
            if (File.Exists(file)) File.Delete(file);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
