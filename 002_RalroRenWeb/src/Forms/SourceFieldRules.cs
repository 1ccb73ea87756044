using System.Collections.Frozen;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// The per-field rules a source XML field declares (validation pattern, uniqueness, size, decimal
/// places, enabled state ...) and the checks forms, child rows, imports and scripts run on them.
/// </summary>
internal static class SourceFieldRules
{
    private static readonly TimeSpan PatternTimeout = TimeSpan.FromSeconds(1);

    internal static SourceFieldRule Read(XElement field)
    {
        // "size" is a length for text columns and "precision,scale" for decimal ones.
        var size = ((string?)field.Attribute("size") ?? "").Split(',', 2, StringSplitOptions.TrimEntries);
        int? Number(string? text) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;
        var numeric = Numeric((string?)field.Attribute("type") ?? "");
        return new SourceFieldRule(
            (string?)field.Attribute("valid") ?? "",
            Flag(field, "unique", false),
            Flag(field, "recommended", false),
            Flag(field, "checkmodification", true),
            numeric ? Number(size[0]) : null,
            numeric && size.Length == 2 ? Number(size[1]) : null,
            Flag(field, "tabstop", true),
            (string?)field.Attribute("help") ?? "",
            Flag(field, "enabled", true))
        {
            MaxLength = numeric ? null : Number(size[0]) is > 0 and var length ? length : null,
            Repeater = Flag(field, "repeater", false),
            RequiredType = ((string?)field.Attribute("requiredtype") ?? "").Trim(),
            SpecificDate = SourceSpecificDates.Read((string?)field.Attribute("specificdate") ?? (string?)field.Attribute("default"))!,
        };
    }

    private static bool Flag(XElement field, string name, bool fallback) =>
        (string?)field.Attribute(name) is { } value ? value.Trim() is "true" or "1" : fallback;

    private static bool Integer(string type) => type.ToLowerInvariant() is "int" or "integer" or "smallint" or "tinyint" or "mediumint" or "bigint";

    private static bool Numeric(string type) => Integer(type)
        || type.ToLowerInvariant() is "double" or "float" or "real" or "decimal" or "numeric" or "currency";

