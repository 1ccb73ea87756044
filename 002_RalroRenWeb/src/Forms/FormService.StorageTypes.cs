/*
 * Ties a form's fields to the physical column types seen when it was opened and converts stored
 * values to their wire form by those types. BindStorageTypes records each field's type in the
 * execution context's HostValues under StorageTypePrefix plus the field name. It rejects with 409
 * when SourceBinaryFields.Blob classifies the recorded and current types differently. The
 * WireValues overloads copy values into a case-insensitive dictionary, passing matched fields
 * through SourceBinaryFields.WireValue with either the live column type or the recorded one.
 */
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private static void BindStorageTypes(XmlForm form, IReadOnlyList<Column> columns, PascalExecutionContext context)
    {
        // Every observed field is rebound. A field with no current column loses its key, so a fresh raw GET can
        // never inherit storage types from a stale execution.
        foreach (var field in form.Fields)
        {
            // Fields and columns are matched case-insensitively, taking the first matching column.
            var column = columns.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            // Only the Blob classification is compared, so a type change that keeps it passes and
            // the new type is recorded.
            if (column is not null && context.HostValues.TryGetValue(StorageTypePrefix + field.Name, out var expected) &&
                SourceBinaryFields.Blob(expected) != SourceBinaryFields.Blob(PhysicalTypeName(column.Type)))
                throw new ApiException(409, "form_storage_changed",
                    "Typ przechowywania pola zmienił się od otwarcia formularza. Otwórz go ponownie. Pole: " + field.Caption, null);
            context.HostValues.Remove(StorageTypePrefix + field.Name);
            if (column is not null) context.HostValues[StorageTypePrefix + field.Name] = PhysicalTypeName(column.Type);
        }
    }
    /// <summary>
    /// Null input gives null output. Keys that are not form fields, and fields with no current
    /// column, keep their stored text.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("stored")]
    private static Dictionary<string, string>? WireValues(XmlForm form, IReadOnlyList<Column> columns, IReadOnlyDictionary<string, string>? stored)
    {
        if (stored is null) return null;
        var ordinal = new Dictionary<string, string>(stored, StringComparer.OrdinalIgnoreCase);
        foreach (var field in form.Fields)
        {
            var column = columns.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (column is not null && stored.TryGetValue(field.Name, out var value))
                ordinal[field.Name] = SourceBinaryFields.WireValue(field, PhysicalTypeName(column.Type), value);
        }
        return ordinal;
    }
    private static string WireValue(FormField field, PascalExecutionContext context, string stored)
    {
        // Without a recorded type the value passes through unchanged.
        if (!context.HostValues.TryGetValue(StorageTypePrefix + field.Name, out var expected)) return stored;
        return SourceBinaryFields.WireValue(field, expected, stored);
    }
    /// <summary>
    /// Converts by the types recorded at bind time rather than the live columns.
    /// </summary>
    private static Dictionary<string, string> WireValues(XmlForm form, PascalExecutionContext context, IReadOnlyDictionary<string, string> stored)
    {
        var ordinal = new Dictionary<string, string>(stored, StringComparer.OrdinalIgnoreCase);
        foreach (var field in form.Fields) if (stored.TryGetValue(field.Name, out var value)) ordinal[field.Name] = WireValue(field, context, value);
        return ordinal;
    }
    /// <summary>
    /// Trims fieldid and removes backticks, then accepts only "id" or "&lt;table&gt;.id" in any
    /// letter case. For table t, the value " `t`.`id` " becomes "t.id" and passes.
    /// </summary>
    private static bool PhysicalSelectionIdentity(SelectionDefinition target)
    {
        // `id` exists for every store. A caller-selected fieldid is not a generic target key; that needs a further EXE adapter.
        var field = ((string?)target.Query.Attribute("fieldid") ?? "id").Trim().Replace("`", "");
        return field.Equals("id", StringComparison.OrdinalIgnoreCase) || field.Equals(target.Table + ".id", StringComparison.OrdinalIgnoreCase);
    }
    private static void RequirePhysicalSelectionIdentity(SelectionDefinition target, string table, bool draft)
    {
        // The table name must match exactly. The error code depends on whether a stored draft is
        // being checked.
        if (target.Table != table || !PhysicalSelectionIdentity(target))
            throw new ApiException(422, draft ? "source_stored_draft_identity" : "child_select_identity",
                "Powiązanie wymaga fizycznego klucza id listy. Niestandardowy fieldid wymaga dalszego adaptera EXE.", null);
    }
}
