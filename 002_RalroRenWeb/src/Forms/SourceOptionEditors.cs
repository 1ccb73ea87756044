/*
 * Decides whether a source-form field can be shown as a bounded select control. ScalarControl
 * checks the editor and the column type, and StaticChoices checks that the option list is fixed.
 * Supports adds a form-level gate and requires the options to describe exactly this visible,
 * persisted, editable field, which appears once in the form.
 */
namespace RalroRen.Web.Forms;

/// <summary>Source gate for bounded, sourced static select rows.</summary>
public static class SourceOptionEditors
{
    /// <summary>
    /// Both checks must hold: for example ("int", "select") is true, while ("int", "combobox") and
    /// ("blob", "select") are false.
    /// </summary>
    public static bool ScalarControl(string type, string editor) =>
        (editor is "select" or "selectedit")
        && type is "varchar" or "editbox" or "integer" or "tinyint" or "decimal" or "numeric"
            or "boolean" or "text" or "bool" or "date" or "longtext" or "smallint" or "currency" or "checkbox"
            or "datetime" or "mediumtext" or "int" or "bigint" or "double" or "float";

    /// <summary>
    /// A non-null AutoYears is enough by itself. Otherwise there must be no native catalog and no
    /// sources, and at least one constant with no conditions; an empty constant list gives false.
    /// </summary>
    public static bool StaticChoices(LegacyFieldOptionsDefinition options) =>
        options.Supported && (options.AutoYears is not null || options.NativeCatalog is null && options.Sources.Count == 0
        && options.Constants.Count > 0 && options.Constants.All(choice => choice.Conditions.Count == 0));

    /// <summary>Currently supports every bounded current-schema scalar control surface from the source-form XML/RTTI model.</summary>
    public static bool Supports(XmlForm form, LegacyFormLayoutField field, LegacyFieldOptionsDefinition? options) =>
        InvoiceFormPascalHost.SharedNativeSupports(form) && ScalarControl(field.Type, field.Editor)
            && !field.Hidden && !field.Attributes.ContainsKey("sql")
            && options is { Supported: true } && options.Module == form.Module
            && options.FormKey == form.Key && options.Field == field.Name
            && options.Editor == field.Editor && options.FieldType == field.Type
            && field.Conditions.All(condition => condition.Attribute is "visible" or "show" or "forcevisible"
                ? bool.TryParse(condition.Value, out _)
                : RalroRen.Web.Navigation.NavigationConditions.Known(
                    new RalroRen.Web.Navigation.NavigationCondition(condition.Attribute, condition.Value)))
            && form.Fields.Count(item => item.Name == field.Name && item.Persist && !item.ReadOnly
                && item.Type == field.Type && item.Editor == field.Editor) == 1;
}
