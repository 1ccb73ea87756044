/*
 * Restores purchase invoices and their lines from an uploaded file into the database, and runs one
 * automatic source backup for a given owner. The restore first checks the whole file. It validates
 * the invoice rows and their line references, then checks the schema of every target table. Rows
 * are inserted only after all of these checks pass. The backup does its owner and export checks
 * while holding the session gate, releases the gate for the actual write, and always records a
 * receipt.
 */
using System.Data.Common;
using MySqlConnector;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal static async Task<int> RestoreInvoiceXmlAsync(byte[] bytes, DbConnection connection, DbTransaction? transaction, string schema, CancellationToken ct)
    {
        // The data maps each table name to its rows, and each row maps column names to string
        // values.
        IReadOnlyDictionary<string, List<Dictionary<string, string>>> data = ReadInvoiceRestore(bytes);
        // The file is rejected if it has no invoice rows, or if any invoice row lacks id_dt or has
        // a value other than "1".
        if (!data.TryGetValue("dk_faktury", out List<Dictionary<string, string>>? invoices) || invoices.Count == 0 || invoices.Any(row => !row.TryGetValue("id_dt", out string? type) || type != "1"))
            throw InvalidInvoiceRestore("Plik musi zawierać faktury zakupu (id_dt=1).");
        HashSet<long> ids = invoices.Select(row => InvoiceRestoreId(row, "id")).ToHashSet();
        // Lines are optional, but each one must point at an invoice id from this same file.
        if (data.TryGetValue("dk_faktury_pr", out List<Dictionary<string, string>>? lines) && lines.Any(row => !ids.Contains(InvoiceRestoreId(row, "id_dokumentu"))))
            throw InvalidInvoiceRestore("Pozycja wskazuje fakturę spoza importowanego pliku.");
        var columns = new Dictionary<string, Dictionary<string, UtilityColumn>>(StringComparer.Ordinal);
        // Every table named in the file gets these checks, not only the two tables that are
        // inserted below.
        foreach (string table in data.Keys)
        {
            await using (DbCommand command = CreateCommand(connection, transaction, "SELECT ENGINE FROM information_schema.TABLES WHERE TABLE_SCHEMA=@schema AND TABLE_NAME=@table AND TABLE_TYPE='BASE TABLE'"))
            {
                BusinessDb.AddWithValue(command.Parameters, "@schema", schema);
                BusinessDb.AddWithValue(command.Parameters, "@table", table);

                // When no base table matches, ExecuteScalar gives null, and that value goes to
                // IsTransactionalTable like any other engine name.
                if (!BusinessDb.IsTransactionalTable(await command.ExecuteScalarAsync(ct) as string)) throw InvalidInvoiceRestore($"Import wymaga tabeli InnoDB {table}.");

                Dictionary<string, UtilityColumn> fields = await ReadUtilityColumnsAsync(connection, transaction, schema, table, ct);
                // The table must have exactly one primary-key column, that column must be id, and
                // its type must be an integer.
                if (!fields.TryGetValue("id", out UtilityColumn? key) || key.Key != "PRI" || !IntegerType(key.Type) || fields.Values.Count(field => field.Key == "PRI") != 1) throw InvalidInvoiceRestore($"Tabela {table} nie ma pojedynczego liczbowego klucza id.");
                columns.Add(table, fields);
            }
        }
        // Invoices are inserted before lines, so each line goes in after the invoice it
        // references.
        foreach (string table in new[] { "dk_faktury", "dk_faktury_pr" })
            if (data.TryGetValue(table, out List<Dictionary<string, string>>? rows)) foreach (Dictionary<string, string> row in rows)
            {
                ct.ThrowIfCancellationRequested();
                // Each row supplies its own columns, so rows may differ and each INSERT is built
                // per row.
                string[] names = row.Keys.ToArray();
                var values = new object?[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i];
                    // Columns that are unknown or generated cannot be written to, so they reject
                    // the import.
                    if (!columns[table].TryGetValue(name, out UtilityColumn? field) || field.Extra.Contains("GENERATED", StringComparison.OrdinalIgnoreCase)) throw InvalidInvoiceRestore($"Pole {table}.{name} jest niedostępne w bazie.");
                    values[i] = InvoiceRestoreValue(field, row[name]);
                }
                string[] parameters = names.Select((_, index) => $"@f{index}").ToArray();
                await using DbCommand insert = CreateCommand(connection, transaction, "INSERT INTO " + Qualified(schema, table) + " (" + string.Join(',', names.Select(QuoteIdentifier)) + ") VALUES (" + string.Join(',', parameters) + ")");
                for (int i = 0; i < names.Length; i++) BusinessDb.AddWithValue(insert.Parameters, parameters[i], values[i]);
                // MySQL error 1062 is a duplicate key; it becomes an HTTP 409 with the
                // invoice_xml_duplicate code.
                try { await insert.ExecuteNonQueryAsync(ct); } catch (MySqlException error) when (error.Number == 1062) { throw new ApiException(409, "invoice_xml_duplicate", "Faktura lub pozycja koliduje z rekordem w bazie. Wycofano cały import.", null); }
            }
        // The count is the number of invoice rows in the file; lines are not counted.
        return invoices.Count;
    }

    private async Task RunSourceBackupAsync(BackupOwner owner, SourceAutomaticBackupWriter writer, CancellationToken epoch)
    {
        using CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_sourceBackupShutdown.Token, epoch);
        // The work stops on shutdown, on a new epoch, or after five minutes, whichever comes
        // first.
        linkedTokenSource.CancelAfter(TimeSpan.FromMinutes(5));
        CancellationToken token = linkedTokenSource.Token;
        // This flag tells the finally block whether the gate is still held, because the gate is
        // released early at the write step.
        bool gateAcquired = false;
        try
        {
            try
            {
                await _gate.WaitAsync(token);
                gateAcquired = true;
                // If another owner has taken over, a cancelled receipt is recorded and no error is
                // logged.
                if (CurrentBackupOwner() != owner)
                {
                    RecordSourceBackup(new SourceBackupReceipt("cancelled", null, "source_backup_scope"));
                    return;
                }
                ConnectionInfo info = _connectionInfo;
                await RequireAutomaticBackupExportAsync(info, token);
                await PrepareSourceBackupAsync(token);
                // This throw is caught below and recorded as failed with the source_backup_scope
                // code.
                if (CurrentBackupOwner() != owner)
                    throw new ApiException(409, "source_backup_scope", "Zmieniono sesję przed utworzeniem kopii.", null);
                await RequireAutomaticBackupExportAsync(info, token);
                DbConnectionRequest settings = SessionSettings(info);
                _gate.Release();
                gateAcquired = false;
                // The gate is no longer held here, so the writer gets a callback to re-check the
                // owner while it writes.
                string path = await writer(settings, info, checkToken => AuthorizeSourceBackupAsync(owner, checkToken), token);
                RecordSourceBackup(new SourceBackupReceipt("completed", path, null));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                RecordSourceBackup(new SourceBackupReceipt("cancelled", null, "source_backup_cancelled"));
            }
            catch (Exception error)
            {
                string code = error is ApiException api ? api.Code : "source_backup_failed";
                RecordSourceBackup(new SourceBackupReceipt("failed", null, code));
                _errors?.RecordException(error, "source-backup", "StartBackupThread", code, null, null);
            }
        }
        finally
        {
            if (gateAcquired) _gate.Release();
        }
    }
}
