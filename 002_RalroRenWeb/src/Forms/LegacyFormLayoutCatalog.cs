/*
 * Turns one legacy XML form definition into a LegacyFormLayout: sections and pages, panels,
 * fields, child tables, actions, standard buttons, an optional vertical layout, and a list of
 * diagnostics. Get fetches the XmlForm from the wrapped FormCatalog, reads its configuration
 * document and calls Parse, which finds the table element for the requested name and variant and
 * runs a one-shot Builder over it. Build numbers every element in document order, then reads
 * sections first, because placement, conditions and visibility look up pages by name. After that
 * it reads content, planner objects, showtable anchors, actions and record menus, then adjusts
 * action names. Most problems are recorded as diagnostics and do not throw; only the size and
 * depth limits and a missing table or form element raise ApiException. Finished layouts may be
 * cached in a weak table keyed by the XmlForm instance.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

/// <summary>
/// Parses form definitions obtained from the captured FormCatalog; the constructor parameter is
/// reachable only through SourceCatalog.
/// </summary>
public sealed class LegacyFormLayoutCatalog(FormCatalog catalog)
{
    /// <summary>
    /// Static, so every catalog instance shares it. Keys are XmlForm instances compared by
    /// reference, and an entry lives only while its form object is reachable elsewhere. A different
    /// XmlForm object describing the same form misses the cache.
    /// </summary>
    private static readonly ConditionalWeakTable<XmlForm, LegacyFormLayout> VerifiedLayouts = new();

    internal FormCatalog SourceCatalog { get; } = catalog;

    /// <summary>
    /// Reads only the standard buttons for a table element. No Build runs, so elements are not
    /// numbered, sections are not read and no diagnostics are collected. A missing name becomes ""
    /// and a missing idname becomes "default", the same fallback Parse uses when it matches
    /// variants.
    /// </summary>
    internal static IReadOnlyList<LegacyStandardButton> StandardButtons(XElement table, string module)
        => new Builder(module, (string?)table.Attribute("name") ?? "",
            (string?)table.Attribute("idname") ?? "default", table,
            table.Element("form")).ReadStandardButtons();

    /// <summary>
    /// Looks up the XmlForm by module and key, then delegates to Get(XmlForm). The catalog lookup
    /// is timed separately from the layout build.
    /// </summary>
    public LegacyFormLayout Get(string module, string key)
    {
        using var xml = Diagnostics.OperationTrace.Measure("layout.form-definition");
        var form = SourceCatalog.Get(module, key);
        // Ends the lookup timing before the nested Get starts its own measurements. If
        // SourceCatalog.Get throws, this line is skipped and the using declaration still disposes
        // the measurement.
        xml.Dispose();
        return Get(form);
    }

    /// <summary>
    /// Returns a cached layout when caching is allowed. Otherwise it reads and parses the form's
    /// document and stores the result only if the document contains no wdb:show_table onclick
    /// handler.
    /// </summary>
    internal LegacyFormLayout Get(XmlForm form)
    {
        // Caching needs all three conditions: the catalog buffers layouts, the form buffers its
        // window, and the form has no RuntimeSource. A runtime-supplied source can differ between
        // calls for the same XmlForm object.
        var cacheable = SourceCatalog.BuffersFormLayouts && form.BufferWindow &&
                        form.RuntimeSource == null;
        if (cacheable && VerifiedLayouts.TryGetValue(form, out var cached)) return cached;
        using var read = Diagnostics.OperationTrace.Measure("layout.source-view");
        // Only this read is timed as "layout.source-view"; the explicit Dispose below closes that
        // timing before parsing begins.
        var document = SourceCatalog.ReadFormConfig(form);
        read.Dispose();
        using var parse = Diagnostics.OperationTrace.Measure("layout.parse");
        var layout = Parse(document, form.Module, form.Table, form.Variant);
        // Looks for any element whose onclick, after leading whitespace is removed, starts with
        // wdb:show_table( in any letter case. A single match keeps this layout out of the cache,
        // so the form is rebuilt on every call.
        var hasGuardedLookup = document.Descendants().Any(node =>
            (node.Attribute("onclick")?.Value.TrimStart()
                .StartsWith("wdb:show_table(", StringComparison.OrdinalIgnoreCase) ?? false));
        // GetValue keeps an entry that is already stored. If another call cached a layout for the
        // same form first, that instance is returned and the one just parsed is dropped.
        return !cacheable || hasGuardedLookup
            ? layout
            : VerifiedLayouts.GetValue(form, _ => layout);
    }

    /// <summary>
    /// First narrows the document with LegacyVerticalSources.View for the table and variant. It
    /// then takes the first table element under any tables element whose name equals tableName and
    /// whose idname (default "default") equals variant. No matching table gives 404 unknown_form,
    /// and a table without a form child gives 422 layout_form_missing.
    /// </summary>
    public static LegacyFormLayout Parse(XDocument document, string module, string tableName, string variant)
    {
        document = LegacyVerticalSources.View(document, tableName, variant);
        var table = document.Descendants("tables").Elements("table")
                        .FirstOrDefault(t => (string?)t.Attribute("name") == tableName &&
                            ((string?)t.Attribute("idname") ?? "default") == variant)
                    ?? throw new Database.ApiException(404, "unknown_form", "Nie znaleziono formularza w XML.");
        var form = table.Element("form") ??
                   throw new Database.ApiException(422, "layout_form_missing",
                       "Definicja XML nie zawiera układu formularza.");
        var builder = new Builder(module, tableName, variant, table, form);
        return builder.Build();
    }

    /// <summary>
    /// Single-use accumulator for one table element. Build fills the lists in a fixed sequence and
    /// later steps read what earlier steps stored, so the private Read methods must not be
    /// reordered or called twice.
    /// </summary>
    private sealed class Builder
    {
        private readonly List<LegacyFormSection> _sections = [];
        private readonly List<LegacyFormPanel> _panels = [];
        private readonly List<LegacyFormLayoutField> _fields = [];
        private readonly List<LegacyFormShowTable> _showTables = [];
        private readonly List<LegacyFormLayoutAction> _actions = [];
        private readonly List<LegacyLayoutDiagnostic> _diagnostics = [];
        /// <summary>
        /// Maps each element under the table, the table included, to its document-order index;
        /// Order reads it and returns 0 for any element that was not numbered.
        /// </summary>
        private readonly Dictionary<XElement, int> _order = [];
        /// <summary>
        /// Page name to every (section, page) pair that uses it, compared ordinally and
        /// case-sensitively. One entry makes a target resolvable; two or more make it ambiguous.
        /// Pages without a name are never added.
        /// </summary>
        private readonly Dictionary<string, List<(LegacyFormSection Section, LegacyFormPage Page)>> _pages =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Set at the start of ReadSections. ConditionSources uses it, so Conditions and Hidden can
        /// only run after that assignment.
        /// </summary>
        private ILookup<string, XElement> _targetPages = null!;
        /// <summary>
        /// Filled on first need in ReadField, and only for fields whose editor starts with
        /// #symbols#, so the numbering lookup runs at most once per build.
        /// </summary>
        private IReadOnlySet<string>? _numberingFields;
        private string _module;
        private string _tableName;
        private string _variant;
        private XElement _table;
        private XElement _form;

        public Builder(string module, string tableName, string variant, XElement table, XElement form)
        {
            _module = module;
            _tableName = tableName;
            _variant = variant;
            _table = table;
            _form = form;
        }

        public LegacyFormLayout Build()
        {
            // Taking 10001 elements is enough to detect more than 10000 without walking a larger
            // tree. The depth check counts ancestors up to 65, so an element with 65 or more
            // ancestors, counting those above the table, rejects the whole form with 422.
            var elements = _table.DescendantsAndSelf().Take(10001).ToArray();
            if (elements.Length > 10000 || elements.Any(e => e.Ancestors().Take(65).Count() > 64))
                throw new Database.ApiException(422, "layout_limit", "Układ formularza przekracza obsługiwany rozmiar.");
            // The table gets index 0 and descendants follow document order; for example, its third
            // descendant gets 3.
            for (var i = 0; i < elements.Length; i++) _order[elements[i]] = i;
            // Sections must come first. Placement, Resolve, Conditions and Hidden all depend on
            // _sections, _pages and _targetPages.
            ReadSections();
            // Starts at the table element. Only panels, category fields and source-popup elements
            // are descended into, so fields nested under other elements are not visited here.
            ReadContent(_table, null);
            // Planner objects outside showtable, query, list, print and export are converted to
            // showtable elements. The object is passed as origin, so identity, order, placement
            // and visibility come from the object in the document.
            foreach (var show in _table.Descendants("object")
                         .Where(element => Attr(element, "type") == "planner" &&
                             !element.Ancestors().Any(parent => parent.Name.LocalName is
                                 "showtable" or "query" or "list" or "print" or "export")))
            {
                var child = SourcePlanner.ShowTable(show, _tableName, _variant);
                if (child != null) ReadShowTable(child, show);
            }
            // Runs after both _fields and _showTables are complete, because each anchor pairs one
            // field with one child table.
            ApplyShowTableAnchors();
            // ReadActions skips planner objects already turned into embedded showtables, so it has
            // to follow the planner loop above.
            ReadActions();
            ReadRecordMenus();
            _actions.AddRange(SourceTableSelect.Actions(_showTables));
            // Runs last among the action steps so that table-select actions take part in the
            // duplicate-name check.
            QualifyPageObjectNames();
            // Resolves section targets only for their diagnostics; the returned placement is
            // discarded.
            foreach (var section in _sections.Where(s => s.Target != null))
                Resolve(section.Target, section.SourceIdentity);
            // The layout key is "table:variant". The caption falls back from the form to the table
            // to the table name. Diagnostics are passed through Distinct, so repeats that compare
            // equal are kept once.
            return new LegacyFormLayout(_module, _tableName + ":" + _variant, _tableName, _variant,
                Identity(_form), Attr(_form, "caption") ?? Attr(_table, "caption") ?? _tableName,
                Attributes(_form), _sections.ToArray(), _panels.ToArray(), _fields.ToArray(), _showTables.ToArray(),
                _actions.ToArray(), _diagnostics.Distinct().ToArray())
            {
                StandardButtons = ReadStandardButtons(),
                OptionsButton = ReadOptionsButton(),
                PrintTemplates = LegacyFormPrintTemplates.Read(_table, _module),
                PrintTemplatesRequired = _table.Elements("print").Any(),
                Vertical = ReadVertical()
            };
        }

        /// <summary>
        /// Moves a child table to sit after a field whose aftershowtable attribute names it,
        /// compared trimmed and case-insensitively. The move needs an unambiguous pair: exactly one
        /// non-planner, non-popup-group table with that name, and exactly one field naming it.
        /// </summary>
        private void ApplyShowTableAnchors()
        {
            var candidates = _fields
                .Where(field => !string.IsNullOrWhiteSpace(field.Attributes.GetValueOrDefault("aftershowtable")))
                .ToLookup(field => field.Attributes["aftershowtable"].Trim(), StringComparer.OrdinalIgnoreCase);
            // With no anchoring fields there is nothing to move.
            if (candidates.Count == 0) return;
            var tables = _showTables
                .Where(source => !source.EmbeddedPlanner && !source.Attributes.ContainsKey("_g5_popup_group"))
                .ToLookup(source => source.Name, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < _showTables.Count; i++)
            {
                var source = _showTables[i];
                if (source.EmbeddedPlanner || source.Attributes.ContainsKey("_g5_popup_group") ||
                    tables[source.Name].Count() != 1) continue;
                var matches = candidates[source.Name].Take(2).ToArray();
                // Take(2) is enough to tell one match from several. A field that has a target but
                // no resolved page is skipped, because its page is unknown.
                if (matches is not [var field] || field.Target != null &&
                    field.PageIdentity == null) continue;
                // The table keeps its own conditions, but drops "visible" conditions inherited
                // from its old page when it moves to a different page. It gains the field's
                // inherited conditions and the field's own non-visual ones, but not the field's
                // own visible, show or forcevisible settings.
                var conditions = source.Conditions
                    .Where(condition => source.PageIdentity == field.PageIdentity ||
                        condition.SourceIdentity != source.PageIdentity ||
                        condition.Attribute != "visible")
                    .Concat(field.Conditions.Where(condition =>
                        condition.SourceIdentity != field.SourceIdentity || !Visual(condition)))
                    .Distinct()
                    .ToArray();
                // Records are replaced in place with with-expressions. Hidden is recomputed from
                // the merged list: any visible or show condition whose value is "false", ignoring
                // case.
                _showTables[i] = source with
                {
                    AfterFieldIdentity = field.SourceIdentity, SectionIdentity = field.SectionIdentity,
                    SectionName = field.SectionName, PageIdentity = field.PageIdentity, PageName = field.PageName,
                    Hidden = conditions.Any(condition => condition.Attribute is
                        "visible" or "show" && condition.Value.Equals("false", StringComparison.OrdinalIgnoreCase)),
                    Conditions = conditions
                };
            }
        }

        /// <summary>
        /// Builds the four standard buttons in a fixed order: ok, save, cancel, print. A buttons
        /// element with no button children makes the default token list empty; otherwise the
        /// defaults are saveclose, save, cancel and print. Each default is then filtered by the
        /// form's buttons attribute through SourceButtonPolicy.
        /// </summary>
        public IReadOnlyList<LegacyStandardButton> ReadStandardButtons()
        {
            var buttonSection = _form.Element("buttons");
            var selected = SourceButtonPolicy.Tokens(
                (string?)_form.Attribute("buttons"),
                buttonSection != null && !buttonSection.Elements("button").Any()
                    ? []
                    : ["saveclose", "save", "cancel", "print"]);
            return
            [
                ..new[]
                {
                    ("ok", "saveclose", "btnOK", "Zapisz i zamknij"),
                    ("save", "save", "btnZapisz", "Zapisz"),
                    ("cancel", "cancel", "btnAnuluj", "Anuluj"),
                    ("print", "print", "btnDrukuj", "Drukuj")
                }.Select(item =>
                {
                    // Uses the last button in the form's buttons element whose name, or id when
                    // name is missing, matches case-insensitively. Failing that, it uses the last
                    // navi_buttons button whose id matches. When several match, the later
                    // definition wins.
                    var button = buttonSection?.Elements("button").LastOrDefault(button =>
                                     string.Equals(Attr(button, "name") ?? Attr(button, "id"), item.Item1,
                                         StringComparison.OrdinalIgnoreCase)) ??
                                 _form.Element("navi_buttons")?.Elements("button").LastOrDefault(button =>
                                     string.Equals(Attr(button, "id"), item.Item1, StringComparison.OrdinalIgnoreCase));
                    // Hidden when the policy disallows the token or the matched button has
                    // visible="false", ignoring case.
                    var hidden = !SourceButtonPolicy.Allows(selected, item.Item1) ||
                        (string?)button?.Attribute("visible") is { } visible &&
                        visible.Equals("false", StringComparison.OrdinalIgnoreCase);
                    // The print button is also hidden when the form's print attribute, or the
                    // table's when the form has none, is "false". A form value of "true" overrides
                    // a table value of "false".
                    if (item.Item1 == "print" && ((string?)_form.Attribute("print") ??
                            (string?)_table.Attribute("print")) is { } print &&
                        print.Equals("false", StringComparison.OrdinalIgnoreCase))
                        hidden = true;
                    return new LegacyStandardButton(
                        item.Item1,
                        item.Item3,
                        Attr(button, "caption") ?? item.Item4,
                        hidden,
                        !string.Equals(Attr(button, "enabled"), "false", StringComparison.OrdinalIgnoreCase),
                        Conditions(button ?? _form))
                    {
                        // Defaults: ok is 140 wide and the others 110; height is 30; left
                        // positions are fixed at 350, 235, 120 and 5. An unparsable width or
                        // height falls back to the same defaults.
                        Width = button is null ? item.Item1 is "ok" ? 140 : 110 :
                            Integer(button, "width") ?? (item.Item1 is "ok" ? 140 : 110),
                        Height = button is null ? 30 : Integer(button, "height") ?? 30,
                        Left = item.Item1 switch { "ok" => 350, "save" => 235, "cancel" => 120, _ => 5 },
                        Shortcut = Attr(button, "shortcut")
                    };
                })
            ];
        }

        /// <summary>
        /// Returns null unless a navi_buttons button has an id of exactly "option". It is visible
        /// unless visible is "false" and enabled unless enabled is "false", both trimmed and
        /// compared ignoring case.
        /// </summary>
        private LegacyStandardButton? ReadOptionsButton()
        {
            var button = _form.Element("navi_buttons")?.Elements("button")
                .LastOrDefault(button => Attr(button, "id") == "option");
            return button == null
                ? null
                : new LegacyStandardButton(
                    "option", "", Attr(button, "caption") ?? "Opcje formularza",
                    Attr(button, "visible")?.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) ?? false,
                    Attr(button, "enabled")?.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) != true,
                    Conditions(button));
        }

        /// <summary>
        /// Reads the form's direct section elements and their pages into _sections and _pages. It
        /// reports page names used in more than one section, form events that do not map to a
        /// supported action, and form children that have no reader here.
        /// </summary>
        private void ReadSections()
        {
            // Includes pages with no name under the "" key. ConditionSources follows a target only
            // when exactly one page has that name.
            _targetPages = _form.Elements("section").Elements("page")
                .ToLookup(page => Attr(page, "name") ?? "", StringComparer.Ordinal);
            foreach (var element in _form.Elements("section"))
            {
                var sectionIdentity = Identity(element);
                var pages = element.Elements("page").Select(page => new LegacyFormPage(
                    Identity(page), sectionIdentity, Attr(page, "name") ?? "",
                    Attr(page, "caption") ?? Attr(page, "name") ?? "", Order(page), Hidden(page),
                    Attributes(page), Conditions(page))).ToArray();
                var section = new LegacyFormSection(
                    sectionIdentity, Attr(element, "name") ?? "", Attr(element, "caption") ?? Attr(element, "name") ?? "",
                    Order(element), Target(element), Attr(element, "pagestyle") ?? "top",
                    Integer(element, "width"), Integer(element, "height"), Hidden(element),
                    Attributes(element), Conditions(element), pages);
                _sections.Add(section);
                // Unnamed pages stay in their section but cannot be targeted by name.
                foreach (var page in pages.Where(p => p.Name.Length != 0))
                {
                    if (!_pages.TryGetValue(page.Name, out var known))
                        _pages[page.Name] = known = [];
                    known.Add((section, page));
                }
            }
            // The ambiguity diagnostic is attached to the first page found with the name.
            foreach (var duplicate in _pages.Where(p => p.Value.Count > 1))
                Diagnostic("layout_ambiguous_page",
                    $"Nazwa strony {duplicate.Key} występuje w kilku sekcjach; target wymaga jednoznacznego adaptera.",
                    duplicate.Value[0].Page.SourceIdentity);
            foreach (var events in _form.Elements("events").Elements())
            {
                // An event element's declared action comes first. Without one, a generic event
                // element yields "" and any other element's local name is used as the action; the
                // result is lowercased and trimmed before the support check.
                var action = SourceFormXmlEvents.DeclaredAction(events) ?? (events.Name == "event"
                    ? "" : events.Name.LocalName);
                if (!SourceFormXmlEvents.SupportedAction(action.Trim().ToLowerInvariant()))
                    Diagnostic("layout_form_event_unrouted",
                        "Zdarzenie formularza nie wskazuje obsługiwanej akcji XML.", Identity(events));
            }
            // Lists form children that no reader handles. A button child counts as handled only
            // when its name is a valid identifier; with any other name it is reported.
            foreach (var other in _form.Elements().Where(e => e.Name != "section" && e.Name != "script" &&
                                                             e.Name != "buttons" && e.Name != "navi_buttons" &&
                                                             e.Name != "vertical" && e.Name != "events" &&
                                                             (e.Name != "button" ||
                                                              !FormCatalog.ValidIdentifier(Attr(e, "name")))))
                Diagnostic("layout_form_element_unsupported",
                    $"Element układu {other.Name.LocalName} wymaga adaptera.", Identity(other));
        }

        /// <summary>
        /// Builds the optional vertical layout from a form's single vertical element and binds
        /// every collected control to one of its pages. With none it returns null; with several it
        /// returns an empty layout carrying one diagnostic.
        /// </summary>
        private LegacyVerticalLayout? ReadVertical()
        {
            var sources = _form.Elements("vertical").ToArray();
            if (sources.Length == 0) return null;
            var diagnostics = new List<LegacyLayoutDiagnostic>();
            if (sources.Length != 1)
                return new LegacyVerticalLayout([], [],
                [
                    new("layout_vertical_ambiguous", "Formularz zawiera kilka definicji nowego układu.",
                        Identity(_form))
                ]);
            var sections = sources[0].Elements("section").Select(element =>
            {
                var id = Identity(element);
                // Flags col values outside 1–12, and also non-numeric ones. For example, col="0"
                // is out of range, and col="x" parses to null while the attribute exists. Both
                // produce the same diagnostic, and the section is still built.
                if (Integer(element, "col") is not ((>= 1 and <= 12) or null) ||
                    (Attr(element, "col") != null && Integer(element, "col") == null))
                    diagnostics.Add(new LegacyLayoutDiagnostic("layout_vertical_columns",
                        "Liczba kolumn nowego układu musi mieścić się w zakresie 1–12.", id));
                return new LegacyFormSection(id, Attr(element, "name") ?? "", Attr(element, "caption") ?? "",
                    Order(element), null, "top", null, null, Hidden(element), Attributes(element),
                    Conditions(element), element.Elements("page").Select(page => new LegacyFormPage(
                        Identity(page), id, Attr(page, "name") ?? "", Attr(page, "caption") ?? Attr(page, "name") ?? "",
                        Order(page), Hidden(page), Attributes(page), Conditions(page))).ToArray());
            }).ToArray();
            // Groups vertical pages by exact name. An empty name or a name used more than once is
            // reported, with the diagnostic attached to the first page of the group.
            var pages = sections.SelectMany(section => section.Pages).GroupBy(page => page.Name, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            foreach (var duplicate in pages.Where(pair => pair.Value.Length != 1 || pair.Key.Length == 0))
                diagnostics.Add(new("layout_vertical_page_ambiguous",
                    "Nowy układ zawiera pustą lub powtórzoną nazwę strony.", duplicate.Value[0].SourceIdentity));
            // Identity is a positional path, so each numbered element has its own key and
            // ToDictionary sees no duplicates.
            var sourceNodes = _order.Keys.ToDictionary(Identity, element => element, StringComparer.Ordinal);
            // Collects panels, fields, child tables and every action except xml-table-button as
            // one uniform list of identity, old page and parent.
            var controls = _panels.Select(panel => new { panel.SourceIdentity, panel.PageIdentity, panel.ParentIdentity })
                .Concat(_fields.Select(field => new
                {
                    field.SourceIdentity, field.PageIdentity, ParentIdentity = field.PanelIdentity
                }))
                .Concat(_showTables.Select(child => new
                {
                    child.SourceIdentity, child.PageIdentity, ParentIdentity = (string?)null
                }))
                .Concat(_actions.Where(action => action.Kind != "xml-table-button")
                    .Select(action => new
                    {
                        action.SourceIdentity, action.PageIdentity, ParentIdentity = (string?)null
                    }));
            var bindings = controls.Select(control =>
            {
                var source = sourceNodes[control.SourceIdentity];
                // An explicit vertical_target on the control or any ancestor below the table wins,
                // and the nearest non-blank value is used.
                var configuredTarget = source.AncestorsAndSelf()
                    .TakeWhile(parent => !ReferenceEquals(parent, _table))
                    .Select(parent => Attr(parent, "vertical_target"))
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                var sourcePage = _sections.SelectMany(section => section.Pages)
                    .FirstOrDefault(page => page.SourceIdentity == control.PageIdentity);
                // Without an explicit target, a control moves to the vertical page that has the
                // same name as its legacy page. For example, a field on legacy page "main" binds
                // to vertical page "main" when that page exists; otherwise its target is null.
                var target = configuredTarget ?? (sourcePage != null && pages.ContainsKey(sourcePage.Name)
                    ? sourcePage.Name : null);
                var grouped = target == null ? null : pages.GetValueOrDefault(target);
                // Only an explicit target is checked. It must name exactly one vertical page, so a
                // missing, empty or duplicated page produces a diagnostic, but the binding still
                // records the target name.
                if (configuredTarget != null && grouped is not [_])
                    diagnostics.Add(new("layout_vertical_target_missing",
                        "vertical_target nie wskazuje jednej strony nowego układu: " + configuredTarget,
                        control.SourceIdentity));
                return new LegacyVerticalBinding(control.SourceIdentity,
                    grouped is [_] ? grouped[0].SourceIdentity : null, control.PageIdentity,
                    control.ParentIdentity, target);
            }).ToArray();
            return new LegacyVerticalLayout(sections, bindings, diagnostics.Distinct().ToArray());
        }

        /// <summary>
        /// Walks the children of one element. Panels and category fields become panel entries and
        /// their contents are read with them as parent. Plain fields and showtables are read
        /// directly, and source-popup elements are looked through without adding a level.
        /// </summary>
        private void ReadContent(XElement parent, string? panelIdentity)
        {
            foreach (var child in parent.Elements())
            {
                if (child.Name == "panel" || child.Name == "field" && Attr(child, "type") == "category")
                {
                    var placement = Placement(child);
                    var identity = Identity(child);
                    // The lock attribute decides when it exists, and only "true" locks. Otherwise
                    // locked="t" or "true" locks. Category fields are never locked.
                    _panels.Add(new LegacyFormPanel(
                        identity, panelIdentity, child.Name == "panel" ? "panel" : "category",
                        Attr(child, "name") ?? "", Attr(child, "caption") ?? "", Order(child),
                        placement.Target, placement.SectionIdentity, placement.SectionName,
                        placement.PageIdentity, placement.PageName, Hidden(child),
                        Attributes(child), Conditions(child)) { Locked = child.Name == "panel" &&
                            (Attr(child, "lock") is { } lockValue ? lockValue == "true" :
                                Attr(child, "locked") is "t" or "true") });
                    ReadContent(child, identity);
                }
                else if (child.Name == "field")
                    ReadField(child, panelIdentity);
                else if (child.Name == "showtable")
                    ReadShowTable(child);
                else if (child.Name == "source-popup")
                    ReadContent(child, panelIdentity);
            }
        }

        /// <summary>
        /// Adds one field entry for an element, unless it is a name-only vertical_more companion
        /// folded into its owner or its editor resolves to a button. It also decides whether the
        /// field is physical and supported and reports it when it is not.
        /// </summary>
        private void ReadField(XElement field, string? panelIdentity)
        {
            // Compares names exactly, so all siblings that lack a name group together.
            var sameName = field.Parent!.Elements("field")
                .Where(node => Attr(node, "name") == Attr(field, "name")).ToArray();
            var visibleSameName = sameName.Where(node => !NativeOwner(node)).ToArray();
            // The owner is the first same-named sibling, provided it is the only one that is not a
            // NativeOwner companion. For example, a regular field x followed by two name-only x
            // fields with vertical_more: the regular one owns, and the two companions are skipped.
            var owner = visibleSameName.Length == 1 && ReferenceEquals(visibleSameName[0], sameName[0]);
            if (NativeOwner(field) && owner) return;
            var identity = Identity(field);
            var name = Attr(field, "name") ?? "";
            var type = Attr(field, "type") ?? "text";
            // The editor comes from mtype, falling back to type. It passes through lookup, managed
            // and rich-text canonicalisation in that order, so later steps see the earlier step's
            // result.
            var editor = SourceScalarEditors.CanonicalRichText(SourceScalarEditors.CanonicalManaged(
                SourceLookupEditors.Canonical(Attr(field, "mtype") ?? type)));
            // Fields resolving to a button editor produce no field entry. ReadActions separately
            // picks up field elements whose mtype or type is button.
            if (editor == "button") return;
            var placement = Placement(field);
            // Physical means a valid identifier name, a non-presentational type and no sql
            // attribute. Anything else is reported as non-physical and is never supported.
            var physical = FormCatalog.ValidIdentifier(name) &&
                type is not ("label" or "button" or "showtable" or "image" or "space") &&
                field.Attribute("sql") == null;
            // The option-list check runs only for the owning physical element whose type and
            // editor form a scalar option control.
            var optionPicker = physical && owner &&
                SourceOptionEditors.ScalarControl(type, editor) &&
                LegacyFieldOptionsService.ParseField(_table, field, _module, _variant, false, false).Supported;
            // Supported means physical, plus one of: a known scalar editor, a supported checklist,
            // an option picker, a #symbols# editor on a numbering field, or type empty with a
            // label or biglabel editor. Binary editors that require a codec are excluded, and so
            // are option children carrying a table attribute unless the field is an option picker.
            var supported = physical && ((EditorSupported(type, editor) ||
                SourceChecklists.Read(field) is { Supported: true } || optionPicker ||
                editor.StartsWith("#symbols#", StringComparison.OrdinalIgnoreCase) &&
                (_numberingFields ??= SourceRecordNumbering.LayoutFields(_module, _table)).Contains(name)) ||
                    type is "empty" && editor is "label" or "biglabel") &&
                (!SourceBinaryFields.Editor(type, editor) || !SourceBinaryFields.RequiresCodec(field)) &&
                (optionPicker || field.Elements("option").All(option => option.Attribute("table") == null));
            var attributes = Attributes(field);
            // Companion vertical_more values overwrite one another in document order, so the owner
            // keeps the last companion's value.
            if (owner)
                foreach (var more in sameName.Where(NativeOwner))
                    attributes["vertical_more"] = Attr(more, "vertical_more");
            // Fields with a managed editor are marked hidden even when no visible attribute hides
            // them.
            _fields.Add(new LegacyFormLayoutField(
                name, identity, Order(field), panelIdentity,
                placement.Target, placement.SectionIdentity, placement.SectionName,
                placement.PageIdentity, placement.PageName, type, editor,
                SourceScalarEditors.Managed(editor) || Hidden(field),
                supported, attributes, Conditions(field)));
            if (!physical) Diagnostic("layout_nonphysical_field",
                $"Pole {name} jest elementem prezentacji lub polem obliczanym; wymaga osobnego adaptera.", identity);
            else if (!supported) Diagnostic("layout_editor_adapter_required",
                $"Edytor pola {name} ({editor}) wymaga adaptera danych lub funkcji starego hosta.", identity);
        }

        /// <summary>
        /// Builds one child table entry. The child query is normalised, a parent link and relation
        /// kind are chosen from a sequence of rules where later rules may override earlier ones,
        /// and the result is stored with its columns. origin is the planner object when the element
        /// was produced by SourcePlanner.
        /// </summary>
        private void ReadShowTable(XElement element, XElement? origin = null)
        {
            // Binds diagnostic context to this showtable for the duration of the call, so
            // diagnostics raised by nested readers can refer to it.
            using var context = Diagnostics.XmlDiagnosticContext.Bind(element, _module, null,
                Attr(element, "name"), Attr(element, "biglabel") ?? Attr(element, "caption"), null);
            // A converted planner element is not part of the document, so placement, identity,
            // order, visibility and conditions come from the original object.
            var placementSource = origin ?? element;
            var placement = Placement(placementSource);
            var query = element.Element("query");
            IReadOnlyDictionary<string, string> raw = new Dictionary<string, string>(StringComparer.Ordinal);
            // Without a query child, raw stays empty and most relation rules below cannot match.
            if (query != null)
            {
                var attributes = Attributes(query);
                // TryAdd keeps a pominoddzialy value already present on the query; the showtable's
                // value is used only as a fallback.
                if (Attr(element, "pominoddzialy") is { } omitted)
                    attributes.TryAdd("pominoddzialy", omitted);
                SourceReservationDraft.Normalize(_module, _tableName, _variant,
                    Attr(element, "enabled_nosave"), attributes);
                raw = SourceShowTableRelation.Normalize(attributes);
            }
            // Branch-table checks run only when the query names a branch table. A failure becomes
            // a source_branch_mapping diagnostic and does not abort the layout.
            if (raw.ContainsKey("tableoddzial"))
                try
                {
                    if (SourceBranchFilter.MissingTable(raw) is { } missing)
                        Diagnostic("source_branch_mapping",
                            SourceBranchFilter.MissingTableMessage(missing), Identity(placementSource));
                }
                catch (Database.ApiException exception)
                {
                    Diagnostic("source_branch_mapping", exception.Message, Identity(placementSource));
                }
            var id = Identity(placementSource);
            // Columns of a converted planner get synthetic ids such as id/planner-field[0] and
            // their index as order, because their elements have no document position.
            var columns = element.Elements("field")
                .Select((field, index) => new LegacyFormShowTableColumn(
                    origin == null ? Identity(field) : $"{id}/planner-field[{index}]",
                    Attr(field, "name") ?? "",
                    Attr(field, "caption") ?? Attr(field, "name") ?? "",
                    origin == null ? Order(field) : index,
                    Attr(field, "type") ?? "text", Attr(field, "mtype") ?? Attr(field, "type") ?? "text",
                    Attributes(field))).ToArray();
            // A projection is read only when the query's table attribute is a valid identifier. It
            // can rewrite raw into a joined query before any relation rule runs.
            var projection = FormCatalog.ValidIdentifier(raw.GetValueOrDefault("table", ""))
                ? SourceShowProjection.Read(raw["table"], raw, columns, true) : null;
            if (projection != null) raw = projection.JoinedQuery(raw);
            if (SourceInvoiceProductRows.Declaration(_module, Attr(element, "name"), _tableName, raw))
                raw = SourceInvoiceProductRows.IncludeDisplayFields(raw, columns);
            var where = raw.GetValueOrDefault("where", "");
            LegacyParentLink? mappedLink = null;
            var relation = "unmapped";
            var childTable = query == null ? null : Attr(query, "table");
            // For the user cart on dk_sprzedaz_pr, the where clause is wrapped and extended. For
            // example, "a=1" becomes "(a=1) AND IFNULL(dk_sprzedaz_pr.idr,0)<=0". The local where
            // is updated too, so later rules see the extended clause.
            if (SourceOperationalForms.UserCart(_module, _tableName + ":" + _variant) &&
                childTable == "dk_sprzedaz_pr")
                raw = new Dictionary<string, string>(raw)
                    { ["where"] = where = "(" + where + ") AND IFNULL(dk_sprzedaz_pr.idr,0)<=0" };
            // The plan is built after the cart rewrite so its joined and read-only queries include
            // the added filter.
            var plan = new SourceChildQueryPlan(_tableName, raw, columns);
            // Whitespace is removed before comparing, so "dk_faktury_pr.id_dokumentu = :id:" also
            // matches. One purchase variant is excluded. The draft parent key is set only when the
            // query default contains id_dokumentu=$:relid: as one of its semicolon-separated
            // entries.
            if (_tableName == "dk_faktury" && childTable == "dk_faktury_pr" &&
                Compact(where) == "dk_faktury_pr.id_dokumentu=:id:" &&
                (_module != "04_faktury" || _variant != "idzakupowa" ||
                 Attr(query, "idname") != "zakup"))
            {
                var defaults = Compact(Attr(query, "default")).Split([';'],
                    StringSplitOptions.RemoveEmptyEntries);
                var draft = defaults.Contains("id_dokumentu=$:relid:", StringComparer.Ordinal)
                    ? "$:relid:" : null;
                mappedLink = new LegacyParentLink(_tableName, "id", childTable, "id_dokumentu",
                    ":id:", draft);
                relation = "invoice-lines";
            }
            else if (_tableName == "dk_smel" && childTable == "dk_smel_pr" &&
                     Compact(where) == "dk_smel_pr.id_rel=:id:")
            {
                mappedLink = new LegacyParentLink(_tableName, "id", childTable, "id_rel", ":id:", null);
                relation = "communication-closures";
            }
            else if (query != null && !raw.ContainsKey("query") &&
                     !raw.ContainsKey("groupby") && !raw.ContainsKey("having") &&
                     SourceChildRelation.TryLink(_tableName, childTable, where) is { } sourceLink)
            {
                mappedLink = sourceLink;
                relation = "source-records";
            }
            // Falls back to a context link; when the relation supplies an automatic child field,
            // it replaces the link's ChildField.
            if (mappedLink is null && query != null && !raw.ContainsKey("query") &&
                !raw.ContainsKey("groupby") && !raw.ContainsKey("having") &&
                SourceContextRelation.TryLink(_tableName, childTable, where) is { } contextLink)
            {
                var field = SourceShowTableRelation.AutoRelationField(raw, childTable!);
                mappedLink = field is null ? contextLink
                    : contextLink with { ChildField = field };
                relation = "source-context";
            }
            // A joined plan is used only if no earlier rule found a link.
            if (mappedLink is null && query != null &&
                plan.Joined is { } joinedRecords)
            {
                mappedLink = joinedRecords;
                relation = "source-query";
            }
            // Reservation document lists switch to the joined plan even when a link was already
            // found.
            if (SourceReservationDocument.List(_module, _tableName, Attr(element, "name"), raw) &&
                plan.Joined is { } embeddedCount)
            {
                mappedLink = embeddedCount;
                relation = "source-query";
            }
            // Record or context links whose query has leftjoin keys, quoted context, or login or
            // branch placeholders switch to the joined plan when one exists. If there is no joined
            // plan, leftjoin keys or quoted context make the table unmapped; placeholders alone
            // keep the link. Keys like leftjoin, leftjoin2 or dynamicleftjoin3 match the pattern.
            if (relation is "source-records" or "source-context" &&
                (raw.Keys.Any(key => Regex.IsMatch(key, @"^(?:dynamic)?leftjoin[0-9]*$")) ||
                    SourceShowTableRelation.HasQuotedContext(where) ||
                    Regex.IsMatch(where, @":login_id:|:oddzial_id:|%idu%|%idod%")) &&
                plan.Joined is { } joinedProjection)
            {
                mappedLink = joinedProjection;
                relation = "source-query";
            }
            else if (relation is "source-records" or "source-context" &&
                     (SourceShowTableRelation.HasQuotedContext(where) ||
                      raw.Keys.Any(key => Regex.IsMatch(key,
                          @"^(?:dynamic)?leftjoin[0-9]*$"))))
            {
                mappedLink = null;
                relation = "unmapped";
            }
            // A record or context link without its own query switches to the joined plan when the
            // query has leftjoin keys and an image column is qualified by a different table than
            // the child.
            if (relation is "source-records" or "source-context" &&
                mappedLink?.Query == null && query != null &&
                raw.Keys.Any(key => key.StartsWith("leftjoin", StringComparison.Ordinal)) &&
                element.Elements("field").Any(field =>
                    Attr(field, "mtype") == "image" && (Attr(field, "name") ?? "").Contains('.') &&
                    !(Attr(field, "name") ?? "").StartsWith(childTable + ".", StringComparison.Ordinal)) &&
                plan.Joined is { } joinedImage)
            {
                mappedLink = joinedImage;
                relation = "source-query";
            }
            // Auto-summed record or context tables with leftjoin keys also switch to the joined
            // plan.
            if (relation is "source-records" or "source-context" &&
                raw.ContainsKey("showautosum") &&
                raw.Keys.Any(key => key.StartsWith("leftjoin", StringComparison.Ordinal)) &&
                plan.Joined is { } joinedTotal)
            {
                mappedLink = joinedTotal;
                relation = "source-query";
            }
            // Falls back to read-only rows. An enabled_nosave table without a query key reports
            // why the joined plan was refused.
            if (mappedLink is null && plan.ReadOnly is { } draftRows)
            {
                mappedLink = draftRows;
                relation = "source-read";
                if (Attr(element, "enabled_nosave") is { Length: > 0 } Save &&
                    !raw.ContainsKey("query"))
                {
                    if (plan.JoinedRefusal is { } refusal)
                        Diagnostic("layout_draft_owner_unsupported", refusal, id);
                }
                // A named draft buffer, meaning enabled_nosave set to a valid identifier other
                // than the reserved values, needs a query key. The list key must be id or
                // child.id. Navigation and draft scope failures become diagnostics, and in that
                // case the plain read-only link stays.
                var draft = Attr(element, "enabled_nosave")?.Trim().ToLowerInvariant();
                if (draft is not (null or "" or "@" or "true" or "false") &&
                    FormCatalog.ValidIdentifier(draft) &&
                    FormCatalog.ValidIdentifier(childTable) && raw.ContainsKey("query"))
                    try
                    {
                        var key = raw.GetValueOrDefault("fieldid", "id").Trim();
                        if (key.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                            key.Equals(childTable + ".id", StringComparison.OrdinalIgnoreCase))
                        {
                            var navigation = Navigation.SourceRawNavigation
                                .Read(childTable, childTable + ".id", raw);
                            Navigation.SourceRawDraftScope.Require(draftRows.ReadQuery.Sql,
                                childTable, draft);
                            mappedLink = draftRows with
                            {
                                ChildField = draft,
                                DraftRead = navigation
                            };
                        }
                        else Diagnostic("layout_draft_owner_unsupported",
                            "Bufor SELECT z fieldid=" + key +
                            " wymaga powiązania klucza listy z fizycznym rekordem.", id);
                    }
                    catch (Database.ApiException exception)
                    {
                        Diagnostic("layout_draft_owner_unsupported", exception.Message, id);
                    }
            }
            // NBP currency history is tried only when nothing else linked.
            if (mappedLink is null &&
                NbpCurrencyHistory.TryLink(_tableName, raw, columns) is { } nbpHistory)
            {
                mappedLink = nbpHistory;
                relation = "nbp-history";
            }
            // Soft-delete child tables of these two parent/child pairs lose any link. They
            // therefore also receive the unmapped diagnostic at the end of this method.
            if (SourceShowTableRelation.SoftDelete(raw) && (_tableName, childTable) is
                    ("dk_faktury", "dk_faktury_pr") or ("dk_smel", "dk_smel_pr"))
            {
                mappedLink = null;
                relation = "unmapped";
                Diagnostic("child_trash_special_adapter",
                    "Ta podtabela wymaga osobnej obsługi usuwania do kosza.", id);
            }
            IReadOnlyList<LegacyLayoutCondition> conditions = Conditions(placementSource);
            // This one warehouse child table gets an extra iftableexists condition on its child
            // table, with the showtable's identity as source.
            if (_tableName == "dk_magazyn" && childTable == "dk_magazyn_pow" &&
                Attr(element, "name") == "showtable3")
                conditions = [.. conditions,
                    new LegacyLayoutCondition("iftableexists", childTable, id, false)];
            // Keeps a clone of the source element. For read-only relations that have a projection,
            // the projection is read again in non-joined mode.
            _showTables.Add(new LegacyFormShowTable(
                id, Attr(element, "name") ?? "", Attr(element, "biglabel") ?? Attr(element, "caption") ?? "",
                Order(placementSource), placement.Target, placement.SectionIdentity, placement.SectionName,
                placement.PageIdentity, placement.PageName, Hidden(placementSource),
                Attributes(element), conditions, raw, mappedLink, relation, columns)
            {
                Source = Modules.XmlSourceLocations.Clone(element),
                EmbeddedPlanner = origin != null,
                ImportSupport = SourceTableImport.Read(element, _module),
                ShowProjection = relation == "source-read" && projection != null
                    ? SourceShowProjection.Read(childTable, raw, columns, false) : projection,
                Rules = Navigation.NavigationRules.Read(element, raw.GetValueOrDefault("table"))
            });
            if (relation is "unmapped")
                Diagnostic("layout_showtable_unmapped", "Tabela podrzędna wymaga obsługi źródłowego powiązania lub zapytania.", id);
        }

        /// <summary>
        /// Adds an action for every button, item, object or button-typed field under the table,
        /// except those inside showtable, query, list, print or export, those in table-level
        /// buttons or menu elements, and picker menu items. It then renames toolbar buttons whose
        /// names clash with field buttons.
        /// </summary>
        private void ReadActions()
        {
            foreach (var element in _table.Descendants().Where(e =>
                         (e.Name == "button" || e.Name == "item" || e.Name == "object" ||
                          e.Name == "field" && (Attr(e, "mtype") ?? Attr(e, "type")) == "button") &&
                         !e.Ancestors().TakeWhile(parent => !ReferenceEquals(parent, _table))
                             .Any(parent => parent.Name.LocalName is
                                     "showtable" or "query" or "list" or "print" or "export" ||
                                 parent.Name == "buttons" && parent.Parent == _table ||
                                 parent.Name == "menu" && parent.Parent == _table) &&
                         !PickerMenuItem(e)))
            {
                var placement = Placement(element);
                // Objects take their type as kind, or "object" when untyped. The checks below can
                // replace it with xml-button, xml-button-item or xml-field-button, and the
                // field-button check is applied last.
                var baseKind = element.Name == "object" ? Attr(element, "type") ?? "object" : element.Name.LocalName;
                var formButton = element.Name == "button" && element.Parent?.Name == "buttons" &&
                    element.Parent.Parent == _form && SourceXmlButtons.IsCustom(Attributes(element));
                var formButtonItem = element.Name == "item" && element.Parent?.Name == "button" &&
                    element.Parent.Parent?.Name == "buttons" &&
                    element.Parent.Parent.Parent == _form &&
                    SourceXmlButtons.IsCustom(Attributes(element.Parent));
                if (formButton) baseKind = "xml-button";
                if (formButtonItem) baseKind = "xml-button-item";
                var fieldButtonName = SourceXmlButtons.FieldButtonName(element);
                var fieldButton = FormCatalog.ValidIdentifier(fieldButtonName);
                if (fieldButton) baseKind = "xml-field-button";
                var id = Identity(element);
                // Planner objects already added as embedded showtables share their identity and
                // are not added again as actions.
                if (baseKind == "planner" && _showTables.Any(source =>
                        source.EmbeddedPlanner && source.SourceIdentity == id)) continue;
                var attributes = new Dictionary<string, string>(Attributes(element));
                var command = Attr(element, "onclick");
                var commandAction = formButton || formButtonItem || fieldButton
                    ? SourceObjectCommands.Kind(command, attributes) : null;
                var pickerDiagnostic = fieldButton && commandAction == "picker"
                    ? SourceFieldPicker.ButtonDiagnostic(element, _table) : null;
                // For planner commands the target name is what follows the first nine characters
                // of the trimmed command, up to the first '#'. The button counts as working only
                // when an embedded planner with that name exists.
                var plannerTarget = commandAction == "planner"
                    ? command!.Trim().Substring(9).Split('#', 2)[0] : null;
                var plannerExists = plannerTarget != null && _showTables.Any(source =>
                    source.EmbeddedPlanner && source.Name == plannerTarget);
                if (plannerTarget != null && !plannerExists)
                    pickerDiagnostic = "Przycisk wskazuje obiekt planera „" + plannerTarget +
                        "”, którego brakuje w tym formularzu.";
                // An explorator previews a directory only for a local path, or when its path
                // refers to a field present in this form; otherwise the reason is stored as the
                // command diagnostic.
                var directoryPath = baseKind is "explorator" ? Attr(element, "path") ?? "" : "";
                var directoryField = SourceDirectoryPreview.Field(directoryPath);
                var directoryPreview = baseKind == "explorator" &&
                    (SourceDirectoryPreview.LocalPath(directoryPath) ||
                     directoryField != null && _fields.Any(field => field.Name == directoryField));
                if (baseKind == "explorator" && !directoryPreview)
                    pickerDiagnostic = directoryField != null
                        ? "Katalog wskazuje pole „" + directoryField + "”, którego brakuje w formularzu."
                        : "Podgląd katalogu wymaga ścieżki lokalnej lub pola z formularza.";
                var mediaSupported = Attachments.LegacyMediaObject.Supported(baseKind, attributes);
                // Executable when any rule holds. Built-in or option navi buttons qualify when
                // they have no command and no children. So do supported media, image, template,
                // line, directory, groups and users-list objects, and addons or reports without a
                // foreign category. Custom form and field buttons qualify when their handler or
                // command kind is supported and they have a command or blank text.
                var executable = element.Name == "button" && element.Parent?.Name == "navi_buttons" &&
                                   element.Parent.Parent == _form &&
                                   (SourceXmlButtons.IsBuiltin(attributes) ||
                                    Attr(element, "id") == "option") && command == null &&
                                   !element.HasElements ||
                                 mediaSupported ||
                                 directoryPreview ||
                                 SourceFormImages.Supports(baseKind, attributes) ||
                                 baseKind is "templates" or "line" ||
                                 baseKind is "addons" or "reports" &&
                                    (Attr(element, "category") is null ||
                                        Attr(element, "category") == _tableName) ||
                                 (formButton || formButtonItem || fieldButton) &&
                                    (SourceXmlButtons.HandlerSupported(command) ||
                                     commandAction is "envelope" or "browser" or "open" or
                                         "values" or "list" ||
                                     plannerExists ||
                                     fieldButton &&
                                        commandAction == "picker" && pickerDiagnostic == null) &&
                                 (command != null || string.IsNullOrWhiteSpace(element.Value)) ||
                                 baseKind == "groups" && SourceGroups.SupportedMode(
                                        Attr(element, "groupssupport") ?? Attr(element, "groupsupport") ?? "true",
                                        _tableName) &&
                                    (Attr(element, "category") is null ||
                                        Attr(element, "category") == _tableName) ||
                                 baseKind == "userslist" &&
                                    SourceUsersList.Read(_table, attributes) != null;
                if (formButtonItem) attributes["$button"] = Attr(element.Parent, "name") ?? "";
                // Field buttons record their container: "cp" plus the nearest panel's name,
                // otherwise "sb" plus the page name, otherwise "".
                if (fieldButton) attributes["$parent"] = element.Ancestors()
                    .FirstOrDefault(e => e.Name == "panel") is { } panel
                        ? "cp" + Attr(panel, "name")
                        : placement.PageName is { } pageName ? "sb" + pageName : "";
                var hidden = Hidden(element) || baseKind == "addons" && Attr(element, "manage") == "false";
                _actions.Add(new LegacyFormLayoutAction(
                    id, baseKind, fieldButton ? fieldButtonName : Attr(element, "name") ?? Attr(element, "id") ?? "",
                    Attr(element, "caption") ?? "", Order(element), command,
                    placement.SectionIdentity, placement.SectionName, placement.PageIdentity, placement.PageName,
                    hidden, executable, attributes, Conditions(element))
                { Source = element, CommandDiagnostic = pickerDiagnostic });
                // Non-executable built-in buttons inside a buttons element are kept as actions
                // without a diagnostic; every other non-executable element is reported.
                if (!executable)
                {
                    if (element.Name == "button" && element.Parent?.Name == "buttons" &&
                        SourceXmlButtons.IsBuiltin(attributes)) continue;
                    Diagnostic(baseKind is "explorator"
                            ? "directory_preview_definition" : "layout_action_adapter_required",
                        $"Element {baseKind} ({Attr(element, "caption") ?? Attr(element, "name") ?? ""}). " +
                        (pickerDiagnostic ?? "Katalog układu nie wykonuje tego elementu."), id);
                }
            }
            // A toolbar button named like a field button, ignoring case, is renamed with a
            // pnlBtnLeft_ prefix. Its items are repointed by exact $button match. For example,
            // toolbar "notes" becomes "pnlBtnLeft_notes" when a field button "notes" exists.
            var fieldNames = _actions.Where(action => action.Kind == "xml-field-button")
                .Select(action => action.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Iterates a snapshot because entries in _actions are replaced during the loop.
            var toolbars = _actions.ToArray();
            foreach (var toolbar in toolbars.Where(action =>
                         action.Kind == "xml-button" && fieldNames.Contains(action.Name)))
            {
                var newName = "pnlBtnLeft_" + toolbar.Name;
                _actions[_actions.IndexOf(toolbar)] = toolbar with { Name = newName };
                foreach (var item in _actions.Where(action =>
                             action.Kind == "xml-button-item" &&
                             action.Attributes.GetValueOrDefault("$button") == toolbar.Name).ToArray())
                    _actions[_actions.IndexOf(item)] = item with
                    {
                        Attributes = new Dictionary<string, string>(item.Attributes) { ["$button"] = newName }
                    };
            }
        }

        /// <summary>
        /// Renames same-named page objects so each gets a unique name. This happens only when every
        /// duplicate is a supported xml-field-button from an object directly on a page, uses a
        /// browser, open, values or envelope command, and sits on a different page. Any other
        /// duplicate group is left unchanged.
        /// </summary>
        private void QualifyPageObjectNames()
        {
            // Groups by name ignoring case, keeping each action's list index so replacements land
            // in place.
            var repeated = _actions
                .Select((action, index) => (action, index))
                .Where(item => item.action.Kind is
                    "xml-button" or "xml-field-button" or "xml-table-button")
                .ToLookup(item => item.action.Name, StringComparer.OrdinalIgnoreCase);
            var occupied = repeated.Select(group => group.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var duplicates in repeated.Where(group => group.Count() > 1))
            {
                var items = duplicates.ToArray();
                if (items.Any(item => item.action is not
                    {
                        Kind: "xml-field-button", Supported: true,
                        PageIdentity: not null,
                        Source.Name.LocalName: "object",
                        Source.Parent.Name.LocalName: "page"
                    }))
                    continue;
                if (items.Any(item =>
                {
                    var kind = SourceObjectCommands.Kind(
                        item.action.Handler, item.action.Attributes);
                    return kind is not ("browser" or "open" or "values" or "envelope");
                })) continue;
                if (items.Select(item => item.action.PageIdentity).Distinct(StringComparer.Ordinal).Count() != items.Length)
                    continue;
                // Each new name is __xml_page_ plus the first 24 hex digits of the SHA-256 of the
                // action's UTF-8 source identity, so the same element always gets the same name.
                var candidates = items.Select(item =>
                    "__xml_page_" + Convert.ToHexString(
                        SHA256.HashData(Encoding.UTF8.GetBytes(item.action.SourceIdentity)))[..24]).ToArray();
                // A group is skipped if any new name is already taken or two new names coincide.
                // Accepted names are added to occupied, so later groups avoid them.
                if (candidates.Any(occupied.Contains) ||
                    candidates.Distinct(StringComparer.Ordinal).Count() != items.Length) continue;
                for (var i = 0; i < items.Length; i++)
                {
                    var (action, index) = items[i];
                    _actions[index] = action with { Name = candidates[i] };
                    occupied.Add(candidates[i]);
                }
            }
        }

        /// <summary>
        /// True for an item whose nearest menu sits inside a button object whose onclick is
        /// #SHOW_TABLE#, trimmed and compared ignoring case. ReadActions skips such items.
        /// </summary>
        private static bool PickerMenuItem(XElement element) =>
            element.Name == "item" &&
            element.Ancestors("menu").FirstOrDefault()?.Ancestors("object").FirstOrDefault()
                is { } owner &&
            Attr(owner, "type") == "button" &&
            string.Equals(Attr(owner, "onclick")?.Trim(), "#SHOW_TABLE#",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each table-level menu with a valid name becomes an xml-button named popupOpcje_ plus the
        /// menu name, and its leaf items become xml-button-item actions. A menu without a valid
        /// name is reported and skipped.
        /// </summary>
        private void ReadRecordMenus()
        {
            foreach (var menu in _table.Elements("menu"))
            {
                var name = Attr(menu, "name");
                if (!FormCatalog.ValidIdentifier(name))
                {
                    Diagnostic("layout_record_menu_name", "Menu rekordu wymaga jednoznacznej nazwy XML.",
                        Identity(menu));
                    continue;
                }
                var folderName = "popupOpcje_" + name;
                ReadRecordMenu(menu, "xml-button", [], folderName);
                ReadRecordMenuItems(menu, [], folderName);
            }
        }

        /// <summary>
        /// A page of a form section found on the element or an ancestor gives a direct placement.
        /// Otherwise the nearest target attribute up to the table is resolved. If there is no
        /// target, anything except a showtable goes to the first visible page of the first visible
        /// section by order; if none exists, the placement is all null.
        /// </summary>
        private PlacementInfo Placement(XElement element)
        {
            if (element.AncestorsAndSelf().FirstOrDefault(e => e.Name == "page" &&
                                                              e.Parent?.Name == "section" &&
                                                              e.Ancestors().Contains(_form)) is
                {
                    } page && page.Parent is { } section)
                return new PlacementInfo(Target(element), Identity(section), Attr(section, "name"), Identity(page),
                    Attr(page, "name"));
            var pageName = element.AncestorsAndSelf().TakeWhile(e => !ReferenceEquals(e, _table))
                .Select(Target).FirstOrDefault(t => t != null);
            if (pageName == null &&
                element.Name != "showtable" && _sections.OrderBy(section => section.Order)
                    .FirstOrDefault(section => !section.Hidden) is { } firstSection &&
                firstSection.Pages.OrderBy(page => page.Order).FirstOrDefault(page => !page.Hidden) is { } firstPage)
                return new(null, firstSection.SourceIdentity, firstSection.Name, firstPage.SourceIdentity,
                    firstPage.Name);
            return Resolve(pageName, Identity(element));
        }

        /// <summary>
        /// A target naming exactly one page gives its section and page. A missing or ambiguous
        /// target is reported against identity and returns a placement that keeps only the target.
        /// A null target returns all nulls without a diagnostic.
        /// </summary>
        private PlacementInfo Resolve(string? target, string identity)
        {
            if (target == null) return new PlacementInfo(null, null, null, null, null);
            if (_pages.TryGetValue(target, out var pages) && pages.Count == 1)
            {
                var page = pages[0];
                return new PlacementInfo(target, page.Section.SourceIdentity, page.Section.Name,
                    page.Page.SourceIdentity, page.Page.Name);
            }
            Diagnostic(pages == null ? "layout_target_missing" : "layout_target_ambiguous",
                pages == null
                    ? $"Target {target} nie wskazuje strony w źródłowym układzie."
                    : $"Target {target} wskazuje kilka stron; nie wybrano przypadkowej sekcji.", identity);
            return new PlacementInfo(target, null, null, null, null);
        }

        /// <summary>
        /// Collects condition attributes from the element, its ancestors up to the table and any
        /// pages reached through targets, ordered from the outermost element. Table-level
        /// iftablenotexists(t) attributes are left out. Conditions from other elements are marked
        /// as inherited.
        /// </summary>
        private IReadOnlyList<LegacyLayoutCondition> Conditions(XElement element)
        {
            var conditions = new List<LegacyLayoutCondition>();
            foreach (var source in ConditionSources(element))
                foreach (var condition in source.Attributes().Where(a => IsCondition(a.Name.LocalName) &&
                                                                         (source != _table ||
                                                                          a.Name.LocalName is
                                                                              not ("iftablenotexists" or "iftablenotexist"))))
                {
                    conditions.Add(new LegacyLayoutCondition(
                        Navigation.NavigationConditions.SourceConditionName(condition.Name.LocalName),
                        condition.Value, Identity(source), !ReferenceEquals(source, element)));
                    // Only visible, show and forcevisible are evaluated here. Every other
                    // condition adds a diagnostic each time it occurs, and the final Distinct
                    // collapses the repeats.
                    if (condition.Name.LocalName is not ("visible" or "show" or "forcevisible"))
                        Diagnostic("layout_condition_adapter_required",
                            $"Warunek {condition.Name.LocalName} jest zachowany; wymaga oceny przez adapter środowiska.", Identity(source));
                }
            return conditions;
        }

        private static bool IsCondition(string name) =>
            Navigation.NavigationConditions.IsSourceCondition(name) ||
            name is "visible" or "show" or "forcevisible";

        /// <summary>
        /// Returns the chain from the table down to the element. Its nearest target is then
        /// followed to a uniquely named form page, and that page's chain is appended, table first.
        /// Following continues from the copied page's own target until a target is missing or
        /// ambiguous or a page repeats.
        /// </summary>
        private IEnumerable<XElement> ConditionSources(XElement element)
        {
            var results = element.AncestorsAndSelf().TakeWhile(e => !ReferenceEquals(e, _table.Parent))
                .Reverse().ToList();
            var inheritedTarget = element.AncestorsAndSelf().TakeWhile(e => !ReferenceEquals(e, _table))
                .Select(Target).FirstOrDefault(t => t != null);
            if (inheritedTarget == null) return results;

            var seen = new HashSet<XElement>();
            // seen stops target cycles. For example, pages p1 and p2 targeting each other add each
            // chain once and then stop.
            while (inheritedTarget != null &&
                   _targetPages[inheritedTarget].Take(2).ToArray() is [var copiedPage] &&
                   seen.Add(copiedPage))
            {
                var copiedAttributes = copiedPage.AncestorsAndSelf()
                    .TakeWhile(e => !ReferenceEquals(e, _table.Parent))
                    .ToArray();
                results.AddRange(copiedAttributes.AsEnumerable().Reverse());
                inheritedTarget = copiedAttributes.TakeWhile(e => !ReferenceEquals(e, _table))
                    .Select(Target).FirstOrDefault(t => t != null);
            }
            // Distinct drops the table and any other repeated element, keeping the first
            // occurrence. For example, a field targeting page p2 gives table, its own ancestors,
            // itself, then form, section and p2.
            return results.Distinct();
        }

        /// <summary>
        /// Hidden when any condition source, including pages reached through targets, has visible
        /// or show equal to "false", ignoring case.
        /// </summary>
        private bool Hidden(XElement element) =>
            ConditionSources(element).Any(e =>
                string.Equals(Attr(e, "visible"), "false", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Attr(e, "show"), "false", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Scalar editors handled directly. Password editors count only on varchar, text, longtext
        /// or editbox types, and a varchar or editbox editor counts when it equals its type.
        /// </summary>
        private static bool EditorSupported(string type, string editor) =>
            SourceNativeFieldActions.ScalarEditor(type, editor) ||
                SourceScalarEditors.Managed(editor) || SourceScalarEditors.Supports(type, editor) ||
                (editor is "varchar" or "decimal" or "email" or "phone" or "float" or "radio" or "nip"
                    or "int" or "text" or "html" or "date" or "longtext" or "currency" or "datetime"
                    or "checkbox" or "combobox" or "add_time" or "mediumtext" or "radiogroup"
                    or "modyf_time" or "double" or "checkboxthree" or "modyf_idusers" or "add_idusers") ||
                (editor == type && type is "varchar" or "editbox") ||
                (editor == "password" && type is "varchar" or "text" or "longtext" or "editbox");
        /// <summary>
        /// An empty target attribute counts as no target.
        /// </summary>
        private static string? Target(XElement element) => Attr(element, "target") is { Length: > 0 } value ? value : null;
        private static string? Attr(XElement? element, string name) => (string?)element?.Attribute(name);
        /// <summary>
        /// Parses invariant integers; a missing or non-numeric value yields null.
        /// </summary>
        private static int? Integer(XElement element, string name) =>
            int.TryParse(Attr(element, name), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var result) ? result : null;
        /// <summary>
        /// Drops every whitespace character, so SQL fragments compare regardless of spacing.
        /// </summary>
        private static string Compact(string? value) => new(
            (value ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        /// <summary>
        /// Keys use XName.ToString, so a namespaced attribute appears with its namespace in braces.
        /// The dictionary is new on each call and is safe to modify.
        /// </summary>
        private static Dictionary<string, string> Attributes(XElement element) =>
            element.Attributes().ToDictionary(a => a.Name.ToString(), a => a.Value, StringComparer.Ordinal);
        /// <summary>
        /// Elements outside the numbered table, such as planner-generated showtables, get 0.
        /// </summary>
        private int Order(XElement element) => _order.GetValueOrDefault(element);
        private void Diagnostic(string code, string message, string identity) =>
            _diagnostics.Add(new LegacyLayoutDiagnostic(code, message, identity));
        /// <summary>
        /// Builds a stable path from the table down: each step is the local name plus a 1-based
        /// index among preceding siblings with the same name. For example, module m, table t,
        /// variant default gives m/t:default/table[1]/form[1]/section[2]/page[1].
        /// </summary>
        private string Identity(XElement element)
        {
            var parts = element.AncestorsAndSelf().TakeWhile(e => !ReferenceEquals(e, _table.Parent)).Reverse()
                .Select(e => e.Name.LocalName + "[" + (e.ElementsBeforeSelf(e.Name).Count() + 1)
                    .ToString(CultureInfo.InvariantCulture) + "]");
            return _module + "/" + _tableName + ":" + _variant + "/" + string.Join('/', parts);
        }

        /// <summary>
        /// The three visibility attributes; every other condition needs an environment adapter.
        /// </summary>
        internal static bool Visual(LegacyLayoutCondition condition) =>
            condition.Attribute is "visible" or "show" or "forcevisible";

        /// <summary>
        /// A companion field carries only name and vertical_more attributes and has no child
        /// elements; ReadField merges it into its owner.
        /// </summary>
        private static bool NativeOwner(XElement node) => node.Name == "field" &&
            node.Attribute("vertical_more") != null &&
            !node.HasElements && node.Attributes().All(attribute =>
                attribute.Name.LocalName is "name" or "vertical_more");

        private sealed record PlacementInfo(string? Target, string? SectionIdentity, string? SectionName,
            string? PageIdentity, string? PageName);

        /// <summary>
        /// Adds one record-menu action with the $record-menu marker, using code in preference to
        /// onclick. Items store their folder in $button and the captions of their enclosing
        /// submenus as a JSON array in $menu-path. Here print commands also count as executable,
        /// and no page placement is set.
        /// </summary>
        private void ReadRecordMenu(XElement source, string kind, IReadOnlyList<string> path, string folderName)
        {
            var code = Attr(source, "code") ?? Attr(source, "onclick");
            var attributes = Attributes(source);
            attributes["$record-menu"] = "true";
            if (kind == "xml-button-item")
            {
                attributes["$button"] = folderName;
                attributes["$menu-path"] = JsonSerializer.Serialize(path);
            }
            var executable = SourceXmlButtons.HandlerSupported(code) ||
                SourceObjectCommands.Kind(code, attributes) is
                    "envelope" or "browser" or "open" or "values" or "list" or "print";
            _actions.Add(new LegacyFormLayoutAction(Identity(source), kind,
                kind == "xml-button" ? folderName : Attr(source, "name") ?? "",
                Attr(source, "caption") ?? "", Order(source), code, null, null, null, null,
                Hidden(source), executable, attributes, Conditions(source)));
        }

        /// <summary>
        /// Menu separators, captioned "-", are skipped together with their children. Nodes with
        /// menu or item children only extend the path, so a leaf under submenu "Docs" gets
        /// $menu-path ["Docs"]. Only leaves become actions.
        /// </summary>
        private void ReadRecordMenuItems(XElement parent, IReadOnlyList<string> path, string folderName)
        {
            foreach (var child in parent.Elements().Where(child => child.Name.LocalName is "menu" or "item"))
            {
                if (Attr(child, "caption") == "-") continue;
                if (child.Elements().Any(element => element.Name.LocalName is "menu" or "item"))
                    ReadRecordMenuItems(child, [..path, Attr(child, "caption") ?? ""], folderName);
                else ReadRecordMenu(child, "xml-button-item", path, folderName);
            }
        }
    }
}
