/*
 * Runs a plugin's Pascal install or initialization hooks from a plugin directory and returns the
 * messages they produce. Run first reads the manifests (only plugin.xml when initializing) and
 * checks the primary one against the caller's expected hash. It then validates each system section
 * and prepares one script per event, so no hook executes until every check has passed. The
 * prepared steps run in order against a restricted host that offers only Copy, Explode and
 * TStringList.Create. Afterwards the manifests are re-hashed and the scripts re-prepared, and any
 * difference from the earlier hashes aborts the run with a conflict.
 */
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Modules;

/// <summary>
/// The runtime is wrapped with this class's own capability set on each run; the journal, when
/// given, records references to missing scripts or sources.
/// </summary>
internal sealed class PluginInstallationHooks(PascalRuntime runtime, ErrorJournal? journal = null) {
    private readonly PascalRuntime runtime = runtime;
    private readonly ErrorJournal? journal = journal;

    /// <summary>
    /// Install mode scans every XML file in the directory except names starting with '@', and fails
    /// with a 404 when a referenced source is missing.
    /// </summary>
    internal IReadOnlyList<PascalMessage> Run(string directory, string expectedManifest, CancellationToken ct)
        => Run(directory, expectedManifest, ct, initialize: false);
    /// <summary>
    /// Initialization mode reads plugin.xml alone and returns an empty list, instead of failing,
    /// when a referenced script is missing.
    /// </summary>
    internal IReadOnlyList<PascalMessage> RunInitialization(string directory, string expectedManifest, CancellationToken ct)
        => Run(directory, expectedManifest, ct, initialize: true);

