using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// A source field's field_relation lists the fields its picker fills (a_nazwa fills "a_id,a_pr");
/// clearing the field clears them with it, and they change only while their source is editable.
/// </summary>
internal static class SourceFieldBindings
{
    /// <summary>
    /// The bound field names as the client receives them, comma separated, or null when the field
    /// binds nothing.
    /// </summary>
    internal static string? Relation(XElement field)
    {
        var names = Names((string?)field.Attribute("field_relation"));
        return names.Length == 0 ? null : string.Join(',', names);
    }

    private static string[] Names(string? relation) =>
        (relation ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(FormCatalog.ValidIdentifier).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    internal static ApiException Unavailable() =>
        new(422, "field_bindings_unavailable", "Czyszczenie powiązanych pól jest w tym formularzu niedostępne.") { IsValidation = true };

    /// <summary>
    /// The field and the fields it binds, in that order; a field that is not in the layout or binds
    /// nothing of this form cannot be cleared this way.
    /// </summary>
    internal static IReadOnlyList<FormField> Read(XmlForm form, LegacyFormLayout layout, string name)
    {
        var source = form.Fields.SingleOrDefault(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (source?.BindingId is null || !layout.Fields.Any(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw Unavailable();
        var targets = Names(source.BindingId)
            .Select(target => form.Fields.SingleOrDefault(field => field.Name.Equals(target, StringComparison.OrdinalIgnoreCase)))
            .OfType<FormField>().Where(field => field.Persist && field != source).ToArray();
        if (targets.Length == 0) throw Unavailable();
        return [source, .. targets];
    }

    /// <summary>
    /// A cleared numeric binding (an id) holds zero, any other field an empty text.
    /// </summary>
    internal static object? Empty(FormField field) =>
        !SourceTemporalFields.UnixMask(field) && field.Type.ToLowerInvariant() is "int" or "integer" or "smallint"
            or "tinyint" or "bigint" or "double" or "float" or "decimal" or "numeric" or "currency"
            ? "0" : "";

    /// <summary>
    /// A bound field keeps its value while the field that fills it is disabled or blocked, so a client
    /// cannot change through the hidden ids what the visible field does not allow.
    /// </summary>
    internal static void RequireClientEdit(XmlForm form, PascalExecutionContext context, IReadOnlyDictionary<string, string?> values)
    {
        if (form is null) return;
        foreach (var source in form.Fields.Where(field => field.BindingId is not null
            && (!field.Rules.Enabled || context.HostValues.ContainsKey("policy:blocked:" + field.Name)
                || context.HostValues.GetValueOrDefault("field:" + field.Name + ":Enabled") is "false" or "0")))
            foreach (var target in Names(source.BindingId))
                if (values.TryGetValue(target, out var value)
                    && (value ?? "") != context.Values.GetValueOrDefault(target, ""))
                    throw new ApiException(422, "field_binding_locked",
                        "Nie można zmienić pola " + target + ": wypełnia je wyłączone pole „" + source.Caption + "”.")
                    { IsValidation = true };
    }
}
