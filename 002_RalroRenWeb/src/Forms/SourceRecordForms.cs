/*
 * Decides whether an XML form falls under the source record profile and which field editors render
 * natively for it. It also fetches the form's single physical table definition from the source
 * XML. Failures raise a 422 source_record_scope error.
 */
namespace RalroRen.Web.Forms;

using System;
using System.Linq;
using System.Xml.Linq;
using RalroRen.Web.Database;

public static class SourceRecordForms {
  /// <summary>
  /// A form qualifies only when neither the invoice host nor setup forms claim it. Its table must
  /// be a valid identifier not starting with view_, its variant must have 1 to 100 characters, and
  /// its key must be exactly table:variant, e.g. dk_klienci:default.
  /// </summary>
  public static bool Supports(XmlForm form)
    => !InvoiceFormPascalHost.Supports(form) && !SourceSetupForms.Supports(form)
    && FormCatalog.ValidIdentifier(form.Table) && !form.Table.StartsWith("view_", StringComparison.OrdinalIgnoreCase)
    && form.Variant.Length is > 0 and <= 100 && form.Key == form.Table + ":" + form.Variant;

  public static XElement RequireSource(XmlForm form, XDocument source) => RequireSource(form, source, allowVirtualResult: false);

  /// <summary>
  /// Takes at most two matching table elements, reading a missing idname as default, so a duplicate
  /// shows without scanning further. Exactly one match with exactly one form child is required, and
  /// maintable virtual is refused unless allowVirtualResult is set.
  /// </summary>
  internal static XElement RequireSource(XmlForm form, XDocument source, bool allowVirtualResult) {
    if (!Supports(form)) throw Unsupported("Formularz nie należy do źródłowego profilu rekordu.");
    var roots = source.Descendants("tables").Elements("table")
      .Where(table => (string?)table.Attribute("name") == form.Table && ((string?)table.Attribute("idname") ?? "default") == form.Variant)
      .Take(2).ToArray();
    if (roots.Length != 1 || !allowVirtualResult && (string?)roots[0].Attribute("maintable") == "virtual" || roots[0].Elements("form").Count() != 1)
      throw Unsupported("Profil rekordu wymaga jednoznacznego fizycznego formularza w bieżącym XML.");
    return roots[0];
  }

  /// <summary>
  /// The md5 editor counts as native only for the haslo column of dk_users. Every other case
  /// depends on both the editor and the column type.
  /// </summary>
  public static bool NativeEditor(XmlForm form, LegacyFormLayoutField field) {
    return Supports(form) && (
      field.Editor is "price" or "qty" && field.Type is "double" or "float" or "currency" or "decimal"
      || field.Editor == "colorhex" && field.Type == "varchar"
      || field.Editor is "color" or "colorselect" && field.Type is "varchar" or "text" or "longtext" or "int" or "integer"
      || field.Editor == "progressbar" && field.Type is "int" or "integer" or "bigint"
      || form.Table == "dk_users" && field.Name == "haslo" && field.Editor == "md5" && field.Type == "varchar"
      || field.Editor == "selectedit" && field.Type is "varchar" or "text" or "longtext"
      || SourceNativeFieldActions.ScalarEditor(field)
      || field.Editor is "simpletext" or "htmlwysiwyg" && field.Type is "varchar" or "text" or "longtext");
  }

  public static bool NativeOptionEditor(XmlForm form, LegacyFormLayoutField field, LegacyFieldOptionsDefinition? options)
    => Supports(form) && SourceOptionEditors.Supports(form, field, options);

  private static ApiException Unsupported(string message) => new(422, "source_record_scope", message);
}
