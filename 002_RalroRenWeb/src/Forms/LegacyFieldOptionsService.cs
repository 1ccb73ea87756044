/*
 * Works out which choices a legacy XML form field offers. It finds the field's element in the
 * form's XML table definition, turns its option elements into constant choices and table-backed
 * sources, and records a diagnostic for every construct it cannot reproduce. GetAsync and
 * GetManyAsync check the request, the layout entry and the license, then pass supported
 * definitions to the database session, which reads the rows. Any diagnostic makes a definition
 * unsupported, and unsupported fields come back with no choices instead of an error. The template
 * and sort-clause helpers are public, and parsing also uses them to validate sources.
 */
using System.Globalization;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// Keeps no state besides the four collaborators passed to the constructor; every method works from
/// its arguments.
/// </summary>
public sealed class LegacyFieldOptionsService(FormCatalog forms, LegacyFormLayoutCatalog layouts, DatabaseSession database, LicenseService licenses)
{
    private readonly FormCatalog forms = forms;
    private readonly LegacyFormLayoutCatalog layouts = layouts;
    private readonly DatabaseSession database = database;
    private readonly LicenseService licenses = licenses;

    /// <summary>
    /// Resolves options for one field. The limit must be 1 to 500 and is passed on to the database
    /// read.
    /// </summary>
    public async Task<LegacyFieldOptions> GetAsync(string module, string key, string field, int limit = 200, CancellationToken ct = default)
    {
        var form = forms.Get(module, key);
        // The field must be declared on the catalog form. This runs before the limit check, so an
        // unknown field gives 404 even when the limit is also bad.
        if (form.Fields.All(f => f.Name != field))
        {
            throw new ApiException(404, "field_options_missing", "Nie znaleziono pola w wybranym formularzu XML.");
        }
        if (limit is < 1 or > 500)
        {
            throw new ApiException(400, "field_options_limit", "Niepoprawna liczba opcji formularza.");
        }
        // Parse can throw 422 for a missing or duplicated physical field; here that exception is
        // not caught.
        var physical = Parse(forms.ReadFormConfig(form), form.Module, form.Table, form.Variant, field);
        // Unsupported definitions return before the layout and license are consulted, carrying
        // their own diagnostics.
        if (!physical.Supported)
        {
            return Result(physical, [], false, physical.Diagnostics);
        }
        var layout = layouts.Get(module, key);
        // Take(2) is enough to tell one match from several without scanning the whole layout.
        var fields = layout.Fields.Where(f => f.Name == field).Take(2).ToArray();
        if (fields.Length != 1 || fields[0].Hidden)
        {
            return Result(physical with { Supported = false }, [], false, ["Pole jest ukryte lub jego tożsamość w układzie XML jest niejednoznaczna."]);
        }
        // The license is checked only once the field is known to be supportable.
        var license = await licenses.StatusAsync(ct, false);
        if (!license.CanUse)
        {
            throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        }
        // Only layout conditions whose attribute starts with "if" count as visibility conditions.
        // Together with the form's table they select the permission context.
        var conditions = fields[0].Conditions.Where(c => c.Attribute.StartsWith("if", StringComparison.Ordinal)).Select(c => new NavigationCondition(c.Attribute, c.Value)).ToArray();
        var permissionContext = await database.GetNavigationPermissionContextAsync(ct, conditions, form.Table);
        return await ResolveAsync(physical, fields[0], license, permissionContext, limit, ct);
    }

