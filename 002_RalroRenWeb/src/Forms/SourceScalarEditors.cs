/*
 * Sorts field editor names into presentation-only, rich-text and HTML, and managed kinds, and
 * decides which type/editor pairs are supported. SourceScalarSql wraps a SELECT in parentheses so
 * it can be used as an expression.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public static class SourceScalarEditors
{
    /// <summary>
    /// The `or` patterns belong to the `is`, so the type must be "empty" for any of the four
    /// editors.
    /// </summary>
    public static bool Presentation(string type, string editor) =>
        type == "empty" && editor is "htmllabel" or "htmlviewer" or "line" or "spacer";

    /// <summary>
    /// Matches on the trimmed lowercase form and fixes two misspellings. Recognised HTML editors
    /// come back lowercased, while anything else comes back unchanged and untrimmed: " HTML " gives
    /// "html", but "Foo " stays "Foo ".
    /// </summary>
    public static string CanonicalRichText(string editor) => editor.Trim().ToLowerInvariant() switch
    {
        "wyswig" => "wysiwyg",
        "htmlwyswig" => "htmlwysiwyg",
        "migrationfrombase64wysiwyg" => "migrationFromBase64wysiwyg",
        var canonical when HtmlEditor(canonical) || canonical == "code:html" => canonical,
        _ => editor
    };
    /// <summary>
    /// An exact, case-sensitive comparison, so callers canonicalise first.
    /// </summary>
    public static bool HtmlEditor(string editor) => editor is "html" or "htmltext" or
        "htmlblob" or "wysiwyg" or "htmlwysiwyg";

    public static string CanonicalManaged(string editor) => editor switch
    {
        "add_id_users" => "add_idusers",
        "add_id_oddzial" => "add_idoddzial",
        _ => editor
    };

    /// <summary>
    /// Canonicalising first lets "add_id_users" count as managed.
    /// </summary>
    public static bool Managed(string editor)
    {
        var canonical = CanonicalManaged(editor);
        return canonical is "add_time" or "modyf_time" or "add_idusers" or
            "modyf_idusers" or "add_idoddzial";
    }

    /// <summary>
    /// Numeric types also support an editor equal to their own type or "time", so ("int", "int") is
    /// supported.
    /// </summary>
    public static bool Supports(string type, string editor)
    {
        var text = type is "varchar" or "text" or "longtext" or "mediumtext" or "editbox";
        var scalar = type is "int" or "integer" or "tinyint" or "decimal" or "numeric" or
            "smallint" or "currency" or "bigint" or "double" or "float";
        return Presentation(type, editor) || SourceBinaryFields.Editor(type, editor) ||
            SourceLegacyBase64Text.Supports(type, editor) ||
            (text && editor is "postcode" or "province" or "district" or "post" or
                "city" or "country" or "varcharbtn") ||
            ((text || scalar) && editor is "color" or "colorselect") ||
            SourceTemporalFields.Optional(type, editor) ||
            (text && (HtmlEditor(editor) || SourceBinaryFields.MemoEditor(editor) ||
                editor is "simpletext" or "rtf" or "rtftext" or "code:sql" or
                    "code:php" or "code:html")) ||
            ((text || scalar) && editor is "price" or "qty" or "value" or "calc") || (
                scalar && (editor == type || editor == "time"));
    }
}

internal static class SourceScalarSql
{
    /// <summary>
    /// Only text starting with the whole word SELECT is wrapped: "SELECT max(x) FROM t" gives
    /// "(SELECT max(x) FROM t)", while "SELECTED" or "1+2" is returned trimmed.
    /// </summary>
    internal static string Expression(string sql)
    {
        var trimmed = sql.Trim();
        return System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"\ASELECT\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            ? $"({trimmed})"
            : trimmed;
    }
}
