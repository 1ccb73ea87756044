/*
 * Finds the local folder that holds one legacy database's attachments. ResolveForProduct returns
 * an explicitly configured directory as is. Otherwise it computes the historic default through
 * Resolve, asks ReadDatabaseDirectory for a directory stored in a SQLite settings file opened
 * read-only, and appends the DatabaseFolderName subfolder to that directory. When the historic
 * default differs from the result, it is returned as a second path. Configuration keys can replace
 * the Documents and shared-documents folders, and failures while reading the settings file become
 * 422 errors shown to the user.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace RalroRen.Web.Attachments;

/// <summary>
/// Resolves the legacy attachment directory. The newest editor wins: users
/// can change it inside the program, so the shared config.baz is always
/// consulted before the historic database path and the Documents default.
/// </summary>
internal static class LegacyAttachmentDirectory
{
    /// <summary>
    /// The directory the config.baz names for the database's product — the
    /// product's own row, or the common settings (program 0) — or null when
    /// neither row exists.
    /// </summary>
    private static string? ReadDatabaseDirectory(
        Microsoft.Extensions.Configuration.IConfiguration? config,
        string documents, int product)
    {
        // A configured shared path replaces the system common-documents folder; a blank value
        // yields no candidate at all.
        var configuredPath = config?["LegacySharedDocumentsPath"];
        var shared = configuredPath
            ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string?[] candidates =
        [
            string.IsNullOrWhiteSpace(shared) ? null : Path.Combine(
                shared, "Meteoryt", "config", "config.baz"),
            Path.Combine(documents, "Meteoryt", "config", "config.baz"),
            string.IsNullOrWhiteSpace(common) ? null : Path.Combine(
                common, "Meteoryt", "Asystent", "2026", "config", "config.baz")
        ];
        try
        {
            // Candidates are tried in order: shared, user Documents, then common application data.
            // Paths that differ only in case are tried once, and a path for which CheckPath
            // returns null is skipped.
            foreach (var path in candidates.OfType<string>()
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (AttachmentLocal.CheckPath(path) == null) continue;
                var walJournal = AttachmentLocal.CheckPath(path + "-wal") != null
                    && new FileInfo(path + "-wal").Length > 0;
                var anyJournal = AttachmentLocal.CheckPath(path + "-journal") != null;
                // A non-empty rollback journal, or a non-empty WAL without its shm file, stops the
                // whole search rather than moving to the next candidate. The catch below turns
                // this into the user notice.
                if ((anyJournal && new FileInfo(path + "-journal").Length > 0)
                    || (walJournal && AttachmentLocal.CheckPath(path + "-shm") == null))
                {
                    throw new IOException("Legacy SQLite settings journal requires recovery.");
                }
                // With no live WAL the file is opened immutable, so SQLite reads it without
                // locking. With a WAL it is opened plainly read-only so the WAL contents are seen.
                // Disabling pooling keeps no handle open once the using ends.
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = new Uri(path).AbsoluteUri
                        + (walJournal ? "?mode=ro" : "?mode=ro&immutable=1"),
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false,
                    DefaultTimeout = 2
                };
                using var connection = new SqliteConnection(builder.ToString());
                connection.Open();
                using var command = connection.CreateCommand();
                // These add to read-only mode: the connection refuses writes and does not trust
                // functions used by the schema.
                command.CommandText = "PRAGMA query_only=ON; PRAGMA trusted_schema=OFF;";
                command.ExecuteNonQuery();
                command.CommandText =
                    "SELECT name FROM sqlite_master WHERE type='table' " +
                    "AND name IN ('ann_settings','prog_settings') ORDER BY name";
                // Only the two literal names can come back, which is why they can be placed
                // straight into the next query text. ORDER BY makes ann_settings come before
                // prog_settings.
                var tables = new System.Collections.Generic.List<string>();
                using (var existingReader = command.ExecuteReader())
                {
                    while (existingReader.Read()) tables.Add(existingReader.GetString(0));
                }
                foreach (var table in tables)
                {
                    // The CASE uses the product's own program number when it has a matching row,
                    // and program 0 otherwise. LIMIT 2 is enough to detect a duplicate. For
                    // example, product 7 with no row of its own reads program 0's KatalogBaz.
                    command.CommandText =
                        $"SELECT value FROM {table}\n" +
                        $"WHERE program=CASE WHEN EXISTS(SELECT 1 FROM {table} WHERE program=$product AND section='Ustawienia' COLLATE NOCASE AND name='KatalogBaz' COLLATE NOCASE) THEN $product ELSE 0 END\n" +
                        "  AND section='Ustawienia' COLLATE NOCASE AND name='KatalogBaz' COLLATE NOCASE\n" +
                        "LIMIT 2";
                    // The command is reused across tables, so the parameter is added only on the
                    // first pass.
                    if (command.Parameters.Count == 0)
                        command.Parameters.AddWithValue("$product", product);
                    using var reader = command.ExecuteReader();
                    // A table with no matching row hands over to the next table.
                    if (!reader.Read()) continue;
                    var directory = reader.IsDBNull(0) ? "" : reader.GetString(0).Trim();
                    // A second row for the chosen program makes the answer ambiguous and ends the
                    // search with an error.
                    if (reader.Read())
                    {
                        throw new IOException("Ambiguous legacy database directory.");
                    }
                    // A null or blank value counts as no setting and returns null at once, without
                    // trying any other table or file.
                    return string.IsNullOrEmpty(directory) ? null : directory;
                }
                // A file containing either table ends the search. Only a file with neither table
                // lets the loop try the next candidate.
                if (tables.Count > 0)
                {
                    return null;
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is SqliteException or IOException
            or UnauthorizedAccessException)
        {
            // SQLite codes 5 or 6 give the "file in use" hint, codes 11 or 26 give the "not
            // readable as SQLite" hint, and every other caught failure gives a general access
            // hint. Each is wrapped as a 422 user notice that keeps the original exception.
            var message = ex is SqliteException { SqliteErrorCode: 5 or 6 }
                ? "Plik config.baz jest zajęty. Zamknij stary program i ponów próbę."
                : ex is SqliteException { SqliteErrorCode: 11 or 26 }
                ? "Pliku config.baz nie da się odczytać jako bazy SQLite. Sprawdź go w starym programie."
                : "Sprawdź dostęp do pliku config.baz w ustawieniach starego programu.";
            throw new Database.ApiException(
                422,
                "attachment_legacy_directory",
                "Nie udało się ustalić katalogu załączników ze starej konfiguracji. " +
                message + " Możesz ustawić katalog załączników ręcznie.",
                ex) { IsUserNotice = true };
        }
    }

    /// <summary>
    /// The configured local directory for one product's database. The
    /// config.baz entry wins; the historic "@db#mysql#host" date folder under
    /// the legacy default only applies when config.baz names nothing. The
    /// second path (only when distinct) is where the newest editor wrote
    /// files before config.baz carried that preference — callers read from
    /// it when the first path has no file but the database still references
    /// one.
    /// </summary>
    internal static (string Path, string? Previous) ResolveForProduct(
        Database.ConnectionInfo connection,
        Microsoft.Extensions.Configuration.IConfiguration? config,
        int product)
    {
        // A configured directory short-circuits everything: no settings file is read and no
        // previous path is offered.
        var configured = config?["LegacyAttachmentDefaultDirectory"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return (AttachmentLocal.Root(configured), null);
        }
        var configuredDocuments = config?["LegacyDocumentsPath"];
        var documents = configuredDocuments
            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The default is computed first, so a missing Documents folder or an invalid database or
        // host name raises even when config.baz would name a directory.
        var fallback = Resolve(connection, null, documents);
        var setting = ReadDatabaseDirectory(config, documents, product);
        if (setting == null) return (fallback, null);
        // The stored directory gets the same "@db#mysql#host" subfolder as the default. For
        // example, a setting of D:\Bazy with database shop on host srv combines to
        // D:\Bazy\@shop#mysql#srv.
        var path = AttachmentLocal.Root(Path.Combine(
            AttachmentLocal.Root(setting), DatabaseFolderName(connection)));
        // Previous is null when both paths are equal ignoring case, so the same folder is never
        // offered twice.
        return (path,
            path.Equals(fallback, StringComparison.OrdinalIgnoreCase) ? null : fallback);
    }

    /// <summary>
    /// The historic default: Documents\Meteoryt{year}\databases\@{db}#mysql#{host},
    /// preferring the newest year folder that exists, else
    /// Documents\Meteoryt\databases.
    /// </summary>
    internal static string Resolve(
        Database.ConnectionInfo connection, string? configuredRoot,
        string? documents = null)
    {
        // A configured root is returned through Root without the database subfolder being
        // appended.
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            return AttachmentLocal.Root(configuredRoot);
        }
        documents ??= Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documents))
        {
            throw new Database.ApiException(
                422,
                "attachment_local_root",
                "Nie można ustalić katalogu Dokumenty. Ustaw LegacyAttachmentDefaultDirectory w konfiguracji programu.");
        }
        // Newer editors keep their own folder; prefer the newest that exists.
        var databases = Path.Combine(documents, "Meteoryt", "databases");
        // Years are checked newest first and the first existing folder wins. When none exists, the
        // unversioned path built above is kept even if it does not exist.
        foreach (var year in new[] { 2015, 2014, 2013, 2012, 2011, 2010 })
        {
            var candidate = Path.Combine(
                documents, $"Meteoryt{year}", "databases");
            if (Directory.Exists(candidate))
            {
                databases = candidate;
                break;
            }
        }
        return AttachmentLocal.Root(Path.Combine(
            databases, DatabaseFolderName(connection)));
    }

    private static string DatabaseFolderName(Database.ConnectionInfo connection)
    {
        // Keep the historic "@database#mysql#host" folder shape, but refuse
        // empty names, control characters and every invalid file-name character.
        foreach (var raw in new[] { connection.Database, connection.Host })
        {
            if (string.IsNullOrWhiteSpace(raw)
                || raw.Any(c => char.IsControl(c)
                    || Path.GetInvalidFileNameChars().Contains(c)))
                throw new Database.ApiException(
                    422,
                    "attachment_local_root",
                    "Nazwa bazy lub serwera nie pozwala odtworzyć katalogu starego programu. Ustaw LegacyAttachmentDefaultDirectory.");
        }
        // For example, database shop on host srv gives "@shop#mysql#srv".
        return "@" + connection.Database + "#mysql#" + connection.Host;
    }
}
