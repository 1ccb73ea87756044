using System.Xml.Serialization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Source MD5/PasswordEdit rows are outside raw XML reads and ordinary quick saves.</summary>
public static class SourcePrivateFields
{
    /// <summary>
    /// Matches only an editable, visible, persisted md5 haslo field on the users form.
    /// </summary>
    public static bool PasswordField(XmlForm form, string name) =>
        form.Table == "dk_users" && name == "haslo" && form.Fields.Any(field => field.Name == name &&
            field.Editor == "md5" && field.Visible && field.Persist && !field.ReadOnly && field.Rules.Enabled);

    /// <summary>
    /// Any field using the md5 editor, matched ignoring case, is hidden from reads and refused on
    /// writes.
    /// </summary>
    public static bool Expose(XmlForm form, string name) =>
        !form.Fields.Any(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
            field.Editor == "md5");

    public static Dictionary<string, string?> Project(XmlForm form,
        IReadOnlyDictionary<string, string?> values)
    {
        // Dates are matched by field type; empty SQL dates are returned as null instead of their
        // stored placeholder.
        var dates = form.Fields.Where(field => SourceTemporalFields.SqlDate(field.Type))
            .Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return values.Where(pair => Expose(form, pair.Key))
            .ToDictionary(pair => pair.Key, pair => dates.Contains(pair.Key) &&
                SourceTemporalFields.IsEmptySqlDate(pair.Value) ? null : pair.Value,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects the whole request when any key names a hidden field, rather than silently dropping
    /// it.
    /// </summary>
    public static void ValidateInput(XmlForm form, IReadOnlyDictionary<string, string?> values)
    {
        // A raw repository read or forged browser row may still name `haslo`,
        // while the source quick-save path and serialized form can only name the
        // ordinary columns. `Expose` is the shared public/internal boundary.
        if (values.Keys.Any(name => !Expose(form, name)))
            throw new ApiException(422, "form_private_field",
                "Hasło zmieniaj przez źródłową akcję zmiany hasła.");
    }
}
