/*
 * Builds the column lists that the web client offers for a database table from each module's
 * menu.xml and config.xml under MergedModulesPath. Load scans the modules once per selected
 * program and groups list definitions by table. ReadMetadata fills the metadata caches that
 * Metadata and TableCaption read. PrepareTable and NavigationView attach per-module metadata from
 * SourceColumnMetadata to those views. Project then merges them with the table's physical column
 * names and always appends a table preview list. Every cache belongs to the current
 * SelectedProgramId, and UpdateScope, called under _gate, clears them all when it changes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Columns;

public sealed class ColumnCatalog
{
    private readonly IConfiguration configuration;
    /// <summary>
    /// The program selection the caches were built for; compared with the configured value on each
    /// scoped access.
    /// </summary>
    private string? _programId;
    private readonly SourceColumnMetadata _sourceMetadata;
    /// <summary>
    /// Table name to list views, built lazily by Load and reset to null on a scope change; keys
    /// compare case-insensitively.
    /// </summary>
    IReadOnlyDictionary<string, IReadOnlyList<ColumnView>>? _views;
    /// <summary>
    /// Guards scope changes and the lazy load; Monitor locks are reentrant, so Prepare can run
    /// inside PrepareTable's lock and TableCaption can run inside Load.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One metadata entry per table name, used when no module-specific variant applies;
    /// ReadMetadata lets a "default" variant overwrite an earlier non-default entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ColumnTableMetadata> _tables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Metadata keyed by module, table and idname variant, as read from table and view elements.
    /// </summary>
    private readonly ConcurrentDictionary<(string Module, string Table, string Variant), ColumnTableMetadata> _formTables = new();
    /// <summary>
    /// Modules whose config.xml EnsureModuleMetadata has already attempted in this scope.
    /// </summary>
    private readonly HashSet<string> _metadataModules = new(StringComparer.Ordinal);
    public ColumnCatalog(IConfiguration configuration) { this.configuration = configuration; _sourceMetadata = new(configuration); }
    /// <summary>
    /// A changed selection drops every cache so that views and metadata from another program's
    /// modules are not mixed in.
    /// </summary>
    private void UpdateScope()
    {
        var selected = configuration["SelectedProgramId"];
        if (_programId == selected) return;
        _programId = selected;
        _views = null;
        _tables.Clear();
        _formTables.Clear();
        _metadataModules.Clear();
    }
    internal void Prepare() { lock (_gate) { UpdateScope(); _views ??= Load(); } }
    internal long MetadataCompilations => _sourceMetadata.Compilations;
    /// <summary>
    /// Returns nothing unless the item allows both search and advanced search and names a table.
    /// </summary>
    internal IReadOnlyList<SourceRelationSearch> SearchRelations(NavigationItem item)
    {
        if (!item.SearchEnabled || !item.AdvancedSearch || item.Table is null) return [];
        var source = _sourceMetadata.Module(item.Module, false);
        var table = source.Get(item.Table, item.Variant);
        // With no exact match for the default variant, a table defined under exactly one variant
        // is used. Take(2) is enough to tell one match from several, and more than one match
        // leaves the result empty.
        if (table is null && item.Variant == "default")
        {
            var matches = source.Tables.Where(entry => entry.Key.Table == item.Table).Take(2).ToArray();
            if (matches.Length == 1) table = matches[0].Value;
        }
        return table?.Fields.Values.Select(field => field.RelationSearch).OfType<SourceRelationSearch>().ToArray() ?? [];
    }
    /// <summary>
    /// Rebuilds a single navigation list from the current XML element and requires it to query the
    /// given table, so a caller cannot pair a list with another table.
    /// </summary>
    internal SourceView NavigationView(ColumnNavigationOrigin origin, string table)
    {
        var element = new NavigationCatalog(configuration).CurrentElement(origin.Module, origin.Menu, origin.Item);
        EnsureModuleMetadata(origin.Module);
        // The caption fallbacks mirror the unique-name scheme in Load: uniquename, then the
        // dashboard identity, then "menu_item".
        var menu = (string?)element.Ancestors("menu").First().Attribute("caption") ?? origin.Menu;
        var moduleUnique = SourceDashboard.Identity(element);
        var itemCaption = (string?)element.Attribute("caption") ?? (moduleUnique is null ? null : (string?)element.Parent?.Attribute("caption")) ?? origin.Item;
        var view = ReadView(element, (string?)element.Attribute("uniquename") ?? moduleUnique ?? $"{menu}_{itemCaption}", $"{menu} > {itemCaption}", origin.Module)
            ?? throw new ApiException(400, "columns_origin_invalid", "Lista XML nie wskazuje wybranej tabeli.");
        // The comparison is ordinal, so a table name differing only in case is rejected.
        if (view.Table != table) throw new ApiException(400, "columns_origin_invalid", "Lista XML nie wskazuje wybranej tabeli.");
        var sourceMetadata = _sourceMetadata.Module(origin.Module, false);
        // Metadata falls back from the list's variant, to the module default, to the fallback
        // PrepareTable picks across modules.
        return view with { View = view.View with { TableMetadata = sourceMetadata.Get(table, view.View.SourceVariant) ?? sourceMetadata.Default(table) ?? PrepareTable(table).Fallback } };
    }
    internal IReadOnlyList<ColumnView> ForSource(SourceView source, IReadOnlyList<string> physical) => Project(source.Table, physical, [source.View], _ => source.Projected, source.View.TableMetadata, true);
    /// <summary>
    /// Settings columns use the 00_system module's metadata, with variant chosen by kind.
    /// </summary>
    internal IReadOnlyList<ColumnView> ForSettings(string table, IReadOnlyList<string> physical, string kind) => ForPreparedSettings(table, physical, kind, PrepareSettingsMetadata(table, kind));
    internal ColumnTableMetadata? PrepareSettingsMetadata(string table, string kind)
    {
        var metadata = _sourceMetadata.Module("00_system", false);
        // "users" reads variant podstawowe, "current-user" reads uzytkownik, any other kind reads
        // default, and then the table's default metadata is tried.
        return metadata.Get(table, kind == "users" ? "podstawowe" : kind == "current-user" ? "uzytkownik" : "default") ?? metadata.Default(table);
    }
    /// <summary>
    /// Builds one visible column per physical name at width 160, with positions 1..n in the given
    /// order and captions from metadata or the raw name.
    /// </summary>
    internal IReadOnlyList<ColumnView> ForPreparedSettings(string table, IReadOnlyList<string> physical, string kind, ColumnTableMetadata? metadata) => [new(LegacyColumnCodec.LocalName($"g5_settings_{kind}"), "Ustawienia",
        physical.Select((name, index) => new ColumnValue(name, FieldCaption(metadata, name), 160, index + 1, true)
        {
            Type = metadata?.Fields.GetValueOrDefault(name)?.Type,
            Searchable = metadata?.Fields.GetValueOrDefault(name)?.Searchable ?? true,
            ChooserCaption = FieldCaption(metadata, name),
            Options = metadata?.Fields.GetValueOrDefault(name)?.Options ?? []
        }).ToArray(), TableCaption(table))];
    /// <summary>
    /// Conditions from both the columns and the table metadata; a column already passed through
    /// Apply also carries its field's settings conditions.
    /// </summary>
    internal static IEnumerable<NavigationCondition> RequiredConditions(ColumnView view) => view.Columns.SelectMany(column => column.Conditions).Concat(RequiredConditions(view.TableMetadata));
    internal static IEnumerable<NavigationCondition> RequiredConditions(ColumnTableMetadata? metadata) => metadata is null
        ? []
        : metadata.Fields.Values.SelectMany(field => field.ColumnSettingsConditions).Concat(metadata.AdditionalFields?.Conditions ?? []);
    /// <summary>
    /// Reads the cached views under the lock but queries SourceColumnMetadata outside it. Modules
    /// are gathered from the views and from form tables naming this table, then deduplicated and
    /// sorted ordinally.
    /// </summary>
    internal PreparedViews PrepareTable(string table)
    {
        IReadOnlyList<ColumnView> views;
        string[] preparedModules;
        lock (_gate) {
            Prepare();
            views = _views!.GetValueOrDefault(table, []);
            preparedModules = views.Select(view => view.SourceModule).OfType<string>()
                .Concat(_formTables.Keys.Where(key => key.Table == table).Select(key => key.Module))
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        }
        var metadata = preparedModules.ToDictionary(module => module, module => _sourceMetadata.Module(module, false), StringComparer.Ordinal);
        // The fallback is the default metadata of the ordinally last module that has one; if no
        // module has one, the global view is used.
        var fallback = preparedModules.Select(module => metadata[module].Default(table)).LastOrDefault(value => value is not null) ?? _sourceMetadata.GlobalView(table);
        // A view with no source module, or with no metadata for its own variant, gets the shared
        // fallback.
        return new(table, views.Select(view => view with { TableMetadata = view.SourceModule is null ? fallback : metadata[view.SourceModule].Get(table, view.SourceVariant) ?? fallback }).ToArray(), fallback);
    }
    internal IReadOnlyList<ColumnView> ForTable(string table, IReadOnlyList<string> physical) => ForPrepared(PrepareTable(table), physical);
    internal IReadOnlyList<ColumnView> ForPrepared(PreparedViews prepared, IReadOnlyList<string> physical) => Project(prepared.Table, physical, prepared.Views, static view => view.Projected, prepared.Fallback, true);
    /// <summary>
    /// For each view, keeps the columns present physically or in the view's projection and appends
    /// the remaining physical columns hidden. Views with nothing visible are handled separately,
    /// and a table preview list is always added last.
    /// </summary>
    private IReadOnlyList<ColumnView> Project(string table, IReadOnlyList<string> physical, IReadOnlyList<ColumnView> source, Func<ColumnView, IReadOnlyList<string>> projection, ColumnTableMetadata? preparedFallback = null, bool metadataPrepared = false)
    {
        var result = new List<ColumnView>();
        foreach (var view in source) {
            // Views from PrepareTable or NavigationView already carry metadata; other views look
            // it up from the form-table caches.
            var metadata = metadataPrepared ? view.TableMetadata : Metadata(table, view.SourceModule, view.SourceVariant);
            var projected = projection(view);
            // Matching ignores case, and the kept column takes the physical spelling, which lets
            // the ordinal comparison below find it.
            var columns = view.Columns.Where(c => physical.Contains(c.Name, StringComparer.OrdinalIgnoreCase) || projected.Contains(c.Name, StringComparer.OrdinalIgnoreCase))
                .Select(c => c with {
                    Name = physical.FirstOrDefault(p => p.Equals(c.Name, StringComparison.OrdinalIgnoreCase)) ?? c.Name
                }).ToList();
            // Extra columns are numbered after the view's highest declared position: declared
            // positions 1, 2 and 5 give two extra physical columns positions 6 and 7.
            var lastPosition = view.Columns.Select(c => c.Position).DefaultIfEmpty(0).Max();
            columns.AddRange(physical.Where(p => !columns.Any(c => c.Name == p)).Select((p, i) => new ColumnValue(p, FieldCaption(metadata, p), 160, lastPosition + i + 1, false)));
            columns = columns.Select(Apply).ToList();
            // A view that matched columns but shows none is dropped. A view that matched no column
            // at all is replaced by all physical columns, visible, with a warning.
            if (columns.Any(c => c.Visible)) result.Add(view with { Columns = columns });
            else if (physical.Count > 0 && !view.Columns.Any(c => physical.Contains(c.Name, StringComparer.OrdinalIgnoreCase) || projected.Contains(c.Name, StringComparer.OrdinalIgnoreCase))) result.Add(view with { Columns = physical.Select((p, i) => Apply(new ColumnValue(p, FieldCaption(metadata, p), 160, i + 1, true))).ToArray(), Warnings = ["Kolumny tej listy wymagają obsługi złączeń lub obliczeń. Wyświetlono fizyczne pola tabeli źródłowej."] });

            // Merges field metadata into a column. Selectable and Configurable must hold in both,
            // Searchable comes from metadata only for columns without a source field name, and
            // conditions are concatenated.
            ColumnValue Apply(ColumnValue column)
            {
                var definition = metadata?.Fields.GetValueOrDefault(column.Name);
                return definition is null ? column : column with { Selectable = column.Selectable && definition.Selectable, Searchable = column.SourceName is null ? definition.Searchable : column.Searchable,
                    PageCaption = definition.PageCaption, Type = definition.Type, Options = definition.Options, ChooserCaption = FormatChooserCaption(definition.Caption, definition.PageCaption) ?? FormatChooserCaption(column.ChooserCaption, definition.PageCaption), Configurable = column.Configurable && definition.Configurable, Conditions = [.. column.Conditions, .. definition.ColumnSettingsConditions] };
            }
        }
        // Without prepared metadata, the preview uses the first view's module metadata for the
        // default variant, or the per-table entry.
        var fallback = metadataPrepared ? preparedFallback : Metadata(table, source.FirstOrDefault()?.SourceModule, "default");
        // The preview key g5_{table} is fixed per table, and its columns are all visible with
        // captions, types and flags taken from the fallback metadata.
        result.Add(new(LegacyColumnCodec.LocalName($"g5_{table}"), "Podgląd tabeli", physical.Select((p, i) => new ColumnValue(p, FieldCaption(fallback, p), 160, i + 1, true)
        {
            Selectable = fallback?.Fields.GetValueOrDefault(p)?.Selectable ?? true,
            Searchable = fallback?.Fields.GetValueOrDefault(p)?.Searchable ?? true,
            PageCaption = fallback?.Fields.GetValueOrDefault(p)?.PageCaption,
            Type = fallback?.Fields.GetValueOrDefault(p)?.Type,
            Options = fallback?.Fields.GetValueOrDefault(p)?.Options ?? [],
            ChooserCaption = fallback is null ? p : FormatChooserCaption(fallback.Fields.GetValueOrDefault(p)?.Caption, fallback.Fields.GetValueOrDefault(p)?.PageCaption),
            Configurable = fallback?.Fields.GetValueOrDefault(p)?.Configurable ?? true,
            Conditions = fallback?.Fields.GetValueOrDefault(p)?.ColumnSettingsConditions ?? []
        }).ToArray(), fallback?.Caption ?? TableCaption(table)) { TableMetadata = fallback });
        // Views sharing a key collapse to the first one, so the preview is kept only when no
        // earlier view used its key.
        return result.GroupBy(v => v.Key, StringComparer.Ordinal).Select(g => g.First()).ToArray();
    }
    /// <summary>
    /// Calls UpdateScope first, so a changed selection yields the bare table name until metadata is
    /// read again.
    /// </summary>
    private string TableCaption(string table) { lock (_gate) { UpdateScope(); return _tables.TryGetValue(table, out var definition) ? definition.Caption : table; } }
    private static string FieldCaption(ColumnTableMetadata? definition, string field) => definition?.Fields.GetValueOrDefault(field)?.Caption ?? field;
    /// <summary>
    /// Blank captions give null. ("Name ", "Main") gives "Main → Name", and ("Name", null) gives
    /// "Name".
    /// </summary>
    internal static string? FormatChooserCaption(string? caption, string? page) => string.IsNullOrWhiteSpace(caption) ? null : string.IsNullOrWhiteSpace(page) ? caption.Trim() : $"{page.Trim()} → {caption.Trim()}";
    /// <summary>
    /// A module-specific form table is tried for the exact variant and then for "default", and only
    /// then the per-table entry.
    /// </summary>
    private ColumnTableMetadata? Metadata(string table, string? module, string variant) => module is not null && (_formTables.TryGetValue((module, table, variant), out var form) || _formTables.TryGetValue((module, table, "default"), out form)) ? form : _tables.GetValueOrDefault(table);
    private void ReadMetadata(XDocument document, string module)
    {
        // Only table and view elements directly under tables or views are read; names that fail
        // identifier validation are skipped.
        foreach (var element in document.Descendants().Where(e => e.Name.LocalName is "table" or "view" && e.Parent?.Name.LocalName is "tables" or "views"))
        {
            var name = (string?)element.Attribute("name") ?? ""; if (!FormCatalog.ValidIdentifier(name)) continue;
            var variant = (string?)element.Attribute("idname") ?? "default";
            var definition = ColumnFormFields.Read(element);
            _formTables[(module, name, variant)] = definition;
            // A later "default" always replaces the per-table entry, while other variants only
            // fill a gap, so per-table lookups prefer the default definition.
            if (variant == "default" || !_tables.ContainsKey(name)) _tables[name] = definition;
        }
    }
    private void EnsureModuleMetadata(string module)
    {
        lock (_gate)
        {
            // The module is marked before reading, so a missing or unreadable config.xml is not
            // retried until the scope changes; unconfigured modules are ignored.
            UpdateScope(); if (!ProgramSelection.ConfiguredModule(configuration, module) || !_metadataModules.Add(module)) return;
            var path = Path.Combine(configuration["MergedModulesPath"] ?? "", module, "config.xml");
            if (!ModuleFiles.Exists(path)) return;
            // Read and parse failures leave the metadata as it was, and the caller then falls back
            // to other metadata.
            try { ReadMetadata(ModuleFiles.ReadXml(path), module); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException) { }
        }
    }
    private IReadOnlyDictionary<string, IReadOnlyList<ColumnView>> Load()
    {
        var modulesPath = configuration["MergedModulesPath"] ?? "";
        var result = new Dictionary<string, List<ColumnView>>(StringComparer.OrdinalIgnoreCase);
        // A missing modules directory yields an empty catalog rather than an error.
        if (!Directory.Exists(modulesPath)) return new Dictionary<string, IReadOnlyList<ColumnView>>();
        // Modules are visited in ordinal order, and menu.xml before config.xml, so later files win
        // where ReadMetadata overwrites entries.
        foreach (var directory in ProgramSelection.ModuleDirectories(configuration, modulesPath).Order(StringComparer.Ordinal)) foreach (var file in new[] { "menu.xml", "config.xml" })
        {
            var path = Path.Combine(directory, file); if (!ModuleFiles.Exists(path)) continue; try
            {
                // Metadata is read from every file, then navigation lists are collected from menu
                // items and the dashboard lists nested in them.
                var doc = ModuleFiles.ReadXml(path); ReadMetadata(doc, Path.GetFileName(directory));
                foreach (var menu in doc.Root?.Elements("menu") ?? [])
                    foreach (var item in menu.Descendants("item"))
                    {
                        AddView(item, (string?)item.Attribute("uniquename") ?? (string?)menu.Attribute("caption") + "_" + (string?)item.Attribute("caption"), (string?)menu.Attribute("caption") + " > " + (string?)item.Attribute("caption"), directory);
                        foreach (var list in SourceDashboard.Lists(item))
                            AddView(list, (string?)list.Attribute("uniquename") ?? SourceDashboard.Identity(list), (string?)menu.Attribute("caption") + " > " + ((string?)list.Parent?.Attribute("caption") ?? (string?)list.Attribute("caption") ?? ""), directory);
                    }
                foreach (var list in doc.Descendants("lists_tables").Elements("list"))
                {
                    var listCaption = (string?)list.Attribute("caption") ?? (string?)list.Attribute("name") ?? "";
                    if (listCaption.Length == 0) continue;
                    // A list with tab children yields one view per tab under the list's key; a
                    // list without tabs is read as a single view.
                    foreach (var item in list.Elements("tab").Any() ? list.Elements("tab") : [list])
                    {
                        var unique = (string?)list.Attribute("uniquename");
                        AddView(item, unique ?? "_" + listCaption, "Lista: " + listCaption, directory);
                        // Lists without uniquename are registered twice, under "_caption" and
                        // under "list_caption".
                        if (unique is null) AddView(item, "list_" + listCaption, "Lista API: " + listCaption, directory);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException) { }
        }
        // ModuleCaption is filled with the table's caption after all metadata has been read, since
        // earlier files cannot see captions declared later.
        return result.ToDictionary(p => p.Key, p => (IReadOnlyList<ColumnView>)p.Value.Select(v => v with { ModuleCaption = TableCaption(p.Key) }).ToArray(), StringComparer.OrdinalIgnoreCase);

        void AddView(XElement item, string unique, string caption, string directory)
        {
            var view = ReadView(item, unique, caption, Path.GetFileName(directory));
            if (view is null) return;
            if (!result.TryGetValue(view.Table, out var views)) result[view.Table] = views = new List<ColumnView>();
            views.Add(view.View);
        }
    }

    /// <summary>
    /// Returns null when the item's query names no valid table. Otherwise builds a ColumnView from
    /// the item's field elements, plus the output names that its compiled SQL projection provides.
    /// </summary>
    private static SourceView? ReadView(XElement item, string unique, string caption, string module)
    {
        var table = (string?)item.Element("query")?.Attribute("table") ?? "";
        if (!FormCatalog.ValidIdentifier(table)) return null;
        // A uniquename on the query element takes precedence over the name the caller derived.
        unique = (string?)item.Element("query")?.Attribute("uniquename") ?? unique;
        LegacyInvoiceListPlan? compound = null;
        // The legacy invoice plan is tried first and the navigation projection only when it does
        // not apply; an ApiException from either leaves no projection.
        try { compound = LegacyInvoiceListPlan.TryCreate(module, (string?)item.Parent?.Attribute("name") ?? "", item); }
        catch (ApiException) { }
        SourceNavigationProjection? compiled = null;
        if (compound is null) try { compiled = SourceNavigationProjection.Read(item); } catch (ApiException) { }
        var loadedOutputNames = compound?.Columns.Select(c => c.Name).ToArray() ?? compiled?.OutputNames.ToArray() ?? [];
        var projected = loadedOutputNames;
        var fields = new List<ColumnValue>();
        var position = 0;
        foreach (var field in item.Elements("field"))
        {
            // Position counts every field element, skipped ones included: fields a, b (skipped)
            // and c get positions 1 and 3.
            position++;
            var name = (string?)field.Attribute("name") ?? ""; var output = NavigationColumnIdentity.Output(table, name);
            // A field with its own sql attribute is kept only when the compiled projection outputs
            // it.
            if (!FormCatalog.ValidIdentifier(output) || (field.Attribute("sql") is not null && !projected.Contains(output, StringComparer.OrdinalIgnoreCase))) continue;
            // Only the first field with a given output name, ignoring case, is kept.
            if (fields.Any(c => c.Name.Equals(output, StringComparison.OrdinalIgnoreCase))) continue;
            var (width, min) = ColumnSizing.Read(field);
            var rawCaption = (string?)field.Attribute("caption");
            // Captions are capped at 500 characters, and a missing caption shows the output name
            // but leaves the chooser caption null.
            var boundedCaption = rawCaption is null ? null : rawCaption[..Math.Min(500, rawCaption.Length)];
            var displayCaption = rawCaption ?? output;
            // A hidden field stays selectable only when it is marked for column settings. Every
            // attribute whose name starts with "if" becomes a display condition.
            fields.Add(new(output, displayCaption[..Math.Min(500, displayCaption.Length)], ColumnSizing.DefaultWidth(field), position, SourceColumnPolicy.DefaultVisible(field), width, min) { SourceName = name, ChooserCaption = FormatChooserCaption(boundedCaption, null), Selectable = !ColumnFormFields.Hidden(field) || ColumnFormFields.IncludeInColumnSettings(field), Configurable = SourceColumnPolicy.Configurable(field),
                Searchable = SourceColumnPolicy.Searchable(field), MinWidth = ColumnSizing.ReadMinimum(field), Conditions = field.Attributes().Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal)).Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).ToArray() });
        }
        // The list's variant is the query's idname, or "default" when absent, and its module
        // caption is the nearest menu caption, or the module name.
        return new(table, new(LegacyColumnCodec.LocalName(unique), caption, fields, (string?)item.Ancestors("menu").FirstOrDefault()?.Attribute("caption") ?? module) { SourceModule = module, SourceVariant = (string?)item.Element("query")?.Attribute("idname") ?? "default", Projected = projected }, projected);
    }

    /// <summary>
    /// A parsed list together with its table and the output names its projection provides.
    /// </summary>
    internal sealed record SourceView(string Table, ColumnView View, IReadOnlyList<string> Projected);
    /// <summary>
    /// A table's views with metadata attached, plus the fallback metadata used for its preview
    /// list.
    /// </summary>
    internal sealed record PreparedViews(string Table, IReadOnlyList<ColumnView> Views, ColumnTableMetadata? Fallback);
}
