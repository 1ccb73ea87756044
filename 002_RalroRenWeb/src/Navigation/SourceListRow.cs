/*
 * Pairs a list row's physical id with its native key, and checks selections against the current
 * list.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Navigation;

public sealed record SourceListRow(string PhysicalId, string NativeId)
{
    internal static bool Same(IReadOnlyList<SourceListRow>? a, IReadOnlyList<SourceListRow>? b) =>
        a is null ? b is null : b is not null && a.SequenceEqual(b);
    /// <summary>
    /// The physical part holds only digits, so the first '|' ends it even when the native id
    /// contains '|'.
    /// </summary>
    public string Key => PhysicalId + "|" + NativeId;
    internal static bool ValidKey(string key)
    {
        var split = key.IndexOf('|');
        return split > 0 && key.Length - split - 1 <= 8192 && ValidPhysical(key[..split]);
    }
    /// <summary>
    /// Accepts canonical positive decimals only: NumberStyles.None rejects signs and spaces, the
    /// round trip rejects "007", and "0" fails the value check.
    /// </summary>
    internal static bool ValidPhysical(string id) => long.TryParse(id, System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0 && value.ToString(System.Globalization.CultureInfo.InvariantCulture) == id;
    internal static SourceListRow[] Copy(IReadOnlyList<SourceListRow> rows, IReadOnlyList<string> physicalIds, int maximum = 200)
    {
        // Rows must number 1 to maximum, with valid physical ids, native ids of at most 8,192
        // characters and no duplicate keys. Their distinct physical ids, in first-seen order, must
        // equal physicalIds exactly: (3,a),(3,b),(7,c) matches only [3, 7].
        if (rows.Count == 0 || rows.Count > maximum || rows.Any(row => row is null || !ValidPhysical(row.PhysicalId)
            || row.NativeId is null || row.NativeId.Length > 8192) || rows.Select(row => row.Key).Distinct(StringComparer.Ordinal).Count() != rows.Count
            || !rows.Select(row => row.PhysicalId).Distinct(StringComparer.Ordinal).SequenceEqual(physicalIds))
            throw new ApiException(400, "list_row_selection_invalid", "Zaznaczenie musi wskazywać konkretne, różne wiersze bieżącej listy.");
        return rows.Select(row => new SourceListRow(row.PhysicalId, row.NativeId)).ToArray();
    }
    internal static string ReadKey(RowPreview page, int index, string physical)
    {
        // Fails with 409 when the page's source rows no longer line up with its displayed rows at
        // that index.
        if (page.SourceRows?.Count != page.Rows.Count || page.SourceRows[index].PhysicalId != physical)
            throw new ApiException(409, "list_row_selection_changed", "Nie można potwierdzić kluczy zaznaczonych wierszy. Odśwież listę.");
        return page.SourceRows[index].Key;
    }
}
