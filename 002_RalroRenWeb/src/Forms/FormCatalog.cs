/*
 * Builds and caches form definitions read from each module's merged config.xml, and resolves which
 * form serves a given table and variant. Module documents pass through ReadConfig, which keeps a
 * cache bounded by entry count and total size and keyed by source fingerprint; ReadForms turns
 * table elements into XmlForm records with their fields, scripts and notices. TrackSource compares
 * each new fingerprint with the last one seen and drops that module's cached documents, forms and
 * captions when it differs. Table-to-module lookups are stamped with a revision that file-watcher
 * events, invalidation and fingerprint changes advance, so a lookup is stored or reused only when
 * the revision did not move while it was computed. PreviewEditors holds a second set of
 * per-snapshot caches that is replaced whenever its source key changes.
 */
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

/// <summary>
/// Disposal only stops the file watcher; the caches stay usable, and the next call that reaches
/// WatchSources creates a new watcher when the merged root exists.
/// </summary>
public sealed class FormCatalog : IDisposable
{
    private IConfiguration configuration;
    /// <summary>
    /// Optional collaborators: with no journal, invalid sources go unreported; with no program
    /// selection, module membership falls back to ProgramSelection.ConfiguredModule; with no
    /// artifact cache, buffering counts as enabled.
    /// </summary>
    private readonly ErrorJournal? errors = null;
    private readonly ProgramSelection? programs = null;
    private readonly SourceArtifactCache? artifacts = null;
    /// <summary>
    /// Parsed forms per module, tagged with the merged root and source fingerprint they were read
    /// from; ForModule reuses an entry only when both still match.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, FormSnapshot> _forms;
    /// <summary>
    /// Modules whose invalid source has already been journaled, so each broken module is reported
    /// once; the entry is dropped on a fingerprint change or invalidation, letting a new failure be
    /// reported again.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _reportedSources;
    /// <summary>
    /// Per-module map from table name to caption, case-insensitive, stamped with root and
    /// fingerprint so ReadConfig rebuilds a stale entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Root, string Hash, IReadOnlyDictionary<string, string> Captions)> _tableCaptions;
    /// <summary>
    /// Guards _configs, _sourceHashes and _configAccess, which are not thread-safe; TrackSource
    /// relies on its callers holding this lock.
    /// </summary>
    private readonly object _configGate;
    /// <summary>
    /// Bounded cache of parsed module documents; Bytes is the source length counted against the
    /// size cap, and Access is the _configAccess tick of the last use, so the smallest tick is
    /// evicted first.
    /// </summary>
    private readonly Dictionary<string, (string Hash, XDocument Document, int Bytes, long Access)> _configs;
    /// <summary>
    /// Last fingerprint seen per module, compared by TrackSource to detect that a config.xml
    /// changed on disk.
    /// </summary>
    private readonly Dictionary<string, string> _sourceHashes;
    private long _configAccess;
    private readonly bool _sourceConfigured;
    /// <summary>
    /// Table name to the modules that declared forms for it, stamped with the _lookupRevision in
    /// effect when the scan started.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long Revision, string[] Owners)> _tableLookups;
    /// <summary>
    /// Owner lists for SourceOwnerModules, keyed by lookup kind, root, the newline-joined candidate
    /// module list and the searched name, so a different candidate list never reuses another list's
    /// answer.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Kind, string Root, string Modules, string Name), (long Revision, IReadOnlyList<string> Owners)> _sourceOwnerLookups;
    /// <summary>
    /// Guards creation and disposal of _watcher and replacement of _previewEditors.
    /// </summary>
    private readonly object _watchGate;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Advanced by every ClearLookups; cached lookups carry the value they were computed under and
    /// count as stale once it moves.
    /// </summary>
    private long _lookupRevision;
    /// <summary>
    /// Current preview cache set; replaced rather than cleared when its PreviewSource key changes.
    /// </summary>
    private PreviewEditors? _previewEditors;

    /// <summary>
    /// Runs ConfigureSources during construction, so the static path settings and the merged
    /// include root are registered before any lookup; the watcher is started lazily by the first
    /// lookup instead.
    /// </summary>
    public FormCatalog(IConfiguration configuration, ErrorJournal? errors = null,
        ProgramSelection? programs = null, SourceArtifactCache? artifacts = null)
    {
        this.configuration = configuration;
        this.errors = errors;
        this.programs = programs;
        this.artifacts = artifacts;
        _forms = new(StringComparer.Ordinal);
        _reportedSources = new(StringComparer.Ordinal);
        _tableCaptions = new(StringComparer.Ordinal);
        _configGate = new();
        _configs = new(StringComparer.Ordinal);
        _sourceHashes = new(StringComparer.Ordinal);
        _sourceConfigured = ConfigureSources(this.configuration);
        _tableLookups = new(StringComparer.Ordinal);
        _sourceOwnerLookups = new();
        _watchGate = new();
    }

