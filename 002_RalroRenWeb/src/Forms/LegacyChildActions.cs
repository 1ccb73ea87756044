/*
 * Works out which commands a child table offers, which form variant a row opens, and a version
 * hash for a stored row. Allows combines the declared buttons with vetoes for each action, and
 * Defined lists every action that passes. Version covers the table's identity, its query
 * attributes and the stored values other than image columns.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>
/// Decides and versions child-table commands without executing source scripts
/// or exposing save files as ordinary table cells.
/// </summary>
public static class LegacyChildActions
{
    /// <summary>
    /// Returns the child table name only for the two tables listed when the source allows add;
    /// otherwise null.
    /// </summary>
    internal static string? AsystentEditorTable(LegacyFormShowTable source) =>
        source.ParentLink?.ChildTable
            is ("mt_serials4" or "smsmax_historia") &&
            LegacyChildTableService.SourceAllowsAdd(source)
                ? source.ParentLink.ChildTable : null;

    /// <summary>
    /// Null when there is no such table; otherwise the message depends on whether the module's
    /// config.xml exists.
    /// </summary>
    internal static string? MissingEditorReason(
        LegacyFormShowTable source,
        FormCatalog catalog) => AsystentEditorTable(source) is not { } table ? null
            : !ModuleFiles.Exists(Path.Combine(catalog.MergedRoot,
                "98_asystent", "config.xml"))
                ? $"Brak modułu 98_asystent z formularzem dodawania dla tabeli {table}."
                : $"Formularz dodawania dla tabeli {table} z modułu 98_asystent jest niedostępny w bieżącym programie.";

    /// <summary>
    /// Every condition must hold: the "#rel_del" marker, no popup group, a showtable element, a
    /// parent link and one of the three adapters.
    /// </summary>
    internal static bool NativeRelationDelete(LegacyFormShowTable source) =>
        source.QueryAttributes.GetValueOrDefault("ondel") == "#rel_del"
        && !source.Attributes.ContainsKey("_g5_popup_group")
        && source.Source?.Name.LocalName == "showtable"
        && source.ParentLink is not null
        && source.Adapter is "source-records" or "source-context" or "source-query";

    /// <summary>
    /// With no idname the result is "default"; an idname that does not parse is returned as it is.
    /// A qualified field must name the current child table, ignoring case, and only its second
    /// segment is used: "t.x" gives "x". A null row resolves as new.
    /// </summary>
    public static string Variant(LegacyFormShowTable source,
        IReadOnlyDictionary<string, string>? row = null, bool isNew = false)
    {
        var query = source.QueryAttributes.GetValueOrDefault("idname", "");
        if (string.IsNullOrWhiteSpace(query)) return "default";
        if (SourceFormVariant.Parse(query) is not { } variant) return query;
        var field = variant.Field;
        if (field.Contains('.'))
        {
            var qualifier = field.Split('.')[0];
            if (!qualifier.Equals(source.ParentLink?.ChildTable, StringComparison.OrdinalIgnoreCase))
                throw new ApiException(422, "child_form_variant_scope",
                    "Wariant formularza wymaga pola bieżącej tabeli pozycji.");
            field = field.Split('.')[1];
        }
        if (row is not null && !row.ContainsKey(field))
            throw new ApiException(422, "child_form_variant_field", $"Brak pola wariantu formularza: {field}.");
        return variant.Resolve(row?.GetValueOrDefault(field), isNew || row is null);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, there are three separate vetoes. Delete is refused
    /// when a non-empty "ondel" is neither a native relation delete nor a matching source command.
    /// Edit is refused when its handler is disallowed, and add is refused when "onadd" is a "wdb:"
    /// picker, which AllowsPickerAdd covers instead.
    /// </summary>
    public static bool Allows(LegacyFormShowTable source, string action)
    {
        if (action == "delete" && !string.IsNullOrWhiteSpace(source.QueryAttributes.GetValueOrDefault("ondel")) &&
            !NativeRelationDelete(source) &&
            SourceChildDeleteCommand.Read(source)?.Matches(source) != true ||
            action == "edit" && !SourceTableEdit.AllowsHandler(source, false) ||
            action == "add" && source.QueryAttributes
                .GetValueOrDefault("onadd", "").TrimStart()
                .StartsWith("wdb:", StringComparison.OrdinalIgnoreCase))
            return false;
        return Declared(source, action);
    }

    internal static bool AllowsPickerAdd(LegacyFormShowTable source) =>
        Declared(source, "add") &&
        source.QueryAttributes.GetValueOrDefault("onadd", "").TrimStart()
            .StartsWith("wdb:", StringComparison.OrdinalIgnoreCase) &&
        SourceWdbTableSelect.Read(source.QueryAttributes["onadd"])?.Matches(source, false) == true;

    private static bool Declared(LegacyFormShowTable source, string action)
    {
        // A "buttons" attribute overrides the query element; the element is read against the four
        // default actions.
        var actions = source.QueryAttributes.TryGetValue("buttons", out var buttons)
            ? SourceButtonPolicy.Tokens(buttons, [])
            : SourceButtonPolicy.Read(source.Source?.Element("query"),
                ["add", "edit", "del", "print"]);
        return SourceButtonPolicy.Allows(actions, action);
    }

    public static bool AllowsDoubleClick(LegacyFormShowTable source) =>
        Declared(source, "edit") &&
        SourceTableEdit.AllowsHandler(source, true);

    /// <summary>
    /// "select" has no veto, so only its declaration decides it; add also passes through the picker
    /// path.
    /// </summary>
    public static IReadOnlyList<string> Defined(LegacyFormShowTable source) =>
        new[] { "add", "edit", "delete", "print", "select" }
            .Where(a => Allows(source, a) || a == "add" && AllowsPickerAdd(source)).ToArray();

    /// <summary>
    /// Attributes are sorted with an ordinal comparer so their order does not change the hash.
    /// Image columns are dropped by comparing each stored key with the column name stripped of its
    /// "table." prefix.
    /// </summary>
    internal static string Version(LegacyFormShowTable source,
        Dictionary<string, string> stored) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            source.SourceIdentity + "|" +
            JsonSerializer.Serialize(source.QueryAttributes.OrderBy(p => p.Key, StringComparer.Ordinal)) +
            "|" + FormService.StoredVersion(stored.Where(pair => !source.Columns.Any(field =>
                field.Editor == "image" &&
                field.Name.Replace(source.QueryAttributes.GetValueOrDefault("table", "") + ".", "") == pair.Key
            )).ToDictionary(pair => pair.Key, pair => pair.Value,
                StringComparer.OrdinalIgnoreCase)))));
}
