/*
 * Exposes an in-memory query result to Pascal scripts as a read-only TTable with a row cursor.
 * Scripts reach it through GetMember, SetMember, InvokeMember and GetIndex, which match names
 * case-insensitively. Only Position can be assigned. FieldByName, Fields and Columns return
 * TableIndex wrappers whose callbacks read the table at the cursor at the moment they are indexed.
 * Free only sets a flag, after which every path that reaches Check throws. Binary data is kept in
 * a parallel per-row array so it can be returned as bytes or Base64 instead of text.
 */
using System.Globalization;
using System.Linq;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;
public sealed class PascalTableObject : IPascalHostObject
{
    private readonly string[] _columns;
    private readonly IReadOnlyList<string[]> _rows;
    private readonly string _sql;
    private readonly IReadOnlyList<byte[][]>? _binaryRows;
    /// <summary>
    /// When true, Cell allows reading at the end position and returns the last row instead of
    /// failing.
    /// </summary>
    private readonly bool _nativeCursor;
    /// <summary>
    /// Per-column values returned by Cell when the result has no rows at all.
    /// </summary>
    private readonly string[]? _emptyCells;
    /// <summary>
    /// Marks integer columns so comparison reads can yield numbers instead of strings.
    /// </summary>
    private readonly bool[]? _integerColumns;
    /// <summary>
    /// Ranges from 0 to the row count inclusive; a value equal to the count is the end position.
    /// </summary>
    private int _position;
    private bool _freed;
    public PascalTableObject(string[] columns, IReadOnlyList<string[]> rows, string sql,
        IReadOnlyList<byte[][]>? binaryRows = null, bool nativeCursor = false, string[]? emptyCells = null,
        bool[]? integerColumns = null)
    {
        _columns = columns;
        _rows = rows;
        _sql = sql;
        _binaryRows = binaryRows;
        _nativeCursor = nativeCursor;
        _emptyCells = emptyCells;
        _integerColumns = integerColumns;
    }
    public string PascalType => "TTable";
    public bool End { get { Check(); return _position >= _rows.Count; } }
    internal int RowCount { get { Check(); return _rows.Count; } }
    public IReadOnlyList<string> Columns { get { Check(); return _columns; } }
    private static PascalHostMemberSignature Method(string type, int min = 0, int max = 0)
        => new(type, min, max, true, false, true);
    public string Cell(int index)
    {
        Check();
        // The end-of-table check is skipped for native cursors, so reading after Next has passed
        // the last row still works for them.
        if (index < 0 || index >= _columns.Length || (End && !_nativeCursor)) throw PascalDatabaseHost.Failure("Pole lub pozycja TTable nie istnieje.");
        // With no rows the column default is used, e.g. "0" for a numeric column built by
        // ReadTable.
        if (_rows.Count == 0) return _emptyCells?[index] ?? "";
        // The clamp handles the end position: with 3 rows and position 3, row 2 is read.
        var row = System.Math.Min(_position, _rows.Count - 1);
        return _rows[row][index];
    }
    internal byte[]? BinaryCell(int index)
    {
        // Called only for its index, end-position and freed checks; its text result is discarded.
        Cell(index);
        var row = System.Math.Min(_position, _rows.Count - 1);
        // With no rows, row becomes -1 (Math.Min(0, -1)), so null is returned instead of indexing.
        return row < 0 || _binaryRows == null || row >= _binaryRows.Count || index >= _binaryRows[row].Length ? null : _binaryRows[row][index];
    }
    private int NamedIndex(string name)
    {
        Check();
        // Column lookup ignores case and takes the first match if names repeat.
        int index = Array.FindIndex(_columns, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            // Only a valid identifier is echoed into the error; the message lists at most 80
            // columns and adds an ellipsis beyond that.
            var safeName = FormCatalog.ValidIdentifier(name) ? name : "(nieprawidłowa nazwa pola)";
            throw new PascalRuntimeException([new PascalDiagnostic("source_table_field",
                $"Pole TTable „{safeName}” nie istnieje w wyniku zapytania. Dostępne kolumny: "
                + string.Join(", ", _columns.Take(80)) + (_columns.Length > 80 ? ", …" : "") + ".") { Subject = FormCatalog.ValidIdentifier(name) ? name : null }], null);
        }
        return index;
    }
    internal string Named(string name) => Cell(NamedIndex(name));
    private object IndexedCell(int index, bool comparison)
    {
        var value = Cell(index);
        var isInteger = _integerColumns?[index] ?? false;
        // Only comparison reads of integer columns are converted: "-12" becomes a
        // PascalIntegerCell holding -12 with the text kept. Text that does not parse stays a plain
        // string.
        return comparison && isInteger && decimal.TryParse(value, NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var number) ? new PascalIntegerCell(value, number) : value;
    }

