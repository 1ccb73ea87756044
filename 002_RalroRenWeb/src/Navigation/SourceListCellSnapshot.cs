/*
 * Captures a bounded, checked copy of one list page's cells so that later reads of single cells
 * can be answered without the page. Capture checks the page's shape and every row's record id. It
 * resolves source column names through page columns and aliases, then stores each row's cells
 * under a row key while counting characters against a 4,000,000 limit. Keep narrows a snapshot to
 * chosen ids, RequireColumns confirms the column plan still matches, and Read returns one cell by
 * ordinal, throwing ApiException for rows outside the snapshot or for unavailable cells.
 */
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Navigation;

internal sealed class SourceListCellSnapshot
{
    /// <summary>
    /// Only the first 50 source columns are stored, and Read treats ordinals up to this value as in
    /// range.
    /// </summary>
    private const int PopulatedCells = 50;
    /// <summary>
    /// Maps each row key to its cells. Slot 0 holds the record's native or physical id, and a
    /// default Cell (null text, not available) marks a column that was not captured.
    /// </summary>
    private readonly Dictionary<string, Cell[]> _rows;
    private readonly string[] _columns;
    /// <summary>
    /// When set, rows are keyed by each source row's Key instead of its physical id, and key
    /// lengths count toward Characters.
    /// </summary>
    private readonly bool _nativeRows;
    /// <summary>
    /// Maps a physical id to its row key, only for native rows and only for physical ids that occur
    /// once; Read and Keep translate ids through it before lookup.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string>? _physicalAliases;

    private SourceListCellSnapshot(
        Dictionary<string, Cell[]> rows,
        long characters,
        string[] columns,
        bool nativeRows = false,
        IReadOnlyDictionary<string, string>? physicalAliases = null,
        bool startsList = false,
        string? firstKey = null)
    {
        _rows = rows;
        Characters = characters;
        _columns = columns;
        _nativeRows = nativeRows;
        _physicalAliases = physicalAliases;
        StartsList = startsList;
        FirstKey = firstKey;
    }

    /// <summary>
    /// Stored text size in characters, checked against the 4,000,000 cap during Capture.
    /// </summary>
    internal long Characters { get; }

    /// <summary>
    /// True only when captured from a page at offset 0, in which case FirstKey is the key of that
    /// page's first row.
    /// </summary>
    internal bool StartsList { get; }

    internal string? FirstKey { get; }

    /// <summary>
    /// Builds a narrower snapshot from the requested rows, accepting either a physical id or a row
    /// key, and recomputes Characters from the kept cells and aliases. StartsList and FirstKey are
    /// not carried over, and the result is null when no id matched a stored row.
    /// </summary>
    internal SourceListCellSnapshot Keep(IEnumerable<string> ids)
    {
        var rows = new Dictionary<string, Cell[]>(StringComparer.Ordinal);
        long size = 0;
        foreach (var id in ids.Distinct(StringComparer.Ordinal))
        {
            var physical = _physicalAliases?.GetValueOrDefault(id) ?? id;
            // Two requested ids can resolve to one row through the alias map; the first one wins
            // and unknown ids are skipped.
            if (rows.ContainsKey(physical) ||
                !_rows.TryGetValue(physical, out var cells)) continue;
            rows.Add(physical, cells);
            size += (_nativeRows ? physical.Length : 0) +
                cells.Sum(c => (long)(c.Text?.Length ?? 0) +
                    (c.Failure?.Length ?? 0));
        }
        // An alias is kept only if its target row survived.
        var aliases = _physicalAliases?.Where(pair => rows.ContainsKey(pair.Value))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        size += aliases is null ? 0 : aliases.Sum(pair => (long)pair.Key.Length + pair.Value.Length);
        return rows.Count == 0 ? null! : new SourceListCellSnapshot(
            rows, size, _columns, _nativeRows, aliases);
    }

