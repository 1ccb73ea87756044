/*
 * Discovers connection profiles kept by an older desktop program under the Documents folder,
 * exposes them read-only, and separately checks Firebird database header pages. Every public
 * method except GetSourceDirectoryAsync takes the gate and calls ReadAsync, which rescans all
 * family folders and replaces three shared snapshots: profiles, stored passwords and the discovery
 * summary. Families are read newest year first, each from its config/config.baz registry and then
 * its databases folder, and a profile repeating an earlier family's target is dropped. Passwords
 * stay private and leave only through ResolveConnectionAsync and PasswordsForImportAsync.
 * LegacyFirebirdFile parses a stream's header page and returns its structure version or throws a
 * 422 ApiException.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RalroRen.Web.Database;

/// <summary>Discovers read-only legacy profiles inside the Documents directory.</summary>
public sealed partial class LegacyDatabaseProfiles
{
    /// <summary>
    /// Suffix appended to Source for profiles built from "@" folders; IsCachedServer recognises
    /// those profiles only by this suffix.
    /// </summary>
    private const string CachedServerSource = " · katalog poprzedniego połączenia";
    internal const string CachedServerNote =
        "Folder poprzedniego połączenia zawiera nazwę bazy i serwer. Podaj użytkownika SQL, port i hasło w edycji profilu.";
    /// <summary>
    /// Cap applied per family list in ReadRegistryAsync and ReadDatabaseFolders, and again to the
    /// merged list in ReadAsync.
    /// </summary>
    private const int MaximumProfiles = 1000;
    /// <summary>
    /// 16 MiB; a larger registry file is skipped with a warning instead of being opened.
    /// </summary>
    private const long MaximumRegistryBytes = 16 * 1024 * 1024;
    private readonly string _documents;
    /// <summary>
    /// Serialises ReadAsync so the three snapshot fields are replaced together and never read
    /// halfway through a rebuild.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlyList<DatabaseProfile> _profiles = [];
    /// <summary>
    /// Keyed by profile id; holds only registry rows whose pass column is non-empty.
    /// </summary>
    private Dictionary<int, string> _passwords = [];
    /// <summary>
    /// Empty summary returned until the first scan completes.
    /// </summary>
    private LegacyProfileDiscovery _discovery = new(null, null, 0, []);

    public LegacyDatabaseProfiles(Microsoft.Extensions.Configuration.IConfiguration configuration)
        => _documents = ResolveDocumentsPath(configuration);

    /// <summary>
    /// Nothing is cached between calls: each call rescans the disk before returning the fresh list.
    /// </summary>
    public async Task<IReadOnlyList<DatabaseProfile>> GetAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await ReadAsync(ct); return _profiles; }
        finally { _gate.Release(); }
    }

    public async Task<LegacyProfileDiscovery> GetDiscoveryAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await ReadAsync(ct); return _discovery; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Does not take the gate or read any registry; it returns the highest-ranked family folder, or
    /// null when enumeration fails with an I/O or access error.
    /// </summary>
    public Task<string?> GetSourceDirectoryAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try { return Task.FromResult<string?>(FindFamily()); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return Task.FromResult<string?>(null); }
    }

    /// <summary>
    /// An explicit password wins; only null falls back to the stored one, so an empty string is
    /// kept as an empty password. An unknown id gives 404, a profile with CanConnect false gives
    /// 422, and the request is passed through ValidateConnectionSettings before it is returned.
    /// </summary>
    public async Task<DbConnectionRequest> ResolveConnectionAsync(int id, string? password, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await ReadAsync(ct);
            var profile = _profiles.FirstOrDefault(p => p.Id == id)
                ?? throw new ApiException(404, "profile_not_found", "Nie znaleziono starego profilu. Odśwież listę baz.");
            if (!profile.CanConnect)
                throw new ApiException(422, "legacy_profile_unsupported", profile.CompatibilityNote ?? "Ten protokół wymaga dodatkowego adaptera.");
            password ??= _passwords.GetValueOrDefault(id);
            return DatabaseSession.ValidateConnectionSettings(new DbConnectionRequest(
                profile.Host, profile.Port, profile.Database, profile.Username, password ?? "", profile.SslMode) { Protocol = profile.Protocol });
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns a request only for expected profiles that still exist after a rescan, can connect,
    /// have the same host, port, database, username and protocol (ordinal comparison) and have a
    /// stored password; any other entry is silently left out, so the result may be smaller than the
    /// input.
    /// </summary>
    internal async Task<IReadOnlyDictionary<int, DbConnectionRequest>> PasswordsForImportAsync(
        IReadOnlyList<DatabaseProfile> expected, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await ReadAsync(ct);
            var result = new Dictionary<int, DbConnectionRequest>();
            foreach (var item in expected)
            {
                var current = _profiles.FirstOrDefault(profile => profile.Id == item.Id);
                if (current is not { CanConnect: true } ||
                    current.Host != item.Host || current.Port != item.Port || current.Database != item.Database ||
                    current.Username != item.Username || current.Protocol != item.Protocol ||
                    !_passwords.TryGetValue(current.Id, out var password)) continue;
                result.Add(current.Id, new DbConnectionRequest(
                    current.Host, current.Port, current.Database, current.Username, password, current.SslMode)
                    { Protocol = current.Protocol });
            }
            return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Builds new collections locally and assigns the fields only at the end, so a failed scan
    /// still publishes whatever was gathered plus warnings. The ids set is fresh per scan, which
    /// keeps StableId results repeatable as long as the files are read in the same order.
    /// </summary>
    private async Task ReadAsync(CancellationToken ct)
    {
        var profiles = new List<DatabaseProfile>();
        var passwords = new Dictionary<int, string>();
        var warnings = new List<string>();
        var ids = new HashSet<int>();
        string? folder = null, registry = null;
        try
        {
            foreach (var family in FindFamilies())
            {
                ct.ThrowIfCancellationRequested();
                var label = Path.GetFileName(family);
                // The first family visited has the highest year, so it names the folder and
                // registry in the discovery summary.
                var isPrimary = folder is null;
                if (isPrimary) folder = label;
                // Snapshot of the profiles accepted from earlier (newer) families, used to drop
                // repeats from this family.
                var previous = profiles.ToArray();
                var familyProfiles = new List<DatabaseProfile>();
                var configPath = Path.Combine(family, "config", "config.baz");
                // A failure here adds a warning for this family only; profiles already collected
                // in familyProfiles are still merged below.
                try
                {
                    if (File.Exists(configPath))
                    {
                        if (isPrimary) registry = "config/config.baz";
                        await ReadRegistryAsync(configPath, label, familyProfiles, passwords, ids, warnings, ct);
                    }
                    ReadDatabaseFolders(family, label, familyProfiles, ids, warnings, ct);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or SqliteException or FormatException)
                {
                    warnings.Add("Nie udało się odczytać starej listy baz. Zachowano pliki poprzedniej wersji.");
                }
                // A repeat of an earlier family's target is dropped and its password removed, so
                // the newer family's entry and password win.
                foreach (var profile in familyProfiles)
                    if (previous.Any(p => SameLegacyTarget(p, profile))) passwords.Remove(profile.Id);
                    else if (profiles.Count >= MaximumProfiles)
                    {
                        warnings.Add("Stara lista została ograniczona do 1000 profili."); break;
                    }
                    else profiles.Add(profile);
                if (profiles.Count >= MaximumProfiles) break;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SqliteException or FormatException)
        {
            warnings.Add("Nie udało się odczytać starej listy baz. Zachowano pliki poprzedniej wersji.");
        }
        // A cached-server profile survives only if no non-cached profile has the same server
        // identity and it is the first cached one of that identity. Example: a saved MariaDB row
        // and an "@" folder for the same host and database leave only the saved row.
        var savedServers = profiles.Where(profile => !IsCachedServer(profile)).Select(ServerIdentity).ToHashSet();
        var cachedServers = new HashSet<(string Protocol, string Host, string Database)>();
        _profiles = profiles
            .Where(profile => !IsCachedServer(profile) || !savedServers.Contains(ServerIdentity(profile)) && cachedServers.Add(ServerIdentity(profile)))
            .OrderByDescending(p => p.LastOpened).ThenBy(p => p.Caption, StringComparer.OrdinalIgnoreCase).ToArray();
        _passwords = passwords;
        // The count is taken before the cached-server filter, so it can exceed the number of
        // profiles published.
        _discovery = new(folder, registry, profiles.Count, warnings.Distinct().ToArray());
    }

    private string? FindFamily() => FindFamilies().FirstOrDefault();

    /// <summary>
    /// Looks at no more than 4096 subfolders, skips reparse points and names not matching
    /// FamilyName, and keeps only folders holding config or databases. Ordering is by year
    /// descending, so a name without a year (year 0) comes last, then by path.
    /// </summary>
    private IReadOnlyList<string> FindFamilies()
    {
        if (!Directory.Exists(_documents)) return [];
        return Directory.EnumerateDirectories(_documents).Take(4096).Where(p => !IsLink(p) && FamilyName().IsMatch(Path.GetFileName(p)))
            .Select(p => (Path: p, Year: ParseYear(Path.GetFileName(p))))
            .Where(p => Directory.Exists(Path.Combine(p.Path, "config")) || Directory.Exists(Path.Combine(p.Path, "databases")))
            .OrderByDescending(p => p.Year).ThenBy(p => p.Path, StringComparer.OrdinalIgnoreCase).Select(p => p.Path).ToArray();
    }

    /// <summary>
    /// Reads the saved connections (db_connections) of one family's config.baz, opened read-only.
    /// Rows with a negative row_status are left out; a profile without a port uses the local
    /// server's port from prog_settings. A row that fails validation becomes a warning.
    /// </summary>
    private static async Task ReadRegistryAsync(string path, string label, List<DatabaseProfile> profiles,
        Dictionary<int, string> passwords, HashSet<int> ids, List<string> warnings, CancellationToken ct)
    {
        // File.GetAttributes throws for a missing path, which is why this runs only after
        // File.Exists in ReadAsync.
        if (IsLink(path) || new FileInfo(path).Length > MaximumRegistryBytes)
        {
            warnings.Add("Pominięto zbyt duży lub dowiązany plik starej listy baz.");
            return;
        }
        // Read-only mode, and pooling off so the file handle is not kept by a pool once the
        // connection is disposed.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        await using var connection = new SqliteConnection(builder.ConnectionString);
        await connection.OpenAsync(ct);
        var localPort = await ReadLocalPortAsync(connection, ct);
        await using var command = connection.CreateCommand();
        // A null row_status counts as 0 and is kept; only negative statuses are excluded.
        command.CommandText = "SELECT id,name,protocol,host,port,database,login,pass,last_open FROM db_connections WHERE ifnull(row_status,0)>=0 ORDER BY id";
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            // Counts only this family's list; the merged cap is enforced again in ReadAsync.
            if (profiles.Count >= MaximumProfiles)
            {
                warnings.Add("Stara lista została ograniczona do 1000 profili.");
                break;
            }
            // Null columns become "", anything else is converted with the invariant culture.
            string Text(int index) => reader.IsDBNull(index) ? "" : Convert.ToString(reader.GetValue(index), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            try
            {
                var caption = Clean(Text(1), 255);
                // Protocol is optional here, and an empty or unrecognised value maps to MariaDB.
                var protocol = Clean(Text(2), 32, false) switch
                {
                    var name when name.Equals("mysql", StringComparison.OrdinalIgnoreCase) => "MySQL",
                    var name when name.Equals("sqlite", StringComparison.OrdinalIgnoreCase) => "SQLite",
                    var name when name.Equals("firebird", StringComparison.OrdinalIgnoreCase) => "Firebird",
                    var name when name.Equals("mssql", StringComparison.OrdinalIgnoreCase) => "MSSQL",
                    _ => "MariaDB"
                };
                // File-based protocols make host optional, use port 0 when none is given, and
                // allow a 4096-character database path instead of 64.
                var file = protocol is "SQLite" or "Firebird";
                var host = Clean(Text(3), 255, !file);
                // NumberStyles.None rejects signs and whitespace. Example: "3307" gives 3307; "0",
                // "70000" or " 3307" fall back to 0 for file protocols or to localPort for server
                // ones.
                var port = int.TryParse(Text(4), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) && value is > 0 and <= 65535
                    ? value : file ? 0 : localPort;
                var database = Clean(Text(5), file ? 4096 : 64);
                var username = Clean(Text(6), 128, false);
                var password = Text(7);
                // Timestamps without an offset are read as local time; an unparsable value leaves
                // LastOpened null.
                DateTimeOffset? lastOpened = DateTimeOffset.TryParse(Text(8), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal, out var opened) ? opened : null;
                // Keyed on file path plus row id, so the same row yields the same id across scans
                // unless an earlier collision shifted it.
                var id = StableId(path + "#" + Text(0), ids);
                // Firebird rows are listed but cannot connect, and carry the explanatory note
                // instead.
                var canConnect = protocol != "Firebird";
                profiles.Add(new(id, caption, protocol, file && host.Length == 0 ? "localhost" : host, port, database,
                    protocol == "SQLite" ? "SQLite" : username, file ? "None" : "Preferred", lastOpened, false, true, canConnect, label + " · config",
                    password.Length > 0, canConnect ? null : "Adapter Firebird wymaga dalszej migracji."));
                if (password.Length > 0) passwords[id] = password;
            }
            catch (FormatException)
            {
                warnings.Add("Pominięto nieprawidłowy profil starej listy baz.");
            }
        }
    }

    /// <summary>
    /// Falls back to 3366 when the setting is missing, unparsable or outside 1..65535, or when the
    /// query raises a SqliteException such as a missing table.
    /// </summary>
    private static async Task<int> ReadLocalPortAsync(SqliteConnection connection, CancellationToken ct)
    {
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT value FROM prog_settings WHERE section='local_mysql' AND name='port' AND ifnull(row_status,0)>=0 ORDER BY id DESC LIMIT 1";
            var value = await command.ExecuteScalarAsync(ct);
            return int.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out var port) && port is > 0 and <= 65535
                ? port : 3366;
        }
        catch (SqliteException) { return 3366; }
    }

    /// <summary>
    /// Each subfolder of databases may yield one file-based profile and, for "@" names, one
    /// cached-server profile.
    /// </summary>
    private static void ReadDatabaseFolders(string family, string label, List<DatabaseProfile> profiles, HashSet<int> ids, List<string> warnings, CancellationToken ct)
    {
        var databases = Path.Combine(family, "databases");
        if (!Directory.Exists(databases) || IsLink(databases)) return;
        foreach (var serverPath in Directory.EnumerateDirectories(databases).Take(4096))
        {
            ct.ThrowIfCancellationRequested();
            if (profiles.Count >= MaximumProfiles)
            {
                warnings.Add("Stara lista została ograniczona do 1000 profili.");
                break;
            }
            if (IsLink(serverPath)) continue;
            var folderName = Path.GetFileName(serverPath);
            // Skips empty names, names over 255 characters, names with control characters and any
            // name containing "autoopen".
            if (folderName.Length is < 1 or > 255 || folderName.Any(char.IsControl) || folderName.Contains("autoopen", StringComparison.OrdinalIgnoreCase)) continue;
            // .baz is tried before .fdb and the break stops after the first match, so a folder
            // gives at most one file profile. A file whose path already appears as a Database
            // value (compared ignoring case) is skipped.
            foreach (var extension in new[] { ".baz", ".fdb" })
            {
                var path = Path.Combine(serverPath, folderName + extension);
                if (folderName.Length > 120 || !File.Exists(path) || IsLink(path) || profiles.Any(p => p.Database.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
                var kind = extension == ".baz" ? "SQLite" : "Firebird";
                profiles.Add(new(StableId(path, ids), folderName, kind, kind == "SQLite" ? "localhost" : "", 0, path,
                    kind == "SQLite" ? "SQLite" : "", kind == "SQLite" ? "None" : "Preferred", null, false, true,
                    kind == "SQLite", label + " · databases", false,
                    kind == "SQLite" ? "Odczyt tabel i migracja XML z oryginalnego pliku. Zamknij poprzedni program przed odczytem." : "Adapter Firebird wymaga dalszej migracji."));
                break;
            }
            // The part after "@" must split on '#' into exactly three parts: database, protocol,
            // host. Example: "@shop#mysql#db.local" gives database "shop", protocol MySQL and host
            // "db.local". Port 3306 and user "legacy" are used only for validation; the stored
            // profile has an empty username and cannot connect.
            if (folderName.StartsWith('@'))
            {
                var split = folderName[1..].Split('#');
                if (split.Length == 3 && new[] { "mysql", "mariadb" }.Contains(split[1], StringComparer.OrdinalIgnoreCase))
                    try
                    {
                        var request = DatabaseSession.ValidateConnectionSettings(new(split[2], 3306, split[0], "legacy", "", "Preferred"));
                        var cached = new DatabaseProfile(StableId(serverPath, ids), split[0],
                            split[1].Equals("mysql", StringComparison.OrdinalIgnoreCase) ? "MySQL" : "MariaDB",
                            request.Host, request.Port, request.Database, "", request.SslMode, null, false,
                            true, false, label + CachedServerSource, false, CachedServerNote);
                        // Not added when a profile with the same server identity is already in
                        // this family's list.
                        if (!profiles.Any(saved => ServerIdentity(saved) == ServerIdentity(cached)))
                            profiles.Add(cached);
                    }
                    catch (ApiException) { warnings.Add("Pominięto nieprawidłową nazwę katalogu poprzedniego połączenia."); }
            }
        }
    }

    internal static bool IsCachedServer(DatabaseProfile profile)
        => profile.Source?.EndsWith(CachedServerSource, StringComparison.Ordinal) ?? false;

    /// <summary>
    /// Folds MySQL and MariaDB into one protocol and upper-cases the host; port and username are
    /// ignored, and the database is compared exactly.
    /// </summary>
    private static (string Protocol, string Host, string Database) ServerIdentity(DatabaseProfile profile)
        => ((profile.Protocol is "MySQL" or "MariaDB") ? "MySQL" : profile.Protocol,
            profile.Host.ToUpperInvariant(), profile.Database);

    /// <summary>
    /// Port, host (ignoring case), and database and username (ordinal) must match; protocol and
    /// SslMode are not compared.
    /// </summary>
    internal static bool SameTarget(DatabaseProfile profile, DbConnectionRequest request)
        => profile.Port == request.Port && profile.Host.Equals(request.Host, StringComparison.OrdinalIgnoreCase)
        && profile.Database.Equals(request.Database, StringComparison.Ordinal)
        && profile.Username.Equals(request.Username, StringComparison.Ordinal);

    /// <summary>
    /// Compares every connection field including CanConnect and SslMode, treating MySQL and MariaDB
    /// as the same protocol.
    /// </summary>
    private static bool SameLegacyTarget(DatabaseProfile first, DatabaseProfile second)
        => first.CanConnect == second.CanConnect
        && (first.Protocol.Equals(second.Protocol, StringComparison.OrdinalIgnoreCase)
            || (first.Protocol is "MySQL" or "MariaDB" && second.Protocol is "MySQL" or "MariaDB"))
        && first.Port == second.Port && first.Host.Equals(second.Host, StringComparison.OrdinalIgnoreCase)
        && first.Database.Equals(second.Database, StringComparison.Ordinal)
        && first.Username.Equals(second.Username, StringComparison.Ordinal)
        && first.SslMode.Equals(second.SslMode, StringComparison.Ordinal);

    /// <summary>
    /// Takes the first four bytes of SHA-256 as an int, clears the sign bit, raises 0 to 1 and
    /// negates, giving -1 down to -int.MaxValue. On a collision it steps down by one: if -5 is
    /// taken it tries -6, and past int.MinValue it wraps to -1.
    /// </summary>
    private static int StableId(string value, HashSet<int> ids)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value));
        var id = -Math.Max(1, BitConverter.ToInt32(hash, 0) & int.MaxValue);
        while (!ids.Add(id)) id = id == int.MinValue ? -1 : id - 1;
        return id;
    }

    /// <summary>
    /// Trims, then throws FormatException for an empty required value, a value longer than maximum
    /// or any control character; callers turn that into a skipped row.
    /// </summary>
    private static string Clean(string value, int maximum, bool required = true)
    {
        value = value.Trim();
        if (required && value.Length < 1 || value.Length > maximum || value.Any(char.IsControl))
            throw new FormatException("Nieprawidłowe pole starego profilu.");
        return value;
    }

    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// The LegacyDocumentsPath setting wins, then the MyDocuments folder, then
    /// UserProfile\Documents, and the result is made absolute.
    /// </summary>
    private static string ResolveDocumentsPath(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var configured = configuration["LegacyDocumentsPath"];
        if (string.IsNullOrWhiteSpace(configured))
            configured = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(configured))
            configured = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
        return Path.GetFullPath(configured);
    }

    /// <summary>
    /// Skips the eight-character prefix FamilyName requires. Example: a "2023" suffix gives 2023;
    /// no suffix gives an empty span, which fails to parse and yields 0.
    /// </summary>
    private static int ParseYear(string name) => int.TryParse(name.AsSpan(8), out var year) ? year : 0;

    /// <summary>
    /// The name must equal the prefix exactly, optionally followed by a year from 2000 to 2099,
    /// ignoring case.
    /// </summary>
    [GeneratedRegex("^Meteoryt(?:20[0-9]{2})?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FamilyName();
}

internal static class LegacyFirebirdFile
{
    /// <summary>
    /// Byte offsets inside the header page; all multi-byte fields are read little-endian by U16 and
    /// U32.
    /// </summary>
    private const int FixedHeaderSize = 96, FirebirdFlag = 0x8000, PageSizeOffset = 16, MajorOffset = 18;
    private const int NextHeaderOffset = 24, SequenceOffset = 40, FlagsOffset = 42, ShadowsOffset = 56;
    private const int MinorOffset = 62, EndOffset = 66, ActiveShadow = 1, BackupMask = 0x0c00;

    /// <summary>
    /// Reads the header page of a single-file Firebird database and returns its on-disk structure
    /// version, for example (11, 2) for Firebird 2.5.
    /// </summary>
    internal static async Task<(int Major, int Minor)> InspectAsync(Stream source, CancellationToken ct)
    {
        // Only the fixed part is read first, because the page size stored in it decides how much
        // more to read.
        var fixedHeader = new byte[FixedHeaderSize];
        try { await source.ReadExactlyAsync(fixedHeader, ct); }
        catch (EndOfStreamException) { throw FormatError(); }
        // The first page is the header page (type 1); its size is a power of two from 1 to 32 KiB.
        var pageSize = U16(fixedHeader, PageSizeOffset);
        var major = U16(fixedHeader, MajorOffset);
        // Example: a page size of 4096 passes the power-of-two test because 4096 & 4095 is 0,
        // while 3000 fails; the major version must also carry the FirebirdFlag bit.
        if (fixedHeader[0] != 1 || pageSize < 1024 || pageSize > 32768 || (pageSize & (pageSize - 1)) != 0 || (major & FirebirdFlag) == 0)
            throw FormatError();
        var page = new byte[pageSize];
        // The already-read bytes are copied to the start, then the remaining pageSize minus 96
        // bytes are read after them.
        fixedHeader.CopyTo(page, 0);
        try { await source.ReadExactlyAsync(page.AsMemory(FixedHeaderSize), ct); }
        catch (EndOfStreamException) { throw FormatError(); }
        ValidateSingleFileHeader(page);
        // Clears the flag bit: a stored major of 0x800B is returned as 11.
        return (major & ~FirebirdFlag, U16(page, MinorOffset));
    }

    private static void ValidateSingleFileHeader(ReadOnlySpan<byte> page)
    {
        var end = U16(page, EndOffset);
        // The end offset must fall inside the page past the fixed part and point at a zero byte,
        // which bounds the clump walk below.
        if (end < FixedHeaderSize || end >= page.Length || page[end] != 0) throw FormatError();
        if (U16(page, SequenceOffset) != 0 || U32(page, NextHeaderOffset) != 0
            || U32(page, ShadowsOffset) != 0 || (U16(page, FlagsOffset) & ActiveShadow) != 0)
            throw Refuse("profile_firebird_multifile", "Plik Firebird ma dodatkowy nagłówek, pliki składowe lub kopie lustrzane. Wymaga osobnego odczytu.");
        if ((U16(page, FlagsOffset) & BackupMask) != 0) throw BackupError();
        // Each entry is a tag byte, a length byte and that many data bytes. Example: at offset 96
        // with length 4 the next entry starts at 102. A zero tag or an entry running past end is a
        // format error, tags 3 or 4 refuse as multi-file, and tags 12 or 13 refuse as backup.
        for (var offset = FixedHeaderSize; offset < end; offset += 2 + page[offset + 1])
        {
            if (offset + 2 > end || page[offset] == 0 || offset + 2 + page[offset + 1] > end) throw FormatError();
            if (page[offset] is 3 or 4) throw Refuse("profile_firebird_multifile", "Plik Firebird wskazuje dodatkowy plik bazy. Wymaga osobnego odczytu.");
            if (page[offset] is 12 or 13) throw BackupError();
        }
    }

    private static ushort U16(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);
    private static uint U32(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
    private static ApiException FormatError() => Refuse("profile_firebird_format", "Plik nie zawiera poprawnego nagłówka Firebird.");
    private static ApiException BackupError() => Refuse("profile_firebird_backup", "Plik Firebird jest związany z aktywną kopią różnicową. Zamknij kopię przed odczytem.");
    /// <summary>
    /// All refusals are 422 ApiExceptions marked IsValidation, with the given code and message.
    /// </summary>
    private static ApiException Refuse(string code, string message) => new(422, code, message) { IsValidation = true };
}
