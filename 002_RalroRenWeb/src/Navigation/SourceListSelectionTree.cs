/*
 * Exposes a fixed list of selected row ids to Pascal scripts as a read-only, flat
 * TVirtualStringTree, and formats date columns of list rows for display. Pascal calls reach
 * GetMember or InvokeMember, which hand out Node objects for selected positions. NodeData turns a
 * node into its Data twin, and Record, DataRecord or Cell then read that row through the callbacks
 * set on the tree. A row outside the selection can appear only as the list's first row, through a
 * separate node and data pair that is rebuilt when the first row's id changes. SourceListTemporal
 * stands apart: it turns a cell value into Polish countdown, relative or formatted date text.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

sealed class SourceListSelectionTree(IReadOnlyList<string> selectedIds) : IPascalHostObject
{
    /// <summary>
    /// One row read from the start of the list: its id and a reader for its cells by column.
    /// </summary>
    internal sealed record FirstRow(string Id, Func<object?, object?> ReadCell);

    /// <summary>
    /// Reader callbacks set by the caller; while one is null, the member needing it throws, except
    /// identity and physical id, which fall back to the raw id.
    /// </summary>
    internal Func<FirstRow?>? ReadFirstRow { get; set; }
    internal Func<string, IReadOnlyDictionary<string, string>?>? ReadProjection { get; set; }
    internal Func<string, object?, object?>? ReadCell { get; set; }
    internal Func<string, string>? ReadIdentity { get; set; }
    /// <summary>
    /// Projection column whose value must equal the row's physical id before the row is rendered.
    /// </summary>
    internal string OwnerColumn { get; set; } = "id";
    internal Func<string, string>? ReadPhysicalId { get; set; }
    /// <summary>
    /// Snapshot of the selection; a position in this array is the Index of each Node and Data.
    /// </summary>
    private readonly string[] _ids = selectedIds.ToArray();
    /// <summary>
    /// Built on first use with one Node per selected id, so the same index always yields the same
    /// object and the reference checks elsewhere hold.
    /// </summary>
    private Node[] _nodes => field ??= Enumerable.Range(0, _ids.Length)
        .Select(i => new Node(this, i)).ToArray();
    private Data[] _data => field ??= Enumerable.Range(0, _ids.Length)
        .Select(i => new Data(this, i)).ToArray();
    /// <summary>
    /// Synthetic node and data (Index -1) for a first row outside the selection, kept together with
    /// the id they were made for.
    /// </summary>
    private Node? _firstNode;
    private Data? _firstData;
    private string? _firstId;

    public string PascalType => "TVirtualStringTree";
    /// <summary>
    /// Raised for every write, index access or unsupported member; Foreign below is the 409 for
    /// nodes or data that are not from this selection.
    /// </summary>
    private static ApiException ReadOnly() => new(422, "list_tree_readonly",
        "Adapter zaznaczenia udostępnia tylko odczyt zaznaczonych wierszy; nie zmienia wierszy ani drzewa.");
    private static ApiException Foreign() => new(409, "list_tree_scope",
        "Węzeł lub dane nie należą do zaznaczenia tej operacji listy.");
    /// <summary>
    /// Rejects a hierarchy flag: passes when the argument is absent, boolean false, or the text
    /// "false", "False" or "0"; anything else, such as true or 1, throws with the
    /// list_tree_hierarchy requirement.
    /// </summary>
    internal static void RequireFlat(IReadOnlyList<object?> args, int index)
    {
        if (args.Count > index && args[index] is not false &&
            Convert.ToString(args[index], CultureInfo.InvariantCulture) is not ("false" or "False" or "0"))
            throw new PascalRuntimeException([new PascalDiagnostic(
                "unsupported_list_host", "Hierarchia drzewa wymaga osobnego adaptera.",
                0, 0) { HostRequirement = "list_tree_hierarchy" }]);
    }
    /// <summary>
    /// Out-of-range positions return Pascal nil, so GetFirstSelected on an empty selection, and
    /// GetNextSelected after the last node, end the walk.
    /// </summary>
    private object At(int index) => index < 0 || index >= _ids.Length ? PascalNil.Instance : _nodes[index];
    private FirstRow? ReadFirst() => ReadFirstRow is null
        ? throw new ApiException(422, "list_tree_first_unavailable",
            "Pierwszy wiersz wymaga aktualnego odczytu początku listy.")
        : ReadFirstRow();
    /// <summary>
    /// If the first list row is selected, its regular node is returned; otherwise the synthetic
    /// pair is reused while the first id is unchanged and replaced when it differs.
    /// </summary>
    private object First()
    {
        var row = ReadFirst();
        if (row is null) return PascalNil.Instance;
        var selected = Array.IndexOf(_ids, row.Id);
        if (selected >= 0) return At(selected);
        if (_firstId != row.Id)
        {
            _firstId = row.Id;
            _firstNode = new Node(this, -1);
            _firstData = new Data(this, -1);
        }
        return _firstNode!;
    }
    /// <summary>
    /// Re-reads the list start on each call; throws the scope error when the list is empty or its
    /// first id no longer matches the one the synthetic pair was made for.
    /// </summary>
    private FirstRow RequireFirst()
    {
        var row = ReadFirst();
        if (row is null || row.Id != _firstId) throw Foreign();
        return row;
    }
    /// <summary>
    /// Returns the Data twin of a node owned by this tree. The synthetic first node maps to the
    /// synthetic data after a fresh first-row check; other trees, other nodes, nil and stale
    /// synthetic nodes (Index -1) are refused.
    /// </summary>
    internal object NodeData(object? tree, object? node)
    {
        if (ReferenceEquals(tree, this) && _firstNode is not null && ReferenceEquals(node, _firstNode))
        {
            RequireFirst();
            return _firstData!;
        }
        if (!ReferenceEquals(tree, this) || node is not Node { Index: >= 0 } owned ||
            !ReferenceEquals(owned.Owner, this) || owned.Index >= _ids.Length) throw Foreign();
        return _data[owned.Index];
    }
    /// <summary>
    /// Full record text exists only for selected rows; the synthetic first row offers cells but no
    /// projection.
    /// </summary>
    internal string Record(object? tree, object? node)
    {
        NodeData(tree, node);
        if (ReferenceEquals(node, _firstNode))
            throw FirstProjectionUnavailable();
        return Render(((Node)node!).Index, nativeData: false);
    }
    /// <summary>
    /// Same checks and rendering for a Data object, but in the native layout.
    /// </summary>
    internal string DataRecord(object? data)
    {
        if (_firstData is not null && ReferenceEquals(data, _firstData))
            throw FirstProjectionUnavailable();
        return data is not Data owned || !ReferenceEquals(owned.Owner, this) || owned.Index < 0 ||
            owned.Index >= _ids.Length ? throw Foreign() : Render(owned.Index, nativeData: true);
    }
    private static ApiException FirstProjectionUnavailable() => new(
        422, "list_tree_first_projection",
        "Pełny rekord poza zaznaczeniem wymaga osobnej projekcji. Dostępne są komórki bieżącej listy.");
    /// <summary>
    /// Fetches the row's column map and checks, through OwnerColumn, that it belongs to this id's
    /// physical id. It then enforces the 256-column limit, valid column names and the absence of
    /// the !@# separator in values.
    /// </summary>
    private string Render(int index, bool nativeData)
    {
        var id = _ids[index];
        var row = ReadProjection?.Invoke(id) ??
            throw new PascalRuntimeException([new PascalDiagnostic(
                "unsupported_list_host", "Wiersz wymaga projekcji bieżącej listy.", 0, 0) {
                HostRequirement = "list_tree_projection"
            }]);
        var physicalId = ReadPhysicalId?.Invoke(id) ?? id;
        if (row.GetValueOrDefault(OwnerColumn) != physicalId) throw Foreign();
        if (row.Count > 256) throw new ApiException(422, "list_tree_record_limit",
            "Projekcja listy przekracza limit 256 kolumn.");
        if (row.FirstOrDefault(pair => !FormCatalog.ValidIdentifier(pair.Key))
            is { Key: not null } bad)
            throw new ApiException(422, "list_tree_projection_column",
                $"Niepoprawna nazwa kolumny projekcji listy: {bad.Key}.");
        if (row.FirstOrDefault(pair => pair.Value.Contains("!@#", StringComparison.Ordinal))
            is { Key: not null } ambiguous)
            throw new ApiException(422, "list_tree_record_ambiguous",
                $"Pole „{ambiguous.Key}” zawiera separator !@# źródłowego rekordu listy. " +
                "Nie można bezpiecznie przekazać go do Pascala.");
        // The native layout ends every pair with !@# and leaves the last value empty; the other
        // layout only joins the pairs. For {id=7, name=A}, native gives "id=7!@#name=!@#" and
        // plain gives "id=7!@#name=A".
        var projection = nativeData
            ? string.Concat(row.Select((pair, i) => $"{pair.Key}=" +
                (i == row.Count - 1 ? "" : pair.Value) + "!@#"))
            : string.Join("!@#", row.Select(pair => $"{pair.Key}={pair.Value}"));
        // Results over 500,000 characters are refused rather than passed to the script.
        return projection.Length <= 500_000 ? projection
            : throw new ApiException(422, "list_tree_record_limit",
                "Wiersz listy przekracza limit tekstu.");
    }
    /// <summary>
    /// Synthetic first data reads straight from the freshly re-read first row; selected data are
    /// resolved by column ordinal.
    /// </summary>
    internal object? Cell(object? data, object? column)
    {
        if (_firstData is not null && ReferenceEquals(data, _firstData))
            return RequireFirst().ReadCell(column);
        if (data is not Data owned || !ReferenceEquals(owned.Owner, this) || owned.Index < 0 ||
            owned.Index >= _ids.Length) throw Foreign();
        var ordinal = SourceListCellSnapshot.Ordinal(column);
        // Ordinal 0 yields the identity for the id, or the raw id when no reader is set. Ordinals
        // below 0 or above 50 give decimal 0, ordinal 50 gives an empty string, and 1 to 49 go to
        // ReadCell.
        if (ordinal == 0)
            return ReadIdentity?.Invoke(_ids[owned.Index]) ?? _ids[owned.Index];
        if (ordinal is < 0 or > 50) return 0m;
        if (ordinal == 50) return "";
        return ReadCell?.Invoke(_ids[owned.Index], column) ?? throw new ApiException(
            422, "list_tree_cell_unavailable",
            "Brak odwołania do gotowej strony dla tej komórki. Odśwież listę.");
    }
    /// <summary>
    /// Property reads: SelectedCount as a decimal, GetFirstSelected as the node at position 0, and
    /// GetFirst as the list's first row. Every other name, and every write or index access, is
    /// refused.
    /// </summary>
    public object? GetMember(string name) => name.Equals("SelectedCount", StringComparison.OrdinalIgnoreCase)
        ? (decimal)_ids.Length : name.Equals("GetFirstSelected", StringComparison.OrdinalIgnoreCase) ? At(0)
        : name.Equals("GetFirst", StringComparison.OrdinalIgnoreCase) ? First() : throw ReadOnly();
    public void SetMember(string name, object? value) => throw ReadOnly();
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw ReadOnly();
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw ReadOnly();
    /// <summary>
    /// Method calls are matched case-insensitively by name and by argument count; the optional last
    /// argument of the walk methods is the hierarchy flag checked by RequireFlat.
    /// </summary>
    public object? InvokeMember(string name, IReadOnlyList<object?> arguments)
    {
        if (name.Equals("GetNodeData", StringComparison.OrdinalIgnoreCase) && arguments.Count == 1)
            return NodeData(this, arguments[0]);
        if (name.Equals("GetFirst", StringComparison.OrdinalIgnoreCase) && arguments.Count <= 1)
        { RequireFlat(arguments, 0); return First(); }
        if (name.Equals("GetFirstSelected", StringComparison.OrdinalIgnoreCase) && arguments.Count <= 1)
        { RequireFlat(arguments, 0); return At(0); }
        if (name.Equals("GetNextSelected", StringComparison.OrdinalIgnoreCase) && arguments.Count is 1 or 2)
        {
            RequireFlat(arguments, 1);
            // Nil ends iteration. The synthetic first node (Index -1) and nodes of other trees are
            // refused, so a walk can continue only from a selected node.
            if (arguments[0] is PascalNil) return PascalNil.Instance;
            if (arguments[0] is not Node { Index: >= 0 } owned || !ReferenceEquals(owned.Owner, this))
                throw Foreign();
            return At(owned.Index + 1);
        }
        throw ReadOnly();
    }
    /// <summary>
    /// Declares to the Pascal side the five members that GetMember and InvokeMember answer, looked
    /// up case-insensitively like the handlers; the walk and data members are tagged as selection
    /// reads.
    /// </summary>
    internal static readonly PascalHostObjectSignature TreeContract = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
    {
        ["SelectedCount"] = new("integer", 0, 0, true, false, false),
        ["GetFirstSelected"] = new("PVirtualNode", 0, 1, true, false, true)
            { Effects = PascalNativeEffect.SelectionRead },
        ["GetNextSelected"] = new("PVirtualNode", 1, 2, true, false, true)
            { Effects = PascalNativeEffect.SelectionRead },
        ["GetNodeData"] = new("Pointer", 1, 1, true, false, true)
            { Effects = PascalNativeEffect.SelectionRead },
        ["GetFirst"] = new("PVirtualNode", 0, 1, true, false, true)
            { Effects = PascalNativeEffect.SelectionRead }
    });
    /// <summary>
    /// Contract with no members at all.
    /// </summary>
    internal static readonly PascalHostObjectSignature OpaqueContract =
        new(new Dictionary<string, PascalHostMemberSignature>());
    /// <summary>
    /// Handle for one selected position, or -1 for the synthetic first row; it carries only owner
    /// and index and refuses all member access.
    /// </summary>
    private sealed class Node(SourceListSelectionTree owner, int index) : IPascalHostObject
    {
        internal SourceListSelectionTree Owner { get; } = owner;
        internal int Index { get; } = index;
        public string PascalType => "PVirtualNode";
        public object? GetMember(string name) => throw ReadOnly();
        public void SetMember(string name, object? value) => throw ReadOnly();
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw ReadOnly();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw ReadOnly();
        public object? InvokeMember(string name, IReadOnlyList<object?> arguments) => throw ReadOnly();
    }
    /// <summary>
    /// Pointer twin of a Node for the same index; its row is read only through the owning tree.
    /// </summary>
    private sealed class Data(SourceListSelectionTree owner, int index) : IPascalHostObject
    {
        internal SourceListSelectionTree Owner { get; } = owner;
        internal int Index { get; } = index;
        public string PascalType => "Pointer";
        public object? GetMember(string name) => throw ReadOnly();
        public void SetMember(string name, object? value) => throw ReadOnly();
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw ReadOnly();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw ReadOnly();
        public object? InvokeMember(string name, IReadOnlyList<object?> arguments) => throw ReadOnly();
    }
}

public static class SourceListTemporal
{
    /// <summary>
    /// Returns display text for a date-like field, or null when the field is not one. A ":toend:"
    /// display format takes precedence over the field type and builds a countdown from row columns
    /// instead of the given value.
    /// </summary>
    public static string? Text(NavigationField field, string value, RowPreview data,
        IReadOnlyList<object?> row, DateTime now)
    {
        if (field.DisplayFormat?.StartsWith(":toend:", StringComparison.Ordinal) == true)
        {
            // ":toend:deadline" splits into three parts and ":toend:deadline:progress" into four.
            // Part 2 names the target date column; part 3 names an optional percent column, where
            // 100 or more means finished.
            var parts = field.DisplayFormat.Split(':');
            if (parts.Length is < 3 or > 4) return null;
            if (parts.Length == 4 && int.TryParse(Convert.ToString(
                    Value(parts[3]), CultureInfo.InvariantCulture), out var percent) && percent >= 100)
                return "Zakończono.";
            // Unparseable targets, and targets at or past the fixed cutoff, show "---".
            if (!Date(Value(parts[2]), out var target) || Unix(target) >= 2117341696) return "---";
            var total = Unix(target) - Unix(now);
            var absolute = Math.Abs(total);
            // Uses the largest unit that fits, with truncating division. For a target 3725 s in
            // the past, absolute is 3725, giving "1 h 2 min", which is returned as "-1 h 2 min".
            var descriptor = absolute < 60 ? $"{absolute} s"
                : absolute < 3600 ? $"{absolute / 60} m"
                : absolute < 86400
                    ? $"{absolute / 3600} h {absolute % 3600 / 60} min"
                : $"{absolute / 86400} dni {absolute % 86400 / 3600} h";
            return (total < 0 ? "-" : "") + descriptor;
        }
        // Other fields need a date type or a date display format, plus a value that Date can
        // parse.
        if (field.Type is not ("date" or "datetime" or "timestamp") &&
            field.DisplayFormat is not ("date" or "datetime" or "relativetime")) return null;
        if (!Date(value, out var time)) return null;
        // Relative text applies only to past or present times; future values fall through to
        // absolute formatting.
        if (field.DisplayFormat == "relativetime" && time <= now)
        {
            var seconds = (long)(now - time).TotalSeconds;
            var days = seconds / 86400;
            (long Amount, string One, string Few, string Many)[] buckets =
            [
                ((long)(days / 365.25), "rok", "lata", "lat"),
                ((long)(days / 30.4375), "miesiąc", "miesiące", "miesięcy"),
                (days, "dzień", "dni", "dni"),
                (seconds / 3600, "godzina", "godziny", "godzin"),
                (seconds / 60, "minuta", "minuty", "minut"),
                (seconds, "sekunda", "sekundy", "sekund"),
            ];
            // The first bucket above zero wins, from years down to seconds. For 90,000 s, days is
            // 1 while years and months are 0, so the result is "1 dzień temu"; all zero means
            // under a second, giving "teraz".
            foreach (var bucket in buckets)
                if (bucket.Amount > 0)
                {
                    // Polish plural: 1 takes the singular; amounts ending in 2 to 4, except 12 to
                    // 14, take the few form (22 gives "lata"); all others, such as 5 or 12, take
                    // the many form.
                    static string Polish(long amount, string one, string few, string many) => amount == 1
                        ? one : amount % 10 is >= 2 and < 5 && amount is < 10 or > 20 ? few : many;
                    return $"{bucket.Amount} {Polish(bucket.Amount, bucket.One, bucket.Few, bucket.Many)} temu";
                }
            return "teraz";
        }
        // An explicit DateFormat wins; otherwise date-only fields get a date pattern and the rest
        // a full date-time pattern.
        var requested = field.DateFormat is { Length: > 0 } format ? format
            : field.Type == "date" || field.DisplayFormat == "date" ? "yyyy-mm-dd" : "yyyy-mm-dd hh:nn:ss";
        return Pascal.PascalDateFormatting.Format(requested, time);

        // Looks up a cell by column name, first resolving an alias to its source column, then
        // matching case-insensitively; an unknown column yields null.
        object? Value(string name)
        {
            if (data.ColumnAliases.TryGetValue(name, out var original)) name = original;
            var index = data.Columns.ToList().FindIndex(column =>
                column.Equals(name, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? null : row[index];
        }
    }
    /// <summary>
    /// Relabels the DateTime as UTC whatever its Kind, without converting it, so the target and now
    /// are compared as plain clock readings.
    /// </summary>
    private static long Unix(DateTime value) => new DateTimeOffset(
        DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToUnixTimeSeconds();
    /// <summary>
    /// Accepts DateTime values, integer Unix seconds from 1 up to the last second of year 9999, or
    /// invariant-culture date text after year 1900. Digit-only text in that range, such as
    /// 20240101, is always taken as seconds.
    /// </summary>
    private static bool Date(object? value, out DateTime result)
    {
        if (value is DateTime concrete) { result = concrete; return true; }
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        if (long.TryParse(text, out var unix) && unix is > 0 and <= 253402300799)
        { result = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime; return true; }
        return DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out result) && result.Year > 1900;
    }
}
