/*
 * Collects the Pascal hook routines that plugin manifests bind to one event on one table, and
 * builds a plan listing them with the hashes of every manifest and script source read. Local
 * plugin folders and installed plugin sources are merged into one list in ordinal folder-name
 * order. Each matching hook is checked in turn: its declaration, source location, Pascal support
 * and signature. Any failed check throws, so a plan holds either every matching hook or none.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal sealed record SourceRecordPlugin(string Name, string RecordId, PascalPreparedScript Script);

/// <summary>
/// Hashes is keyed by manifest path and by the dependency keys each prepared script reports; later
/// writes to the same key replace earlier ones.
/// </summary>
internal sealed record SourceRecordPluginPlan(IReadOnlyList<SourceRecordPlugin> Plugins, IReadOnlyDictionary<string, string> Hashes);

internal static class SourceRecordPlugins
{
    /// <summary>
    /// Delete hooks come only from the root's plugins folder, with scripts confined to the root, no
    /// variant filter and no installed sources.
    /// </summary>
    internal static SourceRecordPluginPlan ReadDelete(string root, string table, PascalRuntime runtime) => ReadEvent(Path.Combine(root, "plugins"), root, table, "fOnDeleteRecord", "delete_plugin", runtime);
    internal static SourceRecordPluginPlan ReadEvent(string directory, string sourceRoot, string table, string eventName, string errorPrefix, PascalRuntime runtime, string? variant = null, IReadOnlyList<InstalledPluginSource>? installed = null)
    {
        var plugins = new List<SourceRecordPlugin>();
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var folders = Directory.Exists(directory) ? Directory.EnumerateDirectories(directory).ToArray() : [];
        // Installed sources whose folder name matches a local folder that has a manifest are
        // dropped below, so the local copy is the only one read.
        var copied = folders.Where(folder => ModuleFiles.Exists(Path.Combine(folder, "plugin.xml"))).Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, pluginSourceRoot, fixedManifestHash) in folders
            .Select(folder => (Folder: folder, SourceRoot: sourceRoot, FixedManifestHash: default(string)))
            .Concat((installed ?? []).Where(source => !copied.Contains(Path.GetFileName(source.Directory))).Select(source => (Folder: source.Directory, SourceRoot: source.Directory, source.ManifestHash)))
            .OrderBy(source => Path.GetFileName(source.Folder), StringComparer.Ordinal))
        {
            var manifest = Path.Combine(folder, "plugin.xml");
            if (!ModuleFiles.Exists(manifest)) continue;
            string hash;
            System.Xml.Linq.XDocument document;
            // Installed sources have a fixed manifest hash; when the manifest reader returns null,
            // that plugin is skipped without error rather than failing the plan.
            if (fixedManifestHash is not null) { document = PluginInstallationHooks.ReadManifest(manifest, out hash, fixedManifestHash)!; if (document is null) continue; }
            else { document = ModuleFiles.ReadXml(manifest); hash = Convert.ToHexString(SHA256.HashData(ModuleXmlIncludes.Bytes(manifest))); }
            hashes[manifest] = hash;
            foreach (var system in document.Root!.Elements("system"))
            foreach (var hook in system.Elements("event").Where(e => string.Equals((string?)e.Attribute("event"), eventName, StringComparison.OrdinalIgnoreCase) && string.Equals((string?)e.Attribute("table"), table, StringComparison.OrdinalIgnoreCase) && (variant is null || string.IsNullOrEmpty((string?)e.Attribute("idname")) || string.Equals((string?)e.Attribute("idname"), variant, StringComparison.OrdinalIgnoreCase))))
            {
                var routine = (string?)hook.Attribute("function") ?? "";
                var file = (string?)hook.Attribute("filename") ?? (string?)system.Attribute("src") ?? "";
                // Hooks that carry any attribute starting with "if" on themselves or an ancestor,
                // or whose system has any event with oninitialize, are rejected, since no adapter
                // for them is applied here.
                if (!FormCatalog.ValidIdentifier(routine) || string.IsNullOrWhiteSpace(file) || hook.AncestorsAndSelf().SelectMany(e => e.Attributes()).Any(a => a.Name.LocalName.StartsWith("if", StringComparison.OrdinalIgnoreCase)) || system.Elements("event").Any(e => !string.IsNullOrWhiteSpace((string?)e.Attribute("oninitialize")))) throw new ApiException(422, errorPrefix + "_definition", "Zdarzenie wtyczki " + eventName + " wymaga adaptera swojej definicji lub warunków.");
                var source = Path.GetFullPath(Path.Combine(folder, file));
                var sourceDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pluginSourceRoot));
                // The path is resolved before the prefix test, so with a source root of "C:\p", a
                // filename of "..\x.pas" resolves outside it and is rejected.
                if (!source.StartsWith(sourceDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Path.GetExtension(source).Equals(".pas", StringComparison.OrdinalIgnoreCase)) throw new ApiException(422, errorPrefix + "_source", "Zdarzenie wtyczki " + eventName + " nie wskazuje lokalnego źródła Pascal.");
                var prepared = runtime.Prepare(source, [routine]);
                if (!prepared.Analysis.IsSupported) throw new PascalRuntimeException(prepared.Analysis.Diagnostics);
                // Only routines with at most two by-value string parameters are accepted, matching
                // the two string arguments the event passes.
                if (!prepared.HookSignatures.TryGetValue(routine, out var adapter) || adapter.ArgumentCount > 2 || adapter.Parameters.Any(p => p.ByReference || !p.Type.Equals("string", StringComparison.OrdinalIgnoreCase))) throw new ApiException(422, errorPrefix + "_signature", "Zdarzenie wtyczki " + eventName + " wymaga innych argumentów niż natywne Param1/Param2.");
                plugins.Add(new(routine, (string?)hook.Attribute("idname") ?? "", prepared));
                foreach (var dependency in prepared.SourceHashes) hashes[dependency.Key] = dependency.Value;
            }
        }
        return new(plugins, hashes);
    }
}
