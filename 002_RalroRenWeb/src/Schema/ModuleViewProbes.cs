/*
 * Finds which named views cannot be read by running batched select statements against them and
 * reporting each failing name through a callback. Names are validated first and then probed
 * sixteen at a time. When a batch fails with a recognized missing-object error, each name in it is
 * retried alone to isolate the failures. Any other database error propagates to the caller.
 */
using System.Data.Common;
using System.Data.Odbc;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Diagnostics;
using MySqlConnector;

namespace RalroRen.Web.Schema;

internal static class ModuleViewProbes
{
    /// <summary>
    /// With 40 names the batches hold 16, 16 and 8, and one failing batch costs up to 16 extra
    /// single probes.
    /// </summary>
    private const int BatchSize = 16;

    internal static Task<HashSet<string>> FindInvalidAsync(DbConnection connection, IReadOnlyList<string> names,
        Action<string, DbException> report, CancellationToken ct)
        => FindInvalidInTransactionAsync(connection, null, names, report, ct);

    internal static async Task<HashSet<string>> FindInvalidInTransactionAsync(DbConnection connection, DbTransaction? transaction, IReadOnlyList<string> names,
        Action<string, DbException> report, CancellationToken ct)
    {
        using var _ = OperationTrace.Measure("schema.view-probes");
        ct.ThrowIfCancellationRequested();
        // Names are spliced into SQL text, so one invalid identifier rejects the whole request
        // before any query runs.
        if (names.Any(name => !FormCatalog.ValidIdentifier(name)))
            throw new ApiException(422, "module_view_identifier", "Nieprawidłowa nazwa widoku kontrolnego.");
        var invalid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var batch in names.Chunk(BatchSize))
        {
            ct.ThrowIfCancellationRequested();
            try { await ProbeAsync(batch); }
            catch (DbException error) when (IsInvalid(error))
            {
                // A one-name batch already identifies the failing view, so it is recorded without
                // a retry.
                if (batch.Length == 1) { invalid.Add(batch[0]); report(batch[0], error); continue; }
                foreach (var name in batch)
                    try { await ProbeAsync([name]); }
                    catch (DbException single) when (IsInvalid(single)) { invalid.Add(name); report(name, single); }
            }
        }
        return invalid;

        async Task ProbeAsync(IReadOnlyList<string> batch)
        {
            using var _ = OperationTrace.Measure("schema.view-probe-batch");
            ct.ThrowIfCancellationRequested();
            var db = new ApplicationSql(connection, transaction, connection.Database, 30);
            // Statements are joined with semicolons so that a batch runs as one command.
            var sql = string.Join(';', batch.Select(name => db.Select("*", db.Table(name), 0)));
            await using var command = db.Command(sql);
            await using var reader = await command.ExecuteReaderAsync(ct);
            // Every result set is advanced so that errors from later statements in the batch are
            // raised here.
            do; while (await reader.NextResultAsync(ct));
        }
    }

    /// <summary>
    /// Treats MySQL errors 1054, 1146 and 1356, and ODBC native errors 207, 208 and 4413 (the
    /// latter only on Windows), as missing-column, missing-object or unusable-view failures.
    /// </summary>
    private static bool IsInvalid(DbException error) =>
        error is MySqlException { Number: 1054 or 1146 or 1356 }
            || OperatingSystem.IsWindows() && error is OdbcException exception && exception.Errors.Cast<OdbcError>().Any(e => e.NativeError is 207 or 208 or 4413);
}
