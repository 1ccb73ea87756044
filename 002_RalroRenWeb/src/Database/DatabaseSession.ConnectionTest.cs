/*
 * Tests a connection described by the request and reports the database name, server version, table
 * count and elapsed milliseconds. The request is validated, must carry a password and must pass
 * the license check before anything is opened. External protocols are read through
 * RelationalReadSource, possibly on a prepared Firebird copy. Other protocols open a server
 * connection and read inside a RepeatableRead transaction that is rolled back.
 */
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public async Task<DatabaseConnectionTestResult> TestConnectionAsync(DbConnectionRequest request, CancellationToken ct)
    {
        var checkedRequest = SqlConnectionPassword.Require(Validate(request));
        await RequireConnectionLicenseAsync(checkedRequest, ct);
        // The stopwatch starts after validation and the license check, so the elapsed time covers
        // only opening and reading.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        if (RelationalReadSource.IsExternal(checkedRequest.Protocol))
        {
            var firebirdCopy = await PrepareFirebirdCopyAsync(checkedRequest, ct);
            try
            {
                await using var source = await RelationalReadSource.OpenAsync(checkedRequest with { FirebirdCopy = firebirdCopy }, ct);
                return new DatabaseConnectionTestResult(
                    true,
                    checkedRequest.Database,
                    source.Version,
                    (await source.TablesAsync(ct)).Count,
                    stopwatch.ElapsedMilliseconds);
            }
            finally
            {
                // The copy may be null. It is disposed only after the source's await using has
                // closed the source.
                firebirdCopy?.Dispose();
            }
        }
        try
        {
            await using var connection = ServerConnection(checkedRequest, true);
            await connection.OpenAsync(ct);
            await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, true, ct);
            string version;
            string databaseName;
            await using (var versionCommand = CreateCommand(connection, transaction, "SELECT VERSION(), DATABASE()"))
            {
                await using var versionReader = await versionCommand.ExecuteReaderAsync(ct);
                // A null DATABASE() means no database is selected, so the test fails with 502.
                if (!await versionReader.ReadAsync(ct) || versionReader.IsDBNull(1)) throw new ApiException(502, "database_not_selected", "Serwer nie wybrał podanej bazy danych.");
                version = versionReader.GetString(0);
                databaseName = versionReader.GetString(1);
            }
            var tables = await ReadCatalogAsync(connection, transaction, databaseName, ct);
            // The transaction only gives the version query and catalog read one snapshot. Nothing
            // is written, so it is rolled back.
            await transaction.RollbackAsync(ct);
            return new DatabaseConnectionTestResult(
                true,
                databaseName,
                version,
                tables.Count,
                stopwatch.ElapsedMilliseconds);
        }
        catch (Exception exception) when (IsProviderFailure(exception))
        {
            // Only the server path is translated here. Failures on the external path propagate
            // unchanged.
            throw TranslateFailure(exception, true);
        }
    }
}
