/*
 * Remembered passwords are stored under opaque scope keys in a single encrypted file.
 * CredentialKey takes connection settings plus a scope kind, serializes them as a JSON array and
 * hashes that with SHA-256, so the store holds no host, database or user names.
 * RememberedCredentials runs every check, read, save, bulk set, forget and import through
 * WithStore. WithStore holds an in-process semaphore and an exclusive lock file, decrypts and
 * validates the whole document, and applies the operation. It rewrites the complete file only when
 * the operation returns a document to save, writing a temporary file that then replaces the store.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database
{
    /// Zakres hasła: serwer SQL albo użytkownik aplikacji. Hash nie zawiera hasła ani nazw.
    public sealed record CredentialKey
    {
        /// Hashowany zakres połączenia i aplikacji.
        internal string Hash { get; }
        /// <summary>
        /// Keys can only come from the factories below, so every Hash has passed through Build's
        /// validation and hashing.
        /// </summary>
        private CredentialKey(string hash) => Hash = hash;
        /// <summary>
        /// All three database overloads pass the same fields with kind "sql" and an empty user id.
        /// A request, a live connection and a saved profile with equal settings therefore produce
        /// the same key.
        /// </summary>
        public static CredentialKey ForDatabase(DbConnectionRequest connection) =>
            Build("sql", connection.Host, connection.Port, connection.Database, connection.Username, connection.SslMode,
                "", connection.Protocol);
        public static CredentialKey ForDatabase(ConnectionInfo connection) =>
            Build("sql", connection.Host, connection.Port, connection.Database, connection.Username, connection.SslMode,
                "", connection.Protocol);
        public static CredentialKey ForDatabase(DatabaseProfile profile) =>
            Build("sql", profile.Host, profile.Port, profile.Database, profile.Username, profile.SslMode,
                "", profile.Protocol);
        public static CredentialKey ForApplication(ConnectionInfo connection, string userId)
        {
            // The user id must be 1 to 20 ASCII digits. For example, "42" passes, while "", "4a"
            // or a 21-digit string throws a 400 ApiException before anything is hashed.
            if (userId is not { Length: > 0 and <= 20 } || userId.Any(c => c is < '0' or > '9'))
                throw new ApiException(400, "invalid_credential_scope", "Nieprawidłowy użytkownik zapamiętanego logowania.");
            // MariaDB pozostaje domyślnym protokołem zakresu aplikacji;
            // MSSQL jest użyty tylko przy porcie 0.
            return Build("application", connection.Host, connection.Port, connection.Database, connection.Username,
                connection.SslMode, userId,
                connection.Protocol == "MSSQL" && connection.Port == 0 ? "MSSQL" : "MariaDB");
        }
        private static CredentialKey Build(string kind, string host, int port,
            string database, string username, string sslMode, string userId, string protocol = "MariaDB")
        {
            // Validation runs with an empty password because only the settings matter here. The
            // values it returns, not the raw arguments, are hashed, and any exception it raises
            // propagates out of the factory.
            var validated = DatabaseSession.ValidateConnectionSettings(
                new DbConnectionRequest(host, port, database, username, "", sslMode) { Protocol = protocol });
            // Zewnętrzne protokoły mają osobny zakres; hasło do jednego nie może zwrócić drugiego.
            if (RelationalReadSource.IsExternal(protocol))
                kind = kind + ":" + RelationalReadSource.NormalizeProtocol(protocol);
            // A JSON array keeps the fields delimited, so the pair "ab","c" cannot hash like
            // "a","bc". The host is lowercased and the port is formatted with the invariant
            // culture. The protocol enters the hash only through kind.
            var canonical = JsonSerializer.SerializeToUtf8Bytes(new[]
            {
                kind, validated.Host.ToLowerInvariant(),
                validated.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                validated.Database, validated.Username, validated.SslMode, userId
            });
            // The 32-byte digest becomes 64 hex characters, which is exactly the key shape
            // ValidateDocument accepts. The canonical bytes are zeroed even if hashing throws.
            try { return new(Convert.ToHexString(SHA256.HashData(canonical))); }
            finally { CryptographicOperations.ZeroMemory(canonical); }
        }
        /// <summary>
        /// Replaces the record's generated text so that logs never show the hash.
        /// </summary>
        public override string ToString() => "CredentialKey { zakres ukryty }";
    }

    public sealed record SettingsListCategories(string Kind, string Table, string GroupsSupport, string GroupsAddons);
    /// <summary>
    /// Unknown JSON properties make deserialization of this filter fail instead of being ignored.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record SettingsCategoryFilter(IReadOnlyList<string> Groups);
    public sealed class RememberedCredentials
    {
        /// Limity liczby wpisów, sprawdzanych kluczy i rozmiaru magazynu.
        private const int MaximumEntries = 2000;
        // Hasła są przechowywane w najwyżej 2000 wpisach, a jedno zapytanie
        // może sprawdzić do 20 000 kluczy.
        private const int MaximumLookupChoices = 20000;
        /// <summary>
        /// Applied twice in AtomicWrite, once to the serialized JSON and once to the protected
        /// bytes.
        /// </summary>
        private const int MaximumBytes = 1_000_000;
        /// <summary>
        /// Web defaults give camelCase names. Disallow turns an unknown property in the stored file
        /// into a JsonException, which WithStore reports as an invalid store.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
        /// <summary>
        /// Entries maps each key's 64-character hash to its password. The version must be 1.
        /// </summary>
        private sealed record CredentialsDocument(int Version, Dictionary<string, string> Entries)
        {
            public override string ToString() => "CredentialsDocument { dane ukryte }";
        }

        /// Semafor szereguje operacje w procesie; plik blokady chroni odczyt, modyfikację i zapis między procesami.
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly string _path;

        public RememberedCredentials(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // The configured path wins over the default. Resolving it to an absolute path once
            // keeps the lock file and the temporaries next to it.
            _path = Path.GetFullPath(configuration["RememberedCredentialsPath"]
                ?? ProductIdentity.LocalPath("credentials.dat"));
        }

        /// <summary>
        /// Single-key wrapper; the result is the first and only element.
        /// </summary>
        public async Task<bool> HasAsync(CredentialKey key, CancellationToken ct = default) =>
            (await HasManyAsync([key], ct))[0];

        public Task<IReadOnlyList<bool>> HasManyAsync(IReadOnlyList<CredentialKey> keys, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(keys);
            // Null or oversized lists are rejected before the semaphore is taken. Duplicate keys
            // are allowed.
            if (keys.Count > MaximumLookupChoices)
                throw new ArgumentOutOfRangeException(nameof(keys));
            foreach (var key in keys) ArgumentNullException.ThrowIfNull(key);
            // Returning a null document means nothing is written. There is one bool per input key,
            // in input order, duplicates included.
            return WithStore<IReadOnlyList<bool>>(doc => (null, (IReadOnlyList<bool>)keys.Select(key => doc.Entries.ContainsKey(key.Hash)).ToArray()), ct);
        }

        public Task<string?> ReadAsync(CredentialKey key, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(key);
            // Returns null when the key has no entry; the file is never rewritten.
            return WithStore<string?>(doc => (null, doc.Entries.GetValueOrDefault(key.Hash)), ct);
        }

        public Task<bool> SaveAsync(CredentialKey key, string password, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(key);
            // Empty passwords are allowed; only null or more than 4096 characters is rejected.
            if (password is null || password.Length > 4096)
                throw new ApiException(400, "invalid_password", "Nieprawidłowe hasło do zapamiętania.");
            return WithStore(doc =>
            {
                // The limit blocks only new keys. With 2000 entries stored, overwriting an
                // existing key still succeeds. A save always rewrites the file, even when the
                // value is unchanged.
                if (!doc.Entries.ContainsKey(key.Hash) && doc.Entries.Count == MaximumEntries)
                    throw new ApiException(409, "credentials_limit", "Osiągnięto limit zapamiętanych haseł.");
                doc.Entries[key.Hash] = password; return (doc, true);
            }, ct);
        }

        public Task<bool> ForgetAsync(CredentialKey key, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(key);
            // A missing key returns false and skips the write.
            return WithStore(doc => doc.Entries.Remove(key.Hash) ? (doc, true) : (null, false), ct);
        }

        /// Transaction rolls back before the durable write if the count would exceed the hard limit.
        public Task<bool> SetManyAsync(
            IReadOnlyList<CredentialKey> keys, string? password, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(keys);
            if (keys.Count > MaximumLookupChoices)
                throw new ArgumentOutOfRangeException(nameof(keys));
            foreach (var key in keys) ArgumentNullException.ThrowIfNull(key);
            if (password is not null && password.Length > 4096)
                throw new ApiException(400, "invalid_password", "Nieprawidłowe hasło do zapamiętania.");
            // Duplicates are removed first so a repeated key counts once. For example, with 1999
            // entries and keys [A, A, B] where A exists, the check computes 1999 + 1 = 2000 and
            // passes.
            var unique = keys.Select(key => key.Hash).Distinct(StringComparer.Ordinal).ToArray();
            return WithStore(doc =>
            {
                // The limit is checked only when setting, because removals cannot grow the store.
                // Nothing is changed if the check fails.
                if (password is not null && doc.Entries.Count
                    + unique.Count(key => !doc.Entries.ContainsKey(key)) > MaximumEntries)
                    throw new ApiException(409, "credentials_limit", "Osiągnięto limit zapamiętanych haseł.");
                var changed = false;
                foreach (var key in unique)
                {
                    // A null password removes each key, and the operation counts as a change only
                    // if at least one key existed. Setting always counts as a change.
                    if (password is null) changed |= doc.Entries.Remove(key);
                    else { doc.Entries[key] = password; changed = true; }
                }
                if (!changed) return (null, false);
                return (doc, true);
            }, ct);
        }

        /// Po uwierzytelnieniu zapisuje hasło we wszystkich podanych zakresach
        /// (albo usuwa je, gdy hasło jest null) w jednym blokowanym przejściu.
        internal async Task<string?> SetAfterAuthenticationAsync(
            IReadOnlyList<CredentialKey> keys, string? password, CancellationToken ct)
        {
            // Returns null on success. When removing and the store is invalid or unavailable, the
            // error message is returned as a warning. Every other failure, including any failure
            // while saving, propagates.
            try
            {
                await SetManyAsync(keys, password, ct);
                return null;
            }
            catch (ApiException ex) when (password == null && IsUnavailable(ex))
            {
                // Niedostępny magazyn przy usuwaniu nie przerywa operacji;
                // zwracany jest komunikat ostrzeżenia.
                return ex.Message;
            }
        }

        /// <summary>
        /// These are the two codes WithStore produces for an unreadable or corrupt file.
        /// </summary>
        internal static bool IsUnavailable(ApiException error) =>
            error.Code is "credentials_store_invalid" or "credentials_store_unavailable";

        internal Task<int> ImportLegacyAsync(
            IReadOnlyList<KeyValuePair<CredentialKey, string>> entries, CancellationToken ct) =>
            WithStore(document =>
            {
                // Keys already stored keep their current values. Among duplicate input keys,
                // DistinctBy keeps the first occurrence.
                var missing = entries.Where(e => !document.Entries.ContainsKey(e.Key.Hash))
                    .DistinctBy(e => e.Key.Hash).ToArray();
                // Exceeding the entry limit, or any missing value over 4096 characters, rejects
                // the whole import with 409. Nothing is added partially.
                if (document.Entries.Count + missing.Length > MaximumEntries
                    || missing.Any(e => e.Value.Length > 4096))
                    throw new ApiException(409, "credentials_limit",
                        "Nie można przenieść wszystkich zapamiętanych haseł: osiągnięto limit magazynu.");
                foreach (var value in missing) document.Entries.Add(value.Key.Hash, value.Value);
                // The result is the number of imported entries. Zero skips the write.
                return missing.Length == 0 ? (null, 0) : (document, missing.Length);
            }, ct);

        /// Odczyt / modyfikacja / zapis są jedną niepodzielną operacją: semafor
        /// w procesie i plik blokady między procesami; zapisywany jest zawsze kompletny plik.
        private async Task<T> WithStore<T>(
            Func<CredentialsDocument, (CredentialsDocument? Save, T Result)> operation, CancellationToken ct)
        {
            // The semaphore is taken before the file lock. The lock is disposed at the end of the
            // try block, before the semaphore is released.
            await _gate.WaitAsync(ct);
            try
            {
                await using var _ = await AcquireFileLock(ct);
                CredentialsDocument document;
                // A missing file starts an empty version 1 document. ApiException passes through
                // unchanged. An IOException on an existing file becomes 503 unavailable, and the
                // listed parse, crypto and access errors become the invalid-store error.
                try
                {
                    var cipher = await File.ReadAllBytesAsync(_path, ct);
                    // When Unprotect returns null, the store is treated as empty. A JSON null
                    // literal is treated as corruption.
                    document = RalroRen.Web.Tools.LocalSecretProtection.Unprotect(cipher) is { } plain
                        ? JsonSerializer.Deserialize<CredentialsDocument>(plain, Json)
                            ?? throw InvalidStore()
                        : new(1, []);
                }
                catch (FileNotFoundException) { document = new(1, []); }
                catch (ApiException) { throw; }
                catch (IOException) when (File.Exists(_path))
                {
                    // Nieczytelny istniejący plik nie jest traktowany jak pusty magazyn
                    // i nie jest nadpisywany.
                    throw new ApiException(503, "credentials_store_unavailable",
                        "Nie można odczytać magazynu zapamiętanych haseł; brak dostępu do strumieni pliku.");
                }
                catch (Exception ex) when (ex is InvalidDataException or JsonException or System.Text.EncoderFallbackException
                    or ArgumentException or CryptographicException or UnauthorizedAccessException)
                {
                    throw InvalidStore();
                }
                // Fresh empty documents are validated too. Operations therefore always receive a
                // well-formed document.
                ValidateDocument(document);
                var result = operation(document);
                // If the operation throws, nothing is written and the exception leaves through the
                // finally.
                if (result.Save is not null) await AtomicWrite(result.Save, ct);
                return result.Result;
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// The lock file is path plus ".lock", is opened with FileShare.None, and is never deleted.
        /// </summary>
        private async Task<FileStream> AcquireFileLock(CancellationToken ct)
        {
            // Plik blokady szereguje dostęp między procesami; przejściowe konflikty są ponawiane przez 2 sekundy.
            // The store's folder may not exist yet (a fresh account); the lock file is the first thing made in it.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Only Windows sharing or lock conflicts are retried, every 50 ms for up to 2
                // seconds. Any other IOException, or a conflict after the deadline, propagates.
                try { return new(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException ex)
                when (IsTransientCommitConflict(ex, false) && timer.Elapsed < TimeSpan.FromSeconds(2))
                { await Task.Delay(50, ct); }
            }
        }

        private async Task AtomicWrite(CredentialsDocument document, CancellationToken ct)
        {
            // Zapis do pliku tymczasowego, a potem atomowa podmiana właściwego pliku.
            var plain = JsonSerializer.SerializeToUtf8Bytes(document, Json);
            // Stays null until Protect succeeds, so the finally zeroes only buffers that exist.
            byte[]? cipher = null;
            // The unique temporary name sits in the store's own directory, keeping Replace and
            // Move on the same volume.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Limit rozmiaru obowiązuje dla danych jawnych i zaszyfrowanych.
                if (plain.Length > MaximumBytes)
                    throw new ApiException(409, "credentials_limit", "Magazyn zapamiętanych haseł osiągnął limit rozmiaru.");
                cipher = LocalSecretProtection.Protect(plain);
                if (cipher.Length > MaximumBytes)
                    throw new ApiException(409, "credentials_limit", "Magazyn zapamiętanych haseł osiągnął limit rozmiaru.");
                // CreateNew fails rather than overwrite an existing file.
                await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.Asynchronous))
                {
                    await stream.WriteAsync(cipher, ct);
                    await stream.FlushAsync(ct);
                    // Flush(true) asks the OS to write the data to disk before the swap, so the
                    // replacement file is not left empty after a crash.
                    stream.Flush(true);
                }
                // Cancelling here keeps the old store intact; the temporary file is then deleted
                // in the finally.
                ct.ThrowIfCancellationRequested();
                await CommitAtomic(temporary, ct);
            }
            finally
            {
                // Both buffers are cleared on every path. Errors deleting the leftover temporary
                // are swallowed so they cannot mask the original exception.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);
                if (cipher is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(cipher);
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        private async Task CommitAtomic(string temporary, CancellationToken ct)
        {
            // Przejściowe konflikty współdzielenia (32/33, a przy podmianie także 1175) są ponawiane przez 2 sekundy.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Re-checked on each retry. The first write uses Move and later writes use
                // Replace.
                var replace = File.Exists(_path);
                try
                {
                    if (replace) File.Replace(temporary, _path, null);
                    else File.Move(temporary, _path);
                    return;
                }
                catch (IOException ex) when (IsTransientCommitConflict(ex, replace)
                    && timer.Elapsed < TimeSpan.FromSeconds(2))
                {
                    await Task.Delay(50, ct);
                }
            }
        }

        /// <summary>
        /// The low 16 bits of HResult hold the Win32 error code. On other systems this is always
        /// false, so no retries happen there.
        /// </summary>
        private static bool IsTransientCommitConflict(IOException error, bool replacement) =>
            OperatingSystem.IsWindows()
            && ((error.HResult & 0xFFFF) is 32 or 33
                || (replacement && (error.HResult & 0xFFFF) == 1175));

        /// <summary>
        /// The key check matches Convert.ToHexString output. Uri.IsHexDigit accepts both cases.
        /// </summary>
        private static void ValidateDocument(CredentialsDocument document)
        {
            // Klucz w złym formacie albo brakująca lub za długa wartość oznaczają uszkodzony magazyn.
            if (document.Version != 1 || document.Entries is null || document.Entries.Count > MaximumEntries
                || document.Entries.Any(pair => pair.Key.Length != 64 || !pair.Key.All(Uri.IsHexDigit)
                    || pair.Value is null || pair.Value.Length > 4096))
                throw InvalidStore();
        }

        /// <summary>
        /// Returns rather than throws, so callers can write "throw InvalidStore()" inside
        /// expressions.
        /// </summary>
        private static ApiException InvalidStore() =>
            new(503, "credentials_store_invalid",
                "Nie można odczytać zapamiętanych haseł na tym koncie Windows. Wpisz hasło ręcznie i kontynuuj bez zapamiętywania.");
    }
}
