using System.Text.Json;

namespace RalroRen.Web.Database;

/// <summary>
/// The database profiles saved on this computer, kept as a JSON list in DatabaseProfilesPath.
/// Profiles hold no passwords: those stay with the remembered credentials.
/// </summary>
public sealed partial class DatabaseProfiles(Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>Most profiles one installation keeps, as many as the legacy discovery reads.</summary>
    public const int Limit = 1000;

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively, so a file
    /// edited by hand with other casing still loads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// The path is made absolute once, so a relative DatabaseProfilesPath is resolved against the
    /// working directory at construction and later directory changes do not move the file.
    /// </summary>
    private readonly string _path = Path.GetFullPath(configuration["DatabaseProfilesPath"] ?? ProductIdentity.LocalPath("profiles.json"));
    /// <summary>
    /// Every read and rewrite of the file passes through this gate, so no two read-modify-write
    /// cycles of this instance interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Checks a profile as a connection would be checked, with its caption: 1 to 120 characters
    /// without control characters. Returns the normalised profile.
    /// </summary>
    public static DatabaseProfileRequest Validate(DatabaseProfileRequest request)
    {
        if (request is null) throw new ApiException(400, "invalid_profile", "Podaj dane profilu bazy danych.") { IsValidation = true };
        var caption = request.Caption?.Trim() ?? "";
        // Length is checked after Trim, so a caption of spaces only is empty and refused. The 120
        // limit counts UTF-16 characters.
        if (caption.Length is 0 or > 120 || caption.Any(char.IsControl))
            throw new ApiException(400, "invalid_caption", "Podaj nazwę profilu (do 120 znaków).") { IsValidation = true };
        // The password is passed empty because profiles never hold one. SslMode falls back to
        // Preferred. The returned profile carries the checked values, not the raw request.
        var checkedSettings = DatabaseSession.ValidateConnectionSettings(new DbConnectionRequest(
            request.Host ?? "", request.Port, request.Database ?? "", request.Username ?? "", "", request.SslMode ?? "Preferred")
            { Protocol = request.Protocol });
        return new DatabaseProfileRequest(caption, checkedSettings.Protocol, checkedSettings.Host, checkedSettings.Port,
            checkedSettings.Database, checkedSettings.Username, checkedSettings.SslMode);
    }

    /// <summary>
    /// Hidden profiles are left out. On Windows, entries read from _machine are appended when it is
    /// set. Those entries are not in the file, so UpdateAsync and DeleteAsync answer 404 for them.
    /// </summary>
    public Task<IReadOnlyList<DatabaseProfile>> GetAsync(CancellationToken ct = default) =>
        WithGateAsync(profiles => Task.FromResult<IReadOnlyList<DatabaseProfile>>(profiles.Where(profile => !profile.Hidden)
            .Concat(OperatingSystem.IsWindows() && _machine is not null ? _machine.Read() : []).ToArray()), false, ct);

    /// <summary>
    /// Searches the visible list only: a Hidden profile is not found here, although UpdateAsync and
    /// DeleteAsync still reach it by id.
    /// </summary>
    public async Task<DatabaseProfile?> FindAsync(int id, CancellationToken ct = default) =>
        (await GetAsync(ct)).FirstOrDefault(profile => profile.Id == id);

    /// <summary>The profile opened most recently, or null when none was opened yet.</summary>
    public async Task<DatabaseProfile?> GetLastOpenedAsync(CancellationToken ct = default) =>
        (await GetAsync(ct)).Where(profile => profile.LastOpened is not null).MaxBy(profile => profile.LastOpened);

    /// <summary>Saves a new profile; the list holds at most Limit profiles.</summary>
    public Task<DatabaseProfile> AddAsync(DatabaseProfileRequest request, CancellationToken ct = default)
    {
        // Validated before waiting on the gate, so an invalid request never reads or rewrites the
        // file.
        var profile = Validate(request);
        return WithGateAsync(profiles =>
        {
            // Counted under the gate, so two concurrent adds cannot both pass at Limit - 1. Hidden
            // profiles count toward the limit.
            if (profiles.Count >= Limit)
                throw new ApiException(409, "profiles_limit", $"Można zapisać najwyżej {Limit} profili baz danych.");
            // The new id is the highest id in the file plus one, Hidden profiles included. Ids {1,
            // 2, 5} give 6. If 5 is deleted first, the next add gets 3.
            var added = Create(profiles, profile, null);
            profiles.Add(added);
            return Task.FromResult(added);
        }, true, ct);
    }

    public Task<DatabaseProfile> UpdateAsync(int id, DatabaseProfileRequest request, CancellationToken ct = default)
    {
        var profile = Validate(request);
        return WithGateAsync(profiles =>
        {
            var index = IndexOf(profiles, id);
            // Moving a profile to another server, database or user drops its saved-password mark.
            var current = profiles[index];
            // For SQLite and Firebird only the file path counts in Same, so the username alone
            // decides whether the target changed. Host is compared case-insensitively, database
            // exactly.
            var sameTarget = Same(current, profile.Protocol, profile.Host, profile.Port, profile.Database) && current.Username == profile.Username;
            // The with expression keeps Id, LastOpened, Hidden and RowColor. The saved-password
            // mark can be cleared here but is never set.
            var updated = current with
            {
                Caption = profile.Caption, Protocol = profile.Protocol, Host = profile.Host, Port = profile.Port,
                Database = profile.Database, Username = profile.Username, SslMode = profile.SslMode,
                HasSavedPassword = sameTarget && current.HasSavedPassword
            };
            profiles[index] = updated;
            return Task.FromResult(updated);
        }, true, ct);
    }

    public Task DeleteAsync(int id, CancellationToken ct = default) =>
        WithGateAsync(profiles =>
        {
            // An unknown id throws 404 from IndexOf before the save step, so the file is not
            // rewritten.
            profiles.RemoveAt(IndexOf(profiles, id));
            return Task.FromResult(true);
        }, true, ct);

    /// <summary>
    /// Records the opening time on the saved profile of this connection. A connection without a
    /// saved profile leaves the list unchanged.
    /// </summary>
    public Task MarkOpenedAsync(ConnectionInfo connection, CancellationToken ct = default, string? database = null) =>
        WithGateAsync(profiles =>
        {
            // An explicit database overrides the connection's own, for a connection that has
            // switched database.
            var target = database ?? connection.Database;
            // File databases match by path whatever the user. Server databases also need the same
            // username. The first match wins if several are saved.
            var index = profiles.FindIndex(profile => Same(profile, connection.Protocol, connection.Host, connection.Port, target)
                && (IsFile(profile.Protocol) || profile.Username == connection.Username));
            if (index >= 0) profiles[index] = profiles[index] with { LastOpened = DateTimeOffset.UtcNow };
            return Task.FromResult(index >= 0);
        }, true, ct);

    /// <summary>Keeps an opened SQLite or Firebird file as a profile, or returns the one already saved for it.</summary>
    public Task<DatabaseProfile> RememberLocalFileAsync(ConnectionInfo connection, CancellationToken ct = default)
    {
        if (!IsFile(connection.Protocol))
            throw new ApiException(400, "local_database_required", "Zapamiętać można tylko otwarty plik bazy SQLite lub Firebird.");
        // E.g. "/data/shop.fdb" gives "shop". An empty name, or one over 120 characters, falls
        // back to the protocol name.
        var caption = Path.GetFileNameWithoutExtension(connection.Database);
        var profile = Validate(new DatabaseProfileRequest(caption.Length is > 0 and <= 120 ? caption : connection.Protocol,
            connection.Protocol, connection.Host, 0, connection.Database, connection.Username, connection.SslMode));
        return WithGateAsync(profiles =>
        {
            // Compared with the validated path and port 0. For file protocols Same ignores host
            // and user, so reopening the same file as another user returns the existing profile,
            // even a Hidden one.
            var saved = profiles.FirstOrDefault(item => Same(item, profile.Protocol, profile.Host, 0, profile.Database));
            if (saved is not null) return Task.FromResult(saved);
            if (profiles.Count >= Limit)
                throw new ApiException(409, "profiles_limit", $"Można zapisać najwyżej {Limit} profili baz danych.");
            saved = Create(profiles, profile, null);
            profiles.Add(saved);
            return Task.FromResult(saved);
        }, true, ct);
    }

    /// <summary>Sets the row colour (#RRGGBB) of the given profiles; an empty colour clears it.</summary>
    public Task<DatabaseProfileBatchResult> SetRowColorAsync(IReadOnlyList<int> ids, string? color, CancellationToken ct = default)
    {
        var value = color?.Trim() ?? "";
        // Null or blanks clear the colour. Otherwise exactly '#' and six hex digits are required,
        // so "#abc" is refused.
        if (value.Length != 0 && (value.Length != 7 || value[0] != '#' || !value.Skip(1).All(char.IsAsciiHexDigit)))
            throw new ApiException(400, "invalid_profile", "Wybierz kolor w postaci #RRGGBB.") { IsValidation = true };
        // Duplicate ids are allowed. Ids with no saved profile are skipped, and the returned count
        // includes only the profiles changed.
        if (ids is null || ids.Count is 0 or > Limit)
            throw new ApiException(400, "invalid_profile", "Wybierz profile do oznaczenia.") { IsValidation = true };
        return WithGateAsync(profiles =>
        {
            var count = 0;
            for (var i = 0; i < profiles.Count; i++)
                if (ids.Contains(profiles[i].Id))
                {
                    // Stored in upper case: "#a1b2c3" becomes "#A1B2C3".
                    profiles[i] = profiles[i] with { RowColor = value.Length == 0 ? null : value.ToUpperInvariant() };
                    count++;
                }
            return Task.FromResult(new DatabaseProfileBatchResult(count));
        }, true, ct);
    }

    /// <summary>
    /// Protocol names are matched exactly, case included.
    /// </summary>
    private static bool IsFile(string protocol) => protocol is "SQLite" or "Firebird";

    /// <summary>
    /// File databases are identified by path alone, ignoring case only on Windows. Server databases
    /// are identified by host (any case), port and database name (exact). The username is never
    /// part of it.
    /// </summary>
    private static bool Same(DatabaseProfile profile, string protocol, string host, int port, string database) =>
        profile.Protocol == protocol && (IsFile(protocol)
            ? string.Equals(profile.Database, database, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            : string.Equals(profile.Host, host, StringComparison.OrdinalIgnoreCase) && profile.Port == port && profile.Database == database);

    private static int IndexOf(List<DatabaseProfile> profiles, int id)
    {
        var index = profiles.FindIndex(profile => profile.Id == id);
        return index >= 0 ? index : throw new ApiException(404, "profile_not_found", "Nie znaleziono profilu bazy danych. Odśwież listę baz.");
    }

    private static DatabaseProfile Create(List<DatabaseProfile> profiles, DatabaseProfileRequest profile, DateTimeOffset? opened) =>
        new(profiles.Count == 0 ? 1 : profiles.Max(item => item.Id) + 1, profile.Caption, profile.Protocol, profile.Host,
            profile.Port, profile.Database, profile.Username, profile.SslMode, opened, false);

    /// <summary>
    /// Reads the list under the gate and, when asked to save, writes it back through a temporary
    /// file, so a failed write never leaves a half-written list.
    /// </summary>
    private async Task<T> WithGateAsync<T>(Func<List<DatabaseProfile>, Task<T>> action, bool save, CancellationToken ct)
    {
        // The wait sits outside the try, so a wait cancelled by ct never calls Release.
        await _gate.WaitAsync(ct);
        try
        {
            // The file is read again on every call, with no cache, so changes made to it outside
            // this class are seen.
            var profiles = await ReadAsync(ct);
            // If the action throws, the save step is skipped and the in-memory changes are
            // dropped; the file keeps its previous content.
            var result = await action(profiles);
            if (save)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The temporary file sits beside the target, so the overwriting Move stays within
                // one directory. The list is replaced only after it is fully written.
                var temporary = _path + ".tmp";
                await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(profiles, Json), ct);
                File.Move(temporary, _path, true);
            }
            return result;
        }
        finally { _gate.Release(); }
    }

    private async Task<List<DatabaseProfile>> ReadAsync(CancellationToken ct)
    {
        // A missing file is an empty list; the first save creates the folder and the file.
        if (!File.Exists(_path)) return [];
        try
        {
            await using var stream = File.OpenRead(_path);
            // A file holding JSON null also reads as an empty list.
            return await JsonSerializer.DeserializeAsync<List<DatabaseProfile>>(stream, Json, ct) ?? [];
        }
        catch (JsonException error)
        {
            // A damaged file fails every operation, reads included, with 422. It is never
            // overwritten, because reading fails before any change.
            throw new ApiException(422, "invalid_profile", "Plik profili baz danych jest uszkodzony. Popraw go lub usuń.", error);
        }
    }
}
