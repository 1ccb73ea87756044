/*
 * Turns legacy form XML into checklist descriptions and checks or resolves the values tied to
 * them. SourceChecklists.Read classifies a checklist field as a "flags" list of integer bits or a
 * "csv" list of text values, or marks it unsupported with a reason. Options, Parameter,
 * ContextChanged and ContextKey handle id-based checklists whose source where clauses carry :name:
 * placeholders filled from the current execution context. RequireAvailable blocks flag edits
 * outside the listed bits. SourceChildDeleteCommand parses an ondel update_record command plus
 * defaults into a table and name/value list, and Bind resolves those tokens for one row.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

public static class SourceChecklists
{
    /// <summary>
    /// Returns null for fields that are not checklists at all, and otherwise a FormChecklist whose
    /// Supported flag and reason say whether the runtime can edit it.
    /// </summary>
    public static FormChecklist? Read(XElement field)
    {
        var member = (string?)field.Attribute("mtype");
        if (member is not ("checklist" or "checkboxlist")) return null;
        var kind = member == "checkboxlist" ? "flags" : "csv";
        FormChecklist Unsupported(string reason) => new(false, kind, Array.Empty<FormOption>(), reason);
        var storage = ((string?)field.Attribute("type") ?? "text");
        var numeric = storage is "int" or "integer" or "bigint";
        var textual = storage is "varchar" or "text" or "longtext" or "mediumtext" or "editbox";
        // A missing type attribute counts as "text", so a checkboxlist without an explicit integer
        // type is unsupported.
        if ((kind == "flags" && !numeric) || (kind == "csv" && !textual))
            return Unsupported("Typ wartości nie pasuje do źródłowej listy zaznaczeń.");
        if (field.Attribute("sql") != null || !string.IsNullOrWhiteSpace((string?)field.Attribute("getcsvfnc")))
            return Unsupported("Lista zaznaczeń wymaga opcji z oryginalnego źródła SQL lub funkcji Pascala.");
        var elements = field.Elements("option").ToArray();
        // Table-backed options on a plain checklist get kind "ids" rather than csv, marking them
        // as needing record-context reading.
        if (member == "checklist" && elements.Any(option => option.Attribute("table") != null))
            return new(false, "ids", Array.Empty<FormOption>(), "Lista zaznaczeń wymaga odczytu opcji w kontekście bieżącego rekordu.");
        // Any option with child elements, query-like attributes or an "if..." attribute needs
        // per-record evaluation and is rejected.
        if (elements.Any(option => option.HasElements || option.Attributes().Any(attribute =>
            attribute.Name.LocalName is "table" or "sql" or "where" or "groupby" or "addtoquery" ||
            attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal))))
            return Unsupported("Lista zaznaczeń wymaga odczytu opcji w kontekście bieżącego rekordu.");
        // Without option elements the csv attribute is split on ';' and empty pieces are dropped,
        // so "a;b;;c" gives three options whose value and caption are equal; option elements use
        // their id attribute, falling back to their text.
        var options = elements.Length == 0
            ? ((string?)field.Attribute("csv") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(value => new FormOption(value, value)).ToArray()
            : elements.Select(option => new FormOption((string?)option.Attribute("id") ?? option.Value, option.Value)).ToArray();
        // Requires 1 to 500 options, values of 1 to 2000 characters, captions up to 4000, and no
        // value repeated under ordinal comparison.
        if (options.Length is < 1 or > 500 || options.Any(option => option.Value.Length is < 1 or > 2000 || option.Caption.Length > 4000) ||
            options.Select(option => option.Value).Distinct(StringComparer.Ordinal).Count() != options.Length)
            return Unsupported("Lista zaznaczeń wymaga jednoznacznych, niepustych opcji źródłowych.");
        // Each flag must be a positive power of two: 4 & 3 is 0 and passes, while 6 & 5 is 4 and
        // fails. NumberStyles.None rejects signs and whitespace.
        if (kind == "flags" && options.Any(option =>
            !int.TryParse(option.Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var bit) || bit <= 0 || (bit & (bit - 1)) != 0))
            return Unsupported("Źródłowa lista wag wymaga odrębnych dodatnich bitów liczby całkowitej.");
        // Catches values that differ as text but not as numbers, such as "4" and "04", which
        // passed the ordinal distinct check above.
        if (kind == "flags" && options.Select(option => int.Parse(option.Value, System.Globalization.CultureInfo.InvariantCulture)).Distinct().Count() != options.Length)
            return Unsupported("Źródłowa lista powtarza tę samą wagę liczbową.");
        return new(true, kind, options, null);
    }

    /// <summary>
    /// Works on a deep copy so the caller's XML is untouched; Single throws unless exactly one
    /// physical field has the given name.
    /// </summary>
    internal static LegacyFieldOptionsDefinition Options(
        XmlForm form, XElement source, string field)
    {
        var copy = new XElement(source);
        var definition = FormCatalog.PhysicalFields(copy).Single(item => (string?)item.Attribute("name") == field);
        definition.SetAttributeValue("mtype", "select");
        // Wraps the copy in a minimal module/tables document for ParseChecklist, then the result
        // is relabelled as a checklist editor with ids semantics.
        var fake = new XDocument(new XElement("module", new XElement("tables", copy)));
        return LegacyFieldOptionsService.ParseChecklist(fake, form.Module, form.Table, form.Variant, field) with
        { Editor = "checklist", ValueSemantics = "ids" };
    }

    /// <summary>
    /// Only string values of checklist/ids definitions are rewritten; others pass through
    /// unchanged.
    /// </summary>
    internal static object? Parameter(
        LegacyFieldOptionsDefinition? definition, object? value, Pascal.PascalExecutionContext context)
    {
        if (definition?.Editor != "checklist" || definition.ValueSemantics != "ids" || value is not string text) return value;
        // Each :name: is replaced by the context value of that name, e.g. ":parent_id:" with
        // parent_id=7 becomes "7"; a null context or unknown name throws 422.
        return Regex.Replace(text, @":([A-Za-z_][A-Za-z0-9_]*):", match =>
            context != null && context.Values.TryGetValue(match.Groups[1].Value, out var contextValue)
                ? contextValue
                : throw new Database.ApiException(422, "checklist_context",
                    "Brakuje bieżącego kontekstu listy zaznaczeń: " + match.Value));
    }

    /// <summary>
    /// True when any placeholder in any source where clause has a context value different from the
    /// stored one; missing entries on either side, or a null stored map, count as "".
    /// </summary>
    internal static bool ContextChanged(
        LegacyFieldOptionsDefinition definition, Pascal.PascalExecutionContext context,
        IReadOnlyDictionary<string, string> stored)
    {
        return definition.Sources.SelectMany(source => Regex.Matches(source.Where, @":([A-Za-z_][A-Za-z0-9_]*):").Cast<Match>())
            .Any(match => context.Values.GetValueOrDefault(match.Groups[1].Value, "") != (stored?.GetValueOrDefault(match.Groups[1].Value) ?? ""));
    }

    /// <summary>
    /// Builds a key for the placeholder values the option sources depend on, so equal context
    /// values give equal keys whatever order the placeholders appear in.
    /// </summary>
    internal static string ContextKey(
        LegacyFieldOptionsDefinition definition, Pascal.PascalExecutionContext context)
    {
        // Names are deduplicated case-insensitively, keeping the first spelling, then sorted
        // ordinally before pairing with their context values.
        var values = definition.Sources.SelectMany(source => Regex.Matches(source.Where, @":([A-Za-z_][A-Za-z0-9_]*):").Cast<Match>())
            .Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.Ordinal)
            .Select(name => new { Name = name, Value = context.Values.GetValueOrDefault(name, "") })
            .ToArray();
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(values)));
    }

    /// <summary>
    /// Checks every supported flags field that appears in the submitted values against its stored
    /// value in the context.
    /// </summary>
    public static void RequireAvailable(XmlForm form, Pascal.PascalExecutionContext context, IReadOnlyDictionary<string, string> values)
    {
        foreach (var field in form.Fields.Where(f => f.Checklist is { Supported: true, Kind: "flags" } &&
            values.TryGetValue(f.Name, out _)))
        {
            var stored = context.Values.GetValueOrDefault(field.Name, "");
            var submitted = values[field.Name] ?? "";
            if (stored == submitted) continue;
            // The allowed mask ORs all option bits; options 1, 2 and 8 give 11.
            var allowed = field.Checklist!.Options.Aggregate(0, (value, option) =>
                value | int.Parse(option.Value, System.Globalization.CultureInfo.InvariantCulture));
            // Empty strings count as 0, and only bits outside the mask are compared. With mask 11
            // and stored 5, submitting 7 keeps outside bit 4 and passes, while 3 drops it and
            // throws; non-integer text also throws.
            if (int.TryParse(stored.Length == 0 ? "0" : stored, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var currentBits) &&
                int.TryParse(submitted.Length == 0 ? "0" : submitted, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var requestedBits) &&
                (currentBits & ~allowed) == (requestedBits & ~allowed))
                continue;
            throw new Database.ApiException(422, "checklist_unknown_flags", "Zmieniono opcje spoza źródłowej listy: " + field.Caption)
            {
                IsValidation = true,
                FieldErrors = new Dictionary<string, string> { [field.Name] = "Wybierz opcje dostępne na liście." }
            };
        }
    }
}

internal sealed record SourceChildDeleteCommand(string Table, IReadOnlyList<SourceChildDeleteValue> Values)
{
    /// <summary>
    /// Matches wdb:update_record(*table*,*values*) with an optional closing star before ')'; that
    /// star decides whether the defaults text is merged in.
    /// </summary>
    private static readonly Regex Command = new(
        @"\Awdb:update_record\(\*(?<table>[A-Za-z_][A-Za-z0-9_]*)\*,\*(?<values>[^*]+?)(?<closed>\*)?\)\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex ParentToken = new(@"\A\$:(?<name>[A-Za-z_][A-Za-z0-9_]*):\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Row tokens name a table and column, as in $:table.column:, while parent tokens carry only a
    /// name.
    /// </summary>
    private static readonly Regex RowToken = new(
        @"\A\$:(?<table>[A-Za-z_][A-Za-z0-9_]*)\.(?<name>[A-Za-z_][A-Za-z0-9_]*):\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    internal static SourceChildDeleteCommand? Read(LegacyFormShowTable source) =>
        Read(source.QueryAttributes.GetValueOrDefault("ondel"), source.QueryAttributes.GetValueOrDefault("default", ""));

    internal static SourceChildDeleteCommand? Read(string? text, string defaults = "")
    {
        // Null or oversized input yields no command instead of an error.
        if (text is null || text.Length > 8000 || defaults.Length > 32000) return null;
        var match = Command.Match(text.Trim());
        if (!match.Success) return null;
        var values = new List<SourceChildDeleteValue>();
        // Parses "name[:type]=value" items separated by ';'; any malformed item makes the whole
        // command unreadable.
        bool Parse(string body, bool fromDefault)
        {
            foreach (var item in body.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = item.Split('=', 2);
                if (parts.Length != 2) return false;
                var name = parts[0].Trim().Split(':');
                var value = parts[1].Trim();
                if (name.Length > 2 || !FormCatalog.ValidIdentifier(name[0]) ||
                    name.Length == 2 && name[1] is not ("int" or "varchar" or "decimal" or "string" or "double" or "text" or "date" or "float" or "datetime") ||
                    value.Length > 16000 || value.Any(char.IsControl)) return false;
                if (name[0].Equals("id", StringComparison.OrdinalIgnoreCase))
                {
                    // The id entry is accepted only in the command body, without a type, with the
                    // exact value %clickid%.
                    if (fromDefault || name.Length != 1 || value != "%clickid%") return false;
                    values.Add(new SourceChildDeleteValue("id", value, false));
                    continue;
                }
                // Values containing %, $ or # must be one of the known tokens, so unknown
                // placeholders reject the command.
                if (value.IndexOfAny(['%', '$', '#']) >= 0 &&
                    value is not ("%selfid%" or "%idu%" or "%idod%" or "#now#") &&
                    !ParentToken.IsMatch(value) && !RowToken.IsMatch(value)) return false;
                values.Add(new SourceChildDeleteValue(name[0], value, fromDefault));
                if (values.Count > 128) return false;
            }
            return true;
        }
        // The body must hold exactly one id entry and at least one other value.
        if (!Parse(match.Groups["values"].Value, false) ||
            values.Count(value => value.Name.Equals("id", StringComparison.OrdinalIgnoreCase)) != 1 || values.Count < 2) return null;
        // Defaults are appended after the body entries, so in Bind a default with the same name,
        // compared case-insensitively, overwrites the body's value.
        if (match.Groups["closed"].Success && !Parse(defaults, true)) return null;
        // The id entry is dropped from the stored values; only the other columns remain.
        return new(match.Groups["table"].Value,
            values.Where(value => !value.Name.Equals("id", StringComparison.OrdinalIgnoreCase)).ToArray());
    }

    internal bool Matches(LegacyFormShowTable source) =>
        source.Adapter is "source-records" or "source-context" or "source-query" or "source-read" &&
        source.ParentLink is { } link && link.ChildTable == Table && (link.ReadQuery is null || link.DraftRead is not null);

    /// <summary>
    /// Resolves each stored value into a case-insensitive column map for one child row.
    /// </summary>
    internal Dictionary<string, string?> Bind(
        string parentId, string userId, string? branchId, DateTime now,
        IReadOnlyDictionary<string, string> parent, IReadOnlyDictionary<string, string> row)
    {
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Values)
        {
            var value = item.Value;
            var parentMatch = ParentToken.Match(value);
            var rowMatch = RowToken.Match(value);
            // A null branch becomes "0", #now# is formatted in invariant culture, $:id: and
            // $:relid: map to the parent id, and unknown parent or row columns become "". A row
            // token naming another table throws 422.
            result[item.Name] = value switch
            {
                "%selfid%" => parentId,
                "%idu%" => userId,
                "%idod%" => branchId ?? "0",
                "#now#" => now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                _ when parentMatch.Success => parentMatch.Groups["name"].Value is "id" or "relid" ? parentId : parent.GetValueOrDefault(parentMatch.Groups["name"].Value) ?? "",
                _ when rowMatch.Success => rowMatch.Groups["table"].Value.Equals(Table, StringComparison.OrdinalIgnoreCase)
                    ? row.GetValueOrDefault(rowMatch.Groups["name"].Value) ?? ""
                    : throw new Database.ApiException(422, "child_delete_token", "Polecenie ondel odwołuje się do innej tabeli."),
                _ => value
            };
        }
        return result;
    }
}

/// <summary>
/// FromDefault marks entries that came from the default attribute rather than the command body.
/// </summary>
internal sealed record SourceChildDeleteValue(string Name, string Value, bool FromDefault);
