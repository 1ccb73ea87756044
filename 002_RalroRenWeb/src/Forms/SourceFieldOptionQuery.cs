/*
 * Turns a field's option element into a validated source query and binds that query to the record
 * being edited. HasQuery decides whether an option needs such a query. Create checks the option's
 * attributes, fixes the ID and template columns, rewrites a star projection, merges addtoquery
 * into the where condition, and records which record fields the query's macros depend on. Bind
 * takes the source that Create returned and passes the record's current values, together with the
 * numeric defaults found for empty fields, to the prepared read query.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Validates the source query behind a field's option list and binds it
/// to the values of the record being edited.</summary>
internal static partial class SourceFieldOptionQuery
{
    /// <summary>
    /// Any sql, addtoquery, groupby, having or join-like attribute means a query. Otherwise, when
    /// context is true, a where containing a colon or the word SELECT or NOW also counts: where "a
    /// = :x:" gives true and where "a = 1" gives false.
    /// </summary>
    internal static bool HasQuery(System.Xml.Linq.XElement option, bool context = true)
    {
        if (!option.Attributes().Any(attribute =>
                attribute.Name.LocalName is "sql" or "addtoquery" or "groupby" or "having"
                || attribute.Name.LocalName.Contains("join", StringComparison.OrdinalIgnoreCase)))
        {
            return context && DynamicCondition().IsMatch(
                (string?)option.Attribute("where") ?? "");
        }
        return true;
    }

    /// <summary>Checks the option's attributes and projection and prepares its read query.</summary>
    internal static LegacyFieldOptionSource Create(System.Xml.Linq.XElement option,
        LegacyFieldOptionSource source, System.Xml.Linq.XElement owner)
    {
        // Child elements and any attribute outside the allowed set are rejected, except names such
        // as leftjoin2 or dynamicleftjoin and names starting with "if".
        if (option.HasElements || option.Attributes().Any(attribute =>
                attribute.Name.LocalName
                    is not ("name" or "idas" or "table" or "where" or "sql"
                        or "addtoquery" or "orderby" or "groupby" or "default" or "having")
                && !dynamicLeftJoin().IsMatch(attribute.Name.LocalName)
                && !attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal)))
        {
            throw Bad();
        }
        var templateColumns = LegacyFieldOptionsService.TemplateFields(source.Template);
        // The ID column always comes first, as IdAs or "id", followed by the template's fields
        // without case-insensitive duplicates.
        var queryColumns = new[] { source.IdAs ?? "id" }
            .Concat(templateColumns).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (queryColumns.Length > 32 || queryColumns.Any(field => !FormCatalog.ValidIdentifier(field)))
        {
            throw Bad();
        }
        var query = (string?)option.Attribute("sql") ?? "";
        // An empty table becomes null so that the sql's FROM table can fill it in.
        var table = string.IsNullOrEmpty(source.Table) ? null : source.Table;
        if (query.Length > 0)
        {
            // A custom sql cannot be combined with join attributes.
            if (option.Attributes().Any(attribute => attribute.Name.LocalName.Contains(
                    "join", StringComparison.OrdinalIgnoreCase)))
            {
                throw Bad();
            }
            // The lazy fields group stops at the first FROM, and the match times out after 100 ms.
            var match = Select().Match(query);
            if (!match.Success)
            {
                throw Bad();
            }
            table ??= match.Groups["table"].Value;
            // A declared table must agree with the FROM table, compared case-insensitively.
            if (!table.Equals(match.Groups["table"].Value, StringComparison.OrdinalIgnoreCase))
            {
                throw Bad();
            }
            var projections = SourceReadTableQuery.SplitProjection(
                match.Groups["fields"].Value).ToArray();
            // A star projection is replaced by aliased columns, and the rest of the query is kept:
            // for table t with columns [id, name], "SELECT * FROM t WHERE x" becomes "SELECT t.id
            // AS `id`,t.name AS `name` FROM t WHERE x".
            if (projections.Length == 1 && (projections[0] == "*"
                || projections[0].Equals(table + ".*", StringComparison.OrdinalIgnoreCase)))
            {
                query = "SELECT " + string.Join(',', queryColumns.Select(field =>
                    table + "." + field + " AS `" + field + "`"))
                    + query[(match.Groups["fields"].Index + match.Groups["fields"].Length)..];
            }
            else
            {
                // Each projection must end in a name, either after AS or as a plain or
                // table-qualified column; these names must be unique and must cover every query
                // column.
                var names = projections.Select(value => System.Text.RegularExpressions.Regex.Match(value,
                    @"(?:\bAS\s+|\A(?:[A-Za-z_][A-Za-z0-9_]*\.)?)(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\z",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToArray();
                if (projections.Length > 32 || names.Any(name => !name.Success)
                    || names.Select(name => name.Groups["name"].Value).Distinct(
                        StringComparer.OrdinalIgnoreCase).Count() != names.Length
                    || queryColumns.Any(field => !names.Any(name =>
                        name.Groups["name"].Value.Equals(field, StringComparison.OrdinalIgnoreCase))))
                {
                    throw Bad();
                }
            }
        }
        if (!FormCatalog.ValidIdentifier(table))
        {
            throw Bad();
        }
        var where = source.Where;
        // addtoquery must start with AND. With where "a=1" and addtoquery "AND b=2", the result is
        // "(a=1) AND (b=2)"; with an empty where it is just "b=2".
        if (option.Attribute("addtoquery") is { } addToQuery)
        {
            var condition = System.Text.RegularExpressions.Regex.Match(
                addToQuery.Value,
                "\\A\\s*AND\\s+(?<where>.+)\\z", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (!condition.Success)
            {
                throw Bad();
            }
            where = where.Length == 0 ? condition.Groups["where"].Value
                : "(" + where + ") AND (" + condition.Groups["where"].Value + ")";
        }

        // The table, the rewritten query and the merged where override the raw attributes before
        // the read query is built.
        var attributes = option.Attributes().ToDictionary(
            attribute => attribute.Name.LocalName, attribute => attribute.Value, StringComparer.Ordinal);
        attributes["table"] = table!;
        attributes["query"] = query;
        attributes["where"] = where;
        // Only the text of query, where, groupby, having, orderby and join attributes is scanned
        // for macros.
        var referencedField = string.Join(' ', attributes
            .Where(pair => pair.Key is "query" or "where" or "groupby" or "having" or "orderby"
                || pair.Key.Contains("join", StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Value));
        // Macros such as ":Name:" or "$:name:" reduce to the lowercase name; login_id, oddzial_id
        // and login_status are not counted as dependencies.
        var referencedMacros = MacroReference().Matches(referencedField).Select(match =>
            match.Value.Trim('$', ':').ToLowerInvariant())
            .Where(name => name is not ("login_id" or "oddzial_id" or "login_status")).Distinct(
                StringComparer.OrdinalIgnoreCase).ToArray();
        var physicalFields = FormCatalog.PhysicalFields(owner)
            .ToLookup(field => (string?)field.Attribute("name"),
                StringComparer.OrdinalIgnoreCase);
        // Every other macro must name a physical field of the owner, or be id.
        if (referencedMacros.Any(name => name != "id" && !physicalFields.Contains(name)))
            throw Bad();
        var groupColumns = attributes.GetValueOrDefault("groupby", "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A group column prefixed with the table name and a dot loses that prefix: for table t,
        // "t.name" becomes "name".
        string Qualified(string column) => column.StartsWith(table + ".",
            StringComparison.OrdinalIgnoreCase) ? column[(table!.Length + 1)..] : column;
        bool Grouped(string column) => FormCatalog.ValidIdentifier(Qualified(column));
        // Only a table query with IdAs "id", grouped by plain columns that cover every non-ID
        // column and not by id itself, reads its ID through MIN.
        var groupedId = query.Length == 0 && source.IdAs == "id"
            && groupColumns.Length != 0 && groupColumns.All(Grouped)
            && queryColumns.Where(field => field != "id").All(field =>
                groupColumns.Any(column => Qualified(column).Equals(field, StringComparison.OrdinalIgnoreCase)))
            && !groupColumns.Any(column => Qualified(column).Equals("id",
                StringComparison.OrdinalIgnoreCase));
        var columns = queryColumns.Select((field, index) => new LegacyFormShowTableColumn(
            "option/" + field, field, field, index, "text", "text",
            // A grouped query addresses the ID through an aggregate expression.
            groupedId && field == "id" ? new Dictionary<string, string>
            {
                ["sql"] = "MIN(" + table + ".id)",
            } : new()))
            .ToArray();
        var readQuery = SourceReadTableQuery.Create(attributes, columns);
        // Dependent fields whose empty value maps to a numeric SQL value are bound as "0" when
        // empty.
        var emptyNumericValues = SourceFieldRules.EmptyNumericSqlValues(referencedMacros.Where(
                name => name != "id").SelectMany(name => physicalFields[name]));
        return source with
        {
            Table = table!,
            ReadQuery = readQuery,
            Dependencies = referencedMacros,
            EmptyNumericValues = emptyNumericValues.Count == 0 ? null
                : emptyNumericValues.Keys.ToFrozenDictionary(name => name, _ => (object)"0",
                    StringComparer.OrdinalIgnoreCase),
        };
    }

    internal static SourceSqlBoundCommand Bind(LegacyFieldOptionSource source, Pascal.PascalExecutionContext context)
    {
        // A dependency counts as empty when its current value is "" and it has no numeric default,
        // so that the read query receives the set of fields it must treat as empty.
        var emptyDependencies = source.Dependencies
            .Where(name => source.EmptyNumericValues?.ContainsKey(name) != true
                && context.Values.GetValueOrDefault(name) == "").ToHashSet(
                StringComparer.OrdinalIgnoreCase);
        return source.ReadQuery.Bind(context.RecordId, context, emptyDependencies,
            source.EmptyNumericValues);
    }

    [GeneratedRegex(@"\A(?:dynamic)?leftjoin[0-9]*\z")]
    private static partial Regex dynamicLeftJoin();

    [GeneratedRegex(@":|\b(?:SELECT|NOW)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DynamicCondition();

    [GeneratedRegex(@"\$?:[A-Za-z_][A-Za-z0-9_.]*:")]
    private static partial Regex MacroReference();

    [GeneratedRegex(
        "\\A\\s*SELECT\\s+(?<fields>.*?)\\s+FROM\\s+(?<table>[A-Za-z_][A-Za-z0-9_]*)\\b",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant,
        matchTimeoutMilliseconds: 100)]
    private static partial Regex Select();

    /// <summary>
    /// Every rejection in this class returns status 422 with the code field_options_query.
    /// </summary>
    private static ApiException Bad() => new(
        422, "field_options_query",
        "Nie można przygotować źródłowego zapytania opcji: wymagane są jednoznaczne kolumny ID/etykiety i obsługiwany kontekst odczytu.");

}
