/*
 * Hides the differences between a MySqlConnector connection and an ODBC connection, which uses SQL
 * Server syntax and Windows-only command types, behind static helpers that build SQL fragments,
 * create commands, begin transactions, add parameters and read values. Each helper branches on the
 * runtime type of the connection, parameter collection, command or reader it receives. Read-only
 * intent for non-MySQL transactions is kept in a weak table keyed by the transaction object.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace RalroRen.Web.Database.Providers;

internal static class BusinessDb
{
    /// <summary>
    /// Entries live only as long as their transaction object, so no explicit removal is needed.
    /// </summary>
    private static readonly ConditionalWeakTable<DbTransaction, object> ReadTransactions = new();

    internal static string TextPrefix(DbConnection connection, string table, string field, int count)
    {
        // A checked multiply throws OverflowException for large counts; count 10 gives 40 for
        // binary-typed columns and 10 otherwise. Table and field are pasted into the SQL text
        // unquoted.
        var unit = checked(count * 4);
        return connection is OdbcConnection
            ? FormattableString.Invariant($"SUBSTRING({field},1,CASE WHEN EXISTS (SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.{table}') AND name='{field}' AND system_type_id IN (34,165,173)) THEN {unit} ELSE {count} END)")
            : FormattableString.Invariant($"LEFT({field},IF(CHARSET({field})='binary',{unit},{count}))");
    }

    /// <summary>
    /// For fields a and b on ODBC this yields
    /// CONCAT(G5_REVISION_PARTS(a),'|',G5_REVISION_PARTS(b),''); the trailing '' gives CONCAT at
    /// least two arguments when only one field is passed.
    /// </summary>
    internal static string RevisionExpression(DbConnection connection, string mysql, params string[] fields) => connection is OdbcConnection ? $"CONCAT({string.Join(",'|',", fields.Select(field => $"G5_REVISION_PARTS({field})"))},'')" : mysql;

    internal static string ReadRevision(DbConnection connection, DbDataReader reader, int index)
    {
        var text = SqlTextValue.Read(reader, index);
        // ODBC revisions become a 64-character uppercase hex SHA-256 of the ASCII text, so they
        // compare equal only to values read through this same method.
        return connection is OdbcConnection
            ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(text)))
            : text;
    }

    internal static bool IsTransactionalTable(string catalogEngine)
    {
        // "InnoDB" matches in any case, "SQL Server" only exactly.
        return string.Equals(catalogEngine, "InnoDB", StringComparison.OrdinalIgnoreCase)
            || string.Equals(catalogEngine, "SQL Server", StringComparison.Ordinal);
    }

    internal static bool ReadOnly(DbTransaction? tx) => tx is not null && ReadTransactions.TryGetValue(tx, out _);

    internal static DbCommand Command(string sql, DbConnection connection, DbTransaction? tx = null, int timeout = 30)
    {
        // ODBC off Windows falls back to the provider's own command, which InsertedId rejects.
        DbCommand command = connection is OdbcConnection odbc && OperatingSystem.IsWindows()
            ? new SqlServerBusinessCommand(odbc, (OdbcTransaction?)tx)
            : connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = tx;
        command.CommandTimeout = timeout;
        return command;
    }

    internal static async ValueTask<DbTransaction> BeginTransactionAsync(this DbConnection connection, IsolationLevel isolationLevel, bool readOnly, CancellationToken cancellationToken)
    {
        // MySQL applies read-only itself and is never added to the table, so ReadOnly reports
        // false for its transactions.
        if (connection is MySqlConnector.MySqlConnection mysql) return await mysql.BeginTransactionAsync(isolationLevel, readOnly, cancellationToken);
        var result = await connection.BeginTransactionAsync(isolationLevel, cancellationToken);
        // Only recorded for later ReadOnly checks; nothing here makes the database enforce it.
        if (readOnly) ReadTransactions.Add(result, new object());
        return result;
    }

    internal static DbParameter AddWithValue(this DbParameterCollection parameters, string name, object value)
    {
        if (parameters is MySqlConnector.MySqlParameterCollection mysql) return mysql.AddWithValue(name, value);
        if (OperatingSystem.IsWindows() && parameters is System.Data.Odbc.OdbcParameterCollection odbc)
        {
            // Null becomes DBNull.Value here, whereas the MySQL branch passes the value unchanged.
            var parameter = odbc.AddWithValue(name, value ?? DBNull.Value);
            SetTemporalPrecision(parameter);
            return parameter;
        }
        throw new NotSupportedException("Unknown application SQL provider.");
    }

    internal static void SetTemporalPrecision(DbParameter parameter)
    {
        if (OperatingSystem.IsWindows() && parameter is System.Data.Odbc.OdbcParameter odbc && odbc.Value is DateTime)
        {
            odbc.OdbcType = OdbcType.DateTime;
            // Scale 7 is set only for DateTime values; other parameters keep their inferred type.
            odbc.Scale = 7;
        }
    }

    internal static DbParameter Add(this DbParameterCollection parameters, string name, DbType type)
    {
        DbParameter parameter = parameters is MySqlConnector.MySqlParameterCollection
            ? new MySqlConnector.MySqlParameter()
            : OperatingSystem.IsWindows() && parameters is System.Data.Odbc.OdbcParameterCollection
                ? new System.Data.Odbc.OdbcParameter()
                : throw new NotSupportedException();
        parameter.ParameterName = name;
        parameter.DbType = type;
        parameters.Add(parameter);
        return parameter;
    }

    internal static long InsertedId(this DbCommand command) => command switch
    {
        MySqlConnector.MySqlCommand mysql => mysql.LastInsertedId,
        SqlServerBusinessCommand sql when OperatingSystem.IsWindows() => sql.InsertedId,
        _ => throw new NotSupportedException(),
    };

    internal static string DecimalText(this DbDataReader reader, int index)
    {
        // Decimals are read as text so no precision is lost through a .NET decimal conversion.
        if (reader is MySqlConnector.MySqlDataReader mysql) return mysql.GetMySqlDecimal(index).ToString();
        if (reader is SqlServerBusinessReader) return reader.GetString(index);
        return Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture)!;
    }
}