    /// <summary>
    /// Batch version. All request checks happen before the form is loaded, and per-field parse
    /// failures with status 422 become unsupported entries instead of failing the whole call.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, LegacyFieldOptions>> GetManyAsync(string module, string key, LegacyFieldOptionsRequest request, CancellationToken ct = default)
    {
        // Needs 1 to 64 names, each a valid identifier; a null list is rejected here too.
        if (request.Fields is null || request.Fields.Count is < 1 or > 64 || request.Fields.Any(field => !FormCatalog.ValidIdentifier(field)))
        {
            throw new ApiException(400, "field_options_fields", "Niepoprawna lista pól formularza.");
        }
        if (request.Limit is < 1 or > 500)
        {
            throw new ApiException(400, "field_options_limit", "Niepoprawna liczba opcji formularza.");
        }
        var form = forms.Get(module, key);
        // Duplicates collapse, so a field requested twice gets one entry keyed by its name.
        var names = request.Fields.Distinct(StringComparer.Ordinal).ToArray();
        if (names.Any(name => form.Fields.All(field => field.Name != name)))
        {
            throw new ApiException(404, "field_options_missing", "Nie znaleziono pola w wybranym formularzu XML.");
        }
        // The XML is read and the layout parsed once, then shared by every field in the batch.
        var document = forms.ReadFormConfig(form);
        var layout = LegacyFormLayoutCatalog.Parse(document, form.Module, form.Table, form.Variant);
        // Unlike GetAsync, the license is required before any field is parsed, so an unlicensed
        // batch fails even if every field would be unsupported.
        var license = await licenses.StatusAsync(ct, false);
        if (!license.CanUse)
        {
            throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        }
        var result = new Dictionary<string, LegacyFieldOptions>(StringComparer.Ordinal);
        var reads = new List<LegacyFieldOptionRead>();
        foreach (var name in names)
        {
            try
            {
                // Parse runs inside the try, so a 422 for a missing or duplicated physical field
                // is caught below and recorded for this name only.
                var physical = Parse(document, form.Module, form.Table, form.Variant, name);
                var fields = layout.Fields.Where(field => field.Name == name).Take(2).ToArray();
                if (!physical.Supported)
                {
                    result[name] = Result(physical, [], false, physical.Diagnostics);
                    continue;
                }
                if (fields.Length != 1 || fields[0].Hidden)
                {
                    result[name] = Result(physical with { Supported = false }, [], false, ["Pole jest ukryte lub jego tożsamość w układzie XML jest niejednoznaczna."]);
                    continue;
                }
                // Supported, visible, unique fields are queued with their if-conditions for one
                // batched read instead of one read each.
                reads.Add(new LegacyFieldOptionRead(physical, fields[0].Conditions.Where(condition => condition.Attribute.StartsWith("if", StringComparison.Ordinal)).Select(condition => new NavigationCondition(condition.Attribute, condition.Value)).ToArray()));
            }
            catch (ApiException exception) when (exception.StatusCode == 422)
            {
                // No definition exists here, so the entry is built directly. It uses the catalog's
                // editor, sets every flag false, has empty value semantics, and carries no choices
                // or sources.
                result[name] = new LegacyFieldOptions(module, key, name, form.Fields.First(field => field.Name == name).Editor, false, false, false, "", [], [], [exception.Message]);
            }
        }
        if (reads.Count > 0)
        {
            // Only fields that reached the queue are read; the batch result is keyed by field
            // name.
            var snapshots = await database.ReadLegacyFieldOptionsBatchAsync(reads, form.Table, license, request.Limit, ct);
            foreach (var read in reads)
            {
                var outcome = snapshots[read.Definition.Field];
                // A snapshot yields its options plus the definition's own diagnostics. Without a
                // snapshot the field is marked unsupported and carries the outcome's diagnostic.
                result[read.Definition.Field] = outcome.Snapshot is { } snapshot ? Result(read.Definition, snapshot.Options, snapshot.HasMore, read.Definition.Diagnostics) : Result(read.Definition with { Supported = false }, [], false, [outcome.Diagnostic!]);
            }
        }
        return result;
    }

    /// <summary>
    /// Checks the field's visibility conditions against the license and permissions first. A
    /// rejection message becomes the only diagnostic, and no database read is made.
    /// </summary>
    private async Task<LegacyFieldOptions> ResolveAsync(LegacyFieldOptionsDefinition definition, LegacyFormLayoutField layoutField, LicenseStatus license, NavigationPermissionContext permissions, int limit, CancellationToken ct)
    {
        var visibility = layoutField.Conditions.Where(c => c.Attribute.StartsWith("if", StringComparison.Ordinal)).Select(c => new NavigationCondition(c.Attribute, c.Value)).ToArray();
        var rejection = NavigationConditions.Rejection(visibility, license, permissions);
        if (rejection is not null)
        {
            return Result(definition with { Supported = false }, [], false, [rejection]);
        }
        // A 422 from the read becomes an unsupported result carrying its message; other statuses
        // propagate.
        try
        {
            var snapshot = await database.ReadLegacyFieldOptionsAsync(definition, limit, ct, visibility, license);
            return Result(definition, snapshot.Options, snapshot.HasMore, definition.Diagnostics);
        }
        catch (ApiException exception) when (exception.StatusCode == 422)
        {
            return Result(definition with { Supported = false }, [], false, [exception.Message]);
        }
    }

