using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// Immutable read model for guided list import: which fields may be imported for one list/form.
public sealed record ListImportDefinition(
    string Module,
    string FormKey,
    IReadOnlyList<FormField> Fields);

/// Values submitted for one sequential row.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ListImportRowRequest(
    Dictionary<string, string> Values,
    bool AllFields = false);
