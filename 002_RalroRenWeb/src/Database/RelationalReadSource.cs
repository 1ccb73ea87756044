/*
 * Opens one read session against a MariaDB/MySQL server, a local SQLite file, SQL Server over ODBC
 * or a Firebird copy, and keeps its connection and transaction for the session's whole life.
 * OpenAsync chooses the engine-specific opener, checks the engine and its version, then starts a
 * transaction. Every later query built by Command runs inside that transaction. TablesAsync,
 * ColumnsAsync and PreviewAsync use per-engine catalog SQL plus Quote and Qualified to list tables
 * and columns and to page through rows. DisposeAsync rolls the transaction back, then releases the
 * connection and any SQLite file lock.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using MySqlConnector;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Database;
/// <summary>
/// Owns a connection, the transaction it started and, for SQLite, an open read handle on the file.
/// All three are released together in DisposeAsync, so each instance must be disposed exactly once.
/// </summary>
public sealed class RelationalReadSource : IAsyncDisposable
{
    private readonly DbConnection _connection;
    private readonly DbTransaction _transaction;
    /// <summary>
    /// Set only for SQLite. It is opened with FileShare.Read, so other processes cannot open the
    /// file for writing while the session lasts.
    /// </summary>
    private readonly FileStream? _fileLock;
    public string Protocol { get; }
    public string Version { get; }
    internal bool Connected => _connection.State == ConnectionState.Open;
    /// <summary>
    /// Only an MSSQL session can hand its connection and transaction to ApplicationSql. Any other
    /// engine gets a 409 ApiException.
    /// </summary>
    internal ApplicationSql ApplicationSql(string database) => Protocol == "MSSQL" ? new(_connection, _transaction, database, 30) : throw new ApiException(409, "database_connection_changed", "Połączenie z SQL Server zmieniło się. Otwórz logowanie ponownie.");

    private RelationalReadSource(DbConnection connection, DbTransaction transaction, string protocol, string version, FileStream? fileLock)
    { _connection = connection; _transaction = transaction; Protocol = protocol; Version = version; _fileLock = fileLock; }

    /// <summary>
    /// Maps user input to the canonical names compared everywhere else in the class. Null, empty or
    /// blank input becomes "MariaDB". "SQLITE-UNI" and "MSSQL-ADO" are aliases, and any other value
    /// throws a 400 ApiException.
    /// </summary>
    public static string NormalizeProtocol(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "MARIADB" or "" or null => "MariaDB", "MYSQL" => "MySQL", "SQLITE" or "SQLITE-UNI" => "SQLite",
        "MSSQL" or "MSSQL-ADO" => "MSSQL", "FIREBIRD" => "Firebird", _ => throw new ApiException(400, "invalid_protocol", "Wybierz MariaDB, MySQL, SQLite, MSSQL lub Firebird.")
    };
    /// <summary>
    /// Because NormalizeProtocol throws on unknown input, this throws too, rather than returning
    /// false.
    /// </summary>
    public static bool IsExternal(string? protocol) => NormalizeProtocol(protocol) is "SQLite" or "MSSQL" or "Firebird";
    internal System.Threading.Tasks.Task<long?> LastBackupUnixAsync(CancellationToken ct) => LastBackupUnixAsync(_connection, _transaction, Protocol, ct);
    /// <summary>
    /// Returns the newest modification time, in Unix seconds, among PROTOCOLS rows whose export
    /// flag is 0. It returns null when no row matches. SQL Server keeps this in other columns, so
    /// it computes the seconds with DATEDIFF from 1970-01-01.
    /// </summary>
    internal static async Task<long?> LastBackupUnixAsync(DbConnection connection, DbTransaction transaction, string protocol, CancellationToken ct)
    {
    await using var command = connection.CreateCommand();
    command.Transaction=transaction; command.CommandTimeout=10;
        command.CommandText = protocol=="SQLite"
            ? "SELECT MAX(strftime('%s',MODIFIED_AT)) FROM PROTOCOLS WHERE EXPORTED=0"
            : protocol=="MSSQL"
            ? "SELECT MAX(CAST(DATEDIFF(second,CONVERT(datetime2(0),'1970-01-01 00:00:00',120),ISPRESENT_DATETIME) AS bigint)) FROM PROTOCOLS WHERE ISPRESENT_EXPORT_STATUS=0"
            : "SELECT MAX(UNIX_TIMESTAMP(MODIFIED_AT)) FROM PROTOCOLS WHERE EXPORTED=0";
        var value = await ErrorSqlCapture.ExecuteScalarAsync(command, protocol, ct);
        // MAX over zero rows yields SQL NULL, which arrives as DBNull and becomes null here
        // instead of failing in Convert.
        return value is null or DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    public static string ValidateSqlitePath(string path)
        => ValidateLocalDatabasePath(path, "SQLite", "sqlite_path");

    /// <summary>
    /// Returns the normalized full path, or throws a 400 ApiException with the given code. Rejected
    /// inputs are blank, relative, UNC (\\ prefix) and any path containing control characters.
    /// </summary>
    internal static string ValidateLocalDatabasePath(string path, string engine, string code)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\",StringComparison.Ordinal) || path.Any(char.IsControl))
            throw new ApiException(400, code, $"Wybierz istniejący lokalny plik {engine} z dysku.");
        // The check is repeated after GetFullPath because normalization can itself produce a UNC
        // form.
        var local = Path.GetFullPath(path);
        if (local.StartsWith(@"\\", StringComparison.Ordinal)) throw new ApiException(400, code, $"Wybierz istniejący lokalny plik {engine} z dysku.");
        // A colon after the drive root names an alternate data stream. For example, C:\data\x.db:s
        // leaves "data\x.db:s" after "C:\" and is rejected.
        if (local.AsSpan(Path.GetPathRoot(local)!.Length).Contains(':')) throw new ApiException(400, code, $"Wybierz zwykły plik {engine}, bez dodatkowych strumieni pliku.");
        // Walks from the file up through every parent directory. It rejects the path if any
        // existing element is a reparse point, such as a symlink or junction.
        for (string? item = local; item is not null; item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new ApiException(400, code, "Wybierz plik bez dowiązań do innych katalogów.");
        return local;
    }

    /// <summary>
    /// The only public entry point for opening a session. MariaDB and MySQL take the MySqlConnector
    /// path, and every other engine takes the generic one.
    /// </summary>
    public static async Task<RelationalReadSource> OpenAsync(DbConnectionRequest request, CancellationToken ct = default)
    {
        var protocol = NormalizeProtocol(request.Protocol);
        return protocol is "MariaDB" or "MySQL"
            ? await OpenMySqlReadAsync(request, protocol, ct)
            : await OpenOtherReadAsync(request, protocol, ct);
    }

    /// <summary>
    /// Both locals stay null until their resource exists. This lets the catch block dispose only
    /// what was actually created.
    /// </summary>
    private static async Task<RelationalReadSource> OpenOtherReadAsync(DbConnectionRequest request, string protocol, CancellationToken ct)
    {
        DbConnection? connection = null;
        FileStream? fileLock = null;
        try
        {
            if (protocol == "SQLite")
            {
                var path = ValidateSqlitePath(request.Database);
                // The handle stays open for the session. It is also used to read the 16-byte
                // header, which must match the SQLite 3 magic string.
                fileLock = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var header = new byte[16];
                if (await fileLock.ReadAsync(header, ct) != 16 || !header.AsSpan().SequenceEqual("SQLite format 3\0"u8))
                    throw new ApiException(422, "sqlite_format", "Wybrany plik nie jest bazą SQLite 3.");
                // A non-empty -wal or -journal file means uncommitted or unmerged changes. The
                // connection below opens with immutable=1, so it would ignore them, and reading is
                // refused instead.
                if (new[] { "-wal", "-journal" }.Any(suffix => File.Exists(path + suffix) && new FileInfo(path + suffix).Length > 0))
                    throw new ApiException(409, "sqlite_active_journal", "Baza ma aktywny dziennik. Zamknij program używający tej bazy i wybierz ją ponownie po zatwierdzeniu zmian.");
                // The path becomes a file URI so the immutable=1 query parameter can be attached.
                // Together with ReadOnly mode and no pooling, this keeps the file unmodified.
                connection = new SqliteConnection(new SqliteConnectionStringBuilder {
                    DataSource = new Uri(path).AbsoluteUri + "?immutable=1", Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 10 }.ToString());
            }
            else if (protocol == "MSSQL")
            {
                if (!OperatingSystem.IsWindows())
                    throw new ApiException(422, "mssql_windows", "Ten adapter MSSQL wymaga systemu Windows i sterownika ODBC 17 lub 18 x64.");
                // MssqlConnectionString reads the Windows registry, which is why the OS check must
                // come first.
                connection = new OdbcConnection(MssqlConnectionString(request));
            }
            else if (protocol == "Firebird")
            {
                // Firebird never opens the user's path directly. It needs the connection built
                // from the request's private copy, and a missing copy is a 422.
                var fb = request.FirebirdCopy?.Connection();
                if (fb is null) throw new ApiException(422, "profile_firebird_copy", "Odczyt Firebird wymaga prywatnej kopii bazy.");
                connection = fb;
            }
            else throw new InvalidOperationException("Missing relational read provider.");
            await connection.OpenAsync(ct);
            // The SQL Server endpoint is verified only after the connection is open, because the
            // check uses the live connection.
            if (protocol == "MSSQL") await SqlServerEndpoint.VerifyAsync(connection, request, ct);
            if (connection is FbConnection firebird)
            {
                // Firebird returns early with a concurrency (snapshot), read-only, no-wait
                // transaction. Its version comes from ServerVersion rather than a query, and there
                // is no file lock.
                var transaction = await firebird.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Read }, ct);
                return new RelationalReadSource(firebird, transaction, protocol, firebird.ServerVersion, null);
            }
            await using var command = connection.CreateCommand();
            command.CommandTimeout = 10; command.CommandText = protocol == "SQLite" ? "SELECT sqlite_version()" : "SELECT CONVERT(varchar(128),SERVERPROPERTY('ProductVersion'))";
            var version = Convert.ToString(await ErrorSqlCapture.ExecuteScalarAsync(command, protocol, ct), CultureInfo.InvariantCulture) ?? "";
            // Takes the first dotted part of the version as the major number. For example,
            // "15.0.2000.5" passes with 15, while "9.00.5000" or an unparsable string is rejected,
            // since 10 is the minimum.
            if (protocol == "MSSQL" && (!int.TryParse(version.Split('.')[0], out var major) || major < 10)) throw new ApiException(422, "mssql_version", "Odczyt wymaga SQL Server 2008 (10.x) lub nowszego.");
            // Serializable isolation gives the SQLite and MSSQL sessions one stable view for every
            // later read.
            var tx = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            return new RelationalReadSource(connection, tx, protocol, version, fileLock);
        }
        catch (Exception error)
        {
            // Exceptions thrown by the checks above also land here, so the connection and file
            // handle are released before any error propagates.
            if (connection is not null) await connection.DisposeAsync();
            fileLock?.Dispose();
            // Firebird driver errors and native library load failures become a single 422 about
            // the private copy. Other database, I/O, socket, TLS and timeout errors go through
            // DatabaseConnectionErrors.Translate, and anything else is rethrown unchanged.
            if (protocol == "Firebird" && error is FbException or DllNotFoundException or BadImageFormatException)
                throw new ApiException(422, "profile_firebird_open", "Silnik Firebird nie otworzył prywatnej kopii. Sprawdź zgodność wersji i pliki dostawcy.", error);
            if (error is DbException or IOException or UnauthorizedAccessException or SocketException or AuthenticationException or TimeoutException) throw DatabaseConnectionErrors.Translate(error, protocol);
            throw;
        }
    }
    internal static Task<RelationalReadSource> OpenMySqlReadAsync(DbConnectionRequest request, string protocol, CancellationToken ct) => OpenMySqlAsync(request, protocol, true, ct);
    /// <summary>
    /// The readOnly flag goes to MySqlConnector's BeginTransactionAsync. The read path always
    /// passes true.
    /// </summary>
    internal static async Task<RelationalReadSource> OpenMySqlAsync(DbConnectionRequest request, string protocol, bool readOnly, CancellationToken ct)
    {
        var connection = CreateMySqlConnection(request);
        try
        {
            await connection.OpenAsync(ct);
            // The session is initialized before the version query, so every statement, including
            // that one, runs with those session settings.
            await MySqlReadDiagnostics.InitializeSessionAsync(connection, ct);
            await using var command = new MySqlCommand("SELECT VERSION()", connection) { CommandTimeout = 10 };
            var version = Convert.ToString(await ErrorSqlCapture.ExecuteScalarAsync(command, protocol, ct), CultureInfo.InvariantCulture) ?? "";
            // Repeatable read makes every query in the session see the same InnoDB snapshot.
            var tx = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, readOnly, ct);
            return new RelationalReadSource(connection, tx, protocol, version, null);
        }
        catch (Exception error)
        {
            await connection.DisposeAsync();
            if (error is DbException or IOException or UnauthorizedAccessException or SocketException or AuthenticationException or TimeoutException) throw DatabaseConnectionErrors.Translate(error, protocol);
            throw;
        }
    }
    internal (DbConnection Connection, DbTransaction Transaction) Session => (_connection, _transaction);

    /// <summary>
    /// Enum.Parse throws if SslMode is not a MySqlSslMode name. Missing TLS file paths become empty
    /// strings, and the connect timeout defaults to 5 seconds. AllowZeroDateTime accepts zero
    /// dates, TreatTinyAsBoolean=false keeps tinyint values numeric, and GUIDs are read as
    /// 36-character text.
    /// </summary>
    internal static MySqlConnection CreateMySqlConnection(DbConnectionRequest request) => new(new MySqlConnectionStringBuilder {
        Server=request.Host, Port=(uint)request.Port, Database=request.Database, UserID=request.Username, Password=request.Password,
        SslMode=Enum.Parse<MySqlSslMode>(request.SslMode), Pooling=false, SslCa=request.MySqlTls?.CaFile ?? "", SslCert=request.MySqlTls?.CertificateFile ?? "", SslKey=request.MySqlTls?.KeyFile ?? "",
        ConnectionTimeout=request.MySqlConnectionTimeoutSeconds ?? 5, DefaultCommandTimeout=120, AllowZeroDateTime=true, TreatTinyAsBoolean=false, GuidFormat=MySqlGuidFormat.Char36 }.ConnectionString);
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static string MssqlConnectionString(DbConnectionRequest request, bool migration = false, bool application = false)
    {
        using var registry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers");
        var driver = new[] { "ODBC Driver 17 for SQL Server", "ODBC Driver 18 for SQL Server" }.FirstOrDefault(name => string.Equals(registry?.GetValue(name) as string, "Installed", StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiException(422, "mssql_driver_missing", "Zainstaluj Microsoft ODBC Driver 17 lub 18 for SQL Server x64. Dla starszych baz użyj sterownika 17.");
        var values = new OdbcConnectionStringBuilder
        {
            Driver = driver
        };
        values["Server"] = SqlServerEndpoint.ConnectionTarget(request);
        values["Database"] = request.Database;
        values["Connection Timeout"] = 5;
        // Encryption is turned off only when SslMode is exactly "None". The server certificate is
        // validated only for VerifyCA or VerifyFull, and every other mode trusts it.
        values["Encrypt"] = request.SslMode == "None" ? "No" : "Yes";
        values["TrustServerCertificate"] = request.SslMode is "VerifyCA" or "VerifyFull" ? "No" : "Yes";
        values["APP"] = migration ? "Meteoryt Desktop migration" : application ? "Meteoryt Desktop" : "Meteoryt Desktop read-only";
        // The literal username "Windows" switches to integrated authentication, and no UID or PWD
        // is sent.
        if (request.Username == "Windows") values["Trusted_Connection"] = "Yes";
        else { values["UID"] = request.Username; values["PWD"] = request.Password; }
        return values.ConnectionString;
    }

    public async Task<IReadOnlyList<Table>> TablesAsync(CancellationToken ct)
    {
        var sql = Protocol switch
        {
            "Firebird" => """
SELECT TRIM(RDB$RELATION_NAME), CAST('' AS VARCHAR(1)), TRIM(RDB$RELATION_NAME),
  CASE WHEN RDB$VIEW_BLR IS NULL THEN 'BASE TABLE' ELSE 'VIEW' END
FROM RDB$RELATIONS
WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 AND RDB$EXTERNAL_FILE IS NULL AND COALESCE(RDB$RELATION_TYPE,0) IN (0,1)
ORDER BY RDB$RELATION_NAME
""",
            "SQLite" => "SELECT m.name,'main',m.name,CASE m.type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END,COALESCE(p.wr,0) FROM sqlite_master m LEFT JOIN pragma_table_list p ON p.\"schema\"='main' AND p.name=m.name WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite_%' ORDER BY m.name",
            "MSSQL" => "SELECT s.name+'.'+o.name,s.name,o.name,CASE o.type WHEN 'V' THEN 'VIEW' ELSE 'BASE TABLE' END FROM sys.objects o JOIN sys.schemas s ON s.schema_id=o.schema_id WHERE o.type IN ('U','V') AND o.is_ms_shipped=0 ORDER BY s.name,o.name",
            _ => "SELECT TABLE_NAME,TABLE_SCHEMA,TABLE_NAME,TABLE_TYPE,ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE BINARY TABLE_SCHEMA=BINARY DATABASE() ORDER BY TABLE_NAME"
        };
        await using var command = Command(sql);
    await using var reader = await ErrorSqlCapture.ExecuteReaderAsync(command, Protocol, ct);
        var tables = new List<Table>();
        while (await reader.ReadAsync(ct))
        {
            // Throws when a 10,001st row arrives, so a catalog of exactly 10,000 tables is
            // accepted.
            if (tables.Count >= 10_000) throw new ApiException(422, "database_catalog_limit", "Baza przekracza limit 10 000 tabel.");
            var schema = reader.GetString(1); var physical = reader.GetString(2); var kind = reader.GetString(3);
            // On MySQL a base table counts as transactional only when its ENGINE is InnoDB. Views
            // and all other engines always count.
            var transactional = Protocol is "SQLite" or "MSSQL" or "Firebird" || kind == "VIEW" ||
                (!reader.IsDBNull(4) && reader.GetString(4).Equals("InnoDB", StringComparison.OrdinalIgnoreCase));
            // For MSSQL the lookup name is rebuilt as a quoted [schema].[name], so it matches the
            // form Qualified produces. The WITHOUT ROWID flag is read only for SQLite, whose fifth
            // column is that flag.
            tables.Add(new Table(Protocol == "MSSQL" ? $"{Quote(schema)}.{Quote(physical)}" : reader.GetString(0), schema, physical, kind, transactional,
                Protocol == "SQLite" && reader.GetInt64(4) != 0));
        }
        return tables;
    }
    /// <summary>
    /// Only SQL Server can list databases. A SQLite file is chosen from disk instead, which is what
    /// the 400 message says.
    /// </summary>
    public async Task<IReadOnlyList<string>> DatabasesAsync(CancellationToken ct)
    {
        if (Protocol != "MSSQL") throw new ApiException(400, "database_browse_protocol", "Wybierz plik SQLite z dysku.");
        await using var command = Command("SELECT name FROM sys.databases WHERE HAS_DBACCESS(name)=1 ORDER BY name");
    await using var reader = await ErrorSqlCapture.ExecuteReaderAsync(command, Protocol, ct);
        var names = new List<string>();
        while (await reader.ReadAsync(ct)) { if (names.Count >= 10_000) throw new ApiException(422, "database_catalog_limit", "Lista serwera przekracza limit baz."); names.Add(reader.GetString(0)); }
        return names;
    }
    /// <summary>
    /// Produces Column records in table order. PrimaryOrder is the 1-based position in the primary
    /// key, or 0 when the column is not in it. In the Firebird query, the fourth column is a
    /// constant 0, so AutoIncrement is always false there, and computed columns are marked as
    /// Generated.
    /// </summary>
    public async Task<IReadOnlyList<Column>> ColumnsAsync(Table table, CancellationToken ct)
    {
        var sql = Protocol switch
        {
            "Firebird" => """
SELECT TRIM(r.RDB$FIELD_NAME), CAST(
  CASE
    WHEN f.RDB$FIELD_TYPE IN (7,8,16) AND COALESCE(f.RDB$FIELD_SUB_TYPE,0) IN (1,2) THEN
      'decimal(' || CAST(COALESCE(f.RDB$FIELD_PRECISION,18) AS VARCHAR(3)) || ',' || CAST(-f.RDB$FIELD_SCALE AS VARCHAR(3)) || ')'
    WHEN f.RDB$FIELD_TYPE=7 THEN 'smallint'
    WHEN f.RDB$FIELD_TYPE=8 THEN 'integer'
    WHEN f.RDB$FIELD_TYPE=16 THEN 'bigint'
    WHEN f.RDB$FIELD_TYPE=10 THEN 'float'
    WHEN f.RDB$FIELD_TYPE IN (11,27) THEN 'double'
    WHEN f.RDB$FIELD_TYPE=12 THEN 'date'
    WHEN f.RDB$FIELD_TYPE=13 THEN 'time'
    WHEN f.RDB$FIELD_TYPE=35 THEN 'timestamp'
    WHEN f.RDB$FIELD_TYPE IN (14,37) THEN
      (CASE WHEN f.RDB$FIELD_TYPE=14 THEN 'char(' ELSE 'varchar(' END)
      || CAST(COALESCE(f.RDB$CHARACTER_LENGTH,f.RDB$FIELD_LENGTH) AS VARCHAR(6)) || ')'
    WHEN f.RDB$FIELD_TYPE=261 AND f.RDB$FIELD_SUB_TYPE=1 THEN 'text'
    WHEN f.RDB$FIELD_TYPE=261 THEN 'blob'
    ELSE 'firebird_type_' || CAST(f.RDB$FIELD_TYPE AS VARCHAR(6))
  END AS VARCHAR(64)),
  COALESCE(pk.RDB$FIELD_POSITION+1,0), 0,
  CASE WHEN COALESCE(r.RDB$NULL_FLAG,f.RDB$NULL_FLAG,0)=1 THEN 0 ELSE 1 END,
  CASE WHEN f.RDB$COMPUTED_BLR IS NULL THEN 0 ELSE 1 END
FROM RDB$RELATION_FIELDS r
JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE
LEFT JOIN (SELECT c.RDB$RELATION_NAME, s.RDB$FIELD_NAME, s.RDB$FIELD_POSITION
  FROM RDB$RELATION_CONSTRAINTS c
  JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME=c.RDB$INDEX_NAME
  WHERE c.RDB$CONSTRAINT_TYPE='PRIMARY KEY') pk
  ON pk.RDB$RELATION_NAME=r.RDB$RELATION_NAME AND pk.RDB$FIELD_NAME=r.RDB$FIELD_NAME
WHERE r.RDB$RELATION_NAME=@table
ORDER BY r.RDB$FIELD_POSITION
""",
            "SQLite" => $"PRAGMA main.table_xinfo({Quote(table.PhysicalName)})",
            "MSSQL" => "SELECT c.name,t.name+CASE WHEN t.name IN ('varchar','nvarchar','char','nchar','varbinary','binary') THEN '('+CASE WHEN c.max_length=-1 THEN 'max' ELSE CONVERT(varchar(10),CASE WHEN t.name IN ('nvarchar','nchar') THEN c.max_length/2 ELSE c.max_length END) END+')' WHEN t.name IN ('decimal','numeric') THEN '('+CONVERT(varchar(10),c.precision)+','+CONVERT(varchar(10),c.scale)+')' ELSE '' END,COALESCE(k.key_ordinal,0),c.is_identity,c.is_nullable FROM sys.columns c JOIN sys.types t ON c.user_type_id=t.user_type_id LEFT JOIN sys.indexes i ON i.object_id=c.object_id AND i.is_primary_key=1 LEFT JOIN sys.index_columns k ON k.object_id=c.object_id AND k.index_id=i.index_id AND k.column_id=c.column_id WHERE c.object_id=OBJECT_ID(?) ORDER BY c.column_id",
            _ => "SELECT COLUMN_NAME,COLUMN_TYPE,COALESCE((SELECT k.ORDINAL_POSITION FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE k WHERE k.CONSTRAINT_NAME='PRIMARY' AND BINARY k.TABLE_SCHEMA=BINARY DATABASE() AND BINARY k.TABLE_NAME=BINARY c.TABLE_NAME AND BINARY k.COLUMN_NAME=BINARY c.COLUMN_NAME),0),EXTRA LIKE '%auto_increment%',IS_NULLABLE='YES' FROM INFORMATION_SCHEMA.COLUMNS c WHERE BINARY TABLE_SCHEMA=BINARY DATABASE() AND BINARY TABLE_NAME=BINARY @table ORDER BY ORDINAL_POSITION"
        };
        await using var command = Command(sql);
        // The MSSQL query uses a positional ? placeholder, so the parameter name is ignored there.
        // OBJECT_ID receives the quoted, schema-qualified name.
        if (Protocol != "SQLite") Add(command, "@table", Protocol == "MSSQL" ? Qualified(table) : table.PhysicalName);
        var systemRowId = false;
        if (Protocol == "SQLite")
        {
            // Counts primary-key indexes created for the table. A count above 0 means the primary
            // key has its own index and is not the rowid alias.
            await using var rowid = Command("SELECT COUNT(*) FROM pragma_index_list(@table,'main') WHERE origin='pk'");
            Add(rowid, "@table", table.PhysicalName);
            systemRowId = Convert.ToInt64(await ErrorSqlCapture.ExecuteScalarAsync(rowid, Protocol, ct), CultureInfo.InvariantCulture) != 0;
        }
        await using var reader = await ErrorSqlCapture.ExecuteReaderAsync(command, Protocol, ct);
        var columns = new List<Column>();
        while (await reader.ReadAsync(ct))
        {
            if (Protocol == "SQLite")
            {
                // In table_xinfo, hidden 1 marks hidden virtual-table columns, which are skipped,
                // and 2 or 3 mark generated columns. The primary-key position is read from index
                // 5, and nullability from notnull at index 3.
                var hidden = reader.GetInt32(6);
                if (hidden != 1) columns.Add(new(reader.GetString(1), reader.GetString(2), reader.GetInt32(5), false, reader.GetInt32(3) == 0, hidden is 2 or 3));
            }
            else columns.Add(new(reader.GetString(0), reader.GetString(1), Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture), Convert.ToBoolean(reader.GetValue(3), CultureInfo.InvariantCulture),
                Convert.ToBoolean(reader.GetValue(4), CultureInfo.InvariantCulture), Protocol == "Firebird" && Convert.ToBoolean(reader.GetValue(5), CultureInfo.InvariantCulture)));
        }
        // A single-column INTEGER primary key on a rowid table without its own key index is the
        // rowid alias. It is therefore marked auto-increment and non-nullable. For example, "id
        // INTEGER PRIMARY KEY" qualifies, while a two-column key or a WITHOUT ROWID table does
        // not.
        if (Protocol == "SQLite" && !table.WithoutRowId && !systemRowId && columns.Count(c => c.PrimaryOrder > 0) == 1)
            for (var i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                if (c is not null && c.PrimaryOrder == 1 && c.Type.Trim().Equals("INTEGER", StringComparison.OrdinalIgnoreCase)) columns[i] = c with { AutoIncrement = true, Nullable = false };
            }
        return columns;
    }

    /// <summary>
    /// Builds a paging query for SQL Server without OFFSET/FETCH by numbering rows with ROW_NUMBER.
    /// The caller supplies two positional values, the exclusive start and the inclusive end.
    /// Closing brackets in the alias are doubled so it stays one identifier.
    /// </summary>
    public static string MssqlPageSql(string qualified, string projection, string order, string rowAlias = "__g5_row_number")
    {
        var column = "[" + rowAlias.Replace("]", "]]", StringComparison.Ordinal) + "]";
        return $"SELECT {projection} FROM (SELECT {projection},ROW_NUMBER() OVER (ORDER BY {order}) AS {column} FROM {qualified}) AS [g5_page] WHERE {column}>? AND {column}<=? ORDER BY {column}";
    }

    public async Task<RowPreview> PreviewAsync(string name, int limit, int offset, string? sort, bool descending, CancellationToken ct)
    {
        // Limit must be 1 to 200 and offset 0 to 5000. Any other value gets a 400 before any query
        // runs.
        if (limit is < 1 or > 200 || offset is < 0 or > 5000) throw new ApiException(400, "columns_page_invalid", "Niepoprawny zakres wierszy.");
        // The table and sort column must match catalog entries exactly. Only names returned by
        // TablesAsync and ColumnsAsync ever reach the SQL, and only in quoted form.
        var table = (await TablesAsync(ct)).FirstOrDefault(t => t.Name == name) ?? throw new ApiException(404, "unknown_table", "Tej tabeli nie ma w bazie.");
        var columns = await ColumnsAsync(table, ct);
        if (sort is not null && !columns.Any(c => c.Name == sort)) throw new ApiException(400, "columns_sort_invalid", "Tej kolumny nie ma w tabeli.");
        // The sort column goes first, followed by the primary-key columns in key order, and
        // Distinct drops the repeat if the sort column is also a key. The direction applies to
        // every term. For example, sort b descending with key id gives `b` DESC,`id` DESC.
        var keys = columns.Where(c => c.PrimaryOrder > 0).OrderBy(c => c.PrimaryOrder).Select(c => c.Name).ToList(); if (sort is not null) keys.Insert(0, sort);
        var order = string.Join(',', keys.Distinct().Select(c => Quote(c) + (descending ? " DESC" : " ASC")));
        var projection = string.Join(',', columns.Select(c => Quote(c.Name)));
        var rowAlias = "__g5_row_number";
        while (columns.Any(c => c.Name.Equals(rowAlias, StringComparison.OrdinalIgnoreCase))) rowAlias += "_";
        string rows;
        if (Protocol == "MSSQL")
        {
            // ROW_NUMBER needs an ORDER BY, so a table without keys or sort uses the constant
            // (SELECT 0).
            rows = MssqlPageSql(Qualified(table), projection, order.Length == 0 ? "(SELECT 0)" : order, rowAlias);
        }
        else
        {
            var range = Protocol == "Firebird" ? " ROWS @first TO @last" : " LIMIT @limit OFFSET @offset";
            rows = $"SELECT {projection} FROM {Qualified(table)}" + (order.Length == 0 ? "" : $" ORDER BY {order}") + range;
        }
        await using var command = Command(rows);
        // Each engine asks for one row beyond the page to detect whether more rows exist. With
        // offset 100 and limit 20, MSSQL gets >100 and <=121. Firebird gets ROWS 101 TO 121, which
        // is 1-based and inclusive, and the others get LIMIT 21 OFFSET 100. MSSQL values bind by
        // position, so their order matters.
        if (Protocol == "MSSQL") { Add(command, "@offset", offset); Add(command, "@end", offset + limit + 1); }
        else if (Protocol == "Firebird") { Add(command, "@first", offset + 1); Add(command, "@last", offset + limit + 1); }
        else { Add(command, "@limit", limit + 1); Add(command, "@offset", offset); }
        await using var complete = await MySqlReadLease.OpenAsync(command, ct, Protocol);
        var reader = complete.Reader;
        var values = new List<IReadOnlyList<object?>>();
        var more = false;
        while (await reader.ReadAsync(ct))
        {
            // Reaching the extra row only sets the "more" flag; that row is never added to the
            // page.
            if (values.Count == limit) { more = true; break; }
            var row = new object?[reader.FieldCount];
            // Binary values are replaced by a size label, such as 12 bytes becoming "[dane
            // binarne: 12 B]". Other values are formatted by Text, and database NULL stays null.
            for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i) is byte[] b ? $"[dane binarne: {b.Length} B]" : Text(reader.GetValue(i));
            values.Add(row);
        }
        return new(name, columns.Select(c => c.Name).ToArray(), values, limit, offset, more);
    }

    /// <summary>
    /// Each returned command runs inside the session transaction and must be disposed by the
    /// caller.
    /// </summary>
    public DbCommand SelectAll(Table table) => Command("SELECT * FROM " + Qualified(table));
    public DbCommand SelectAll(Table table, IReadOnlyList<Column> columns)
        => Command("SELECT " + string.Join(',', columns.Select(column => Quote(column.Name))) + " FROM " + Qualified(table));
    /// <summary>
    /// MSSQL uses COUNT_BIG because COUNT returns int there.
    /// </summary>
    public DbCommand Count(Table table) => Command($"SELECT {(Protocol == "MSSQL" ? "COUNT_BIG(*)" : "COUNT(*)")} FROM " + Qualified(table));
    /// <summary>
    /// Firebird has no schema, so its table name stands alone. SQLite tables are qualified with
    /// "main", and the other engines use their catalog schema.
    /// </summary>
    public string Qualified(Table table) => Protocol == "Firebird" ? Quote(table.PhysicalName) : Quote(table.Schema) + "." + Quote(table.PhysicalName);
    /// <summary>
    /// Doubles the engine's closing delimiter inside the name. For example, a]b becomes [a]]b] on
    /// MSSQL and a`b becomes `a``b` on MySQL.
    /// </summary>
    public string Quote(string name) => Protocol switch
    {
        "MSSQL" => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]",
        "SQLite" or "Firebird" => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"",
        _ => "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`"
    };
    /// <summary>
    /// Every command is bound to the session transaction. Without that binding, providers that
    /// require it would reject the command, and the read would fall outside the snapshot.
    /// </summary>
    internal DbCommand Command(string sql)
    {
        var command = _connection.CreateCommand();
        command.Transaction = _transaction; command.CommandText = sql; command.CommandTimeout = 120;
        return command;
    }
    private static void Add(DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name; parameter.Value = value;
        command.Parameters.Add(parameter);
    }
    /// <summary>
    /// Formats values without culture. A DateTime always gets seven fractional digits, a
    /// DateTimeOffset uses the round-trip "O" format, a bool becomes 1 or 0, and null becomes an
    /// empty string.
    /// </summary>
    public static string Text(object? value) => value switch
    {
        DateTime v => v.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        DateTimeOffset v => v.ToString("O", CultureInfo.InvariantCulture),
        bool v => v ? "1" : "0", IFormattable v => v.ToString(null, CultureInfo.InvariantCulture) ?? "",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
    };
    public async ValueTask DisposeAsync()
    {
        // The rollback runs only while the transaction is still attached to a connection. The
        // nested finally blocks ensure each later release happens even if an earlier one throws,
        // with the file handle released last.
        try { if (_transaction.Connection is not null) await _transaction.RollbackAsync(); }
        finally { try { await _transaction.DisposeAsync(); } finally { try { await _connection.DisposeAsync(); } finally { _fileLock?.Dispose(); } } }
    }
    /// <summary>
    /// Name is the lookup key used by PreviewAsync, while Schema and PhysicalName build the SQL.
    /// WithoutRowId is set only for SQLite tables.
    /// </summary>
    public sealed record Table(string Name, string Schema, string PhysicalName, string Kind, bool Transactional = true, bool WithoutRowId = false);
    /// <summary>
    /// PrimaryOrder 0 means the column is not part of the primary key. Generated is set only for
    /// SQLite generated columns and Firebird computed columns.
    /// </summary>
    public sealed record Column(string Name, string Type, int PrimaryOrder = 0, bool AutoIncrement = false, bool Nullable = true, bool Generated = false);
}
