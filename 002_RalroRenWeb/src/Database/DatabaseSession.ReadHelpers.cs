/*
 * Converts data-reader values into timestamps, text, counts, flags and dates, and builds SQL
 * fragments whose shape depends on which columns a schema dictionary, keyed by column name,
 * contains. Several fragment helpers return a "NULL" or empty-string literal when a column is
 * absent, so callers can keep one query shape whether or not optional columns exist. Reader
 * helpers take an ordinal. Most turn database NULL into null or "" rather than throwing, but the
 * Gantt date reader throws. The rest create the ApiException values used for schema, filter and
 * selection errors, and define small records that carry login and preview schemas.
 */
#nullable enable
using System.Data.Common;
using System.Globalization;
using System.Text;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private static string? ReadTimestampText(int index, DbDataReader reader)
        => Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);

    /// <summary>
    /// A DateTime value is returned directly, and any other value is read as invariant text holding
    /// Unix seconds.
    /// </summary>
    private static DateTimeOffset? ReadTimestamp(int index, DbDataReader reader)
    {
        if (reader.IsDBNull(index))
        {
            return null;
        }

        object value = reader.GetValue(index);
        if (value is DateTime date)
        {
            // SpecifyKind relabels the stored wall-clock time as UTC without shifting it, so no
            // local offset is applied.
            return new(DateTime.SpecifyKind(date, DateTimeKind.Utc));
        }

        // Only 1 through 253402300799 are accepted, which is the largest value FromUnixTimeSeconds
        // allows. The text "0", a negative number or non-numeric text gives null instead of an
        // exception.
        return long.TryParse(
                ReadTimestampText(index, reader),
                out long seconds) &&
            seconds is > 0 and <= 253402300799
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and surrounding whitespace, so "-1" or " 5" give the
    /// fallback. With min 1 and max 10, the text "12" also gives the fallback.
    /// </summary>
    private static int ParseBoundedInt(
        int i,
        int fallback,
        int min,
        int max,
        IReadOnlyList<string> values) => int.TryParse(values[i], NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value >= min && value <= max
        ? value
        : fallback;

    /// <summary>
    /// Unlike QuotedUserColumn, a missing key throws KeyNotFoundException. The quoted text is the
    /// column's stored Name, not the lookup key.
    /// </summary>
    private static string QuotedSchemaName(string n, Dictionary<string, UtilityColumn> schema) => QuoteIdentifier(schema[n].Name);

    private static string QuotedUserColumn(string name, Dictionary<string, UtilityColumn> users) =>
        users.TryGetValue(name, out UtilityColumn user) ? QuoteIdentifier(user.Name) : "NULL";

    /// <summary>
    /// Blocked tables are hidden from every role; the read-only role 9 additionally sees only
    /// tables that pass the read-only check.
    /// </summary>
    private bool TableAccessible(TableInfo table) => !_moduleAccess.BlockedTables.Contains(table.Name) &&
        (_applicationSession?.User.Role != 9 ||
        ReadOnlyTableAllowed(table.Name));

    /// <summary>
    /// A missing field reads as "", so callers cannot tell an absent field from an empty one.
    /// </summary>
    internal static string FieldValue(Dictionary<string, string> fields, string name) =>
        fields.GetValueOrDefault(name, "");

    /// <summary>
    /// A change is recorded only when the text differs ordinally. Blob columns get UTF-8 bytes so
    /// the value binds as binary. The schema lookup, which throws for an unknown field, runs only
    /// for changed values.
    /// </summary>
    private static void AddChange(
        string @field,
        string value,
        string previous,
        List<(string, object)> changes,
        Dictionary<string, UtilityColumn> schema)
    {
        if (!string.Equals(value, previous, StringComparison.Ordinal))
        {
            changes.Add((
                field,
                SourceBinaryFields.Blob(schema[field].Type)
                    ? Encoding.UTF8.GetBytes(value)
                    : value));
        }
    }

    /// <summary>
    /// The requested name itself is quoted, not the schema's stored Name, unlike QuotedSchemaName.
    /// </summary>
    private static string FieldColumn(
        string name,
        Dictionary<string, UtilityColumn> fieldsSchema,
        string fallback = "NULL") => fieldsSchema.ContainsKey(name) ? QuoteIdentifier(name) : fallback;

    /// <summary>
    /// NumberStyles.Integer allows a sign and surrounding whitespace. Text that does not parse as
    /// an int, including values beyond its range, counts as 0.
    /// </summary>
    private static int ReadCount(int ordinal, DbDataReader reader) =>
        int.TryParse(
            LoginText(reader.GetValue(ordinal)),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int count)
            ? count
            : 0;

    /// <summary>
    /// The "plik" column must be char or varchar. If the schema has no "plik" entry, the lookup
    /// throws KeyNotFoundException before the schema error can be raised.
    /// </summary>
    private static void EnsureFileColumn(
        Dictionary<string, UtilityColumn> schema,
        string table)
    {
        if (schema["plik"].Type is not ("char" or "varchar"))
        {
            throw WorkspaceSchemaError(table);
        }
    }

    internal static ApiException WorkspaceSchemaError(string table) => new(
        422,
        "workspace_schema",
        "Sprawdź strukturę tabeli GS: " + table + ".");

    /// <summary>
    /// An absent column becomes the literal '', so the selected column count stays the same.
    /// </summary>
    private static string CoalescedColumn(string column, Dictionary<string, UtilityColumn> schema) =>
        schema.ContainsKey(column) ? "COALESCE(" + Identifier(column) + ",'')" : "''";

    /// <summary>
    /// The name is checked in whichever schema belongs to the given table. When table equals
    /// itemTable, the item schema wins. A table matching neither gives false.
    /// </summary>
    private static bool HasJoinedColumn(
        string table,
        string name,
        string itemTable,
        Dictionary<string, UtilityColumn> schema,
        string joined,
        Dictionary<string, UtilityColumn> other) => table == itemTable ? schema.ContainsKey(name) : table == joined && other.ContainsKey(name);

    /// <summary>
    /// Only the text "1" counts as set, so "true" or "2" read as false.
    /// </summary>
    private static bool ReadFlag(int index, DbDataReader reader) => LoginText(reader.GetValue(index)) == "1";

    /// <summary>
    /// Type strings are compared whole, so a type carrying extra words is not treated as an
    /// integer.
    /// </summary>
    private static bool IsIntegerColumn(UtilityColumn column) =>
        column.Type is "tinyint" or "smallint" or "mediumint" or "int" or "bigint";

    internal static string ReportDataColumn(string name) => "rp_data." + ResourceOutput(name);

    private static string ReadText(int index, DbDataReader reader) => reader.IsDBNull(index)
        ? ""
        : SqlTextValue.Value(
            reader.GetValue(index),
            "wartość tekstowa SQL",
            "database_text_encoding");

    private static DateTime? ReadCalendarDate(
        int index,
        SourceCalendarDateStorage storage,
        DbDataReader reader) => reader.IsDBNull(index)
        ? null
        : SourceCalendarQuery.DateValue(
            SourceCalendarQuery.Text(reader.GetValue(index)),
            storage);

    /// <summary>
    /// The ordinal is the key's position in fields, so fields must follow the SELECT column order.
    /// A missing key or a NULL value gives "".
    /// </summary>
    private static string ReadNamedText(
        string key,
        string[] fields,
        DbDataReader reader) => Array.IndexOf(fields, key) is >= 0 and var ordinal && !reader.IsDBNull(ordinal)
        ? SqlTextValue.Value(
            reader.GetValue(ordinal),
            "wartość tekstowa SQL",
            "database_text_encoding")
        : "";

    private static string ReadGanttText(int index, DbDataReader reader) => reader.IsDBNull(index)
        ? ""
        : SqlTextValue.Read(reader, index);

    /// <summary>
    /// A NULL date throws, and .Value throws InvalidOperationException if the text cannot be read
    /// as a date.
    /// </summary>
    private static DateTime ReadGanttDate(int index, DbDataReader reader) => reader.IsDBNull(index)
        ? throw SourceGanttDefinition.Bad("Pozycja ma pustą datę.")
        : SourceCalendarQuery.DateValue(
            SourceCalendarQuery.Text(reader.GetValue(index)),
            SourceCalendarDateStorage.DateTime).Value;

    /// <summary>
    /// Binds the list filter for the user, time and permissions, then wraps its SQL as a predicate.
    /// The predicate is either a native-row identity test or an id IN subquery aliased
    /// g5_source_filter. Bound parameters carry over as name and value pairs.
    /// </summary>
    private static NavigationPredicatePlan SourceFilterPredicate(
        SourceReadTableQuery plan,
        bool byNativeRow,
        string table,
        string nativeIdentity,
        string? ownerColumn,
        string user,
        DateTime now,
        NavigationPermissionContext? permissions)
    {
        SourceSqlBoundCommand bound = SourceListFilter.Bind(plan,
            user, now, permissions);

        return new(
            byNativeRow
                ? SourceListIdentity.RowPredicate(
                    table,
                    bound.Sql,
                    "g5_source_filter",
                    nativeIdentity,
                    ownerColumn)
                : Identifier(table) + ".id IN (SELECT g5_source_filter.id FROM (" + bound.Sql + ") AS g5_source_filter)",
            bound.Parameters.Select(
                parameter => new NavigationParameter(
                    parameter.Item1,
                    parameter.Item2)).ToArray(),
            Array.Empty<string>());
    }

    internal static ApiException RowSelectionChangedError() => new(
        409,
        "list_row_selection_changed",
        "Wybrane wiersze złączenia zmieniły się lub nie spełniają aktualnych filtrów. Odśwież listę.");

    /// <summary>
    /// Column names are interpolated unquoted, so callers must pass ready SQL identifiers. The
    /// "date" substring test accepts both date and datetime types.
    /// </summary>
    private static string ReminderDateExpression(
        string physical,
        string legacy,
        Dictionary<string, UtilityColumn> schema)
    {
        bool hasDate = schema.TryGetValue(physical, out UtilityColumn date) &&
            date.Type.Contains("date", StringComparison.OrdinalIgnoreCase);
        bool hasUnix = schema.TryGetValue(legacy, out UtilityColumn unix) &&
            IntegerType(unix.Type);
        // A date not after '1901-12-30' falls back to a positive Unix value. For example,
        // '1900-01-01' with legacy 1700000000 yields FROM_UNIXTIME(1700000000). Without a matching
        // branch, the CASE yields NULL.
        if (hasDate && hasUnix)
        {
            return $"CASE WHEN {physical}>'1901-12-30' THEN {physical} WHEN {legacy}>0 THEN FROM_UNIXTIME({legacy}) END";
        }

        if (hasDate)
        {
            return physical;
        }

        if (hasUnix)
        {
            return $"CASE WHEN {legacy}>0 THEN FROM_UNIXTIME({legacy}) END";
        }

        // Reached only when neither column exists with a usable type.
        throw new ApiException(422, "source_cron_planner_dates", "Brakuje pola terminu przypomnienia: " + physical + ".");
    }

    /// <summary>
    /// The three objects must be the same instances the session holds, so an equal but newly built
    /// ConnectionInfo counts as a different connection. Only the connection string is compared by
    /// value.
    /// </summary>
    private bool IsSameConnection(
        ConnectionInfo info,
        ApplicationLoginResult identity,
        LegacyApplicationLease lease,
        string connectionString) => ReferenceEquals(info, _connectionInfo) &&
        ReferenceEquals(identity, _applicationSession) &&
        ReferenceEquals(lease, _applicationLease) &&
        connectionString == _connectionString;

    private static ApiException StatisticsComboError(
        string message,
        string caption,
        string name) => new(
        422,
        "statistics_combo_source",
        $"Filtr „{caption}” ({name}). {message}");

    /// <summary>
    /// Integer columns receive Unix seconds, and every other type receives the local wall-clock
    /// DateTime. A missing name throws.
    /// </summary>
    private static object CurrentValue(string name, Dictionary<string, UtilityColumn> schema, DateTimeOffset now) =>
        IntegerType(schema[name].Type) ? now.ToUnixTimeSeconds() : now.LocalDateTime;

    /// <summary>
    /// Missing or non-text columns become the NULL literal.
    /// </summary>
    private static string QuotedTextColumn(string name, Dictionary<string, UtilityColumn> schema, ApplicationSql db) =>
        schema.TryGetValue(name, out UtilityColumn? column) && TextType(column.Type)
            ? db.Quote(name)
            : "NULL";

    private static string ReadLoginText(string name, DbDataReader reader) => LoginText(reader[name]);

    /// <summary>
    /// Same rule as the combined reminder case, with an explicit ELSE NULL.
    /// </summary>
    internal static string DateOrUnixExpression(
        string date,
        string unix) => $"CASE WHEN {date}>'1901-12-30' THEN {date} WHEN {unix}>0 THEN FROM_UNIXTIME({unix}) ELSE NULL END";

    private sealed record AddonsPreviewDefinition(
        string Table,
        string[] Columns,
        string[] RequiredIntegers,
        string[] RequiredTexts);

    /// <summary>
    /// Maps logical names to physical column names. User falls back to a literal when a name is
    /// unmapped, while Branch throws for an unmapped name.
    /// </summary>
    private sealed record LoginSchema(
        ApplicationSql Db,
        Dictionary<string, string> UserColumns,
        Dictionary<string, string> BranchColumns,
        string Diagnostic)
    {
        public string User(string name, string fallback = "NULL") =>
            UserColumns.TryGetValue(name, out string? column) ? Db.Quote(column) : fallback;

        public string Branch(string name) => Db.Quote(BranchColumns[name]);
    }

    private sealed record LoginUser(
        string Id,
        string Name,
        int Status,
        string DefaultBranchId,
        string BranchPermission,
        string EnforceWorkstation,
        string WorkstationSerial,
        object? PasswordExpiry,
        string Password)
    {
        /// <summary>
        /// Replaces the generated record ToString, so the password and other login fields never
        /// appear in printed or logged text.
        /// </summary>
        public override string ToString() => "LoginUser { dane uwierzytelnienia ukryte }";
    }

    internal sealed partial record RestoredBackupTarget(string Database, int Tables, int Views);
}
