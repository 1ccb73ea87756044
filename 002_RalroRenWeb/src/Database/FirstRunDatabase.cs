using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using RalroRen.Web.Database.Providers;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Forms;
using RalroRen.Web.Programs;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Database;

/// <summary>
/// Holds only the collaborators passed to the constructor; the connection and its state come from
/// the shared DatabaseSession on every call.
/// </summary>
public sealed class FirstRunDatabase {
    private readonly XmlSchemaPlanner planner;
    private readonly DatabaseSession database;
    private readonly IConfiguration configuration;
    private readonly FormCatalog catalog;
    /// <summary>
    /// When this is null or not enabled, Prepare uses the full StarterModules list and
    /// FirstRunSourceDefaults.Load instead of LoadSelected.
    /// </summary>
    private readonly ProgramSelection? programs;

    /// <summary>
    /// Yields 1 only when the account holds VIEW DEFINITION on the current database and no user
    /// object exists other than types IT and S. Without that permission the result is 0, so a
    /// database that cannot be inspected reads as non-empty.
    /// </summary>
    internal const string SqlServerEmpty =
        "SELECT CASE WHEN HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','VIEW DEFINITION')=1\n" +
        "    AND NOT EXISTS (SELECT 1 FROM sys.objects WHERE is_ms_shipped=0 AND type NOT IN ('IT','S'))\n" +
        "    THEN 1 ELSE 0 END";

    public FirstRunDatabase(
        XmlSchemaPlanner planner,
        DatabaseSession database,
        IConfiguration configuration,
        FormCatalog catalog,
        ProgramSelection? programs = null) {
        this.planner = planner;
        this.database = database;
        this.configuration = configuration;
        this.catalog = catalog;
        this.programs = programs;
    }

