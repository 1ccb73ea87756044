/*
 * Turns the record-selection object of an XML form definition into a compiled picker. Read and
 * ReadButton find the single object whose onclick is #SHOW_TABLE#, either directly or through a
 * "*id" reference, and Create wraps that object's tabs with a caption and a SHA-256 fingerprint of
 * the whole table XML. Compile turns each tab's single <query> and its <field> declarations into a
 * Query. It tries a direct physical read first and falls back to CompileRead, which builds a
 * SourceReadTableQuery; dictionary targets and branch previews take their own paths.
 * WithDisplayDependencies adds hidden columns for the :table.field: tokens in show=, so Display,
 * DisplayRows, SearchColumns and Import all index row values by position in the same column list.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public static partial class SourceFieldPicker
{
    /// <summary>
    /// Only the presence of the disabled_allowed_buttons key matters. Its value, even an empty one,
    /// is ignored.
    /// </summary>
    public static bool AllowsDisabledButtons(IReadOnlyDictionary<string, string> attributes) =>
        attributes.ContainsKey("disabled_allowed_buttons");
    /// <summary>
    /// Fingerprint is the hex SHA-256 of the unformatted table XML, so any change to the form
    /// definition changes it. Tabs is the object's &lt;tab&gt; children, or the object itself when
    /// it has none.
    /// </summary>
    public sealed record Definition(string Caption, string Fingerprint, XElement Object, IReadOnlyList<XElement> Tabs)
    { public string? Subtitle { get; init; } public int? IconIndex { get; init; } internal SourceListLoader? Loader { get; init; } }
    /// <summary>
    /// Table and Name come from the split &lt;field&gt; name. For DisplayOnly columns, Source is
    /// the owning field whose show= template referenced the value, not a field of their own.
    /// </summary>
    public sealed record Column(string Table, string Name, string Caption, bool Visible, XElement Source)
    {
        public bool DisplayOnly { get; init; }
        public string? Expression { get; init; }
        /// <summary>
        /// Uses the width attribute, falling back to the white attribute, interpreted by
        /// SourceWindowSize.Dimension.
        /// </summary>
        internal int? Width => ColumnWidth(Source);
    }
    /// <summary>
    /// Columns define the positional layout of every row passed to Display, DisplayRows and Import,
    /// so row values must arrive in this exact order.
    /// </summary>
    public sealed record Query(string Table, string Id, string Joins,
        IReadOnlyList<string> Tables, IReadOnlyList<(string Table, string Field)> JoinFields,
        IReadOnlyList<Column> Columns, XElement Source)
    {
        public SourceReadTableQuery? ReadQuery { get; init; }
        /// <summary>
        /// Defaults to Id. CompilePhysical overrides it with the declared identity, because there
        /// Id holds only the part after the table prefix.
        /// </summary>
        public string ImportIdField { get; init; } = Id;
        /// <summary>
        /// Set when the query attribute carried authored SQL text.
        /// </summary>
        public bool RawProjection { get; init; }
        internal bool LocalDictionary { get; init; }
    }

    /// <summary>
    /// The field must occur exactly once in the layout and must not be hidden. A field with no
    /// btncode but with a listloader attribute is handed to SourceListLoader, which requires
    /// config. Otherwise btncode must be "*" plus a valid identifier naming exactly one button
    /// object with onclick #SHOW_TABLE#, compared case-insensitively. Example: btncode "*pick"
    /// resolves to &lt;object id="pick" type="button" onclick="#show_table#"&gt;.
    /// </summary>
    public static Definition Read(XElement table, LegacyFormLayout layout, string field,
        Func<string, System.Xml.Linq.XDocument?>? config = null)
    {
        LegacyFormLayoutField[] selected = layout.Fields.Where(f => f.Name == field).ToArray();
        if (selected.Length != 1 || selected[0].Hidden) throw Unavailable();
        // A missing btncode becomes an empty string, which selects the listloader check below.
        var code = selected[0].Attributes.GetValueOrDefault("btncode", "");
        // The config null check is a throw expression, so it only fires in this branch.
        if (code.Length == 0 && selected[0].Attributes.ContainsKey("listloader"))
            return SourceListLoader.Read(table, layout, selected[0],
                config ?? throw SourceListLoader.Unavailable());
        if (!code.StartsWith('*') || !FormCatalog.ValidIdentifier(code[1..])) throw Unavailable();
        XElement[] objects = table.Descendants("object")
            .Where(o => (string?)o.Attribute("id") == code[1..] &&
                        (string?)o.Attribute("type") == "button" &&
                        string.Equals((string?)o.Attribute("onclick"), "#SHOW_TABLE#", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Zero matches and several matches are both rejected as unavailable.
        if (objects.Length != 1) throw Unavailable();
        return Create(table, objects[0]);
    }

    /// <summary>
    /// Exactly one visible xml-field-button action must carry this name; Take(2) stops scanning as
    /// soon as a second match appears. The XML must then hold exactly one node with that button
    /// name, and that node must resolve through Selectors to exactly one #SHOW_TABLE# object.
    /// </summary>
    public static Definition ReadButton(XElement table, LegacyFormLayout layout, string button)
    {
        if (layout.Actions.Where(action => action.Kind == "xml-field-button" &&
                action.Name == button && !action.Hidden).Take(2).Count() != 1) throw Unavailable();
        XElement[] definitions = table.Descendants().Where(node => SourceXmlButtons.FieldButtonName(node) == button).Take(2).ToArray();
        if (definitions.Length != 1) throw Unavailable();
        var selectors = Selectors(table, definitions[0]);
        if (selectors.Length != 1) throw Unavailable();
        return Create(table, selectors[0]);
    }

    /// <summary>
    /// Returns the button itself when its trimmed onclick is #SHOW_TABLE#. For a "*id" reference it
    /// returns every object with that id and a #SHOW_TABLE# onclick; unlike Read, the type
    /// attribute is not checked. Anything else yields an empty array, and callers treat any count
    /// other than one as unavailable.
    /// </summary>
    private static XElement[] Selectors(XElement table, XElement button)
    {
        string code = ((string?)button.Attribute("onclick") ?? "").Trim();
        if (code.Equals("#SHOW_TABLE#", StringComparison.OrdinalIgnoreCase)) return [button];
        if (!code.StartsWith('*') || !FormCatalog.ValidIdentifier(code[1..])) return [];
        return table.Descendants("object").Where(node =>
            (string?)node.Attribute("id") == code[1..] &&
            string.Equals((string?)node.Attribute("onclick"), "#SHOW_TABLE#", StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public static bool SupportsButton(XElement obj, XElement? table = null) =>
        ButtonDiagnostic(obj, table) is null;

    /// <summary>
    /// Returns null when the button can open a picker, otherwise a user-facing message. The name
    /// must be valid, the reference must resolve to one selector, and the selector may have at most
    /// 32 tabs. Success needs only one tab that compiles. Messages are gathered only when every tab
    /// fails.
    /// </summary>
    internal static string? ButtonDiagnostic(XElement obj, XElement? table = null)
    {
        if (!FormCatalog.ValidIdentifier(SourceXmlButtons.FieldButtonName(obj))) return Unavailable().Message;
        // Without a table, "*id" references are searched only inside the button's own subtree.
        XElement[] selectors = Selectors(table ?? obj, obj);
        if (selectors.Length != 1)
            return "Odwołanie przycisku nie wskazuje jednego obiektu #SHOW_TABLE# w tym formularzu.";
        obj = selectors[0];
        XElement[] tabs = obj.Elements("tab").ToArray();
        // A tab-less object acts as its own single tab, matching Create.
        if (tabs.Length == 0) tabs = [obj];
        if (tabs.Length > 32) return "Wybór przekracza limit 32 zakładek.";
        List<string> diagnostics = [];
        foreach (XElement tab in tabs)
        {
            try
            {
                Compile(tab);
                // The first tab that compiles ends the check; later tabs are not tried.
                return null;
            }
            catch (ApiException exception)
            {
                string? name = (string?)tab.Attribute("caption") ?? (string?)tab.Attribute("name");
                // Tab names prefix the messages only when there are several tabs and the tab has a
                // caption or name.
                diagnostics.Add(tabs.Length == 1 || string.IsNullOrWhiteSpace(name) ? exception.Message : $"{name} — {exception.Message}");
            }
        }
        // Duplicate messages are removed before keeping the first three, so repeated failures
        // across tabs do not crowd out distinct ones.
        return string.Join(' ', diagnostics.Distinct().Take(3));
    }

    /// <summary>
    /// The caption comes from showtitle with a fixed default, and the subtitle comes from
    /// showsubtitle. The 32-tab limit matches ButtonDiagnostic, so a button it accepts also passes
    /// here.
    /// </summary>
    private static Definition Create(XElement table, XElement obj)
    {
        XElement[] tabs = obj.Elements("tab").ToArray();
        if (tabs.Length == 0) tabs = [obj];
        if (tabs.Length > 32) throw Unsupported();
        return new((string?)obj.Attribute("showtitle") ?? "Wybierz rekord",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(table.ToString(SaveOptions.DisableFormatting)))), obj, tabs)
        { Subtitle = (string?)obj.Attribute("showsubtitle"), IconIndex = SourcePickerHeaderIcons.Read(obj) };
    }

    /// <summary>
    /// Collects every attribute whose local name starts with lowercase "if", on the node and on all
    /// its ancestors. Own-table creation checks are excluded, and duplicates are removed with
    /// Distinct. The prefix test is ordinal, so "IFtable" is not treated as a condition.
    /// </summary>
    public static NavigationCondition[] Conditions(XElement node) =>
        node.AncestorsAndSelf().SelectMany(n => n.Attributes())
            .Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal) && !OwnTableCreationCondition(a))
            .Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).Distinct().ToArray();

    // `iftable(s)notexists` described the source form's bootstrap table in other Meteoryt
    // editions. In Desktop it is a catalogue qualifier, never availability of a different
    // table that the selector happened to read.
    private static bool OwnTableCreationCondition(XAttribute attribute) =>
        attribute.Name.LocalName is "iftablenotexists" or "iftablenotexist" &&
        attribute.Parent is { } owner && owner.Name == "table" &&
        owner.Parent?.Name == "tables" &&
        string.Equals((string?)owner.Attribute("name"), attribute.Value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A node is available when NavigationConditions finds no rejection among its collected
    /// conditions.
    /// </summary>
    public static bool Available(XElement node, LicenseStatus license, NavigationPermissionContext permissions) =>
        NavigationConditions.Rejection(Conditions(node), license, permissions) is null;

    /// <summary>
    /// A column is allowed unless czk is exactly "true"; in that case HidePurchasePrices must be
    /// false.
    /// </summary>
    internal static bool PurchaseColumnAvailable(XElement field,
        NavigationPermissionContext permissions) => (string?)field.Attribute("czk") != "true" ||
        permissions.HidePurchasePrices is false;

    private static int? ColumnWidth(XElement field) => SourceWindowSize.Dimension((string?)field.Attribute("width") ?? (string?)field.Attribute("white"));

    // Reads captioned SQL expressions used for display without duplicating them in the export mapping.
    internal static IReadOnlyDictionary<string, string> ExtraExpressions(XElement query)
    {
        // Keys are case-insensitive, and TryAdd keeps the first expression for a repeated alias.
        // Only items ending in "AS name" are kept. Example: "CONCAT(a, b) AS full" maps full to
        // "CONCAT(a, b)", while a bare "a" is skipped.
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (string item in SourceReadTableQuery.SplitProjection((string?)query.Attribute("getfields") ?? ""))
        {
            var match = Regex.Match(item, @"\s+AS\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success) result.TryAdd(match.Groups["name"].Value, item[..match.Index].Trim());
        }
        return result;
    }

    // ListForm resolves every :table.field: reference in show=. The picker must read exactly the
    // same fields without exposing duplicates as import targets.
    internal static Column[] WithDisplayDependencies(string table, IReadOnlyList<Column> declared,
        IReadOnlySet<string>? excluded = null, IReadOnlyDictionary<string, string>? expressions = null)
    {
        // Appends one hidden DisplayOnly column for each show token that no declared column
        // already covers. An unqualified token refers to the base table, and the excluded set is
        // matched as "source.name". Added columns are de-duplicated only within the same owning
        // field, so two fields referencing :owner.id: produce two hidden columns. Example: field
        // title with show=":owner.id: :title:" adds owner.id and skips :title: as a
        // self-reference.
        List<Column> result = declared.ToList();
        foreach (Column owner in declared)
            foreach (Match match in ShowTokens.Matches((string?)owner.Source.Attribute("show") ?? ""))
            {
                string[] path = match.Groups[1].Value.Split('.');
                string source = path.Length == 1 ? table : path[0];
                string name = path[^1];
                // Only an unqualified self-reference is skipped here; a qualified one is caught by
                // the declared check below.
                if (path.Length == 1 && name.Equals(owner.Name, StringComparison.OrdinalIgnoreCase)) continue;
                if (excluded?.Contains($"{source}.{name}") == true) continue;
                if (declared.Any(column => column.Table.Equals(source, StringComparison.OrdinalIgnoreCase) &&
                    column.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ||
                    result.Any(column => column.DisplayOnly && ReferenceEquals(column.Source, owner.Source) &&
                        column.Table.Equals(source, StringComparison.OrdinalIgnoreCase) &&
                        column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                // Caption equals the name, the column is invisible, and a getfields expression is
                // attached only for base-table tokens.
                result.Add(new Column(source, name, name, false, owner.Source)
                { DisplayOnly = true, Expression = source.Equals(table, StringComparison.OrdinalIgnoreCase) ? expressions?.GetValueOrDefault(name) : null });
                // The count is checked after adding, so the 129th column throws.
                if (result.Count > 128) throw Unsupported();
            }
        return result.ToArray();
    }

    // Only the fields listed by the form participate in search; internal show= fields are silent.
    internal static int[] SearchColumns(IReadOnlyList<Column> columns, string? sourceTable = null)
    {
        // Starts from declared columns that SourceColumnPolicy marks searchable and whose editor
        // is not binary. It then adds the index of every column, hidden ones included, referenced
        // by those columns' show tokens. Unqualified tokens resolve against sourceTable when
        // given, otherwise against the column's own table. The result is ascending and has no
        // duplicates.
        var visible = columns.Select((column, index) => (Column: column, Index: index))
            .Where(pair => !pair.Column.DisplayOnly && SourceColumnPolicy.Searchable(pair.Column.Source)
                && Editor(pair.Column.Source) is not ("image" or "b64image" or "attachment")).ToArray();
        HashSet<int> indexes = visible.Select(pair => pair.Index).ToHashSet();
        foreach ((Column column, _) in visible)
            foreach (Match match in ShowTokens.Matches((string?)column.Source.Attribute("show") ?? ""))
            {
                string[] path = match.Groups[1].Value.Split('.');
                string source = path.Length == 1 ? sourceTable ?? column.Table : path[0];
                for (int i = 0; i < columns.Count; i++)
                    if (columns[i].Table.Equals(source, StringComparison.OrdinalIgnoreCase) &&
                        columns[i].Name.Equals(path[^1], StringComparison.OrdinalIgnoreCase)) indexes.Add(i);
            }
        return indexes.Order().ToArray();
    }

    /// <summary>
    /// The mtype attribute wins over type, and "text" is the fallback.
    /// </summary>
    internal static string Editor(XElement field) =>
        (string?)field.Attribute("mtype") ?? (string?)field.Attribute("type") ?? "text";

    /// <summary>
    /// Tests the raw SQL type attribute, lowercased; a missing type counts as text. Display-only
    /// and binary-editor columns never qualify.
    /// </summary>
    internal static bool TextColumn(Column column) => !column.DisplayOnly &&
        Editor(column.Source) is not ("image" or "b64image" or "attachment") &&
        ((string?)column.Source.Attribute("type") ?? "text").ToLowerInvariant() is
            "varchar" or "char" or "text" or "tinytext" or "longtext" or "mediumtext" or "string";

    /// <summary>
    /// The key is always "table.name", even for base-table columns.
    /// </summary>
    internal static NavigationField PresentationField(Column column, IReadOnlyList<NavigationFieldOption>? options = null) => new(
        $"{column.Table}.{column.Name}", column.Caption, "text", true, false, column.Name)
    { ShowTemplate = (string?)column.Source.Attribute("show"), DisplayFormat = Editor(column.Source), Options = options ?? [] };

    /// <summary>
    /// Returns cells only for visible columns, but all columns are given to RowPreview by name:
    /// bare for base-table columns and table-qualified for others. A cell with no show template and
    /// no options is passed through unchanged, without SourceListDisplay.
    /// </summary>
    internal static string[] Display(Query query, IReadOnlyList<Column> columns, IReadOnlyList<string> row,
        IReadOnlyDictionary<Column, IReadOnlyList<NavigationFieldOption>>? options = null)
    {
        string[] names = columns.Select(value => value.Table.Equals(query.Table, StringComparison.OrdinalIgnoreCase)
            ? value.Name : $"{value.Table}.{value.Name}").ToArray();
        var data = new RowPreview(query.Table, names, [], 0, 0);
        var raw = row.Cast<object?>().ToArray();
        return columns.Select((column, index) => (Column: column, Index: index)).Where(pair => pair.Column.Visible)
            .Select(pair => {
                var field = PresentationField(pair.Column, options?.GetValueOrDefault(pair.Column));
                return string.IsNullOrEmpty(field.ShowTemplate) && field.Options.Count == 0 ? row[pair.Index] :
                    SourceListDisplay.Text(field, row[pair.Index], data, raw);
            }).ToArray();
    }

    /// <summary>
    /// A display identity is looked up only for queries with a ReadQuery. It is the value of the
    /// first declared column whose "table.name" equals the qualified identity. Physical queries,
    /// and reads where no column matches, leave DisplayId null.
    /// </summary>
    internal static FormSelectionRow[] DisplayRows(Query query, IReadOnlyList<Column> columns,
        IEnumerable<(string Id, string[] Values)> rows,
        IReadOnlyDictionary<Column, IReadOnlyList<NavigationFieldOption>>? options = null)
    {
        string? owner = query.ReadQuery is null ? null : SourceQueryIdentity.Qualify(query.Id, query.Table);
        int identityIndex = -1;
        if (owner is not null)
        {
            for (int i = 0; i < columns.Count; i++)
                if (!columns[i].DisplayOnly &&
                    owner.Equals($"{columns[i].Table}.{columns[i].Name}", StringComparison.OrdinalIgnoreCase))
                { identityIndex = i; break; }
        }
        return rows.Select(row => new FormSelectionRow(
            row.Id, Display(query, columns, row.Values, options))
        { DisplayId = identityIndex >= 0 ? row.Values[identityIndex] : null }).ToArray();
    }

    /// <summary>
    /// Each tab must have exactly one &lt;query&gt;; Take(2) lets the message tell "none" from
    /// "several" without scanning further. A table attribute containing '#' goes to
    /// SourcePickerDictionaries before the field check. Any ApiException from the physical path
    /// falls back to CompileRead, whose own exceptions propagate to the caller.
    /// </summary>
    public static Query Compile(XElement tab)
    {
        XElement[] queries = tab.Elements("query").Take(2).ToArray();
        if (queries.Length != 1) throw Unsupported(queries.Length == 0
            ? "Brak aktywnego elementu <query> w definicji wyboru."
            : "Definicja wyboru zawiera więcej niż jeden element <query> w tej samej zakładce.");
        XElement query = queries[0];
        if (query.Attribute("table")?.Value is { } target && target.Contains('#'))
            return SourcePickerDictionaries.Compile(tab, query, target);
        if (!tab.Elements("field").Any()) throw Unsupported(
            "Zapytanie wyboru nie ma aktywnych deklaracji kolumn <field>.");
        try { return CompilePhysical(tab, query); }
        catch (ApiException) { return CompileRead(tab, query); }
    }

    /// <summary>
    /// Needs one query, at least one field and a valid table identifier. When the query attribute
    /// holds SQL, the tab counts only if an unrestricted branch preview compiles; without SQL it
    /// returns true without compiling.
    /// </summary>
    internal static bool BranchPreviewTab(XElement tab)
    {
        if (tab.Elements("query").Take(2).ToArray() is not [var query] ||
            !tab.Elements("field").Any()) return false;
        var attributes = query.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
        if (!FormCatalog.ValidIdentifier(attributes.GetValueOrDefault("table", ""))) return false;
        try
        {
            // Reaching this point means authored source inputs are deliberately present. Do not
            // compile a form shaped for another value just because the supplied value compiled.
            if (!string.IsNullOrWhiteSpace(attributes.GetValueOrDefault("query")))
                CompileBranchPreview(tab, restrictBranch: false, hasImplicitBranchColumn: false);
            return true;
        }
        catch (ApiException) { return false; }
    }

    // Branch activation must apply the source-selected domain. The unselected preview remains
    // unanchored so that absent sibling controls cannot replace the declared dependency graph.
    internal static Query CompileBranchPreview(XElement tab, bool restrictBranch,
        bool hasImplicitBranchColumn)
    {
        // Validates the table and requires a flat read, then rebinds any authored SQL projection
        // to the fields. A branch predicate is added only when restrictBranch is set and
        // SourceBranchFilter says one is needed. Compilation goes through CompileRead.
        if (tab.Elements("query").Take(2).ToArray() is not [var queryElement] ||
            !tab.Elements("field").Any()) throw Unsupported();
        var attributes = queryElement.Attributes()
            .ToDictionary(attribute => attribute.Name.LocalName, attribute => attribute.Value);
        if (!FormCatalog.ValidIdentifier(attributes.GetValueOrDefault("table", "")))
            throw SourceBranchFilter.Invalid();
        // A native DataForms row may ignore ORDER/LIMIT/TOP; never compose a grandchild read.
        SourceBranchFilter.RequireFlatRead(attributes);
        // The projection is rebound before any predicate is applied, so the branch filter works on
        // the aligned SELECT.
        if (attributes.TryGetValue("query", out var sql) && !string.IsNullOrWhiteSpace(sql))
            attributes["query"] = BindBranchPickerProjection(tab, attributes, sql.Trim());
        IReadOnlyDictionary<string, string> bounded = !restrictBranch || !
            SourceBranchFilter.RequiresPredicate(attributes, hasImplicitBranchColumn) ? attributes :
            SourceBranchFilter.Apply(attributes,
                attributes.GetValueOrDefault("where", ""));
        // CompileRead always sets ReadQuery, which is why the null-forgiving access below holds.
        var result = CompileRead(tab, queryElement, new(bounded, StringComparer.Ordinal));
        // A branch-column filter in raw SQL can make this a correlated subquery. Never replace its
        // projection with a generated read that identifies a parent row instead of a child row.
        if (Regex.Matches(result.ReadQuery!.Sql, @"\bSELECT\b", RegexOptions.IgnoreCase |
                RegexOptions.CultureInvariant).Count != 1) throw SourceBranchFilter.Invalid();
        return result;
    }

    // SourceQueryBody owns the authored SELECT. This method only replaces its projection with
    // the raw fields materialized into <field>, keeping every sortable/source reference intact.
    private static string BindBranchPickerProjection(XElement tab,
        IReadOnlyDictionary<string, string> attributes, string sql)
    {
        // Walks fields and SELECT items in order. An item matches when its expression equals the
        // field's sql (or name), optionally qualified with the table, or when its alias equals an
        // unqualified name. Example: "SELECT a, t.b AS bb, c FROM t" with fields a and b keeps a
        // and t.b AS bb, then appends the leftover c.
        var from = SourceReadTableQuery.TopLevel(sql).FirstOrDefault(word => word.Text == "FROM");
        // FROM must be a top-level keyword, and the text must start with "SELECT " followed by a
        // space; otherwise the projection cannot be sliced.
        if (from.Text is null || !sql.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase))
            throw Unsupported();
        // Index 6 skips the word SELECT, so the projection is the text between it and FROM.
        string[] source = SourceReadTableQuery.SplitProjection(sql[6..from.Position])
            .ToArray();
        var fields = tab.Elements("field").ToArray();
        string table = attributes["table"];
        string[] bufferFields = attributes.GetValueOrDefault("bufferfields", "")
            .Split(',', StringSplitOptions.TrimEntries);
        List<string> projection = new(source.Length);
        int sourceIndex = 0;
        foreach (XElement field in fields)
        {
            string name = (string?)field.Attribute("name") ?? "";
            string item = sourceIndex < source.Length ? source[sourceIndex] : "";
            var alias = SourceReadTableQuery.TopLevel(item).LastOrDefault(word => word.Text == "AS");
            string expression = alias.Text is null ? item : item[..alias.Position].Trim();
            // Position + 2 skips the two letters of AS, and backticks around the alias are
            // removed.
            string suppliedAlias = alias.Text is null ? "" : item[(alias.Position + 2)..].Trim().Trim('`');
            string declared = (string?)field.Attribute("sql") ?? name;
            bool direct = expression.Equals(declared, StringComparison.OrdinalIgnoreCase) ||
                expression.Equals($"{table}.{declared}", StringComparison.OrdinalIgnoreCase) ||
                (!name.Contains('.') && suppliedAlias.Equals(name, StringComparison.OrdinalIgnoreCase));
            // An empty item means the SELECT ran out of items, so the field cannot be direct.
            if (direct && item.Length > 0) { projection.Add(item); sourceIndex++; }
            else if (Editor(field) == "image" && bufferFields.Contains(
                     name.Split('.')[^1], StringComparer.OrdinalIgnoreCase)) projection.Add("NULL");
            else throw Unsupported($"Pozycja pola {name} nie odpowiada kolumnie w źródłowym SELECT.");
        }
        // Trailing SELECT items with no field are kept, so ORDER BY and other references to them
        // still resolve.
        projection.AddRange(source.Skip(sourceIndex));
        return $"SELECT {string.Join(", ", projection)} {sql[from.Position..]}";
    }

    // listsql.php/showgrid(): a static <query table="..."> with static <field name="tab.f">
    // rows compiles into a DataForms-compatible read. Missing literals are deliberately
    // rejected as untranslatable instead of being invented as source defaults.
    private static Query CompilePhysical(XElement tab, XElement query)
    {
        // Authored query SQL, leftjoin attributes, an identity on another table, and show
        // dependencies on other tables all divert to CompileRead. The physical Query has no
        // ReadQuery and reads only the base table.
        if (query.Attribute("sql") is not null) throw Unsupported();
        if (query.Attribute("query")?.Value is { Length: > 0 })
            return CompileRead(tab, query);
        // ListForm sign and segment states vary per parent row, so the join must stay correlated.
        // Flattening it into one standalone statement changes the child relationship and duplicates
        // the parent; the picker then filters that wider statement by the copied branch value.
        if (query.Attributes().Any(attribute => Regex.IsMatch(
            attribute.Name.LocalName, "^(?:dynamic)?leftjoin[0-9]*$")))
            return CompileRead(tab, query);
        if (query.Attributes().Any(static a => a.Name.LocalName is "sql" or "having" or "groupby")) throw Unsupported();
        string table = (string?)query.Attribute("table") ?? "";
        string declared = SourceQueryIdentity.Declared(query);
        // Qualify returning null means the identity cannot be placed, which is unsupported on this
        // path.
        string sourceId = SourceQueryIdentity.Qualify(declared, table) ?? throw Unsupported();
        if (!sourceId.StartsWith($"{table}.", StringComparison.OrdinalIgnoreCase))
            return CompileRead(tab, query);
        // Example: table "t" with identity "t.id" leaves "id", which becomes the Query's Id.
        string joins = sourceId[(table.Length + 1)..];
        // Field order is the source SELECT order. showgrid() does not de-duplicate repeated
        // foreign keys such as numer_msc.id, so the source arity must be preserved exactly.
        List<Column> columns = [];
        foreach (XElement field in tab.Elements("field"))
        {
            if (field.Attribute("sql") is not null) throw Unsupported();
            string[] parts = (((string?)field.Attribute("name")) ?? "").Split('.');
            // A three-part name yields an empty table, which then fails the table comparison.
            string column = parts.Length == 1 ? table : parts.Length == 2 ? parts[0] : "";
            string name = parts[^1];
            if (column != table || !FormCatalog.ValidIdentifier(name)) throw Unsupported();
            columns.Add(new(column, name, (string?)field.Attribute("caption") ?? name, SourceColumnPolicy.DefaultVisible(field), field));
        }
        // Between one and 128 declared columns are accepted.
        if (columns.Count > 128 || columns.Count == 0) throw Unsupported();
        // Some sources select only a caption and rely on :related.id: in show=. Fetch that
        // identity internally.
        string[] projection = (((string?)query.Attribute("getfields")) ?? "").Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Each getfields part must be at most table.name, with a valid last segment.
        if (projection.Any(part => !FormCatalog.ValidIdentifier(part.Split('.').Last()) || part.Split('.').Length > 2))
            throw Unsupported();
        var dependencies = WithDisplayDependencies(table, columns);
        if (dependencies.Any(column => !column.Table.Equals(table, StringComparison.OrdinalIgnoreCase)))
            return CompileRead(tab, query);
        // The declared identity goes to ImportIdField, while Id holds the bare column name.
        return new(table, joins, "",
            [table], [], dependencies, query) { ImportIdField = declared };
    }

    // SourceReadTableQuery owns the static SELECT from parser/datasource.cpp; this type
    // maps its ordered cell expressions to picker metadata and execution/import lookup.
    private static Query CompileRead(XElement tab, XElement query,
        Dictionary<string, string>? attributes = null)
    {
        // Branch previews pass pre-bounded attributes; otherwise they are copied from the XML.
        // NormalizeNativeFromList may rewrite them, and the base table is the first comma segment
        // of table. Each field name may have one or two parts, and every part must be a valid
        // identifier.
        if (query.Attribute("sql") is not null) throw Unsupported();
        attributes ??= query.Attributes().ToDictionary(
            attribute => attribute.Name.LocalName, attribute => attribute.Value);
        SourceReadTableQuery.NormalizeNativeFromList(attributes);
        string table = (attributes.GetValueOrDefault("table", "") ?? "")
            .Split(',')[0];
        string declared = SourceQueryIdentity.Declared(query);
        if (SourceQueryIdentity.Qualify(declared, table) is null) throw Unsupported();
        Column[] columns = [.. tab.Elements("field").Select(field => {
            string[] parts = (((string?)field.Attribute("name")) ?? "").Split('.');
            if (parts.Length is < 1 or > 2 || parts.Any(part => !FormCatalog.ValidIdentifier(part))) throw Unsupported();
            return new Column(parts.Length == 1 ? table : parts[0], parts[^1],
                (string?)field.Attribute("caption") ?? parts[^1], SourceColumnPolicy.DefaultVisible(field), field);
        })];
        if (columns.Length is > 128 or 0) throw Unsupported();
        // Hidden show= dependencies are added here, with their SQL taken from getfields aliases
        // when the base table defines them.
        columns = WithDisplayDependencies(table, columns, expressions: ExtraExpressions(query));
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        LegacyFormShowTableColumn[] selected = columns.Select((column, index) => {
            // Display-only columns start empty, because their Source is the owning field and
            // copying it would borrow that field's attributes.
            Dictionary<string, string> fieldAttributes = column.DisplayOnly ? new Dictionary<string, string>() : column.Source.Attributes()
                .ToDictionary(attribute => attribute.Name.LocalName, attribute => attribute.Value);
            // Virtual dictionary columns carry their SQL in the XML definition, not in <field sql>.
            fieldAttributes.TryAdd("sql", column.Expression ?? $"{column.Table}.{column.Name}");
            string label = column.DisplayOnly ? $"{column.Table}.{column.Name}" : (string?)column.Source.Attribute("name") ?? "";
            // The base-table prefix is stripped for the duplicate check, so "t.a" and "a" collide.
            string targetLabel = label.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase)
                ? label[(table.Length + 1)..] : label;
            // JSON exports mirror DataForms::field_read(): duplicate foreign-key labels are
            // suffixed but never dropped, preserving the positional row->columns relation.
            if (!labels.Add(targetLabel)) { label = $"g5_picker_slot_{index}"; while (!labels.Add(label)) label = "_" + label; }
            // Each column is keyed "picker/index", which ties it to its row position.
            return new LegacyFormShowTableColumn($"picker/{index}", label, column.Caption, index,
                (string?)column.Source.Attribute("type") ?? "text",
                (string?)column.Source.Attribute("mtype") ?? "text", fieldAttributes);
        }).ToArray();
        var read = SourceReadTableQuery.Create(attributes, selected);
        // Joins and JoinFields stay empty; tables come from the generated read.
        return new(read.Table, declared, "", read.Tables, [], columns, query)
        { ReadQuery = read,
          RawProjection = attributes.GetValueOrDefault("query", "").Length > 0 };
    }

    /// <summary>
    /// Display-only columns are skipped, and so are image columns with a null value. The target is
    /// import_as or "table.name". A leading "+" appends with a space to the value already in the
    /// result, or else to current. Example: import_as="+note", current note "a", value "b" gives "a
    /// b"; a later column with the same target gives "a b c".
    /// </summary>
    public static IReadOnlyDictionary<string, string> Import(Query query, IReadOnlyList<Column> columns,
        IReadOnlyList<string> row, XmlForm form, IReadOnlyDictionary<string, string> current)
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            string target = (string?)column.Source.Attribute("import_as") ?? $"{column.Table}.{column.Name}";
            if (column.DisplayOnly || ((string?)column.Source.Attribute("mtype") == "image" && row[i] is null)) continue;
            bool accumulate = target.StartsWith('+');
            if (accumulate) target = target[1..];
            // Targets must equal a form field name exactly, compared case-sensitively, and "id" is
            // never written.
            if (target.Length == 0 || !form.Fields.Any(f => f.Name == target) || target == "id") continue;
            string value = (row[i] ?? "").Trim();
            // notempty keeps an empty value from clearing the current destination.
            if (value.Length == 0 && ((string?)column.Source.Attribute("options") ?? "")
                    .Split(';').Contains("notempty", StringComparer.OrdinalIgnoreCase)) continue;
            // Without "+", a later column aiming at the same target overwrites the earlier value.
            result[target] = accumulate
                ? (result.GetValueOrDefault(target, current.GetValueOrDefault(target, "")) + " " + value).Trim()
                : value;
        }
        return result;
    }

    /// <summary>
    /// Delegates identifier quoting to DatabaseSession.
    /// </summary>
    public static string Q(string name) => DatabaseSession.Identifier(name);
    public static ApiException Unavailable() => new(422, "field_picker_unavailable",
        "Pole nie ma dostępnego obiektu wyboru XML.");
    public static ApiException Unsupported() => new(422, "field_picker_query",
        "Ta definicja wyboru wymaga dalszej obsługi zapytania źródłowego.");
    private static ApiException Unsupported(string message) => new(422, "field_picker_query", message);
    /// <summary>
    /// Matches ":name:" or ":table.name:" with identifier segments; group 1 holds the path without
    /// the colons.
    /// </summary>
    private static readonly Regex ShowTokens = new(@":([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?):",
        RegexOptions.CultureInvariant);
}