    /// <summary>
    /// Any structural mismatch throws Invalid (422), and going over the size caps throws Limit
    /// (422). Cancellation is checked at the start, for each cell-text entry and for each row.
    /// </summary>
    internal static SourceListCellSnapshot Capture(RowPreview page,
        IReadOnlyList<string> sourceColumns, CancellationToken ct = default,
        IReadOnlySet<string>? authorizedDraftIds = null, bool nativeRows = false)
    {
        ct.ThrowIfCancellationRequested();
        string id = page.RecordIdColumn ?? "id";
        // Accepts at most 200 rows and 512 page columns, and 1 to 512 source columns. The first
        // source column must be the record id column, because cell 0 always holds the id.
        if (page.Rows.Count > 200 ||
            page.Columns.Count > 512 ||
            sourceColumns.Count is < 1 or > 512 ||
            !sourceColumns[0].Equals(id, StringComparison.OrdinalIgnoreCase))
            throw Invalid();
        if (page.Columns.Distinct(StringComparer.OrdinalIgnoreCase).Count() != page.Columns.Count)
            throw Invalid();
        // Native rows need exactly one source row per page row and cannot be combined with a draft
        // id set.
        if (nativeRows && (authorizedDraftIds is not null ||
            page.SourceRows?.Count != page.Rows.Count))
            throw Invalid();
        var indices = page.Columns.Select((name, index) => (name, index))
            .ToDictionary(p => p.name, p => p.index, StringComparer.OrdinalIgnoreCase);
        if (!indices.TryGetValue(id, out int idIndex)) throw Invalid();
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in page.ColumnAliases)
        {
            // The same alias may repeat only with the same target, compared case-insensitively;
            // conflicting targets are rejected.
            if (aliases.TryGetValue(pair.Key, out var old) &&
                !old.Equals(pair.Value, StringComparison.OrdinalIgnoreCase))
                throw Invalid();
            aliases[pair.Key] = pair.Value;
        }
        // Resolves a name directly, then through an alias, and returns -1 when neither reaches a
        // page column.
        int Column(string name) => indices.TryGetValue(name, out int i) ? i :
            aliases.TryGetValue(name, out var alias) &&
            indices.TryGetValue(alias, out i) ? i : -1;
        var binary = page.BinaryColumns.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected = sourceColumns.Take(PopulatedCells)
            .Select(name => (name, index: Column(name))).ToArray();
        // Failures and explicit texts are indexed by row and page column. Entries with an
        // out-of-range row or an unresolved column are dropped, and a later entry for the same
        // cell overwrites an earlier one.
        var failures = new Dictionary<(int row, int column), string>();
        foreach (var failure in page.NativeCellFailures)
        {
            int column = Column(failure.Column);
            if (failure.Row >= 0 && failure.Row < page.Rows.Count && column >= 0)
                failures[(failure.Row, column)] = failure.Message;
        }
        var explicitText = new Dictionary<(int row, int column), string>();
        foreach (var cell in page.CellText)
        {
            ct.ThrowIfCancellationRequested();
            int column = Column(cell.Column);
            if (cell.Row >= 0 && cell.Row < page.Rows.Count && column >= 0)
                explicitText[(cell.Row, column)] = cell.Text;
        }
        var rows = new Dictionary<string, Cell[]>(StringComparer.Ordinal);
        long size = 0;
        string? first = null;
        for (int rowIndex = 0; rowIndex < page.Rows.Count; rowIndex++)
        {
            ct.ThrowIfCancellationRequested();
            var row = page.Rows[rowIndex];
            if (row.Count != page.Columns.Count) throw Invalid();
            string physical = Text(row[idIndex]);
            var source = nativeRows ? page.SourceRows![rowIndex] : null;
            string key = source?.Key ?? physical;
            // FirstKey is known only when this page starts the list.
            if (rowIndex == 0 && page.Offset == 0) first = key;
            // The id must round-trip exactly as a nonzero long. Without draft ids only unsigned
            // digits parse and the value must be positive; with draft ids a sign is allowed but
            // the id must be in the set. For example "007" parses to 7 but prints as "7", so it is
            // rejected. Duplicate row keys are rejected, and a native source row must carry the
            // same physical id and a non-null native id of at most 8192 characters.
            bool peersAuthorized = long.TryParse(physical,
                authorizedDraftIds is null ? NumberStyles.None : NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out long peerId) && peerId != 0 &&
                (authorizedDraftIds is null ? peerId > 0 :
                    authorizedDraftIds.Contains(physical)) &&
                peerId.ToString(CultureInfo.InvariantCulture) == physical &&
                !rows.ContainsKey(key) &&
                (source is null || (source.PhysicalId == physical &&
                    source.NativeId is not null &&
                    source.NativeId.Length <= 8192));
            if (!peersAuthorized) throw Invalid();
            var cells = new Cell[selected.Length];
            // Cell 0 is the native id when there is one, else the physical id; native row keys
            // also count toward size.
            cells[0] = new Cell(source?.NativeId ?? physical, true);
            size += cells[0].Text.Length + (nativeRows ? key.Length : 0);
            for (int i = 1; i < selected.Length; i++)
            {
                var (_, column) = selected[i];
                // Unresolved columns stay as default, unavailable cells.
                if (column < 0) continue;
                // A recorded cell failure takes precedence over any text and makes the cell
                // unavailable, keeping the message.
                if (failures.TryGetValue((rowIndex, column), out string? failure))
                {
                    size += failure.Length;
                    if (size > 4_000_000) throw Limit();
                    cells[i] = new Cell("", false, failure);
                    continue;
                }
                bool explicitPresentation = explicitText.ContainsKey((rowIndex, column));
                // A binary column is stored only when explicit text was supplied; otherwise the
                // cell stays unavailable.
                if (binary.Contains(page.Columns[column]) && !explicitPresentation) continue;
                string text = explicitPresentation ? explicitText[(rowIndex, column)] : Text(row[column]);
                // Each cell is capped at 500,000 characters and the running total at 4,000,000.
                if (text.Length > 500_000) throw Limit();
                size += text.Length;
                if (size > 4_000_000) throw Limit();
                cells[i] = new Cell(text, true);
            }
            rows.Add(key, cells);
        }
        // Physical ids shared by several source rows are left out of the map, so such an id
        // resolves only if it equals a row key itself.
        var physicalAliases = nativeRows
            ? page.SourceRows!.GroupBy(row => row.PhysicalId, StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .ToDictionary(group => group.Key, group => group.Single().Key, StringComparer.Ordinal)
            : null;
        size += physicalAliases?.Sum(pair => (long)pair.Key.Length + pair.Value.Length) ?? 0;
        if (size > 4_000_000) throw Limit();
        return new SourceListCellSnapshot(rows, size,
            selected.Select(c => c.name).ToArray(), nativeRows, physicalAliases,
            page.Offset == 0, first);
    }

