using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

/// <summary>
/// A checklist field's options: Kind is "flags" (bit weights in an integer), "csv" (values joined
/// in text) or "ids" (options read from a table in the current record's context). An unsupported
/// checklist has no options and Diagnostic says why.
/// </summary>
public sealed record FormChecklist(
    bool Supported,
    string Kind,
    IReadOnlyList<FormOption> Options,
    string? Diagnostic = null)
{
    /// <summary>
    /// Hash of the record values the "ids" options were read with; null for the other kinds.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ContextKey { get; init; }
}
