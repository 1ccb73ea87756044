using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Inline editing of a numeric cell in a saved child row: the refusal every unsupported cell gets,
/// and the column types such a cell may hold.
/// </summary>
internal static class SourceChildInline
{
    internal static ApiException Disabled() => new(422, "child_inline_disabled",
        "Tej komórki nie można edytować bezpośrednio w tabeli.");

    /// <summary>Integer and decimal column types; a length such as decimal(12,2) is ignored.</summary>
    internal static bool Numeric(string type) =>
        type.Split('(', 2)[0].Trim().ToLowerInvariant() is "int" or "integer" or "smallint" or "tinyint"
            or "mediumint" or "bigint" or "decimal" or "numeric" or "float" or "double" or "real";
}