    private string NamedBase64(string name)
    {
        var index = NamedIndex(name);
        var value = Cell(index);
        var row = Math.Min(_position, _rows.Count - 1);
        // Binary bytes take priority over the text form; without them the cell text itself is
        // Base64-encoded.
        return row >= 0 && _binaryRows != null && row < _binaryRows.Count && index < _binaryRows[row].Length && _binaryRows[row][index] is { } bytes
            ? PascalNativeBase64.EncodeBytes(bytes)
            : PascalNativeBase64.Encode(value);
    }
    public object? GetMember(string name)
    {
        Check();
        switch (name.ToLowerInvariant())
        {
            case "eof": return End;
            case "rowcount": return _rows.Count;
            case "colcount": return _columns.Length;
            case "position": return _position;
            case "sql" or "getquery": return _sql;
            case "fieldbyname" or "ansifieldbyname":
                // The closure resolves the name and the cursor each time it is indexed, so one
                // wrapper follows later cursor moves.
                return new TableIndex((x, comparison) => IndexedCell(NamedIndex(PascalDatabaseHost.Text(x)), comparison));
            case "fieldbynamebase64":
                return new TableIndex((x, _) => NamedBase64(PascalDatabaseHost.Text(x)));
            case "fields" or "ansifields":
                return new TableIndex((x, comparison) => IndexedCell(PascalDatabaseHost.Integer(x, 0), comparison));
            case "columns":
                return new TableIndex((x, _) => Column(PascalDatabaseHost.Integer(x, -1)));
            case "converttoxml":
                // Reading ConvertToXML as a property is the same as calling it with no arguments.
                return InvokeMember("ConvertToXML", []);
            default: throw PascalDatabaseHost.Failure("Nieobsługiwana właściwość TTable: " + name);
        }
    }
    public void SetMember(string name, object? value)
    {
        Check();
        if (!name.Equals("Position", StringComparison.OrdinalIgnoreCase)) throw PascalDatabaseHost.Failure("Właściwość TTable jest tylko do odczytu.");
        var next = PascalDatabaseHost.Integer(value, -1);
        // Position may equal the row count, which puts the table at the end.
        if (next < 0 || next > _rows.Count) throw PascalDatabaseHost.Failure("Niepoprawna pozycja TTable.");
        _position = next;
    }
    public object? InvokeMember(string name, params IReadOnlyList<object?> args)
    {
        Check();
        switch (name.ToLowerInvariant())
        {
            // Next stops at the end position and reports whether the end was reached; Previous
            // reports whether the first row was reached.
            case "next": _position = Math.Min(_rows.Count, _position + 1); return End;
            case "previous": _position = Math.Max(0, _position - 1); return _position == 0;
            // MoveFirst always returns false and MoveLast always returns true; on an empty table
            // both leave the position at 0.
            case "movefirst": _position = 0; return false;
            case "movelast": _position = Math.Max(0, _rows.Count - 1); return true;
            case "fieldexists": return _columns.Contains(PascalDatabaseHost.Text(args[0]), StringComparer.OrdinalIgnoreCase);
            case "fieldasstring": return Cell(PascalDatabaseHost.Integer(args[0], 0));
            // Text that does not parse gives 0; the integer parse uses the current culture, while
            // the double parse is invariant.
            case "fieldasinteger": return long.TryParse(Cell(PascalDatabaseHost.Integer(args[0], 0)), out var number) ? number : 0L;
            case "fieldasdouble": return double.TryParse(Cell(PascalDatabaseHost.Integer(args[0], 0)), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0d;
            case "converttoxml2" or "converttoxml2a" or "converttoxml":
                // Hex encoding of binary data is on for ConvertToXML2 and otherwise only when a
                // second argument is true. The last argument is true for every variant except
                // plain ConvertToXML.
                bool hexBinary = name.Equals("ConvertToXML2", StringComparison.OrdinalIgnoreCase) || args.Count > 1
                    && Convert.ToBoolean(args[1], CultureInfo.InvariantCulture);
                // Binary lookups clamp the cursor to the last row, as Cell does.
                return PascalDatabaseHost.RecordXml(_columns, Cell, args.Count > 0 ? PascalDatabaseHost.Text(args[0]) : "",
                    index => _binaryRows is { Count: > 0 } rows ? rows[Math.Min(_position, rows.Count - 1)][index] : null,
                    hexBinary, !name.Equals("ConvertToXML", StringComparison.OrdinalIgnoreCase));
            // Free keeps the row data and only blocks further use through Check.
            case "free": _freed = true; return "";
            default: throw PascalDatabaseHost.Failure("Nieobsługiwana metoda TTable: " + name);
        }
    }
    public object? GetIndex(IReadOnlyList<object?> indexes)
    {
        if (indexes.Count != 1) throw PascalDatabaseHost.Failure("Indeksator TTable wymaga jednego argumentu.");
        // Indexing the table directly always looks up by column name and never uses comparison
        // conversion.
        return Named(PascalDatabaseHost.Text(indexes[0]));
    }
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw PascalDatabaseHost.Failure("TTable jest tylko do odczytu.");

