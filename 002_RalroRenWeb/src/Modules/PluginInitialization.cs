/*
 * Finds plugin sources for a selected program, runs their startup hooks once per program, and
 * installs library plugins by running their install hooks and then writing a registration file
 * that holds the manifest hash. A plugin is either a program-owned copy under
 * root/<program>/plugins or a library copy under root/plugins. A library copy counts only when a
 * matching .install file exists in the per-program store. ValidFolder, ValidHash and LocalFolder
 * check names, hashes and directories before any path is used, and reparse points are refused. A
 * named mutex per registration file serializes installation across processes.
 */
namespace RalroRen.Web.Modules;

using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Outcome of one plugin's startup. Folder names the plugin, or is "plugins" for the folder-limit
/// error. Messages holds at most four runtime messages, and Diagnostic replaces the messages when
/// the run failed.
/// </summary>
public sealed record PluginInitializationResult(
    string? Folder,
    IReadOnlyList<PascalMessage> Messages,
    string? Diagnostic = null);

internal sealed partial class PluginInstallations(
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    RalroRen.Web.Diagnostics.ErrorJournal? journal = null)
{
    /// <summary>
    /// Program whose plugins were last initialized. It stays zero until the first completed
    /// Initialize, so a repeat call for the same program does nothing.
    /// </summary>
    private int _initializedProgram;

    private Microsoft.Extensions.Configuration.IConfiguration Configuration => configuration;
    private RalroRen.Web.Diagnostics.ErrorJournal? Journal => journal;

    /// <summary>
    /// Root of the per-program registration stores. When LocalSettingsPath is non-empty, this is a
    /// folder named installed-source-plugins beside that file; otherwise it is the path
    /// ProductIdentity.LocalPath returns for that name.
    /// </summary>
    private string Store
    {
        get
        {
            var path = Configuration["LocalSettingsPath"];
            return path is { Length: > 0 }
                ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "installed-source-plugins")
                : ProductIdentity.LocalPath("installed-source-plugins");
        }
    }

    /// <summary>
    /// Lists library plugins registered for the program. Each .install file in the program's store
    /// names a folder under root/plugins and carries the manifest hash recorded at install time. An
    /// entry is dropped silently if its name is bad, its registration is unreadable, or its library
    /// folder is missing, is a reparse point or lacks plugin.xml.
    /// </summary>
    internal IReadOnlyList<InstalledPluginSource> Sources(string? root, int? program)
    {
        if (program is not > 0 || string.IsNullOrWhiteSpace(root)) return [];
        var store = ProgramStore(program.Value);
        if (!Directory.Exists(store)) return [];
        // Reading at most 513 names is enough to detect going over the 512 limit without
        // enumerating a huge folder, and sorting keeps the order stable across file systems.
        var files = Directory.EnumerateFiles(store, "*.install").Take(513)
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length > 512)
            throw new ApiException(422, "plugin_install_limit",
                "Profil przekracza limit 512 zainstalowanych wtyczek.");
        return files.Select(path =>
        {
            var folder = Path.GetFileNameWithoutExtension(path);
            if (!ValidFolder(folder)) return null;
            var hash = ReadRegistration(path);
            if (hash is null) return null;
            var directory = Path.Combine(root, "plugins", folder);
            return LocalFolder(directory) && ModuleFiles.Exists(Path.Combine(directory, "plugin.xml"))
                ? new InstalledPluginSource(directory, hash)
                : null;
        }).OfType<InstalledPluginSource>().ToList();
    }

    /// <summary>
    /// Resolves one plugin, preferring the program's own copy, hashed from its current manifest,
    /// over a registered library copy, whose hash comes from the registration. Returns null for a
    /// non-positive program, an invalid folder, or a root that is not a plain directory.
    /// </summary>
    internal InstalledPluginSource? FindInstalled(string? root, int program, string? folder)
    {
        if (program <= 0 || !ValidFolder(folder) || string.IsNullOrWhiteSpace(root) || !LocalFolder(root)) return null;
        var programRoot = Path.Combine(root, program.ToString(CultureInfo.InvariantCulture));
        var programPlugins = Path.Combine(programRoot, "plugins");
        var programDirectory = Path.Combine(programPlugins, folder!);
        var programManifest = Path.Combine(programDirectory, "plugin.xml");
        if (LocalFolder(programRoot) && LocalFolder(programPlugins) && LocalFolder(programDirectory)
            && ModuleFiles.Exists(programManifest))
            return new InstalledPluginSource(programDirectory,
                PluginInstallationHooks.Fingerprint(programManifest));
        // Falls back to the library copy, which counts only if the program store holds a valid
        // registration for this folder.
        var plugins = Path.Combine(root, "plugins");
        var directory = Path.Combine(plugins, folder!);
        var hash = ReadRegistration(Path.Combine(ProgramStore(program), folder + ".install"));
        return hash is not null && LocalFolder(plugins) && LocalFolder(directory)
            && ModuleFiles.Exists(Path.Combine(directory, "plugin.xml"))
                ? new InstalledPluginSource(directory, hash)
                : null;
    }

    /// <summary>
    /// Runs startup hooks once per program: the same program again returns an empty list, while
    /// switching programs runs them for the new one. The marker is set only after InitializeSources
    /// returns, so a cancelled or thrown run is retried on the next call.
    /// </summary>
    internal IReadOnlyList<PluginInitializationResult> Initialize(string? root, int program,
        PascalRuntime runtime, CancellationToken ct)
    {
        if (program <= 0 || _initializedProgram == program) return [];
        var results = InitializeSources(root, program, runtime, ct);
        _initializedProgram = program;
        return results;
    }

    private IReadOnlyList<PluginInitializationResult> InitializeSources(string? root, int program,
        PascalRuntime runtime, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(root) || !LocalFolder(root)) return [];
        var programRoot = Path.Combine(root, program.ToString(CultureInfo.InvariantCulture));
        var programPlugins = Path.Combine(programRoot, "plugins");
        // Keyed case-insensitively by folder name. A null hash marks a program-owned copy whose
        // manifest is fingerprinted at run time.
        var sources = new Dictionary<string, (string Directory, string? Hash)>(StringComparer.OrdinalIgnoreCase);
        // Program-owned copies are added first, so TryAdd makes them win over a registered library
        // copy of the same folder.
        if (LocalFolder(programRoot) && LocalFolder(programPlugins))
        {
            var programDirectories = Directory.EnumerateDirectories(programPlugins).Take(513).ToArray();
            // More than 512 folders aborts the whole run with a single result named plugins, and
            // no plugin is initialized.
            if (programDirectories.Length > 512)
                return [new("plugins", [], "Przekroczono limit 512 folderów wtyczek programu.")];
            foreach (var directory in programDirectories)
            {
                var name = Path.GetFileName(directory);
                if (ValidFolder(name) && LocalFolder(directory) && ModuleFiles.Exists(Path.Combine(directory, "plugin.xml")))
                    sources.TryAdd(name, (directory, null));
            }
        }
        if (LocalFolder(Path.Combine(root, "plugins")))
        {
            foreach (var source in Sources(root, program))
                sources.TryAdd(Path.GetFileName(source.Directory), (source.Directory, source.ManifestHash));
        }
        // One hooks instance, with the runtime rooted at the library root, serves every plugin in
        // this run.
        var hooks = new PluginInstallationHooks(runtime.ForModuleRoot(root), Journal);
        var results = new List<PluginInitializationResult>();
        // Plugins run in case-insensitive folder order, e.g. Alpha, then beta, then Gamma.
        foreach (var (folder, source) in sources.OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            // Each plugin's failure is recorded as its result so the remaining plugins still run;
            // cancellation is not caught and stops the loop.
            try
            {
                var manifestHash = source.Hash
                    ?? PluginInstallationHooks.Fingerprint(Path.Combine(source.Directory, "plugin.xml"));
                var messages = hooks.RunInitialization(source.Directory, manifestHash, ct);
                // Only the first four messages are kept per plugin.
                results.Add(new(folder, messages.Take(4).ToArray()));
            }
            catch (ApiException error)
            {
                results.Add(new(folder, [], error.Message));
            }
            catch (PascalRuntimeException error)
            {
                // The first runtime diagnostic is reduced to its non-empty routine, code and host
                // function joined by " · ", e.g. routine Init and code E12 with no host function
                // give "Init · E12".
                var diagnostic = error.Diagnostics.FirstOrDefault();
                results.Add(new(folder, [], diagnostic is null ? "Nie udało się uruchomić funkcji startowej wtyczki."
                    : string.Join(" · ", new[] { diagnostic.Routine, diagnostic.Code, diagnostic.HostFunction }
                        .Where(static part => !string.IsNullOrEmpty(part)))));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
            {
                results.Add(new(folder, [], "Nie można odczytać źródeł startowych wtyczki."));
            }
        }
        return results;
    }

    /// <summary>
    /// Checks the request shape, then installs inside an administration query on the given
    /// connection, where the install session, developer mode, program selection and license state
    /// are checked again. The license must be usable and not read-only. The request's program must
    /// equal the selected program, or the licensed product when no program is selected.
    /// </summary>
    internal Task<PluginInstallResult> InstallAsync(PluginInstallRequest request, FormCatalog catalog,
        DatabaseSession database, LicenseService license,
        RalroRen.Web.Programs.ProgramSelection programs, PascalRuntime runtime,
        CancellationToken ct)
    {
        RequireDeveloper(license);
        if (!ValidFolder(request.Folder) || request.Program <= 0 || !ValidHash(request.ManifestHash)
            || string.IsNullOrEmpty(request.ConnectionId) || !ValidHash(request.Session))
            throw new ApiException(400, "plugin_install_request", "Wybierz wtyczkę z bieżącego katalogu.");
        return database.AdministrationQueryAsync(request.ConnectionId, async (_, _, info, token) =>
        {
            database.RequirePluginInstallSession(info, request.Session);
            RequireDeveloper(license);
            programs.RequireSelected();
            var status = await license.StatusAsync(token);
            if (!status.CanUse || status.ReadOnly
                || (programs.SelectedId ?? status.Product) != request.Program)
                throw new ApiException(409, "plugin_install_program",
                    "Program lub uprawnienia zmieniły się. Otwórz ponownie katalog wtyczek.");
            // Developer mode is passed as the commit check, so it is verified once more after the
            // install hooks finish.
            return Install(catalog.ScriptRoot, request.Program, request.Folder, request.ManifestHash,
                runtime, token, authorizeCommit: () => RequireDeveloper(license));
        }, ct);
    }

    /// <summary>
    /// Installs a library plugin for a program: it confirms the source still hashes to the value
    /// the caller showed, runs the install hooks and records the hash in a registration file. If
    /// the same hash is already registered, it returns true with no messages; after a new install
    /// it returns false with the hooks' messages.
    /// </summary>
    internal PluginInstallResult Install(string? root, int program, string folder, string hash,
        PascalRuntime runtime, CancellationToken ct, Action? authorizeCommit = null)
    {
        if (string.IsNullOrWhiteSpace(root) || program <= 0 || !ValidFolder(folder) || !ValidHash(hash))
            throw new ApiException(400, "plugin_install_request", "Wybierz wtyczkę z bieżącego katalogu.");
        var plugins = Path.Combine(root, "plugins");
        var manifest = Path.Combine(plugins, folder, "plugin.xml");
        if (!LocalFolder(plugins) || !LocalFolder(Path.Combine(plugins, folder)) || !ModuleFiles.Exists(manifest))
            throw new ApiException(404, "plugin_install_source", "Nie ma takiej wtyczki w bibliotece.");
        var programRoot = Path.Combine(root, program.ToString(CultureInfo.InvariantCulture));
        var programPlugins = Path.Combine(programRoot, "plugins");
        var programDirectory = Path.Combine(programPlugins, folder);
        var programManifest = Path.Combine(programDirectory, "plugin.xml");
        // A program-owned copy is preferred by FindInstalled and initialization, so installing a
        // library copy beside it is refused.
        if (ModuleFiles.Exists(programManifest))
            throw new ApiException(409, "plugin_install_existing_copy",
                "Bieżący program ma już własną kopię tej wtyczki.");
        var store = ProgramStore(program);
        var registration = Path.Combine(store, folder + ".install");
        var key = registration;
        // Windows paths are case-insensitive, so the key is upper-cased there to give differently
        // cased spellings of one path the same lock.
        if (OperatingSystem.IsWindows()) key = key.ToUpperInvariant();
        // Hashing the key yields a fixed-length name made only of hex digits, whatever characters
        // the path contains.
        var lockName = "MeteorytPluginInstall_" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        using var mutex = new Mutex(initiallyOwned: false, lockName);
        // An AbandonedMutexException still grants ownership after a previous holder exited without
        // releasing, so it counts as locked. Waiting three seconds without success leaves it
        // unlocked.
        bool locked;
        // Mutex wykrywa współpracujące procesy na tym samym profilu.
        try { locked = mutex.WaitOne(TimeSpan.FromSeconds(3)); }
        catch (AbandonedMutexException) { locked = true; }
        try
        {
            if (!locked)
                throw new ApiException(409, "plugin_install_busy", "Trwa instalacja tej wtyczki. Spróbuj ponownie.");
            ct.ThrowIfCancellationRequested();
            // Instalowana jest ta sama zawartość, którą przed wykonaniem wyświetlił wywołujący.
            if (PluginInstallationHooks.Fingerprint(manifest) != hash)
                throw new ApiException(409, "plugin_install_source_changed",
                    "Zmieniono źródło wtyczki. Otwórz ponownie katalog.");
            // An identical registration means the plugin is already installed, so the hooks are
            // not run again.
            if (ReadRegistration(registration) == hash)
                return new(true, []);
            var messages = new PluginInstallationHooks(runtime, Journal)
                .Run(Path.Combine(plugins, folder), hash, ct);
            // Uprawnienie jest sprawdzane ponownie po przebiegu: zmiana stanu licencji
            // w trakcie wykonywania skryptu blokuje zapis rejestracji.
            authorizeCommit?.Invoke();
            ct.ThrowIfCancellationRequested();
            // Wszystkie hooki przebiegu muszą zakończyć się pomyślnie
            // przed utrwaleniem lokalnej rejestracji.
            Directory.CreateDirectory(store);
            // The hash goes to a unique temporary file created with CreateNew and flushed to disk,
            // which is then moved over the registration. Readers therefore see either the old file
            // or the complete new one, never a partial write.
            var temporary = registration + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(Encoding.ASCII.GetBytes(hash));
                    stream.Flush(flushToDisk: true);
                }
                ct.ThrowIfCancellationRequested();
                // After a successful move, the delete in finally finds nothing; after a failure,
                // it removes the leftover temporary file.
                File.Move(temporary, registration, overwrite: true);
            }
            finally { File.Delete(temporary); }
            return new(false, messages);
        }
        catch (Exception error) when (error is IOException or InvalidDataException
            or UnauthorizedAccessException or CryptographicException)
        {
            // Storage and hash errors become a 422, while ApiException and cancellation pass
            // through unchanged.
            throw new ApiException(422, "plugin_install_storage",
                "Nie można odczytać źródła wtyczki lub zapisać jej instalacji w profilu.");
        }
        finally
        {
            // The mutex is released only when ownership was obtained, including the abandoned
            // case, because releasing an unowned mutex throws.
            if (locked) mutex.ReleaseMutex();
        }
    }
}
