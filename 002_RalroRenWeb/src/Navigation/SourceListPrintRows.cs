/*
 * Builds SQL filters that restrict a source-list printout to the chosen rows, and freezes a print
 * request's selections into private arrays. Where emits either a plain id list or a tuple match of
 * physical and native ids through PairPredicate. Rows and SourceListRow.Copy validate row lists
 * before they are kept.
 */
using RalroRen.Web.Database;
using Engine = RalroRen.Web.Forms.PascalDatabaseHost;

namespace RalroRen.Web.Navigation;

internal static class SourceListPrintRows
{
    /// <summary>
    /// Source rows are capped at 5,000 and excluded rows at 100,000.
    /// </summary>
    internal static NavigationPrintRequest Freeze(NavigationPrintRequest request) => request with
    {
        SelectedIds = request.SelectedIds?.ToArray(), ExcludedIds = request.ExcludedIds?.ToArray(),
        SourceRows = Rows(request.SourceRows, request.SelectedIds, 5_000),
        ExcludedSourceRows = Rows(request.ExcludedSourceRows, request.ExcludedIds, 100_000)
    };
    internal static string Where(string table, SourceListIdentity? identity, IReadOnlyList<SourceListRow> rows,
        bool numeric = false, Func<SourceRawUnion, string>? unionWhere = null, bool textKey = false, string ownerColumn = "id")
    {
        if (rows.Count is < 1 or > 5_000 || rows.Any(row => !SourceListRow.ValidPhysical(row.PhysicalId)))
            throw new ApiException(400, "list_print_selection", "Brak poprawnych wierszy źródłowego wydruku.");
        // Without an identity, only the distinct physical ids are matched.
        if (identity is null) return "id IN (" + string.Join(',', rows.Select(row => row.PhysicalId).Distinct()) + ")";
        if (identity.RawProjection is SourceRawUnion union && unionWhere is not null) return unionWhere(union);
        // The table, the owner column and each dot-separated part of the native expression are
        // quoted through Engine.Identifier.
        var physical = Engine.Identifier(identity.RawProjection?.CallbackOwner ?? table) + (ownerColumn == "id" ? ".id" : "." + Engine.Identifier(ownerColumn));
        var native = string.Join('.', (identity.RawProjection?.CallbackNativeExpression ?? identity.Expression).Split('.').Select(Engine.Identifier));
        return PairPredicate(physical, native, rows, numeric, textKey);
    }
    internal static string PairPredicate(string physical, string native, IReadOnlyList<SourceListRow> rows, bool numeric,
        bool textKey = false)
    {
        string Literal(string value) => SourceListIdentity.SqlLiteral(value, numeric, "list_print_identity", textKey);
        var pairs = rows.Select(row => "(" + row.PhysicalId + "," + Literal(row.NativeId) + ")");
        // A row whose native id is blank ("0" when numeric, else empty) also matches a NULL native
        // column, which the tuple IN never matches. For example, row (5, "") adds OR (native IS
        // NULL AND physical IN (5)).
        var blank = rows.Where(row => row.NativeId == (numeric ? "0" : "")).Select(row => row.PhysicalId).Distinct().ToArray();
        return "((" + physical + "," + (textKey ? SourceListIdentity.TextKey(native) : native) + ") IN (" + string.Join(',', pairs) + ")" +
            (blank.Length == 0 ? "" : " OR (" + native + " IS NULL AND " + physical + " IN (" + string.Join(',', blank) + "))") + ")";
    }
    internal static SourceListRow[]? Rows(IReadOnlyList<SourceListRow>? rows, IReadOnlyList<string>? ids, int maximum)
    {
        if (rows is null) return null;
        // Null rows stay null. Otherwise the ids list is required, and native ids may total at
        // most 8,000,000 characters. If both lists are empty the result is an empty array;
        // anything else goes through Copy.
        if (ids is null || rows.Sum(row => (long)(row?.NativeId?.Length ?? 0)) > 8_000_000)
            throw new ApiException(400, "list_print_selection", "Wybierz poprawny zakres źródłowych wierszy wydruku.");
        return rows.Count == 0 && ids.Count == 0 ? Array.Empty<SourceListRow>() : SourceListRow.Copy(rows, ids, maximum);
    }
}
