/*
 * Collects column values for one or more rows that a Pascal script builds through a TInsert host
 * object, then writes them as parameterized INSERT or UPDATE statements through
 * PascalDatabaseHost. Scripts add fields to the last row, start further rows with NewRow and call
 * Execute or ExecuteF; InvokeMember dispatches these by name and Signature declares their argument
 * counts. AddCore normalizes type and editor, trims or truncates the value and enforces field,
 * value and character limits. ExecuteCore builds the WHERE clause and applies table-specific early
 * returns. It then writes all rows as batches through ExecuteBatches or one statement per row,
 * with Convert turning each Item into a parameter or an SQL expression.
 */
namespace RalroRen.Web.Forms;

using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Globalization;

public sealed class PascalInsertObject : IPascalHostObject
{
    private readonly PascalDatabaseHost _database;
    private readonly string _table;
    private readonly string _primaryKey;
    /// <summary>
    /// Rows as case-insensitive maps from column name to Item; Add always writes into the last map,
    /// and Execute ignores maps left empty.
    /// </summary>
    private readonly List<Dictionary<string, Item>> _rows;
    private bool _freed;
    /// <summary>
    /// Text of the most recently built statement, returned by the Query member.
    /// </summary>
    private string _query;
    /// <summary>
    /// Number of distinct (row, column) entries across all rows; overwriting a column already
    /// present in the last row does not raise it.
    /// </summary>
    private int _valueCount;
    /// <summary>
    /// Running total of value string lengths plus ANSI byte lengths across all rows, adjusted
    /// downward when a column is overwritten.
    /// </summary>
    private long _characters;