    /// <summary>
    /// Maps a definition to the response. Custom values are reported as allowed only when the
    /// definition is supported.
    /// </summary>
    private static LegacyFieldOptions Result(LegacyFieldOptionsDefinition definition, IReadOnlyList<LegacyFieldChoice> choices, bool more, IReadOnlyList<string> diagnostics) => new(
        definition.Module, definition.FormKey, definition.Field, definition.Editor, definition.Supported, definition.Supported && definition.AllowsCustomValue, more, definition.ValueSemantics, choices, definition.Sources, diagnostics);

    /// <summary>
    /// Entry point for regular form options. ParseChecklist differs only by passing checklist true,
    /// which reaches SourceFieldOptionQuery.HasQuery negated.
    /// </summary>
    public static LegacyFieldOptionsDefinition Parse(XDocument document, string module, string table, string variant, string field) =>
        ParseCore(document, module, table, variant, field, checklist: false);

    internal static LegacyFieldOptionsDefinition ParseChecklist(XDocument document, string module, string table, string variant, string field) =>
        ParseCore(document, module, table, variant, field, checklist: true);

    private static LegacyFieldOptionsDefinition ParseCore(XDocument document, string module, string table, string variant, string field, bool checklist)
    {
        // The table must match on name and on idname. A missing idname counts as "default", so
        // variant "default" picks a definition without idname. If nothing matches, the result is
        // 404.
        var tableNode = document.Descendants("tables").Elements("table").FirstOrDefault(t => (string?)t.Attribute("name") == table && ((string?)t.Attribute("idname") ?? "default") == variant)
            ?? throw new ApiException(404, "unknown_form", "Nie znaleziono formularza w XML.");
        // Exactly one physical field must match. Zero or two matches give 422, which the callers
        // catch.
        var physical = FormCatalog.PhysicalFields(tableNode).Where(f => (string?)f.Attribute("name") == field).Take(2).ToArray();
        return physical.Length == 1
            ? ParseField(tableNode, physical[0], module, variant, checklist)
            : throw new ApiException(422, "field_options_ambiguous", "Pole nie istnieje lub powtarza się w źródłowym formularzu.");
    }

