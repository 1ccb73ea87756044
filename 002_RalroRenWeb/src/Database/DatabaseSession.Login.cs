/*
 * Builds the application login screen from the dk_users and dk_oddzialy tables of the connected
 * database and signs a user in against them. Each database path starts with ReadLoginSchemaAsync,
 * which checks through INFORMATION_SCHEMA that the needed columns and types exist and returns a
 * diagnostic rather than throwing; the resulting LoginSchema then drives the SQL text built by
 * ActiveUsers, UserColumns and EmptyLegacyPassword. LoginApplicationAsync runs under _gate,
 * matches the request to the current ConnectionId, takes the password from the request or from
 * remembered credentials, checks it against the stored 32-hex-digit MD5 value, takes a licence
 * lease and only then replaces the session state. RenewExpiredPasswordAsync checks the current
 * password the same way and rewrites it inside a transaction.
 */
using RalroRen.Web.Programs;
using MySqlConnector;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Produces the list of users and branches for the login form. An incompatible schema gives a
    /// non-usable result carrying the diagnostic instead of an exception, so the caller can still
    /// show the basic database view described in that diagnostic.
    /// </summary>
    private async Task<ApplicationLoginOptions> ReadLoginOptionsAsync(ApplicationSql db, ConnectionInfo info, CancellationToken token)
    {
        var schema = await ReadLoginSchemaAsync(db, info.Database, token);
        if (schema.Diagnostic is not null)// Current authoritative stock schema has dk_users and dk_oddzialy.
            return new ApplicationLoginOptions(false, info.Database, ConnectionId(info), [], [], false, null, null, schema.Diagnostic);
        // Branches are read first because each user's default branch is resolved against this
        // list.
        var branches = await ReadLoginBranchesAsync(db, schema, token);

        var users = new List<ApplicationUserOption>();
        var activeUsers = ActiveUsers(schema);
        // The row limit is one more than MaximumLoginChoices so that an over-long list is detected
        // by the extra row instead of being silently cut off. The appended column is the
        // empty-password flag, read below as column 5.
        var sql = db.Select(UserColumns(schema, false, false) + "," + EmptyLegacyPassword(schema), $"{db.Table("dk_users")} WHERE {activeUsers} ORDER BY {schema.User("login", "NULL")},{schema.User("id", "NULL")}", MaximumLoginChoices + 1);
        string? passwordlessUser = null;
        await using var command = db.Command(sql);
        await using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            // Reaching this check with the list already full means the extra row was returned, so
            // the whole list is refused instead of shown partially.
            if (users.Count == MaximumLoginChoices)
                throw new ApiException(422, "login_unsupported", $"Lista logowania przekracza obsługiwany limit {MaximumLoginChoices} użytkowników. Skontaktuj się z administratorem.");

            var id = LoginText(reader.GetValue(0));
            var login = LoginText(reader.GetValue(1)).Trim();
            var group = LoginText(reader.GetValue(2));
            var branchId = LoginText(reader.GetValue(3));
            var permission = LoginText(reader.GetValue(4));
            // A non-numeric id or group means the row cannot be matched later by IsLoginId and
            // ReadLoginUserAsync, so the form is refused as a whole.
            if (!IsLoginId(id) || !int.TryParse(group, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
                throw new ApiException(422, "login_unsupported", "Nie można odczytać identyfikatora lub grupy użytkownika z bazy. Administrator musi sprawdzić dane kont w tabeli dk_users.");

            // A default branch counts only if it names a listed branch. For example, id_oddzial
            // "5" with branches "1" and "2" gives null, while a single branch "1" becomes the
            // default for everyone.
            var defaultBranch = branches.FirstOrDefault(branch => branch.Id == branchId)?.Id;
            if (defaultBranch is null && branches.Count == 1)
                defaultBranch = branches[0].Id;
            // Same rule as in SelectLoginBranch: group 0 is never restricted, an empty opc_lgi or
            // opc_lgi "1" allows every branch, and any other value ties the user to the default
            // branch.
            var restricted = level != 0 && permission.Length > 0 && permission != "1";
            var description = level switch { 0 => "Administrator", 2 => "Administrator oddziału (grupa 2) — logowanie niedostępne", 3 => "Użytkownik (grupa 3) — logowanie niedostępne", 9 => "Tylko do odczytu", _ => $"Grupa {level} — logowanie niedostępne" };
            // Only groups 0 and 9 are marked as able to log in; other groups are listed with a
            // description explaining why they cannot.
            users.Add(new ApplicationUserOption(id, login, defaultBranch, restricted, description, level is 0 or 9));
            // Remembers the last passwordless login-capable user seen. It only matters when that
            // user is the single row, as checked for AutomaticUserId.
            if (level is 0 or 9 && reader.GetBoolean(5))
                passwordlessUser = id;
        }
        // The reader is closed explicitly so the connection is free for the queries below; the
        // await using disposal that follows is then a second dispose.
        await reader.DisposeAsync();

        string? credentialNotice = null;
        // Saved-password flags are an extra. An unavailable credential store turns into a notice
        // on the form instead of failing the whole list.
        if (_rememberedCredentials is not null && users.Count > 0) try
        {
            // The loop below pairs flags with users by index, so it relies on the result having
            // one flag per key in the same order.
            var savedPasswordFlags = await _rememberedCredentials.HasManyAsync(users.Select(user => CredentialKey.ForApplication(info, user.Id)).ToArray(), token);
            for (var i = 0; i < users.Count; i++)
                users[i] = users[i] with { HasSavedPassword = savedPasswordFlags[i] };
        }
        catch (ApiException exception) when (RememberedCredentials.IsUnavailable(exception))
        {
            credentialNotice = exception.Message;
        }

        // The last choice is looked up for this connection and the selected program, when both
        // stores are present.
        var selection = _applicationLoginSelection is null
            ? null
            : await _applicationLoginSelection.ReadAsync(info, _programs?.SelectedId, token);
        // The remembered user wins only if it is still listed and can log in. Otherwise the first
        // login-capable user is used, and otherwise the first user of any kind.
        var selectedUser = users.FirstOrDefault(user => user.LoginSupported && user.Id == selection?.UserId);
        var preselected = selectedUser
            ?? users.FirstOrDefault(user => user.LoginSupported) ?? users.FirstOrDefault();
        var preferredBranch = selection?.BranchId;
        // The remembered branch is used only when the remembered user was found, is not tied to a
        // branch and the branch still exists. In every other case the preselected user's default
        // branch applies, which may be null.
        var selectedBranch = selectedUser is not null && !selectedUser.BranchLocked && branches.Any(branch => branch.Id == preferredBranch)
            ? preferredBranch : preselected?.DefaultBranchId;
        return new ApplicationLoginOptions(true, info.Database, ConnectionId(info), users, branches, branches.Count > 0, preselected?.Id, selectedBranch, LoginScopeDiagnostic)
        {
            CredentialNotice = credentialNotice,
            AutomaticUserId = users.Count == 1 && users[0].Id == passwordlessUser && (branches.Count == 0 || users[0].DefaultBranchId is not null) ? passwordlessUser : null
        };
    }

    /// <summary>Clear only the final application-login decision. The local connection profile and its saved credentials remain usable.</summary>
    public Task LogoutApplicationAsync(CancellationToken ct = default) => DisconnectAsync(ct);

    /// <summary>
    /// Signs a user of the open database in: the password (typed or remembered on this computer)
    /// is checked against dk_users, the user takes a licence seat, and the session starts for the
    /// chosen branch. An expired password is refused until it is renewed.
    /// </summary>
    public async Task<ApplicationLoginResult> LoginApplicationAsync(ApplicationLoginRequest request, CancellationToken ct = default)
    {
        // Shape checks run before waiting on _gate, so malformed requests never queue behind a
        // running login.
        ValidateLoginRequest(request);
        await _gate.WaitAsync(ct);
        try
        {
            var info = _connectionInfo ?? throw new ApiException(401, "not_connected", "Najpierw połącz się z bazą danych.");
            // The id is the connection time, so a form opened before a reconnect is refused even
            // when the database name is the same.
            if (request.ConnectionId != ConnectionId(info))
                throw new ApiException(409, "invalid_login_request", "Połączenie zostało zmienione. Otwórz okno logowania ponownie.");
            RequireAvailableConnection();
            var key = CredentialKey.ForApplication(info, request.UserId);
            string? saved = null;
            // ValidateLoginRequest has already ensured that both modes carry an empty password, so
            // the saved one is the only candidate here.
            if (request.AutomaticLogin || request.UseSavedPassword)
            {
                try { saved = _rememberedCredentials is null ? null : await _rememberedCredentials.ReadAsync(key, ct); }
                catch (ApiException error) when (RememberedCredentials.IsUnavailable(error))
                { throw new ApiException(409, "saved_password_unavailable", "Zapamiętane hasło nie jest już dostępne. Podaj hasło ręcznie.", null); }
                // A missing saved password fails a manual saved-password login with the generic
                // login error, so the answer reveals nothing about the account; automatic login
                // gets its own code so the client can fall back to the form.
                if (saved is null)
                    throw request.AutomaticLogin
                        ? new ApiException(409, "automatic_login_unavailable", "Brak ważnego zapamiętanego hasła. Zaloguj się ręcznie.")
                        : LoginFailed();
            }
            var password = saved ?? request.Password;
            // Login uses its own business connection, separate from anything that the session
            // already holds.
            await using var connection = SessionConnection();
            await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct);
            var db = new ApplicationSql(connection, null, info.Database, CommandTimeoutSeconds);
            var schema = await ReadLoginSchemaAsync(db, info.Database, ct);
            if (schema.Diagnostic is not null)
                throw new ApiException(422, "login_unsupported", schema.Diagnostic);
            var branches = await ReadLoginBranchesAsync(db, schema, ct);
            // ReadLoginUserAsync queries through schema.Db, which is the connection opened just
            // above. With includePassword set, it also returns null for groups other than 0 and 9.
            var user = await ReadLoginUserAsync(schema, request.UserId, true, ct);
            // Repeats the passwordless single-user check against the current data, so automatic
            // login stops as soon as a second user appears or a password is set.
            if (request.AutomaticLogin) await RequireAutomaticLoginAsync(schema, request.UserId, ct);
            if (user is null || user.Status is not (0 or 9))
                throw LoginFailed();
            // The branch and workstation checks run before the password check, so a refused branch
            // or workstation is reported without checking the password.
            var branch = SelectLoginBranch(request.BranchId, user, branches);
            VerifyLegacyWorkstation(user);
            // The stored value is trimmed so that fixed-width char columns padded with spaces
            // still give 32 hex digits.
            VerifyLegacyPassword(password, user.Password.Trim());
            // Expiry is checked only after a correct password, so the expired message is never
            // given to someone who does not know the password.
            if (IsLegacyPasswordExpired(user))
                throw new ApiException(403, "password_expired", "Hasło wygasło. Ustaw nowe hasło, aby się zalogować.");
            var identity = new ApplicationIdentity(user.Id, user.Name) { Role = user.Status };
            // The seat is taken before the session starts; a developer licence needs none.
            LegacyApplicationLease? lease = null;
            // The lease is taken before any existing session state is touched, so a refused seat
            // leaves the current session, cron and lease as they were. A branchless login claims
            // the seat under branch id "0".
            if (_licenses is not null)
                lease = await LegacyApplicationLease.AcquireAsync(_connectionString!, info, await _licenses.SessionEntitlementAsync(ct),
                    identity, branch?.Id ?? "0", request.ReclaimLicenseSeats, _errors, ct);
            // Order matters here: the cron bound to the previous session stops and its lease is
            // released before the new lease and session are installed.
            StopSourceCron();
            await ReleaseApplicationLeaseAsync();
            _applicationLease = lease;
            _ownsApplicationLease = true;
            // A branchless login gets the placeholder branch "0" with an empty name, so code
            // reading the session always finds a branch identity.
            _applicationSession = new ApplicationLoginResult(true, info.Database, identity, branch ?? new ApplicationIdentity("0", ""),
                DateTimeOffset.UtcNow);
            // Advancing the catalog revision makes cached schema data built under the previous
            // session out of date.
            AdvanceSchemaCatalogRevision(true);
            // The modules' OpenDatabase event runs once the session stands; the module cron joins the
            // loop only when it completed. The result carries its startup forms and the status.
            var opened = await ExecuteLifecycleAsync(Modules.ModuleLifecycleEvent.OpenDatabase, _applicationSession, ct);
            // The session stands even if the lifecycle did not complete; _lifecycleReady then
            // keeps the module cron out of the loop.
            _lifecycleReady = opened.Completed;
            _applicationSession = _applicationSession with { StartupForms = opened.StartupForms };
            StartSourceCron(_applicationSession);
            // The password is remembered only after the session is fully set up, so a failed login
            // never saves it. An unavailable store is ignored because the login itself already
            // succeeded.
            if (request.RememberPassword && _rememberedCredentials is not null)
                try { await _rememberedCredentials.SaveAsync(key, password, ct); }
                catch (ApiException error) when (RememberedCredentials.IsUnavailable(error)) { }
            // Lifecycle details are attached only to the returned copy; the stored
            // _applicationSession does not carry them.
            return _applicationSession with { Lifecycle = new(_lifecycleReady, _cronState, _lifecycleExecutions.ToArray()) };
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The rules enforced here: the user id is a numeric id, the password is present and at most
    /// 4096 characters, a saved-password request has an empty password, automatic login carries no
    /// password and no other option, the connection id is 1 to 64 characters, and the branch is
    /// empty or a numeric id.
    /// </summary>
    private static void ValidateLoginRequest(ApplicationLoginRequest request)
    {
        if (request is null || !IsLoginId(request.UserId)
            || request.Password is null || request.Password.Length > 4096
            || request.UseSavedPassword && request.Password.Length is not 0
            || request.AutomaticLogin && (request.Password.Length != 0 || request.UseSavedPassword || request.RememberPassword || request.ReclaimLicenseSeats)
            || string.IsNullOrEmpty(request.ConnectionId) || request.ConnectionId.Length > 64 || request.BranchId is { Length: not 0 } && !IsLoginId(request.BranchId))
            throw new ApiException(400, "invalid_login_request", "Podaj poprawne dane użytkownika, oddziału i bieżącego połączenia.");
    }

    /// <summary>
    /// The "O" round-trip format keeps full sub-second precision, so two connections opened at
    /// different moments get different ids.
    /// </summary>
    private static string ConnectionId(ConnectionInfo info) => info.ConnectedAt.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only non-empty runs of ASCII digits no longer than GlobalSearchPerTable. Signs,
    /// spaces and non-ASCII digits such as Arabic-Indic ones are refused, so "-1" and " 7" both
    /// fail.
    /// </summary>
    private static bool IsLoginId(string? id) => id is { Length: > 0 and <= GlobalSearchPerTable } && id.All(c => c is >= '0' and <= '9');

    private static ApiException LoginFailed() => new(401, "login_failed", "Niepoprawny użytkownik lub hasło.");

    private static string Qualified(string database, string table)
        => QuoteIdentifier(database) + "." + QuoteIdentifier(table);


    /// <summary>
    /// Every account and branch value goes through this text conversion, so an undecodable value
    /// raises the database_text_encoding error instead of giving mangled text.
    /// </summary>
    private static string LoginText(object? value) => SqlTextValue.Value(value, "tekstowe pole konta lub konfiguracji", "database_text_encoding");

    /// <summary>
    /// Overload for callers holding a raw connection and optional transaction; it wraps them in
    /// ApplicationSql with the standard command timeout.
    /// </summary>
    private static Task<LoginSchema> ReadLoginSchemaAsync(DbConnection c, DbTransaction? tx, string database, CancellationToken ct)
        => ReadLoginSchemaAsync(new ApplicationSql(c, tx, database, CommandTimeoutSeconds), database, ct);

    /// <summary>
    /// Returns a LoginSchema with a Diagnostic when the schema is incompatible, instead of
    /// throwing. Options reading then turns it into a non-usable form and login into a 422.
    /// </summary>
    private static async Task<LoginSchema> ReadLoginSchemaAsync(ApplicationSql db, string database, CancellationToken ct)
    {
        // Keyed without regard to case but storing the name as the server reports it, so later
        // lookups such as "haslo" find a column spelled "HASLO" and SQL can use its real spelling.
        var users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var branches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // SQL Server is limited to the current database and the dbo schema. MySQL compares schema
        // and table names with BINARY so that only exact-case dk_users and dk_oddzialy match, even
        // on case-insensitive collations.
        await using var command = db.SqlServer
            ? db.Command("SELECT TABLE_NAME,COLUMN_NAME,DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_CATALOG=DB_NAME() AND TABLE_SCHEMA=N'dbo' AND TABLE_NAME IN (N'dk_users',N'dk_oddzialy')")
            : db.Command("SELECT TABLE_NAME,COLUMN_NAME,DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@database AND BINARY TABLE_SCHEMA=BINARY @database AND TABLE_NAME IN ('dk_users','dk_oddzialy') AND (BINARY TABLE_NAME=BINARY 'dk_users' OR BINARY TABLE_NAME=BINARY 'dk_oddzialy')", ("database", database));
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var table = reader.GetString(0);
            var column = reader.GetString(1);
            (table.Equals("dk_users", StringComparison.OrdinalIgnoreCase) ? users : branches)[column] = column;
            types[table + "." + column] = reader.GetString(2);
        }
        // id, login, status and haslo are required; without them no usable login can be built.
        if (new[] { "id", "login", "status", "haslo" }.Any(name => !users.ContainsKey(name)))
            return new LoginSchema(db, users, branches, "Ta baza nie zawiera zgodnej tabeli użytkowników dk_users. Dostępny jest podstawowy podgląd bazy.");
        // Direct indexing is safe because the previous check proved all four columns exist.
        if (!IntegerType(types["dk_users.id"]) || !IntegerType(types["dk_users.status"]) || !TextType(types["dk_users.login"]) || !TextType(types["dk_users.haslo"]))
            return new LoginSchema(db, users, branches, "Typy pól dk_users nie są zgodne z obsługiwanym logowaniem.");
        // The branch table is optional; when it is absent, logins are branchless. If it exists, it
        // needs an integer id and a text nazwa. A missing type reads as "", which fails the type
        // check.
        if (branches.Count > 0 && (!branches.ContainsKey("id") || !branches.ContainsKey("nazwa") || !IntegerType(types.GetValueOrDefault("dk_oddzialy.id", "")) || !TextType(types.GetValueOrDefault("dk_oddzialy.nazwa", ""))))
            return new LoginSchema(db, users, branches, "Tabela dk_oddzialy nie ma zgodnych pól id i nazwa.");
        return new LoginSchema(db, users, branches, null);
    }

    /// <summary>
    /// Exact, case-sensitive match against INFORMATION_SCHEMA DATA_TYPE names; decimal or string
    /// ids are refused.
    /// </summary>
    private static bool IntegerType(string type) => type is "tinyint" or "smallint" or "mediumint" or "int" or "bigint";

    /// <summary>
    /// Accepts both MySQL and SQL Server character types, including the legacy text and ntext
    /// kinds.
    /// </summary>
    private static bool TextType(string type) => type is "char" or "text" or "varchar" or "tinytext" or "longtext" or "nvarchar" or "mediumtext" or "nchar" or "ntext";

    /// <summary>
    /// Builds the WHERE fragment for an active account: status from 0 to 9, a login that is not
    /// blank, and, when visdel exists, visdel not positive or NULL.
    /// </summary>
    private static string ActiveUsers(LoginSchema schema)
    {
        var login = schema.User("login", "NULL");
        // LTRIM and RTRIM do not accept text or ntext columns on SQL Server, so the login is
        // converted first.
        if (schema.Db.SqlServer)
            login = $"CONVERT(nvarchar(max), {login})";
        return $"{schema.User("status", "NULL")} > -1 AND {schema.User("status", "NULL")} < 10 AND LTRIM(RTRIM({login})) <> ''"
            + (schema.UserColumns.ContainsKey("visdel") ? $" AND ({schema.User("visdel", "NULL")} <= 0 OR {schema.User("visdel", "NULL")} IS NULL)" : "");
    }

    /// <summary>
    /// Produces a boolean column that is true when haslo is NULL or has zero bytes. The check uses
    /// byte length, so a password made only of spaces does not count as empty.
    /// </summary>
    private static string EmptyLegacyPassword(LoginSchema schema)
    {
        if (!schema.Db.SqlServer)
            return $"({schema.User("haslo", "NULL")} IS NULL OR OCTET_LENGTH({schema.User("haslo", "NULL")})=0)";
        // SQL Server cannot select a bare predicate, so the test is turned into a bit that
        // reader.GetBoolean can read.
        return $"CAST(CASE WHEN {schema.User("haslo", "NULL")} IS NULL OR DATALENGTH({schema.User("haslo", "NULL")})=0 THEN 1 ELSE 0 END AS bit)";
    }

    /// <summary>
    /// Automatic login stays valid only while exactly one active user exists, with the requested
    /// id, group 0 or 9, and an empty password.
    /// </summary>
    private static async Task RequireAutomaticLoginAsync(LoginSchema schema, string userId, CancellationToken ct)
    {
        // A row limit of 2 is enough to tell one active user from several.
        var sql = schema.Db.Select($"{schema.User("id", "NULL")},{schema.User("status", "NULL")},{EmptyLegacyPassword(schema)}", schema.Db.Table("dk_users") + " WHERE " + ActiveUsers(schema), 2);
        await using var command = schema.Db.Command(sql);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var passwordless = await reader.ReadAsync(ct) && LoginText(reader.GetValue(0)) == userId && LoginText(reader.GetValue(1)) is "0" or "9" && reader.GetBoolean(2);
        // A second row means more than one active user, which refuses automatic login even when
        // the first row matched.
        if (!passwordless || await reader.ReadAsync(ct))
            throw new ApiException(409, "automatic_login_unavailable", "Automatyczne logowanie nie jest już dostępne. Wybierz użytkownika i zaloguj się.");
    }

    /// <summary>
    /// Column order is fixed: id, login, status, id_oddzial and opc_lgi at positions 0 to 4, the
    /// three restriction columns at 5 to 7 when requested, then haslo last. ReadLoginUserAsync
    /// reads by these positions, and ReadLoginOptionsAsync appends its empty-password flag at
    /// position 5.
    /// </summary>
    private static string UserColumns(LoginSchema schema, bool includePassword, bool includeRestrictions)
    {
        var names = new List<string> { schema.User("id", "NULL"), schema.User("login", "NULL"), schema.User("status", "NULL"), schema.User("id_oddzial", "NULL"), schema.User("opc_lgi", "NULL") };
        if (includeRestrictions)
        {
            names.Add(schema.User("wymus_hdd", "NULL"));
            names.Add(schema.User("seriahdd", "NULL"));
            names.Add(schema.User("haslotermin", "NULL"));
        }
        if (includePassword)
            names.Add(schema.User("haslo", "NULL"));
        return string.Join(",", names);
    }

    /// <summary>
    /// ReadLoginUserAsync reads positions 5 to 7 unconditionally, so every caller here passes
    /// includePassword as true, which also makes haslo position 8.
    /// </summary>
    private static async Task<LoginUser?> ReadLoginUserAsync(LoginSchema schema, string id, bool includePassword, CancellationToken ct)
    {
        var db = schema.Db;
        // With includePassword, only groups 0 and 9 qualify, so a password is never returned for
        // an account that cannot log in.
        var condition = $"{db.Table("dk_users")} WHERE {schema.User("id", "NULL")}={db.Parameter("id")} AND {ActiveUsers(schema)}"
            + (includePassword ? " AND " + schema.User("status", "NULL") + " IN (0,9)" : "");
        // Up to 2 rows are fetched so that a duplicated id can be detected instead of picking one
        // row.
        await using var command = db.Command(db.Select(UserColumns(schema, includePassword, true), condition, 2), ("id", id));
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;
        var foundId = LoginText(reader.GetValue(0));
        // The database may match the id numerically, so "07" would find id 7. The ordinal compare
        // of "7" with "07" then returns null, and only the exact id is accepted.
        if (!string.Equals(foundId, id, StringComparison.Ordinal)) return null;
        if (!int.TryParse(LoginText(reader.GetValue(2)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var status))
            throw new ApiException(422, "login_unsupported", "Nieobsługiwany format grupy użytkownika.");
        var user = new LoginUser(foundId, LoginText(reader.GetValue(1)), status, LoginText(reader.GetValue(3)), LoginText(reader.GetValue(4)),
            LoginText(reader.GetValue(5)), LoginText(reader.GetValue(6)), reader.IsDBNull(7) ? null : reader.GetValue(7),
            includePassword && !reader.IsDBNull(8) ? SqlTextValue.Read(reader, 8) : null);
        if (await reader.ReadAsync(ct))
            throw new ApiException(422, "login_unsupported", "Identyfikator użytkownika nie jest jednoznaczny.");
        return user;
    }

    /// <summary>
    /// Returns the branches ordered by name and then id, excluding those marked by visdel.
    /// </summary>
    private static async Task<IReadOnlyList<ApplicationIdentity>> ReadLoginBranchesAsync(ApplicationSql db, LoginSchema schema, CancellationToken ct)
    {
        // The stock table name is fixed. Column names are validated by the diagnostics above.
        if (schema.BranchColumns.Count == 0) return [];
        var from = db.Table("dk_oddzialy");
        if (schema.BranchColumns.ContainsKey("visdel"))
            from += $" WHERE ({schema.Branch("visdel")} <= 0 OR {schema.Branch("visdel")} IS NULL)";
        // Fetching at most 10001 rows bounds the query, while the count check below refuses any
        // list longer than MaximumLoginChoices.
        var sql = db.Select(schema.Branch("id") + "," + schema.Branch("nazwa"), from + " ORDER BY " + schema.Branch("nazwa") + "," + schema.Branch("id"), 10001);
        await using var command = db.Command(sql);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var branches = new List<ApplicationIdentity>(); var ids = new HashSet<string>(StringComparer.Ordinal);
        while (await reader.ReadAsync(ct))
        {
            var id = LoginText(reader.GetValue(0));
            // A non-numeric id, a duplicate id or one row too many refuses the whole list, so
            // branch ids stay unique and can be matched by equality.
            if (!IsLoginId(id) || !ids.Add(id) || branches.Count == MaximumLoginChoices)
                throw new ApiException(422, "login_unsupported", "Lista oddziałów nie jest zgodna z obsługiwanym formatem.");
            branches.Add(new ApplicationIdentity(id, LoginText(reader.GetValue(1))));
        }
        return branches;
    }

    private static ApplicationIdentity? SelectLoginBranch(string? selected, LoginUser user, IReadOnlyList<ApplicationIdentity> branches)
    {
        // Legacy administrators are not restricted to their assigned branch; other active users use opc_lgi=1 for all branches. No branch table is a valid branchless context.
        if (branches.Count == 0)
        {
            // With no branch table, only an empty branch or the placeholder "0" is accepted.
            if (!string.IsNullOrEmpty(selected) && selected != "0")
                throw InvalidLoginBranch();
            return null;
        }
        if (string.IsNullOrEmpty(selected))
        {
            // With no explicit choice, the user's default branch is used, then the only branch if
            // there is just one; otherwise the user must choose.
            selected = branches.FirstOrDefault(branch => branch.Id == user.DefaultBranchId)?.Id;
            if (selected is null && branches.Count == 1) selected = branches[0].Id;
            if (selected is null) throw new ApiException(422, "login_branch_required", "Wybierz oddział użytkownika.");
        }
        var branch = branches.FirstOrDefault(item => item.Id == selected) ?? throw InvalidLoginBranch();
        // Example: a group 3 user with opc_lgi "0" and default branch "2" may only pick "2". Group
        // 0, an empty opc_lgi or opc_lgi "1" allows any listed branch.
        if (user.Status != 0 && user.BranchPermission.Length > 0 && user.BranchPermission != "1" && branch.Id != user.DefaultBranchId)
            throw InvalidLoginBranch();
        return branch;
    }

    private static ApiException InvalidLoginBranch() => new(422, "login_branch_invalid", "Wybrany oddział nie jest dostępny dla tego użytkownika.");

    private static void VerifyLegacyWorkstation(LoginUser user)
    {
        // If the database explicitly says a named workstation required login, the legacy desktop refused unless the per-workstation serial/JSON existed. A live web session cannot see every historical desktop installation, so stop rather than authenticating from only the shared database.
        if (user.EnforceWorkstation == "1" && user.WorkstationSerial.Length > 0)
            throw new ApiException(422, "legacy_workstation_required", "Konto wymaga kontroli przypisanego stanowiska. Ta wersja aplikacji nie obsługuje tej kontroli; logowanie zostało zatrzymane. Skontaktuj się z administratorem.");
        // These pre-migration fields must be 0 or 1. Do not silently skip a corrupt/non-zero
        // restriction just because no explicit workstation name is present.
        if (user.EnforceWorkstation.Length > 0 && user.EnforceWorkstation is not ("0" or "1"))
            throw new ApiException(422, "legacy_workstation_required", "Nie można potwierdzić ograniczenia stanowiska tego użytkownika.");
    }

    /// <summary>
    /// A NULL or blank expiry means the password never expires; any other value that cannot be read
    /// as a date refuses the login instead of being ignored.
    /// </summary>
    private static bool IsLegacyPasswordExpired(LoginUser user)
    {
        if (user.PasswordExpiry is null || LoginText(user.PasswordExpiry).Trim().Length is 0) return false;
        DateTime expiry;
        // An invalid MySqlDateTime is not converted directly and falls through to parsing its
        // text, which can end in the unsupported-format error.
        if (user.PasswordExpiry is DateTime dateTime)
            expiry = dateTime;
        else if (user.PasswordExpiry is MySqlDateTime mySqlDate && mySqlDate.IsValidDateTime)
            expiry = mySqlDate.GetDateTime();
        else if (!DateTime.TryParseExact(LoginText(user.PasswordExpiry).Trim(),
            new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.ffffff", "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry))
            throw new ApiException(422, "password_expiry_unsupported", "Nie można odczytać terminu ważności hasła tego użytkownika.");
        // Treat the legacy invalid-date marker as no expiry.
        return expiry > new DateTime(AttachmentRebuildLimit, 1, 1) && expiry < DateTime.Now;
    }

    /// <summary>
    /// Compares the ASCII bytes of the supplied password, through MD5, with a stored value of 32
    /// hex digits, or treats an empty stored value as "no password". Success returns normally and
    /// any mismatch throws LoginFailed.
    /// </summary>
    private static void VerifyLegacyPassword(string supplied, string stored)
    {
        // Legacy transport encoding cannot represent these code points losslessly. Never compare a different password after substituting '?'.
        if (supplied.Any(c => c > 127)) throw new ApiException(422, "password_encoding_unsupported", "Hasło zawiera znaki, których ta wersja aplikacji nie potrafi sprawdzić (np. polskie litery). Nie ustalono, czy hasło jest poprawne. Skontaktuj się z administratorem.");
        // The stored value arrives already trimmed from the callers, so a space-padded empty
        // column counts as empty here.
        bool empty = string.IsNullOrEmpty(stored);
        byte[]? storedBytes = null, ourHash = null;
        var expectedAscii = supplied.Length is 0 ? Array.Empty<byte>() : Encoding.ASCII.GetBytes(supplied); var expectedLength = expectedAscii.Length;
        try
        {
            // A stored value that is neither empty nor 32 hex digits cannot be checked, so a
            // format error is raised instead of a login failure. 32 hex digits decode to the 16
            // bytes of an MD5 digest.
            if (!empty && (stored.Length != 32 || !stored.All(Uri.IsHexDigit)))
                throw new ApiException(422, "password_format_unsupported",
                    "Zapis hasła tego konta w bazie ma nieobsługiwany format. Aplikacja nie może sprawdzić hasła; administrator musi sprawdzić dane konta.");
            // An empty supplied password succeeds only against an empty stored password.
            if (expectedLength == 0)
            {
                if (!empty) throw LoginFailed();
                return;
            }

            // The hash is computed before the empty-stored check, so a typed password against a
            // passwordless account fails only after the same hashing work as a real comparison.
            var ourHashBytes = MD5.HashData(expectedAscii);
            ourHash = ourHashBytes;
            if (empty) throw LoginFailed();

            // FromHexString accepts both upper- and lower-case digits, so stored values in either
            // case compare equally.
            storedBytes = Convert.FromHexString(stored);
            // A fixed-time comparison keeps the time taken from depending on how many leading
            // bytes match.
            if (!CryptographicOperations.FixedTimeEquals(ourHashBytes, storedBytes))
                throw LoginFailed();
        }
        finally
        {
            // The plain password bytes and both digests are wiped on every exit path, including
            // the thrown failures.
            CryptographicOperations.ZeroMemory(expectedAscii);
            if (storedBytes is not null) CryptographicOperations.ZeroMemory(storedBytes);
            if (ourHash is not null) CryptographicOperations.ZeroMemory(ourHash);
        }
    }

    /// <summary>Change an expired active application account password without revealing account existence.</summary>
    public async Task<bool> RenewExpiredPasswordAsync(ApplicationPasswordRenewal request, CancellationToken ct)
    {
        // Unlike login, this method does not wait on _gate; it uses its own connection and
        // transaction.
        var info = _connectionInfo ?? throw new ApiException(401, "not_connected", "Najpierw połącz się z bazą danych.");
        var connectionId = ConnectionId(info);
        // Validate the posted connection before looking up the account; otherwise the response timing can reveal whether a login exists in another session.
        if (request is null || request.ConnectionId != connectionId || !IsLoginId(request.UserId)
            || request.CurrentPassword is null || request.NewPassword is null || request.CurrentPassword.Length > 4096 || request.NewPassword.Length > 4096)
            throw RenewalNotice("invalid_login_request", "Podaj poprawne dane użytkownika i bieżącego połączenia.");
        // New passwords must be 4 to 16 printable ASCII characters, from space to tilde, so they
        // stay within what VerifyLegacyPassword can check later.
        if (request.NewPassword.Length is < 4 or > 16 || request.NewPassword.Any(value => value < 0x20 || value > 0x7E))
            throw RenewalNotice("password_required", "Hasło zawiera niedozwolone znaki.");
        if (request.NewPassword != request.RepeatPassword)
            throw RenewalNotice("password_repeat", "Powtórzone hasło różni się od nowego hasła.");
        // The read of the user and the update run in one transaction, so both see the same row.
        await using var connection = SessionConnection();
        await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        var db = new ApplicationSql(connection, transaction, info.Database, CommandTimeoutSeconds);
        var schema = await ReadLoginSchemaAsync(db, info.Database, ct);
        if (schema.Diagnostic is not null) throw RenewalNotice("login_unsupported", schema.Diagnostic);
        var user = await ReadLoginUserAsync(schema, request.UserId, true, ct);
        // An account with no stored password cannot renew; it gets the same notice as a wrong
        // password, so the answer does not show which case applied.
        if (user is null || user.Status is not (0 or 9) || string.IsNullOrWhiteSpace(user.Password))
            throw RenewalNotice("password_renewal_invalid", "Niepoprawny użytkownik lub hasło.");
        // Any verification failure, including unsupported encoding or stored format, becomes the
        // same generic notice.
        try { VerifyLegacyPassword(request.CurrentPassword, user.Password.Trim()); }
        catch (ApiException) { throw RenewalNotice("password_renewal_invalid", "Niepoprawny użytkownik lub hasło."); }
        // The new hash is stored in the same lower-case 32-hex-digit form that
        // VerifyLegacyPassword accepts.
        var hash = HashNewApplicationPassword(request.NewPassword);
        // Only the row whose password was just verified is changed; a concurrent change leaves it untouched.
        // The passed term is cleared with it, or the renewed password would stay refused as expired.
        var update = $"UPDATE {db.Table("dk_users")} SET {schema.User("haslo", "NULL")}={db.Parameter("new")}"
            + (schema.UserColumns.ContainsKey("haslotermin") ? $", {schema.User("haslotermin")}=NULL" : "") + $" WHERE {schema.User("id", "NULL")}={db.Parameter("id")} AND {schema.User("haslo", "NULL")}={db.Parameter("old")} AND {ActiveUsers(schema)}";
        // The old value is passed exactly as read, untrimmed, so the WHERE clause matches the
        // stored column value.
        await using (var command = db.Command(update, ("id", (object?)request.UserId), ("new", hash), ("old", user.Password)))
        {
            // Exactly one changed row is required; zero means the row changed or stopped being
            // active since it was read, and the transaction is rolled back.
            if (await command.ExecuteNonQueryAsync(ct) != 1)
            {
                await transaction.RollbackAsync(ct);
                throw RenewalNotice("password_renewal_failed", "Nie można bezpiecznie zapisać nowego hasła. Zaloguj się ponownie i spróbuj ponownie.");
            }
        }
        // The commit comes before any update of the remembered password, so a credential-store
        // failure cannot undo the database change.
        await transaction.CommitAsync(ct);
        // A password remembered on this computer follows the change; a failed update of it must not fail the renewal.
        var key = CredentialKey.ForApplication(info, request.UserId);
        try
        {
            // Only an already remembered password is replaced; none is created. The result tells
            // whether it was updated.
            if (_rememberedCredentials is not null && await _rememberedCredentials.HasAsync(key, ct))
                return await _rememberedCredentials.SaveAsync(key, request.NewPassword, ct);
        }
        catch (ApiException error) when (RememberedCredentials.IsUnavailable(error)) { }
        // False means no remembered password was updated, either because none existed or because
        // the store was unavailable.
        return false;
    }

    /// <summary>
    /// Example: any allowed password gives a 16-byte MD5 digest, which becomes 32 lower-case hex
    /// characters; the ASCII input bytes are wiped afterwards.
    /// </summary>
    private static string HashNewApplicationPassword(string password)
    {
        var value = Encoding.ASCII.GetBytes(password);
        try { return Convert.ToHexString(MD5.HashData(value)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(value); }
    }

    /// <summary>
    /// Every renewal refusal is a 422 marked as a validation error, whatever its code.
    /// </summary>
    private static ApiException RenewalNotice(string code, string message) => new(422, code, message) { IsValidation = true };
}
