/*
 * Turns panel definitions in navigation XML into panel field descriptions, and later turns a
 * user's panel selections into a SQL filter plan. Read walks each field under each panels element
 * and derives an id for it. It maps the fieldtype onto a normalised kind and test-compiles the
 * field's relations. An ApiException from those checks marks only that field unsupported, with a
 * reason, instead of failing the whole item. Context narrows visibility and support for the
 * current license and permissions. Compile checks incoming selections against the stored fields,
 * builds one predicate per panel joined by AND with typed values held as named parameters, and
 * passes the result to CompilePredicate.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Navigation;

public static class NavigationPanels
{
    /// <summary>
    /// Returns one field per field element, in document order. If table is not a valid identifier,
    /// each field is still returned but marked unsupported. Ids that still collide after parsing
    /// are all demoted to unsupported at the end rather than dropped.
    /// </summary>
    public static IReadOnlyList<NavigationPanelField> Read(XElement item, string table)
    {
        // The query element's attributes form the source filter context that
        // SourceListFilter.Panel checks join-dependent predicates against. An item with no query
        // element starts from an empty dictionary.
        Dictionary<string, string> sourceAttributes = item.Element("query")?.Attributes()
            .ToDictionary(a => a.Name.LocalName, a => a.Value)
            ?? [];
        // A table attribute on the query element wins; the item table is used only when that
        // attribute is absent.
        if (table != null && !sourceAttributes.ContainsKey("table")) sourceAttributes["table"] = table;
        List<NavigationPanelField> fields = [];
        // Each field is bound as the diagnostic context, so messages built by Unsupported carry
        // this field's XML lines.
        foreach (XElement panelsElement in item.Elements("panels"))
        foreach (XElement field in panelsElement.Elements("field"))
        using (XmlDiagnosticContext.Bind(field))
        {
            string prefix = (string?)panelsElement.Attribute("name") ?? "panels";
            // An unnamed field gets a positional name from the count of fields already read across
            // all panels. For example, the third field read becomes field2.
            string fieldName = (string?)field.Attribute("name") ?? "field" + fields.Count;
            // Underscores are prepended until the generated name matches neither an explicitly
            // named sibling nor an id already emitted, so a field2 that clashes twice becomes
            // __field2. Explicit names are never adjusted; their collisions are caught at the end.
            if (field.Attribute("name") == null)
                while (panelsElement.Elements("field").Any(other => (string?)other.Attribute("name") == fieldName) ||
                       fields.Any(other => other.Id == prefix + "/" + fieldName)) fieldName = "_" + fieldName;
            string id = prefix + "/" + fieldName;
            string kind = (string?)field.Attribute("fieldtype") ?? "";
            // The tablecheck: prefix is matched ignoring case, while table: and every other kind
            // are matched exactly.
            bool tableCheckList = kind.StartsWith("tablecheck:", StringComparison.OrdinalIgnoreCase);
            string relation = (string?)field.Attribute("relation") ?? "";
            string dataType = (string?)field.Attribute("type") ?? "int";
            string caption = (string?)field.Attribute("caption") ?? "";
            // caption2 doubles as the word that joins selected options; it defaults to OR and is
            // trimmed.
            string joinText = ((string?)field.Attribute("caption2") ?? "OR").Trim();
            // Conditions are all attributes whose local name starts with if, taken from the panels
            // element first and then from the field. A condition on the panels element therefore
            // applies to each of its fields.
            NavigationCondition[] conditions = panelsElement.Attributes().Concat(field.Attributes())
                .Where(a => a.Name.LocalName.StartsWith("if", StringComparison.Ordinal))
                .Select(a => new NavigationCondition(a.Name.LocalName, a.Value)).ToArray();
            // Only the first reason is kept. Later steps test for null or use ??=, so an unknown
            // condition outranks a missing table, a default value or a compile failure.
            string? conditionReason = conditions.Any(c => !NavigationConditions.Known(c)) ? "Brak adaptera warunku panelu." : null;
            List<NavigationPanelOption> options = [];
            string? optionsTable = null, optionsValueColumn = null, optionsCaptionColumn = null, selectionTemplate = null, optionsQuery = null;
            bool groupOptions = false;
            string? valuesSource = ((string?)field.Attribute("values_source"))?.Trim();
            // configuration.servers is the only values_source that the checks in the try block let
            // through.
            bool configuredServers = valuesSource == "configuration.servers";
            NavigationPanelRelationQuery? relationQuery = null;
            string? relationQueryText = ((string?)field.Attribute("relation_subquery"))?.Trim();
            string optionsWhere = (string?)field.Attribute("where") ?? "";
            // A missing table records its own reason here; the throw at the top of the try block
            // only stops further parsing.
            if (!FormCatalog.ValidIdentifier(table) && conditionReason == null) conditionReason = "Panel nie ma źródłowej tabeli.";
            if (!string.IsNullOrWhiteSpace((string?)field.Attribute("default")) && conditionReason == null)
                conditionReason = "Źródłowa domyślna wartość panelu wymaga osobnego adaptera.";
            // Every branch below either fills the option settings or throws ApiException. The
            // catch turns the exception into the field's reason, so the field is still added after
            // a failure.
            try
            {
                if (!FormCatalog.ValidIdentifier(table)) throw Unsupported();
                // A values_source is accepted only as configuration.servers on a table: panel with
                // a valid dictionary table, a varchar or text type, no sql: relation and no
                // relation_subquery.
                if (!string.IsNullOrEmpty(valuesSource) && (!configuredServers || !kind.StartsWith("table:", StringComparison.Ordinal) ||
                    !FormCatalog.ValidIdentifier(kind[6..]) || (dataType != "varchar" && dataType != "text") ||
                    relation.StartsWith("sql:", StringComparison.OrdinalIgnoreCase) || relationQueryText is { Length: > 0 }))
                    throw Unsupported("Panel ma nieobsługiwane źródło wartości values_source lub niezgodną definicję filtra.");
                // relation_subquery needs a named dictionary table; a bare table: with inline
                // options is refused.
                if (relationQueryText is { Length: > 0 } && (!kind.StartsWith("table:", StringComparison.Ordinal) || kind == "table:"))
                    throw Unsupported("Atrybut relation_subquery wymaga panelu z tabelą słownika.");
                if (kind is "checkboxlist" or "checkedlist")
                {
                    // An empty caption2 falls back to OR. Unlike the tablecheck path, nothing is
                    // upper-cased here, so a lowercase or is rejected.
                    if (joinText.Length == 0) joinText = "OR";
                    if (joinText is not ("OR" or "AND")) throw Unsupported();
                    string? sql = (string?)field.Attribute("sql");
                    // Only the exact shape SELECT key, caption FROM table is recognised as a
                    // dictionary, with plain identifiers and nothing after the table name.
                    Match dictionarySql = !string.IsNullOrWhiteSpace(sql)
                        ? Regex.Match(sql.Trim(), @"^SELECT\s+([A-Za-z_][A-Za-z0-9_]*),\s*([A-Za-z_][A-Za-z0-9_]*)\s+FROM\s+([A-Za-z_][A-Za-z0-9_]*)\s*$",
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                        : Match.Empty;
                    // checkedlist never uses a dictionary. On checkedlist a matching sql falls
                    // through to the next test and is rejected because sql is non-empty.
                    if (dictionarySql.Success && kind != "checkedlist")
                    {
                        string key = dictionarySql.Groups[1].Value, value = dictionarySql.Groups[2].Value;
                        optionsTable = dictionarySql.Groups[3].Value; optionsValueColumn = key; optionsCaptionColumn = value;
                        // The whole relation is validated as 1 to 8 column relations, and a
                        // trailing colon is trimmed from the caption.
                        EnsurePanelRelation(relation);
                        caption = caption.TrimEnd(':');
                    }
                    else if (!string.IsNullOrWhiteSpace(sql)) throw Unsupported();
                    else
                    {
                        // Without sql, the options come from caption split on |. Each chunk is
                        // value:label or a bare label, and the panel's own caption is cleared.
                        string[] chunks = caption.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                        caption = "";
                        foreach (string chunk in chunks)
                        {
                            int colon = chunk.IndexOf(':');
                            // A chunk without a colon takes its position as its value, so caption
                            // A|B yields values 0 and 1.
                            string value = colon < 0 ? options.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : chunk[..colon].Trim();
                            string itemCaption = colon < 0 ? chunk : chunk[(colon + 1)..].Trim();
                            // checkedlist treats the value as a column and tests value=1. Relation
                            // @ uses the value itself as a finished predicate. Otherwise
                            // Comparison builds relation, operator and literal: relation status
                            // with chunk >=5:Big on int gives status>=5.
                            string predicate = kind == "checkedlist" ? value + "=1" : relation == "@" ? value : Comparison(relation, value, dataType);
                            EnsurePanelRelations(predicate);
                            // The stored option value is the option's position, not the parsed
                            // value. Compile looks options up by that index string and uses the
                            // precomputed predicate.
                            options.Add(new NavigationPanelOption(options.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), itemCaption) { Predicate = predicate });
                        }
                        if (options.Count == 0) throw Unsupported("Panel checkboxlist/checkedlist nie ma opcji w caption ani słownika sql. Atrybut __caption nie zastępuje caption.");
                    }
                }
                else if (tableCheckList || kind.StartsWith("table:", StringComparison.Ordinal))
                {
                    // A bare table: panel lists fixed options from caption2 as value:label or a
                    // bare value. A chunk that starts with a colon has an empty value and is
                    // refused.
                    if (kind == "table:")
                    {
                        foreach (string chunk in ((string?)field.Attribute("caption2") ?? "").Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                        {
                            int colon = chunk.IndexOf(':');
                            if (colon == 0) throw Unsupported("Pusta wartość opcji panelu table:.");
                            options.Add(colon < 0 ? new(chunk, chunk) : new(chunk[..colon], chunk[(colon + 1)..]));
                        }
                        if (options.Count == 0) throw Unsupported();
                    }
                    else if (!configuredServers)
                    {
                        // The dictionary table is whatever follows the prefix. Slicing by the
                        // prefix length works for any casing, because only the length is used.
                        optionsTable = kind[(tableCheckList ? "tablecheck:".Length : "table:".Length)..];
                        string param1 = (string?)field.Attribute("param1") ?? "";
                        // param1 must be #caption# or key#caption#, each part a plain identifier.
                        // For example, id#name# gives value column id and caption column name.
                        Match valueAndCaption = Regex.Match(param1,
                            @"\A(?:(?<value>[A-Za-z_][A-Za-z0-9_]*)?)#(?<caption>[A-Za-z_][A-Za-z0-9_]*)#\z",
                            RegexOptions.CultureInvariant);
                        if (!FormCatalog.ValidIdentifier(optionsTable) || !valueAndCaption.Success)
                            throw Unsupported("Panel table wymaga tabeli i param1 w formacie #podpis# albo klucz#podpis#; brak obsługi złożonej projekcji słownika.");
                        optionsCaptionColumn = valueAndCaption.Groups["caption"].Value;
                        // Without a key the value column stays null. The grouped and
                        // relation_subquery paths later default it to id.
                        optionsValueColumn = valueAndCaption.Groups["value"].Success ? valueAndCaption.Groups["value"].Value : null;
                        // The where filter is compiled against the dictionary table only as a
                        // check; the result is discarded.
                        NavigationPredicate.Compile(optionsWhere, optionsTable);
                        if (tableCheckList)
                        {
                            // Here the join word is upper-cased, so and is accepted as AND.
                            joinText = joinText.Length == 0 ? "OR" : joinText.ToUpperInvariant();
                            if (joinText is not ("OR" or "AND") || dataType is not ("varchar" or "text" or "int" or "bigint") ||
                                relation.StartsWith("sql:", StringComparison.OrdinalIgnoreCase)) throw Unsupported();
                            string? groupedSql = ((string?)field.Attribute("sql"))?.Trim();
                            if (!string.IsNullOrWhiteSpace(groupedSql))
                            {
                                // A grouped projection replaces the value column with the column
                                // that the SQL takes MIN of, and marks the options as grouped.
                                optionsValueColumn = ReadGroupedOptionKey(groupedSql, optionsTable, optionsValueColumn ?? "id", optionsCaptionColumn);
                                groupOptions = true;
                            }
                            caption = caption.TrimEnd(':');
                        }
                    }
                    if (relation.StartsWith("sql:", StringComparison.OrdinalIgnoreCase))
                    {
                        // An sql: relation is kept as a template whose :id: tokens Compile later
                        // replaces with the selected literal.
                        selectionTemplate = relation[4..].Trim();
                        int replacements = 0;
                        // The probe swaps each :id: token for 0 and counts the swaps. A template
                        // without :id:, or a panel with a non-integer type, is rejected; otherwise
                        // the probe is test-compiled.
                        string probe = NavigationSqlText.Rewrite(selectionTemplate, null, false, token =>
                        {
                            if (!token.Equals(":id:", StringComparison.OrdinalIgnoreCase)) return token;
                            replacements++;
                            return "0";
                        });
                        if (replacements == 0 || dataType is not ("int" or "bigint")) throw Unsupported();
                        EnsurePanelRelations(probe);
                    }
                    else EnsurePanelRelation(relation);
                    // The relation query is built from the subquery's FROM table, its projected
                    // column and its WHERE column, in that order.
                    if (relationQueryText is { Length: > 0 })
                    {
                        // Bounded subset of MySQL derived tables: one projected column, one selected-table relation.
                        Match subquery = Regex.Match(
                            relationQueryText,
                            @"\ASELECT\s+([A-Za-z_][A-Za-z0-9_]{0,63})\s+FROM\s+([A-Za-z_][A-Za-z0-9_]{0,63})\s+WHERE\s+([A-Za-z_][A-Za-z0-9_]{0,63})\s*=\s*:tableSelect:\z",
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
                        // The subquery cannot be combined with an sql: template or with several
                        // relations, and needs an int or bigint type.
                        if (!subquery.Success || selectionTemplate != null || relation.Contains(';') || dataType is not ("int" or "bigint"))
                            throw Unsupported("Atrybut relation_subquery wymaga jednej relacji liczbowej i SELECT z parametrem :tableSelect:.");
                        relationQuery = new(subquery.Groups[2].Value, subquery.Groups[1].Value, subquery.Groups[3].Value);
                        // The relation query's predicate is probed with 0 against the source
                        // filter context before it is accepted.
                        SourceListFilter.Panel(sourceAttributes, relationQuery.Predicate(relation, "0"));
                        optionsValueColumn ??= "id";
                        // An optional sql projection of the dictionary must read only the
                        // dictionary table, and the field must then have no where attribute of its
                        // own.
                        optionsQuery = ((string?)field.Attribute("sql"))?.Trim();
                        if (!string.IsNullOrWhiteSpace(optionsQuery))
                        {
                            SourceSummarySql query = SourceSummarySql.Validate(
                                optionsQuery, null, null, tableQuery: true, dashboardMetric: false);
                            if (query.Tables.Count != 1 || !query.PrimaryTables.Contains(optionsTable) || optionsWhere.Length != 0)
                                throw Unsupported("Projekcja sql słownika relation_subquery musi odczytywać tylko tabelę słownika i zawierać własny warunek.");
                        }
                        else optionsQuery = null;
                    }
                    // Both table kinds are renamed, so Compile only ever sees select or
                    // tablecheck.
                    kind = tableCheckList ? "tablecheck" : "select";
                }
                else if (kind == "userlist")
                {
                    EnsurePanelRelation(relation);
                    // userlist always reads login captions and id values from dk_users rows whose
                    // visdel is null or 0, replacing any where attribute.
                    optionsTable = "dk_users"; optionsValueColumn = "id"; optionsCaptionColumn = "login"; optionsWhere = "ifnull(visdel,0)=0";
                }
                else if (kind == "onlyowner")
                {
                    // Relations separated by ; or , are normalised to ;, so that Compile can split
                    // on ; alone; for example, a, b becomes a;b.
                    relation = string.Join(';', relation.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    EnsurePanelRelation(relation);
                    string? join = (string?)field.Attribute("caption2");
                    // caption2 names a member-list column; it is probed with a LIKE on
                    // comma-delimited ids, the same shape Compile emits.
                    if (!string.IsNullOrEmpty(join)) EnsurePanelRelations(join + " LIKE '%,1,%'");
                    caption = "Tylko moje";
                }
                else if (kind == "text")
                {
                    // Without an explicit type, a text panel is numeric double rather than the int
                    // used elsewhere.
                    if (field.Attribute("type") == null) dataType = "double";
                    int replacements = 0;
                    // The where filter must contain :input_value:. It is probed with 0 and then
                    // kept as the template Compile fills with the typed number.
                    string relationProbe = NavigationSqlText.Rewrite(optionsWhere, null, false, token =>
                    {
                        if (!token.Equals(":input_value:", StringComparison.OrdinalIgnoreCase)) return token;
                        replacements++;
                        return "0";
                    });
                    if (replacements == 0 || dataType is not ("int" or "bigint" or "double" or "float" or "decimal"))
                        throw Unsupported("Panel fieldtype=text wymaga zamkniętego liczbowego where z parametrem :input_value:. Inne pola tekstowe wymagają adaptera.");
                    EnsurePanelRelations(relationProbe);
                    selectionTemplate = optionsWhere;
                    kind = "number";
                }
                else if (kind is "dateyear" or "datemonth" or "dateyearmonth" or "datemonthyear" or "dateyearmonthday" or "datebetween")
                {
                    EnsurePanelRelation(relation);
                    // Date kinds need exactly one relation and a date or datetime type.
                    if (relation.Contains(';') || dataType is not ("date" or "datetime"))
                        throw Unsupported();
                    // The date kinds collapse to year, month, yearmonth, date or range;
                    // datebetween is the only remaining case and maps to range.
                    kind = kind switch
                    {
                        "dateyear" => "year",
                        "datemonth" => "month",
                        "dateyearmonth" or "datemonthyear" => "yearmonth",
                        "dateyearmonthday" => "date",
                        _ => "range"
                    };
                }
                else throw Unsupported("Brak adaptera typu panelu fieldtype=" + ErrorRedaction.Identifier(kind, 80) + ".");
                // This catches an explicitly named field that repeats an id already emitted, so
                // the later copy gets a reason from this throw.
                if (fields.Any(f => f.Id == id)) throw Unsupported();
            }
            catch (ApiException exception)
            {
                // Any earlier reason is kept. Panel-unsupported errors pass their message through;
                // other codes get a generic message that includes the code.
                conditionReason ??= exception.Code == "navigation_panel_unsupported"
                    ? exception.Message
                    : "Nie można skompilować źródłowej relacji lub warunku panelu (" + exception.Code + "). Szczegóły w diagnostyce XML.";
            }
            // The field is added whether or not it parsed, and Supported is true only when no
            // reason was recorded. OwnerMembers is filled only for onlyowner, the one kind never
            // renamed.
            fields.Add(new(id, caption, kind, conditionReason == null, conditionReason, options) {
                Relation = relation, DataType = dataType, Join = joinText, OptionsTable = optionsTable,
                SelectionTemplate = selectionTemplate,
                OwnerMembers = kind == "onlyowner" ? ((string?)field.Attribute("caption2") ?? "").Trim() : "",
                XmlSource = XmlDiagnosticContext.Describe(field),
                OptionsValueColumn = optionsValueColumn, OptionsCaptionColumn = optionsCaptionColumn, OptionsWhere = optionsWhere, Conditions = conditions,
                OptionsQuery = optionsQuery, GroupOptions = groupOptions, RelationQuery = relationQuery, UsesConfiguredServers = configuredServers
            });

            // Validation only. A predicate that needs joined tables is checked through the source
            // filter. Others are compiled against the table, and only a
            // navigation_condition_unsupported failure retries through the source filter. Date
            // constants are filled with today's date first.
            void EnsurePanelRelations(string predicate)
            {
                if (NavigationSqlText.NeedsJoinedContext(predicate, table))
                    SourceListFilter.Panel(sourceAttributes, ReplaceDateConstants(predicate, DateTime.Today));
                else
                    try
                    {
                        NavigationPredicate.Compile(ReplaceDateConstants(predicate, DateTime.Today), table);
                    }
                    catch (ApiException exception) when (exception.Code == "navigation_condition_unsupported")
                    {
                        SourceListFilter.Panel(sourceAttributes, ReplaceDateConstants(predicate, DateTime.Today));
                    }
            }
            // Each relation is probed as relation=0. For example, a;b checks a=0 and b=0; an empty
            // string or more than 8 parts is refused.
            void EnsurePanelRelation(string relation)
            {
                string[] expressions = relation.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (expressions.Length is < 1 or > 8)
                    throw Unsupported("Panel wymaga od 1 do 8 poprawnych relacji w atrybucie relation.");
                foreach (string expression in expressions) EnsurePanelRelations(expression + "=0");
            }
        }
        // Every field sharing an id with another, the first copy included, is marked unsupported.
        // A clash with an existing reason therefore ends with the ambiguity reason.
        HashSet<string> duplicates = fields.GroupBy(f => f.Id, StringComparer.Ordinal)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
        return fields.Select(f => duplicates.Contains(f.Id)
            ? f with { Supported = false, UnsupportedReason = "Tożsamość panelu nie jest jednoznaczna." } : f).ToArray();
    }

    /// <summary>
    /// Accepts only SELECT MIN(key) AS keyAlias, IFNULL(caption,'') AS caption FROM table GROUP BY
    /// caption, matched ignoring case, and returns the MIN column. For example, MIN(nr) AS id with
    /// alias id returns nr.
    /// </summary>
    private static string ReadGroupedOptionKey(string sql, string table, string keyAlias, string caption)
    {
        Match grouped = Regex.Match(sql,
            @"\ASELECT\s+MIN\(\s*([A-Za-z_][A-Za-z0-9_]{0,63})\s*\)\s+AS\s+([A-Za-z_][A-Za-z0-9_]{0,63})\s*,\s*IFNULL\(\s*([A-Za-z_][A-Za-z0-9_]{0,63})\s*,\s*''\s*\)\s+AS\s+([A-Za-z_][A-Za-z0-9_]{0,63})\s+FROM\s+([A-Za-z_][A-Za-z0-9_]{0,63})\s+GROUP\s+BY\s+([A-Za-z_][A-Za-z0-9_]{0,63})\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        if (!grouped.Success || !keyAlias.Equals(grouped.Groups[2].Value, StringComparison.OrdinalIgnoreCase) ||
            !caption.Equals(grouped.Groups[3].Value, StringComparison.OrdinalIgnoreCase) ||
            !caption.Equals(grouped.Groups[4].Value, StringComparison.OrdinalIgnoreCase) ||
            !table.Equals(grouped.Groups[5].Value, StringComparison.OrdinalIgnoreCase) ||
            !caption.Equals(grouped.Groups[6].Value, StringComparison.OrdinalIgnoreCase))
            throw Unsupported("Panel tablecheck wymaga grupowania po kolumnie etykiety z param1 w tabeli wskazanej przez fieldtype.");
        return grouped.Groups[1].Value;
    }

    /// <summary>
    /// Applies license and permission conditions per field. A hidden field gets no new reason, and
    /// an existing reason is never overwritten.
    /// </summary>
    public static IReadOnlyList<NavigationPanelField> Context(
        IReadOnlyList<NavigationPanelField> fields,
        LicenseStatus license,
        NavigationPermissionContext? permissions) =>
        fields.Select(f =>
        {
            string? reason = NavigationConditions.Rejection(f.Conditions, license, permissions, out bool hidden);
            return f with { Visible = f.Visible && !hidden, Supported = f.Supported && reason == null, UnsupportedReason = f.UnsupportedReason ?? (hidden ? null : reason) };
        }).ToArray();

    /// <summary>
    /// The public entry always builds the subquery form, never the flat form.
    /// </summary>
    public static NavigationPredicatePlan Compile(
        NavigationItem item,
        IReadOnlyDictionary<string, NavigationPanelValue>? values,
        IReadOnlyList<string>? schema,
        string? userId,
        LicenseStatus license,
        NavigationPermissionContext? permissions,
        DateTime now,
        bool nativeRows = false)
        => Compile(item, values, schema, userId, license, permissions, now, nativeRows, false);

    /// <summary>
    /// values maps panel ids, plus the optional $native/fscolor key, to selections. The result is
    /// either a flat predicate with its values or a plan from CompilePredicate.
    /// </summary>
    internal static NavigationPredicatePlan Compile(
        NavigationItem item,
        IReadOnlyDictionary<string, NavigationPanelValue>? values,
        IReadOnlyList<string>? schema,
        string? userId,
        LicenseStatus license,
        NavigationPermissionContext? permissions,
        DateTime now,
        bool nativeRows,
        bool flatRows,
        string ownerColumn = "id")
    {
        using var context = XmlDiagnosticContext.Bind(item.XmlSource);
        // With no selections there is no filter and no parameters.
        if (values == null || values.Count == 0) return new("", [], []);
        // One entry beyond the panel count is allowed for the colour key, with a hard ceiling of
        // 64.
        if (values.Count > item.Panels.Count + 1 || values.Count > 64) throw Invalid();
        var predicates = new List<string>();
        bool hasYear = false;
        var panelData = new Dictionary<string, object>(StringComparer.Ordinal);
        // Validates the value through Literal, then stores it under the next name _g5_panel0,
        // _g5_panel1, and so on, returning the :name: token. Text and date values stay strings;
        // numbers become long when they parse as integers, otherwise decimal. For example, 12 on
        // an int panel is stored as 12L.
        string DataLiteral(string value, string type)
        {
            string literal = Literal(value, type);
            object typed = type is "varchar" or "text" or "date" or "datetime" ? value
                : long.TryParse(literal, System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out long number) ? number
                : decimal.Parse(literal, System.Globalization.CultureInfo.InvariantCulture);
            string name = "_g5_panel" + panelData.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            panelData.Add(name, typed);
            return ":" + name + ":";
        }
        foreach ((string id, NavigationPanelValue? value) in values)
        {
            if (id == "$native/fscolor")
            {
                // The colour filter needs an fscolor column in the schema and exactly one selected
                // mark, with no range or ownership flag.
                if (!schema!.Contains("fscolor") || value == null || value.Own || value.From != null || value.To != null || value.Selected?.Count != 1) throw Invalid();
                string mark = value.Selected[0];
                string column = item.Table + ".fscolor";
                // marked means non-zero and unmarked means null or zero. A number must be written
                // in canonical form and be at most 0xFFFFFF, so 007 is refused.
                if (mark == "marked") predicates.Add(column + "<>0");
                else if (mark == "unmarked") predicates.Add("(" + column + " IS NULL OR " + column + "=0)");
                else if (int.TryParse(mark, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out int colour) &&
                    colour.ToString(System.Globalization.CultureInfo.InvariantCulture) == mark && colour <= 0xFFFFFF) predicates.Add(column + "=" + mark);
                else throw Invalid();
                continue;
            }
            NavigationPanelField? field = item.Panels.SingleOrDefault(f => f.Id == id);
            using var fieldContext = XmlDiagnosticContext.Bind(field?.XmlSource ?? item.XmlSource);
            if (field == null || value == null) throw Invalid();
            // Conditions are checked again at compile time, because license or permissions may
            // differ from when Context ran.
            if (!field.Supported || NavigationConditions.Rejection(field.Conditions, license, permissions) != null)
                throw new ApiException(422, "navigation_panel_unsupported", field.UnsupportedReason ?? "Panel nie jest dostępny w bieżącym kontekście.");
            IReadOnlyList<string> selected = value.Selected ?? [];
            // At most 100 distinct selections are allowed, each up to 512 characters and none
            // null.
            if (selected.Count > 100 || selected.Any(s => s == null || s.Length > 512) ||
                selected.Distinct(StringComparer.Ordinal).Count() != selected.Count) throw Invalid();
            if (field.Kind is "checkboxlist" or "checkedlist" or "tablecheck")
            {
                // Panels without a dictionary never read these relations; their option predicates
                // already hold them.
                string[] relations = field.Relation.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                var terms = new List<string>();
                foreach (string key in selected)
                {
                    // For tablecheck, an empty key is skipped rather than matched.
                    if (field.Kind == "tablecheck" && key.Length == 0) continue;
                    // A dictionary-backed key is ORed across all relations. Relations a;b with key
                    // 7 give a=:_g5_panel0: OR b=:_g5_panel0:.
                    if (field.OptionsTable != null)
                    {
                        string literal = DataLiteral(key, field.DataType);
                        terms.Add(string.Join(" OR ", relations.Select(relation => relation + "=" + literal)));
                        continue;
                    }
                    // Fixed options are found by their index string, and their stored predicate
                    // gets the current date constants.
                    NavigationPanelOption option = field.Options.SingleOrDefault(o => o.Value == key) ?? throw Invalid();
                    terms.Add(ReplaceDateConstants(option.Predicate!, now));
                }
                // Terms are joined by the field's Join word, so two AND terms become ((t1) AND
                // (t2)). Selecting nothing adds no predicate.
                if (terms.Count != 0) predicates.Add("(" + string.Join(" " + field.Join + " ", terms.Select(s => "(" + s + ")")) + ")");
            }
            else if (field.Kind is "select" or "userlist")
            {
                // select and userlist take at most one value; no selection adds no predicate.
                if (selected.Count > 1) throw Invalid();
                if (selected.Count == 1)
                {
                    // Only fixed options are checked for membership. A dictionary-backed value is
                    // not looked up in its table here.
                    if (field.OptionsTable == null && !field.Options.Any(o => o.Value == selected[0])) throw Invalid();
                    string literal = DataLiteral(selected[0], field.DataType);
                    if (field.SelectionTemplate != null)
                        predicates.Add("(" + NavigationSqlText.Rewrite(field.SelectionTemplate, null, false,
                            token => token.Equals(":id:", StringComparison.OrdinalIgnoreCase) ? literal : token) + ")");
                    else if (field.RelationQuery is { } dictionaryQuery && NavigationPanelRelationQuery.Enabled(permissions))
                    {
                        // The dictionary path runs only when the relation query is enabled for
                        // these permissions; otherwise the plain equality below is used.
                        string dictionaryAlias = field.OptionsTable!;
                        string projectedValue = field.OptionsValueColumn!;
                        // With a projection, the dictionary reads from that SQL under the
                        // dictionary table's name as its alias.
                        string dictionarySource = field.OptionsQuery == null ? dictionaryAlias : "(" + field.OptionsQuery + ") AS " + dictionaryAlias;
                        predicates.Add($"({literal} IN (SELECT {dictionaryAlias}.{projectedValue} FROM {dictionarySource}) AND {dictionaryQuery.Predicate(field.Relation, literal)})");
                    }
                    else
                    {
                        string[] relations = field.Relation.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                        var terms = relations.Select(r => r + "=" + literal).ToList();
                        // A userlist selection also matches rows whose relation is -1. This term
                        // is added for each split part of the Relation string.
                        if (field.Kind == "userlist") terms.AddRange(relations.Select(r => r + "=-1"));
                        predicates.Add("(" + string.Join(" OR ", terms) + ")");
                    }
                }
            }
            else if (field.Kind == "onlyowner" && value.Own)
            {
                // userId must be a positive integer made of digits only; no sign or spaces are
                // allowed.
                if (!long.TryParse(userId, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long ownerId) || ownerId <= 0L) throw Invalid();
                var terms = new List<string>();
                foreach (string relation in field.Relation.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    // The last dotted segment picks the format. A uprawnieni column holds
                    // ;-delimited ids and uprawnieni2 holds ,-delimited ids, and -1 also matches.
                    // For user 42 on t.uprawnieni this gives t.uprawnieni LIKE '%;42;%' OR
                    // t.uprawnieni LIKE '%;-1;%'.
                    string lastName = relation.Split('.')[^1];
                    terms.Add(lastName is "uprawnieni" or "uprawnieni2"
                        ? "(" + relation + " LIKE " + Quote("%" + (lastName == "uprawnieni" ? ";" : ",") + userId + (lastName == "uprawnieni" ? ";" : ",") + "%") + " OR " + relation + " LIKE " + Quote(lastName == "uprawnieni" ? "%;-1;%" : "%,-1,%") + ")"
                        : "(" + relation + "=" + userId + " OR " + relation + "=-1)");
                }
                // The member-list column from caption2 adds one more OR term on comma-delimited
                // ids.
                if (field.OwnerMembers.Length > 0) terms.Add(field.OwnerMembers + " LIKE " + Quote("%," + userId + ",%"));
                predicates.Add("(" + string.Join(" OR ", terms) + ")");
            }
            else if (field.Kind == "number")
            {
                // A number panel uses only From, typed and placed into the :input_value: template;
                // any To is refused.
                if (!string.IsNullOrEmpty(value.From))
                {
                    string literal = DataLiteral(value.From, field.DataType);
                    predicates.Add("(" + NavigationSqlText.Rewrite(field.SelectionTemplate ?? throw Invalid(), null, false,
                        token => token.Equals(":input_value:", StringComparison.OrdinalIgnoreCase) ? literal : token) + ")");
                }
                if (value.To != null) throw Invalid();
            }
            else if (field.Kind is "year" or "month" or "yearmonth" or "date" or "range")
            {
                if (!string.IsNullOrEmpty(value.From))
                {
                    // A four-character yearmonth value is read as a whole year, so it spans twelve
                    // months instead of one.
                    bool fourDigitYearMonth = field.Kind == "yearmonth" && value.From.Length == 4;
                    DateTime start = ParseDate(value.From, fourDigitYearMonth ? "year" : field.Kind, now), end = fourDigitYearMonth ? start.AddYears(1) : field.Kind switch
                    {
                        "year" => start.AddYears(1),
                        "month" or "yearmonth" => start.AddMonths(1),
                        _ => start.AddDays(1)
                    };
                    if (field.Kind == "range" && !string.IsNullOrEmpty(value.To))
                    {
                        // The range's To date is inclusive, because the end becomes the day after
                        // it.
                        end = ParseDate(value.To, "date", now).AddDays(1);
                    }
                    // A To earlier than From makes end not after start, and the selection is
                    // refused.
                    if (end <= start) throw Invalid();
                    predicates.Add("(" + field.Relation + ">=" + Quote(start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) +
                        " AND " + field.Relation + "<" + Quote(end.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) + ")");
                    // Only year and yearmonth selections set the year flag. A four-character
                    // yearmonth counts because its kind is still yearmonth.
                    hasYear = hasYear || field.Kind is "year" or "yearmonth";
                }
                else if (!string.IsNullOrEmpty(value.To))
                {
                    if (field.Kind != "range") throw Invalid();
                    // A range with only To has an open start and keeps rows before the day after
                    // To.
                    predicates.Add(field.Relation + "<" + Quote(ParseDate(value.To, "date", now).AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
            // These checks refuse fields that were filled in but do not belong to the panel kind:
            // range values outside number and date kinds, the ownership flag outside onlyowner,
            // and list selections on kinds that take none.
            if (field.Kind is not ("number" or "year" or "month" or "yearmonth" or "date" or "range") && (value.From != null || value.To != null)) throw Invalid();
            if (field.Kind != "onlyowner" && value.Own) throw Invalid();
            if (field.Kind is "number" or "onlyowner" or "yearmonth" or "year" or "date" or "month" or "range" && selected.Count != 0) throw Invalid();
        }
        // Panels always combine with AND; OR happens only inside a single panel.
        string predicate = string.Join(" AND ", predicates);
        // The flat form quotes string tokens and returns the raw values next to the predicate.
        if (flatRows) return new NavigationPredicatePlan("", [], []) { FlatPredicate = BindTextParameters(predicate, panelData), FlatValues = panelData, HasYearFilter = hasYear };
        return CompilePredicate(item, predicate, schema, userId, permissions, now, panelData, nativeRows, ownerColumn) with { HasYearFilter = hasYear };
    }

    /// <summary>
    /// Compiles the predicate straight against the item table when it can. Otherwise it wraps it in
    /// a source-list query whose matching owner or native ids filter the table.
    /// </summary>
    internal static NavigationPredicatePlan CompilePredicate(
        NavigationItem item,
        string predicate,
        IReadOnlyList<string>? schema,
        string? userId,
        NavigationPermissionContext? permissions,
        DateTime now,
        IReadOnlyDictionary<string, object>? data = null,
        bool nativeRows = false,
        string ownerColumn = "id")
    {
        data ??= new Dictionary<string, object>();
        // A join-free predicate is tried directly first. Only the two listed error codes fall
        // through to the subquery path; any other error propagates.
        if (!NavigationSqlText.NeedsJoinedContext(predicate, item.Table))
        {
            try { return NavigationPredicate.Compile(predicate, item.Table, schema, data); }
            catch (ApiException exception) when (exception.Code == "navigation_condition_unsupported" || exception.Code == "child_context_missing") { }
        }
        // The item's filter attributes give the join context; without them, only the item table is
        // used.
        IReadOnlyDictionary<string, string> sourceAttributes = item.FilterAttributes.Count > 0
            ? item.FilterAttributes
            : new Dictionary<string, string> { ["table"] = item.Table };
        string parameterPredicate = BindTextParameters(predicate, data);
        SourceReadTableQuery query = nativeRows
            ? SourceListFilter.NativeRows(sourceAttributes, parameterPredicate, data.Keys.ToHashSet(StringComparer.Ordinal), schema, ownerColumn)
            : SourceListFilter.Panel(sourceAttributes, parameterPredicate, data.Keys.ToHashSet(StringComparer.Ordinal), schema, ownerColumn);
        SourceSqlBoundCommand bound = SourceListFilter.Bind(query, userId, now, permissions, data);
        // The bound parameters are renamed by position to @navp0, @navp1, and so on, and the SQL
        // is rewritten through the name map. Names that are not mapped stay as they are.
        NavigationParameter[] parameters = bound.Parameters
            .Select((p, index) => new NavigationParameter("@navp" + index.ToString(System.Globalization.CultureInfo.InvariantCulture), p.Value))
            .ToArray();
        Dictionary<string, string> names = bound.Parameters
            .Select((p, index) => (Source: p.Name, Target: parameters[index].Name))
            .ToDictionary(p => p.Source, p => p.Target, StringComparer.Ordinal);
        string sql = NavigationSqlText.Rewrite(bound.Sql,
            name => names.GetValueOrDefault(name, name));
        // A column other than id is passed through PascalDatabaseHost.Identifier; id is used bare.
        string ownerPredicate = ownerColumn == "id" ? "id" : global::RalroRen.Web.Forms.PascalDatabaseHost.Identifier(ownerColumn);
        // Native rows match through the source identity expression. Otherwise the result is
        // `table`.id IN (SELECT g5_panel_filter.id FROM (sql) AS g5_panel_filter).
        return new(nativeRows
            ? SourceListIdentity.RowPredicate(item.Table, sql, "g5_panel_filter", item.SourceProjection.NativeIdentity.Expression, ownerColumn)
            : "`" + item.Table + "`." + ownerPredicate + " IN (SELECT g5_panel_filter." + ownerPredicate + " FROM (" + sql + ") AS g5_panel_filter)", parameters, [])
        {
            SourceTables = query.Tables, SourcePrimaryTables = query.PrimaryTables
        };
    }

    /// <summary>
    /// Tokens whose stored value is a string are wrapped in single quotes. Numeric tokens and
    /// unknown tokens are left bare.
    /// </summary>
    private static string BindTextParameters(string predicate, IReadOnlyDictionary<string, object> data) =>
        NavigationSqlText.Rewrite(predicate, null, false,
            token => data.TryGetValue(token.Trim(':'), out var value) && value is string ? Quote(token) : token);

    /// <summary>
    /// Parses exactly yyyy, MM, yyyy-MM or yyyy-MM-dd by kind; every other kind uses the full date
    /// form.
    /// </summary>
    private static DateTime ParseDate(string source, string kind, DateTime now)
    {
        string[] formats = kind switch
        {
            "year" => ["yyyy"],
            "month" => ["MM"],
            "yearmonth" => ["yyyy-MM"],
            _ => ["yyyy-MM-dd"]
        };
        if (!DateTime.TryParseExact(source, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime value)) throw Invalid();
        if (kind == "year") value = new DateTime(value.Year, 1, 1);
        // A month alone is placed in the year of now, on its first day.
        if (kind == "month") value = new DateTime(now.Year, value.Month, 1);
        // Years outside 1901 to 9998 are refused.
        if (value.Year is < 1901 or > 9998) throw Invalid();
        return value;
    }

    private static string Comparison(string relation, string source, string type)
    {
        // The bracket shorthands are rewritten first: [[]] becomes <>, [[ becomes <, and ]]
        // becomes >. For example, [[10 becomes <10.
        if (source.StartsWith("[[]]", StringComparison.Ordinal)) source = "<>" + source[4..];
        else if (source.StartsWith("[[", StringComparison.Ordinal)) source = "<" + source[2..];
        else if (source.StartsWith("]]", StringComparison.Ordinal)) source = ">" + source[2..];
        Match operation = Regex.Match(source, "^(<>|!=|<=|>=|=|<|>)?(.*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        // Without an operator, equality is used and the whole text is the value.
        string comparer = operation.Groups[1].Success ? operation.Groups[1].Value : "=";
        string raw = operation.Groups[2].Value.Trim();
        // The comparison wraps the literal like relation= but adds relation IS NULL when the value
        // is a legacy empty date.
        string predicate = relation + comparer + Literal(raw, type);
        // The inherited filter_query counts documents with a missing date under equality with an empty date.
        return comparer == "=" && SourceTemporalFields.IsLegacyEmptyDate(raw)
            ? "(" + predicate + " OR " + relation + " IS NULL)" : predicate;
    }

    /// <summary>
    /// Text and date types are quoted. Numbers must parse as invariant decimals, with an optional
    /// sign and point.
    /// </summary>
    private static string Literal(string source, string type)
    {
        if (type is "varchar" or "text" or "date" or "datetime") return Quote(source);
        if (!decimal.TryParse(source, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out decimal value)) throw Invalid();
        // int and bigint values must be whole and within their type's range, so 2.5 or 3000000000
        // on an int panel is refused.
        if (type is "int" or "bigint" && (value != decimal.Truncate(value) || value < long.MinValue || value > long.MaxValue || (type == "int" && (value < int.MinValue || value > int.MaxValue))))
            throw Invalid();
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// #now_date# becomes a quoted date and :now_date: becomes a bare date, both in yyyy-MM-dd
    /// form.
    /// </summary>
    public static string ReplaceDateConstants(string source, DateTime now) =>
        source.Replace("#now_date#", Quote(now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), StringComparison.Ordinal)
            .Replace(":now_date:", now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>
    /// Single quotes are doubled, so it's becomes 'it''s'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    /// <summary>
    /// The message appends the first two lines of the bound XML diagnostic context, when there are
    /// any.
    /// </summary>
    private static ApiException Unsupported(string? reason = null)
    {
        string context = string.Join(Environment.NewLine, XmlDiagnosticContext.Lines(XmlDiagnosticContext.Current).Take(2));
        return new ApiException(422, "navigation_panel_unsupported",
            "Nieobsługiwany panel XML. " + (reason ?? "Niepoprawny format opcji, relacji lub nieobsługiwany warunek panelu.") + (context.Length == 0 ? "" : Environment.NewLine + context));
    }
    /// <summary>
    /// Invalid signals a bad request (400) about the user's selection. Unsupported signals an
    /// unprocessable panel definition (422).
    /// </summary>
    private static ApiException Invalid() => new(400, "navigation_panel_invalid", "Niepoprawny wybór źródłowego filtra listy.");
}
