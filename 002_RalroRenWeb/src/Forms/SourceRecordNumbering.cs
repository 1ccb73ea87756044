/*
 * Works out which persisted fields of a source-record form get automatic numbering, and for each
 * one the series and uniqueness scope, by reading attributes of the XML table definition. The
 * public entry points all check first that the table belongs to the form. They then keep fields
 * that are either explicit symbol fields (mtype prefix) or mapped scalar fields, and pass each
 * through SelectField. SelectField parses the mtype, the symbolfield/symbols_support controls, the
 * conditional series and the scope expression. In structure-only mode it validates shape without
 * needing real values. Rejections are raised as 422 ApiExceptions, which SupportsField and
 * LayoutFields catch and turn into "not supported"; preview and reservation go straight to
 * InvoiceNumbering.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public static class SourceRecordNumbering
{
    /// <summary>
    /// An mtype starting with this prefix (any case) marks an explicit symbol field; the rest is
    /// split on '#' into a series, then an optional scope expression, then series/condition pairs.
    /// </summary>
    private const string SymbolsPrefix = "#symbols#";

    /// <summary>
    /// Matches one scope term of the form "identifier = operand"; group 1 is the field name and
    /// group 2 is the raw operand, trimmed later.
    /// </summary>
    private static readonly Regex Equality = new("^([a-zA-Z_][a-zA-Z0-9_]*)\\s*=\\s*(.+)$", RegexOptions.CultureInvariant);
    private static readonly Regex Placeholder = new("^\\$:([a-zA-Z_][a-zA-Z0-9_]*):$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Plain decimal literal with a dot fraction: "-12.5" matches, while "1,5" and "1e3" do not.
    /// </summary>
    private static readonly Regex Numeric = new("^[+-]?[0-9]+(?:\\.[0-9]+)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns selections in physical field order. Any field that qualifies but fails validation
    /// throws, so the caller gets all selections or none.
    /// </summary>
    public static IReadOnlyList<InvoiceSymbolSelection> SelectSource(XmlForm form, XElement table, IReadOnlyDictionary<string, string> values)
    {
        RequireTable(form, table);
        XElement[] fields = FormCatalog.PhysicalFields(table).ToArray();
        return fields
            .Where(element => IsSymbolField(element) || MappedScalar(form, fields, element))
            .Select(element => SelectField(form, fields, element, values))
            .ToArray();
    }

    /// <summary>
    /// Reports support as a bool instead of throwing. It needs exactly one physical field with this
    /// exact name; Take(2) is enough to detect a duplicate.
    /// </summary>
    public static bool SupportsField(XmlForm form, XElement table, FormField field)
    {
        if (!OwnsTable(form, table))
            return false;
        try
        {
            XElement[] fields = FormCatalog.PhysicalFields(table).ToArray();
            XElement[] matches = fields.Where(item => (string?)item.Attribute("name") == field.Name).Take(2).ToArray();
            if (matches.Length != 1)
                return false;
            if (!IsSymbolField(matches[0]) && !MappedScalar(form, fields, matches[0]))
                return false;
            // Structural validation uses form defaults, and a missing default becomes "0". Keys
            // compare case-insensitively.
            var defaults = form.Fields.ToDictionary(item => item.Name, item => item.Default ?? "0", StringComparer.OrdinalIgnoreCase);
            SelectField(form, fields, matches[0], defaults, true);
            return true;
        }
        catch (ApiException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a temporary XmlForm from the table itself, so the ownership and selection checks run
    /// without a loaded form. Only explicit symbol fields are considered here, not mapped scalars.
    /// </summary>
    internal static IReadOnlySet<string> LayoutFields(string module, XElement table)
    {
        string name = (string?)table.Attribute("name") ?? "";
        // A missing idname becomes "default", the same fallback OwnsTable applies.
        string variant = (string?)table.Attribute("idname") ?? "default";
        XElement[] fields = FormCatalog.PhysicalFields(table).ToArray();
        var defaults = new Dictionary<string, string>();
        // OfType drops the null results FormCatalog.Field gives for elements it does not turn into
        // form fields.
        FormField[] formFields = fields.Select(element => FormCatalog.Field(element, defaults)).OfType<FormField>().ToArray();
        var form = new XmlForm(name + ":" + variant, module, name, variant, name, formFields,
            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        var result = new HashSet<string>(StringComparer.Ordinal);
        // OwnsTable also asks SourceRecordForms.Supports about the synthetic form; if it refuses,
        // the layout set is empty.
        if (!OwnsTable(form, table))
            return result;
        // Grouping keeps the first default for names that differ only in case, so the
        // case-insensitive dictionary cannot hit a duplicate key.
        var values = formFields
            .GroupBy(formField => formField.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Default ?? "0", StringComparer.OrdinalIgnoreCase);
        foreach (XElement field in fields.Where(IsSymbolField))
        {
            try
            {
                InvoiceSymbolSelection selection = SelectField(form, fields, field, values, true);
                result.Add(selection.Field);
            }
            catch (ApiException)
            {
                // Fields with unsupported numbering are left out of the layout.
            }
        }
        return result;
    }

    /// <summary>
    /// Thin pass-through to InvoiceNumbering for a selection produced by SelectSource.
    /// </summary>
    public static Task<InvoiceSymbolReservation> PreviewAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, InvoiceSymbolSelection selection,
        PascalExecutionContext context, InvoiceSymbolIdentity identity, CancellationToken ct = default) =>
        InvoiceNumbering.PreviewSourceAsync(c, tx, info, selection, context, identity, ct);

    public static Task<InvoiceSymbolReservation> ReserveAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, InvoiceSymbolSelection selection,
        PascalExecutionContext context, InvoiceSymbolIdentity identity, CancellationToken ct = default) =>
        InvoiceNumbering.ReserveSourceAsync(c, tx, info, selection, context, identity, ct);

    /// <summary>
    /// Series precedence: conditional pairs override the series taken from symbolfield or
    /// symbols_support controls, which in turn override the series in the mtype. With structureOnly
    /// set, every shape rule still runs but values are never read, and the mtype series stays as it
    /// is.
    /// </summary>
    private static InvoiceSymbolSelection SelectField(XmlForm form, XElement[] fields, XElement field, IReadOnlyDictionary<string, string> values, bool structureOnly = false)
    {
        string name = (string?)field.Attribute("name") ?? "";
        // Exactly one persisted form field must have this exact (case-sensitive) name.
        if (!FormCatalog.ValidIdentifier(name) || form.Fields.Count(item => item.Name == name && item.Persist) != 1)
            throw Unsupported("Numeracja wymaga jednoznacznego zapisywanego pola formularza.");

        string mtype = (string?)field.Attribute("mtype") ?? "";
        // Fields without the prefix must get their series from a symbols_support radio; their
        // parts are a single empty series, and the ValidSeries check below is skipped.
        bool mapped = !mtype.StartsWith(SymbolsPrefix, StringComparison.OrdinalIgnoreCase);
        if (mapped && !MappedScalar(form, fields, field))
            throw Unsupported("Pole nie zawiera źródłowej numeracji.");

        // Example: "#symbols#FV#oddzial = $:oddzial:#FVK#typ|=|2" splits into ["FV", "oddzial =
        // $:oddzial:", "FVK", "typ|=|2"]. One part or an even count passes; three parts fail.
        string[] parts = mapped ? new[] { "" } : mtype.Substring(SymbolsPrefix.Length).Split('#');
        if (parts.Length != 1 && parts.Length % 2 != 0 || !mapped && !ValidSeries(parts[0]))
            throw Unsupported("Niepoprawny zapis źródłowej numeracji.");

        string series = parts[0];
        // Controls whose symbolfield attribute names this field pick the series from their own
        // option map.
        XElement[] symbolControls = fields.Where(control => (string?)control.Attribute("symbolfield") == name).ToArray();
        if (symbolControls.Length > 1)
            throw Unsupported("Więcej niż jedna kontrolka steruje tym samym numerem.");
        if (symbolControls.Length == 1)
        {
            SourceRecordRadio radio = SourceRecordChoices.OptionSymbols(symbolControls[0])
                ?? throw Unsupported("Numeracja symbolfield wymaga pełnej mapy option/id/symbol bez warunków.");
            // The current value of the radio's field selects the series. A missing value is looked
            // up as "" and usually fails.
            if (!structureOnly)
                series = radio.SeriesByValue.GetValueOrDefault(Value(values, radio.Field))
                    ?? throw Unsupported("Wybrany rodzaj nie ma źródłowej serii numeracji.");
        }

        // Only parts[1] defines the scope. An empty expression there yields an empty scope, the
        // same as having no scope part.
        Dictionary<string, string> scope = parts.Length == 1
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : ParseScope(parts[1], form, values, structureOnly);

        // A symbols_support attribute belongs to this field when it starts with "name#". Take(2)
        // is enough to detect more than one.
        XElement[] supports = fields
            .Where(item => ((string?)item.Attribute("symbols_support") ?? "").StartsWith(name + "#", StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (supports.Length > 1)
            throw Unsupported("Więcej niż jedna kontrolka steruje tym samym numerem.");
        // A symbolfield control and a symbols_support control cannot both steer the same number.
        if (supports.Length != 0 && symbolControls.Length != 0)
            throw Unsupported("Konflikt mapowania numeracji.");
        if (supports.Length == 1)
        {
            XElement control = supports[0];
            string controlName = (string?)control.Attribute("name") ?? "";
            // The control kind comes from mtype, falling back to type.
            string kind = (string?)control.Attribute("mtype") ?? (string?)control.Attribute("type") ?? "";
            if (kind is not ("radio" or "select" or "checkbox"))
                throw Unsupported("Sterowanie numeracją wymaga obsługiwanej kontrolki wyboru.");

            // The text after "name#" is split into entries of the form "value:series".
            string[][] entries = SourceRecordChoices
                .SymbolSupportEntries(((string?)control.Attribute("symbols_support"))!.Substring(name.Length + 1))
                .Select(item => item.Split(':'))
                .ToArray();
            // Rejects an empty map, malformed entries, invalid series names, and one value mapped
            // to two different series. Exact repeats are allowed and collapsed on the next line.
            if (entries.Length == 0
                || entries.Any(item => item.Length != 2 || !ValidSeries(item[1]))
                || entries.GroupBy(item => item[0], StringComparer.Ordinal)
                    .Any(group => group.Select(item => item[1]).Distinct(StringComparer.Ordinal).Count() != 1))
                throw Unsupported("Niepoprawne mapowanie kontrolki do źródłowych serii.");

            entries = entries.GroupBy(item => item[0], StringComparer.Ordinal).Select(group => group.First()).ToArray();
            if (!structureOnly)
            {
                // The control's current value must match exactly one entry, compared ordinally.
                string[][] selected = entries.Where(item => item[0] == Value(values, controlName)).ToArray();
                if (selected.Length != 1)
                    throw Unsupported("Wybrany rodzaj nie ma jednoznacznej źródłowej serii numeracji.");
                series = selected[0][1];
            }
        }

        // Pairs run from index 2 as (series, condition). Every condition is validated, but only
        // the first one that matches sets the series.
        bool conditionMatched = false;
        for (int index = 2; index < parts.Length; index += 2)
        {
            if (!ValidSeries(parts[index]))
                throw Unsupported("Niepoprawna seria warunkowa numeracji.");
            bool matches = Condition(parts[index + 1], form, values, structureOnly);
            if (!structureOnly && matches && !conditionMatched)
            {
                series = parts[index];
                conditionMatched = true;
            }
        }

        // A non-empty autosymbolfield is rejected outright.
        if (((string?)field.Attribute("autosymbolfield") ?? "").Length != 0)
            throw Unsupported("Dodatkowe pole numeracji automatycznej wymaga osobnego adaptera.");

        // autosymbolfielddate is passed through raw and may be null.
        return new InvoiceSymbolSelection(name, series, (string?)field.Attribute("autosymbolfielddate"), scope);
    }

    /// <summary>
    /// Accepts a persisted varchar field numbered through a single radio control whose options are
    /// exactly "0".."n-1". Their captions must equal the pipe-separated labels in "values", and
    /// every option must map to exactly one valid series. Example: values "A|B" needs options
    /// "0"/"A" and "1"/"B", with entries for both "0" and "1".
    /// </summary>
    private static bool MappedScalar(XmlForm form, XElement[] fields, XElement target)
    {
        string? name = (string?)target.Attribute("name");
        FormField? formField = form.Fields.SingleOrDefault(item => item.Name == name && item.Persist);
        // A missing mtype on the target counts as varchar. The name must also occur only once
        // among the physical fields.
        if (formField is null || formField.Type != "varchar" || formField.Editor != "varchar"
            || ((string?)target.Attribute("mtype") ?? "varchar") != "varchar"
            || fields.Count(item => (string?)item.Attribute("name") == name) != 1)
            return false;

        XElement[] controls = fields
            .Where(item => ((string?)item.Attribute("symbols_support") ?? "").StartsWith(name + "#", StringComparison.Ordinal))
            .ToArray();
        if (controls.Length != 1)
            return false;

        XElement control = controls[0];
        // The radio must have no child option elements, no symbolfield, and no attribute whose
        // name starts with "if" in any case.
        if ((string?)control.Attribute("mtype") != "radio"
            || control.Elements("option").Any()
            || control.Attribute("symbolfield") != null
            || control.Attributes().Any(attribute => attribute.Name.LocalName.StartsWith("if", StringComparison.OrdinalIgnoreCase)))
            return false;

        string labelText = (string?)control.Attribute("values") ?? "";
        string[] labels = labelText.Split('|', StringSplitOptions.RemoveEmptyEntries);
        FormField? radio = form.Fields.SingleOrDefault(item => item.Name == (string?)control.Attribute("name"));
        // Labels containing '[' and counts outside 1–19 are refused. The Where/Any finds any
        // position where the option value or caption differs.
        if (labelText.Contains('[') || labels.Length is < 1 or > 19
            || radio is null || radio.Editor != "radio" || radio.Options.Count != labels.Length
            || labels.Where((label, index) => radio.Options[index].Value != index.ToString(CultureInfo.InvariantCulture)
                || radio.Options[index].Caption != label).Any())
            return false;

        string[][] entries = SourceRecordChoices
            .SymbolSupportEntries(((string?)control.Attribute("symbols_support"))!.Substring(name!.Length + 1))
            .Select(entry => entry.Split(':'))
            .ToArray();
        // Every entry must be "value:series" with a valid series and refer to an existing radio
        // option.
        if (entries.Length == 0
            || !entries.All(entry => entry.Length == 2 && ValidSeries(entry[1]) && radio.Options.Any(option => option.Value == entry[0])))
            return false;
        // Repeated option values are tolerated only when they point to the same series.
        if (!entries.GroupBy(entry => entry[0])
                .All(group => group.Select(entry => entry[1]).Distinct(StringComparer.Ordinal).Count() == 1))
            return false;
        // The mapping must be total: an option without an entry disqualifies the field.
        return radio.Options.All(option => entries.Any(entry => entry[0] == option.Value));
    }

    /// <summary>
    /// Splits on "AND" surrounded by whitespace, in any case. Example: "oddzial = $:oddzial: AND
    /// typ = 'A'" with oddzial "3" gives {oddzial: "3", typ: "A"}. Anything other than equality
    /// with a placeholder, a number or a single-quoted literal is rejected.
    /// </summary>
    private static Dictionary<string, string> ParseScope(string expression, XmlForm form, IReadOnlyDictionary<string, string> values, bool structureOnly)
    {
        var scope = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (expression.Length == 0)
            return scope;

        foreach (string term in Regex.Split(expression, "\\s+AND\\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            Match match = Equality.Match(term.Trim());
            if (!match.Success || !form.Fields.Any(formField => formField.Name.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)))
                throw Unsupported("Zakres unikalności numeru wymaga obsługi źródłowego wyrażenia.");

            string operand = match.Groups[2].Value.Trim();
            Match placeholder = Placeholder.Match(operand);
            string value;
            if (placeholder.Success)
            {
                if (!form.Fields.Any(formField => formField.Name.Equals(placeholder.Groups[1].Value, StringComparison.OrdinalIgnoreCase)))
                    throw Unsupported("Zakres numeracji odwołuje się do brakującego pola.");
                // With real values, a placeholder whose key is absent is an error; in structure
                // mode it resolves to "0".
                if (!structureOnly && !values.ContainsKey(placeholder.Groups[1].Value))
                    throw Unsupported("Brakuje wartości zakresu numeracji.");
                value = structureOnly ? "0" : Value(values, placeholder.Groups[1].Value);
            }
            else if (Numeric.IsMatch(operand))
            {
                value = operand;
            }
            else if (operand.Length >= 2 && operand[0] == '\'' && operand[^1] == '\'' && !operand[1..^1].Contains('\''))
            {
                value = operand[1..^1];
            }
            else
            {
                throw Unsupported("Zakres numeracji wymaga parametryzowanego warunku równości.");
            }

            // The same field twice in one scope, in any case combination, is rejected.
            if (!scope.TryAdd(match.Groups[1].Value, value))
                throw Unsupported("Powtórzone pole zakresu numeracji.");
        }
        return scope;
    }

    /// <summary>
    /// Terms are separated by '@', each "field|op|literal", and all must hold. Example:
    /// "typ|=|2@kwota|&gt;|100" is true for typ "2" and kwota "150". "=" and "&lt;&gt;" compare
    /// strings; "&gt;" and "&lt;" compare numbers. In structure mode it only validates and returns
    /// true.
    /// </summary>
    private static bool Condition(string expression, XmlForm form, IReadOnlyDictionary<string, string> values, bool structureOnly)
    {
        bool result = true;
        foreach (string term in expression.Split('@'))
        {
            string[] parts = term.Split('|');
            if (parts.Length != 3
                || !form.Fields.Any(formField => formField.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase))
                || parts[1] is not ("=" or "<>" or ">" or "<"))
                throw Unsupported("Nieobsługiwany warunek serii numeracji.");

            if (!structureOnly)
            {
                string value = Value(values, parts[0]);
                bool matches = parts[1] switch
                {
                    "=" => value == parts[2],
                    "<>" => value != parts[2],
                    ">" => Number(value) > Number(parts[2]),
                    "<" => Number(value) < Number(parts[2]),
                    _ => false
                };
                result &= matches;
            }
        }
        return result;
    }

    /// <summary>
    /// The table must match the form's table name and variant (missing idname means "default") and
    /// must not be marked virtual.
    /// </summary>
    private static bool OwnsTable(XmlForm form, XElement table) =>
        SourceRecordForms.Supports(form)
        && (string?)table.Attribute("name") == form.Table
        && ((string?)table.Attribute("idname") ?? "default") == form.Variant
        && (string?)table.Attribute("maintable") != "virtual";

    private static void RequireTable(XmlForm form, XElement table)
    {
        if (!OwnsTable(form, table))
            throw Unsupported("Numeracja nie należy do bieżącego źródłowego rekordu.");
    }

    private static bool IsSymbolField(XElement field) =>
        ((string?)field.Attribute("mtype") ?? "").StartsWith(SymbolsPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing key reads as an empty string.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> values, string name) =>
        values.GetValueOrDefault(name) ?? "";

    /// <summary>
    /// An empty value counts as zero, and a comma becomes a dot, so "12,5" parses as 12.5. Anything
    /// unparsable throws.
    /// </summary>
    private static decimal Number(string value)
    {
        if (value.Length == 0)
            return decimal.Zero;
        if (!decimal.TryParse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
            throw Unsupported("Niepoprawna wartość warunku numeracji.");
        return number;
    }

    /// <summary>
    /// Series names are 1–55 characters long: ASCII letters, digits, '-', '.' or '_'.
    /// </summary>
    private static bool ValidSeries(string value) =>
        value.Length is > 0 and <= 55
        && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_');

    /// <summary>
    /// Every rejection is an HTTP 422 with the code "source_numbering_unsupported" and a
    /// user-facing message.
    /// </summary>
    private static ApiException Unsupported(string message) =>
        new(422, "source_numbering_unsupported", message, null);
}
