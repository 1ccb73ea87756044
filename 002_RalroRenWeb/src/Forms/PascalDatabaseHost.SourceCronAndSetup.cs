/*
 * Provides Pascal host operations for print templates, reminder scheduling, registry lookups,
 * row_status migration, selected-record values and the company and CEIDG setup forms. Most
 * database work runs inside DatabaseOperation and waits synchronously on async ADO.NET calls with
 * the host's cancellationToken. The host's fields carry state across calls: the planner lock flag,
 * the setup authorization, the cached company row, the variable map and the options cache.
 * Template loading takes two steps: PrintTemplateVersions lists id, name and content hash, and
 * PrintTemplateVersion then loads content only while that id and hash still match.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>
    /// Builds a 422 validation error for an order link; when a Presta profile is selected, the
    /// error is passed with that profile id to PrestaWriteOperation.WithProfiles.
    /// </summary>
    private ApiException OrderFailure(string message)
    {
        var exception = new ApiException(422, "source_extdb_presta_order_link", message) { IsValidation = true };
        return _prestaProfile is long selected
            ? PrestaWriteOperation.WithProfiles(exception, [selected])
            : exception;
    }
    /// <summary>
    /// Hashing the content inside SQL (NULL counts as empty text) lets the list carry a fingerprint
    /// of each version without moving the template bodies; PrintTemplateVersion later uses that
    /// hash as a guard.
    /// </summary>
    internal IReadOnlyList<SourcePrintTemplateVersion> PrintTemplateVersions(string key, string? defaultName) =>
        DatabaseOperation<IReadOnlyList<SourcePrintTemplateVersion>>(() =>
        {
            // A connection other than MySQL, or a database without dk_docstpl, yields an empty
            // list instead of an error.
            if (connection is not MySqlConnection || !TableExists("dk_docstpl")) return Array.Empty<SourcePrintTemplateVersion>();
            // LIMIT 101 reads at most one row past 100, which is enough to tell that too many
            // versions exist without reading them all.
            string sql = "SELECT id,nazwa,SHA2(COALESCE(tresc,''),256) FROM dk_docstpl WHERE identyfikator=@key" +
                (defaultName is null ? "" : " AND nazwa=@name") + " ORDER BY nazwa,id LIMIT 101";
            // The statement text is passed to ValidateReadDependencies before any command is
            // created.
            ValidateReadDependencies(sql);
            using var command = Command(sql);
            BusinessDb.AddWithValue(command.Parameters, "@key", key);
            if (defaultName is not null) BusinessDb.AddWithValue(command.Parameters, "@name", defaultName);
            using var reader = command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
            var result = new List<SourcePrintTemplateVersion>();
            while (reader.Read())
                result.Add(new(reader.GetInt64(0), SqlTextValue.Read(reader, 1), SqlTextValue.Read(reader, 2)));
            // The row count is compared with PrestaOrderPageSize, so a 101st row read by the query
            // raises 422.
            if (result.Count > PrestaOrderPageSize)
                throw new ApiException(422, "print_template_variants", "Wybrany szablon ma ponad 100 wersji.");
            return result;
        });

    /// <summary>
    /// Finding no row for the key, id and hash means the row was removed or its content changed
    /// after listing, reported as a 409 conflict.
    /// </summary>
    internal string PrintTemplateVersion(string key, SourcePrintTemplateVersion version) => DatabaseOperation(() =>
    {
        // The size is returned separately and the content only when it is at most 2,000,000 bytes,
        // so an oversized body is never transferred. For example, 2,500,000 bytes comes back as
        // length 2500000 with NULL content and fails the size check.
        const string sql = "SELECT OCTET_LENGTH(tresc),IF(OCTET_LENGTH(tresc)<=@maximum,tresc,NULL) " +
            "FROM dk_docstpl WHERE identyfikator=@key AND id=@id AND SHA2(COALESCE(tresc,''),256)=@hash";
        ValidateReadDependencies(sql);
        using var command = Command(sql);
        BusinessDb.AddWithValue(command.Parameters, "@key", key);
        BusinessDb.AddWithValue(command.Parameters, "@id", version.Id);
        BusinessDb.AddWithValue(command.Parameters, "@hash", version.Hash);
        BusinessDb.AddWithValue(command.Parameters, "@maximum", 2_000_000);
        using var reader = command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
        if (!reader.Read()) throw new ApiException(409, "print_template_changed", "Szablon zmienił się podczas wyboru. Przygotuj wydruk ponownie.");
        // A NULL length means NULL content and skips the size check.
        if (!reader.IsDBNull(0) && Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture) > 2_000_000)
            throw new ApiException(422, "print_template_size", "Zapisany szablon przekracza 2 MB.");
        return SqlTextValue.Read(reader, 1);
    });

    /// <summary>
    /// Entry point from scripts: writeAllowed is false here, so the host's own RequireWrite runs.
    /// </summary>
    private object RegisterSourceCron(IReadOnlyList<object?> args) =>
        DatabaseOperation(() => RegisterSourceCron(args, writeAllowed: false));

    /// <summary>
    /// RegisterCron of the planner's cron.pas: schedules or updates one reminder job (cycle -11)
    /// in dk_cron under a per-database lock. writeAllowed skips the host's own write check for a
    /// caller that made it already.
    /// </summary>
    private object? RegisterSourceCron(IReadOnlyList<object?> args, bool writeAllowed)
    {
        // Missing arguments read as empty, so optional positions count as absent.
        string Argument(int index) => index < args.Count ? Text(args[index]).Trim() : "";
        // The job is looked up from "crnm" plus the first argument and the fourth argument; a null
        // result means no known job matches.
        var job = SourcePlannerCronJob.Resolve("crnm" + Argument(0), Argument(3));
        // Arguments must number 5 to 7, and the third must be exactly "-11", the only cycle
        // accepted.
        if (args.Count is < 5 or > 7 || job == null || Argument(2) != (-11).ToString(CultureInfo.InvariantCulture))
            throw new ApiException(422, "source_cron_contract", "RegisterCron obsługuje zadania przypomnień co 10 minut z dostarczonego cron.pas.");
        // MinValue is both the fallback and the failure signal, so an unparseable date is rejected
        // below.
        var dueDate = ParseSourceDeliveryDate(Argument(1), DateTime.MinValue);
        // The fifth argument must be a flag; the sixth and seventh may be empty, but when present
        // they must also parse as flags.
        if (dueDate == DateTime.MinValue || !TryCronFlag(Argument(4), out var enabled)
            || Argument(5).Length != 0 && !TryCronFlag(Argument(5), out _)
            || Argument(6).Length != 0 && !TryCronFlag(Argument(6), out _))
            throw new ApiException(422, "source_cron_arguments", "RegisterCron wymaga poprawnego terminu i flag true albo false.");
        if (!writeAllowed) RequireWrite();
        // A setup host or a missing login is rejected before any schedule access.
        if (setupAuthorization != null || context.LoginIdentity == null || !_permissionCheck(6, "dk_cron", "0"))
            throw new ApiException(403, "source_cron_access", "Brak dostępu do harmonogramu przypomnień.");
        // The primary module access hook, when set, is told about dk_cron before the table is
        // used.
        ModuleSqlAccess.Primary?.Invoke("dk_cron");
        TransactionalTable("dk_cron");
        var columns = Columns("dk_cron");
        // Every listed column must exist, or nothing is read or written.
        if (!new[] { "id", "idu", "nazwa", "typ", "typ_cyklu", "data_zadania", "query", "zalegle", "blokada" }.All(columns.ContainsKey))
            throw new ApiException(422, "source_cron_schema", "Tabela harmonogramu nie ma pól wymaganych przez RegisterCron.");
        if (!_plannerCronLockHeld)
        {
            // The lock name comes from the database name, so sessions of one database share one
            // guard; GET_LOCK waits at most 2 seconds. The host asks for it once.
            var databaseHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(info.Database)));
            using var lockCommand = Command("SELECT GET_LOCK(@guard,2)");
            BusinessDb.AddWithValue(lockCommand.Parameters, "@guard", "planner-cron-" + databaseHash[..48]);
            // GET_LOCK returns 1 only when the lock was obtained; any other result ends the call
            // with a retryable 409.
            if (Convert.ToInt32(lockCommand.ExecuteScalarAsync(cancellationToken).GetAwaiter().GetResult(), CultureInfo.InvariantCulture) != 1)
                throw new ApiException(409, "source_cron_busy", "Inna sesja zapisuje harmonogram. Ponów zapis zadania.");
            // MySQL holds the lock for this session, so the flag stops later calls on the same
            // host from asking again.
            _plannerCronLockHeld = true;
        }
        string? jobId = null;
        var unchanged = false;
        // zalegle is 1 only when a sixth argument was given and the enabled flag is false.
        var missed = Argument(5).Length != 0 && !enabled ? 1 : 0;
        // FOR UPDATE locks matching rows for the transaction, and LIMIT 2 reads just enough to
        // detect a second row with the same name.
        using (var command = Command("SELECT id,typ,idu,`query`,typ_cyklu,zalegle FROM dk_cron WHERE nazwa=@jobName LIMIT 2 FOR UPDATE"))
        {
            BusinessDb.AddWithValue(command.Parameters, "@jobName", job.Name);
            using var reader = command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
            if (reader.ReadAsync(cancellationToken).GetAwaiter().GetResult())
            {
                jobId = Text(reader[0]);
                // An existing row is this job only with typ 10, idu 0 and a query resolving to the
                // same job; anything else, or a second row, is a name conflict.
                var ownJob = Integer(reader[1], 0) == 10 && Integer(reader[2], 0) == 0
                    && SourcePlannerCronJob.Resolve(job.Name, Text(reader[3])) == job;
                // Only the cycle and the zalegle value are compared; data_zadania plays no part in
                // deciding that the row is unchanged.
                unchanged = Integer(reader[4], 0) == -11 && Integer(reader[5], 0) == missed;
                if (!ownJob || reader.ReadAsync(cancellationToken).GetAwaiter().GetResult())
                    throw new ApiException(409, "source_cron_name_conflict", "Nazwa przypomnienia jest już zajęta przez inną pozycję harmonogramu.");
            }
        }
        // Nothing is written for an unchanged row, or when a seventh argument was given and the
        // sixth is false.
        if (jobId != null && (unchanged || Argument(6).Length != 0 && TryCronFlag(Argument(5), out var keep) && !keep))
            return PascalNil.Instance;
        // An integer data_zadania column takes Unix seconds, any other the date itself.
        object due = columns["data_zadania"].Contains("int", StringComparison.OrdinalIgnoreCase)
            ? new DateTimeOffset(dueDate).ToUnixTimeSeconds() : dueDate;
        // A new row is written with typ 10, idu 0 and the job reference as query, which is exactly
        // what the ownership check above accepts on later calls.
        if (jobId == null)
        {
            // Insertion is checked with permission code 1 against record "0", while an update is
            // checked with code 2 against the existing row's id.
            if (!_permissionCheck(1, "dk_cron", "0")) throw CronWriteDenied();
            var id = WriteParameters("INSERT INTO dk_cron(nazwa,typ,idu,typ_cyklu,zalegle,blokada,data_zadania,`query`)\nVALUES(@jobName,10,0,@cycle,@missed,0,@due,@callback)",
                ("@jobName", job.Name), ("@cycle", -11), ("@missed", missed), ("@due", due), ("@callback", job.Reference));
            // A non-positive id from WriteParameters counts as a failed write; a confirmed id is
            // recorded through RememberWrittenRecord.
            if (id <= 0) throw Failure("RegisterCron: nie potwierdzono zapisu harmonogramu.");
            RememberWrittenRecord("dk_cron", id);
        }
        else
        {
            if (!_permissionCheck(2, "dk_cron", jobId)) throw CronWriteDenied();
            // Only the cycle, zalegle and due date change; name, typ, idu and query keep the
            // values already verified.
            WriteParameters("UPDATE dk_cron SET typ_cyklu=@cycle,zalegle=@missed,data_zadania=@due WHERE id=@jobId",
                ("@cycle", -11), ("@missed", missed), ("@due", due), ("@jobId", jobId));
        }
        return PascalNil.Instance;
    }

    /// <summary>
    /// Accepts exactly "0" or "1", otherwise defers to bool.TryParse, which takes "true" or "false"
    /// in any letter case; null and other text fail.
    /// </summary>
    private static bool TryCronFlag(string? text, out bool value)
    {
        if (text == "0" || text == "1")
        {
            value = text == "1";
            return true;
        }

        return bool.TryParse(text, out value);
    }

    private static ApiException CronWriteDenied() => new(403, "source_cron_access", "Brak prawa zapisu harmonogramu przypomnień.");

    /// <summary>
    /// Optional overrides; when unset, ReadRegistryAsync uses SourceRegistryClient.Shared and
    /// creates a RegistryReads on first use, keeping it so later reads share its cache.
    /// </summary>
    internal SourceRegistryClient? Registry { get; set; }
    internal SourceRegistryReads? RegistryReads { get; set; }
    internal Func<SourceRegistryClient.Captcha, string>? RegistryCaptcha { get; set; }

    internal static PascalHostFunctionSignature RegistrySignature => new("string", 1, 1, true);

    /// <summary>
    /// Accepts exactly one string argument; the NIP is normalized through SourceNativeFieldActions,
    /// and an empty result means the text was not a valid NIP.
    /// </summary>
    private ValueTask<object?> ReadRegistryAsync(IReadOnlyList<object?> args)
    {
        if (args.Count != 1 || args[0] is not string input)
            throw new FormatException("GetCEIDG wymaga jednego tekstowego numeru NIP.");
        var nip = SourceNativeFieldActions.Value("nip", input);
        if (nip.Length == 0)
            throw new ApiException(422, "field_action_identifier", "GetCEIDG wymaga polskiego NIP-u (10 cyfr).");
        // The series comes from the program info, then the module license, then 0, and must be at
        // least 2016.
        int series = ProgramInfo!.Program?.Series ?? _moduleLicense?.Series ?? 0;
        if (series < 2016)
            throw new ApiException(422, "registry_program_series", "GetCEIDG wymaga bieżącej serii programu od 2016.");
        return ReadRegistryAsync(nip, series);
    }

    /// <summary>
    /// Reads through the action's registry cache, so a CAPTCHA answer replays the cached step.
    /// </summary>
    private async ValueTask<object?> ReadRegistryAsync(string nip, int series) =>
        await (RegistryReads ??= new()).Read(Registry ?? SourceRegistryClient.Shared, nip, series,
            RegistryCaptcha, cancellationToken);

    /// <summary>
    /// Runs only when migration is enabled and the active call site is routine fopendatabase in
    /// unit databases1, compared without regard to case; any other caller gets a Pascal diagnostic.
    /// </summary>
    private object ResetRowStatus() => DatabaseOperation(() =>
    {
        if (!OpenDatabaseMigrationEnabled || context.ActiveHostCallSite is not { } call ||
            !call.UnitName.Equals("databases1", StringComparison.OrdinalIgnoreCase) ||
            !call.Routine.Equals("fopendatabase", StringComparison.OrdinalIgnoreCase))
            throw new PascalRuntimeException(
                [new PascalDiagnostic("schema_row_status_scope",
                    "ResetRowStatus wymaga autoryzowanego zdarzenia otwierania bazy.")]);
        RequireWrite();
        // The progress callback is set to true before the work and back to false in the finally
        // block, even when normalization throws.
        RowStatusMigrationProgress?.Invoke(true);
        try { NormalizeRowStatus(); }
        finally { RowStatusMigrationProgress?.Invoke(false); }
        return PascalNil.Instance;
    });

    /// <summary>
    /// Reads the affected tables, informs the access hook, checks engines, touches each table with
    /// a LIMIT 0 select, reads the table set again and only then updates. Quoted names go in
    /// batches of 64, so 130 tables run as three commands of 64, 64 and 2 statements per pass.
    /// </summary>
    private void NormalizeRowStatus()
    {
        var tables = ReadRowStatusTables();
        foreach (string table in tables.Keys)
            ModuleSqlAccess.Primary?.Invoke(table);
        RequireTransactionalRowStatusTables(tables);
        var batches = tables.Keys.Select(Identifier).Chunk(64).ToArray();
        foreach (var batch in batches)
            RunRowStatusBatch(batch, table => $"SELECT row_status FROM {table} LIMIT 0");
        // The second read happens only when at least one table was found.
        if (batches.Length > 0)
        {
            var current = ReadRowStatusTables();
            if (tables.Keys.Any(table => !current.ContainsKey(table)))
                throw Failure("Zakres ResetRowStatus zmienił się podczas otwierania tabel. Ponów migrację.");
            // Only tables from the first read are checked again; a table that appeared in between
            // is neither checked nor updated.
            RequireTransactionalRowStatusTables(current.Where(table => tables.ContainsKey(table.Key)));
        }
        try
        {
            // NULL row_status becomes 0; rows already holding a value are left alone.
            foreach (var batch in batches)
                RunRowStatusBatch(batch, table => $"UPDATE {table} SET row_status=0 WHERE row_status IS NULL");
        }
        finally { InvalidateUserNames(); }
    }
    /// <summary>
    /// Byte-exact comparisons match schema and table names case-sensitively; only base tables in
    /// the current database with a nullable row_status column are returned. LIMIT 1001 reads one
    /// past 1000, so an oversized set is detected.
    /// </summary>
    private Dictionary<string, string> ReadRowStatusTables()
    {
        var tables = new Dictionary<string, string>(StringComparer.Ordinal);
        using var command = Command(
            "SELECT c.TABLE_NAME,t.ENGINE FROM information_schema.COLUMNS AS c\n" +
            "JOIN information_schema.TABLES AS t ON BINARY t.TABLE_SCHEMA=BINARY c.TABLE_SCHEMA\n" +
            "    AND BINARY t.TABLE_NAME=BINARY c.TABLE_NAME\n" +
            "WHERE BINARY c.TABLE_SCHEMA=BINARY @database AND c.COLUMN_NAME='row_status'\n" +
            "    AND c.IS_NULLABLE='YES' AND t.TABLE_TYPE='BASE TABLE'\n" +
            "ORDER BY BINARY c.TABLE_NAME LIMIT 1001");
        BusinessDb.AddWithValue(command.Parameters, "@database", info!.Database);
        using var reader = command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
        while (reader.ReadAsync(cancellationToken).GetAwaiter().GetResult())
            tables.Add(reader.GetString(0), reader.GetString(1));
        if (tables.Count > 1000) throw Failure("ResetRowStatus przekracza limit 1000 tabel w jednej transakcji.");
        return tables;
    }
    /// <summary>
    /// Each engine name is judged by BusinessDb.IsTransactionalTable; the first table that fails
    /// stops the migration and is named in the error.
    /// </summary>
    private static void RequireTransactionalRowStatusTables(IEnumerable<KeyValuePair<string, string>> tables)
    {
        foreach (var (table, engine) in tables)
        {
            if (!BusinessDb.IsTransactionalTable(engine))
                throw Failure("ResetRowStatus wymaga InnoDB. Tabela: " + Identifier(table) + ".");
        }
    }

    /// <summary>
    /// The statements of one batch are joined with ';' and sent as a single command.
    /// </summary>
    private void RunRowStatusBatch(IEnumerable<string> tables, Func<string, string> statement)
    {
        using var command = Command(string.Join(';', tables.Select(statement)));
        command.ExecuteNonQueryAsync(cancellationToken).GetAwaiter().GetResult();
    }

    /// <summary>Reads source selected table/column fields through quoted identifiers and a
    /// transaction-owned connection.</summary>
    internal string SelectedValues(string table, IReadOnlyList<string> ids, string field)
    {
        // An empty selection returns an empty string before any validation, and an empty field
        // name means id.
        if (ids.Count == 0) return "";
        if (field.Length == 0) field = "id";
        if (!FormCatalog.ValidIdentifier(table)) throw Failure("GetSelectedID: niepoprawna nazwa tabeli źródłowej.");
        if (!FormCatalog.ValidIdentifier(field)) throw Failure("GetSelectedID: niepoprawna nazwa kolumny.");
        // NumberStyles.None rejects signs, spaces and separators, so every id is plain digits;
        // that is what allows the ids to be placed directly into the IN list below.
        if (ids.Any(id => !long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long selected) || selected <= 0))
            throw Failure("GetSelectedID: zaznaczenie zawiera niepoprawny identyfikator rekordu.");
        // Asking for id needs no query; the selection is returned joined with ';' in its given
        // order.
        if (field.Equals("id", StringComparison.OrdinalIgnoreCase)) return string.Join(';', ids);
        if (!Columns(table).ContainsKey(field)) field = "id"; // source: falls back to id when the column is missing
        if (field.Equals("id", StringComparison.OrdinalIgnoreCase)) return string.Join(';', ids);
        // The 500 limit matches the row limit passed to Query.
        if (ids.Count > 500) throw Failure("GetSelectedID dla innego pola wymaga wyboru do 500 rekordów.");
        PascalTableObject dataset = Query("SELECT id," + Identifier(field) + " AS selected_value FROM " +
            Identifier(table) + " WHERE id IN (" + string.Join(',', ids) + ")", 500, 0);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            while (!dataset.End)
            {
                values[dataset.Cell(0)] = dataset.Cell(1);
                dataset.InvokeMember("Next");
            }
        }
        finally { dataset.InvokeMember("Free"); }
        // Output follows the order of the selection and skips ids that had no row; for example ids
        // 7;3;9 with rows 3→A and 7→B give "B;A".
        return string.Join(';', ids.Where(values.ContainsKey).Select(id => values[id]));
    }

    private SetupDatabaseAuthorization? SetupAuthorization => setupAuthorization;

    /// <summary>
    /// Takes the authorization of another host only when both exist and profile, user and record
    /// all match, then clears the identity check, company row and variable map so they are read
    /// again under it.
    /// </summary>
    internal void RebindSetupAuthorization(PascalDatabaseHost next)
    {
        var authorization = next.SetupAuthorization;
        if (setupAuthorization is null || authorization is null ||
            setupAuthorization.Profile != authorization.Profile || setupAuthorization.UserId != authorization.UserId ||
            setupAuthorization.RecordId != authorization.RecordId)
            throw new ApiException(409, "setup_form_scope", "Zmienił się zakres konfiguracji formularza.");
        setupAuthorization = authorization;
        _setupIdentityChecked = false;
        _setupCompany = null;
        _setupVariables = null;
    }

    /// <summary>Database operations exposed only to setup_firma/setup_ceidg source forms.</summary>
    public IPascalHostObject SetupObject => new SetupDatabaseObject(this);

    /// <summary>
    /// Writes one company option under the company setup profile; the options cache is cleared
    /// first so later reads fetch the new value.
    /// </summary>
    public string SetSetupOptions(string name, string value) => DatabaseOperation(() =>
    {
        RequireSetup("company", true);
        ValidateSetupOption(name, value);
        _optionsCache.Clear();
        var columns = Columns("dk_configs");
        // The id, nazwa and wartosc columns must all exist before any write.
        if (!columns.ContainsKey("id") || !columns.ContainsKey("nazwa") || !columns.ContainsKey("wartosc"))
            throw SetupFailure("Brakuje źródłowych pól ustawień firmy.");
        TransactionalTable("dk_configs");
        bool exists;
        // FOR UPDATE locks an existing row for the name, which decides between UPDATE and INSERT.
        using (var existing = Command("SELECT id FROM `dk_configs` WHERE nazwa=@name FOR UPDATE"))
        {
            BusinessDb.AddWithValue(existing.Parameters, "@name", name);
            using var reader = existing.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
            exists = reader.ReadAsync(cancellationToken).GetAwaiter().GetResult();
        }

        var modified = context.LocalNow();
        // modyf_time is written, with the context's local time, only when that column exists.
        bool persistModified = columns.ContainsKey("modyf_time");
        var sql = exists
            ? "UPDATE `dk_configs` SET `wartosc`=@value" + (persistModified ? ",`modyf_time`=@stamp" : "") + " WHERE `nazwa`=@name"
            : "INSERT INTO `dk_configs` (`id`,`wartosc`,`nazwa`" + (persistModified ? ",`modyf_time`" : "") +
                ") VALUES (NULL,@value,@name" + (persistModified ? ",@stamp" : "") + ")";
        var parameters = new List<(string Name, object Value)>
        {
            ("@name", name),
            ("@value", value),
        };
        if (persistModified)
            parameters.Add(("@stamp", modified));
        WriteParameters(sql, parameters.ToArray());
        return value;
    });

    public static void ValidateSetupOption(string name, string value)
    {
        // Only the two working-hour options fh_gp_od and fh_gp_do are accepted, with values up to
        // 1000 characters and no NUL character.
        if ((name != "fh_gp_od" && name != "fh_gp_do") || value.Length > 1000 || value.Contains('\0'))
            throw SetupFailure("Ustawienie nie należy do źródłowych godzin pracy firmy.");
    }

    /// <summary>
    /// Reads company row 1 into a map keyed without regard to case, replacing the cached map and
    /// marking the refresh in the host values.
    /// </summary>
    public void RefreshSetupCompanyInfo() => this.DatabaseOperation(() =>
    {
        RequireSetup("company", false);
        using var command = Command("SELECT * FROM `dk_company` WHERE `id`=1");
        using var reader = command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
        if (!reader.ReadAsync(cancellationToken).GetAwaiter().GetResult()) throw SetupFailure("Brakuje źródłowego rekordu firmy 1.");
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < reader.FieldCount; index++)
        {
            string column = reader.GetName(index);
            object raw = reader.GetValue(index);
            // Logo and letterhead bytes become two entries, the HTML under the column name and the
            // source under name plus _src; a NotSupportedException from preparing them becomes a
            // setup failure.
            if (raw is byte[] bytes && column is "logo" or "papier_firmowy")
            {
                try
                {
                    var image = LegacyCompanyPrintImages.Prepare(column, bytes);
                    values[column] = image.Html;
                    values[column + "_src"] = image.Source;
                }
                catch (NotSupportedException error) { throw SetupFailure(error.Message); }
                continue;
            }
            // Non-empty binary data in any other column is rejected, while an empty array becomes
            // an empty string below.
            if (raw is byte[] unexpected && unexpected.Length > 0)
                throw SetupFailure("Binarne pole firmy wymaga właściwego adaptera: " + column);
            // The field type decides how NULL is shown: for example a NULL int column reads as
            // "0", and other values are trimmed text.
            bool numeric = reader.GetFieldType(index) is var type && (type == typeof(byte) || type == typeof(sbyte) ||
                type == typeof(short) || type == typeof(ushort) || type == typeof(int) || type == typeof(uint) ||
                type == typeof(long) || type == typeof(ulong) || type == typeof(decimal) || type == typeof(float) || type == typeof(double));
            values[column] = raw is byte[] ? "" : raw is DBNull && numeric ? "0" : Text(raw).Trim();
        }
        // A second row for id 1 is reported as an ambiguous company record.
        if (reader.ReadAsync(cancellationToken).GetAwaiter().GetResult()) throw SetupFailure("Niejednoznaczny rekord firmy.");
        _setupCompany = values;
        context.HostValues["setup:companyRefresh"] = "true";
        return true;
    });

    /// <summary>setup_firma self.ql.fieldbyname(name).AsString after the last refresh.</summary>
    public string GetSetupCompanyInfo(string name)
    {
        RequireSetup("company", false);
        if (_setupCompany is null) RefreshSetupCompanyInfo();
        return _setupCompany!.GetValueOrDefault(name, "");
    }

    /// <summary>setup_ceidg: reloads the source dk_variables rows into the in-memory map.</summary>
    public void LoadSetupVariables() => this.DatabaseOperation(() =>
    {
        RequireSetup("ceidg", false);
        ReloadVariables();
        context.HostValues["setup:variablesReload"] = "true";
        return true;
    });

    /// <summary>Refreshes the company or variable cache of a form bound to dk_company or
    /// dk_variables, choosing the setup or the record reload by the setup profile.</summary>
    internal void RefreshNoModalCaches()
    {
        if (context.TableName.Equals("dk_company", StringComparison.OrdinalIgnoreCase) &&
            setupAuthorization?.Profile == "company")
            RefreshSetupCompanyInfo();
        if (context.TableName.Equals("dk_variables", StringComparison.OrdinalIgnoreCase))
        {
            if (setupAuthorization?.Profile == "ceidg") LoadSetupVariables();
            else LoadRecordVariables();
        }
    }

    /// <summary>Reloads the dk_variables rows into the in-memory map for a non-setup form.</summary>
    public void LoadRecordVariables() => this.DatabaseOperation(() =>
    {
        // Refuses under any setup authorization, and runs Check on the variables query first when
        // the table exists.
        if (setupAuthorization is not null) throw SetupFailure("Ustawienia wymagają własnego adaptera przeładowania.");
        if (TableExists("dk_variables")) Check("SELECT nazwa,wartosc FROM `dk_variables`", false);
        ReloadVariables();
        return true;
    });

    /// <summary>
    /// With a transaction that has a shared variable cache, reading goes through that cache.
    /// Otherwise the previous map, or the context variables, or an empty map, is copied and table
    /// rows are laid over it, so keys missing from the table keep their earlier values.
    /// </summary>
    private void ReloadVariables()
    {
        if (transaction is not null && SourceVariableCache.TryGet(info!, transaction, out var cache))
        {
            _setupVariables = cache.Read(transaction, ReadVariableRows, refreshCurrent: true);
            context.RefreshDatabaseVariables(_setupVariables);
            return;
        }
        var fallback = _setupVariables is null
            ? new Dictionary<string, string>(context.Variables ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(_setupVariables, StringComparer.OrdinalIgnoreCase);
        foreach (var row in ReadVariableRows()) fallback[row.Key] = row.Value;
        _setupVariables = fallback;
        context.RefreshDatabaseVariables(fallback);
    }

    /// <summary>
    /// A missing table gives an empty map. Keys are matched without regard to case, so a later row
    /// overwrites an earlier one that differs only in case.
    /// </summary>
    private Dictionary<string, string> ReadVariableRows()
    {
        var rows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!TableExists("dk_variables")) return rows;
        Check("SELECT nazwa,wartosc FROM `dk_variables`", false);
        using var command = Command("SELECT nazwa,wartosc FROM `dk_variables`");
        using var reader = command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
        var memory = 0L;
        var count = 0;
        while (reader.ReadAsync(cancellationToken).GetAwaiter().GetResult())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // At most 10,000 rows and 16,000,000 characters of combined key and value length are
            // accepted.
            if (++count > 10_000) throw SetupFailure("Cache zmiennych przekracza limit obsługiwanej konfiguracji.");
            string key = Text(reader.GetValue(0));
            string value = Text(reader.GetValue(1));
            memory += key.Length + (long)value.Length;
            if (memory > 16_000_000) throw SetupFailure("Cache zmiennych przekracza limit pamięci.");
            rows[key] = value;
        }
        return rows;
    }

    /// <summary>Maps the fixed SQL statements the CEIDG setup form may run to their action;
    /// any other statement is rejected.</summary>
    public static string ClassifySetupSql(string sql) => sql.Trim() switch
    {
        "UPDATE dk_variables SET wartosc='true' WHERE wartosc like 'tak'" => "normalize-tak",
        "UPDATE dk_variables SET wartosc='false' WHERE wartosc like 'nie'" => "normalize-nie",
        "delete FROM dk_updates WHERE nazwa like '%aktualizuj_z_ceidg_wydruk%'" => "invalidate-ceidg",
        "delete FROM dk_updates WHERE nazwa like '%dk_variables%'" => "invalidate-variables",
        _ => throw SetupFailure("Polecenie SQL nie należy do źródłowego zapisu ustawienia CEIDG.")
    };

    /// <summary>
    /// Runs one of the fixed CEIDG statements under the ceidg setup profile; the two invalidate
    /// actions go straight to Execute.
    /// </summary>
    private long ExecuteSetupSql(string sql) => DatabaseOperation(() =>
    {
        RequireSetup("ceidg", true);
        string action = ClassifySetupSql(sql);
        if (action.StartsWith("normalize-", StringComparison.Ordinal))
        {
            TransactionalTable("dk_variables");
            // Normalization requires a Serializable transaction, and the FOR UPDATE read then
            // locks every dk_variables row before the UPDATE runs.
            if (transaction!.IsolationLevel != IsolationLevel.Serializable)
                throw SetupFailure("Źródłowe porządkowanie zmiennych wymaga transakcji Serializable.");
            using var guard = Command("SELECT id,nazwa,wartosc LIKE @nativeValue AS native_match FROM `dk_variables` FOR UPDATE");
            BusinessDb.AddWithValue(guard.Parameters, "@nativeValue", action == "normalize-tak" ? "tak" : "nie");
            using var reader = guard.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
            int rowsRead = 0;
            while (reader.ReadAsync(cancellationToken).GetAwaiter().GetResult())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (++rowsRead > 10_000) throw SetupFailure("Zakres zmiennych przekracza limit konfiguracji.");
                // Only the current record, named SetupCeidgVariable, may match tak or nie. For
                // example, with record id 5 a second matching row id 8 stops the statement before
                // it runs.
                if (!reader.IsDBNull(2) && Convert.ToBoolean(reader.GetValue(2), CultureInfo.InvariantCulture) &&
                    (Text(reader.GetValue(0)) != context.RecordId || Text(reader.GetValue(1)) != SetupCeidgVariable))
                    throw SetupFailure("Źródłowe porządkowanie tak/nie obejmowałoby inną zmienną; zapis cofnięto.");
            }
        }
        return Execute(sql);
    });
}