    /// <summary>
    /// Fills the invoice dictionaries, but only tables with no physical rows. The target is checked
    /// here against the status connection and again inside the callback against the info the
    /// operation supplies, so the connection actually used is the one confirmed.
    /// </summary>
    public async Task<InvoiceDictionariesPreparationResult> PrepareInvoiceDictionariesAsync(
        CancellationToken cancellationToken) {
        DatabaseStatus status = await database.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // A session with no connection stops with 409 before any authentication or XML check.
        ConnectionInfo current = status.Connection ?? throw new ApiException(409, "not_connected", "Najpierw połącz się z prywatną bazą programu.");
        RequirePrivateInvoiceTarget(current);
        if (status.ApplicationSession is not { Authenticated: true }) {
            throw new ApiException(401, "tools_login_required", "Zaloguj się jako Administrator aplikacji, aby przygotować słowniki faktury.");
        }

        string administrationConnectionId = DatabaseSession.AdministrationConnectionId(current);
        // Only 00_system and 04_faktury are loaded. An error-severity issue in either one stops
        // the call with 422 before the administration operation starts.
        SchemaDefinition[] definitions = [planner.Load("00_system"), planner.Load("04_faktury")];
        if (definitions.Any(definition => definition.Issues.Any(issue => issue.Severity == "error"))) {
            throw new ApiException(422, "first_run_xml", "Źródłowe XML słowników mają konflikt. Nie zmieniono danych.");
        }

        // Source rows come from FirstRunSourceDefaults.Load whatever program is selected, and they
        // are built before any connection work.
        IReadOnlyList<FirstRunSourceRow> rows = FirstRunSourceDefaults.Load(catalog, definitions);
        return await database.AdministrationOperationAsync(
            configuration,
            administrationConnectionId,
            changesLog: false,
            async (connection, info, token) => {
                RequirePrivateInvoiceTarget(info);
                // The locking reads below run under Serializable isolation. Disposing in the
                // finally block covers every exit, including the throws inside the loop, and the
                // commit is reached only after every table has been decided and inserted.
                DbTransaction transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, token).ConfigureAwait(false);
                try {
                    // Existing prefixes must validate on this SQL session; otherwise partial schema
                    // could be mistaken for an empty dictionary and filled without every source column.
                    var snapshot = await SchemaCoordinator.SnapshotAsync(connection, transaction, info.Database, token).ConfigureAwait(false);
                    FirstRunSourceDefaults.ValidateExistingSchema(rows, definitions, snapshot);

                    var prepared = new List<FirstRunSourceRow>();
                    var results = new List<InvoiceDictionaryPreparation>();
                    // Each table is decided as a whole. For example, a group of three source rows
                    // for an empty table adds (table, 3, 0), while the same group for a table
                    // holding any row adds (table, 0, 3).
                    foreach (var group in rows.GroupBy(row => row.Table, StringComparer.Ordinal)) {
                        // One locked metadata read decides the whole table; source prefixes and engine
                        // are re-read in this transaction before any data INSERT.
                        await using var metadata = DatabaseSession.Command(connection, transaction, """
                            SELECT ENGINE,AUTO_INCREMENT FROM INFORMATION_SCHEMA.TABLES
                            WHERE BINARY TABLE_SCHEMA=BINARY @db AND BINARY TABLE_NAME=BINARY @table AND TABLE_TYPE='BASE TABLE'
                            """);
                        // Holds the table's AUTO_INCREMENT as an invariant string, or null when
                        // the server reports NULL; only dk_company reads it.
                        string? nextIdentity;
                        metadata.Parameters.AddWithValue("@db", info.Database);
                        metadata.Parameters.AddWithValue("@table", group.Key);
                        await using (var reader = await metadata.ExecuteReaderAsync(token).ConfigureAwait(false)) {
                            // The table is rejected when there is no metadata row, the engine is
                            // NULL, or BusinessDb does not treat the engine as transactional. The
                            // BINARY comparisons mean a name that differs only in letter case does
                            // not match.
                            if (!await reader.ReadAsync(token).ConfigureAwait(false) || reader.IsDBNull(0) ||
                                !BusinessDb.IsTransactionalTable(reader.GetString(0))) {
                                throw FirstRunSourceDefaults.ExistingSchemaRejected(group.Key);
                            }

                            nextIdentity = reader.IsDBNull(1)
                                ? null
                                : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
                            // Exactly one metadata row is required; a second row also rejects the
                            // table.
                            if (await reader.ReadAsync(token).ConfigureAwait(false)) {
                                throw FirstRunSourceDefaults.ExistingSchemaRejected(group.Key);
                            }
                        }

                        // Any physical row, including invalid or deactivated rows, means the table was
                        // opened before and must not be augmented or repaired by this button.
                        await using var observed = DatabaseSession.Command(connection, transaction,
                            $"SELECT `id` FROM `{group.Key}` ORDER BY `id` LIMIT 1 FOR UPDATE");
                        // ExecuteScalarAsync gives null when the SELECT finds no row, so a
                        // non-null result means at least one row exists and the whole group is
                        // skipped.
                        bool exists = await observed.ExecuteScalarAsync(token).ConfigureAwait(false) is not null;
                        if (exists) {
                            results.Add(new InvoiceDictionaryPreparation(group.Key, 0, group.Count()));
                            continue;
                        }
                        // An empty dk_company is filled only while its counter is exactly "1". A
                        // table emptied after rows 1 to 3 would report "4", and a NULL counter is
                        // also refused. Either way the 409 aborts the whole call before any
                        // insert.
                        if (group.Key == "dk_company" && nextIdentity != "1") {
                            throw new ApiException(409, "invoice_dictionary_company_identity",
                                "Pusty słownik firmy ma historię numeracji. Nie utworzono innej firmy ani nie zmieniono licznika; sprawdź dane firmy.");
                        }
                        prepared.AddRange(group);
                        results.Add(new InvoiceDictionaryPreparation(group.Key, group.Count(), 0));
                    }

                    // Inserts run only after every group has passed. A rejection in any later
                    // table therefore leaves every table unchanged.
                    await FirstRunSourceDefaults.InsertAsync(connection, transaction, prepared, token).ConfigureAwait(false);
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    // created counts the source rows written to tables that were filled, and
                    // skipped counts the source rows of tables left as they were.
                    int created = results.Sum(result => result.CreatedRows);
                    int skipped = results.Sum(result => result.SkippedSourceRows);
                    return new InvoiceDictionariesPreparationResult(
                        info.Database,
                        created,
                        skipped,
                        results.AsReadOnly(),
                        [
                            "Uzupełniono wyłącznie całkowicie puste słowniki dokładnymi wartościami źródłowego XML. Istniejące słowniki pominięto w całości.",
                            "Dane firmy, NIP i rachunek bankowy uzupełnij przed pracą. Nie zmieniono istniejącej numeracji ani ustawień integracji.",
                        ]);
                } finally {
                    await transaction.DisposeAsync().ConfigureAwait(false);
                }
            },
            cancellationToken).ConfigureAwait(false);
    }

    private void RequirePrivateInvoiceTarget(ConnectionInfo info) {
        if (info.Host != "127.0.0.1" ||
            info.Port != configuration.GetValue("EmbeddedDatabasePort", 3377) ||
            !database.IsCreatedLocalTarget(info.Host, info.Port, info.Database, info.Username)) {
            throw new ApiException(403, "first_run_private_database",
                "Przygotowanie słowników wymaga aktualnej prywatnej bazy serwera programu.");
        }
    }

    /// <summary>
    /// Runs first-run creation through DatabaseSession.MutateAsync. It repeats the private-target
    /// test inline with its own message, and only then opens progress tracking and builds the
    /// prepared set.
    /// </summary>
    public Task<FirstRunResult> InitializeAsync(CancellationToken ct, string? progressId = null) =>
        database.MutateAsync(configuration, async (c, _, info, token) => {
            if (info.Host != "127.0.0.1" ||
                info.Port != configuration.GetValue("EmbeddedDatabasePort", 3377) ||
                !database.IsCreatedLocalTarget(info.Host, info.Port, info.Database, info.Username)) {
                throw new ApiException(403, "first_run_private_database",
                    "Pierwsze uruchomienie wymaga prywatnego serwera programu.");
            }
            // The progress scope is disposed on every exit, but Complete is reached only when
            // InitializePreparedDatabaseAsync returns normally.
            using var progress = database.BeginPreparation(progressId, login: false);
            var prepared = Prepare(planner, catalog, programs);
            var result = await database.InitializePreparedDatabaseAsync(prepared, c, info, progress, token).ConfigureAwait(false);
            progress.Complete();
            return result;
        }, false, ct);

    /// <summary>
    /// Carries the ordered module definitions and the default rows from Prepare to the
    /// initialisation step.
    /// </summary>
    internal sealed record Prepared(
        IReadOnlyList<SchemaDefinition> Definitions,
        IReadOnlyList<FirstRunSourceRow> Defaults);

    /// <summary>
    /// Builds the module set and default rows without touching a connection, so XML or selection
    /// problems fail before any database change.
    /// </summary>
    internal static Prepared Prepare(
        XmlSchemaPlanner planner,
        FormCatalog catalog,
        ProgramSelection? programs) {
        programs?.RequireSelected();
        // Filtering StarterModules keeps its order. A program that contains only 03_magazyn and
        // 04_faktury would keep exactly those two modules in that order, then fail the 00_system
        // test below with 422.
        string[] modules = programs?.Enabled == true
            ? StarterModules.Where(programs.ContainsModule).ToArray()
            : StarterModules;
        if (!modules.Contains("00_system", StringComparer.Ordinal)) {
            throw new ApiException(422, "first_run_system_missing", "Wybrany program nie definiuje modułu systemowego potrzebnego do pierwszego logowania.");
        }
        // The with expression sets CompleteNewTables on each loaded definition before the error
        // check.
        var definitions = modules.Select(module => planner.Load(module) with { CompleteNewTables = true }).ToArray();
        if (definitions.Any(d => d.Issues.Any(i => i.Severity == "error"))) {
            throw new ApiException(422, "first_run_xml", "Zestaw startowych XML zawiera konflikt. Sprawdź katalog modułów.");
        }
        var defaults = programs?.Enabled == true
            ? FirstRunSourceDefaults.LoadSelected(catalog, definitions)
            : FirstRunSourceDefaults.Load(catalog, definitions);
        return new Prepared(definitions, defaults);
    }

    /// <summary>
    /// Builds the starter program in an empty database: each starter module's tables and views
    /// from its XML, then the dictionaries' starting rows and the first Administrator (id 1, role 0,
    /// empty password). A database that holds anything is refused before the first statement, and
    /// authorize runs before every write.
    /// </summary>
    internal static async Task<FirstRunResult> InitializeEmptyAsync(Prepared prepared, DbConnection connection,
        ConnectionInfo info, Func<CancellationToken, Task> authorize, CancellationToken ct,
        Action<DatabasePreparationStep> progress) {
        // The emptiness check runs before the first statement. It passes no transaction, so it
        // sees the database as the connection does at that moment.
        if (!await IsEmptyAsync(connection, info.Database, ct)) {
            throw new ApiException(409, "first_run_not_empty", "Baza nie jest pusta. Pierwsze uruchomienie przygotowuje wyłącznie pustą bazę.");
        }
        var modules = new List<FirstRunModuleResult>();
        // The extra step stands for defaults and the administrator. With all eleven starter
        // modules, total is 12: structure steps report 0 to 10, defaults reports 11, and completed
        // reports 12 of 12.
        var total = prepared.Definitions.Count + 1;
        for (var index = 0; index < prepared.Definitions.Count; index++) {
            var definition = prepared.Definitions[index];
            progress(new DatabasePreparationStep("structure", index, total, definition.Module));
            // Each module is planned against the structure the modules before it created.
            var snapshot = await SchemaCoordinator.SnapshotAsync(connection, null, info.Database, ct);
            // A plan with any error-severity issue stops the run. Modules already applied keep the
            // structure they created.
            var plan = XmlSchemaPlanner.BuildPlan(definition, snapshot, info.Database);
            if (plan.Issues.Any(issue => issue.Severity == "error")) {
                throw new ApiException(422, "first_run_xml", "Zestaw startowych XML zawiera konflikt. Sprawdź katalog modułów.");
            }
            foreach (var change in plan.Changes) {
                // authorize runs before every DDL statement, so a session that loses its rights
                // stops at the next change. Each statement gets a 120-second timeout.
                await authorize(ct);
                await using var command = SqlServerSchemaDdl.ChangeCommand(connection, change);
                command.CommandTimeout = 120;
                await command.ExecuteNonQueryAsync(ct);
            }
            modules.Add(new FirstRunModuleResult(definition.Module, plan.Changes.Count, plan.Issues));
        }
        progress(new DatabasePreparationStep("defaults", prepared.Definitions.Count, total));
        await authorize(ct);
        // Only the default rows and the administrator share this transaction; the structure
        // created above is not undone when an insert fails.
        await using var transaction = await connection.BeginTransactionAsync(ct);
        foreach (var row in prepared.Defaults) {
            // Source values are strings; they are boxed to object so defaults and the
            // administrator row share one insert routine.
            await InsertAsync(row.Table, row.Values.ToDictionary(pair => pair.Key, pair => (object)pair.Value));
        }
        // Columns are read inside the transaction after the defaults. The set ignores letter case,
        // so an imie or ID column matches whatever case the schema uses.
        var users = await UserColumnsAsync();
        // The first account is id 1, login Administrator, an empty password and status 0. imie is
        // set only when the system module created that column.
        var administrator = new Dictionary<string, object> { ["id"] = 1, ["login"] = "Administrator", ["haslo"] = "", ["status"] = 0 };
        if (users.Contains("imie")) administrator["imie"] = "Administrator";
        // The filter drops any key the table lacks. UserColumnsAsync has already guaranteed that
        // id, login, haslo and status are present.
        await InsertAsync("dk_users", administrator.Where(pair => users.Contains(pair.Key)).ToDictionary());
        await transaction.CommitAsync(ct);
        progress(new DatabasePreparationStep("completed", total, total));
        return new FirstRunResult(info.Database, modules, "Administrator", null, []);

        // Builds one INSERT whose parameters follow the key order. Keys id and login, for example,
        // become the Identifier-quoted columns id,login with VALUES (@v0,@v1), and each value is
        // bound through BusinessDb.AddWithValue.
        async Task InsertAsync(string table, IReadOnlyDictionary<string, object> values) {
            var names = values.Keys.ToArray();
            await using var insert = DatabaseSession.Command(connection, transaction,
                $"INSERT INTO {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(table)} " +
                $"({string.Join(',', names.Select(DatabaseSession.Identifier))}) VALUES ({string.Join(',', names.Select((_, i) => "@v" + i))})");
            for (var i = 0; i < names.Length; i++) BusinessDb.AddWithValue(insert.Parameters, "@v" + i, values[names[i]]);
            await insert.ExecuteNonQueryAsync(ct);
        }

        // Returns every column name of dk_users in the target schema, or throws 422 when any of
        // the four sign-in columns is missing.
        async Task<HashSet<string>> UserColumnsAsync() {
            await using var columns = DatabaseSession.Command(connection, transaction,
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_users'");
            BusinessDb.AddWithValue(columns.Parameters, "@db", info.Database);
            await using var reader = await columns.ExecuteReaderAsync(ct);
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync(ct)) result.Add(reader.GetString(0));
            // The first sign-in needs the login, password and group columns of dk_users.
            if (!new[] { "id", "login", "haslo", "status" }.All(result.Contains)) {
                throw new ApiException(422, "first_run_system_missing", "Moduł systemowy nie utworzył tabeli dk_users z polami logowania.");
            }
            return result;
        }
    }

    /// <summary>
    /// Returns true only when the probe finds nothing. An ODBC connection is judged by
    /// SqlServerEmpty, and any other connection by a count of tables, routines and events in the
    /// named schema.
    /// </summary>
    internal static async Task<bool> IsEmptyAsync(
        DbConnection c, string name, CancellationToken ct, DbTransaction? tx = null) {
        // A wrong account or hostile dump can expose companion database objects with no
        // transactional table. Treat metadata we cannot inspect as unsafe non-empty data.
        if (c is System.Data.Odbc.OdbcConnection) {
            await using var probe = c.CreateCommand();
            probe.Transaction = tx;
            probe.CommandText = SqlServerEmpty;
            // SqlServerEmpty returns 1 for an empty, inspectable database, so any other value
            // counts as not empty.
            return Convert.ToInt32(await probe.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) == 1;
        } else {
            await using var objects = DatabaseSession.Command(c, null, """
                SELECT (SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db)
                     + (SELECT COUNT(*) FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA=@db)
                     + (SELECT COUNT(*) FROM INFORMATION_SCHEMA.EVENTS WHERE EVENT_SCHEMA=@db)
                """);
            objects.Parameters.AddWithValue("@db", name);
            // Views are listed in INFORMATION_SCHEMA.TABLES, so a single view, routine or event
            // makes the sum non-zero.
            return Convert.ToInt64(await objects.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) == 0;
        }
    }

    /// <summary>
    /// Ensures that dk_variables holds the single setup option loaded from the catalog. An existing
    /// entry is reused only when it is unambiguous; otherwise the call stops with 422 and nothing
    /// is written.
    /// </summary>
    public async Task<InvoiceSetupPreparationResult> PrepareInvoiceSetupAsync(
        CancellationToken cancellationToken) {
        DatabaseStatus status = await database.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        ConnectionInfo current = status.Connection ?? throw new ApiException(409, "not_connected", "Najpierw połącz się z prywatną bazą programu.");
        RequirePrivateInvoiceTarget(current);
        if (status.ApplicationSession is not { Authenticated: true }) {
            throw new ApiException(401, "tools_login_required", "Zaloguj się jako Administrator, aby przygotować opcję CEIDG.");
        }

        var variable = FirstRunSetupVariableSource.Load(catalog);
        var definition = planner.Load("00_system");
        if (definition.Issues.Any(issue => issue.Severity == "error")) {
            throw new ApiException(422, "invoice_setup_schema", "Źródłowy XML konfiguracji ma konflikt.");
        }

        return await database.AdministrationOperationAsync(
            configuration,
            DatabaseSession.AdministrationConnectionId(current),
            changesLog: false,
            async (connection, info, token) => {
                RequirePrivateInvoiceTarget(info);
                DbTransaction transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, token).ConfigureAwait(false);
                try {
                    var snapshot = await SchemaCoordinator.SnapshotAsync(connection, transaction, info.Database, token).ConfigureAwait(false);
                    // The two rows carry no values and only name the tables that must match the
                    // 00_system definition before anything is read or written.
                    FirstRunSourceDefaults.ValidateExistingSchema(
                        [new FirstRunSourceRow("dk_variables", new Dictionary<string, string>()),
                            new FirstRunSourceRow("dk_company", new Dictionary<string, string>())],
                        [definition],
                        snapshot);
                    await using var engine = DatabaseSession.Command(connection, transaction,
                        "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE BINARY TABLE_SCHEMA=BINARY @db AND BINARY TABLE_NAME=BINARY 'dk_variables' AND TABLE_TYPE='BASE TABLE'");
                    engine.Parameters.AddWithValue("@db", info.Database);
                    if (!BusinessDb.IsTransactionalTable(Convert.ToString(await engine.ExecuteScalarAsync(token).ConfigureAwait(false), CultureInfo.InvariantCulture))) {
                        throw new ApiException(422, "invoice_setup_schema", "Opcja CEIDG wymaga źródłowej tabeli InnoDB.");
                    }

                    // Row id 1 of dk_company must exist. It is locked for the rest of the
                    // transaction, and without it the call stops with 422.
                    await using (var company = DatabaseSession.Command(connection, transaction,
                        "SELECT id FROM `dk_company` WHERE id=1 FOR UPDATE")) {
                        if (Convert.ToString(await company.ExecuteScalarAsync(token).ConfigureAwait(false), CultureInfo.InvariantCulture) != "1") {
                            throw new ApiException(422, "invoice_setup_company", "Najpierw przygotuj źródłowy rekord firmy 1.");
                        }
                    }

                    // id stays null when no entry with the option's name exists, and that null
                    // later selects the insert branch.
                    string? id = null;
                    await using (var existing = DatabaseSession.Command(connection, transaction,
                        "SELECT id,nazwa,wartosc,row_status FROM `dk_variables` WHERE nazwa=@name FOR UPDATE")) {
                        existing.Parameters.AddWithValue("@name", variable.Name);
                        await using var reader = await existing.ExecuteReaderAsync(token).ConfigureAwait(false);
                        if (await reader.ReadAsync(token).ConfigureAwait(false)) {
                            id = PascalDatabaseHost.Text(reader.GetValue(0));
                            // The entry is accepted only when the name matches exactly and the
                            // value is true, false, tak or nie. row_status must be NULL or "0",
                            // and id must be a positive number with no sign or spaces. For
                            // example, id "12" with value "tak" and a NULL status returns "12"
                            // with created false.
                            bool exact = PascalDatabaseHost.Text(reader.GetValue(1)) == variable.Name &&
                                         PascalDatabaseHost.Text(reader.GetValue(2)) is ("true" or "false" or "tak" or "nie") &&
                                         (reader.IsDBNull(3) || PascalDatabaseHost.Text(reader.GetValue(3)) == "0")
                                         && long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long setupId)
                                         && setupId > 0;
                            // A second matching row is refused the same way as a non-exact one, so
                            // the option stays unambiguous.
                            if (!exact || await reader.ReadAsync(token).ConfigureAwait(false)) {
                                throw new ApiException(422, "invoice_setup_variable", "Istniejący wpis CEIDG nie jest jednoznaczną aktywną opcją tak/nie. Nie zmieniono go.");
                            }
                        }
                    }
                    bool created = id is null;
                    if (created) {
                        await using var insert = DatabaseSession.Command(connection, transaction,
                            "INSERT INTO `dk_variables` (`nazwa`,`opis`,`wartosc`,`modyf_time`,`modul`) VALUES (@name,@description,@value,@time,@module)");
                        insert.Parameters.AddWithValue("@name", variable.Name);
                        insert.Parameters.AddWithValue("@description", variable.Description.Trim());
                        insert.Parameters.AddWithValue("@value", variable.Value);
                        // The modification time is taken from the server's local clock through
                        // DateTime.Now.
                        insert.Parameters.AddWithValue("@time", DateTime.Now);
                        insert.Parameters.AddWithValue("@module", variable.Module);
                        // The insert must report exactly one affected row and a positive generated
                        // id. Otherwise nothing is committed.
                        if (await insert.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1 || BusinessDb.InsertedId(insert) <= 0) {
                            throw new ApiException(422, "invoice_setup_variable", "Baza nie potwierdziła utworzenia źródłowej opcji CEIDG.");
                        }
                        id = BusinessDb.InsertedId(insert).ToString(CultureInfo.InvariantCulture);
                    }
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    // The result always names company record 1. id is set by either branch, so it
                    // is not null here.
                    return new InvoiceSetupPreparationResult(
                        info.Database, "dk_company:default", "1", "dk_variables:default", id!, created);
                } finally {
                    await transaction.DisposeAsync().ConfigureAwait(false);
                }
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prepare keeps this order, and InitializeEmptyAsync plans each module against the structure
    /// created by the ones before it, so 00_system is applied first.
    /// </summary>
    public static readonly string[] StarterModules = [
        "00_system",
        "00_komunikaty",
        "02_dane_kontaktowe",
        "03_magazyn",
        "03_oferty",
        "05_zamowienia",
        "04_faktury",
        "04_dokumenty_gen",
        "04_ksiega_przychodow_rozchodow",
        "09_bilingi",
        "04_dokumenty_kasowe",
    ];
}