    /// <summary>
    /// Numeric physical fields whose empty value binds into SQL as zero rather than as an empty
    /// string.
    /// </summary>
    internal static FrozenDictionary<string, object> EmptyNumericSqlValues(IEnumerable<XElement> fields) =>
        fields.Where(field => Numeric((string?)field.Attribute("type") ?? "")
                && FormCatalog.ValidIdentifier((string?)field.Attribute("name")))
            .Select(field => (string)field.Attribute("name")!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToFrozenDictionary(name => name, _ => (object)0, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A field is closed to input when a script or policy disabled it, made it read-only or blocked
    /// it, or when its panel or page is disabled.
    /// </summary>
    internal static bool InputDisabled(PascalExecutionContext context, string name) =>
        context.HostValues.GetValueOrDefault("field:" + name + ":Enabled") is "false" or "0"
        || context.HostValues.GetValueOrDefault("field:" + name + ":ReadOnly") is "true" or "1"
        || context.HostValues.ContainsKey("policy:blocked:" + name)
        || !SourceControlEnabled.FieldAllowed(context, name);

    /// <summary>
    /// Rejects a changed value for a field that XML or the session disabled; a value that after
    /// normalization equals the current one passes, so clients may resend unchanged data.
    /// </summary>
    internal static void RequireAvailable(XmlForm form, PascalExecutionContext context, IReadOnlyDictionary<string, string?> values)
    {
        if (form is null) return;
        foreach (var (name, value) in values)
        {
            var field = form.Fields.FirstOrDefault(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (field is null || field.Rules.Enabled && !InputDisabled(context, field.Name)) continue;
            if (NormalizeValue(field, context.Values.GetValueOrDefault(field.Name, "")) == NormalizeValue(field, value ?? "")) continue;
            throw new ApiException(422, "field_unavailable", "Nie można zmienić pola „" + field.Caption + "”: pole jest wyłączone w tym formularzu.")
            {
                IsValidation = true,
                FieldErrors = new Dictionary<string, string> { [field.Name] = "Pole jest wyłączone." }
            };
        }
    }

    /// <summary>
    /// Numbers lose spaces and take a decimal point; decimal places declared in XML round the
    /// value. Anything that does not parse is left for Storage to reject.
    /// </summary>
    internal static string NormalizeValue(FormField field, string value)
    {
        if (SourceTemporalFields.UnixMask(field) || !Numeric(field.Type)) return value;
        var text = value.Trim().Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
        if (text.Length == 0) return value;
        if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)) return value;
        if (Integer(field.Type))
            return decimal.Truncate(number) == number ? number.ToString("0", CultureInfo.InvariantCulture) : value;
        if (field.Rules.DecimalPlaces is { } places and >= 0 and <= 28)
            number = Math.Round(number, places, MidpointRounding.AwayFromZero);
        return number.ToString(CultureInfo.InvariantCulture);
    }

    internal static void Normalize(XmlForm form, IDictionary<string, string> values)
    {
        foreach (var field in form.Fields)
            if (values.TryGetValue(field.Name, out var value) && value is not null)
                values[field.Name] = NormalizeValue(field, value);
    }

    /// <summary>
    /// The value as it is bound to the field's column; throws a validation error for a value the
    /// column cannot hold.
    /// </summary>
    internal static object? Storage(FormField field, string? value)
    {
        if (value is null) return DBNull.Value;
        if (SourceTemporalFields.UnixMask(field)) return SourceTemporalFields.Storage(field, value);
        var type = field.Type.ToLowerInvariant();
        if (Numeric(type))
        {
            var text = NormalizeValue(field, value);
            if (text.Trim().Length == 0) return Integer(type) ? 0L : 0m;
            if (Integer(type) && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer)) return integer;
            if (!Integer(type) && decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var number)) return number;
            throw Invalid(field, "number_format", Integer(type) ? "Wpisz liczbę całkowitą w polu: " : "Wpisz liczbę w polu: ");
        }
        if (SourceTemporalFields.SqlDate(type))
        {
            if (value.Trim().Length == 0) return DBNull.Value;
            if (SourceTemporalFields.IsLegacyEmptyDate(value)) return value.Trim();
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw Invalid(field, "date_format", "Wpisz poprawną datę w polu: ");
            return type == "date" ? date.Date : date;
        }
        if (field.Rules.MaxLength is { } maximum && value.Length > maximum)
            throw Invalid(field, "field_length", "Tekst jest za długi (najwyżej " + maximum.ToString(CultureInfo.InvariantCulture) + " znaków) w polu: ");
        return value;
    }

    private static ApiException Invalid(FormField field, string code, string message) =>
        new(422, code, message + field.Caption)
        {
            IsValidation = true,
            FieldErrors = new Dictionary<string, string> { [field.Name] = message + field.Caption }
        };

    /// <summary>
    /// The installation can switch off the XML "valid" patterns (SourceExpressionValidationDisabled).
    /// </summary>
    internal static bool ExpressionValidationDisabled(IConfiguration? configuration) =>
        configuration?.GetValue<bool>("SourceExpressionValidationDisabled") == true;

    /// <summary>
    /// The XML "valid" pattern must match the whole value; an empty value or an empty pattern
    /// always passes, so optional fields stay optional.
    /// </summary>
    internal static bool Valid(string? rule, string? value) =>
        string.IsNullOrEmpty(rule) || string.IsNullOrEmpty(value) || NativeValid(rule, value);

    /// <summary>
    /// ValidString of the scripts: the whole value must match the pattern. A pattern that is no
    /// valid expression, or that runs too long, fails.
    /// </summary>
    internal static bool NativeValid(string pattern, string value)
    {
        if (pattern.Length == 0) return true;
        try
        {
            return Regex.IsMatch(value, @"\A(?:" + pattern + @")\z", RegexOptions.CultureInvariant, PatternTimeout);
        }
        catch (Exception error) when (error is ArgumentException or RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Length and pattern rules of every editable, saved field; a value equal to the stored one
    /// passes, so older records keep their data. All failures are reported at once.
    /// </summary>
    internal static void Validate(XmlForm form, LegacyFormLayout layout, PascalExecutionContext context,
        IConfiguration? configuration, IReadOnlyDictionary<string, string>? stored)
    {
        var patterns = !ExpressionValidationDisabled(configuration);
        var errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in form.Fields.Where(field => field.Persist && !field.ReadOnly && !SourceBinaryFields.Blob(field.Type)))
        {
            if (!context.Values.TryGetValue(field.Name, out var value) || errors.ContainsKey(field.Name)) continue;
            if (stored is not null && stored.TryGetValue(field.Name, out var old) && old == value) continue;
            if (field.Rules.MaxLength is { } maximum && value.Length > maximum)
                errors[field.Name] = "Tekst jest za długi (najwyżej " + maximum.ToString(CultureInfo.InvariantCulture) + " znaków) w polu: " + field.Caption;
            else if (patterns && !Valid(field.Rules.Validation, value)
                && FormRequiredFields.Visible(field.Name, layout, context))
                errors[field.Name] = "Sprawdź poprawność pola: " + field.Caption;
        }
        if (errors.Count > 0) throw new ApiException(422, "field_validation", errors.Values.First()) { IsValidation = true, FieldErrors = errors };
    }

    /// <summary>
    /// Fields marked unique in XML may not repeat a non-empty value of another record of the
    /// form's table.
    /// </summary>
    internal static async Task RequireUniqueAsync(XmlForm form, PascalExecutionContext context, DbConnection connection,
        DbTransaction? transaction, string database, IReadOnlySet<string> names, CancellationToken token,
        IReadOnlyDictionary<string, string>? columnTypes = null, string primaryKey = "id")
    {
        foreach (var field in form.Fields.Where(field => field.Rules.Unique && field.Persist && names.Contains(field.Name)))
        {
            var value = context.Values.GetValueOrDefault(field.Name, "");
            if (value.Trim().Length == 0) continue;
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            var recordId = context.RecordId is { Length: > 0 } id && id != "0" ? id : null;
            command.CommandText = "SELECT COUNT(*) FROM " + DatabaseSession.Identifier(database) + "." + DatabaseSession.Identifier(form.Table)
                + " WHERE " + DatabaseSession.Identifier(field.Name) + "=@value"
                + (recordId is null ? "" : " AND " + DatabaseSession.Identifier(primaryKey) + "<>@id");
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@value";
            // A text column holds the value as typed; other columns take the field's storage form.
            parameter.Value = columnTypes?.GetValueOrDefault(field.Name) is "text" or "mediumtext" or "longtext" or "varchar" or "tinytext" or "char"
                ? value : Storage(field, value);
            command.Parameters.Add(parameter);
            if (recordId is not null)
            {
                var key = command.CreateParameter();
                key.ParameterName = "@id";
                key.Value = recordId;
                command.Parameters.Add(key);
            }
            if (Convert.ToInt64(await command.ExecuteScalarAsync(token), CultureInfo.InvariantCulture) > 0)
                throw Invalid(field, "field_unique", "Ta wartość już istnieje w innym rekordzie. Pole: ");
        }
    }
}