    private void Check()
    {
        if (_freed) throw PascalDatabaseHost.Failure("TTable został zwolniony.");
    }
    private string Column(int index)
    {
        Check();
        if (index < 0 || index >= _columns.Length) throw PascalDatabaseHost.Failure("Kolumna TTable nie istnieje.");
        return _columns[index];
    }

    /// <summary>
    /// The comparison flag separates ReadForComparison from GetIndex so that only comparison reads
    /// get integer cells.
    /// </summary>
    private sealed class TableIndex(Func<object?, bool, object> get) : IPascalHostObject, IPascalComparisonIndex
    {
        public string PascalType => "TTableIndex";
        public object? GetIndex(IReadOnlyList<object?> indexes) => Read(indexes, false);
        public object ReadForComparison(IReadOnlyList<object?> indexes) => Read(indexes, true);
        private object Read(IReadOnlyList<object?> indexes, bool comparison)
        {
            if (indexes.Count != 1) throw PascalDatabaseHost.Failure("Indeksator TTable wymaga jednego argumentu.");
            return get(indexes[0], comparison);
        }
        public void SetIndex(IReadOnlyList<object?> indexes, object? value)
            => throw PascalDatabaseHost.Failure("TTable jest tylko do odczytu.");
        public object? GetMember(string name) => throw PascalDatabaseHost.Failure("Brak właściwości indeksatora TTable.");
        public void SetMember(string name, object? value) => throw PascalDatabaseHost.Failure("TTable jest tylko do odczytu.");
        public object? InvokeMember(string name, IReadOnlyList<object?> args)
            => throw PascalDatabaseHost.Failure("Brak metod indeksatora TTable.");
    }

    // The exposed operation surface schema for this host object.
    public static PascalHostObjectSignature Signature { get; } = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
    {
        ["EOF"] = new("boolean", 0, 0, true, false, false),
        ["RowCount"] = new("integer", 0, 0, true, false, false),
        ["ColCount"] = new("integer", 0, 0, true, false, false),
        ["Position"] = new("integer", 0, 0, true, true, false),
        ["SQL"] = new("string", 0, 0, true, false, false),
        ["GetQuery"] = new("string", 0, 0, true, false, false),
        ["FieldByName"] = new("TTableIndex", 0, 0, true, false, false),
        ["AnsiFieldByName"] = new("TTableIndex", 0, 0, true, false, false),
        ["FieldByNameBase64"] = new("TTableIndex", 0, 0, true, false, false),
        ["Fields"] = new("TTableIndex", 0, 0, true, false, false),
        ["AnsiFields"] = new("TTableIndex", 0, 0, true, false, false),
        ["Columns"] = new("TTableIndex", 0, 0, true, false, false),
        ["Next"] = Method("boolean"), ["Previous"] = Method("boolean"),
        ["MoveFirst"] = Method("boolean"), ["MoveLast"] = Method("boolean"),
        ["FieldExists"] = Method("boolean", 1, 1), ["FieldAsString"] = Method("string", 1, 1),
        ["FieldAsInteger"] = Method("integer", 1, 1), ["FieldAsDouble"] = Method("double", 1, 1),
        ["Free"] = Method("string"), ["ConvertToXML"] = Method("string", 0, 2),
        ["ConvertToXML2"] = Method("string", 1, 1), ["ConvertToXML2A"] = Method("string", 2, 2)
    }, "string", false);
}
