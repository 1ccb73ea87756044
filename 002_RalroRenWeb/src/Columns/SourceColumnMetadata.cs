/*
 * Builds and caches column metadata for module tables and views, read from XML files under the
 * configured merged modules path. Module gathers config.xml and the module's view files and merges
 * their tables, so later files override earlier entries with the same table and variant;
 * GlobalView repeats this over all module directories. Read parses one file under a lock and
 * reuses the cached snapshot while that file's fingerprint is unchanged.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;
using RalroRen.Web.Schema;
using Microsoft.Extensions.Configuration;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace RalroRen.Web.Columns;

internal sealed class SourceColumnMetadata(IConfiguration configuration)
{
    /// <summary>
    /// Keyed by file path ignoring case; every access happens under _gate.
    /// </summary>
    private readonly Dictionary<string, Entry> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    /// <summary>
    /// Counts cache misses that rebuilt a snapshot.
    /// </summary>
    internal long Compilations { get; private set; }
    private string Root => Path.GetFullPath(configuration["MergedModulesPath"] ?? ".");

    internal SourceColumnMetadata.Snapshot Module(string module, bool viewsOnly = false)
    {
        // The module must be a bare directory name; ".", ".." and names with separators throw.
        if (Path.GetFileName(module) != module || module is "." or "..") throw new InvalidDataException("Niepoprawny moduł metadanych kolumn.");
        var directory = Path.Combine(Root, module);
        var tables = new Dictionary<(string, string), ColumnTableMetadata>();
        // An unconfigured module or a missing directory gives an empty snapshot, not an error.
        if (!ProgramSelection.ConfiguredModule(configuration, module) || !Directory.Exists(directory)) return new(tables);
        var configPath = Path.Combine(directory, "config.xml");
        // config.xml comes first, so view files replace its entries for the same key; viewsOnly
        // leaves it out.
        var paths = (viewsOnly || !ModuleFiles.Exists(configPath) ? [] : new[] { configPath }).Concat(ModuleFiles.EnumerateXml(directory).Where(path => Path.GetFileName(path).Contains("view", StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var path in paths) foreach (var entry in Read(path).Tables) tables[entry.Key] = entry.Value;
        return new(tables);
    }

    internal ColumnTableMetadata? GlobalView(string table)
    {
        if (!Directory.Exists(Root)) return null;
        ColumnTableMetadata? result = null;
        // Directories go in ordinal order, so a later module's default view replaces an earlier
        // one's.
        foreach (var directory in ProgramSelection.ModuleDirectories(configuration, Root).Order(StringComparer.Ordinal))
        {
            if (Module(Path.GetFileName(directory), viewsOnly: true).Default(table) is { } metadata) result = metadata;
        }
        return result;
    }

    private Snapshot Read(string path)
    {
        lock (_gate)
        {
            // I/O, access and XML errors evict the path and return an empty snapshot.
            try
            {
                XDocument document;
                string fingerprint;
                if (Path.GetFileName(path).Contains("view", StringComparison.OrdinalIgnoreCase))
                {
                    var source = ModuleViewSource.Load(path);
                    if (source.Document is null) { _files.Remove(path); return new(new Dictionary<(string Table, string Variant), ColumnTableMetadata>()); }
                    document = source.Document; fingerprint = source.SourceHash;
                }
                else document = ModuleXmlIncludes.Read(path, out fingerprint, 50000000);
                // The file is loaded anyway to get its fingerprint; a match only skips rebuilding
                // the tables.
                if (_files.TryGetValue(path, out var cached) && cached.Fingerprint == fingerprint) return cached.Metadata;
                var tables = new Dictionary<(string Table, string Variant), ColumnTableMetadata>();
                foreach (var table in document.Descendants().Where(element => element.Name.LocalName is "table" or "view" && element.Parent?.Name.LocalName is "tables" or "views"))
                {
                    var name = (string?)table.Attribute("name") ?? "";
                    // Invalid names are skipped; a missing idname becomes the "default" variant.
                    if (FormCatalog.ValidIdentifier(name)) tables[(name, (string?)table.Attribute("idname") ?? "default")] = ColumnFormFields.Read(table);
                }
                var snapshot = new Snapshot(tables);
                // Once 2048 paths are cached, adding a new path clears the whole cache.
                if (_files.Count >= 2048 && !_files.ContainsKey(path)) _files.Clear();
                _files[path] = new(fingerprint, snapshot);
                Compilations++;
                return snapshot;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or XmlException) { _files.Remove(path); return new(new Dictionary<(string Table, string Variant), ColumnTableMetadata>()); }
        }
    }
    internal sealed record Snapshot(IReadOnlyDictionary<(string Table, string Variant), ColumnTableMetadata> Tables)
    {
        /// <summary>
        /// An unknown variant falls back to "default".
        /// </summary>
        internal ColumnTableMetadata? Get(string table, string variant) => Tables.GetValueOrDefault((table, variant)) ?? Tables.GetValueOrDefault((table, "default"));
        /// <summary>
        /// Without a default variant, whichever entry for the table the dictionary yields first is
        /// returned.
        /// </summary>
        internal ColumnTableMetadata? Default(string table) => Get(table, "default") ?? Tables.FirstOrDefault(entry => entry.Key.Table == table).Value;
    }
    private sealed record Entry(string Fingerprint, Snapshot Metadata);
}
