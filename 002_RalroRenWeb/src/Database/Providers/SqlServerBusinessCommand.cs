/*
 * Wraps an ODBC connection as a SQL Server command whose text is rewritten on every execution.
 * Callers fill a parameter collection kept inside a private ODBC command. Each Prepare or Execute
 * call first runs Bind, which compiles the text for the connection's database and the
 * transaction's read-only state, then builds a fresh ODBC command from clones of the parameters
 * the compiled SQL names. For inserts run through ExecuteNonQuery, an identity query is appended,
 * and its value is exposed as InsertedId.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Diagnostics.CodeAnalysis;

namespace RalroRen.Web.Database.Providers;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SqlServerBusinessCommand : DbCommand
{
    /// <summary>
    /// Holds the caller's parameters only. Bind adds clones of them to each executed command, so
    /// this collection is never attached to a command that runs.
    /// </summary>
    private readonly OdbcCommand _parameters = new();
    /// <summary>
    /// The command most recently built by Bind. Cancel and Dispose act on it, and each Bind
    /// disposes it before replacing it.
    /// </summary>
    private OdbcCommand? _active;
    public SqlServerBusinessCommand(OdbcConnection connection, OdbcTransaction? transaction)
    {
        DbConnection = connection; DbTransaction = transaction;
    }
    internal long InsertedId { get; private set; }
    public override string CommandText { get; [param: AllowNull] set; } = "";
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection? DbConnection { get; set; }
    protected override DbTransaction? DbTransaction { get; set; }
    protected override DbParameterCollection DbParameterCollection => _parameters.Parameters;

    protected override DbParameter CreateDbParameter() => new OdbcParameter();

    public override void Cancel() => _active?.Cancel();

    private OdbcCommand Bind(bool captureIdentity = false)
    {
        if (CommandType != CommandType.Text || DbConnection is not OdbcConnection con)
            throw new InvalidOperationException("A text command requires an open SQL Server connection.");

        // The plan supplies the rewritten SQL, the parameter names it references and whether the
        // statement is an insert.
        var plan = SqlServerBusinessDialect.Compile(CommandText, con.Database, BusinessDb.ReadOnly(DbTransaction));
        _active?.Dispose();
        var result = _active = new OdbcCommand(plan.Sql, con, (OdbcTransaction?)DbTransaction) { CommandTimeout = CommandTimeout };
        foreach (var name in plan.Parameters)
        {
            // Every name the plan uses must exist in the caller's collection. Parameters the plan
            // does not reference are ignored.
            if (!_parameters.Parameters.Contains(name))
                throw new InvalidOperationException("Missing application SQL parameter " + name);
            var parameter = (OdbcParameter)((ICloneable)_parameters.Parameters[name]).Clone();
            BusinessDb.SetTemporalPrecision(parameter);
            result.Parameters.Add(parameter);
        }
        // ExecuteNonQueryAsync recognises this appended batch by its trailing column alias, so the
        // alias text must stay identical in both places.
        if (captureIdentity && plan.Insert) result.CommandText += "; SELECT CONVERT(bigint,SCOPE_IDENTITY()) AS [__meteoryt_inserted_id]";
        return result;
    }

    public override void Prepare() => Bind();
    public override object? ExecuteScalar() => Bind().ExecuteScalar();
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new SqlServerBusinessReader(Bind().ExecuteReader(behavior));

    /// <summary>
    /// Blocks on the async path so that synchronous callers also get InsertedId.
    /// </summary>
    public override int ExecuteNonQuery()
        => ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken ct)
    {
        // InsertedId is reset before binding, so a statement that returns no identity leaves it at
        // 0.
        ct.ThrowIfCancellationRequested(); InsertedId = 0; var command = Bind(true);
        using var registration = ct.Register(Cancel);
        if (!command.CommandText.EndsWith(" AS [__meteoryt_inserted_id]", StringComparison.Ordinal))
            return await RalroRen.Web.Diagnostics.ErrorSqlCapture.ExecuteNonQueryAsync(command, "MSSQL", ct);

        await using var reader = await RalroRen.Web.Diagnostics.ErrorSqlCapture.ExecuteReaderAsync(
            command, "MSSQL", ct, CommandBehavior.Default);
        do
        {
            // Scans every result set for the one-column marker result. A NULL SCOPE_IDENTITY, such
            // as when nothing was inserted, is stored as 0.
            if (reader.FieldCount == 1 && reader.GetName(0) == "__meteoryt_inserted_id" && await reader.ReadAsync(ct))
                InsertedId = reader.IsDBNull(0) ? 0 : Convert.ToInt64(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
        }
        while (await reader.NextResultAsync(ct));
        // Read after all result sets are consumed, so it reflects the whole batch.
        return reader.RecordsAffected;
    }

    public override async Task<object?> ExecuteScalarAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var command = Bind();
        using var registration = ct.Register(Cancel);
        return await RalroRen.Web.Diagnostics.ErrorSqlCapture.ExecuteScalarAsync(
            command, "MSSQL", ct);
    }

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); var command = Bind();
        using var registration = ct.Register(Cancel);
        var reader = await RalroRen.Web.Diagnostics.ErrorSqlCapture.ExecuteReaderAsync(
            command, "MSSQL", ct, behavior);
        return new SqlServerBusinessReader(reader);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases both the bound command and the parameter holder.
        if (disposing) { _active?.Dispose(); _parameters.Dispose(); }
        base.Dispose(disposing);
    }
}
