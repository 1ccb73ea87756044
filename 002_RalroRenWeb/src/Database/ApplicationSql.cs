/*
 * Builds SQL text and commands for two dialects, picked by connection type: ODBC is treated as SQL
 * Server, and every other provider gets backtick quoting and LIMIT. Callers first compose text
 * with Quote, Table, Parameter and Select, then call Command. Command ties each command to the
 * shared transaction and timeout. Under ODBC the "?" placeholders bind by position, so the
 * parameter tuples must follow the order of the placeholders in the text.
 */
using System.Data.Common;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

internal sealed class ApplicationSql(DbConnection connection, DbTransaction? transaction, string database,
    int timeoutSeconds = 30)
{
    /// <summary>
    /// Any OdbcConnection counts as SQL Server, whatever it actually connects to.
    /// </summary>
    internal bool SqlServer => connection is System.Data.Odbc.OdbcConnection;

    /// <summary>
    /// Closing delimiters are doubled, so "a]b" becomes [a]]b] and "a`b" becomes `a``b`.
    /// </summary>
    internal string Quote(string name) => SqlServer
        ? "[" + name.Replace("]", "]]") + "]"
        : "`" + name.Replace("`", "``") + "`";

    /// <summary>
    /// SQL Server tables always resolve to the dbo schema; otherwise the database name qualifies
    /// them, e.g. database "app" and "users" give `app`.`users`.
    /// </summary>
    internal string Table(string name) => (SqlServer ? "[dbo]" : Quote(database)) + "." + Quote(name);
    internal string Parameter(string name) => SqlServer ? "?" : "@" + name;

    internal string Select(string columns, string from, int maximum)
    {
        // Invariant culture keeps the digits free of local separators, so 50 yields "SELECT TOP
        // (50) …" or "… LIMIT 50".
        string text = maximum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return SqlServer ? $"SELECT TOP ({text}) {columns} FROM {from}" : $"SELECT {columns} FROM {from} LIMIT {text}";
    }

    internal DbCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        DbCommand command = connection.CreateCommand();
        // The transaction may be null, in which case the command runs outside one.
        command.Transaction = transaction;
        command.CommandText = sql;
        command.CommandTimeout = timeoutSeconds;
        foreach ((string name, object? value) in parameters)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@" + name;
            // A null value is stored as DBNull.Value, the marker ADO.NET uses for SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            BusinessDb.SetTemporalPrecision(parameter);
            command.Parameters.Add(parameter);
        }
        return command;
    }
}
