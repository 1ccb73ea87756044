/*
 * Bundles the state, form, values, version, source layout, editors and event bindings into one
 * immutable record, with two optional lookups settable only at construction.
 */
using System.Collections.Generic;

namespace RalroRen.Web.Forms;

public sealed record AdditionalFieldsApplied(
    AdditionalFieldsState State,
    XmlForm Form,
    IReadOnlyDictionary<string, string> Values,
    string Version,
    LegacyFormLayout SourceLayout,
    IReadOnlyList<string> NativeEditors,
    IReadOnlyList<FormEventBinding> EventBindings)
{
    /// <summary>
    /// Starts as an empty dictionary unless an initializer sets it, and record equality compares it
    /// by reference.
    /// </summary>
    public IReadOnlyDictionary<string, LegacyFieldOptions> FieldOptions { get; init; }
        = new Dictionary<string, LegacyFieldOptions>();

    public IReadOnlyDictionary<string, string> HostEffects { get; init; }
        = new Dictionary<string, string>();
}
