/*
 * Keeps one optional LAN-sharing login in a JSON file that holds a username, a random salt and a
 * PBKDF2 hash instead of the password. ConfigureAsync writes or deletes the file. Reload reads it
 * back whenever its last write time changes, so changes made outside this instance are picked up.
 * Verify calls Reload first, then rederives the hash and compares. The records after the class
 * carry sharing status and request bodies.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Sharing;

public sealed partial class LanSharingLogin
{
    /// <summary>
    /// The round count is not saved in the file, so changing it makes every stored hash stop
    /// matching.
    /// </summary>
    private const int Iterations = 600_000;
    private readonly string _path;
    private Document? _document;
    /// <summary>
    /// UTC last write time at the last read; default stands for a missing file.
    /// </summary>
    private DateTime _stamp;

    public LanSharingLogin(IConfiguration configuration)
    {
        // An explicit LanShareLoginPath wins; otherwise a suffix is added, so a profiles path of
        // data/profiles.json gives data/profiles.json.sharing-login.json.
        var configured = configuration["LanShareLoginPath"]
            ?? (configuration["DatabaseProfilesPath"] ?? ProductIdentity.LocalPath("profiles.json")) + ".sharing-login.json";
        _path = Path.GetFullPath(configured);
        Reload();
    }

    public bool Enabled => _document is not null;
    public string? Username => _document?.Username;
    public string? Warning { get; private set; }

    public async Task ConfigureAsync(LanSharingLoginRequest request, CancellationToken ct = default)
    {
        // The username is checked even when disabling, so a request with an empty username cannot
        // turn the login off.
        var username = request.Username?.Trim() ?? "";
        if (!ValidUsername(username))
            throw new InvalidOperationException("Podaj login bez spacji i znaków sterujących, maksymalnie 64 znaki.");
        if (!request.Enabled)
        {
            if (File.Exists(_path)) File.Delete(_path);
            _document = null; _stamp = default; Warning = null;
            return;
        }
        if (request.Password is null || request.Password.Length < 8 || request.Password.Length > 128)
            throw new InvalidOperationException("Hasło musi mieć od 8 do 128 znaków.");
        var salt = RandomNumberGenerator.GetBytes(32);
        var hash = Hash(request.Password ?? "", salt);
        var next = new Document(1, username, Convert.ToBase64String(salt), Convert.ToBase64String(hash));
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The file is written under a temporary name, restricted to the current user, then moved
        // over the old one, so readers see either the old file or the complete new one.
        var temp = _path + "." + Environment.ProcessId + ".new";
        await using (var stream = File.Create(temp))
            await JsonSerializer.SerializeAsync(stream, next, Json, ct);
#pragma warning disable CA1416
        new FileInfo(temp).SetAccessControl(ProtectedAcl.CreateCurrentUserOnly());
#pragma warning restore CA1416
        File.Move(temp, _path, true);
        Reload();
    }

    public bool Verify(string username, string password)
    {
        Reload();
        var account = _document;
        if (account is null || !ValidUsername(username.Trim()) || password.Length < 8 || password.Length > 128)
            return false;
        try
        {
            // Hash throws EncoderFallbackException for a password that strict UTF-8 cannot encode,
            // such as a lone surrogate; this counts as a failed login.
            var actual = Hash(password, Convert.FromBase64String(account.Salt));
            // The non-short-circuit & runs both the fixed-time hash comparison and the
            // case-insensitive username comparison every time.
            return CryptographicOperations.FixedTimeEquals(actual, Convert.FromBase64String(account.Hash))
                & string.Equals(username.Trim(), account.Username, StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Text.EncoderFallbackException) { return false; }
    }

    /// <summary>
    /// Rereads the stored login when the file changed since the last read. A missing file means no
    /// login; an unreadable one means no login too, with a warning for the sharing window.
    /// </summary>
    public void Reload()
    {
        // A missing file maps to default, so deleting the file also counts as a change and clears
        // the cached login.
        var stamp = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : default;
        if (stamp == _stamp) return;
        _stamp = stamp;
        _document = null;
        Warning = null;
        if (stamp == default) return;
        try
        {
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllBytes(_path), Json);
            if (document is { Version: 1 } && ValidUsername(document.Username)
                && Convert.FromBase64String(document.Salt).Length == 32 && Convert.FromBase64String(document.Hash).Length == 32)
                _document = document;
            else
                Warning = "Zapisany login udostępniania jest niepoprawny. Ustaw login i hasło ponownie.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            Warning = "Nie można odczytać loginu udostępniania. Ustaw login i hasło ponownie.";
        }
    }

    /// <summary>
    /// Accepts 1 to 64 characters with no control or whitespace characters; "ana b" fails on the
    /// space.
    /// </summary>
    private static bool ValidUsername(string username) =>
        !string.IsNullOrEmpty(username) && username.Length <= 64
        && username.All(c => !char.IsControl(c) && !char.IsWhiteSpace(c));

    private static byte[] Hash(string password, byte[] salt)
    {
        var bytes = Utf8.GetBytes(password);
        // Derives 32 bytes with SHA-256 and zeroes the encoded password bytes even when derivation
        // throws.
        try { return Rfc2898DeriveBytes.Pbkdf2(bytes, salt, Iterations, HashAlgorithmName.SHA256, 32); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Extra JSON properties make deserialization throw JsonException, which Reload turns into the
    /// unreadable-file warning.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record Document(int Version, string Username, string Salt, string Hash);
}

public sealed record LanSharingStatus(
    bool Available, bool Enabled, int? Port,
    IReadOnlyList<string> Addresses, int Sessions, int MaximumSessions,
    IReadOnlyList<LanNetworkInfo>? Networks = null)
{
    public string? PairingPin { get; init; }
    public DateTimeOffset? PairingPinExpiresAt { get; init; }
    public int SessionIdleMinutes { get; init; }
    public bool LoginEnabled { get; init; }
    public string? LoginUsername { get; init; }
    public string? LoginWarning { get; init; }
    public string? NetworkWarning { get; init; }
}
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LanSharingRequest(bool Enabled);
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LanJoinRequest(string? Access = null, string? Pin = null, string? Username = null, string? Password = null)
{
    /// <summary>
    /// Formatting the record prints fixed text, so the access value, PIN and credentials never
    /// appear in formatted output.
    /// </summary>
    public override string ToString() => "LanJoinRequest { dane dołączenia ukryte }";
}
