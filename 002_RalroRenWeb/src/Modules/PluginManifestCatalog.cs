/*
 * Builds the plugin list for a root folder. It scans each subfolder of root/plugins and, for a
 * positive program number, of root/<program>/plugins, reading each folder's plugin.xml. Each
 * manifest becomes one entry with its trimmed name, version and author attributes. When reading,
 * script checking (MissingScript) or hashing fails, the entry gets a problem code instead of a
 * thrown error. An entry counts as installed when the caller's installed sources register the same
 * hash under the same folder name. Both folders add to one shared list that is bounded by
 * ModuleInstaller.CollectionLimit.
 */
using System.Xml.Linq;

namespace RalroRen.Web.Modules;

/// <summary>
/// ProgramCopy is true for entries found under the program-numbered folder; Problem stays null only
/// when the manifest was read, checked and hashed without trouble.
/// </summary>
internal sealed record PluginManifestEntry(string Folder, string Name, string Version, string Author, bool ProgramCopy, string? Problem = null)
{
    /// <summary>
    /// Fingerprint of the manifest, left null whenever a problem was recorded.
    /// </summary>
    public string? ManifestHash { get; init; }

    public bool Installed { get; init; }
}

internal static class PluginManifestCatalog
{
    /// <summary>
    /// File.GetAttributes throws on a missing path; callers pass only paths found by enumeration or
    /// confirmed by Directory.Exists.
    /// </summary>
    private static bool ReparsePoint(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    internal static IReadOnlyList<PluginManifestEntry> Read(string root, int? program, CancellationToken ct, IReadOnlyList<InstalledPluginSource>? installed = null, Diagnostics.ErrorJournal? journal = null)
    {
        var result = new List<PluginManifestEntry>();
        // Maps installed folder names to their registered hashes; two sources whose folder names
        // differ only in case make ToDictionary throw ArgumentException.
        var registered = (installed ?? []).ToDictionary(
            source => Path.GetFileName(source.Directory),
            source => source.ManifestHash,
            StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(root))
        {
            return result;
        }
        // Appends to the shared result; copy becomes ProgramCopy, and a missing directory adds
        // nothing.
        void Collect(string directory, bool copy)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }
            // Hidden, system and linked subfolders are skipped, and one folder past the limit is
            // read so an overflow can be seen. The index records enumeration order before the name
            // sort. ToList runs before any entry is added, so TakeWhile compares against the count
            // left by earlier Collect calls. It therefore stops the program pass only when the
            // shared pass already filled the limit, besides stopping on cancellation.
            Directory.EnumerateDirectories(directory, "*", new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
                RecurseSubdirectories = false,
            }).Take(ModuleInstaller.CollectionLimit + 1)
                .Select((source, index) => (source, index))
                .OrderBy(item => item.source, StringComparer.OrdinalIgnoreCase)
                .TakeWhile(_ => !ct.IsCancellationRequested && result.Count < ModuleInstaller.CollectionLimit)
                .ToList().ForEach(item =>
                {
                    var (source, index) = item;
                    var folder = Path.GetFileName(source);
                    // Folders whose names PluginInstallations.ValidFolder rejects are dropped
                    // without an entry.
                    if (!PluginInstallations.ValidFolder(folder))
                    {
                        return;
                    }
                    // Only the extra folder read past the limit reaches this; it becomes a
                    // placeholder with version ? and problem plugins_limit, and its manifest is
                    // not read.
                    if (index >= ModuleInstaller.CollectionLimit)
                    {
                        result.Add(new PluginManifestEntry(folder, folder, "?", "", copy, "plugins_limit"));
                        return;
                    }

                    registered.TryGetValue(folder, out var registeredHash);
                    // Matched without regard to case; a folder with no plugin.xml adds no entry,
                    // and each matching file adds its own.
                    foreach (var manifest in Directory.EnumerateFiles(source).Where(path => Path.GetFileName(path).Equals("plugin.xml", StringComparison.OrdinalIgnoreCase)))
                    {
                        string name = folder, version = "?", author = "", problem = "";
                        try
                        {
                            // A linked manifest is refused before it is opened.
                            if (ReparsePoint(manifest))
                            {
                                throw new InvalidDataException("plugin_file_invalid");
                            }
                            XDocument document;
                            using (var stream = ModuleFiles.OpenRead(manifest, ModuleInstaller.ManifestLimit))
                            {
                                document = XDocument.Load(stream);
                            }
                            var element = document.Root ?? throw new InvalidDataException("plugin_manifest_root_missing");
                            name = ((string?)element.Attribute("name") ?? "").Trim(); version = ((string?)element.Attribute("version") ?? "").Trim(); author = ((string?)element.Attribute("author") ?? "").Trim();
                            // Runs after the attributes are read, so an entry with a missing
                            // script still shows the manifest's name and version.
                            var missingScript = MissingScript(document, source);
                            if (missingScript != null)
                            {
                                problem = $"script_missing:{missingScript}";
                            }
                        }
                        catch (Exception exception) when (exception is not OperationCanceledException)
                        {
                            journal?.RecordException(exception, "modules", "catalog", "module_catalog_failed");
                            // Examples: InvalidDataException("plugin_file_invalid") keeps its
                            // message, one with another message becomes plugin_manifest_invalid,
                            // FileNotFoundException becomes plugin_manifest_missing, and other
                            // types, such as an XML parse error, are reported by type name.
                            problem = exception is InvalidDataException && exception.Message.StartsWith("plugin_", StringComparison.Ordinal) ||
                                exception is UnauthorizedAccessException
                                ? exception.Message
                                : exception is InvalidDataException
                                ? "plugin_manifest_invalid"
                                : exception is FileNotFoundException or DirectoryNotFoundException
                                ? "plugin_manifest_missing"
                                : exception.GetType().Name;
                        }
                        // Hashing is skipped once a problem exists, so such an entry has a null
                        // hash and never shows as installed.
                        string? hash = null;
                        if (problem == "")
                        {
                            try
                            {
                                // The whole manifest's SHA-256, as the install checks it and
                                // registers it.
                                hash = PluginInstallationHooks.Fingerprint(manifest);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception exception)
                            {
                                journal?.RecordException(exception, "modules", "hash", "module_hash_failed");
                                problem = exception is UnauthorizedAccessException or InvalidDataException ? exception.Message : "plugin_hash_failed";
                            }
                        }
                        // Empty name or version fall back to the folder name and ?; Installed
                        // needs a registered hash equal to the computed one, ignoring case.
                        result.Add(new PluginManifestEntry(folder, name == "" ? folder : name, version == "" ? "?" : version, author, copy, problem == "" ? null : problem)
                        { ManifestHash = hash, Installed = registeredHash is not null && string.Equals(registeredHash, hash, StringComparison.OrdinalIgnoreCase) });
                    }
                });
        }
        // The shared plugins folder is collected first, so it claims the limit before any program
        // copy.
        Collect(Path.Combine(root, "plugins"), false);
        if (program is > 0)
        {
            // Invariant culture keeps the folder name as plain digits, e.g. program 42 gives
            // root/42.
            var programFolder = Path.Combine(root, program.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A linked program folder is ignored entirely.
            if (Directory.Exists(programFolder) && !ReparsePoint(programFolder))
            {
                Collect(Path.Combine(programFolder, "plugins"), true);
            }
        }
        return result;
    }

    internal static string? MissingScript(XDocument document, string folder)
    {
        // References come from src on root system elements, filename on their event children, and
        // src on forms/form/script elements.
        var script = document.Root?.Elements("system") ?? [];
        var references = script.Select(system => (string?)system.Attribute("src"))
            .Concat(script.Elements("event").Select(entry => (string?)entry.Attribute("filename")))
            .Concat(document.Root?.Elements("forms").Elements("form").Elements("script").Select(entry => (string?)entry.Attribute("src")) ?? []);
        // Only bare .pas names are tested: references containing /, \ or : and other extensions
        // are ignored, and case-only duplicates are tested once. E.g. src="Main.pas" with no
        // Main.pas in folder returns "Main.pas"; null means all were found.
        return references.OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(source => Path.GetExtension(source).Equals(".pas", StringComparison.OrdinalIgnoreCase) &&
                source.IndexOfAny(['/', '\\', ':']) < 0 && !ModuleFiles.Exists(Path.Combine(folder, source)));
    }

    private static string Metadata(XElement element, string name) { var value = ((string?)element.Attribute(name) ?? "").Trim(); return value.Length <= 256 ? value : value[..256]; }
}