    public PascalInsertObject(PascalDatabaseHost database, string table, string primaryKey)
    {
        _database = database;
        _table = table;
        _primaryKey = primaryKey;
        // Starts with one empty row so Add works before any NewRow call.
        _rows = [new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase)];
        _query = "";
    }

    public string PascalType => "TInsert";

    /// <summary>
    /// Builds a method signature with minimum and maximum argument counts and the same three
    /// boolean flags for every method.
    /// </summary>
    private static PascalHostMemberSignature Method(string type, int min = 0, int max = 0)
        => new(type, min, max, true, false, true);

    /// <summary>
    /// Runs AddCore inside DatabaseOperation; the true result only fills the delegate and is
    /// discarded.
    /// </summary>
    public void Add(
        string name, string type, string editor, string value, bool isNull = false, bool verify = false,
        byte[]? ansiValue = null
    ) => _database.DatabaseOperation(() =>
    {
        AddCore(name, type, editor, value, isNull, verify, ansiValue);
        return true;
    });

    private void AddCore(
        string name, string type, string editor, string value, bool isNull, bool verify, byte[]? ansiValue
    )
    {
        Check();
        PascalDatabaseHost.Identifier(name);
        // With verify set, or when OptionalInsertColumn accepts the column, a name missing from
        // the table is skipped silently instead of failing later in ExecuteCore.
        if (verify || _database.OptionalInsertColumn?.Invoke(_table, name) == true)
        {
            if (!_database.Columns(_table).ContainsKey(name))
            {
                return;
            }
        }

        // Lowercasing here lets every later comparison use lowercase literals, and "string"
        // becomes an alias of varchar for both type and editor.
        type = type.ToLowerInvariant();
        editor = editor.ToLowerInvariant();
        if (type == "string")
        {
            type = "varchar";
        }

        if (editor == "string")
        {
            editor = "varchar";
        }
        // Trimming runs before the schema lookup below, so a value whose type comes from the table
        // column is not trimmed.
        if (type is "varchar" or "text")
        {
            // Pascal's TInsert bulk loader trims string/text values before
            // writing them.
            value = value.Trim();
        }

        // An empty type takes the table's column type. For add_time and modyf_time the editor is
        // then replaced by the column name, even when one was given, so Convert fills the
        // timestamp.
        if (type.Length == 0)
        {
            type = _database.Columns(_table).GetValueOrDefault(name, "");
            if (type.Length == 0)
            {
                throw PascalDatabaseHost.Failure("Brakuje pola TInsert.");
            }

            if (name is "add_time" or "modyf_time")
            {
                editor = name;
            }
        }

        // nativeBlob needs non-empty ANSI bytes and a blob or longblob base type, with any "(...)"
        // suffix dropped before comparing.
        bool explicitAnsi = ansiValue is not null && ansiValue.Length > 0;
        bool nativeBlob = explicitAnsi && type.Split('(')[0].Trim() is "blob" or "longblob";

        // A value becomes a source subquery only when neither PressImport nor KsefGatewayWrite is
        // set, the field is not null, it is not a native blob, and SourceInsertSubquery recognizes
        // the text.
        bool sourceSubquery = !_database.PressImport && !_database.KsefGatewayWrite
            && !isNull && !nativeBlob && SourceInsertSubquery.IsValue(value);
        string? subquery = sourceSubquery ? SourceInsertSubquery.Read(value) : null;

        // For "varchar(10)" and a 12-character value, the value is cut to its first 10 characters
        // and the type becomes "varchar"; subquery values keep their full text.
        int typeLength = type.IndexOf('(');
        if (typeLength > 0)
        {
            if (subquery is null && type[..typeLength] == "varchar"
                && int.TryParse(type[(typeLength + 1)..].TrimEnd(')'), out int maxLength) && maxLength > 0
                && value.Length > maxLength)
            {
                value = value[..maxLength];
            }

            type = type[..typeLength].Trim();
        }

        // Editor parameters are stripped the same way, and an empty editor falls back to the base
        // type.
        int editorLength = editor.IndexOf('(');
        if (editorLength > 0)
        {
            editor = editor[..editorLength].Trim();
        }

        if (editor.Length == 0)
        {
            editor = type;
        }

        // Rejects the md5 editor, the varbinary type, and the image editor unless the type is blob
        // or longblob with explicit ANSI bytes.
        if (editor == "md5" || editor == "image" &&
                (type is not ("blob" or "longblob") || !explicitAnsi) ||
                type == "varbinary")
        {
            throw PascalDatabaseHost.Failure("TInsert wymaga adaptera dla pól binarnych lub szyfrowanych.");
        }

        // Each row holds at most 1000 columns, but replacing a column already in the row is
        // allowed at the limit.
        if (_rows[^1].Count >= 1000 && !_rows[^1].ContainsKey(name))
        {
            throw PascalDatabaseHost.Failure("TInsert przekracza limit pól.");
        }

        // The new total subtracts the replaced value's lengths; with a total of 100, replacing
        // "abc" by "abcdef" gives 103. All limit checks run before any state changes, so a
        // rejected Add leaves the counters untouched.
        Item? existingValue = _rows[^1].GetValueOrDefault(name);
        long characters = _characters - (existingValue?.Value.Length ?? 0)
            - (existingValue?.AnsiValue?.Length ?? 0) + value.Length + (ansiValue?.Length ?? 0);
        // The value-count limit is 280,000 under PressImport and 100,000 otherwise, and it applies
        // only when a new entry would be added.
        if (characters > 16_000_000
            || existingValue is null && _valueCount >= (_database.PressImport ? 280_000 : 100_000))
        {
            throw PascalDatabaseHost.Failure("TInsert przekracza limit pamięci wartości.");
        }

        _characters = characters;
        if (existingValue is null)
        {
            _valueCount++;
        }
        // The stored value passes through RemapDraftRelation, and the ANSI bytes are copied with
        // ToArray so later changes to the caller's array do not reach the row.
        _rows[^1][name] = new Item(
            name, type, editor, _database.RemapDraftRelation(_table, name, value), isNull, subquery,
            ansiValue is not null && ansiValue.Length > 0 ? ansiValue.ToArray() : null
        );
    }

    /// <summary>
    /// The default id "0" means insert.
    /// </summary>
    public long Execute(string id = "0") => Execute(id, false);

    public long Execute(string id, bool force) => _database.DatabaseOperation(() => ExecuteCore(id, force));

    /// <summary>
    /// Checks a script-supplied WHERE clause. Without any SELECT token it is returned unchanged
    /// with a leading space. A WHERE clause containing a subquery is rewritten to match primary
    /// keys through a subquery over this table.
    /// </summary>
    internal string UpdateWhere(string where)
    {
        if (!where.StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase))
        {
            throw PascalDatabaseHost.Failure("Niepoprawny warunek aktualizacji TInsert.");
        }
        IReadOnlyList<string> tokens = PascalDatabaseHost.Tokens(where, true);
        if (!tokens.Any(token => token.Equals("SELECT", StringComparison.OrdinalIgnoreCase)))
        {
            return $" {where}";
        }
        int depth = 0;
        // After the first token, parentheses are tracked so SELECT or UNION is accepted only
        // inside brackets; a closing bracket that has no opening bracket is rejected.
        foreach (string token in tokens.Skip(1))
        {
            if (token == "(")
            {
                depth++;
            }
            else if (token == ")")
            {
                depth--;
                if (depth < 0)
                {
                    throw PascalDatabaseHost.Failure("Niepoprawny warunek aktualizacji TInsert.");
                }
            }
            else if (depth == 0 && (token.Equals("SELECT", StringComparison.OrdinalIgnoreCase)
                || token.Equals("UNION", StringComparison.OrdinalIgnoreCase)))
            {
                throw PascalDatabaseHost.Failure("Podzapytanie TInsert musi być częścią warunku WHERE.");
            }
        }
        // The condition is wrapped as "key IN (SELECT key FROM table WHERE (condition))", with the
        // inner SELECT passed through InsertValueSql.
        string key = PascalDatabaseHost.Identifier(_primaryKey);
        string subquery = "SELECT " + key + " FROM " + PascalDatabaseHost.Identifier(_table) + " WHERE ("
            + where[6..] + ")";
        return " WHERE " + key + " IN " + _database.InsertValueSql(subquery);
    }

    private long ExecuteCore(string id, bool force)
    {
        // Requires an unfreed object, a table accepted by TransactionalTable and a primary key
        // that exists among the table's columns.
        Check();
        _database.TransactionalTable(_table);
        var columns = _database.Columns(_table);
        PascalDatabaseHost.Identifier(_primaryKey);
        if (!columns.ContainsKey(_primaryKey))
        {
            throw PascalDatabaseHost.Failure("Brakuje klucza TInsert.");
        }

        // Any id other than empty or "0" means update. A "WHERE ..." id goes through UpdateWhere,
        // and an integer id is rewritten canonically, so "+0042" becomes "=42". Any other text
        // fails.
        bool update = !string.IsNullOrEmpty(id) && id != "0";
        string where = "";
        if (update && id.StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase))
        {
            where = UpdateWhere(id);
        }
        else if (update && long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            where = " WHERE " + PascalDatabaseHost.Identifier(_primaryKey) + "="
                + long.Parse(id, NumberStyles.Integer, CultureInfo.InvariantCulture)
                .ToString(CultureInfo.InvariantCulture);
        }
        else if (update)
        {
            throw PascalDatabaseHost.Failure("Niepoprawny identyfikator TInsert.");
        }

        long lastId = -1;
        // Drops empty rows, such as one left by a trailing NewRow with no fields.
        var rows = _rows.Where(x => x.Count > 0).ToArray();
        // An insert that SkipPrestaGuestContact rejects returns 0 without writing.
        if (!update && !force && _database.SkipPrestaGuestContact(_table))
        {
            return 0;
        }

        // An unforced update of dk_zamowienia by id that sets exactly these three plain fields
        // returns 0 without writing when IsRepeatedPrestaPayment reports a repeat.
        if ((_table is "dk_zamowienia" && _primaryKey is "id") && update
            && !force
            && rows is [var paymentRow] && paymentRow.Count is 3
            && paymentRow.GetValueOrDefault("status_platnosci") is { IsNull: false, Select: null } paymentStatus
            && paymentRow.GetValueOrDefault("status") is { IsNull: false, Select: null } status
            && paymentRow.GetValueOrDefault("status_platn_onl") is { IsNull: false, Select: null } onlineStatus
            && _database.IsRepeatedPrestaPayment(
                id, paymentStatus.Value, status.Value, onlineStatus.Value))
        {
            return 0;
        }

        // An unforced dk_updates write with exactly a plain nazwa and a datetime data field may be
        // adjusted by TryPrestaOrderCheckpoint. This happens for inserts as well as updates.
        if (_table is "dk_updates" && _primaryKey is "id" && !force
            && rows is [var updateRow] && updateRow.Count is 2
            && updateRow.GetValueOrDefault("nazwa") is { IsNull: false, Select: null } checkpointName
            && updateRow.GetValueOrDefault("data") is
                { Type: "datetime", Editor: "datetime", IsNull: false, Select: null } checkpoint
            && _database.TryPrestaOrderCheckpoint(
                checkpointName.Value, id, out string? checkpointValue,
                out string? normalizedName, out string? relation))
        {
            // A null checkpoint value means nothing is written and 0 is returned.
            if (checkpointValue is null)
            {
                return 0;
            }

            // Records are immutable, so each replacement stores a copy made with with.
            updateRow["data"] = checkpoint with { Value = checkpointValue };
            if (relation is not null)
            {
                if (!columns.ContainsKey("tabela"))
                {
                    throw new ApiException(422, "source_extdb_presta_checkpoint",
                        "Import w partiach wymaga pola dk_updates.tabela do wznowienia odczytu.", null);
                }
                updateRow["tabela"] = new Item("tabela", "varchar", "varchar", relation, false);
            }
            // A normalized name replaces nazwa, and an update then targets that name instead of
            // the given id, with single quotes doubled for the SQL literal.
            if (normalizedName != checkpointName.Value)
            {
                updateRow["nazwa"] = checkpointName with { Value = normalizedName! };
                if (update)
                {
                    where = " WHERE nazwa='" + normalizedName!.Replace("'", "''") + "'";
                }
            }
        }

        // An unforced insert into dk_prod_config that sets only a plain nazwa returns the id from
        // ExistingPressAccessPath instead of inserting when that id exists.
        if (!update && !force && _table == "dk_prod_config" && _primaryKey == "id"
            && rows is [var configurationRow] && configurationRow.Count == 1
            && configurationRow.GetValueOrDefault("nazwa") is { IsNull: false, Select: null, AnsiValue: null } configurationName
            && _database.ExistingPressAccessPath(configurationName.Value) is { } recordId)
        {
            return recordId;
        }

        // Matches nazwa, data and modyf_time only. A checkpoint row that gained tabela above has
        // no modyf_time, so it never reaches this branch.
        if (_table == "dk_updates" && _primaryKey == "id"
            && !force
            && rows is [var markerRow]
            && markerRow.Count == 3
            && markerRow.ContainsKey("modyf_time") && markerRow.ContainsKey("data")
            && markerRow.GetValueOrDefault("nazwa") is { IsNull: false, Select: null } markerName)
        {
            // When StageUpdateMarker takes the marker, nothing is written and the numeric id, or
            // 0, is returned.
            if (_database.StageUpdateMarker?.Invoke(markerName.Value) == true)
            {
                return long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long markerId)
                    ? markerId : 0;
            }
        }

        // A forced update whose WHERE matches no row turns into an insert.
        if (force && update && rows.Length > 0)
        {
            var existing = _database.Query(
                "SELECT " + PascalDatabaseHost.Identifier(_primaryKey) + " FROM "
                + PascalDatabaseHost.Identifier(_table) + where, 1, 0);
            if (existing.End)
            {
                update = false;
                where = "";
            }
        }

        // Only inserts consult PreparePrestaOrderInsert, passing nrdok only when there is exactly
        // one row. A returned order replaces nrdok and adds nr_zam_od in that row.
        PascalDatabaseHost.PrestaOrder? prestaOrder = update ? null
            : _database.PreparePrestaOrderInsert(_table, rows.Length == 1
                ? rows[0].GetValueOrDefault("nrdok")?.Value : null);
        if (prestaOrder is not null)
        {
            Dictionary<string, Item> imported = rows[0];
            imported["nrdok"] = imported["nrdok"] with { Value = prestaOrder.Number };
            imported["nr_zam_od"] = new Item("nr_zam_od", "text", "text", prestaOrder.Reference, false);
        }

        // This check runs after the branches above, so any field they added, such as nr_zam_od,
        // must also exist in the table.
        foreach (Dictionary<string, Item> row in rows)
        {
            if (row.Keys.Any(name => !columns.ContainsKey(name)))
            {
                throw PascalDatabaseHost.Failure("TInsert wskazuje nieistniejące pole tabeli " + _table + ".");
            }
            if (!update && !row.ContainsKey("row_status") && columns.ContainsKey("row_status"))
            {
                // TInsert advertises a default, but generated client code
                // frequently leaves the field unset. Pascal then stores an
                // explicit empty string, which MySQL reports as Data truncated
                // for int(1). Restore the observed logical default.
                row["row_status"] = new Item("row_status", "int", "int", "0", false);
            }
        }
        // True when any row takes its primary key from a subquery; each row must then be written
        // separately so its id can be read back.
        bool returnsPrimaryKey = rows.Any(row => row.TryGetValue(_primaryKey, out var value)
            && value.Select is not null);

        // Batching requires an insert of several rows with identical column sets. It skips the
        // per-row ImageImport hooks and reports only the single id from ExecuteBatches.
        if (!update && rows.Length > 1 && !returnsPrimaryKey && _database.SupportsInsertBatches
            && rows.All(row => row.Count == rows[0].Count && rows[0].Keys.All(row.ContainsKey)))
        {
            long batchId = ExecuteBatches(rows, columns);
            if (_primaryKey.Equals("id", StringComparison.OrdinalIgnoreCase))
            {
                _database.RememberWrittenRecord(_table, batchId);
            }
            _database.RecordInserted?.Invoke(_table, batchId);
            return batchId;
        }

        // Set only when returnsPrimaryKey holds; otherwise the id of the last written row is
        // returned.
        long? firstId = null;
        foreach (Dictionary<string, Item> row in rows)
        {
            var items = row.Values.ToArray();
            // Parameters are numbered @v0, @v1 and so on in the row's enumeration order, the same
            // order used for the column list, so names and values line up.
            var values = items.Select((item, i) => ("@v" + i, Convert(item, columns[item.Name]))).ToArray();
            // MySQL resolves a derived-row LAST_INSERT_ID before the INSERT
            // statement's own implicit identifier. Selecting the derived value
            // first makes LAST_INSERT_ID return the current insert ID; the CAST
            // makes the statement's result metadata the signed integer Pascal's
            // ADO library exposes for LastInsertedID.
            string expression(int index) =>
                values[index].Item2 is PascalSqlValue derived
                    ? update || !items[index].Name.Equals(_primaryKey, StringComparison.OrdinalIgnoreCase)
                            || !columns[items[index].Name].Contains("int", StringComparison.OrdinalIgnoreCase)
                        ? derived.Sql
                        : "CAST(LAST_INSERT_ID(CAST(" + derived.Sql + " AS UNSIGNED)) AS SIGNED)"
                    : values[index].Item1;
            // A row {nazwa, data} inserts as "INSERT INTO t (nazwa,data) VALUES (@v0,@v1)", and as
            // an update it becomes "SET nazwa=@v0,data=@v1" followed by where.
            _query = update
                ? "UPDATE " + PascalDatabaseHost.Identifier(_table) + " SET " + string.Join(',', items.Select(
                    (item, i) => PascalDatabaseHost.Identifier(item.Name) + "=" + expression(i))) + where
                : "INSERT INTO " + PascalDatabaseHost.Identifier(_table) + " ("
                    + string.Join(',', items.Select(item => PascalDatabaseHost.Identifier(item.Name)))
                    + ") VALUES (" + string.Join(',', items.Select((_, i) => expression(i))) + ")";

            // Before each insert, ImageImport receives the statement, the converted values by
            // column and the editors by column.
            if (!update)
            {
                (_database.ImageImport)?.BeforeInsert(_table, _primaryKey, _query,
                    items.Select((item, i) => (item.Name, values[i].Item2))
                        .ToDictionary(pair => pair.Item1, pair => pair.Item2),
                    items.ToDictionary(i => i.Name, i => i.Editor));
            }
            // The permit covers only inserts and is disposed in finally even when the write
            // throws.
            IDisposable? derivedValuePermit = update ? null : _database.ImageImport?.Permit(_query);

            try
            {
                _database.ValidateWrite(_query);

                // Derived SQL values are inlined in the statement, so only the remaining values
                // are bound as parameters.
                var parameters = values.Where(pair => pair.Item2 is not PascalSqlValue).ToArray();
                // The expression path is also used when an update's WHERE was rewritten. "WHERE
                // x=1" passes through unchanged, but a subquery condition rewritten by UpdateWhere
                // differs from the id.
                bool derivedValues = values.Any(pair => pair.Item2 is PascalSqlValue)
                    || update && where != " " + id && id.StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase);
                long result = derivedValues
                    ? _database.WriteExpressionParameters(_query, parameters)
                    : _database.WriteParameters(_query, parameters);
                // An update reports its numeric id, or 0 for a WHERE clause. An insert reports an
                // explicit nonzero primary key from the row, otherwise the write result.
                long writtenId = update
                    ? long.TryParse(id, out var whereId) ? whereId : 0
                    : row.TryGetValue(_primaryKey, out var primaryValue)
                    && long.TryParse(primaryValue.Value, out var rowKey) && rowKey != 0
                    ? rowKey : result;
                lastId = writtenId;
                // Written records are remembered only when the primary key column is named id,
                // compared case-insensitively.
                if (_primaryKey.Equals("id", StringComparison.OrdinalIgnoreCase))
                {
                    _database.RememberWrittenRecord(_table, writtenId);
                }
                if (!update)
                {
                    _database.RecordInserted?.Invoke(_table, writtenId);
                    _database.ImageImport?.Inserted(_table, writtenId);
                }
                if (prestaOrder is not null)
                {
                    _database.RecordPrestaOrder(prestaOrder, writtenId);
                }
                // With subquery keys, the first inserted row's id is kept and returned instead of
                // the last one.
                if (!update && returnsPrimaryKey && firstId is null)
                {
                    firstId = writtenId;
                }
            }
            finally
            {
                derivedValuePermit?.Dispose();
            }
        }

        return firstId ?? lastId;
    }

    /// <summary>
    /// Maximum number of row tuples in one batched INSERT.
    /// </summary>
    private const int SqlCommandLimit = 100;

    /// <summary>
    /// Converts every value first, then packs rows into multi-row INSERT commands and returns an
    /// explicit key from the first row or the first command's result.
    /// </summary>
    private long ExecuteBatches(
        IReadOnlyList<Dictionary<string, Item>> rows, IReadOnlyDictionary<string, string> columns
    )
    {
        // Column order comes from the first row and each row is read by name, so the other rows'
        // key order does not matter.
        string[] names = [.. rows[0].Keys];
        long expressionCharacters = 0;
        // Rows and their individual parameter arrays are small and are
        // re-examined after conversion, but normalized SQL expressions may
        // contain the complete source metadata. Retain 16 MB of normalized SQL
        // fragments and split to the existing 1 MB command limit between them.
        var values = rows.Select(row => names
            .Select(name =>
            {
                object value = Convert(row[name], columns[name]);
                // The count runs across all rows during full conversion, so exceeding 16,000,000
                // characters fails before any command is sent.
                if (value is PascalSqlValue sql && (expressionCharacters += sql.Sql.Length) > 16_000_000)
                {
                    throw PascalDatabaseHost.Failure("TInsert przekracza limit pamięci przygotowanych wartości SQL.");
                }
                return value;
            }).ToArray()).ToArray();
        string prefix = "INSERT INTO " + PascalDatabaseHost.Identifier(_table) + " ("
            + string.Join(',', names.Select(PascalDatabaseHost.Identifier)) + ") VALUES ";
        long firstId = -1;
        for (int offset = 0; offset < rows.Count;)
        {
            var tuples = new List<string>();
            var parameters = new List<(string, object)>();
            long bytes = 0;
            int length = prefix.Length;
            bool expressions = false;
            // Each command stops at 100 tuples or when another row's full column count would push
            // the parameters past 2000. Rows hold at most 1000 fields, so the first row always
            // fits and offset always advances.
            while (offset < rows.Count && tuples.Count < SqlCommandLimit
                && parameters.Count + names.Length <= 2000)
            {
                object[] row = values[offset];
                // Estimates row size as SQL length, byte length, UTF-8 byte count, or 32 for any
                // other value such as numbers, dates or DBNull.
                long rowBytes = row.Sum(value => value is PascalSqlValue sql ? sql.Sql.Length
                    : value is byte[] data ? data.Length
                    : value is string text ? System.Text.Encoding.UTF8.GetByteCount(text)
                    : 32);
                // Only a second or later row can overflow the 1,000,000 byte budget, so an
                // oversized single row is still sent alone.
                if (tuples.Count > 0 && bytes + rowBytes > 1_000_000)
                {
                    break;
                }
                // Parameter names like @b2_0 restart per command because tuples.Count restarts,
                // and they stay unique within one statement.
                var pair = row.Select((value, column) => ("@b" + tuples.Count + "_" + column, value)).ToArray();
                string tuple = "(" + string.Join(',',
                    pair.Select(item => item.Item2 is PascalSqlValue sql ? sql.Sql : item.Item1)) + ")";
                // The statement text is capped near 180,000 characters, again always admitting the
                // first tuple.
                if (tuples.Count > 0 && length + tuple.Length + 1 > 180_000)
                {
                    break;
                }
                expressions |= row.Any(value => value is PascalSqlValue);
                tuples.Add(tuple);
                parameters.AddRange(pair.Where(item => item.Item2 is not PascalSqlValue));
                bytes += rowBytes;
                length += tuple.Length + 1;
                offset++;
            }

            _query = prefix + string.Join(',', tuples);
            long result = expressions
                ? _database.WriteExpressionParameters(_query, parameters.ToArray())
                : _database.WriteParameters(_query, parameters.ToArray());
            // Keeps the value returned by the first command's write.
            if (firstId < 0)
            {
                firstId = result;
            }
        }

        // A nonzero explicit key in the first row takes precedence over the write result.
        return rows[0].TryGetValue(_primaryKey, out var key) && long.TryParse(key.Value, out var explicitKey)
            && explicitKey != 0 ? explicitKey : firstId;
    }

    /// <summary>
    /// Converts one Item for its table column. The checks run in order: nulls, subqueries, press
    /// text ids, blobs, filled-in editor defaults, then integer, decimal and date parsing, with
    /// plain strings last.
    /// </summary>
    private object Convert(Item item, string columnType)
    {
        if (item.IsNull)
        {
            return DBNull.Value;
        }

        // The subquery becomes an inline SQL expression rather than a bound parameter.
        if (item.Select is not null)
        {
            // Pascal interpolates the row entry before executing it, so a
            // source extractor returning NULL, zero rows or multiple rows fails
            // the whole INSERT. Supplying DBNull for an unmatched scalar
            // subquery changes that edge.
            return new PascalSqlValue(_database.InsertValueSql(item.Select));
        }

        string value = item.Value;
        // Under PressImport, these fr_produkcja columns bypass all later conversion when their
        // column type is textual.
        bool pressTrampolineId = _database.PressImport
            && _table == "fr_produkcja"
            && item.Name is "idzbrojenia" or "nrpieca" or "nrzbrojenia"
            && (columnType.Contains("char", StringComparison.OrdinalIgnoreCase)
                || columnType.Contains("text", StringComparison.OrdinalIgnoreCase));
        if (pressTrampolineId)
        {
            return value;
        }

        if (item.Type is "blob" or "longblob")
        {
            // Explicit ANSI bytes are written unchanged but need a blob, binary, text or char
            // column.
            if (item.AnsiValue is not null)
            {
                if (!columnType.Contains("blob", StringComparison.OrdinalIgnoreCase)
                    && !columnType.Contains("binary", StringComparison.OrdinalIgnoreCase)
                    && !columnType.Contains("text", StringComparison.OrdinalIgnoreCase)
                    && !columnType.Contains("char", StringComparison.OrdinalIgnoreCase))
                {
                    throw PascalDatabaseHost.Failure("Jawny bufor AnsiV wymaga kolumny binarnej lub tekstowej.");
                }
                return item.AnsiValue;
            }
            if (columnType.Contains("text", StringComparison.OrdinalIgnoreCase)
                || columnType.Contains("char", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
            if (!columnType.Contains("blob", StringComparison.OrdinalIgnoreCase)
                && !columnType.Contains("binary", StringComparison.OrdinalIgnoreCase))
            {
                throw PascalDatabaseHost.Failure("Tekstowy BLOB TInsert wymaga kolumny tekstowej lub binarnej.");
            }
            // Without ANSI bytes a blob or binary column gets strict UTF-8 bytes, and the throwing
            // encoder rejects invalid text such as lone surrogates.
            return new System.Text.UTF8Encoding(false, true).GetBytes(value);
        }
        // Timestamp editors whose value PascalDatabaseHost.Integer reads as 0 get the host's
        // current time, as Unix seconds for int columns or as "yyyy-MM-dd HH:mm:ss" text
        // otherwise.
        if ((item.Editor is "add_time" or "modyf_time")
            && PascalDatabaseHost.Integer(value, 0) == 0)
        {
            value = columnType.Contains("int", StringComparison.OrdinalIgnoreCase)
                ? new DateTimeOffset(_database.Now).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
                : _database.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // User and branch editors with a zero value take UserId or BranchId from the host.
        if (item.Editor is "add_idusers" or "modyf_idusers"
            && PascalDatabaseHost.Integer(value, 0) == 0)
        {
            value = _database.UserId;
        }

        if (columnType.Contains("int", StringComparison.OrdinalIgnoreCase)
            && item.Editor is "add_time" or "modyf_time"
            && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numericValue))
        {
            return numericValue;
        }

        if (item.Editor == "add_idoddzial"
            && PascalDatabaseHost.Integer(value, 0) == 0)
        {
            value = _database.BranchId;
        }

        // For int columns with a date editor, an integer such as "1700000000" is kept, parseable
        // date text becomes Unix seconds, and anything else becomes 0.
        if (columnType.Contains("int", StringComparison.OrdinalIgnoreCase)
            && item.Editor is "date" or "datetime" or "datecheck")
        {
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long retainedDate))
            {
                return retainedDate;
            }
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                ? new DateTimeOffset(date).ToUnixTimeSeconds()
                : 0;
        }

        // Integer types parse strictly, so "12.5" or "abc" both become 0.
        if (item.Type.Contains("int", StringComparison.OrdinalIgnoreCase))
        {
            // MySQL stores strtotime(...)->format() false as 0 in int(11) columns.
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer)
                ? integer : 0;
        }

        // Commas become dots first, so "12,50" gives 12.50, but "1,234.5" turns into "1.234.5",
        // fails to parse and gives 0.
        if (item.Type is "double" or "float" or "decimal" or "currency" or "real")
        {
            return decimal.TryParse(value.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out decimal number)
                ? number : 0m;
        }

        if (item.Type is "date" or "datetime")
        {
            // Empty text, the zero date and, for datetime, three fixed date prefixes are stored as
            // NULL; other unparseable text fails the statement.
            if (value.Length == 0 || value.StartsWith("0000-00-00", StringComparison.Ordinal)
                || (item.Type == "datetime" && (value.StartsWith("1899-12-30", StringComparison.Ordinal)
                || value.StartsWith("1900-12-30", StringComparison.Ordinal)
                || value.StartsWith("1970-01-01", StringComparison.Ordinal))))
            {
                return DBNull.Value;
            }
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                throw PascalDatabaseHost.Failure("Niepoprawna data TInsert.");
            }
            return item.Type == "date" ? date.Date : date;
        }

        return value;
    }

    /// <summary>
    /// Query is the only readable member and returns the last statement built.
    /// </summary>
    public object GetMember(string name)
    {
        Check();
        if (!name.Equals("Query", StringComparison.OrdinalIgnoreCase))
        {
            throw PascalDatabaseHost.Failure("Nieobsługiwana właściwość TInsert.");
        }

        return _query;
    }

    public void SetMember(string name, object value) => throw PascalDatabaseHost.Failure("TInsert nie udostępnia zapisu właściwości.");

    public object GetIndex(IReadOnlyList<object> indexes) => throw PascalDatabaseHost.Failure("TInsert nie ma indeksatora.");

    public void SetIndex(IReadOnlyList<object> indexes, object value) => throw PascalDatabaseHost.Failure("TInsert nie ma indeksatora.");

    /// <summary>
    /// Dispatches script calls after Check, matching names case-insensitively.
    /// </summary>
    public object InvokeMember(string name, IReadOnlyList<object> args)
    {
        Check();
        switch (name.ToLowerInvariant())
        {
            case "add" or "addi" or "addd" or "addnull":
                // AddNull takes name, type, editor and an optional verify flag at index 3, and
                // stores an empty null value. Add, AddI and AddD are handled identically, with the
                // value at 3, the flag at 4 and Base64 ANSI text at 5.
                bool nativeAnsi = name.Equals("AddNull", StringComparison.OrdinalIgnoreCase);
                string ansiValue = nativeAnsi || args.Count <= 5 ? "" : PascalDatabaseHost.Text(args[5]);
                int flagIndex = nativeAnsi ? 3 : 4;
                Add(PascalDatabaseHost.Text(args[0]), PascalDatabaseHost.Text(args[1]), PascalDatabaseHost.Text(args[2]),
                    nativeAnsi || args.Count <= 3 ? "" : PascalDatabaseHost.Text(args[3]), nativeAnsi,
                    args.Count > flagIndex && ((args[flagIndex] is bool verified && verified) ||
                        PascalDatabaseHost.Text(args[flagIndex]) == "1"),
                    ansiValue.Length == 0 ? null : PascalNativeBase64.AnsiBytes(ansiValue));
                return "";
            case "execute" or "executef":
                // ExecuteF must get exactly an id or WHERE clause and a Force argument. Execute
                // with no arguments inserts, and Force applies only when a second argument is
                // given.
                return _database.DatabaseOperation(() => name.Equals("ExecuteF", StringComparison.OrdinalIgnoreCase) && args.Count != 2
                    ? throw PascalDatabaseHost.Failure("TInsert.ExecuteF wymaga identyfikatora/WHERE i argumentu Force.")
                    : ExecuteCore(args.Count == 0 ? "0" : PascalDatabaseHost.Text(args[0]), args.Count > 1 && Force(args[1])));
            // Resets to one empty row and zero counters, keeping the last Query text.
            case "clear":
                _rows.Clear();
                _rows.Add(new(StringComparer.OrdinalIgnoreCase));
                _valueCount = 0;
                _characters = 0;
                return "";
            case "newrow":
                return _database.DatabaseOperation<object>(() =>
                {
                    // The row count includes the current row, so the limits are 10001 rows under
                    // PressImport, 10000 with batch support and 1000 otherwise.
                    if (_rows.Count >= (_database.PressImport ? 10001
                        : _database.SupportsInsertBatches ? 10000 : 1000))
                    {
                        throw PascalDatabaseHost.Failure("TInsert przekracza limit wierszy.");
                    }
                    _rows.Add(new(StringComparer.OrdinalIgnoreCase));
                    return "";
                });
            case "free":
                // After Free, rows are empty and Check rejects every later Add, Execute, Query
                // read and script call.
                _freed = true;
                _rows.Clear();
                return "";
            default:
                throw PascalDatabaseHost.Failure("Nieobsługiwana metoda TInsert: " + name);
        }
    }

    /// <summary>
    /// Reads the Force argument. A boolean is used as is, nil is false, and "true" or "false" text
    /// is parsed. A number is true when nonzero, so "0" gives false and "2" gives true; any other
    /// text fails.
    /// </summary>
    private static bool Force(object value)
    {
        if (value is bool force)
        {
            return force;
        }
        if (value is PascalNil)
        {
            return false;
        }
        string text = PascalDatabaseHost.Text(value);
        if (bool.TryParse(text, out bool boolean))
        {
            return boolean;
        }
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number)
            ? number != 0 : throw PascalDatabaseHost.Failure("Argument Force w TInsert.Execute wymaga wartości Boolean.");
    }

    private void Check()
    {
        if (_freed)
        {
            throw PascalDatabaseHost.Failure("TInsert został zwolniony.");
        }
    }

    /// <summary>
    /// Member names resolve case-insensitively; Query is a string property and each method lists
    /// its minimum and maximum argument counts.
    /// </summary>
    public static PascalHostObjectSignature Signature { get; } = new(new Dictionary<string, PascalHostMemberSignature>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["Query"] = new("string", 0, 0, true, false, false),
        ["Add"] = Method("string", 3, 6),
        ["AddI"] = Method("string", 3, 5),
        ["AddD"] = Method("string", 3, 5),
        ["AddNull"] = Method("string", 3, 4),
        ["Execute"] = Method("integer", 0, 2),
        ["ExecuteF"] = Method("integer", 2, 2),
        ["Clear"] = Method("string"),
        ["NewRow"] = Method("string"),
        ["Free"] = Method("string")
    }, null, false);

    /// <summary>
    /// One column value. Select holds the subquery SQL when the value came from a source subquery,
    /// and AnsiValue holds raw bytes.
    /// </summary>
    private sealed record Item(
        string Name, string Type, string Editor, string Value, bool IsNull,
        string? Select = null, byte[]? AnsiValue = null
    );
}