    private IReadOnlyList<PascalMessage> Run(string directory, string expectedManifest, CancellationToken ct, bool initialize) {
        string primary = Path.Combine(directory, "plugin.xml");
        // Taking 33 lets the next check detect more than 32 manifests without enumerating the
        // rest; for example, 40 files yield 33 paths and the call throws.
        string[] manifests = initialize
            ? [primary]
            : ModuleFiles.EnumerateXml(directory).Where(path => !Path.GetFileName(path).StartsWith('@')).Take(33).ToArray();
        if (manifests.Length > 32) throw Invalid("Wtyczka zawiera ponad 32 manifesty.");
        if (!manifests.Contains(primary, StringComparer.OrdinalIgnoreCase)) throw Invalid("Brak pliku plugin.xml.");
        var scripted = runtime.WithHostCapabilities(Capabilities);
        var prepared = new List<(string Source, string Event, PascalPreparedScript Script)>();
        // Maps each manifest path to the SHA-256 hex of its bytes, which is checked again after
        // all hooks have run.
        var sourceHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Used only in initialization, so each source/event pair runs once across all system
        // sections.
        var executed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string manifestPath in manifests) {
            ct.ThrowIfCancellationRequested();
            var document = ReadManifest(manifestPath, out string raw);
            sourceHashes[manifestPath] = raw;
            // Only the primary manifest is pinned to the hash the caller saw; the hashes of the
            // other manifests are only recorded.
            if (manifestPath.Equals(primary, StringComparison.OrdinalIgnoreCase) && raw != expectedManifest) throw Changed();
            string? missing = PluginManifestCatalog.MissingScript(document, directory);
            if (missing != null) {
                journal?.RecordMissingPlugin("plugins/" + Path.GetFileName(directory) + "/" + missing, initialize ? "plugins/initialize" : "plugins/install");
                if (initialize) return [];
                throw new ApiException(404, "plugin_install_source", "Ta funkcja jest już niedostępna.") { IsUserNotice = true };
            }
            foreach (XElement entry in document.Root?.Elements("system") ?? []) {
                // Initialization reads oninitialize, falling back to oninitializer; install reads
                // oninstall. Absent attributes are dropped, while empty ones remain until they are
                // filtered out below.
                string[] events = entry.Elements("event").Select(node => initialize
                    ? (string?)node.Attribute("oninitialize") ?? (string?)node.Attribute("oninitializer")
                    : (string?)node.Attribute("oninstall")).OfType<string>().ToArray();
                if (events.Length > 32) throw Invalid("Manifest zawiera ponad 32 funkcje zdarzenia wtyczki.");
                // Any attribute whose name begins with "if", anywhere in the section, makes
                // initialization fail, because conditions are not evaluated here.
                if (initialize && entry.DescendantsAndSelf().Attributes().Any(attribute => attribute.Name.LocalName.StartsWith("if", StringComparison.OrdinalIgnoreCase))) {
                    throw Invalid("Inicjalizacja wtyczki zawiera nieobsługiwany warunek XML.");
                }
                string? source = (string?)entry.Attribute("src");
                // A section with neither a source nor events is skipped; a section with events but
                // no source fails the check below.
                if (string.IsNullOrEmpty(source) && events.Length == 0) continue;
                // The source must be a bare file name with a .pas extension and a valid identifier
                // stem, so no directory part is accepted.
                if (source == null || !Path.GetExtension(source).Equals(".pas", StringComparison.OrdinalIgnoreCase)
                    || !FormCatalog.ValidIdentifier(Path.GetFileNameWithoutExtension(source)) || Path.GetFileName(source) != source) {
                    throw Invalid("Sekcja system musi wskazywać lokalny plik Pascal.");
                }
                string scriptPath = Path.Combine(directory, source);
                if (!ModuleFiles.Exists(scriptPath)) {
                    journal?.RecordMissingPlugin("plugins/" + Path.GetFileName(directory) + "/" + source, initialize ? "plugins/initialize" : "plugins/install");
                    if (initialize) return [];
                    throw new ApiException(404, "plugin_install_source", "Ta funkcja jest już niedostępna.") { IsUserNotice = true };
                }
                // Rejects a script that is a reparse point, or whose .mts sibling is one when that
                // sibling exists.
                if (Linked(scriptPath, ".mts")) throw Invalid("Źródło wtyczki wskazuje dowiązanie.");
                string[] names = events.Where(name => name.Length > 0).ToArray();
                if (names.Any(name => !FormCatalog.ValidIdentifier(name))) {
                    throw Invalid("Niepoprawna nazwa funkcji zdarzenia w " + Path.GetFileName(manifestPath) + ".");
                }
                // The default hook name is appended and duplicates are removed ignoring case; for
                // example, a declared Setup in install mode gives the stages Setup and foninstall.
                string[] stages = names.Append(initialize ? "foninitialize" : "foninstall").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                foreach (string eventName in stages) {
                    if (initialize && !executed.Add(source + "/" + eventName)) continue;
                    var script = scripted.Prepare(scriptPath, [eventName]);
                    bool declared = names.Contains(eventName, StringComparer.OrdinalIgnoreCase);
                    // An undeclared default hook may be absent and is then skipped, but its script
                    // still has to pass analysis.
                    if (!script.HookSignatures.TryGetValue(eventName, out var signature)) {
                        if (declared) throw Invalid("Brak funkcji " + eventName + " zadeklarowanej w " + Path.GetFileName(manifestPath) + " (źródło " + source + ").");
                        if (!script.Analysis.IsSupported) throw new PascalRuntimeException(script.Analysis.Diagnostics);
                        continue;
                    }
                    if (!script.Analysis.IsSupported) throw new PascalRuntimeException(script.Analysis.Diagnostics);
                    // Hooks are called with no arguments, so a hook that declares any parameter is
                    // rejected.
                    if (signature.ArgumentCount != 0) throw Invalid("Funkcja zdarzenia wtyczki " + eventName + " wymaga argumentów.");
                    prepared.Add((source, eventName, script));
                    // The count covers all manifests, so the 65th prepared step fails before any
                    // hook has run.
                    if (prepared.Count > 64) throw Invalid("Wtyczka przekracza limit 64 kroków instalacji.");
                }
            }
        }
        var messages = new List<PascalMessage>();
        foreach (var (source, eventName, script) in prepared) {
            ct.ThrowIfCancellationRequested();
            // Each step gets a fresh context with empty variables, the shared cancellation token
            // and the restricted host.
            var context = new PascalExecutionContext(new Dictionary<string, string>(), "0", "", initialize ? "plugin-initialize" : "plugin-install") { Cancellation = ct, Host = Host };
            var result = script.Execute(eventName, context, []);
            // A missing hook or a result of false, in any case, rejects the whole run, and the
            // messages gathered so far are discarded with the exception.
            if (!result.HookFound || result.Result.Equals("false", StringComparison.OrdinalIgnoreCase)) {
                throw Invalid(source + " → " + eventName + (initialize ? " odrzuciła inicjalizację." : " odrzuciła instalację."));
            }
            messages.AddRange(result.Messages);
            // The limit applies to the running total, so a single step can push the total past 100
            // and stop the run.
            if (messages.Count > 100) throw Invalid("Wtyczka przekracza limit 100 komunikatów instalacyjnych.");
        }
        foreach (var (path, hash) in sourceHashes) {
            // A manifest that was deleted or rewritten while the hooks ran turns the result into a
            // 409 conflict.
            if (!ModuleFiles.Exists(path) || Fingerprint(path) != hash) throw Changed();
        }
        foreach (var (source, eventName, script) in prepared) {
            // Re-preparing yields fresh hashes of every file the script uses; a different count or
            // any changed hash means a source changed during the run.
            var current = scripted.Prepare(Path.Combine(directory, source), [eventName]).SourceHashes;
            if (current.Count != script.SourceHashes.Count
                || script.SourceHashes.Any(entry => current.GetValueOrDefault(entry.Key) != entry.Value)) {
                throw Changed();
            }
        }
        return messages;
    }

    internal static string Fingerprint(string path) => Convert.ToHexString(SHA256.HashData(Read(path)));
    /// <summary>
    /// Returns the parsed manifest and the SHA-256 hex of its raw bytes; when expectedHash is set
    /// and does not match, it returns null without parsing.
    /// </summary>
    internal static XDocument ReadManifest(string path, out string hash, string? expectedHash = null) {
        byte[] bytes = Read(path);
        hash = Convert.ToHexString(SHA256.HashData(bytes));
        if (expectedHash != null && hash != expectedHash) return null!;
        using var stream = new MemoryStream(bytes, false);
        // DTDs are prohibited and no resolver is set, so the parser loads no external entities.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(stream, settings);
        try {
            return XDocument.Load(reader);
        } catch (XmlException e) {
            // A parse error becomes a 422 that names the file and the failing line.
            throw Invalid(Path.GetFileName(path) + " nie jest poprawnym manifestem. Wiersz " + e.LineNumber + ".");
        }
    }
    private static byte[] Read(string path) {
        if (Linked(path, ".mtl")) throw Invalid("Manifest wtyczki wskazuje dowiązanie.");
        // The read is capped at 524288 bytes through ModuleFiles.ReadBytes.
        return ModuleFiles.ReadBytes(path, 524288);
    }
    /// <summary>
    /// Tests the reparse-point attribute on the sibling with the given extension when it exists,
    /// and otherwise on the path itself.
    /// </summary>
    private static bool Linked(string path, string encryptedExtension) {
        string candidate = Path.ChangeExtension(path, encryptedExtension);
        return (File.GetAttributes(File.Exists(candidate) ? candidate : path) & FileAttributes.ReparsePoint) != 0;
    }
    private static ApiException Invalid(string message) => new(422, "plugin_install_definition", message);
    private static ApiException Changed() => new(409, "plugin_install_source_changed", "Zmieniono źródło wtyczki. Otwórz ponownie katalog.");

    /// <summary>
    /// Host functions visible to plugin scripts: Copy takes exactly three arguments, Explode two or
    /// three, and TStringList.Create none, alongside the string-list object contracts.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = new() {
        Objects = PascalStringList.ObjectContracts,
        Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase) {
            ["Copy"] = new("string", 3, 3, true), ["Explode"] = new("TStringList", 2, 3, true), ["TStringList.Create"] = new("TStringList", 0, 0, true)
        },
        UseNativeRoutineLookup = true
    };
    private static readonly IPascalHost Host = new InstallHost();
    private sealed class InstallHost : IPascalHost {
        /// <summary>
        /// Plugin hooks can read no globals; any access fails the run with a 422.
        /// </summary>
        public object? GetGlobal(string name) => throw Invalid("Niedostępny obiekt instalacji wtyczki: " + name + ".");
        public object? Invoke(string name, IReadOnlyList<object?> arguments) {
            switch (name.ToLowerInvariant()) {
                // Copy uses 1-based starts clamped to 1 and negative lengths clamped to 0; for
                // example, Copy('abcdef', 3, 2) gives start index 2 and returns cd, and a start
                // past the end returns an empty string.
                case "copy": { string source = PascalEvaluator.Text(arguments[0]); int start = Math.Max(1, (int)PascalEvaluator.Number(arguments[1])) - 1;
                    int length = Math.Max(0, (int)PascalEvaluator.Number(arguments[2])); return start >= source.Length ? "" : source.Substring(start, Math.Min(length, source.Length - start)); }
                // With two arguments, Explode receives true as its flag; a third argument is
                // converted only on Windows, and on other systems it fails the run.
                case "explode": return InvoiceFormPascalHost.Explode(PascalEvaluator.Text(arguments[0]), PascalEvaluator.Text(arguments[1]),
                    arguments.Count != 3 || (!OperatingSystem.IsWindows() ? throw Invalid("Trzeci argument Explode wymaga konwersji Windows Variant.") : PascalOleVariants.Compare(arguments[2], "true") == 0));
                case "tstringlist.create": return new PascalStringList();
            }
            // Any name other than the three handled above is rejected with a 422.
            throw Invalid("Niedostępna funkcja instalacji wtyczki: " + name + ".");
        }
    }
}