    /// <summary>
    /// Returns the preview cache set only while buffering is enabled and a watcher covers the
    /// current merged root, because only then does _lookupRevision move with file changes under
    /// that root; otherwise callers fall back to uncached resolution.
    /// </summary>
    private PreviewEditors? PreviewEditorSources()
    {
        if (!BuffersFormLayouts)
            return null;
        lock (_watchGate)
        {
            var root = MergedRoot;
            // SourceLookupRevision also starts the watcher when none exists, so the check below
            // can already pass on the first call.
            var revision = SourceLookupRevision();
            // Both paths are fully resolved, stripped of a trailing separator and compared
            // ignoring case, so "root/" and "root" count as the same directory.
            if (_watcher is null || string.IsNullOrWhiteSpace(root)
                || !string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)),
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(_watcher.Path)),
                    StringComparison.OrdinalIgnoreCase))
                return null;
            // PreviewSource is a record, so the comparison below is by value over root, selected
            // program, lookup revision, source policy revision and buffer generation; a file edit
            // that moves the revision from 4 to 5 yields an unequal key and a fresh, empty
            // PreviewEditors.
            var source = new PreviewSource(
                root, configuration["SelectedProgramId"], revision,
                ModuleFiles.SourcePolicyRevision, artifacts?.Generation);
            if (_previewEditors?.Source != source)
                _previewEditors = new(this, source);
            return _previewEditors;
        }
    }

    /// <summary>
    /// Builds the table-to-modules index for the preview caches from the form table names each
    /// listed module reports, inside one validation pass; a module that fails to read is reported
    /// and contributes no tables.
    /// </summary>
    private ILookup<string, string> ReadPreviewEditorOwners()
    {
        using var validator = ModuleXmlIncludes.ValidationPass();
        var owners = new List<(string Table, string Module)>();
        foreach (var module in Modules())
        {
            try
            {
                var config = Path.Combine(MergedRoot, module.Name, "config.xml");
                owners.AddRange(ModuleXmlIncludes.FormTableNames(config)
                    .Select(table => (table, module.Name)));
            }
            catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException
                or ApiException)
            {
                ReportInvalidSource(module.Name, ex);
            }
        }
        // Ordinal lookup, so table names differing only in case are kept apart; a module listing
        // one table twice appears twice under it.
        return owners.ToLookup(entry => entry.Table, entry => entry.Module,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Increments the revision before clearing, so a computation that read the old revision sees a
    /// mismatch at its final check and does not write a possibly outdated result back.
    /// </summary>
    private void ClearLookups()
    {
        Interlocked.Increment(ref _lookupRevision);
        _tableLookups.Clear();
        _sourceOwnerLookups.Clear();
    }

    private void WatchSources()
    {
        // Edits to XML and MTL files drop lookups and captions; for any other file only creation
        // and deletion matter, since those change which files exist.
        void Changed(object? sender, FileSystemEventArgs e)
        {
            if (Path.GetExtension(e.FullPath).ToLowerInvariant() is ".xml" or ".mtl"
                || e.ChangeType is WatcherChangeTypes.Created or WatcherChangeTypes.Deleted)
            {
                ClearLookups();
                _tableCaptions.Clear();
            }
        }

        lock (_watchGate)
        {
            // One watcher per catalog: later calls return at once, and while the merged root is
            // missing none is created, so the revision then moves only through ClearLookups calls
            // made elsewhere in this class.
            if (_watcher is not null || !Directory.Exists(MergedRoot))
                return;
            // Watches the whole tree including module subdirectories; the filter covers name
            // changes, size and last-write time.
            _watcher = new(MergedRoot)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                    | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _watcher.Changed += Changed;
            _watcher.Created += Changed;
            _watcher.Deleted += Changed;
            // Renames and watcher errors, such as an internal buffer overflow that loses events,
            // drop the lookups but leave the cached captions in place.
            _watcher.Renamed += (_, _) => ClearLookups();
            _watcher.Error += (_, _) => ClearLookups();
            _watcher.EnableRaisingEvents = true;
        }
    }

    public void Dispose()
    {
        lock (_watchGate)
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    /// <summary>
    /// Forms parsed from one module together with the root and fingerprint they came from.
    /// </summary>
    private sealed record FormSnapshot(string Root, string Hash, IReadOnlyList<XmlForm> Forms);
    private sealed record PreviewSource(string Root, string? Program, long Revision, long Policy, long? BufferGeneration);

    /// <summary>
    /// Per-snapshot memo of module forms, implicit forms, the table owner index and editor
    /// availability; it lives only while its PreviewSource stays current, which is what lets these
    /// unversioned caches be reused.
    /// </summary>
    private sealed class PreviewEditors
    {
        private readonly FormCatalog catalog;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<XmlForm>> _modules;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Module, string Key), XmlForm?> _implicit;
        private readonly Lazy<ILookup<string, string>> _owners;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Table, string Variant, string Module, LicenseStatus License), bool> _available;

        public PreviewEditors(FormCatalog catalog, PreviewSource source)
        {
            this.catalog = catalog;
            Source = source;
            _modules = new(StringComparer.Ordinal);
            _implicit = new();
            // The owner index is built on the first read of Value, not here, so creating a new
            // snapshot stays cheap.
            _owners = new(catalog.ReadPreviewEditorOwners);
            _available = new();
        }

        internal PreviewSource Source { get; }
        /// <summary>
        /// Returns null until the owner index has been built, letting ForTable skip this path
        /// instead of forcing a scan of every module; once built, a table with no owners yields an
        /// empty array.
        /// </summary>
        internal IReadOnlyList<string>? ReadyOwners(string table)
        {
            if (!_owners.IsValueCreated)
                return null;
            return _owners.Value[table].ToArray();
        }
        /// <summary>
        /// Forces the owner index to be built, so later ReadyOwners calls can answer.
        /// </summary>
        internal void WarmOwners() => _ = _owners.Value;
        /// <summary>
        /// Returns the remembered result for this table, variant, module and license combination,
        /// or null when none was recorded.
        /// </summary>
        internal bool? Availability(
            string table, string variant, string module, LicenseStatus license)
            => _available.TryGetValue(
                (table, variant, module, license), out var available) ? available : null;

        /// <summary>
        /// Records availability for up to 4096 distinct keys; beyond that new keys are ignored,
        /// while keys already present are still updated.
        /// </summary>
        internal void Remember(string table, string variant, string module,
            LicenseStatus license, bool available)
        {
            var key = (table, variant, module, license);
            if (_available.ContainsKey(key) || _available.Count < 4096)
                _available[key] = available;
        }

        /// <summary>
        /// Checks program membership on every call, cache hit or not, so a module outside the
        /// selected program throws before any cached forms are returned.
        /// </summary>
        internal IReadOnlyList<XmlForm> ForModule(string module)
        {
            catalog.RequireProgramModule(module);
            return _modules.GetOrAdd(module, catalog.ForModule);
        }

        /// <summary>
        /// Memoizes ImplicitFieldsForm per module and key, null results included, so a missing
        /// implicit form is not looked up again in this snapshot.
        /// </summary>
        internal XmlForm? Implicit(string module, string key)
            => _implicit.GetOrAdd((module, key),
                entry => catalog.ImplicitFieldsForm(entry.Module, entry.Key));

        /// <summary>
        /// Yields every form of each owner module, not only those of this table; the caller filters
        /// by table and variant. A module that fails to read is reported and contributes nothing.
        /// </summary>
        internal IEnumerable<XmlForm> ForTable(string table) =>
            _owners.Value[table].SelectMany(module =>
            {
                try
                {
                    return ForModule(module);
                }
                catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException
                    or ApiException)
                {
                    catalog.ReportInvalidSource(module, ex);
                    return [];
                }
            });
    }

    /// <summary>
    /// Configuration paths default to an empty string; an empty merged root fails Directory.Exists,
    /// so Modules returns nothing and no watcher is started.
    /// </summary>
    public string MergedRoot => configuration["MergedModulesPath"] ?? "";
    public string ScriptRoot => configuration["LegacyModulesPath"] ?? "";
    public string FallbackScriptRoot => configuration["LegacyScriptFallbackPath"] ?? "";
    /// <summary>
    /// Buffering is on unless an artifact cache is present and disabled; it gates the form and
    /// document caches as well as the preview caches.
    /// </summary>
    internal bool BuffersFormLayouts => artifacts?.Enabled ?? true;
    /// <summary>
    /// Ensures the watcher exists before reading the revision, so a revision handed out here is one
    /// that file changes can advance.
    /// </summary>
    internal long SourceLookupRevision()
    {
        WatchSources();
        return Volatile.Read(ref _lookupRevision);
    }

    /// <summary>
    /// Drops every cache and advances the revision; the config caches are cleared under their lock
    /// because they are plain dictionaries.
    /// </summary>
    public void Invalidate()
    {
        ClearLookups();
        _forms.Clear();
        _tableCaptions.Clear();
        _reportedSources.Clear();
        lock (_configGate)
        {
            _configs.Clear();
            _sourceHashes.Clear();
        }
    }
    /// <summary>
    /// Removes one module's entries and drops all table lookups, because the module may have gained
    /// or lost tables.
    /// </summary>
    internal void InvalidateModule(string module)
    {
        _forms.TryRemove(module, out _);
        _reportedSources.TryRemove(module, out _);
        _tableCaptions.TryRemove(module, out _);
        ClearLookups();
        lock (_configGate)
        {
            _configs.Remove(module);
            _sourceHashes.Remove(module);
        }
    }

    /// <summary>
    /// Applies the configuration to the static module path settings and registers the merged root
    /// with the include reader when one is set; it returns true in every case.
    /// </summary>
    private static bool ConfigureSources(IConfiguration configuration)
    {
        ModuleSourcePaths.Configure(configuration);
        if (!string.IsNullOrWhiteSpace(configuration["MergedModulesPath"]))
            ModuleXmlIncludes.RegisterRoot(configuration["MergedModulesPath"]);
        return true;
    }

    /// <summary>
    /// Lists the selected program's module directories that contain a config.xml, using the
    /// directory name for both XmlModule arguments and sorting ordinally so scans and tie-breaks
    /// follow a stable order.
    /// </summary>
    public IReadOnlyList<XmlModule> Modules()
    {
        if (!Directory.Exists(MergedRoot))
            return [];
        return ProgramSelection.ModuleDirectories(configuration, MergedRoot)
            .Where(d => ModuleFiles.Exists(Path.Combine(d, "config.xml")))
            .Select(d => new XmlModule(Path.GetFileName(d), Path.GetFileName(d)))
            .OrderBy(x => x.Name, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Returns the caption from the first module, in ordinal name order, whose captions were read
    /// under the current root, that belongs to the selected program and that names the table;
    /// captions exist only for modules ReadConfig has already parsed.
    /// </summary>
    internal string? KnownTableCaption(string table)
    {
        foreach (var entry in _tableCaptions.OrderBy(
                     p => p.Key, StringComparer.Ordinal))
        {
            if (entry.Value.Root == MergedRoot && ((programs?.ContainsModule(entry.Key))
                    ?? ProgramSelection.ConfiguredModule(configuration, entry.Key))
                && entry.Value.Captions.TryGetValue(table, out var caption))
                return caption;
        }
        return null;
    }
    /// <summary>
    /// Merges captions of all parsed modules under the current root that the configuration lists,
    /// case-insensitively; when two modules caption the same table, the one first in ordinal order
    /// wins through TryAdd. Membership here uses ProgramSelection.ConfiguredModule only.
    /// </summary>
    internal IReadOnlyDictionary<string, string> KnownTableCaptions()
    {
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _tableCaptions
                     .OrderBy(p => p.Key, StringComparer.Ordinal)
                     .Where(entry => entry.Value.Root == MergedRoot
                         && ProgramSelection.ConfiguredModule(configuration, entry.Key)))
            foreach (var caption in entry.Value.Captions)
                merged.TryAdd(caption.Key, caption.Value);
        return merged;
    }
    public IReadOnlyList<XmlForm> ForModule(string module)
        => ForModule(module, out _);

    /// <summary>
    /// Verifies the module's source, records its fingerprint so a changed file clears stale caches,
    /// and returns cached forms when root and fingerprint match; otherwise it parses the document
    /// and stores the snapshot if buffering is on. The fingerprint is handed back so callers can
    /// tie later work to this exact source.
    /// </summary>
    internal IReadOnlyList<XmlForm> ForModule(string module, out string fingerprint)
    {
        RequireProgramModule(module);
        var source = ModuleXmlIncludes.VerifyXml(ConfigPath(module));
        var hash = fingerprint = source.Fingerprint;
        lock (_configGate)
            TrackSource(module, hash);
        if ((artifacts?.Enabled ?? true) && _forms.TryGetValue(module, out var cached) && cached.Root == MergedRoot && cached.Hash == hash)
            return cached.Forms;
        var root = MergedRoot;
        var document = ReadConfig(module, source, null);
        var snapshot = new FormSnapshot(root, hash, ReadForms(module, document));
        if (artifacts?.Enabled ?? true)
            _forms[module] = snapshot;
        return snapshot.Forms;
    }
    /// <summary>
    /// Finds all forms for a table across modules along three paths: a revision-checked owner list
    /// from an earlier scan, the preview snapshot's owner index when already built, and finally a
    /// scan of every module that reports a form for the table. A read error on either of the first
    /// two paths drops the lookups and falls through to the next.
    /// </summary>
    public IReadOnlyList<XmlForm> ForTable(string table)
    {
        WatchSources();
        var revision = Volatile.Read(ref _lookupRevision);
        if (_tableLookups.TryGetValue(table, out var cached) && cached.Revision == revision)
        {
            try
            {
                var cachedForms = cached.Owners
                    .SelectMany(ForModule).Where(form => form.Table == table).ToArray();
                // If the revision moved while the owner modules were being read, the result may be
                // stale, so it is discarded and the slower paths run instead.
                if (revision == Volatile.Read(ref _lookupRevision))
                    return cachedForms;
            }
            catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException
                or ApiException)
            {
                ClearLookups();
            }
        }
        var preview = PreviewEditorSources();
        var previewOwners = preview?.ReadyOwners(table);
        if (previewOwners is not null)
        {
            try
            {
                var previewForms = previewOwners.SelectMany(ForModule).Where(form => form.Table == table).ToArray();
                // The preview set is fetched again; a different instance means its key changed
                // meanwhile, so the result is not returned.
                if (ReferenceEquals(preview, PreviewEditorSources()))
                    return previewForms;
            }
            catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException
                or ApiException)
            {
                ClearLookups();
            }
        }
        // HasForm checks a module's file for the table first, so only modules that declare it are
        // parsed in full; unreadable modules are reported once and skipped.
        var forms = Modules().SelectMany(module =>
            {
                try
                {
                    return ModuleXmlIncludes.HasForm(
                        Path.Combine(MergedRoot, module.Name, "config.xml"), table)
                        ? ForModule(module.Name) : [];
                }
                catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException
                    or ApiException)
                {
                    ReportInvalidSource(module.Name, ex);
                    return [];
                }
            })
            .Where(x => x.Table == table).ToArray();
        // Writes the owner list only when no invalidation happened during the scan. Over 256
        // cached tables, ClearLookups empties both lookup maps and advances the revision before
        // this entry is written.
        if (revision == Volatile.Read(ref _lookupRevision))
        {
            if (_tableLookups.Count > 256)
                ClearLookups();
            _tableLookups[table] = (revision,
                forms.Select(f => f.Module).Distinct(StringComparer.Ordinal).ToArray());
        }
        return forms;
    }

    /// <summary>
    /// Journals the first failure per module under the forms area with the "form_source_invalid"
    /// code; repeats are dropped until the module's entry is cleared.
    /// </summary>
    internal void ReportInvalidSource(string module, Exception error)
    {
        if (_reportedSources.TryAdd(module, 0))
            errors?.RecordException(error, "forms", "catalog/" + module,
                "form_source_invalid");
    }

    /// <summary>
    /// Returns the subset of the given modules whose config.xml declares a selection list with this
    /// caption, cached per caption and module list.
    /// </summary>
    internal IReadOnlyList<string> SelectionListModules(string caption,
        IReadOnlyList<string> modules) => SourceOwnerModules("selection",
        caption, modules, path => ModuleXmlIncludes.HasSelectionList(path, caption));

    /// <summary>
    /// Filters candidate modules to those whose existing config.xml passes hasSource, reusing a
    /// cached answer only while the revision is unchanged both before and after reading it.
    /// </summary>
    private IReadOnlyList<string> SourceOwnerModules(string kind, string name,
        IReadOnlyList<string> modules, Func<string, bool> hasSource)
    {
        WatchSources();
        var key = (
            kind, MergedRoot, string.Join('\n', modules), name);
        var revision = Volatile.Read(ref _lookupRevision);
        if (_sourceOwnerLookups.TryGetValue(key, out var cachedOwners)
            && cachedOwners.Revision == revision
            && revision == Volatile.Read(ref _lookupRevision))
            return cachedOwners.Owners;
        // One validation pass covers all candidate checks; a failing module is reported and left
        // out rather than failing the whole lookup.
        using var validator = ModuleXmlIncludes.ValidationPass();
        var owners = new List<string>();
        foreach (var module in modules)
        {
            var config = Path.Combine(MergedRoot, module, "config.xml");
            try
            {
                if (ModuleFiles.Exists(config) && hasSource(config))
                    owners.Add(module);
            }
            catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException
                or ApiException)
            {
                ReportInvalidSource(module, ex);
            }
        }
        var result = owners.ToArray();
        if (revision == Volatile.Read(ref _lookupRevision))
        {
            // This map is simply emptied once it holds 256 entries; the revision is not advanced,
            // so table lookups stay valid.
            if (_sourceOwnerLookups.Count >= 256)
                _sourceOwnerLookups.Clear();
            _sourceOwnerLookups[key] = (revision, result);
        }
        return result;
    }
    public XmlForm Get(string module, string key)
        => Get(module, key, out _);

    internal XmlForm Get(string module, string key, out IReadOnlyList<XmlForm> moduleForms)
        => Get(module, key, out moduleForms, out _);

    /// <summary>
    /// Returns the module's declared form with the exact key, else an implicit fields form for it,
    /// else throws ApiException 404 "unknown_form"; the module's form list and fingerprint come
    /// back as well.
    /// </summary>
    internal XmlForm Get(
        string module, string key, out IReadOnlyList<XmlForm> moduleForms,
        out string fingerprint)
    {
        moduleForms = ForModule(module, out fingerprint);
        return moduleForms.FirstOrDefault(x => x.Key == key)
            ?? ImplicitFieldsForm(module, key)
            ?? throw new ApiException(404, "unknown_form", "Nie znaleziono formularza w XML.");
    }

    /// <summary>
    /// Builds a form on demand for a table that the verified source says can carry implicit fields:
    /// it reads a private copy of the document, adds an empty form element to the element
    /// ImplicitFieldsTable returns and parses again, so ReadForms treats it like a declared form.
    /// The modified copy becomes RuntimeSource, which ReadFormConfig then uses instead of the file.
    /// </summary>
    private XmlForm? ImplicitFieldsForm(string module, string key)
    {
        var source = ModuleXmlIncludes.VerifyXml(ConfigPath(module));
        if (!source.HasImplicitFieldsForm(key))
            return null;
        var document = ReadConfig(module, source, null);
        ModuleXmlIncludes.ImplicitFieldsTable(document, key)
            .Add(new XElement("form"));
        var form = ReadForms(module, document).SingleOrDefault(f => f.Key == key);
        // Null when the added form still does not parse to this key, for example when the table
        // name fails ValidIdentifier.
        if (form is null)
            return null;
        return form with { RuntimeSource = document };
    }

    // Navigation targets carry their table in the inbound key, so bind to that
    // concrete source. Concurrent POCHODZENIE sources remain ambiguous for
    // both syntactic forms.
    public XmlForm? ResolveNavigationForm(string module, string table, string key,
        Func<XmlForm, bool>? allowed = null)
    {
        // The key must be the table name, a colon and a valid variant: for table "dk_firmy" the
        // key "dk_firmy:idfirma" gives variant "idfirma", while "dk_kasa:idfirma" returns null.
        if (!ValidIdentifier(table) || !key.StartsWith(table + ":", StringComparison.Ordinal))
            return null;
        var variant = key[(table.Length + 1)..];
        if (!ValidIdentifier(variant))
            return null;
        var sources = ForModule(module).Where(f => f.Table == table).ToArray();
        var exact = sources.Where(f => f.Key == key).ToArray();
        // Exactly one declared form with the key is taken directly; zero or several fall back to
        // the implicit fields form for the same key.
        var resolved = exact is [var direct]
            ? direct
            : ImplicitFieldsForm(module, key);
        // The contract default is XML-backed; the custom implicit default is
        // local-only to avoid remote invocation side effects.
        if (resolved is null && variant == "default" && sources is [var defaultSource])
            resolved = defaultSource;
        // Otherwise the cross-module search runs with this module as origin and the same filter;
        // the filter is applied once more below to whichever branch produced the result.
        resolved ??= ResolveTableForm(table, variant, module, allowed);
        return resolved is not null && (allowed?.Invoke(resolved) ?? true)
            ? resolved : null;
    }

    // Search all current XML form sources. Ambiguity is a configuration error,
    // not permission to pick the first file in an arbitrary order.
    public XmlForm? ResolveTableForm(string table, string variant, string? originModule = null,
        Func<XmlForm, bool>? allowed = null, bool useLocalImplicitDefault = false)
        => ResolveTableForm(
            table, variant, originModule, allowed, useLocalImplicitDefault,
            preview: null);

    /// <summary>
    /// Preview resolution uses the snapshot caches and permits the local implicit default; with no
    /// current snapshot it resolves without those caches.
    /// </summary>
    internal XmlForm? ResolvePreviewEditor(string table, string variant, string module,
        Func<XmlForm, bool> allowed)
        => ResolveTableForm(
            table, variant, module, allowed, true, PreviewEditorSources());

    /// <summary>
    /// Builds the snapshot's owner index ahead of use; does nothing when no snapshot is current.
    /// </summary>
    internal void WarmPreviewEditorIndex() => PreviewEditorSources()?.WarmOwners();

    /// <summary>
    /// Answers from the snapshot's memo when possible; with defer set, an unknown combination
    /// returns null instead of running a resolution. Otherwise it resolves through the snapshot and
    /// remembers the outcome.
    /// </summary>
    internal bool? PreviewEditorAvailability(
        string table, string variant, string module, LicenseStatus license,
        Func<XmlForm, bool> allowed, bool defer)
    {
        var preview = PreviewEditorSources();
        var cached = preview?.Availability(table, variant, module, license);
        if (cached.HasValue || defer)
            return cached;
        var available = ResolveTableForm(
            table, variant, module, allowed, true, preview) is not null;
        preview?.Remember(table, variant, module, license, available);
        return available;
    }

    /// <summary>
    /// Resolves against fresh reads rather than snapshot caches, then feeds the outcome to the
    /// snapshot only if it is still the current one, so the memo agrees with this fresh result.
    /// </summary>
    internal XmlForm? ResolveInteractiveEditor(string table, string variant,
        string module, LicenseStatus license, Func<XmlForm, bool> allowed)
    {
        var preview = PreviewEditorSources();
        var editor = ResolveTableForm(
            table, variant, module, allowed, true, preview: null);
        if (preview is not null && ReferenceEquals(preview, PreviewEditorSources()))
            preview.Remember(table, variant, module, license, editor is not null);
        return editor;
    }

    /// <summary>
    /// Picks the single form for a table and variant by priority: the origin module's own forms,
    /// then its implicit default if asked, then 00_system, then the table's owner module, then all
    /// modules with 00_system forms preferred. At each level several matches count as ambiguous and
    /// give null instead of falling to a lower level.
    /// </summary>
    private XmlForm? ResolveTableForm(
        string table, string variant, string? originModule,
        Func<XmlForm, bool>? allowed, bool useLocalImplicitDefault,
        PreviewEditors? preview)
    {
        // Same-workspace declarations always win, including local custom defaults.
        if (originModule is not null)
        {
            // Local matches that pass the filter decide alone: one is returned, two or more give
            // null.
            var local = ModuleForms(originModule).Where(form => MatchesForm(form) && (allowed?.Invoke(form) ?? true)).ToArray();
            if (local.Length > 0)
                return local.Length == 1 ? local[0] : null;
            // Only the default variant may use an implicit form, looked up as the table plus
            // ":default" in the origin module, through the snapshot memo when one is given.
            if (useLocalImplicitDefault && variant == "default")
            {
                var implicitDefault = preview is null
                    ? ImplicitFieldsForm(originModule, table + ":default")
                    : preview.Implicit(originModule, table + ":default");
                if (implicitDefault is not null && MatchesForm(implicitDefault)
                    && (allowed?.Invoke(implicitDefault) ?? true))
                    return implicitDefault;
            }
        }
        // Canonical shared objects have highest shared priority over POCHODZENIE entries.
        if (originModule != "00_system" && ModuleFiles.Exists(Path.Combine(MergedRoot,
                "00_system", "config.xml")) && ((programs?.ContainsModule("00_system")
                ?? ProgramSelection.ConfiguredModule(configuration, "00_system"))))
            try
            {
                // Reached only when the origin is another module and 00_system has a config.xml
                // and belongs to the program; a read failure is reported and the search continues
                // below.
                var canonical = ModuleForms("00_system")
                    .Where(form => MatchesForm(form) && (allowed?.Invoke(form) ?? true)).ToArray();
                if (canonical.Length > 0)
                    return canonical.Length == 1 ? canonical[0] : null;
            }
            catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException
                or ApiException)
            {
                ReportInvalidSource("00_system", ex);
            }
        // Fixed map from domain tables to the module that defines them; any other table has no
        // owner module.
        string? definitionModule = table switch
        {
            "dk_firmy" => "02_dane_kontaktowe",
            "dk_magazyn" or "dk_dokumenty" => "03_magazyn",
            "dk_kasa" => "04_dokumenty_kasowe",
            "dk_bilingi" => "09_bilingi",
            "dk_produkcja" => "10_produkcja",
            _ => null
        };
        // For Firma, idfirma reuses the canonical default form; default stays reserved
        // for the physical master-table layout when that layout itself is retained.
        // Domain objects live only in their owner module: do not let another
        // retained client's identical MTL table hijack the owner table.
        if (definitionModule is not null && ((programs?.ContainsModule(definitionModule))
            ?? ProgramSelection.ConfiguredModule(configuration, definitionModule))
            && ModuleFiles.Exists(Path.Combine(
                MergedRoot, definitionModule, "config.xml")))
        {
            // A default request for dk_firmy is served by the owner's idfirma variant; other
            // tables and variants are looked up as given.
            var ownerVariant = table == "dk_firmy" && variant == "default"
                ? "idfirma" : variant;
            // Owner forms are counted before the filter: a single form is returned only if
            // allowed, and any match in the owner ends the search, so an owner form the filter
            // rejects is not replaced by another module's form.
            var owner = ModuleForms(definitionModule).Where(form => form.Table == table
                && form.Variant == ownerVariant).ToArray();
            if (owner.Length > 0)
                return owner.Length == 1
                    && (allowed?.Invoke(owner[0]) ?? true) ? owner[0] : null;
        }
        // Last level: every module's forms for the table, through the snapshot when given,
        // filtered by variant and the allowed check.
        var forms = (preview is null ? ForTable(table) : preview.ForTable(table))
            .Where(form => MatchesForm(form) && (allowed?.Invoke(form) ?? true)).ToArray();
        // 00_system forms found here still take precedence; without any, exactly one match is
        // required.
        var canonicalForms = forms.Where(form => form.Module == "00_system").ToArray();
        if (canonicalForms.Length > 0)
            return canonicalForms.Length == 1 ? canonicalForms[0] : null;
        return forms.Length == 1 ? forms[0] : null;
        // Local helpers capture table, variant and preview, so every level matches and reads forms
        // the same way.
        bool MatchesForm(XmlForm form) => form.Table == table && form.Variant == variant;
        IReadOnlyList<XmlForm> ModuleForms(string module)
            => preview is null ? ForModule(module) : preview.ForModule(module);
    }
    /// <summary>
    /// Returns a full copy of the module's cached document, annotated with its config.xml path.
    /// </summary>
    public XDocument ReadConfig(string module) => ReadConfig(
        module, ModuleXmlIncludes.VerifyXml(ConfigPath(module)), null);
    /// <summary>
    /// Also returns the raw bytes, taken from the same verified source as the document, so both
    /// reflect one file state.
    /// </summary>
    internal XDocument ReadConfig(string module, out byte[] source)
    {
        var verified = ModuleXmlIncludes.VerifyXml(ConfigPath(module));
        source = verified.CopyBytes();
        return ReadConfig(module, verified, null);
    }

    internal XDocument ReadFormConfig(XmlForm form)
        => ReadFormConfig(form, out _);
    /// <summary>
    /// Forms with a RuntimeSource, such as implicit, virtual or generated ones, are viewed over a
    /// clone of that in-memory document and give no fingerprint. Other forms get a trimmed copy of
    /// their table from the module file, and the fingerprint is returned only when the view reports
    /// it is not linked.
    /// </summary>
    internal XDocument ReadFormConfig(XmlForm form, out string? moduleFingerprint)
    {
        moduleFingerprint = null;
        if (form.RuntimeSource is not null)
            return SourceObjectLists.View(
                this, form, XmlSourceLocations.Clone(form.RuntimeSource));
        var verified = ModuleXmlIncludes.VerifyXml(ConfigPath(form.Module));
        var document = ReadConfig(form.Module, verified, form);
        var view = SourceObjectLists.View(
            this, form, document, out var linked);
        if (!linked)
            moduleFingerprint = verified.Fingerprint;
        return view;
    }

    /// <summary>
    /// Central document reader under the config lock: it records the fingerprint, reuses or
    /// replaces the cached parse, refreshes table captions, trims the cache and returns either a
    /// full clone or a single-table copy.
    /// </summary>
    private XDocument ReadConfig(string module, ModuleXmlIncludes.VerifiedXml source, XmlForm? form)
    {
        var hash = source.Fingerprint;
        lock (_configGate)
        {
            TrackSource(module, hash);
            // A new parse is made on a miss, on a fingerprint change, or whenever the artifact
            // cache is disabled, and only then is module availability observed again from the
            // document.
            if (!_configs.TryGetValue(module, out var cached)
                || cached.Hash != hash
                || artifacts?.Enabled == false)
            {
                cached = (hash, source.CopyDocument(), source.Length, ++_configAccess);
                // Availability is retained with the complete access-model source
                // rather than by rereading files after access-model changes.
                InvoiceModuleAvailability.Observe(
                    configuration, MergedRoot, module, cached.Document);
            }
            else
                cached.Access = ++_configAccess;
            // With buffering disabled the fresh parse is not stored, so every call parses again.
            if (artifacts?.Enabled ?? true)
                _configs[module] = cached;
            // Captions are rebuilt when root or fingerprint differ: tables with both name and
            // caption are grouped by name ignoring case and the first caption wins, so a table "A"
            // captioned X followed by a table "a" captioned Y maps A to X.
            if (!_tableCaptions.TryGetValue(module, out var captions)
                || captions.Root != MergedRoot || captions.Hash != hash)
                _tableCaptions[module] = (MergedRoot, hash, cached.Document.Descendants("tables").Elements("table")
                    .Where(t => !string.IsNullOrWhiteSpace((string?)t.Attribute("name"))
                        && !string.IsNullOrWhiteSpace((string?)t.Attribute("caption")))
                    .GroupBy(t => (string)t.Attribute("name")!, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => (string?)g.First().Attribute("caption")!,
                        StringComparer.OrdinalIgnoreCase));
            // Evicts least recently used entries until at most 16 documents remain and their
            // summed source lengths are at most 64,000,000; the entry just used has the newest
            // tick, so it goes last.
            while (_configs.Count > 16
                   || _configs.Values.Sum(entry => (long)entry.Bytes) > 64_000_000)
                _configs.Remove(_configs.MinBy(entry => entry.Value.Access).Key);
            // Without a form the whole document is cloned; with one, only its table and an
            // ancestor skeleton are copied.
            var result = form is null
                ? XmlSourceLocations.Clone(cached.Document)
                : CopyForm(cached.Document, form);
            result.AddAnnotation(new ModuleXmlOrigin(
                Path.Combine(MergedRoot, module, "config.xml")));
            return result;
        }
    }

    /// <summary>
    /// Accepts only a single plain directory name: empty, rooted, ".", "..", invalid characters or
    /// anything Path.GetFileName would shorten, such as "a/b", throw 404 "unknown_module", as do
    /// modules outside the program or without a config.xml.
    /// </summary>
    private string ConfigPath(string module)
    {
        if (string.IsNullOrEmpty(module) || Path.IsPathRooted(module)
            || module.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || Path.GetFileName(module) != module || module == "." || module == "..")
            throw new ApiException(404, "unknown_module", "Nie znaleziono modułu w katalogu scalonych XML.");
        RequireProgramModule(module);
        var path = Path.Combine(MergedRoot, module, "config.xml");
        if (!ModuleFiles.Exists(path))
            throw new ApiException(404, "unknown_module", "Nie znaleziono modułu w katalogu scalonych XML.");
        return path;
    }
    /// <summary>
    /// Throws a user-facing 404 when the module is not in the selected program, asking the program
    /// selection if present and the configuration otherwise.
    /// </summary>
    internal void RequireProgramModule(string module)
    {
        if (!((programs?.ContainsModule(module))
            ?? ProgramSelection.ConfiguredModule(configuration, module)))
            throw new ApiException(404, "unknown_module", "Moduł nie należy do wybranego programu.")
                { IsUserNotice = true };
    }
    /// <summary>
    /// Fingerprints the file and records the hash so a change clears this module's caches.
    /// </summary>
    internal string ReadConfigFingerprint(string module)
    {
        var hash = ModuleXmlIncludes.Fingerprint(ConfigPath(module));
        lock (_configGate) TrackSource(module, hash);
        return hash;
    }

    /// <summary>
    /// Like the readers below, records the fingerprint before copying anything, so cache
    /// invalidation happens on every read path.
    /// </summary>
    internal (string Fingerprint, XDocument Header) ReadConfigHeader(string module)
    {
        var source = ModuleXmlIncludes.VerifyXml(ConfigPath(module));
        lock (_configGate)
            TrackSource(module, source.Fingerprint);
        return (source.Fingerprint, source.CopyRootHeader());
    }
    internal XElement ReadNamedList(string module, string caption)
    {
        var source = ModuleXmlIncludes.VerifyXml(ConfigPath(module));
        lock (_configGate)
            TrackSource(module, source.Fingerprint);
        return source.CopyNamedList(caption);
    }
    /// <summary>
    /// Raw bytes of the verified source, returned after its fingerprint is recorded.
    /// </summary>
    internal byte[] ReadConfigSource(string module)
    {
        var source = ModuleXmlIncludes.VerifyXml(ConfigPath(module));
        lock (_configGate)
            TrackSource(module, source.Fingerprint);
        return source.CopyBytes();
    }
    /// <summary>
    /// Produces a document holding only the form's table inside a wrapper for each ancestor, with
    /// attributes and source locations copied, so positions inside the result still mirror the
    /// original file.
    /// </summary>
    private static XDocument CopyForm(XDocument document, XmlForm form)
    {
        // The table is matched by name and idname, a missing idname meaning default; no match
        // throws 404 "unknown_form".
        var table = document.Descendants("tables").Elements("table").FirstOrDefault(t => (string?)t.Attribute("name") == form.Table && ((string?)t.Attribute("idname") ?? "default") == form.Variant)
            ?? throw new ApiException(404, "unknown_form", "Nie znaleziono formularza w XML.");
        var tableCopy = XmlSourceLocations.Clone(table);
        var element = table;
        // Preserve ancestor anchors and sibling context without copying every module table.
        while (element.Parent is { } ancestor)
        {
            var wrapper = new XElement(ancestor.Name, ancestor.Attributes());
            XmlSourceLocations.Copy(ancestor, wrapper, false);
            foreach (var pair in ancestor.Attributes().Zip(wrapper.Attributes()))
                XmlSourceLocations.Copy(pair.First, pair.Second, false);
            // Earlier same-named siblings become empty placeholders: if the table is the third
            // table element under tables, its wrapper gets two empty table elements before the
            // copy, keeping its index among siblings.
            foreach (var sibling in element.ElementsBeforeSelf(element.Name))
                wrapper.Add(new XElement(sibling.Name));
            wrapper.Add(tableCopy);
            tableCopy = wrapper;
            element = ancestor;
        }
        // The XML declaration, when present, is carried into the new document.
        var d = document.Declaration;
        return new(d is null ? null : new XDeclaration(d), tableCopy);
    }

    /// <summary>
    /// Must run under the config lock. When a module's fingerprint differs from the last one seen,
    /// all lookups and that module's forms, document, captions and report flag are dropped; the
    /// first sighting only records the hash.
    /// </summary>
    private void TrackSource(string module, string hash)
    {
        if (_sourceHashes.TryGetValue(module, out var previous)
            && previous != hash)
        {
            ClearLookups();
            _forms.TryRemove(module, out _);
            _configs.Remove(module);
            _tableCaptions.TryRemove(module, out _);
            _reportedSources.TryRemove(module, out _);
        }
        _sourceHashes[module] = hash;
    }

    /// <summary>
    /// Same as FindVirtualForm, but a missing virtual source becomes ApiException 422
    /// "form_virtual_source".
    /// </summary>
    internal XmlForm VirtualForm(string module, string key)
        => FindVirtualForm(module, key)
            ?? throw new ApiException(422, "form_virtual_source",
                "Brakuje jednoznacznego źródła formularza wirtualnego.");

    /// <summary>
    /// Reads a virtual table's form by its exact key. Returns null when no table has the key or the
    /// first match is not virtual; throws 422 when the key appears twice or the table lacks exactly
    /// one form element.
    /// </summary>
    internal XmlForm? FindVirtualForm(string module, string key)
    {
        var document = ReadConfig(module);
        // Two matches are enough to tell a unique table from a duplicate.
        var virtualTables = document.Descendants("tables").Elements("table")
            .Where(t => (string?)t.Attribute("name") + ":"
                + ((string?)t.Attribute("idname") ?? "default") == key)
            .Take(2).ToArray();
        if (virtualTables.Length == 0 || !ModuleXmlIncludes.IsVirtualTable(virtualTables[0]))
            return null;
        if (virtualTables.Length != 1 || virtualTables[0].Elements("form").Count() != 1)
            throw new ApiException(422, "form_virtual_source",
                "Brakuje jednoznacznego źródła formularza wirtualnego.");
        // Passing the key lets ReadForms include this virtual table, which it otherwise skips; the
        // document becomes the form's RuntimeSource.
        var form = ReadForms(module, document, key).Single(f => f.Key == key);
        return form with { RuntimeSource = document };
    }

    /// <summary>
    /// Looks for a virtual form declared by other permitted modules: no owner gives null, one owner
    /// gives its form, and several owners are accepted only when they are copies of one definition.
    /// </summary>
    internal XmlForm ResolveForeignVirtualForm(
        string origin, string table, string variant, Func<string, bool> allowed)
    {
        var key = table + ":" + variant;
        var others = Modules().Select(module => module.Name)
            .Where(module => module != origin && allowed(module)).ToArray();
        var owners = SourceOwnerModules("virtual", key, others,
            path => ModuleXmlIncludes.HasVirtualForm(path, key));
        if (owners.Count == 0)
            return null!;
        if (owners.Count == 1)
            return FindVirtualForm(owners[0], key) ?? null!;
        // For each owner the virtual form, its table element and the first recorded source
        // location are gathered; owners whose FindVirtualForm returns null are dropped.
        var candidates = owners.Select(module => FindVirtualForm(module, key))
            .OfType<XmlForm>().Select(form =>
            {
                var definition = form.RuntimeSource.Descendants("tables")
                    .Elements("table").Single(t => (string?)t.Attribute("name") == table
                        && ((string?)t.Attribute("idname") ?? "default") == variant);
                return (form, definition,
                    Location: XmlSourceLocations.Find(definition).FirstOrDefault());
            }).ToArray();
        // A candidate counts as the original when the second segment of its location's file path
        // equals its module, as "x/03_magazyn/config.xml" does for module 03_magazyn.
        var identical = candidates
            .Where(candidate => candidate.Location?.File.Split('/').ElementAtOrDefault(1)
                == candidate.form.Module)
            .ToArray();
        if (identical is { Length: 1 })
        {
            var canonical = identical[0];
            // The original wins only if every owner produced a candidate and all share its
            // location, have deep-equal definitions and list the same scripts ignoring case;
            // anything else is ambiguous and throws 422.
            if (candidates.Length == owners.Count && candidates.All(candidate =>
                candidate.Location == canonical.Location
                && XNode.DeepEquals(candidate.definition, canonical.definition)
                && candidate.form.Scripts.SequenceEqual(
                    canonical.form.Scripts, StringComparer.OrdinalIgnoreCase)))
                return canonical.form;
        }
        throw new ApiException(422, "form_virtual_source",
            "Formularz wirtualny ma więcej niż jedno dostępne źródło: " + key + ".");
    }

    /// <summary>
    /// Parses a supplied document as module 99_creator and returns the form with the key, with the
    /// document as RuntimeSource; Single throws when the key is absent.
    /// </summary>
    internal XmlForm GeneratedCreatorForm(string key, XDocument document)
        => ReadForms("99_creator", document).Single(form => form.Key == key)
            with { RuntimeSource = document };
    /// <summary>
    /// Turns each valid table element under tables that has a form child into an XmlForm keyed as
    /// name:idname, with default standing in for a missing idname. Virtual tables are included only
    /// for the matching virtualKey, and when keys repeat the first table wins.
    /// </summary>
    private IReadOnlyList<XmlForm> ReadForms(string module, XDocument document, string? virtualKey = null)
    {
        var forms = new List<XmlForm>();
        foreach (var table in document.Descendants("tables").Elements("table"))
        {
            var tableName = (string?)table.Attribute("name") ?? "";
            if (!ValidIdentifier(tableName)) continue;
            // VIRTUAL tables may be selected only through the exact qualified form key.
            if (table.Attribute("maintable")?.Value == "virtual"
                && tableName + ":" + ((string?)table.Attribute("idname") ?? "default")
                    != virtualKey) continue;
            // Only the first form element of a table is read.
            var form = table.Elements("form").FirstOrDefault();
            if (form is null) continue;
            var idname = (string?)table.Attribute("idname") ?? "default";
            var key = tableName + ":" + idname;
            var scripts = new List<string>();
            // Script sources come from script children of the form and of its scripts element,
            // blank ones dropped, each turned into a full path by ResolveScript, which can throw
            // for paths leaving the roots.
            var scriptRefs = form.Elements("script")
                .Concat(form.Elements("scripts").Elements("script"))
                .Select(s => (string?)s.Attribute("src"))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => ResolveScript(module, s!)).ToArray();
            // Parses the table's default attribute as name=value pairs split on semicolons; pairs
            // without "=" are dropped and repeated names keep the last value, ignoring case, so
            // "a=1;b;A=3" maps a to 3.
            var defaults = ((string?)table.Attribute("default") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('=', 2))
                .Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
            // Data fields come from PhysicalFields; non-data entries map to null and repeated
            // names keep the first field, ignoring case.
            var fields = PhysicalFields(table)
                .Select(f => Field(f, defaults))
                .Where(f => f is not null)
                .Cast<FormField>()
                .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToArray();
            // Missing scripts, a script found under the fallback root, and defaults containing %
            // or : each add a notice to the list passed as the form's last constructor argument.
            foreach (var scriptPath in scriptRefs.Where(s => !ModuleFiles.Exists(s)))
                scripts.Add("Brakuje skryptu wskazanego przez XML: " + Path.GetFileName(scriptPath) + ".");
            if (!string.IsNullOrWhiteSpace(FallbackScriptRoot)
                && scriptRefs.Any(s => s.StartsWith(Path.GetFullPath(FallbackScriptRoot)
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)))
                scripts.Add("Brak skryptu w zestawie source. Użyto jawnie skonfigurowanego źródła SVN; zgodność pozostałych zdarzeń formularza wymaga sprawdzenia.");
            if (defaults.Values.Any(v => v.Contains('%') || v.Contains(':')))
                scripts.Add("Dynamiczne wartości domyślne starego hosta nie są automatycznie podstawiane.");
            // Caption falls back to the table name and script file names come from the resolved
            // paths. The form is hidden when visible or show is false on either the table or its
            // form element, and buffering is off only when buffers is exactly "false".
            forms.Add(new(key, module, tableName, idname, (string?)table.Attribute("caption") ?? tableName,
                fields, scriptRefs, scriptRefs.Select(Path.GetFileName).ToArray()!, scripts)
            {
                // Compatibility decisions belong to the caller that owns the source definition.
                StandardButtons = LegacyFormLayoutCatalog.StandardButtons(table, module),
                NewRecordAfterAdd = (string?)form.Attribute("newrecord_after_add") == "true",
                Type = (string?)form.Attribute("type"),
                BufferWindow = (string?)table.Attribute("buffers") != "false",
                Hidden = new[] { table, form }.Any(element =>
                    string.Equals((string?)element.Attribute("visible"), "false",
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals((string?)element.Attribute("show"), "false",
                        StringComparison.OrdinalIgnoreCase))
            });
        }
        return forms.GroupBy(f => f.Key, StringComparer.Ordinal).Select(g => g.First()).ToArray();
    }

    /// <summary>
    /// Maps one field element to a FormField, or to null for layout-only types, fields carrying an
    /// sql attribute, and names failing ValidIdentifier.
    /// </summary>
    internal static FormField? Field(XElement f, Dictionary<string, string> defaults)
    {
        var name = (string?)f.Attribute("name") ?? "";
        var rawType = ((string?)f.Attribute("type") ?? "text").ToLowerInvariant();
        if (!ValidIdentifier(name) || rawType is "category" or "label" or "button" or
                "showtable" or "image" or "space" || f.Attribute("sql") is not null)
            return null;
        // The effective type starts from mtype when present, else from the lowercased raw type,
        // and passes through three canonicalizing steps; rawType keeps the lowercased original.
        var type = SourceScalarEditors.CanonicalRichText(
            SourceScalarEditors.CanonicalManaged(SourceLookupEditors.Canonical(
                (string?)f.Attribute("mtype") ?? rawType)));
        var managed = SourceScalarEditors.Managed(type);
        // The id field and managed types are always read-only; managed types are also never
        // visible.
        var exception = name == "id" || managed;
        // Fields are grouped by the caption of their nearest panel ancestor, with a fixed group
        // name when there is none.
        var group = f.Ancestors("panel").FirstOrDefault()?.Attribute("caption")?.Value ?? "Dane";
        // The default comes from default_interface, else from the table's default pairs; values
        // containing % or : are dropped.
        var fallback = (string?)f.Attribute("default_interface")
            ?? defaults.GetValueOrDefault(name);
        if (fallback?.Contains('%') == true || fallback?.Contains(':') == true)
            fallback = null;
        // Options come from option children without a table attribute, using id when present and
        // the element text otherwise.
        var options = f.Elements("option").Where(o => o.Attribute("table") is null)
            .Select(o => new FormOption((string?)o.Attribute("id") ?? o.Value, o.Value)).ToArray();
        // A radio without option children builds options from values split on "|", keeping at most
        // 19, numbered from 0 and cut at the first "["; for "A|B[x]" the options are 0 = A and 1 =
        // B.
        var yesNoRadio = type == "radio" && !f.Elements("option").Any();
        if (yesNoRadio)
            options = ((string?)f.Attribute("values") ?? "").Split('|',
                    StringSplitOptions.RemoveEmptyEntries)
                .Take(19).Select((value, index) => new FormOption(
                    index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    value.Split('[')[0])).ToArray();

        // Positional flags: required when required is true; visible unless managed or visible is
        // false; read-only for id, managed, presentation-only or codec-bound binary editors, or
        // readonly true; saved unless the name is id, the raw type is editbox or empty, or nosave
        // is true.
        var field = new FormField(name, (string?)f.Attribute("caption") ?? name, rawType,
            type, (string?)f.Attribute("required") == "true",
            !managed && (string?)f.Attribute("visible") != "false",
            exception || SourceScalarEditors.Presentation(rawType, type)
                || (SourceBinaryFields.Editor(rawType, type)
                    && SourceBinaryFields.RequiresCodec(f))
                || (string?)f.Attribute("readonly") == "true",
            name != "id" && rawType is not ("editbox" or "empty")
                && (string?)f.Attribute("nosave") != "true", group, fallback, options)
        {
            // Preview attributes apply only to image and b64image types, storage sizes only to
            // blob-backed image, and sizes outside 1 to 10,000 become null. Columns are clamped to
            // 1 through 19, defaulting to 1. Focus order counts earlier sibling field elements.
            // Radios support choice behavior only with a plain values list, no "[" marker and no
            // symbol attributes.
            Rules = SourceFieldRules.Read(f),
            BindingId = SourceFieldBindings.Relation(f),
            NativePanel = (string?)f.Ancestors("panel").FirstOrDefault()?.Attribute("name"),
            BinaryButtons = type is "image" or "b64image"
                ? (string?)f.Attribute("buttons") ?? "add;del" : null,
            ImagePreviewWidth = type is "image" or "b64image"
                ? ImageDimension((string?)f.Attribute("image_width")) : null,
            ImagePreviewHeight = type is "image" or "b64image"
                ? ImageDimension((string?)f.Attribute("image_height")) : null,
            ImageAutoSize = type is "image" or "b64image"
                && bool.TryParse((string?)f.Attribute("autosize"), out var autoSize)
                ? autoSize : null,
            SpellCheck = bool.TryParse((string?)f.Attribute("spell"), out var spellCheck)
                ? spellCheck : null,
            CssSource = type == "base64" && SourceBinaryFields.Editor(rawType, type)
                && string.Equals((string?)f.Attribute("allow"), "css",
                    StringComparison.OrdinalIgnoreCase),
            SaveOnExit = (string?)f.Attribute("exception_to_edit") == "true"
                && rawType is "text" or "mediumtext" or "longtext"
                && (SourceScalarEditors.HtmlEditor(type)
                    || type is "text" or "mediumtext" or "longtext"
                        or "migrationFromBase64wysiwyg"),
            InitialFocus = f.Attribute("focuscontrol") is { } focusControl
                ? focusControl.Value == "true" : null,
            InitialFocusOrder = (string?)f.Attribute("focuscontrol") == "true"
                ? f.ElementsBeforeSelf("field").Count() : null,
            ImageStorageWidth = type == "image" && SourceBinaryFields.Blob(rawType)
                ? ImageDimension((string?)f.Attribute("img_width")) : null,
            ImageStorageHeight = type == "image" && SourceBinaryFields.Blob(rawType)
                ? ImageDimension((string?)f.Attribute("img_height")) : null,
            Checklist = SourceChecklists.Read(f),
            ChoiceColumns = int.TryParse((string?)f.Attribute("columns"), out var columns)
                ? Math.Clamp(columns, 1, 19) : 1,
            ChoiceBehaviorSupported = type != "radio"
                || (yesNoRadio && options.Length != 0
                    && !((string?)f.Attribute("values") ?? "").Contains('[')
                    && f.Attribute("symbols_support") is null
                    && f.Attribute("symbolfield") is null)
        };
        return field;
    }

    /// <summary>
    /// Parses digits only, with no sign, space or separators, and accepts 1 to 10,000: "640" gives
    /// 640, while "-5", " 5" and "0" give null.
    /// </summary>
    private static int? ImageDimension(string? text)
        => int.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            && value is > 0 and <= 10_000 ? value : null;

    /// <summary>
    /// Looks for a module script under the merged root, the script root and then the fallback root,
    /// returning the first existing path. When none exists it returns a candidate path: the script
    /// root's if that root is set, otherwise the first configured root's.
    /// </summary>
    internal string ResolveScript(string module, string relative)
    {
        // Both slash styles become the platform separator, so sources written with either resolve.
        relative = relative.Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar);
        string? fallback = null;
        foreach (var root in new[] { MergedRoot, ScriptRoot, FallbackScriptRoot })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            var allowedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(allowedRoot, module, relative));
            // A path that leaves the root, such as "..\..\x.pas", throws 422 "script_path" at
            // once, even if a later root would hold it; the prefix test ignores case.
            if (!full.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase))
                throw new ApiException(422, "script_path", "Skrypt wskazuje ścieżkę poza katalogiem modułów.");
            if (ModuleFiles.Exists(full)) return full;
            if (fallback is null || root == ScriptRoot) fallback = full;
        }
        // Preserve SVN legacy's APK user folder: its native form intentionally
        // reuses the network contact include list and export program. Prefer the
        // issuer's own folder above, and never alias the overlapping SQL folder.
        if (module == "02_dane_kontaktowe_apk_user"
            && relative.Equals("powiazania_list.pas", StringComparison.OrdinalIgnoreCase))
        {
            // The recursive call uses a different module name that does not match this branch, so
            // it cannot loop; its result is used only if the file exists there.
            var shared = ResolveScript("02_dane_kontaktowe", relative);
            if (ModuleFiles.Exists(shared)) return shared;
        }
        // With no root configured there is no candidate path, so ApiException 422 is thrown.
        return fallback ?? throw new ApiException(422, "script_path", "Nie skonfigurowano katalogu źródeł Pascal.");
    }
    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits and underscores; null, empty, longer or punctuated
    /// names fail, and a true result guarantees the value is not null.
    /// </summary>
    public static bool ValidIdentifier([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value) =>
        value is { Length: > 0 and <= 64 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    /// <summary>
    /// Walks a table's children in document order, yielding field elements and descending into
    /// panels and into fields of type category, whose nested fields follow the category itself; all
    /// other children and their contents are skipped.
    /// </summary>
    public static IEnumerable<XElement> PhysicalFields(XElement table)
    {
        foreach (var child in table.Elements())
        {
            if (child.Name == "field")
            {
                yield return child;
                if ((string?)child.Attribute("type") == "category")
                    foreach (var nested in PhysicalFields(child))
                        yield return nested;
            }
            else if (child.Name == "panel")
            {
                foreach (var nested in PhysicalFields(child))
                    yield return nested;
            }
        }
    }
}