    private readonly record struct Cell(string Text, bool Available, string? Failure = null);

    /// <summary>
    /// With an expected list, the stored columns must equal its first 50 names in order, ignoring
    /// case. With only an allowed set, every stored column must be in it. Either mismatch throws
    /// 409; when both are null, nothing is checked.
    /// </summary>
    internal void RequireColumns(IReadOnlyList<string>? expected,
        IReadOnlySet<string>? allowed)
    {
        if ((expected is not null && !_columns.SequenceEqual(expected.Take(PopulatedCells),
                StringComparer.OrdinalIgnoreCase)) ||
            (expected is null && allowed is not null && _columns.Any(name => !allowed.Contains(name))))
            throw new ApiException(409, "list_tree_columns_changed",
                "Plan lub dostępność kolumn zmieniły się od odczytu strony. Odśwież listę.");
    }

    /// <summary>
    /// Treats PascalNil as an empty string, and any value that fails to parse becomes ordinal 0.
    /// </summary>
    internal static int Ordinal(object? value) =>
        PascalNumbers.TryStrToInt(value is PascalNil ? "" : Convert.ToString(
            value, CultureInfo.InvariantCulture) ?? "", out int result) ? result : 0;

    /// <summary>
    /// Looks a row up by physical id or row key. Ordinals below 0 or above 50 yield decimal 0,
    /// in-range ordinals past the stored cells yield an empty string, and ordinal 0 returns the id
    /// cell.
    /// </summary>
    internal object? Read(string id, object ordinal)
    {
        id = _physicalAliases?.GetValueOrDefault(id) ?? id;
        if (!_rows.TryGetValue(id, out var cells))
            throw new ApiException(409, "list_tree_scope", "Wiersz nie należy do prywatnej strony listy.");
        int index = Ordinal(ordinal);
        if (index is < 0 or > PopulatedCells) return 0m;
        if (index >= cells.Length) return "";
        var cell = cells[index];
        // An unavailable cell throws 422 naming the column and index, and includes the recorded
        // failure message when there is one.
        if (!cell.Available)
            throw new ApiException(422, "list_tree_cell_unavailable",
                cell.Failure is null
                    ? "Komórka nie ma dostępnej, autoryzowanej prezentacji źródłowej. " +
                      $"Kolumna: {_columns[index]}. Indeks: {index}."
                    : $"Kolumna „{_columns[index]}” (indeks {index}): {cell.Failure}");
        return cell.Text;
    }

    /// <summary>
    /// Dates are formatted as year-month-day and time, booleans as 1 or 0, and numbers invariantly.
    /// Any other type, such as a byte array, throws Invalid.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => "",
        string text => text,
        DateTime date => date.ToString(
            "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        DateTimeOffset offset => offset.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        bool flag => flag ? "1" : "0",
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal =>
            Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
        _ => throw Invalid(),
    };

    private static ApiException Invalid() =>
        new(422, "list_tree_snapshot_invalid",
            "Strona listy nie pozwala jednoznacznie powiązać natywnych komórek z rekordami.");

    private static ApiException Limit() =>
        new(422, "list_tree_snapshot_limit",
            "Prywatna prezentacja komórek przekracza limit pamięci.");
}