    /// <summary>
    /// Builds the definition for one field element. Every problem found is added to diagnostics,
    /// and the definition is Supported only when that list stays empty. Passing fingerprint false
    /// leaves SourceFingerprint empty.
    /// </summary>
    internal static LegacyFieldOptionsDefinition ParseField(XElement definition, XElement node, string module, string variant, bool checklist = false, bool fingerprint = true)
    {
        var table = (string?)definition.Attribute("name") ?? "";
        var field = (string?)node.Attribute("name") ?? "";
        var type = (string?)node.Attribute("type") ?? "text";
        // mtype overrides type as the editor name; type itself defaults to "text".
        var editor = (string?)node.Attribute("mtype") ?? type;
        var canonical = SourceLookupEditors.Canonical(editor);
        // selectedit fields keep the caption text as their value, while others keep the idas
        // column value. Only selectedit can allow custom values, and not when editorenabled is
        // "false".
        var valueSemantics = canonical == "selectedit" ? "caption" : "idas";
        var enabled = canonical == "selectedit" && (string?)node.Attribute("editorenabled") != "false";
        var choices = new List<LegacyFieldChoice>();
        var sources = new List<LegacyFieldOptionSource>();
        var diagnostics = new List<string>();
        // Only select and selectedit editors with a valid field name are supported. Other editors
        // are still parsed in full, so their diagnostics and sources are complete.
        if (!FormCatalog.ValidIdentifier(field) || canonical is not ("selectedit" or "select"))
        {
            diagnostics.Add("Ten edytor nie ma adaptera słownikowych opcji formularza.");
        }
        SourceAutoYears? autoYears = null;
        // A failure reading auto years becomes a diagnostic. When auto years are present, option
        // elements are ignored.
        try { autoYears = SourceAutoYears.Read(node); } catch (ApiException exception) { diagnostics.Add(exception.Message); }
        // Taking 1001 detects a list longer than 1000 without reading the rest.
        var literal = autoYears is null ? node.Elements("option").Take(1001).ToArray() : [];
        // Built-in catalogs apply only when there are no literal options. They are chosen by the
        // raw editor name, not the canonical one.
        var nativeCatalog = literal.Length == 0
            ? editor switch
            {
                "maintables" => "main-tables",
                "tables" or "tablename" => "table-names",
                "selectcategory" => "categories",
                _ => null
            }
            : null;
        var nativeCategoryTable = nativeCatalog == "categories" ? (string?)node.Attribute("table") : null;
        // The category catalog needs a valid table attribute and an integer column type.
        if (nativeCatalog == "categories" && (nativeCategoryTable is null || !FormCatalog.ValidIdentifier(nativeCategoryTable) || type is not ("int" or "integer" or "bigint")))
        {
            diagnostics.Add("Wybór kategorii wymaga tabeli źródłowej i liczbowego identyfikatora cat_id.");
        }
        if (nativeCatalog is "main-tables" or "table-names" && type is not ("varchar" or "text" or "longtext"))
        {
            diagnostics.Add("Wybór tabeli wymaga tekstowej nazwy, bez zmiany typu kolumny.");
        }
        // The users source is added only for scalar types, and only when the field has no option
        // elements.
        if (editor == "usersname")
        {
            if (type is not ("int" or "integer" or "tinyint" or "varchar" or "bigint" or "smallint" or "longtext" or "text"))
            {
                diagnostics.Add("Wybór użytkownika wymaga skalarnego pola identyfikatora w źródłowym XML.");
            }
            else if (!literal.Any()) { sources.Add(SourceLookupEditors.Users()); }
        }
        if (literal.Length > 1000)
        {
            diagnostics.Add("Lista źródłowych opcji przekracza obsługiwany rozmiar.");
        }
        // Each option becomes a constant choice, a table source, or a diagnostic; the branches
        // below decide which.
        foreach (var option in literal.Take(1000))
        {
            var source = new LegacyFieldOptionSource((string?)option.Attribute("name") ?? "", (string?)option.Attribute("table"), (string?)option.Attribute("idas") ?? "id", option.Value, (string?)option.Attribute("where") ?? "", (string?)option.Attribute("orderby") ?? "")
            {
                NoCheckDepartment = (string?)option.Attribute("nocheckdept") == "true",
                Conditions = option.Attributes().Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal)).Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).ToArray()
            };
            // An unknown condition rejects the whole option, which is skipped without adding a
            // source or choice.
            if (source.Conditions.Any(condition => !NavigationConditions.Known(condition)))
            {
                diagnostics.Add("Warunkowa opcja zawiera nieobsługiwany warunek.");
                continue;
            }
            // Own-text suggestions replace the option's SQL with a distinct read of non-empty
            // values from the field's own column. For field city in table orders this gives Table
            // orders, IdAs city and Where ifnull(city,'')<>''.
            var own = OwnTextSuggestions(option, table, field, canonical, type);
            if (own)
            {
                source = source with { Table = table, IdAs = field, Where = $"ifnull({field},'')<>''", DistinctValues = true };
            }
            string groupedField;
            // Grouped-caption options keep their table and read distinct values of the groupby
            // column, with distinct captions too.
            if (!own && GroupedCaptionSuggestions(option, canonical, type, out groupedField))
            {
                own = true;
                source = source with { IdAs = groupedField, DistinctValues = true, DistinctCaption = true };
            }
            // Options with a query that SourceFieldOptionQuery accepts are added from it and skip
            // the checks below. An ApiException from it becomes a diagnostic.
            if (!own && SourceFieldOptionQuery.HasQuery(option, !checklist))
            { try { sources.Add(SourceFieldOptionQuery.Create(option, source, definition)); } catch (ApiException exception) { diagnostics.Add(exception.Message); } continue; }
            // Nested elements always fail. The sql, groupby, addtoquery and join attributes fail
            // only for options not matched as suggestion shapes above, because those shapes carry
            // such attributes themselves.
            if (option.HasElements || (!own && option.Attributes().Any(a => a.Name.LocalName is "sql" or "groupby" or "addtoquery" || a.Name.LocalName.Contains("join", StringComparison.OrdinalIgnoreCase))))
            {
                diagnostics.Add("Opcja zawiera SQL, złączenie lub grupowanie wymagające adaptera hosta.");
            }
            else if (string.IsNullOrEmpty(source.Table))
            {
                // A constant option has no table. Its text is the caption, with non-breaking
                // spaces turned into plain ones.
                var constant = source.Template.Replace('\u00a0', ' ');
                if (constant.Length > 2000 || constant.Contains("<%", StringComparison.Ordinal))
                {
                    diagnostics.Add("Dynamiczna stała opcji wymaga adaptera hosta.");
                    continue;
                }
                // selectedit stores the caption itself. select uses the id attribute when present,
                // so <option id="3">Red</option> gives value "3" with caption "Red".
                var value = canonical == "selectedit"
                    ? constant
                    : (string?)option.Attribute("id") ?? constant;
                // For int or bigint select columns the value is normalised to an invariant integer
                // string. Text that is not an integer, or that falls outside the int range on an
                // int column, becomes -999. For example, "007" gives "7", and "3000000000" gives
                // -999 on int but stays as is on bigint.
                var selectNumber = canonical == "select" && type is "int" or "bigint";
            if (selectNumber)
            {
                var clipped = !long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || (type == "int" && number is < int.MinValue or > int.MaxValue);
                if (clipped)
                {
                    number = -999;
                }
                value = number.ToString(CultureInfo.InvariantCulture);
            }
                // A default attribute of "true" marks the preselected choice, and the option's
                // conditions travel with the choice.
                choices.Add(new LegacyFieldChoice(value, constant, (string?)option.Attribute("default") == "true") { Conditions = source.Conditions });
            }
            else
            {
                // Table sources are added even when invalid, so both the diagnostics below and the
                // source count see them.
                sources.Add(source);
                if (!FormCatalog.ValidIdentifier(source.Table) || !FormCatalog.ValidIdentifier(source.IdAs ?? ""))
                {
                    diagnostics.Add("Źródło opcji lub jego idas nie jest fizyczną tabelą i kolumną.");
                }
                // These calls only validate: the template placeholders, the where predicate and
                // the order clause must each parse, and their results are discarded.
                try
                {
                    TemplateFields(source.Template);
                    _ = NavigationPredicate.Compile(source.Where, source.Table, null, null, false);
                    ParseOrder(source.OrderBy, source.Table);
                }
                catch (ApiException exception)
                {
                    diagnostics.Add(exception.Message);
                }
            }
        }
        // dynamicselect is accepted only when it forms a two-level category tree.
        var dynamicSelect = node.Attribute("dynamicselect");
        if (dynamicSelect is not null)
        {
            // The accepted shape is an integer select field on a valid table with no constants and
            // exactly one source. That source must read dk_groups, use idas id, template #nazwa#
            // and order nazwa, and have no conditions or read query. Its where must list top-level
            // groups (idr = 0), and dynamicselect must list children (idr = {id}), both restricted
            // to this table.
            var dynamicCategoryTree = nativeCatalog is null && canonical == "select" && type is "int" or "integer" or "bigint"
                && FormCatalog.ValidIdentifier(table) && choices.Count == 0 && sources is [{ Table: "dk_groups", IdAs: "id", ReadQuery: null, DistinctValues: false } root]
                && root.Conditions.Count == 0 && root.Template.Trim() == "#nazwa#" && root.OrderBy.Trim() == "nazwa" && CategoryPredicate(root.Where, "0", table)
                && CategoryPredicate(dynamicSelect.Value, "{id}", table);
            if (!dynamicCategoryTree)
            {
                diagnostics.Add("Dynamiczny wybór wymaga zgodnych źródłowych warunków kategorii głównej i podkategorii.");
            }
        }
        // More than one table source makes the field unsupported.
        if (sources.Count > 1)
        {
            diagnostics.Add("Wiele dynamicznych źródeł opcji wymaga adaptera kolejności przypisań starego kontrolera.");
        }
        // FormKey joins table and variant with a colon. Supported is fixed from the raw diagnostic
        // count, and duplicates are removed only for output. DynamicCategoryTree is true whenever
        // the attribute exists, but an unmatched tree has already made the definition unsupported.
        return new LegacyFieldOptionsDefinition(module, table + ":" + variant, field, canonical, diagnostics.Count == 0, enabled, valueSemantics, type, choices, sources, diagnostics.Distinct(StringComparer.Ordinal).ToArray())
        {
            AutoYears = autoYears,
            NativeCatalog = nativeCatalog,
            NativeCatalogTable = nativeCategoryTable,
            DynamicCategoryTree = dynamicSelect is not null,
            SourceFingerprint = fingerprint ? Fingerprint(node, sources) : ""
        };
    }

    /// <summary>
    /// Hashes with SHA-256 the field element written without formatting, plus the sorted, distinct
    /// EmptyNumericValues keys of all sources, one per line, and returns uppercase hex. Any change
    /// to the element or to those keys changes the result.
    /// </summary>
    private static string Fingerprint(XElement node, IEnumerable<LegacyFieldOptionSource> sources)
    {
        var users = sources.SelectMany(source => source.EmptyNumericValues?.Keys ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);
        var material = node.ToString(SaveOptions.DisableFormatting) + "\n" + string.Join("\n", users);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Matches a whole predicate of at most 256 characters against one fixed shape, ignoring case.
    /// Parent and table are escaped, so "{id}" matches literally. For example, "(dk_groups.idr = 0
    /// AND dk_groups.tabela = 'orders')" passes for parent 0 and table orders.
    /// </summary>
    private static bool CategoryPredicate(string predicate, string parent, string table) => predicate.Length <= 256
        && Regex.IsMatch(predicate, @"\A\s*\(\s*dk_groups\.idr\s*=\s*" + Regex.Escape(parent) + @"\s+AND\s+dk_groups\.tabela\s*=\s*'" + Regex.Escape(table) + @"'\s*\)\s*\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Recognises an option that suggests existing values of the field itself. It needs selectedit
    /// on a text column, idas equal to the field, text exactly #field#, no nested elements, and
    /// only name, sql, idas, orderby or if attributes.
    /// </summary>
    private static bool OwnTextSuggestions(XElement option, string table, string field, string editor, string type)
    {
        if (editor != "selectedit" || type is not ("varchar" or "text" or "longtext") || !FormCatalog.ValidIdentifier(table) || !FormCatalog.ValidIdentifier(field) || (string?)option.Attribute("idas") != field || option.Value.Trim() != $"#{field}#" || option.HasElements || option.Attributes().Any(a => a.Name.LocalName is not ("name" or "sql" or "idas" or "orderby") && !a.Name.LocalName.StartsWith("if", StringComparison.Ordinal)))
        {
            return false;
        }
        var sql = (string?)option.Attribute("sql");
        if (sql is null || sql.Length > 1000)
        {
            return false;
        }
        try
        {
            // An order clause is allowed only if it is empty or names this field once, with or
            // without the table prefix.
            var order = ParseOrder((string?)option.Attribute("orderby") ?? "", table);
            if (order.Count > 1 || order.Any(o => !o.Column.Equals(field, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }
        catch (ApiException)
        {
            return false;
        }
        var fieldName = Regex.Escape(field);
        // The sql must be exactly SELECT field FROM table WHERE IFNULL(field,'')<>'' GROUP BY
        // field, apart from spacing and case. The match has a 50 ms timeout.
        return Regex.IsMatch(
            sql,
            @"\A\s*SELECT\s+" + fieldName + @"\s+FROM\s+" + Regex.Escape(table) + @"\s+WHERE\s+IFNULL\s*\(\s*" + fieldName + @"\s*,\s*''\s*\)\s*<>\s*''\s+GROUP\s+BY\s+" + fieldName + @"\s*\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));
    }

    /// <summary>
    /// Accepts text suggestions taken from the column named by <c>groupby</c> of the
    /// option's table, shown as <c>#column#</c> and ordered by that column at most.
    /// Any other attribute or nested element is rejected.
    /// </summary>
    private static bool GroupedCaptionSuggestions(XElement option, string editor, string type, out string column)
    {
        // column is assigned before any check, so callers get the groupby value even when false is
        // returned.
        column = (string?)option.Attribute("groupby") ?? "";
        var table = (string?)option.Attribute("table") ?? "";
        if (editor != "selectedit" || type is not ("varchar" or "text" or "longtext") || !FormCatalog.ValidIdentifier(column) ||
            !FormCatalog.ValidIdentifier(table) || option.HasElements || option.Value.Trim() != $"#{column}#" ||
            option.Attributes().Any(a => a.Name.LocalName is not ("name" or "table" or "idas" or "groupby" or "where" or "orderby") &&
                !a.Name.LocalName.StartsWith("if", StringComparison.Ordinal)))
        {
            return false;
        }
        try
        {
            var order = ParseOrder((string?)option.Attribute("orderby") ?? "", table);
            // Copied into a local because a lambda cannot capture an out parameter.
            var groupedColumn = column;
            // As in the own-text case, at most one order column is allowed, and it must be the
            // grouped column.
            return order.Count <= 1 && order.All(o => o.Column.Equals(groupedColumn, StringComparison.OrdinalIgnoreCase));
        }
        catch (ApiException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists the distinct column names used as #name# placeholders, in order of first use; "#code#
    /// - #name# #code#" gives code, name.
    /// </summary>
    public static IReadOnlyList<string> TemplateFields(string template)
    {
        // Templates longer than 2000 characters, or containing %name%, :name: or $:name: tokens or
        // any angle bracket, are refused before scanning.
        if (template.Length > 2000 || Regex.IsMatch(template, @"%[A-Za-z_][A-Za-z0-9_]*%|\$?:[A-Za-z_][A-Za-z0-9_.]*:|<%") || template.Contains('<') || template.Contains('>'))
        {
            throw new ApiException(422, "field_options_template", "Szablon etykiety opcji zawiera nieobsługiwane polecenie hosta.");
        }
        var result = new List<string>();
        for (var index = 0; index < template.Length;)
        {
            var start = template.IndexOf('#', index);
            if (start < 0)
            {
                break;
            }
            // Hash marks pair up left to right, so an odd count leaves one unclosed and throws.
            var end = template.IndexOf('#', start + 1);
            if (end < 0)
            {
                throw new ApiException(422, "field_options_template", "Szablon etykiety ma niedomknięty znacznik pola.");
            }
            var field = template[(start + 1)..end];
            // The text between a pair must be a valid identifier, which rules out expressions.
            if (!FormCatalog.ValidIdentifier(field))
            {
                throw new ApiException(422, "field_options_template", "Etykieta opcji wymaga nieobsługiwanej kolumny lub wyrażenia.");
            }
            if (!result.Contains(field, StringComparer.Ordinal))
            {
                result.Add(field);
            }
            index = end + 1;
        }
        return result;
    }

    /// <summary>
    /// Every placeholder must have a value before any substitution happens; extra keys are allowed.
    /// </summary>
    public static string RenderTemplate(string template, IReadOnlyDictionary<string, string> values)
    {
        var fields = TemplateFields(template);
        foreach (var field in fields)
        {
            if (!values.ContainsKey(field))
            {
                throw new ApiException(422, "field_options_schema", "Brakuje pola wymaganego do etykiety opcji.");
            }
        }
        var rendered = template;
        foreach (var value in values)
        {
            // Each key's #key# token is replaced, and null values render as empty text.
            rendered = rendered.Replace("#" + value.Key + "#", value.Value ?? "", StringComparison.Ordinal);
        }
        return rendered.Replace('\u00a0', ' ');
    }

    /// <summary>
    /// Parses an order clause into at most eight columns, each with a descending flag. Empty or
    /// whitespace input gives an empty list.
    /// </summary>
    public static IReadOnlyList<(string Column, bool Descending)> ParseOrder(string source, string table)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return [];
        }
        var result = new List<(string, bool)>();
        foreach (var part in source.Split(','))
        {
            // Splits on any whitespace. An empty part, as in "a,,b", has no pieces and throws.
            var pieces = part.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (pieces.Length is < 1 or > 2 || (pieces.Length == 2 && !pieces[1].Equals("asc", StringComparison.OrdinalIgnoreCase) && !pieces[1].Equals("desc", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ApiException(422, "field_options_order", "Sortowanie opcji zawiera nieobsługiwane wyrażenie.");
            }
            var column = pieces[0];
            // A prefix equal to the table name, in any case, is removed. With table orders,
            // "Orders.name desc, id" gives (name, true) and (id, false).
            if (column.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase))
            {
                column = column[(table.Length + 1)..];
            }
            // The count check runs before adding, so a ninth column throws.
            if (!FormCatalog.ValidIdentifier(column) || result.Count >= 8)
            {
                throw new ApiException(422, "field_options_order", "Sortowanie opcji nie wskazuje fizycznej kolumny.");
            }
            result.Add((column, pieces.Length == 2 && pieces[1].Equals("desc", StringComparison.OrdinalIgnoreCase)));
        }
        return result;
    }
}
