/*
 * Validates a form's submitted values before saving, in a fixed order: source field rules first,
 * then required fields left empty, then required numeric fields with the wrong sign. A field is
 * checked only when it is editable, persisted, required, flagged visible and visible in the
 * layout. Layout visibility walks the field's panel chain, then its section and page, reading both
 * layout flags and host values that carry Pascal overrides. Each failing stage throws a 422
 * ApiException mapping field names to messages, with the first message as the main text.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public static class FormRequiredFields
{
    /// <summary>
    /// Returns true for fields the rule does not cover: not required, a required type other than
    /// "+" or "0+", or a non-numeric type without the qty editor. Otherwise the trimmed value must
    /// match the integer or decimal pattern, with dot or comma allowed in decimals. It must not be
    /// negative with a nonzero digit, and "+" also needs a nonzero digit. Example: "-0" passes "0+"
    /// but fails "+", "0,5" passes "+", and "-3" fails both.
    /// </summary>
    public static bool ValidNumericRange(FormField field, string value) =>
        !field.Required
        || field.Rules.RequiredType is not ("+" or "0+")
        || !(field.Type is "int" or "integer" or "smallint" or "tinyint" or "bigint"
            || field.Type is "double" or "float" or "decimal" or "numeric" or "currency"
            || field.Editor == "qty")
        || (Regex.IsMatch(value.Trim(),
                field.Type is "int" or "integer" or "smallint" or "tinyint" or "bigint"
                    ? @"\A[+-]?[0-9]+\z"
                    : @"\A[+-]?(?:[0-9]+(?:[.,][0-9]*)?|[.,][0-9]+)\z",
                RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)
            && value.Trim() is var number
            && !(number.StartsWith('-') && number.Any(c => c is >= '1' and <= '9'))
            && (field.Rules.RequiredType == "0+" || number.Any(c => c is >= '1' and <= '9')));

    /// <summary>
    /// Names match case-insensitively, and a single visible layout entry with that name is enough.
    /// </summary>
    public static bool Visible(string name, LegacyFormLayout layout, PascalExecutionContext context) =>
        layout.Fields.Any(source => source.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            && VisibleSource(source, layout, context));

    public static void Validate(XmlForm form, LegacyFormLayout layout, PascalExecutionContext context,
        bool disableRequiredFields = false, IConfiguration? configuration = null,
        IReadOnlyDictionary<string, string>? stored = null)
    {
        SourceFieldRules.Validate(form, layout, context, configuration, stored);
        // Source rules run even when required-field checks are disabled.
        if (disableRequiredFields) return;
        var missing = form.Fields.Where(field => !field.ReadOnly && field.Persist && field.Required
            && field.Visible && string.IsNullOrWhiteSpace(SourceBinaryFields.LogicalValue(field, context.Values.GetValueOrDefault(field.Name, "")))
            && Visible(field.Name, layout, context))
            .ToDictionary(field => field.Name, field => "Uzupełnij pole: " + field.Caption, StringComparer.OrdinalIgnoreCase);
        // Empty fields are reported before numeric ranges, so the numeric pass runs only when
        // nothing is missing.
        if (missing.Count > 0) throw new ApiException(422, "required_field", missing.Values.First()) { FieldErrors = missing };
        var invalidNumeric = form.Fields.Where(field => !field.ReadOnly && field.Persist && field.Required
            && field.Visible && Visible(field.Name, layout, context)
            && !ValidNumericRange(field, SourceBinaryFields.LogicalValue(field, context.Values.GetValueOrDefault(field.Name, ""))))
            .ToDictionary(field => field.Name,
                field => field.Rules.RequiredType == "+"
                    ? "Wpisz liczbę większą od zera w polu: " + field.Caption
                    : "Wpisz liczbę nieujemną w polu: " + field.Caption,
                StringComparer.OrdinalIgnoreCase);
        if (invalidNumeric.Count > 0)
            throw new ApiException(422, "required_number", invalidNumeric.Values.First()) { FieldErrors = invalidNumeric };
    }

    private static bool VisibleSource(LegacyFormLayoutField field, LegacyFormLayout layout, PascalExecutionContext context)
    {
        // HostValues preserve canonical Pascal overrides. Do not re-read
        // compact source objects, or their optional false defaults would
        // shadow runtime changes.
        static bool HostHidden(PascalExecutionContext context, string name,
            string prefix = "field:", string property = "Visible")
        {
            // Host keys have the form prefix + name + ":" + property, for example
            // "field:Qty:Visible", and only "false" or "0" hide.
            string? value = context.HostValues.GetValueOrDefault(prefix + name + ":" + property);
            return value is "false" or "0";
        }

        if (field.Hidden || HostHidden(context, field.Name)) return false;
        string? parent = field.PanelIdentity;
        // The seen set stops the walk if panel parents form a cycle; a parent with no matching
        // panel ends the walk without hiding the field.
        var seen = new HashSet<string>();
        while (parent is not null && seen.Add(parent))
        {
            var panel = layout.Panels.FirstOrDefault(panel => panel.SourceIdentity == parent);
            if (panel is null) break;
            if (panel.Hidden || HostHidden(context, panel.Name, "panel:")) return false;
            parent = panel.ParentIdentity;
        }
        // Evaluate every explicit section, tab and field assignment. A bare
        // position such as sec.tab1 is still a qualified field and parent path,
        // so it must not make a later one=0 visibility rule impossible. The
        // host projects Pascal overrides even when the source object is omitted.
        var section = layout.Sections.FirstOrDefault(section => section.SourceIdentity == field.SectionIdentity);
        var page = section is null ? null : section.Pages.FirstOrDefault(page => page.SourceIdentity == field.PageIdentity);
        // A section or page that cannot be found does not hide the field. A page is hidden by its
        // layout flag or by a host value for either Visible or TabVisible.
        return !(section?.Hidden == true || section is not null && HostHidden(context, "$section:" + section.Name))
            && !(page?.Hidden == true
            || page is not null
                && (HostHidden(context, "$page:" + page.Name)
                    || HostHidden(context, "$page:" + page.Name, "field:", "TabVisible")));
    }
}
