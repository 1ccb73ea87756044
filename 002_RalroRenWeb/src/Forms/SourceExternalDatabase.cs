/*
 * Turns script arguments, connection keys or saved profiles into validated connection requests for
 * external databases, opens read-only sources for MySQL, MariaDB, SQL Server, SQLite and Firebird,
 * and exposes each one to Pascal scripts as a TDatabase object. The static Request methods
 * normalise six fields (protocol, host, port, database, user, password) and send local-file
 * protocols to their own validators. The Open methods open a RelationalReadSource, check session
 * settings, and keep only the base tables that the server reports and the caller approved,
 * disposing the source if any step fails. Script calls go through InvokeAsync: reads are checked
 * by ValidateQuery and the call allow-lists, certain ps_ query shapes are rewritten for shop,
 * language or price scope, and inserts or statements go to PrestaWriteInsert or to
 * KsefGatewayWriter, which limits writes by calling routine and table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;
using MySqlConnector;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

internal sealed partial class SourceExternalDatabase(RelationalReadSource source, string database, IReadOnlySet<string> tables, CancellationToken ct, FirebirdSnapshot? snapshot = null, PrestaWriteOperation.Target? stockTarget = null, long prestaProfile = 0, Func<PrestaWriteOperation?>? stockOperation = null, Action<string, PascalTableObject, bool>? orderCursor = null, long? orderShop = null, PascalDatabaseHost.PrestaOrderPosition? orderResume = null, SourceExternalDatabase.PrestaProductScope? productScope = null, IReadOnlyList<RelationalReadSource.Table>? productCatalog = null) : IPascalHostObject, IPascalAsyncHostObject, IPascalRunResource
{
    public string PascalType => "TDatabase";
    /// <summary>
    /// Set once by DisposeAsync. It makes a second Free do nothing and makes RequireOpen fail for
    /// every later call except Connected.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Non-null only when OpenAsync received a gateway. In that case execsql, insert and
    /// fieldexists are handed to it, and DisposeAsync leaves the source open because the gateway
    /// owns that connection.
    /// </summary>
    private KsefGatewayWriter? ksefWriter;
    /// <summary>
    /// The first catalogue or language read starts this task and later reads await the same one. A
    /// faulted task stays cached, so every later product read rethrows the same error.
    /// </summary>
    private Task<PrestaProductLocale?>? _prestaProductLocale;

    /// <summary>
    /// Null becomes empty. "localhost" is replaced by the IPv4 loopback address so that later
    /// IPAddress.TryParse loopback checks accept it. Other hosts are only trimmed and lower-cased.
    /// </summary>
    internal static string ConnectionHost(string? value)
    {
        string key = (value ?? "").Trim().ToLowerInvariant();
        return key == "localhost" ? IPAddress.Loopback.ToString() : key;
    }

    internal static DbConnectionRequest Request(IReadOnlyList<object?> args)
    {
        // Six positional fields, plus an optional connection key. A non-empty key replaces all six
        // fields and may carry TLS file paths. An empty seventh argument is ignored.
        if (args.Count is < 6 or > 7)
            throw new ApiException(422, "source_extdb_arguments",
                "ExtDB wymaga sześciu lub siedmiu argumentów.");
        // Field order from here on is protocol, host, port, database, user, password. Every later
        // index into fields relies on that order.
        string[] values = [.. args.Take(6).Select(PascalDatabaseHost.Text)];
        MySqlTlsFiles? tls = null;
        if (args.Count == 7)
        {
            string key = PascalDatabaseHost.Text(args[6]);
            if (key is { Length: > 0 })
            {
                var decoded = ReadConnectionKey(key);
                values = decoded.Values;
                tls = decoded.Tls;
            }
        }
        return Request(values, tls);
    }

    private static DbConnectionRequest Request(string[] fields, MySqlTlsFiles? tls)
    {
        // MSSQL-ADO is only an alias. Both names go through the same SQL Server validation below.
        string protocol = fields[0].Trim().ToUpperInvariant();
        if (protocol == "MSSQL-ADO")
            protocol = "MSSQL";
        if (protocol == "ACCESS")
            return AccessRequest(fields, tls);
        if (protocol == "DBF")
            return DbfRequest(fields, tls);
        if (protocol == "FIREBIRD")
            return FirebirdRequest(fields, tls);
        if (protocol is "SQLITE" or "SQLITE-UNI")
            return SqliteRequest(fields, tls);
        if (protocol is not ("MYSQL" or "MARIADB" or "MSSQL"))
            throw new ApiException(422, "source_extdb_protocol",
                "Adapter ExtDB obsługuje odczyt MariaDB, MySQL, MSSQL oraz lokalnych plików SQLite, Access MDB, Firebird i DBF. Ten protokół wymaga osobnego adaptera.");

        // An empty port means the protocol default and is held as 0. Any text that is not plain
        // digits becomes -1 and fails the range check below: NumberStyles.None rejects signs and
        // spaces, and overflow also fails the parse. For example "3306" gives 3306 and "+1" gives
        // -1.
        string portText = fields[2].Trim();
        int port = portText.Length == 0 ? 0
            : int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ? parsed
            : -1;
        bool defaultPort = port == 0;
        string? sqlServerInstance = null;
        string host = fields[1].Trim();
        // Only SQL Server accepts a backslash instance name. For example "db\SQLEXPRESS" splits
        // into host "db" and instance "SQLEXPRESS", and the instance must be a valid identifier.
        int instanceSeparator = protocol == "MSSQL" ? host.IndexOf('\\') : -1;
        if (instanceSeparator >= 0)
        {
            sqlServerInstance = host[(instanceSeparator + 1)..];
            if (!FormCatalog.ValidIdentifier(sqlServerInstance))
                throw new ApiException(422, "source_extdb_arguments",
                    "Podaj poprawną nazwę instancji MSSQL.");
            host = host[..instanceSeparator];
        }
        string normalizedHost = ConnectionHost(host);
        string database = fields[3], username = fields[4], password = fields[5];
        // An empty port gives 1433 for SQL Server and 3306 otherwise. A named instance with no
        // port gets 0 instead, and port 0 is accepted only in that case.
        int effectivePort = defaultPort ? protocol == "MSSQL" ? 1433 : 3306 : port;
        if (sqlServerInstance is not null && defaultPort) effectivePort = 0;
        // Rejects unparseable hosts, ports outside 0–65535, databases that are not plain
        // identifiers, empty or overlong user names, control characters in the user name, and
        // passwords longer than 2048 characters.
        if (Uri.CheckHostName(normalizedHost) == UriHostNameType.Unknown ||
            effectivePort is < 0 or > 65535 ||
            effectivePort == 0 && sqlServerInstance is null ||
            !FormCatalog.ValidIdentifier(database) ||
            username.Length is 0 or > 128 ||
            username.Any(char.IsControl) ||
            password.Length > 2048)
            throw new ApiException(422, "source_extdb_arguments",
                "Niepoprawny adres, port, baza lub dane logowania ExtDB.");
        if (protocol == "MSSQL")
        {
            // SQL Server takes no TLS files from the key and always uses VerifyFull. The literal
            // user name "Windows" is refused, so an explicit SQL login is required.
            if (tls is not null) throw InvalidTls();
            if (username.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                throw new ApiException(422, "source_extdb_arguments",
                    "ExtDB MSSQL wymaga jawnie zatwierdzonego konta SQL.");
            return new DbConnectionRequest(normalizedHost, effectivePort, database, username, password, "VerifyFull")
            { Protocol = "MSSQL", SqlServerInstance = sqlServerInstance };
        }
        bool loopback = IPAddress.TryParse(normalizedHost, out var address) && IPAddress.IsLoopback(address);
        return new(normalizedHost, effectivePort, database, username, password,
            loopback && tls is null ? "None" : "VerifyFull")
        { Protocol = protocol == "MYSQL" ? "MySQL" : "MariaDB", MySqlTls = tls };
    }

    internal static DbConnectionRequest ConstructorRequest(IReadOnlyList<object?> args)
    {
        // A DBF call with a count other than 11, or with an empty key in the 11th position, is
        // treated as a directory request and does not go through the 11-argument connection form.
        if (args.Count > 0 && PascalDatabaseHost.Text(args[0]).Trim()
            .Equals("DBF", StringComparison.OrdinalIgnoreCase) &&
            (args.Count != 11 || PascalDatabaseHost.Text(args[10]).Length == 0))
            return DbfRequest(SourceDbfDatabase.RequestDirectory(args));
        if (args.Count != 11)
            throw new ApiException(422, "source_extdb_arguments",
                "TDatabase.Create wymaga 11 argumentów.");
        return ConstructorConnection(args, mysqlOnly: false);
    }

    internal static DbConnectionRequest TimeoutConstructorRequest(IReadOnlyList<object?> args)
    {
        // Same as the 11-argument constructor but for MySQL and MariaDB only. The 12th argument is
        // a timeout in whole seconds from 0 to 60, where 0 stores null so the driver default
        // applies.
        if (args.Count != 12)
            throw new ApiException(422, "source_extdb_arguments",
                "TDatabase.CreateWithTimeout wymaga 12 argumentów.");
        DbConnectionRequest request = ConstructorConnection(args, mysqlOnly: true);
        if (!uint.TryParse(PascalDatabaseHost.Text(args[11]).Trim(),
            NumberStyles.None, CultureInfo.InvariantCulture, out uint seconds) ||
            seconds > 60)
            throw new ApiException(422, "source_extdb_arguments",
                "Podaj limit połączenia od 0 do 60 sekund. Wartość 0 wybiera limit domyślny.");
        return request with { MySqlConnectionTimeoutSeconds = seconds == 0 ? null : seconds };
    }

    private static DbConnectionRequest ConstructorConnection(IReadOnlyList<object?> args, bool mysqlOnly)
    {
        // Arguments 6 to 9 must be empty, so TLS files can come only through the key.
        if (args.Skip(6).Take(4).Any(arg => PascalDatabaseHost.Text(arg).Length != 0))
            throw new ApiException(422, "source_extdb_arguments",
                "Użyj klucza połączenia dla zatwierdzonych plików TLS MariaDB/MySQL. MSSQL korzysta z systemowego magazynu certyfikatów.");
        string key = PascalDatabaseHost.Text(args[10]);
        string[] values;
        MySqlTlsFiles? tls;
        if (key.Length == 0)
        {
            // Reorders the constructor positions into request order. Constructor argument 2 is
            // user, 3 is password, 4 is database and 5 is port.
            values = [.. new object?[] { args[0], args[1], args[5], args[4], args[2], args[3] }.Select(PascalDatabaseHost.Text)];
            tls = null;
        }
        else
        {
            (values, tls) = ReadConnectionKey(key);
        }
        string protocol = values[0].Trim().ToUpperInvariant();
        // The timeout constructor accepts only MYSQL and MARIADB. The plain constructor also
        // accepts the local-file protocols and both SQL Server names.
        bool supported = protocol is "MYSQL" or "MARIADB"
            || (!mysqlOnly && protocol is "MSSQL" or "MSSQL-ADO" or "SQLITE" or "ACCESS" or "SQLITE-UNI" or "FIREBIRD" or "DBF");
        if (!supported)
            throw new ApiException(422, "source_extdb_protocol",
                mysqlOnly
                    ? "TDatabase.CreateWithTimeout obsługuje odczyt MariaDB i MySQL."
                    : "Ten adapter TDatabase.Create obsługuje odczyt MariaDB, MySQL, MSSQL oraz lokalnych plików SQLite, Firebird, Access MDB i DBF.");
        return Request(values, tls);
    }

    private static DbConnectionRequest DbfRequest(string[] fields, MySqlTlsFiles? tls)
    {
        // DBF must be local: an empty host or loopback, port empty or "0", no user, no password
        // and no TLS. Only the directory field is kept, after SourceDbfDatabase validates it.
        string host = ConnectionHost(fields[1]);
        bool local = host.Length == 0 || IPAddress.TryParse(host, out IPAddress? address)
            && IPAddress.IsLoopback(address);
        if (!local || fields[2].Trim() is not ("" or "0") ||
            fields[4].Length != 0 || fields[5].Length != 0 || tls is not null)
            throw new ApiException(422, "source_dbf_arguments",
                "DBF wymaga lokalnego katalogu, bez zdalnego adresu, portu, danych logowania i TLS.");
        return DbfRequest(SourceDbfDatabase.ValidateDirectory(fields[3]));
    }

    /// <summary>
    /// Every network field is blank and SslMode is "None"; only the validated directory is carried.
    /// </summary>
    private static DbConnectionRequest DbfRequest(string directory)
        => new("", 0, directory, "", "", "None") { Protocol = "DBF" };

    private static DbConnectionRequest AccessRequest(string[] fields, MySqlTlsFiles? tls)
    {
        // Access has the same locality and empty-credential rules as DBF, but the database field
        // must pass SourceAccessDatabase.ValidatePath as a file path.
        string host = ConnectionHost(fields[1]);
        bool local = host.Length == 0 || IPAddress.TryParse(host, out IPAddress? address)
            && IPAddress.IsLoopback(address);
        if (!local ||
            fields[2].Trim() is not ("" or "0") ||
            fields[4].Length != 0 || fields[5].Length != 0 || tls is not null)
            throw new ApiException(422, "source_access_arguments",
                "Access MDB wymaga lokalnego pliku, bez zdalnego adresu, portu, danych logowania i TLS.");
        return new("", 0, SourceAccessDatabase.ValidatePath(fields[3]), "", "", "None")
        { Protocol = "Access" };
    }

    /// <summary>
    /// A local SQLite file named by its full path; the login fields are kept, since the approved
    /// profile of the file is matched on them.
    /// </summary>
    private static DbConnectionRequest SqliteRequest(string[] fields, MySqlTlsFiles? tls)
    {
        string host = ConnectionHost(fields[1]);
        bool local = host.Length == 0 || IPAddress.TryParse(host, out IPAddress? address)
            && IPAddress.IsLoopback(address);
        string database = fields[3];
        // Besides locality, the database must be a fully qualified path of 1 to 1000 characters.
        // User and password are not checked here.
        if (!local || fields[2].Trim() is not ("" or "0") || tls is not null ||
            database.Length is 0 or > 1000 || !Path.IsPathFullyQualified(database))
            throw new ApiException(422, "source_sqlite_arguments",
                "SQLite wymaga pełnej ścieżki lokalnego pliku bazy, bez zdalnego adresu, portu i TLS.");
        return new(host, 0, database, fields[4], fields[5], "None") { Protocol = "SQLite" };
    }

    private static DbConnectionRequest FirebirdRequest(string[] fields, MySqlTlsFiles? tls)
    {
        // Firebird files must be local, with no port and no password. The user may be empty or
        // SYSDBA, and either way the request always uses SYSDBA. The path must run on Windows, be
        // fully qualified, not be a UNC share, contain no control characters and end in .fdb or
        // .gdb.
        string host = ConnectionHost(fields[1]);
        bool local = host.Length == 0 || IPAddress.TryParse(host, out IPAddress? address)
            && IPAddress.IsLoopback(address);
        string database = fields[3];
        if (!local ||
            fields[2].Trim() is not ("" or "0") ||
            fields[4].Length != 0 && !fields[4].Equals("SYSDBA", StringComparison.OrdinalIgnoreCase) ||
            fields[5].Length != 0 || tls is not null || !OperatingSystem.IsWindows() ||
            database.Length is 0 or > 1000 || !Path.IsPathFullyQualified(database) ||
            database.StartsWith(@"\\", StringComparison.Ordinal) || database.Any(char.IsControl))
            throw InvalidFirebirdFile();
        string extension = Path.GetExtension(database).ToLowerInvariant();
        if (extension is not (".fdb" or ".gdb")) throw InvalidFirebirdFile();
        // GetFullPath normalises segments such as ".."; if the path cannot be normalised, the same
        // Firebird file error is raised.
        try { return new("", 0, Path.GetFullPath(database), "SYSDBA", "", "None") { Protocol = "Firebird" }; }
        catch (ArgumentException) { throw InvalidFirebirdFile(); }
    }

    private static ApiException InvalidFirebirdFile()
        => new(422, "source_extdb_firebird_file",
            "ExtDB Firebird wymaga zatwierdzonego lokalnego pliku FDB lub GDB, bez adresu zdalnego, portu i hasła.");

    private static ApiException InvalidSqliteFile()
        => new(422, "source_extdb_sqlite_file",
            "ExtDB SQLite wymaga zatwierdzonego lokalnego pliku bazy, bez adresu zdalnego, portu i hasła.");

    /// <summary>
    /// Expects a request built by SqliteRequest, whose fully qualified path makes GetPathRoot
    /// non-null. Files on non-fixed drives are refused.
    /// </summary>
    internal static async Task<SourceExternalDatabase> OpenSqliteAsync(DbConnectionRequest request, IReadOnlySet<string> tables, CancellationToken ct)
    {
        if (new DriveInfo(Path.GetPathRoot(request.Database)!).DriveType != DriveType.Fixed)
            throw InvalidSqliteFile();
        RelationalReadSource source = await RelationalReadSource.OpenAsync(request, ct);
        try
        {
            // Turns off trusted_schema and sets query_only before any catalog or script read, so
            // the connection cannot write through this object.
            await using var settings = source.Command(
                "PRAGMA trusted_schema=OFF; PRAGMA query_only=ON");
            await settings.ExecuteNonQueryAsync(ct);
            // Lists ordinary tables of the main schema only, leaving out the internal sqlite_
            // tables. Approval then keeps names that are also in the caller's set, compared
            // without case.
            await using var catalog = source.Command("""
                SELECT name FROM pragma_table_list
                WHERE "schema"='main' AND type='table' AND substr(lower(name),1,7)<>'sqlite_'
                """);
            await using var reader = await ErrorSqlCapture.ExecuteReaderAsync(
                catalog, source.Protocol, ct, CommandBehavior.Default);
            HashSet<string> approved = new(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync(ct))
            {
                string name = reader.GetString(0);
                if (tables.Contains(name)) approved.Add(name);
            }
            if (approved.Count == 0)
                throw new ApiException(422, "source_extdb_table",
                    "ExtDB SQLite nie znalazł zatwierdzonej tabeli fizycznej.");
            // No snapshot is passed, so the Firebird-only quoting rule in InvokeAsync does not
            // apply to SQLite.
            return new(source, request.Database, approved, ct);
        }
        catch
        {
            await source.DisposeAsync();
            throw;
        }
    }

    internal static async Task<SourceExternalDatabase> OpenFirebirdAsync(
        DbConnectionRequest request, IReadOnlySet<string> tables, IConfiguration configuration, CancellationToken ct)
    {
        if (new DriveInfo(Path.GetPathRoot(request.Database)!).DriveType != DriveType.Fixed)
            throw InvalidFirebirdFile();
        // The engine opens a prepared snapshot copy, not the named file. The copy's lifetime
        // passes to the returned object, which disposes it in DisposeAsync.
        FirebirdSnapshot copy = await FirebirdSnapshot.PrepareAsync(
            request.Database, configuration, ct);
        try
        {
            RelationalReadSource source = await RelationalReadSource.OpenAsync(
                request with { FirebirdCopy = copy }, ct);
            try
            {
                IReadOnlyList<RelationalReadSource.Table> catalog =
                    await source.TablesAsync(ct);
                // Approves base tables whose names are in the caller's set. Unlike SQLite and SQL
                // Server, an empty result is not rejected here.
                HashSet<string> approved = catalog
                    .Where(table => table.Kind == "BASE TABLE" &&
                        tables.Contains(table.PhysicalName))
                    .Select(table => table.PhysicalName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                return new(source, request.Database, approved, ct, copy);
            }
            catch
            {
                await source.DisposeAsync();
                throw;
            }
        }
        catch
        {
            copy.Dispose();
            throw;
        }
    }

    internal static async Task<SourceExternalDatabase> OpenSqlServerAsync(
        DbConnectionRequest request, IReadOnlySet<string>? tables, CancellationToken ct)
    {
        RelationalReadSource source = await RelationalReadSource.OpenAsync(request, ct);
        try
        {
            // The login's default schema must be dbo, because approval below keeps only dbo tables
            // and script queries name tables without a schema.
            await using var schema = source.Command("SELECT SCHEMA_NAME()");
            if (!Equals(await ErrorSqlCapture.ExecuteScalarAsync(schema, source.Protocol, ct), "dbo"))
                throw new ApiException(422, "source_extdb_mssql_schema",
                    "Konto ExtDB MSSQL wymaga domyślnego schematu dbo.");
            IReadOnlyList<RelationalReadSource.Table> catalog = await source.TablesAsync(ct);
            // A null table set approves every dbo base table with a valid identifier. Matching is
            // case-sensitive, unlike the SQLite and Firebird paths.
            HashSet<string> approved = catalog
                .Where(table => table is not null && table.Schema == "dbo" &&
                    table.Kind == "BASE TABLE" && FormCatalog.ValidIdentifier(table.PhysicalName) &&
                    (tables?.Contains(table.PhysicalName) ?? true))
                .Select(table => table.PhysicalName)
                .ToHashSet(StringComparer.Ordinal);
            if (approved.Count == 0)
                throw new ApiException(422, "source_extdb_table",
                    "ExtDB MSSQL nie znalazł zatwierdzonej tabeli fizycznej w schemacie dbo.");
            return new(source, request.Database, approved, ct);
        }
        catch
        {
            await source.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The decoded key holds protocol, host, port, user, password and database, then up to three
    /// TLS paths. The first six are reordered into request order. Decoding errors and field counts
    /// outside 6–9 raise the key error.
    /// </summary>
    private static (string[] Values, MySqlTlsFiles? Tls) ReadConnectionKey(string key)
    {
        string[] fields;
        try { fields = SourceConnectionKey.Decode(key).Split(';'); }
        catch (PascalRuntimeException) { throw InvalidKey(); }
        if (fields.Length is < 6 or > 9) throw InvalidKey();
        string ca = fields.ElementAtOrDefault(6) ?? "", certificate = fields.ElementAtOrDefault(7) ?? "", privateKey = fields.ElementAtOrDefault(8) ?? "";
        // A client certificate and its key must come together, and either needs a CA. A CA alone
        // is accepted. For example ";ca.pem" yields TLS (ca.pem, "", ""), and no CA yields no TLS
        // at all.
        if (certificate.Length == 0 != (privateKey.Length == 0) || ca.Length == 0 && certificate.Length != 0)
            throw InvalidTls();
        string[] values = [fields[0], fields[1], fields[2], fields[5], fields[3], fields[4]];
        return (values, ca.Length == 0 ? null : new MySqlTlsFiles(ca, certificate, privateKey));
    }

    /// <summary>
    /// Missing request values and missing configuration values both count as empty, so a request
    /// without TLS matches a section with no files. Comparison is exact and ordinal.
    /// </summary>
    internal static bool TlsMatches(MySqlTlsFiles? request, IConfiguration section)
        => (request?.CaFile ?? "") == (section["CaFile"] ?? "") &&
           (request?.CertificateFile ?? "") == (section["CertificateFile"] ?? "") &&
           (request?.KeyFile ?? "") == (section["KeyFile"] ?? "");

    /// <summary>
    /// Requests without TLS are returned unchanged. Each non-empty path must pass local database
    /// path validation and name a file of 1 byte to 1 MiB (1,048,576 bytes). Empty entries stay
    /// empty.
    /// </summary>
    internal static DbConnectionRequest ValidateTls(DbConnectionRequest request)
    {
        string LocalFile(string value)
        {
            if (value.Length == 0) return "";
            try
            {
                string path = RelationalReadSource.ValidateLocalDatabasePath(value, "TLS", "source_extdb_key_tls");
                long length = new FileInfo(path).Length;
                if (length is > 0 and <= 1_048_576) return path;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
            throw InvalidTls();
        }
        if (request.MySqlTls is not { } tls) return request;
        return request with
        {
            MySqlTls = new(LocalFile(tls.CaFile), LocalFile(tls.CertificateFile), LocalFile(tls.KeyFile))
        };
    }

    internal static ApiException InvalidTls()
        => new(422, "source_extdb_key_tls",
            "Klucz ExtDB wymaga zatwierdzonych, lokalnych plików TLS. Podaj certyfikat CA oraz opcjonalnie parę certyfikat i klucz klienta.");

    private static ApiException InvalidKey()
        => new(422, "source_extdb_key",
            "Klucz połączenia ExtDB jest nieprawidłowy. Sprawdź, czy został skopiowany w całości.");

    internal static async Task<SourceExternalDatabase> OpenAsync(DbConnectionRequest request, IReadOnlySet<string> tables, CancellationToken ct, PrestaWriteOperation.Target? stockTarget = null, long prestaProfile = 0, Func<PrestaWriteOperation?>? stockOperation = null, Action<string, PascalTableObject, bool>? orderCursor = null, long? orderShop = null, PascalDatabaseHost.PrestaOrderPosition? orderResume = null, PrestaProductScope? productScope = null, KsefGatewayOperation? gateway = null, PascalExecutionContext? context = null)
    {
        // With a gateway, the gateway opens and keeps the connection. Without one, a dedicated
        // MySQL read connection is opened here and disposed on failure.
        RelationalReadSource source = gateway is null
            ? await RelationalReadSource.OpenMySqlReadAsync(request, request.Protocol, ct)
            : await gateway.OpenAsync(request, ct);
        try
        {
            bool caseSensitive;
            await using (var mode = source.Command("SELECT @@SESSION.sql_mode, @@lower_case_table_names"))
            {
                await using var read = await MySqlReadLease.OpenAsync(mode, ct, source.Protocol, CommandBehavior.Default);
                if (!await read.Reader.ReadAsync(ct))
                    throw new ApiException(422, "source_extdb_sql_mode",
                        "Nie można odczytać trybu SQL zewnętrznej bazy.");
                string[] modes = PascalDatabaseHost.Text(read.Reader.GetValue(0)).Split(',');
                // Refuses sessions that use ANSI_QUOTES or NO_BACKSLASH_ESCAPES. addslashes
                // doubles backslashes and the query checks tokenise with the default quoting, so
                // either mode would change how quoted text is read.
                if (modes.Contains("ANSI_QUOTES") || modes.Contains("NO_BACKSLASH_ESCAPES"))
                    throw new ApiException(422, "source_extdb_sql_mode",
                        "Tryb cytowania zewnętrznej bazy jest niezgodny z zapytaniami ExtDB.");
                string nameCase = PascalDatabaseHost.Text(read.Reader.GetValue(1));
                // lower_case_table_names 1 or 2 means the server compares names without case, so
                // approval does the same. Value 0 or anything else keeps ordinal matching.
                caseSensitive = nameCase is not ("1" or "2");
            }
            IReadOnlyList<RelationalReadSource.Table> catalog = await source.TablesAsync(ct);
            IReadOnlySet<string> approved = ApprovedMySqlTables(tables, catalog, caseSensitive);
            // The order shop is resolved only when an order cursor is supplied. It may still come
            // back null when ps_orders has no id_shop column.
            long? resolvedOrderShop = orderCursor is null
                ? null
                : await ResolvePrestaOrderShopAsync(source, catalog, approved, orderShop, ct);
            // The table catalog is kept only when a product scope is set, because only the
            // product-locale lookup reads it later.
            return new SourceExternalDatabase(source, request.Database, approved, ct, stockTarget: stockTarget, prestaProfile: prestaProfile, stockOperation: stockOperation, orderCursor: orderCursor, orderShop: resolvedOrderShop, orderResume: orderResume, productScope: productScope, productCatalog: productScope is null ? null : catalog)
            { ksefWriter = gateway is null ? null : new KsefGatewayWriter(gateway, source, request, context!, approved, ct) };
        }
        catch
        {
            if (gateway is null) await source.DisposeAsync();
            throw;
        }
    }

    internal static ApiException PrestaOrderShopError(string message)
        => new(422, "source_extdb_presta_order_shop", message) { IsValidation = true };

    /// <summary>
    /// Requires approved ps_shop and ps_orders. The configured id is a long formatted with
    /// invariant digits, so inlining it into the SQL cannot add other text. LIMIT 2 is enough to
    /// tell one shop from several.
    /// </summary>
    private static async Task<long?> ResolvePrestaOrderShopAsync(RelationalReadSource source, IReadOnlyList<RelationalReadSource.Table> catalog, IReadOnlySet<string> approved, long? configured, CancellationToken ct)
    {
        if (!approved.Contains("ps_shop") || !approved.Contains("ps_orders"))
            throw PrestaOrderShopError("Import zamówień wymaga zatwierdzonych fizycznych tabel ps_shop i ps_orders.");
        string shops = "SELECT id_shop FROM ps_shop" +
            (configured is not null ? " WHERE id_shop=" + configured.Value.ToString(CultureInfo.InvariantCulture) : "") +
            " LIMIT 2";
        try
        {
            long shopId;
            await using (var command = source.Command(shops))
            {
                command.CommandTimeout = 15;
                await using var read = await MySqlReadLease.OpenAsync(command, ct, source.Protocol, CommandBehavior.Default);
                // The first id must be a positive plain integer. A second row means several shops
                // match, and a configured ShopId must then be set to choose one.
                if (!await read.Reader.ReadAsync(ct) ||
                    !long.TryParse(PascalDatabaseHost.Text(read.Reader.GetValue(0)),
                        NumberStyles.None, CultureInfo.InvariantCulture, out shopId) || shopId <= 0)
                    throw PrestaOrderShopError("Nie znaleziono sklepu w tabeli ps_shop.");
                if (await read.Reader.ReadAsync(ct))
                    throw PrestaOrderShopError("Baza zawiera kilka sklepów. Ustaw PrestaOrders:ShopId dla tego profilu.");
            }
            // Prefers an exact-name ps_orders entry and falls back to a case-insensitive match,
            // which covers servers that report names in another case.
            RelationalReadSource.Table? orders = catalog.FirstOrDefault(
                table => table.Kind == "BASE TABLE" && table.PhysicalName == "ps_orders") ??
                     catalog.First(table => table.Kind == "BASE TABLE" &&
                         table.PhysicalName.Equals("ps_orders", StringComparison.OrdinalIgnoreCase));
            IReadOnlyList<RelationalReadSource.Column> columns = await source.ColumnsAsync(orders, ct);
            // With an id_shop column the resolved shop id is returned for filtering. Without it, a
            // configured shop cannot be enforced and is an error, and an unconfigured profile
            // returns null so no shop filter is applied.
            if (columns.Any(column => column.Name.Equals("id_shop", StringComparison.OrdinalIgnoreCase)))
                return shopId;
            if (configured is not null)
                throw PrestaOrderShopError("Brakuje kolumny ps_orders.id_shop potrzebnej do ograniczenia importu do sklepu.");
            return null;
        }
        catch (MySqlException ex)
        {
            throw new ApiException(422, "source_extdb_presta_order_shop", "Nie można odczytać zakresu sklepów PrestaShop.", ex);
        }
    }

    /// <summary>
    /// Keeps base tables with valid identifiers, then intersects them with the caller's set when
    /// one is given. IntersectWith uses this set's comparer, so with caseSensitive false a catalog
    /// "PS_Orders" survives a requested "ps_orders" and keeps the server's spelling.
    /// </summary>
    internal static IReadOnlySet<string> ApprovedMySqlTables(IReadOnlySet<string>? tables, IReadOnlyList<RelationalReadSource.Table> catalog, bool caseSensitive)
    {
        HashSet<string> approved = catalog
            .Where(table => table.Kind == "BASE TABLE" && FormCatalog.ValidIdentifier(table.PhysicalName))
            .Select(table => table.PhysicalName)
            .ToHashSet(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        if (tables is not null) approved.IntersectWith(tables);
        return approved;
    }

    public object? GetMember(string name)
    {
        // Connected can be read after Free. Every other member requires an open connection.
        if (name.Equals("Connected", StringComparison.OrdinalIgnoreCase)) return !_closed && source.Connected;
        RequireOpen();
        return name.ToLowerInvariant() switch
        {
            "protocol" => source.Protocol switch { "MSSQL" => "mssql", "Firebird" => "firebird", "SQLite" => "sqlite", _ => "mysql" },
            "database" => database,
            "serverversion" => source.Version,
            _ => throw Unsupported()
        };
    }

    /// <summary>
    /// Only failures that DatabaseTransportFailure classifies as transport errors are turned into a
    /// 502 external-database error. Query and validation errors pass through unchanged.
    /// </summary>
    internal static async Task<T> WithTransportBoundaryAsync<T>(Func<Task<T>> operation, string protocol)
    {
        try { return await operation(); }
        catch (Exception ex) when (DatabaseTransportFailure.Is(ex))
        {
            throw ExternalTransportFailure(ex, protocol);
        }
    }

    private static ApiException ExternalTransportFailure(Exception error, string protocol)
    {
        // The translated connection error is both the message suffix and the inner exception, and
        // IsExternalDatabaseFailure marks the result for callers.
        ApiException translated = DatabaseConnectionErrors.Translate(error, protocol);
        return new ApiException(502, "source_extdb_transport",
            "Błąd osobnego połączenia SQL z bazą zewnętrzną. " + translated.Message, translated)
        { IsExternalDatabaseFailure = true };
    }

    /// <summary>
    /// Always claims the member. Unknown names and argument errors surface only when the returned
    /// task is awaited.
    /// </summary>
    public bool TryInvokeMemberAsync(string name, IReadOnlyList<object?> args,
        out ValueTask<object?> result)
    {
        result = InvokeWithTransportBoundaryAsync(name, args);
        return true;
    }

    private async ValueTask<object?> InvokeWithTransportBoundaryAsync(string name, IReadOnlyList<object?> args)
    {
        try { return await InvokeAsync(name, args); }
        catch (Exception ex)
        {
            // A failure after the gateway writer has written marks the whole gateway operation
            // failed, even if the failing call was only a read.
            ksefWriter?.FailIfWriting();
            if (DatabaseTransportFailure.Is(ex))
                throw ExternalTransportFailure(ex, source.Protocol);
            throw;
        }
    }

    private async ValueTask<object?> InvokeAsync(string name, IReadOnlyList<object?> args)
    {
        name = name.ToLowerInvariant();
        // Free is handled before RequireOpen, so calling it on a closed object still succeeds and
        // returns an empty string.
        if (name == "free")
        {
            await DisposeAsync();
            return "";
        }
        RequireOpen();
        ct.ThrowIfCancellationRequested();
        if (name == "addslashes")
        {
            // NUL characters become spaces and single quotes are doubled. Backslashes are doubled
            // only for MySQL and MariaDB. For example O'Brien becomes O''Brien everywhere, and a\b
            // becomes a\\b only on MySQL.
            string value = PascalDatabaseHost.Text(args[0]).Replace("\0", " ").Replace("'", "''");
            return source.Protocol is "MySQL" or "MariaDB" ? value.Replace(@"\", @"\\") : value;
        }
        // While a gateway writer exists, these three names never reach the read path or the insert
        // routing below.
        if (ksefWriter is not null &&
            name is "execsql" or "insert" or "fieldexists")
            return ksefWriter.Invoke(name, args);
        // A single-argument insert becomes a PrestaWriteInsert only while a stock operation is
        // active. The table must be an approved ps_stock_available, or ps_product or
        // ps_product_shop when PriceShop is positive, both product tables are approved and ps_shop
        // is approved unless ShopGroup is 0. Every other insert falls to the unsupported error
        // below.
        if (name == "insert" && args.Count == 1 && stockTarget is not null &&
            stockOperation?.Invoke() is not null &&
            PascalDatabaseHost.Text(args[0]) is var insertTable &&
            ((insertTable == "ps_stock_available" && tables.Contains(insertTable)) ||
            (insertTable is "ps_product" or "ps_product_shop" && stockTarget.PriceShop > 0 &&
                tables.Contains("ps_product") && tables.Contains("ps_product_shop") &&
                (stockTarget.ShopGroup == 0 || tables.Contains("ps_shop")))))
            return new PrestaWriteInsert(
                stockTarget, prestaProfile, stockOperation, insertTable);
        if (name is not ("getvalue" or "gettable" or "getvalue3" or "getansivalue" or "countsql"))
            throw Unsupported();
        bool tableRead = name == "gettable";
        // GetTable takes (sql, offset, limit); value reads always use limit 1. An unparsable
        // number becomes -1 and fails the range check.
        int offset = tableRead && args.Count > 1 ? PascalDatabaseHost.Integer(args[1], -1) : 0;
        int limit = tableRead && args.Count > 2 ? PascalDatabaseHost.Integer(args[2], -1)
            : !tableRead ? 1 : 0;
        // A two-argument GetTable treats its number as a limit. For example GetTable(q, 50) gives
        // offset 50 and limit 0, which is swapped to limit 50 and offset 0. A one-argument
        // GetTable keeps limit 0.
        if (tableRead && limit == 0)
        {
            limit = offset;
            offset = 0;
        }
        // At most three arguments, offset up to 100,000 and limit up to 10,000.
        if (args.Count > 3 || offset is < 0 or > 100_000 || limit is < 0 or > 10_000)
            throw new ApiException(422, "source_extdb_arguments",
                "Nieobsługiwany zakres lub sygnatura odczytu ExtDB.");
        string sql = PascalDatabaseHost.Text(args[0]);
        string originalSql = sql;
        // When an order cursor is attached, AdaptPrestaOrderRead may return a replacement page
        // query. That page must be read whole and is fixed at 100 rows.
        string? orderPage = tableRead && orderCursor is not null
            ? PascalDatabaseHost.AdaptPrestaOrderRead(sql, orderShop, orderResume) : null;
        if (orderPage is not null)
        {
            if (limit != 0 || offset != 0)
                throw new ApiException(422, "source_extdb_presta_checkpoint",
                    "Znacznik PrestaShop wymaga odczytu całej partii zamówień.");
            sql = orderPage;
            limit = 100;
        }
        // Only Firebird connections have a snapshot. Their queries may not contain double quotes,
        // backticks or backslashes anywhere, including inside literals.
        if (snapshot is not null && sql.AsSpan().IndexOfAny('"', '`', '\\') >= 0)
            throw new ApiException(422, "source_extdb_query_scope",
                "Odczyt ExtDB Firebird wymaga niecytowanych nazw oraz pojedynczych apostrofów w danych tekstowych.");
        // SQL Server text is rewritten by SourceSqlServerRead.Prepare. Other protocols are checked
        // as written.
        if (source.Protocol is "MSSQL") sql = SourceSqlServerRead.Prepare(sql, tables);
        else ValidateQuery(sql, database, tables, source.Protocol);
        try
        {
            // A full-table read during a stock operation may match the fixed price query. If it
            // does, it is rewritten and checked again, because the text changed.
            bool stockPriceMode = tableRead && offset == 0 && limit == 0 && stockOperation?.Invoke() is not null;
            string? stockPrice = stockPriceMode ? AdaptPrestaStockPrice(sql) : null;
            if (stockPrice is not null)
            {
                sql = stockPrice;
                ValidateQuery(sql, database, tables, source.Protocol);
            }
            // Product rewriting applies only when the script's query matches the fixed catalogue
            // or PS_LANG_DEFAULT shape token for token, ignoring case.
            bool productRead = tableRead && productScope is not null &&
                IsOriginalPrestaRead(sql, OriginalPrestaCatalogueTokens);
            bool productLanguage = name == "getvalue" && args.Count == 2 && productScope is not null &&
                IsOriginalPrestaRead(sql, OriginalPrestaLanguageTokens);
            if ((productRead || productLanguage) && productScope is not null && productCatalog is not null)
            {
                // The locale lookup runs at most once per object and is shared by the language
                // read and the catalogue read.
                PrestaProductLocale? locale = await (_prestaProductLocale ??=
                    ResolvePrestaProductLocaleAsync(source, tables, productCatalog, productScope, ct));
                // A multi-language schema answers the default-language query from the resolved
                // locale without running it. When the locale is null, the script's query runs as
                // written.
                if (productLanguage && locale is not null)
                    return locale.Language.ToString(CultureInfo.InvariantCulture);
                if (productRead)
                {
                    // Replaces the catalogue query with the shop- and language-scoped form and
                    // validates the new text.
                    sql = AdaptPrestaCatalogue(locale);
                    ValidateQuery(sql, database, tables, source.Protocol);
                }
            }
            await using var command = source.Command(sql);
            command.CommandTimeout = 15;
            await using var read = await MySqlReadLease.OpenAsync(command, ct, source.Protocol, CommandBehavior.Default);
            bool more = false;
            // MSSQL and stock-price reads pass the script's own text to the table reader; other
            // reads pass the text that runs. The callback exists only for order pages and records
            // in more that the reader invoked it.
            var table = await PascalDatabaseHost.ReadPascalTableAsync(read.Reader,
                source.Protocol is "MSSQL" || stockPrice is not null ? originalSql : sql,
                limit, offset, false, ct, orderPage is null ? null : () => { more = true; });
            if (tableRead)
            {
                // The rewritten price query uses LIMIT 2 instead of grouping, so a product with
                // two tax rows yields two rows and is rejected instead of being picked silently.
                if (stockPrice is not null && table.RowCount > 1)
                    throw PrestaProductScopeError("Zapytanie o cenę i VAT zwróciło kilka wierszy dla jednego produktu PrestaShop.");
                // This check walks the rows and then rewinds, so the script still starts at the
                // first row.
                if (productRead) RequireUniquePrestaProducts(table);
                // The order cursor gets the script's own SQL text, not the page rewrite, together
                // with the rows and the more flag.
                orderCursor?.Invoke(originalSql, table, more);
                return table;
            }
            // An empty result gives 0 for countsql. Other value reads return the second argument
            // as a default, or an empty string when there is none.
            if (table.End)
                return name == "countsql" ? 0 : args.Count > 1 ? PascalDatabaseHost.Text(args[1]) : "";
            // The third argument chooses the column, 0 by default. countsql reads the first cell
            // as an integer and falls back to 0.
            int column = args.Count > 2 ? PascalDatabaseHost.Integer(args[2], -1) : 0;
            return name == "countsql" ? PascalDatabaseHost.Integer(table.Cell(0), 0) : table.Cell(column);
        }
        catch (MySqlException ex)
        {
            throw new ApiException(422, "source_extdb_query",
                "Odczyt ExtDB został odrzucony przez serwer (kod " +
                ex.Number.ToString(CultureInfo.InvariantCulture) + ").", ex);
        }
        catch (FbException ex)
        {
            throw new ApiException(422, "source_extdb_query",
                "Odczyt ExtDB Firebird został odrzucony przez silnik (kod " + ex.ErrorCode.ToString(CultureInfo.InvariantCulture) + ").", ex);
        }
        catch (OdbcException ex)
        {
            throw new ApiException(422, "source_extdb_query", "Serwer MSSQL odrzucił źródłowy odczyt ExtDB.", ex);
        }
        catch (SqliteException ex)
        {
            throw new ApiException(422, "source_extdb_query", "SQLite odrzucił źródłowy odczyt ExtDB (kod " +
                ex.SqliteErrorCode.ToString(CultureInfo.InvariantCulture) + ").", ex);
        }
    }

    /// <summary>
    /// Words accepted before "(" for every protocol. ValidateReadExpressions rejects any other
    /// identifier followed by "(" unless a protocol-specific exception applies.
    /// </summary>
    private static readonly HashSet<string> ReadExpressions = new(new[]
        {
            "SELECT", "FROM", "JOIN", "WHERE", "ON", "AND", "OR", "NOT", "IN", "EXISTS",
            "HAVING", "WHEN", "THEN", "ELSE", "ABS", "AVG", "CAST", "CEIL", "COALESCE",
            "CONCAT", "COUNT", "DATE", "DATE_FORMAT", "FLOOR", "GROUP_CONCAT", "IF",
            "IFNULL", "LENGTH", "LOWER", "MAX", "MIN", "NULLIF", "ROUND", "SUBSTRING",
            "SUM", "TRIM", "UPPER"
        }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Extra functions allowed only on MySQL and MariaDB, in addition to ReadExpressions.
    /// </summary>
    private static readonly HashSet<string> MySqlReadFunctions = new(new[]
        {
            "CHAR", "CHAR_LENGTH", "CONVERT", "CURDATE", "CURRENT_DATE", "CURRENT_TIMESTAMP",
            "DATEDIFF", "DATE_ADD", "DATE_SUB", "DAY", "DAYOFWEEK", "FIND_IN_SET",
            "FROM_UNIXTIME", "GREATEST", "JSON_EXTRACT", "LEAST", "LEFT", "LPAD", "MD5",
            "MOD", "MONTH", "NOW", "RAND", "REPLACE", "ROW_NUMBER", "SEC_TO_TIME",
            "SHA1", "STR_TO_DATE", "SUBSTR", "SUBSTRING_INDEX", "TIME_FORMAT",
            "TIMESTAMPDIFF", "TO_BASE64", "UNIX_TIMESTAMP", "UUID", "VERSION", "WEEK", "YEAR"
        }, StringComparer.OrdinalIgnoreCase);

    internal static void ValidateQuery(string sql, string database, IReadOnlySet<string> tables, string protocol)
    {
        // The MySQL branch returns early. SQLite and other protocols go through ValidateReadTables
        // below.
        bool sqlite = protocol == "SQLite", mysql = protocol is "MySQL" or "MariaDB";
        if (mysql)
        {
            // Text must be 1 to 200,000 characters long with no NUL.
            if (sql.Length is > 200_000 or 0 || sql.Contains('\0')) throw PascalDatabaseHost.Failure("Niepoprawne zapytanie Pascal.");
            string[] commandTokens = [.. PascalDatabaseHost.Tokens(sql, true)];
            SourceSelectCtes selectCtes = SourceSelectCtes.Parse(commandTokens,
                token => FormCatalog.ValidIdentifier(token) ? token : null);
            HashSet<string> definedCtes = new(StringComparer.Ordinal);
            // Each CTE body is checked against approved tables plus the CTEs defined before it. A
            // body can therefore refer to earlier CTEs, while a reference to itself or a later CTE
            // is checked as a real table.
            foreach (SourceSelectCtes.Definition definition in selectCtes.Definitions)
            {
                string[] bodyTokens = commandTokens[definition.Start..definition.End];
                PascalDatabaseHost.ValidateMySqlReadTables(bodyTokens, database,
                    table =>
                    {
                        if (!tables.Contains(table))
                            throw new ApiException(403, "source_extdb_table",
                                "Tabela ExtDB nie jest zatwierdzona dla tego połączenia.");
                    }, definedCtes);
                ValidateReadExpressions(bodyTokens, sqlite: false, mysql: true);
                definedCtes.Add(definition.Name);
            }
            // MainSelect is 0 when no CTE list was parsed, and then the whole token list is
            // checked as the main query.
            string[] tokens = selectCtes.MainSelect == 0 ? commandTokens : commandTokens[selectCtes.MainSelect..];
            PascalDatabaseHost.ValidateMySqlReadTables(tokens, database,
                table =>
                {
                    if (!tables.Contains(table))
                        throw new ApiException(403, "source_extdb_table",
                            "Tabela ExtDB nie jest zatwierdzona dla tego połączenia.");
                }, definedCtes);
            ValidateReadExpressions(tokens, sqlite: false, mysql: true);
            return;
        }
        // SQLite table names are checked in schema "main"; other protocols use the connection's
        // database name.
        PascalDatabaseHost.ValidateReadTables(sql, sqlite ? "main" : database, table =>
        {
            if (!tables.Contains(table))
                throw new ApiException(403, "source_extdb_table",
                    "Tabela ExtDB nie jest zatwierdzona dla tego połączenia.");
        }, !sqlite);
        // SQLite identifiers must be bare, because a quoted or bracketed name could hide a table
        // from the checks above.
        if (sqlite && PascalDatabaseHost.ExactTokens(sql, false).Any(token =>
            token[0] == '"' || token == "[" || token == "]"))
            throw new ApiException(422, "source_extdb_query_scope",
                "Odczyt ExtDB SQLite wymaga identyfikatorów bez cudzysłowów i nawiasów kwadratowych.");
        ValidateReadExpressions(PascalDatabaseHost.Tokens(sql, !sqlite), sqlite, mysql: false);
    }

    /// <summary>
    /// Rejects variables (@ or :), INTO, FOR, PROCEDURE and TABLE anywhere. Any identifier followed
    /// by "(" must be an allowed function or a permitted keyword. For example COUNT(*) passes,
    /// SLEEP(1) fails, and db.fn(x) fails because of the preceding dot.
    /// </summary>
    private static void ValidateReadExpressions(IReadOnlyList<string> tokens, bool sqlite, bool mysql)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            string token = tokens[i].ToUpperInvariant();
            bool call = i + 1 < tokens.Count && tokens[i + 1] == "(";
            // Outside MySQL, FROM, JOIN, STRAIGHT_JOIN or a comma followed by "(" is accepted only
            // when SELECT comes next. So "FROM (SELECT" passes and a parenthesised join list
            // fails.
            bool derivedTable = !mysql && call && token is "FROM" or "JOIN" or "STRAIGHT_JOIN" or "," &&
                (i + 2 >= tokens.Count || !tokens[i + 2].Equals("SELECT", StringComparison.OrdinalIgnoreCase));
            // Keywords that may legally come before "(" are accepted: ORDER BY or GROUP BY,
            // PARTITION BY on MySQL, and OVER directly after ")" on MySQL, as in ROW_NUMBER() OVER
            // (...).
            bool windowClause = token == "BY" && i > 0 && (
                tokens[i - 1].Equals("ORDER", StringComparison.OrdinalIgnoreCase) ||
                tokens[i - 1].Equals("GROUP", StringComparison.OrdinalIgnoreCase) ||
                mysql && tokens[i - 1].Equals("PARTITION", StringComparison.OrdinalIgnoreCase));
            bool windowClauseOpen = mysql && token == "OVER" && i > 0 && tokens[i - 1] == ")";
            if (token is "@" or ":" or "INTO" or "FOR" or "PROCEDURE" or "TABLE" ||
                derivedTable ||
                (sqlite && call && token == "<LITERAL>") ||
                (call && FormCatalog.ValidIdentifier(token) && (
                    (i > 0 && tokens[i - 1] == ".") ||
                    (!ReadExpressions.Contains(token) && !windowClause && !windowClauseOpen &&
                    (!mysql || (!MySqlReadFunctions.Contains(token) &&
                        !(token == "DECIMAL" && IsDecimalCast(tokens, i))))))))
                throw new ApiException(422, "source_extdb_query_scope",
                    "Zapytanie ExtDB zawiera zmienną, blokadę, procedurę lub funkcję spoza zakresu odczytu.");
        }
    }

    /// <summary>
    /// Accepts DECIMAL( only as the target type of a CAST. For CAST(price AS DECIMAL(10,2)),
    /// DECIMAL is at index 4, AS is at 3, and the backward scan skips "price" and reaches the "("
    /// at 1 with depth 0, so tokens[0] must be CAST.
    /// </summary>
    private static bool IsDecimalCast(IReadOnlyList<string> tokens, int typeIndex)
    {
        if (typeIndex < 3 || !tokens[typeIndex - 1].Equals("AS", StringComparison.OrdinalIgnoreCase))
            return false;
        int insideNestedCall = 0;
        // Closing brackets raise the depth so that inner calls such as ROUND(x,2) inside the cast
        // are skipped. The loop stops at index 1, so tokens[index - 1] always exists.
        for (int index = typeIndex - 2; index > 0; index--)
        {
            if (tokens[index] == ")") insideNestedCall++;
            else if (tokens[index] == "(")
            {
                if (insideNestedCall == 0)
                    return tokens[index - 1].Equals("CAST", StringComparison.OrdinalIgnoreCase);
                insideNestedCall--;
            }
        }
        return false;
    }

    /// <summary>
    /// Blocks on InvokeAsync directly. Unlike TryInvokeMemberAsync, it neither translates transport
    /// errors nor marks the gateway writer failed.
    /// </summary>
    public object? InvokeMember(string name, IReadOnlyList<object?> args)
        => InvokeAsync(name, args).GetAwaiter().GetResult();

    public void SetMember(string name, object? value) => throw Unsupported();
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw Unsupported();
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Unsupported();
    private void RequireOpen()
    {
        // A dropped connection counts as closed even if Free was never called.
        if (_closed || !source.Connected)
            throw new ApiException(422, "source_extdb_closed", "Połączenie ExtDB zostało zamknięte.");
    }
    private static ApiException Unsupported() => new(422, "source_extdb_read_only",
        "Połączenie ExtDB dopuszcza wyłącznie obsługiwane operacje odczytu.");

    public async ValueTask DisposeAsync()
    {
        // Idempotent. The flag is set before disposal, so a failing dispose is never retried.
        if (_closed) return;
        _closed = true;
        // A gateway-owned source is left open. The listed driver errors during disposal are
        // swallowed, and the Firebird snapshot copy is always released.
        try { if (ksefWriter is null) await source.DisposeAsync(); }
        catch (Exception ex) when (ex is MySqlException or FbException or OdbcException or InvalidOperationException) { }
        finally { snapshot?.Dispose(); }
    }

    /// <summary>
    /// Any validation failure returns null rather than throwing, so callers can skip profiles they
    /// cannot use.
    /// </summary>
    internal static DbConnectionRequest? SavedProfileRequest(string[] fields, string key, bool cloud)
    {
        try
        {
            if (cloud)
            {
                // A cloud key longer than 11 characters is decoded as a protected cloud profile.
                // Otherwise the saved fields are used, and SslMode follows the same rules as Request.
                string[]? cloudFields = key.Length > 11 ? CloudProfileFields(key) : fields;
                return cloudFields is null ? null : Request(cloudFields, null);
            }
            // A local profile with a key takes every field and any TLS files from the key. Without
            // a key, the saved fields are used as they stand, with no TLS.
            if (key.Length != 0)
            {
                var decoded = ReadConnectionKey(key);
                return Request(decoded.Values, decoded.Tls);
            }
            return Request(fields, null);
        }
        catch (ApiException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for keys over 250,000 characters, for invalid Base64, and for text that lacks
    /// any of the five required entries.
    /// </summary>
    private static string[]? CloudProfileFields(string key)
    {
        if (key.Length > 250_000) return null;
        byte[]? protectedBytes = null;
        try
        {
            protectedBytes = Convert.FromBase64String(key);
            // Each decoded byte is XORed with the mask, repeated as needed, before the bytes are
            // read as ANSI text.
            ReadOnlySpan<byte> mask = "CLOUD_PROFILE_MASK_PLACEHOLDER"u8;
            for (int i = 0; i < protectedBytes.Length; i++)
                protectedBytes[i] ^= mask[i % mask.Length];
            var plain = PascalNativeBase64.AnsiText(protectedBytes);
            // When the marker word checked for here is missing, the text is treated as another
            // Base64 layer and decoded once more.
            if (!plain.Contains("danych", StringComparison.Ordinal))
                plain = PascalNativeBase64.Decode(plain);
            // Only the text before the first "FTP" is parsed. "<br>" counts as a line break, each
            // line splits at the first ": ", and the first value for a name wins.
            string serialized = plain.Split("FTP", 2)[0];
            Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
            foreach (string line in serialized.Replace("<br>", "\r\n", StringComparison.Ordinal).Split("\r\n"))
            {
                int separator = line.IndexOf(": ", StringComparison.Ordinal);
                if (separator > 0) values.TryAdd(line[..separator], line[(separator + 2)..]);
            }
            string[] names = ["Adres serwera", "Port", "Nazwa bazy danych", "Uzytkownik", "Haslo"];
            // The five values go in host, port, database, user, password order after a fixed
            // "mysql" protocol, which matches the field order Request expects.
            return names.All(values.ContainsKey)
                ? new[] { "mysql" }.Concat(names.Select(name => values[name])).ToArray()
                : null;
        }
        catch (FormatException) { return null; }
        finally
        {
            // The decoded buffer is zeroed on every exit path, including errors.
            if (protectedBytes is not null)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    /// <summary>
    /// Compares exact token sequences ignoring case, so layout and whitespace may differ but any
    /// added or reordered token fails the match.
    /// </summary>
    private static bool IsOriginalPrestaRead(string sql, IReadOnlyList<string> shape)
    {
        IReadOnlyList<string> tokens = PascalDatabaseHost.ExactTokens(sql, true);
        return tokens.SequenceEqual(shape, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only plain positive integers: "12" gives 12, while "0", "-1" or " 12" give null.
    /// </summary>
    internal static long? ProductScopeId(string? value)
        => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long id) && id > 0
            ? id : null;

    internal static ApiException PrestaProductScopeError(string message)
        => new(422, "source_extdb_presta_product_scope", message) { IsValidation = true };

    /// <summary>
    /// Matches the fixed price prefix, one integer literal and the GROUP BY tail, then rebuilds the
    /// query without grouping and with LIMIT 2. For example "... = 42 GROUP BY
    /// ps_product.id_product" becomes "... = 42 LIMIT 2". Anything else returns null and the query
    /// runs unchanged.
    /// </summary>
    private static string? AdaptPrestaStockPrice(string sql)
    {
        IReadOnlyList<string> tokens = PascalDatabaseHost.ExactTokens(sql, true);
        int literal = OriginalPrestaStockPricePrefix.Count;
        if (tokens.Count != literal + 1 + OriginalPrestaStockPriceGrouping.Count ||
            !tokens.Take(literal).SequenceEqual(OriginalPrestaStockPricePrefix, StringComparer.OrdinalIgnoreCase) ||
            !tokens.Skip(literal + 1).SequenceEqual(OriginalPrestaStockPriceGrouping, StringComparer.OrdinalIgnoreCase) ||
            !long.TryParse(tokens[literal], NumberStyles.None, CultureInfo.InvariantCulture, out long product))
            return null;
        return PrestaStockPrice + product.ToString(CultureInfo.InvariantCulture) + " LIMIT 2";
    }

    /// <summary>
    /// Optional filters applied to ps_shop when choosing the catalogue shop; null leaves that
    /// column unfiltered.
    /// </summary>
    internal sealed record PrestaProductScope(long? ShopId, long? GroupId);

    private sealed record PrestaProductLocale(long Shop, long Language);

    /// <summary>
    /// Both join texts must stay exact substrings of ProductCatalogue, because AdaptPrestaCatalogue
    /// swaps them with Replace and a mismatch would leave the query unscoped.
    /// </summary>
    private const string ProductLanguageJoin = "LEFT OUTER JOIN ps_product_lang ON ps_product.id_product = ps_product_lang.id_product";
    private const string ProductVariantJoin = "LEFT OUTER JOIN ps_product_attribute ON ps_product_attribute.id_product = ps_product.id_product";
    /// <summary>
    /// The same text as OriginalPrestaCatalogue without its GROUP BY. The adapted query uses ORDER
    /// BY instead, so duplicate rows stay visible.
    /// </summary>
    private const string ProductCatalogue = """
        SELECT ps_product.id_product, ps_product_attribute.id_product_attribute, ps_product.reference,
            ps_product.wholesale_price, ps_product.price, ps_tax.rate,
            ps_product.date_add AS ps_product_date_add, ps_product.date_upd AS ps_product_date_upd,
            ps_product_lang.name AS ps_product_lang_name, ps_manufacturer.name AS ps_manufacturer_name,
            ps_product_lang.description
        FROM ps_product
        LEFT OUTER JOIN ps_product_lang ON ps_product.id_product = ps_product_lang.id_product
        LEFT OUTER JOIN ps_manufacturer ON ps_product.id_manufacturer = ps_manufacturer.id_manufacturer
        LEFT OUTER JOIN ps_tax ON ps_product.id_tax_rules_group = ps_tax.id_tax
        LEFT OUTER JOIN ps_product_attribute ON ps_product_attribute.id_product = ps_product.id_product
        """;

    /// <summary>
    /// The exact catalogue query scripts send. Only this shape, compared token for token, triggers
    /// the scoped rewrite.
    /// </summary>
    internal const string OriginalPrestaCatalogue = """
        SELECT ps_product.id_product, ps_product_attribute.id_product_attribute, ps_product.reference,
            ps_product.wholesale_price, ps_product.price, ps_tax.rate,
            ps_product.date_add AS ps_product_date_add, ps_product.date_upd AS ps_product_date_upd,
            ps_product_lang.name AS ps_product_lang_name, ps_manufacturer.name AS ps_manufacturer_name,
            ps_product_lang.description
        FROM ps_product
        LEFT OUTER JOIN ps_product_lang ON ps_product.id_product = ps_product_lang.id_product
        LEFT OUTER JOIN ps_manufacturer ON ps_product.id_manufacturer = ps_manufacturer.id_manufacturer
        LEFT OUTER JOIN ps_tax ON ps_product.id_tax_rules_group = ps_tax.id_tax
        LEFT OUTER JOIN ps_product_attribute ON ps_product_attribute.id_product = ps_product.id_product
        GROUP BY ps_product.id_product, ps_product_attribute.id_product_attribute
        """;
    private static readonly IReadOnlyList<string> OriginalPrestaCatalogueTokens =
        PascalDatabaseHost.ExactTokens(OriginalPrestaCatalogue, true);
    private static readonly IReadOnlyList<string> OriginalPrestaLanguageTokens =
        PascalDatabaseHost.ExactTokens("SELECT value FROM ps_configuration WHERE name='PS_LANG_DEFAULT'", true);

    /// <summary>
    /// Ends at "=". The text serves both as the prefix matched in script queries and as the start
    /// of the rewritten query, so changing it changes both.
    /// </summary>
    private const string PrestaStockPrice = """
        SELECT ps_product.id_product, ps_product.price, ps_tax.rate
        FROM ps_product
        LEFT OUTER JOIN ps_tax ON ps_product.id_tax_rules_group = ps_tax.id_tax
        WHERE ps_product.id_product =
        """;
    private static readonly IReadOnlyList<string> OriginalPrestaStockPricePrefix =
        PascalDatabaseHost.ExactTokens(PrestaStockPrice, true);
    private static readonly IReadOnlyList<string> OriginalPrestaStockPriceGrouping =
        PascalDatabaseHost.ExactTokens("GROUP BY ps_product.id_product", true);

    /// <summary>
    /// Returns null when ps_product_lang has neither id_shop nor id_lang, and the catalogue is then
    /// only reordered. Having just one of the two is an error. Having both requires the shop tables
    /// and resolves one shop and its default language.
    /// </summary>
    private static async Task<PrestaProductLocale?> ResolvePrestaProductLocaleAsync(
        RelationalReadSource source, IReadOnlySet<string> approved,
        IReadOnlyList<RelationalReadSource.Table> catalog, PrestaProductScope scope,
            CancellationToken ct)
    {
        async Task<HashSet<string>> ColumnsAsync(string name)
        {
            // Prefers an exact-name catalog entry and falls back to a case-insensitive match. A
            // missing table is a scope error.
            RelationalReadSource.Table table = catalog.FirstOrDefault(
                table => table.Kind == "BASE TABLE" && table.PhysicalName == name) ??
                catalog.FirstOrDefault(table => table.Kind == "BASE TABLE" &&
                    table.PhysicalName.Equals(name, StringComparison.OrdinalIgnoreCase)) ??
                throw PrestaProductScopeError("Brakuje fizycznej tabeli " + name + " w katalogu PrestaShop.");
            IReadOnlyList<RelationalReadSource.Column> columns = await source.ColumnsAsync(table, ct);
            return columns.Select(column => column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        if (!approved.Contains("ps_product_lang"))
            throw PrestaProductScopeError("Katalog produktów wymaga zatwierdzonej tabeli ps_product_lang.");
        HashSet<string> language = await ColumnsAsync("ps_product_lang");
        bool shop = language.Contains("id_shop"), lang = language.Contains("id_lang");
        if (!shop && !lang) return null;
        if (!shop || !lang)
            throw PrestaProductScopeError("Tabela ps_product_lang musi zawierać obie kolumny id_shop i id_lang.");
        if (!approved.Contains("ps_shop") || !approved.Contains("ps_product_shop") ||
            !approved.Contains("ps_product_attribute_shop") || !approved.Contains("ps_configuration"))
            throw PrestaProductScopeError("Katalog wielojęzyczny wymaga zatwierdzonych tabel ps_shop, ps_product_shop, ps_product_attribute_shop i ps_configuration.");
        var (selectedShop, selectedGroup) = await ReadPrestaCatalogueShopAsync(source, scope, ct);
        HashSet<string> configurationColumns = await ColumnsAsync("ps_configuration");
        long selectedLanguage = await ReadPrestaCatalogueLanguageAsync(source,
            configurationColumns, selectedShop, selectedGroup, ct);
        return new(selectedShop, selectedLanguage);
    }

    private static async Task<(long Shop, long Group)> ReadPrestaCatalogueShopAsync(
        RelationalReadSource source, PrestaProductScope scope, CancellationToken ct)
    {
        // Both filters come from longs formatted with invariant digits. LIMIT 2 detects when the
        // filters still leave more than one shop.
        string filter = scope.ShopId is { } shopId
            ? FormattableString.Invariant($" AND id_shop={shopId}") : "";
        if (scope.GroupId is { } groupId)
            filter += FormattableString.Invariant($" AND id_shop_group={groupId}");
        await using var command = source.Command(
            "SELECT id_shop,id_shop_group FROM ps_shop WHERE id_shop>0" + filter + " LIMIT 2");
        command.CommandTimeout = 15;
        await using var read = await MySqlReadLease.OpenAsync(command, ct,
            source.Protocol, CommandBehavior.Default);
        if (!await read.Reader.ReadAsync(ct))
            throw PrestaProductScopeError("Nie znaleziono zatwierdzonego sklepu katalogu w tabeli ps_shop.");
        long shop = read.Reader.GetInt64(0), group = read.Reader.GetInt64(1);
        if (await read.Reader.ReadAsync(ct))
            throw PrestaProductScopeError("Katalog obejmuje kilka sklepów. Ustaw PrestaProducts:ShopId dla tego profilu.");
        return (shop, group);
    }

    private static async Task<long> ReadPrestaCatalogueLanguageAsync(
        RelationalReadSource source, IReadOnlySet<string> columns,
        long shop, long group, CancellationToken ct)
    {
        // Missing id_shop or id_shop_group columns are read as 0, so a table without them yields
        // only global rows.
        string selectedShop = columns.Contains("id_shop") ? "COALESCE(id_shop,0)" : "0";
        string selectedGroup = columns.Contains("id_shop_group") ? "COALESCE(id_shop_group,0)" : "0";
        // Rank 2 means the row is set for this shop, 1 for its group, and 0 is global. For shop 3
        // in group 1, rows (3,x), (0,1) and (0,0) rank 2, 1 and 0 and the shop row wins. Rows for
        // other shops or groups are excluded.
        await using var command = source.Command(FormattableString.Invariant($$"""
            SELECT value, CASE WHEN {{selectedShop}}={{shop}} THEN 2 WHEN {{selectedGroup}}>0 THEN 1 ELSE 0 END AS precedence
            FROM ps_configuration
            WHERE name='PS_LANG_DEFAULT' AND ({{selectedShop}}={{shop}} OR ({{selectedShop}}=0 AND {{selectedGroup}} IN (0,{{group}})))
            ORDER BY precedence DESC LIMIT 2
            """));
        command.CommandTimeout = 15;
        await using var read = await MySqlReadLease.OpenAsync(command, ct,
            source.Protocol, CommandBehavior.Default);
        // The top value must be a positive integer language id.
        if (!await read.Reader.ReadAsync(ct) ||
            ProductScopeId(PascalDatabaseHost.Text(read.Reader.GetValue(0))) is not { } language)
            throw PrestaProductScopeError("Brak dodatniego PS_LANG_DEFAULT dla wybranego sklepu PrestaShop.");
        int precedence = read.Reader.GetInt32(1);
        // Two rows with the same top rank are ambiguous and rejected, whichever value they hold.
        if (await read.Reader.ReadAsync(ct) && read.Reader.GetInt32(1) == precedence)
            throw PrestaProductScopeError("Konfiguracja PS_LANG_DEFAULT zawiera kilka wartości na tym samym poziomie dla wybranego sklepu.");
        return language;
    }

    /// <summary>
    /// Both forms end with an ORDER BY on product and attribute, which RequireUniquePrestaProducts
    /// needs because it compares only adjacent rows.
    /// </summary>
    private static string AdaptPrestaCatalogue(PrestaProductLocale? locale)
    {
        if (locale is null)
            return ProductCatalogue + "\nORDER BY ps_product.id_product, ps_product_attribute.id_product_attribute";
        // Keeps only products linked to the chosen shop, and limits language rows to that shop and
        // language.
        string language = FormattableString.Invariant($"""
            INNER JOIN ps_product_shop ON ps_product_shop.id_product = ps_product.id_product AND ps_product_shop.id_shop = {locale.Shop}
            {ProductLanguageJoin} AND ps_product_lang.id_shop = {locale.Shop} AND ps_product_lang.id_lang = {locale.Language}
            """);
        // Variants are kept only if they have a row in ps_product_attribute_shop for the chosen
        // shop. Products keep their row with a null variant when none match.
        string variants = FormattableString.Invariant($"""
            {ProductVariantJoin}
                AND EXISTS (SELECT 1 FROM ps_product_attribute_shop
                    WHERE ps_product_attribute_shop.id_product_attribute = ps_product_attribute.id_product_attribute
                    AND ps_product_attribute_shop.id_shop = {locale.Shop})
            """);
        return ProductCatalogue.Replace(ProductLanguageJoin, language, StringComparison.Ordinal)
            .Replace(ProductVariantJoin, variants, StringComparison.Ordinal) +
            "\nORDER BY ps_product.id_product, ps_product_attribute.id_product_attribute";
    }

    /// <summary>
    /// Rejects two adjacent rows with the same product and variant cells. It walks with Next and
    /// then calls MoveFirst so the script reads from the first row.
    /// </summary>
    private static void RequireUniquePrestaProducts(PascalTableObject table)
    {
        (string Product, string Attribute)? previous = null;
        while (!table.End)
        {
            var current = (table.Cell(0), table.Cell(1));
            if (previous is { } seen && seen.Product == current.Item1 && seen.Attribute == current.Item2)
                throw PrestaProductScopeError($"Katalog zwrócił kilka wierszy dla produktu ID {current.Item1}, wariant ID {current.Item2}.");
            previous = current;
            table.InvokeMember("Next", Array.Empty<object?>());
        }
        table.InvokeMember("MoveFirst", Array.Empty<object?>());
    }

    /// <summary>
    /// Wraps a PascalDatabaseHost on the gateway's session and allows only fixed statement shapes,
    /// chosen by the calling unit and routine and limited to approved tables. Any failure marks the
    /// gateway operation failed.
    /// </summary>
    private sealed class KsefGatewayWriter
    {
        private readonly PascalExecutionContext context;
        private readonly string protocol;
        private readonly IReadOnlySet<string> tables;
        private readonly PascalDatabaseHost host;
        private readonly KsefGatewayOperation operation;

        internal KsefGatewayWriter(KsefGatewayOperation operation,
            RelationalReadSource source, DbConnectionRequest request,
            PascalExecutionContext context, IReadOnlySet<string> tables, CancellationToken ct)
        {
            this.context = context;
            this.operation = operation;
            this.tables = tables;
            protocol = request.Protocol;
            var session = source.Session;
            // Every statement run by the inner host must validate as writing exactly one table
            // that RequireTable allows for the current caller. Passing the check records that the
            // operation has writes.
            host = new PascalDatabaseHost(session.Item1, session.Item2,
                new ConnectionInfo(request.Host, request.Port, request.Database, request.Username, request.SslMode,
                    source.Version, DateTimeOffset.UtcNow) { Protocol = request.Protocol }, context,
                true, ct, null, statement =>
                {
                    IReadOnlyList<string> writes = PascalDatabaseHost.ValidateStatement(statement,
                        request.Database, true, RequireTable);
                    if (writes.Count != 1) throw Denied();
                    operation.HasWrites = true;
                }, null) { KsefGatewayWrite = true };
        }

        public object? Invoke(string name, IReadOnlyList<object?> args)
        {
            // Any exception, including a denial, marks the operation failed before it propagates.
            try { return InvokeCore(name, args); }
            catch { operation.Failed = true; throw; }
        }

        public void FailIfWriting()
        {
            // Has an effect only after a write. A read error before any write leaves the operation
            // unmarked.
            if (operation.HasWrites) operation.Failed = true;
        }

        private object? InvokeCore(string name, IReadOnlyList<object?> args)
        {
            // fieldexists is allowed only from the table-sync routine, for a table it may write.
            // Any other fieldexists call falls through to the denial below.
            if (name == "fieldexists" && args.Count == 2)
            {
                var lookupCaller = Site();
                if (lookupCaller.Unit == "functions_synch" &&
                    lookupCaller.Routine == "synchronizujtabele")
                {
                    RequireTable(PascalDatabaseHost.Text(args[1]));
                    return host.InvokeMember(name, args);
                }
            }
            if (name == "insert" && args.Count == 1)
            {
                RequireTable(PascalDatabaseHost.Text(args[0]));
                // The insert object is wrapped so that its execution is limited and its failures
                // also mark the operation.
                return new GatewayInsert((PascalInsertObject)host.InvokeMember(name, args), protocol, operation);
            }
            if (name != "execsql" || args.Count != 1) throw Denied();
            // Statements are compared as lower-cased tokens, so only these exact shapes pass,
            // whatever their case or spacing.
            string[] statement = [.. PascalDatabaseHost.Tokens(PascalDatabaseHost.Text(args[0]), true)
                .Select(token => token.ToLowerInvariant())];
            switch (statement)
            {
                // TRUNCATE TABLE is run as DELETE FROM, and only from the KSeF sync routine on one
                // of its settings tables.
                case ["truncate", "table", var truncate]:
                {
                    var truncateCaller = Site();
                    if (truncateCaller.Unit != "functions_ksef_desktop" ||
                        truncateCaller.Routine != "synchronizuj_ksef2") break;
                    RequireTable(truncate);
                    return host.Execute("DELETE FROM " + PascalDatabaseHost.Identifier(truncate));
                }
                // Deleting a single row by id is allowed from the table-sync routine. The id is
                // inlined only after PositiveId confirms it is plain positive digits.
                case ["delete", "from", var delete, "where", "id", "=", var id]:
                {
                    string table = delete;
                    var settingsCaller = Site();
                    if (settingsCaller.Unit != "functions_synch" ||
                        settingsCaller.Routine != "synchronizujtabele" || !PositiveId(id)) break;
                    RequireTable(table);
                    return host.Execute("DELETE FROM " + PascalDatabaseHost.Identifier(table) + " WHERE id=" + id);
                }
                // Document-line deletes by positive document id on the two _pr tables.
                // RequireTable still allows each table only for its own document-sync routine.
                case ["delete", "from", var delete, "where", "1", "=", "1",
                    "and", "id_dokumentu", "=", var suggested, "and", "id_dokumentu", ">", "0"]:
                {
                    string table = delete;
                    bool suggestedRequest = (table == "dk_faktury_pr" || table == "dk_zamowienia_pr") && PositiveId(suggested);
                    if (suggestedRequest)
                    {
                        RequireTable(table);
                        return host.Execute("DELETE FROM " + PascalDatabaseHost.Identifier(table) +
                            " WHERE id_dokumentu=" + suggested);
                    }
                    break;
                }
            }
            throw Denied();
        }

        private (string Unit, string Routine) Site()
        {
            // With no active call site the pair is empty strings, which matches no rule, so every
            // write is denied.
            PascalHostCallSite? site = context.ActiveHostCallSite;
            return site is null ? ("", "") : (site.UnitName.ToLowerInvariant(),
                site.Routine.ToLowerInvariant());
        }

        private void RequireTable(string table)
        {
            var caller = Site();
            // The allowed tables depend on the calling routine: settings tables for the KSeF sync,
            // settings plus related tables for table sync, and an invoice or order pair for each
            // document routine. The table must also be approved for this connection.
            bool allowed = caller switch
            {
                ("functions_ksef_desktop", "synchronizuj_ksef2") => Settings.Contains(table),
                ("functions_synch", "synchronizujtabele") =>
                    Settings.Contains(table) || Related.Contains(table),
                ("functions_ksef_desktop1", "synchronizujdk_fakturyksef") =>
                    table is "dk_faktury" or "dk_faktury_pr",
                ("functions_ksef_desktop1", "synchronizujdk_zamowieniaksef") =>
                    table is "dk_zamowienia" or "dk_zamowienia_pr",
                _ => false
            };
            if (!allowed || !tables.Contains(table)) throw Denied();
        }

        /// <summary>
        /// Tables the KSeF sync and table-sync routines may rewrite.
        /// </summary>
        private static readonly HashSet<string> Settings = new(StringComparer.OrdinalIgnoreCase)
        {
            "dk_company", "dk_kontabankowe", "dk_wersje", "dk_wydruk_opc", "dk_symbols", "dk_variables"
        };
        /// <summary>
        /// Extra tables only the table-sync routine may write.
        /// </summary>
        private static readonly HashSet<string> Related = new(StringComparer.OrdinalIgnoreCase)
        {
            "dk_dodatkowyopis", "dk_faktury_ksef_rozliczenie", "dk_kasa", "dk_faktury_podmiot",
            "dk_bilingi_pr", "dk_bilingi", "dk_seriale_pr", "dk_seriale"
        };
        private static bool PositiveId(string value)
            => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long id) && id > 0;
        private static ApiException Denied() => new(422, "ksef_gateway_write_scope",
            "Operacja zapisu wykracza poza obsługiwany zakres bramki KSeF.");

        /// <summary>
        /// Forwards reads of the wrapped insert. Setting members or indexes is denied, as is
        /// ExecuteF and Execute with more than one argument or a non-numeric one.
        /// </summary>
        private sealed class GatewayInsert(PascalInsertObject insert, string protocol,
            KsefGatewayOperation operation) : IPascalHostObject
        {
            public string PascalType => insert.PascalType;
            public object? GetMember(string name) => insert.GetMember(name);
            public void SetMember(string name, object? value) => throw Denied();
            public object? GetIndex(IReadOnlyList<object?> indexes) => throw Denied();
            public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Denied();
            public object? InvokeMember(string name, IReadOnlyList<object?> args)
            {
                try { return InvokeCore(name, args); }
                catch { operation.Failed = true; throw; }
            }

            private object? InvokeCore(string name, IReadOnlyList<object?> args)
            {
                if (name.Equals("Execute", StringComparison.OrdinalIgnoreCase) && (args.Count > 1 ||
                    args.Count == 1 && !long.TryParse(PascalDatabaseHost.Text(args[0]),
                        NumberStyles.None, CultureInfo.InvariantCulture, out _)))
                    throw Denied();
                if (name.Equals("ExecuteF", StringComparison.OrdinalIgnoreCase)) throw Denied();
                // Transport errors from the wrapped insert become the same 502 external-database
                // error used by the read path. Any exception also marks the operation failed in
                // InvokeMember.
                try { return insert.InvokeMember(name, args); }
                catch (Exception ex) when (DatabaseTransportFailure.Is(ex))
                { throw ExternalTransportFailure(ex, protocol); }
            }
        }
    }
}
