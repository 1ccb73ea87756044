/*
 * Decides whether an exception means an external database connection was lost, prepares a private
 * copy of a Firebird file for reading through an embedded engine, and declares result records for
 * first-run module setup and invoice dictionary filling. FirebirdSnapshot.PrepareAsync validates
 * the path, reads the file's ODS version, and checks the configured embedded engine and its
 * firebird.conf. It then copies the file into a new GUID-named folder under the snapshot root.
 * Engine setup changes process-wide environment variables under a static lock. Connection opens
 * only that copy, and Dispose deletes the copy and its folder.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using RalroRen.Web.Schema;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;
using System.Data.Common;
using System.Data.Odbc;
using System.Diagnostics;
using System.Xml.Linq;

namespace RalroRen.Web.Database;

internal sealed record UsageDatabaseContext(
    string Engine, string? Company = null, string? Nip = null)
{
}

internal static class DatabaseTransportFailure
{
    /// <summary>
    /// Checks the exception itself, then its InnerException chain. An ApiException flagged as an
    /// external database failure stops the check with false. For example, MySQL number 2013 gives
    /// true, 1045 gives false, and number 0 wrapping a SocketException gives true.
    /// </summary>
    internal static bool Is(Exception error)
    {
        if (error is ApiException { IsExternalDatabaseFailure: true }) return false;
        if (error is MySqlException mysql)
        {
            if (mysql.Number is 1042 or 2002 or 2003 or 2006 or 2013 or 2055) return true;
            // Any other nonzero MySQL number is an error reported by the server, so the connection
            // itself is treated as intact.
            if (mysql.Number != 0) return false;
            var cause = mysql.InnerException;
            return cause is IOException or System.Net.Sockets.SocketException or TimeoutException ||
                mysql.InnerException is not null && Is(mysql.InnerException);
        }
        // SQLSTATE class 08 marks connection exceptions, and one matching error record in the
        // collection is enough.
        if (error is OdbcException odbc) return odbc.Errors.Cast<OdbcError>().Any(e => e.SQLState?.StartsWith("08", StringComparison.Ordinal) == true);
        if (error is System.Net.Sockets.SocketException or EndOfStreamException) return true;
        return error.InnerException is not null && Is(error.InnerException);
    }
}

internal sealed class FirebirdSnapshot : IDisposable
{
    /// <summary>
    /// Serializes engine setup, because the environment variables and _engineLibrary it writes are
    /// shared by the whole process.
    /// </summary>
    private static readonly object EngineGate = new();
    /// <summary>
    /// Holds the first library that passed setup. A later call with a different path throws
    /// InvalidEngine.
    /// </summary>
    private static string? _engineLibrary;
    private readonly string _library;
    public FirebirdSnapshot(string copy, string library) { _library = library; SnapshotPath = copy; }
    internal static async Task<FirebirdSnapshot> PrepareAsync(string path, Microsoft.Extensions.Configuration.IConfiguration? configuration, CancellationToken ct)
    {
        path = RelationalReadSource.ValidateLocalDatabasePath(path, "Firebird", "profile_firebird_path");
        try
        {
            await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var (major, minor) = await LegacyFirebirdFile.InspectAsync(source, ct);
            var embedded = configuration?["FirebirdEmbeddedDirectory"];
            var snapshotRoot = configuration?["FirebirdSnapshotDirectory"];
            // The error reports the ODS version read from the file, so the user sees which engine
            // the file needs.
            if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess || string.IsNullOrWhiteSpace(embedded) || string.IsNullOrWhiteSpace(snapshotRoot)) throw Unavailable(major, minor);
            var host = Path.TrimEndingDirectorySeparator(RelationalReadSource.ValidateLocalDatabasePath(snapshotRoot, "Firebird", "profile_firebird_path"));
            var library = RelationalReadSource.ValidateLocalDatabasePath(Path.Combine(embedded, "fbembed.dll"), "Firebird", "profile_firebird_path");
            if (!File.Exists(library)) throw Unavailable(major, minor);
            var product = FileVersionInfo.GetVersionInfo(library);
            // Only a library with file version 2.5 is accepted. Any other major or minor part is
            // rejected.
            if (product.FileMajorPart != 2 || product.FileMinorPart != 5) throw Unavailable(major, minor);
            PrepareEngine(library, host);
            var directory = Path.Combine(host, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
            var result = new FirebirdSnapshot(Path.Combine(directory, "source.fdb"), library);
            // If the copy fails or is cancelled, Dispose removes the partial file and its folder
            // before the exception continues.
            try
            {
                // The header inspection moved the stream, so it is rewound to copy the whole file.
                source.Position = 0;
                // CreateNew never overwrites an existing file, and the GUID folder keeps each
                // snapshot path unique.
                await using var destination = new FileStream(result.SnapshotPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                await source.CopyToAsync(destination, ct);
                return result;
            }
            catch { result.Dispose(); throw; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new ApiException(422, "profile_firebird_copy", "Nie można przygotować prywatnej kopii Firebird. Sprawdź dostęp do pliku, jego użycie i wolne miejsce.") { IsValidation = true }; }
    }
    private static void PrepareEngine(string library, string snapshotRoot)
    {
        lock (EngineGate)
        {
            var config = Path.Combine(Path.GetDirectoryName(library)!, "firebird.conf");
            // The config must exist, be at most 128 KiB and be the only engine settings source. A
            // FIREBIRD variable would point the engine elsewhere.
            if (!File.Exists(config) || new FileInfo(config).Length > 128 * 1024 || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FIREBIRD")) || _engineLibrary is not null && !_engineLibrary.Equals(library, StringComparison.OrdinalIgnoreCase))
                throw InvalidEngine();
            // Drops text after '#', splits at the first '=' and trims both parts. For example,
            // "UdfAccess = None # off" yields key UdfAccess with value None, and lines without '='
            // are ignored.
            var settings = File.ReadLines(config).Select(line => line.Split('#', 2)[0].Split('=', 2, StringSplitOptions.TrimEntries)).Where(parts => parts.Length == 2).ToLookup(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);
            // Duplicate keys stay in the lookup, so a setting that appears twice fails this exact
            // single-value match.
            bool Exactly(string name, string value) => settings[name].SequenceEqual([value], StringComparer.OrdinalIgnoreCase);
            // A ';' would split the Restrict path list, and a drive root would open the whole
            // volume.
            if (snapshotRoot.Contains(';') || snapshotRoot == Path.GetPathRoot(snapshotRoot) ||
                !Exactly("DatabaseAccess", "Restrict " + snapshotRoot) || !Exactly("UdfAccess", "None") ||
                !Exactly("ExternalFileAccess", "None") || settings.Contains("RootDirectory") ||
                settings.Contains("TempDirectories")) throw InvalidEngine();
            Directory.CreateDirectory(snapshotRoot);
            string[] variables = ["FIREBIRD_LOCK", "FIREBIRD_TMP"];
            // Lock and temp variables already set to another folder cannot be silently replaced.
            if (variables.Any(key => Environment.GetEnvironmentVariable(key) is { } value &&
                    !value.Equals(snapshotRoot, StringComparison.OrdinalIgnoreCase))) throw InvalidEngine();
            foreach (var key in variables) Environment.SetEnvironmentVariable(key, snapshotRoot);
            _engineLibrary = library;
        }
    }
    private string SnapshotPath { get; }
    /// <summary>
    /// Embedded mode loads the checked library in-process. Without pooling, each connection
    /// releases the snapshot file when it closes.
    /// </summary>
    internal FbConnection Connection() => new(new FbConnectionStringBuilder
    {
        Database = SnapshotPath, ClientLibrary = _library, UserID = "SYSDBA", Charset = "UTF8", Pooling = false,
        ServerType = FbServerType.Embedded, NoDatabaseTriggers = true, NoGarbageCollect = true, Enlist = false
    }.ToString());
    public void Dispose()
    {
        // Cleanup failures are ignored. Directory.Delete fails and leaves the folder if it still
        // holds other files.
        try { File.Delete(SnapshotPath); Directory.Delete(Path.GetDirectoryName(SnapshotPath)!); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    private static ApiException Unavailable(int major, int minor) => new(422, "profile_file_firebird", $"Baza Firebird ODS {major}.{minor} wymaga skonfigurowanego silnika Firebird 2.5 Embedded x64.") { IsValidation = true };
    private static ApiException InvalidEngine() => new(422, "profile_firebird_engine_config", "Konfiguracja Firebird musi ograniczać dostęp do katalogu prywatnych kopii oraz wyłączać funkcje i pliki zewnętrzne.") { IsValidation = true };
}
/// <summary>
/// Number of changes and the schema issues found for one module during first run.
/// </summary>
public sealed record FirstRunModuleResult(string Module, int Changes, IReadOnlyList<SchemaIssue> Issues);

public sealed record FirstRunResult(
    string Database,
    IReadOnlyList<FirstRunModuleResult> Modules,
    string? User,
    string? Branch,
    IReadOnlyList<string> Notes)
{
    public ModuleSchemaSynchronizationResult? SchemaSynchronization { get; init; }
}
/// <summary>
/// Per-table counts that make up the totals in InvoiceDictionariesPreparationResult.
/// </summary>
public sealed record InvoiceDictionaryPreparation(string Table, int CreatedRows, int SkippedSourceRows);
/// <summary>Outcome of filling the empty invoice dictionaries: rows created and source rows skipped, per table.</summary>
public sealed record InvoiceDictionariesPreparationResult(string Database, int CreatedRows, int SkippedSourceRows,
    IReadOnlyList<InvoiceDictionaryPreparation> Tables, IReadOnlyList<string> Notes);
