/*
 * Guards and maintenance steps that run on an already open connection and transaction. They
 * confirm that a draft child row belongs to its parent's source SELECT, resolve a draft owner's
 * physical schema once per transaction, and fingerprint and purge the record trash together with
 * its companion tables. They also sort provider failures into API errors that either keep, suspend
 * or sign out the session. The recovery flags set by the failure handling are the same ones the
 * connection guard checks. Reference currency import runs in two steps: a read-only prepare and a
 * serializable apply.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using MySqlConnector;
using ExcelDataReader;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Pascal;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal async Task RequireDraftReadChildAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, LegacyFormShowTable source, PascalExecutionContext parent, long relation, string child, CancellationToken ct)
    {
        var link = source.ParentLink;
        var query = link.ReadQuery;
        // NumberStyles.None accepts digits only, with no sign or whitespace. So "007" parses as 7,
        // but "+5", "-5", " 5" and "0" are all rejected with the same failure as a missing
        // DraftRead.
        if (link.DraftRead is null || !long.TryParse(child, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number <= 0)
            throw SourceFormDraft.Failure("Brak fizycznego właściciela pozycji źródłowego SELECT.");
        foreach (var table in query.Tables)
            await RequireTableAllowedAsync(table, ct, query.PrimaryTables.Contains(table) || table == query.Table);
        await RequireDraftReadSchemaAsync(c, tx, info, source, ct);
        var parentColumns = await ReadUtilityColumnsAsync(c, tx, info.Database, link.ParentTable, ct);
        // Only nullable parent columns whose type passes ChildRelationNumberType are handed to
        // BindDraft, matched case-insensitively by name.
        var nullable = parentColumns.Values.Where(column => column.Nullable && ChildRelationNumberType(column.Type)).Select(column => column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var bound = query.BindDraft(parent, relation, nullable);
        // The bound SELECT becomes a derived table and only its rows whose id equals the child
        // number are counted. The outcome therefore depends on how many result rows carry that id,
        // not on whether the physical row exists.
        await using var command = Command(c, tx, $"SELECT COUNT(*) FROM ({bound.Sql}) AS g5_draft_owner WHERE g5_draft_owner.id=@g5_draft_child");
        foreach (var (name, value) in bound.Parameters) Providers.BusinessDb.AddWithValue(command.Parameters, name, value);
        Providers.BusinessDb.AddWithValue(command.Parameters, "@g5_draft_child", number);
        var owners = Convert.ToInt64(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        // A count of 0 means the child is outside the current result (404). More than 1 means a
        // join repeats it (422). Only exactly 1 passes.
        if (owners == 0) throw new ApiException(404, "child_record_scope", "Pozycja nie należy do bieżącego wyniku źródłowego SELECT.");
        if (owners != 1) throw new ApiException(422, "child_identity_ambiguous", "SELECT zwraca wiele wierszy dla tej samej pozycji; nie wybrano przypadkowego wiersza złączenia.");
    }

    internal async Task RequireDraftReadSchemaAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, LegacyFormShowTable source, CancellationToken ct)
    {
        var owner = source.ParentLink?.DraftRead;
        // Returns without doing anything when there is no draft owner or the owner does not need
        // the physical schema.
        if (owner is null || !owner.NeedsPhysicalSchema) return;
        var table = source.ParentLink!.ChildTable;
        await RequireTableAllowedAsync(table, ct, true);
        // The memo hangs off the transaction object, so the cached columns are shared by every
        // call in one transaction and are dropped along with it. The key joins database and table
        // with a NUL character so that the two names cannot run together.
        var memo = MixedDraftColumns.GetValue(tx, _ => new Dictionary<string, string[]>(StringComparer.Ordinal));
        var key = info.Database + "\0" + table;
        if (!memo.TryGetValue(key, out var columns))
        {
            // An empty SELECT of id inside the transaction makes a missing table or id column fail
            // here, before the columns are read and resolved.
            await using (var pin = Command(c, tx, $"SELECT id FROM {Qualified(info.Database, table)} LIMIT 0"))
            await using (var reader = await pin.ExecuteReaderAsync(ct)) { }
            var physical = await ReadUtilityColumnsAsync(c, tx, info.Database, table, ct);
            columns = physical.Keys.ToArray();
            owner.ResolveSchema(columns);
            // The limit is checked after ResolveSchema but before caching. Up to 64 distinct
            // tables are kept, and the 65th resolves and then throws.
            if (memo.Count >= 64) throw SourceFormDraft.Failure("Zbyt wiele tabel schematu bufora w jednej operacji.");
            memo.Add(key, columns);
        }
        else owner.ResolveSchema(columns);
    }

    internal static async Task<RecordTrashSnapshot> ReadTrashSnapshotAsync(DbConnection c, DbTransaction tx, RecordTrashTable trash, bool lockRows, CancellationToken ct)
    {
        var ids = new List<long>();
        using var fingerprint = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Only rows with row_status -2 and a positive id are read. VersionColumns is spliced
        // directly after id. ORDER BY id keeps the fingerprint stable between reads, and FOR
        // UPDATE is added only when lockRows is set.
        await using var query = Command(c, tx, $"SELECT id{trash.VersionColumns} FROM {trash.QualifiedTable} WHERE row_status=-2 AND id>0 ORDER BY id{(lockRows ? " FOR UPDATE" : "")}");
        await using var reader = await query.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var id = reader.GetInt64(0);
            ids.Add(id);
            // Each row contributes "id:" and then "value:" for every further column, followed by a
            // newline. For example, id 7 with one version column "3" hashes the bytes "7:3:\n".
            // Encoding.ASCII turns any non-ASCII character into '?'.
            fingerprint.AppendData(Encoding.ASCII.GetBytes(id.ToString(CultureInfo.InvariantCulture) + ":"));
            // GetString is called on every extra column, so the version columns must be readable
            // as strings.
            for (var column = 1; column < reader.FieldCount; column++) fingerprint.AppendData(Encoding.ASCII.GetBytes(reader.GetString(column) + ":"));
            fingerprint.AppendData("\n"u8);
        }
        return new(ids, Convert.ToHexString(fingerprint.GetHashAndReset()));
    }

    static async Task<bool> TransactionalTrashTableAsync(DbConnection c, DbTransaction tx, string database, string table, CancellationToken ct)
    {
        // BINARY makes the table-name match case-sensitive even when the schema collation is not.
        // Views are excluded by TABLE_TYPE.
        await using var command = Command(c, tx, "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table AND BINARY TABLE_NAME=BINARY @table AND TABLE_TYPE='BASE TABLE'");
        Providers.BusinessDb.AddWithValue(command.Parameters, "@db", database);
        Providers.BusinessDb.AddWithValue(command.Parameters, "@table", table);
        // When no row matches, the scalar is null, and that null is what IsTransactionalTable
        // receives.
        return Providers.BusinessDb.IsTransactionalTable(await command.ExecuteScalarAsync(ct) as string);
    }

    internal async Task PurgeRecordTrashAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, RecordTrashTable trash, IReadOnlyList<long> ids, CancellationToken ct)
    {
        // Each companion table is mapped to the columns the purge statements need from it. A
        // companion is only touched when it exists and has all of those columns.
        var companions = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["dk_kosz"] = ["idr", "tabela"], ["dk_gallery"] = ["idr", "tabela", "row_status"], [GalvenoAttachmentTable] = ["id_rel", "rel_type", "row_status"], ["dk_logs"] = ["add_id_users", "add_time", "id_users_nazwa", "tabela", "typ", "dotyczy", "id_dotyczy", "opis"]
        };
        switch (trash.Name)
        {
            case "dk_faktury": companions["dk_faktury_pr"] = ["id_dokumentu"]; break;
            case "dk_dokumenty": companions["dk_dokumenty_pr"] = ["id", "id_dokumentu"]; companions["dk_dokumenty_prp"] = ["idp1", "idp2"]; break;
            case "dk_bilingi_dt": companions["dk_bilingi"] = ["idh", "row_status"]; break;
        }
        // The trash table itself is never handled as a companion, even when its name appears in
        // the list above.
        companions.Remove(trash.Name);
        var columns = await ReadColumnTypesAsync(c, tx, info.Database, companions.Keys.ToArray(), ct);
        var present = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (table, required) in companions)
        {
            // Companions that are absent from the database, or that report no columns, are skipped
            // silently. A companion that is present but has wrong columns or a non-transactional
            // engine stops the whole purge with 422 before anything is deleted.
            if (!columns.TryGetValue(table, out var fields) || fields.Count == 0) continue;
            await RequireTableAllowedAsync(table, ct, true);
            if (!required.All(fields.ContainsKey)) throw new ApiException(422, "trash_related_schema", "Tabela " + table + " ma strukturę niezgodną z opróżnianiem kosza.") { IsValidation = true };
            if (!await TransactionalTrashTableAsync(c, tx, info.Database, table, ct)) throw new ApiException(422, "trash_related_schema", "Tabela " + table + " ma strukturę niezgodną z opróżnianiem kosza.") { IsValidation = true };
            present.Add(table);
        }
        var actor = _applicationSession!.User;
        // The actor and timestamp are captured once, so every log row written by one purge shares
        // the same user and time.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Ids go in batches of at most 200. For example, 450 ids become batches of 200, 200 and
        // 50, with parameters @id0 to @id199 reused by each statement in a batch.
        foreach (var batch in ids.Chunk(200))
        {
            var keys = string.Join(',', Enumerable.Range(0, batch.Length).Select(index => "@id" + index));
            // One command per batch is reused by the local ExecuteAsync, which only swaps
            // CommandText. Parameters added earlier therefore stay bound for the later statements.
            await using var command = Command(c, tx, "");
            Providers.BusinessDb.AddWithValue(command.Parameters, "@table", trash.Name);
            for (var i = 0; i < batch.Length; i++) Providers.BusinessDb.AddWithValue(command.Parameters, "@id" + i, batch[i].ToString(CultureInfo.InvariantCulture));
            if (present.Contains("dk_dokumenty_prp") && present.Contains("dk_dokumenty_pr"))
            {
                // dk_dokumenty_prp rows are found through the dk_dokumenty_pr ids, so they must be
                // deleted before dk_dokumenty_pr loses those rows. They are deleted only when both
                // tables are present.
                var source = $"SELECT id FROM {Qualified(info.Database, "dk_dokumenty_pr")} WHERE id_dokumentu IN ({keys})";
                await ExecuteAsync($"DELETE FROM {Qualified(info.Database, "dk_dokumenty_prp")} WHERE idp1 IN ({source}) OR idp2 IN ({source})");
            }
            if (present.Contains("dk_dokumenty_pr")) await ExecuteAsync($"DELETE FROM {Qualified(info.Database, "dk_dokumenty_pr")} WHERE id_dokumentu IN ({keys})");
            if (present.Contains("dk_faktury_pr")) await ExecuteAsync($"DELETE FROM {Qualified(info.Database, "dk_faktury_pr")} WHERE id_dokumentu IN ({keys})");
            if (present.Contains("dk_bilingi")) await ExecuteAsync($"DELETE FROM {Qualified(info.Database, "dk_bilingi")} WHERE row_status=-2 AND idh IN ({keys})");
            // Gallery and attachment rows are only re-marked from row_status -2 to -4, not
            // deleted. Rows in any other status are left as they are.
            if (present.Contains("dk_gallery")) await ExecuteAsync($"UPDATE {Qualified(info.Database, "dk_gallery")} SET row_status=-4 WHERE row_status=-2 AND tabela=@table AND idr IN ({keys})");
            if (present.Contains(GalvenoAttachmentTable)) await ExecuteAsync($"UPDATE {Qualified(info.Database, GalvenoAttachmentTable)} SET row_status=-4 WHERE row_status=-2 AND rel_type=@table AND id_rel IN ({keys})");
            // dk_kosz entries are removed by table name and id, whatever their status.
            if (present.Contains("dk_kosz")) await ExecuteAsync($"DELETE FROM {Qualified(info.Database, "dk_kosz")} WHERE tabela=@table AND idr IN ({keys})");
            async Task<int> ExecuteAsync(string sql)
            {
                command.CommandText = sql;
                return await command.ExecuteNonQueryAsync(ct);
            }
            // The log insert reads the trash rows still at -2, so it has to run before the final
            // DELETE removes them.
            if (present.Contains("dk_logs"))
            {
                // id_oddzial is written only when dk_logs has that column. A missing branch is
                // logged as "0".
                var tenant = columns["dk_logs"].ContainsKey("id_oddzial");
                Providers.BusinessDb.AddWithValue(command.Parameters, "@actorId", actor.Id);
                Providers.BusinessDb.AddWithValue(command.Parameters, "@actorName", actor.Name);
                Providers.BusinessDb.AddWithValue(command.Parameters, "@branch", trash.Scope.BranchId ?? "0");
                Providers.BusinessDb.AddWithValue(command.Parameters, "@now", now);
                await ExecuteAsync($"INSERT INTO {Qualified(info.Database, "dk_logs")} (add_id_users,add_time,id_users_nazwa,tabela,typ,dotyczy,id_dotyczy,opis{(tenant ? ",id_oddzial" : "")}) SELECT @actorId,@now,@actorName,@table,3,'',id,'Usunięcie z kosza.'{(tenant ? ",@branch" : "")} FROM {trash.QualifiedTable} WHERE row_status=-2 AND id IN ({keys})");
            }
            // The trash rows go last, after every dependent row in the batch has been handled.
            var removed = await ExecuteAsync($"DELETE FROM {trash.QualifiedTable} WHERE row_status=-2 AND id IN ({keys})");
            // If fewer or more rows were deleted than ids sent, the trash changed since the ids
            // were read, and the purge stops with 409. Earlier batches ran on the same
            // transaction.
            if (removed != batch.Length) throw new ApiException(409, "trash_changed", "Zawartość kosza się zmieniła. Zmiany zostały wycofane.") { IsValidation = true };
        }
    }

    DatabaseRecovery RecoveryStatus() => new(_reconnecting, _recoveryAttempts, 3, _recoveryWriteUnconfirmed);
    /// <summary>
    /// Clears reconnection and unconfirmed-write state together and makes the next attempt time due
    /// immediately.
    /// </summary>
    void ResetRecovery() { _reconnecting = _recoveryWriteUnconfirmed = false; _recoveryAttempts = 0; _recoveryNextAttempt = default; }

    ApiException SuspendConnection(Exception error, bool write = false)
    {
        // The unconfirmed-write flag is sticky: once a write fails in transport, it stays set
        // across later failures until ResetRecovery clears it.
        _reconnecting = true; _recoveryWriteUnconfirmed |= write;
        return new ApiException(503, "database_reconnecting", "Utracono połączenie z bazą. Program ponawia połączenie automatycznie.", error) { WriteUnconfirmed = _recoveryWriteUnconfirmed };
    }
    /// <summary>
    /// Refuses every operation with 503 while a reconnection is pending, and repeats whether a
    /// write may have been lost.
    /// </summary>
    void RequireAvailableConnection()
    {
        if (_reconnecting) throw new ApiException(503, "database_reconnecting", "Trwa wznawianie połączenia z bazą.") { WriteUnconfirmed = _recoveryWriteUnconfirmed };
    }

    /// <summary>
    /// The checks run in order and only apply while a connection is known. Lock waits, command
    /// timeouts, transport failures, ODBC errors, MySQL 1064 and schema errors all keep the
    /// application session. Any other failure signs the session out first.
    /// </summary>
    async Task<ApiException> ProviderFailureAsync(Exception error, bool write = false, string? code = null, string? message = null, bool? writeUnconfirmed = null)
    {
        if (_connectionInfo is not null && error is MySqlException sql && sql.Number == 1205)
            return new ApiException(409, "database_lock_timeout", "Inna operacja zbyt długo blokowała dane. Sesja pozostaje otwarta. Sprawdź dane i spróbuj ponownie.", error);
        if (_connectionInfo is not null && DatabaseCommandTimeout.Is(error))
            return new ApiException(504, "database_command_timeout", write ? "Przekroczono czas operacji. Sesja pozostaje otwarta. Sprawdź dane przed ponowną próbą zapisu." : "Zapytanie trwało zbyt długo. Sesja i otwarte okna pozostają zachowane. Spróbuj ponownie.", error);
        if (_connectionInfo is not null && DatabaseTransportFailure.Is(error))
            return SuspendConnection(error, writeUnconfirmed ?? write);
        if (_connectionInfo is not null && error is OdbcException odbc)
        {
            var native = odbc.Errors.Cast<OdbcError>().Select(record => record.NativeError).ToArray();
            if (native.Any(n => n is 1205 or 1222)) return new ApiException(409, "database_lock_timeout", "Inne stanowisko zmienia te dane. Odśwież rekord i ponów operację.", error);
            // Avoid echoing provider-rendered names, literals or proprietary SQL text to the browser.
            if (native.Any(n => n is 229 or 262)) return DatabaseConnectionErrors.Translate(error, "MSSQL");
            if (native.Any(n => n is 241 or 245 or 515 or 547 or 2601 or 2627 or 2628 or 8115 or 8152)) return new ApiException(422, "database_data_invalid", "SQL Server odrzucił wartość lub powiązanie rekordu. Sprawdź pola formularza.", error);
            // Reports the first nonzero native code. When every record has code 0, the message
            // shows 0.
            var first = native.FirstOrDefault(n => n != 0);
            return new ApiException(422, "mssql_query_rejected", $"SQL Server odrzucił zapytanie modułu (kod {first}). Szczegóły zapisano w diagnostyce.", error);
        }
        // A malformed browser-supplied statement is a request failure, not evidence that the authenticated session ended.
        if (_connectionInfo is not null && error is MySqlException { Number: 1064 }) return TranslateFailure(error, false);
        // Schema errors are mapped only while a user is signed in. Otherwise they fall through to
        // the sign-out path below.
        if (_connectionInfo is not null && _applicationSession is not null && error is MySqlException mysqlError && IsSchemaFailure(mysqlError))
            return SchemaFailure(mysqlError, _connectionInfo.Database);
        await ClearSessionAsync();
        // A caller-supplied code produces a 502 with the caller's message. Without a code, the
        // generic translation is used.
        return code is null ? TranslateFailure(error, false) : new ApiException(502, code, message!, error);
    }

    /// <summary>The physical columns of a mixed draft's child table, read once per transaction.</summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbTransaction, Dictionary<string, string[]>> MixedDraftColumns = new();

    /// <summary>
    /// Signs the application session out: background work stops and the licence seat is released;
    /// the database connection stays open for a new sign-in.
    /// </summary>
    private async Task ClearSessionAsync()
    {
        StopSourceCron();
        _lifecycleReady = false;
        _lifecycleValues.Clear();
        await ReleaseApplicationLeaseAsync();
        _applicationSession = null;
        AdvanceSchemaCatalogRevision(true);
    }

    /// <summary>
    /// These are the three numbers SchemaFailure maps to a missing column, a missing table or an
    /// unreadable view.
    /// </summary>
    static bool IsSchemaFailure(MySqlException error) => error.Number is 1054 or 1146 or 1356;

    // Stable codes are branched by the client; the names remain actionable and prevent absent-object guesswork.
    static ApiException SchemaFailure(MySqlException error, string database)
    {
        var (code, message, prefix) = error.Number switch
        {
            1054 => ("database_missing_column", "Baza nie zawiera kolumny wymaganej przez tę operację.", "Unknown column '"),
            1146 => ("database_missing_table", "Baza nie zawiera tabeli wymaganej przez tę operację.", "Table '" + database + "."),
            _ => ("database_invalid_view", "Baza nie może odczytać widoku. Sprawdź jego tabele, kolumny i uprawnienia.", "View '" + database + ".")
        };
        // The object name is cut from the provider text between the known prefix and the next
        // quote. For example, "Unknown column 'a.b' in 'field list'" yields a.b, and "Table 'db.t'
        // doesn't exist" with database db yields t.
        if (error.Message.StartsWith(prefix, StringComparison.Ordinal))
        {
            var end = error.Message.IndexOf('\'', Math.Min(prefix.Length, error.Message.Length));
            // An empty name (quote right after the prefix) or a missing closing quote (IndexOf
            // gives -1) adds nothing to the message.
            if (end > prefix.Length)
            {
                var raw = error.Message[prefix.Length..end];
                // Column names may have up to three dotted parts. Table and view names must be a
                // single identifier. Each part must be at most 64 word characters and must not
                // start with a digit. Any other text is never echoed.
                var pattern = error.Number == 1054 ? @"\A[A-Za-z_][A-Za-z0-9_]{0,63}(\.[A-Za-z_][A-Za-z0-9_]{0,63}){0,2}\z" : @"\A[A-Za-z_][A-Za-z0-9_]{0,63}\z";
                if (Regex.IsMatch(raw, pattern, RegexOptions.CultureInvariant)) message += " Obiekt SQL: " + raw + ".";
            }
        }
        // When an XML definition is being processed, its caption and the first source location are
        // appended so the failing definition can be found.
        var diagnostic = Diagnostics.XmlDiagnosticContext.Current;
        if (diagnostic is not null)
        {
            if (!string.IsNullOrEmpty(diagnostic.Caption)) message += " Definicja: " + diagnostic.Caption + ".";
            if (diagnostic.Sources.FirstOrDefault() is { } source) message += $" XML: {source.File}:{source.Line}:{source.Column}.";
        }
        return new ApiException(422, code, message + " Operacja została przerwana. Sesja pozostaje otwarta.", error);
    }

    internal string ReferenceImportScope(ConnectionInfo info) => WorkspaceScope(info);

    internal Task<ReferenceCurrencyPlan> PrepareReferenceCurrenciesAsync(string scope, CancellationToken ct) => ReadAsync(async (c, tx, info, token) =>
    {
        // The current workspace must match the scope captured earlier before the currencies are
        // read. This runs in a read-only transaction.
        await WorkspaceIdentity(c, tx, info, scope, token, false);
        return await PrepareReferenceCurrenciesCoreAsync(c, tx, info, token);
    }, ct, false);

    async Task<ReferenceCurrencyPlan> PrepareReferenceCurrenciesCoreAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct, bool allowMissing = false)
    {
        await RequireAdministrationIdentityAsync(c, tx, info, ct, false);
        await RequireTableAllowedAsync("dk_waluty", ct, true);
        // With allowMissing, a missing currency table gives a plan with an empty table name, no
        // rows and the flag set, instead of failing.
        if (allowMissing && !await ReferenceCurrencyTableExists(c, tx, info, ct))
            return new(info, _applicationSession!.LoggedInAt, _applicationSession.User.Id, _applicationSession.Branch?.Id, "", [], true);
        var (table, codeColumn, usersColumn, branchColumn) = await ReadCurrencySchemaAsync(c, tx, info, ct);
        var before = await ReferenceCurrencyRows(c, tx, info, false, ct);
        // The plan records the session's sign-in time, user and branch next to the rows read, so
        // the apply step has the state it was prepared against.
        return new(info, _applicationSession!.LoggedInAt, _applicationSession.User.Id, _applicationSession.Branch?.Id, table, before, false);
    }

    internal Task<ReferenceCurrencyApplied> ApplyReferenceCurrenciesAsync(IConfiguration configuration, ReferenceCurrencyPlan plan, ReferenceDataSnapshot data, CancellationToken ct, Func<bool>? sourceCurrent = null, Func<DbConnection, DbTransaction, ConnectionInfo, CancellationToken, Task>? authorizeOrigin = null) =>
        MutateAsync(configuration, (c, tx, info, token) => ApplyReferenceCurrenciesCoreAsync(c, tx, info, plan, data, token, sourceCurrent, authorizeOrigin), true, ct, System.Data.IsolationLevel.Serializable, () =>
        {
            // A null sourceCurrent counts as current. Only an explicit false aborts with 409.
            if (sourceCurrent?.Invoke() == false)
                throw new ApiException(409, "reference_currency_source_changed", "Zmieniono źródłową opcję importu. Aktualizację kursów wycofano.");
            return true;
        });
}
