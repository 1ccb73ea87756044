/*
 * Holds uploaded ODT template files in memory between a browser upload and a later template
 * import, keyed by random tokens. Stage checks the name and base64 content, keeps one normalized
 * copy per session and returns a token. Read returns that content only for the matching token and
 * file name, and Release drops a session's uploads. Each dictionary access runs under one lock,
 * and expired entries are purged at the start of Stage and Read.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Printing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace RalroRen.Web.Forms;

public sealed class SourceOdtInputs
{
    internal const string GrantKey = "source-input:odt";

    private sealed record Grant(
        string Session,
        string File,
        string Base64,
        int Bytes,
        DateTimeOffset Expires);

    private readonly Dictionary<string, Grant> _grants;
    private readonly object _gate;
    private readonly Func<DateTimeOffset> clock;

    /// <summary>
    /// Uses the injected clock when given, else the current UTC time, so expiry can be driven by
    /// the caller's clock.
    /// </summary>
    private DateTimeOffset Now =>
        clock?.Invoke() ?? DateTimeOffset.UtcNow;

    public SourceOdtInputs(Func<DateTimeOffset> clock = null)
    {
        this.clock = clock;
        _grants = new Dictionary<string, Grant>(StringComparer.Ordinal);
        _gate = new object();
    }

    public static bool Supports(XmlForm form, string field) =>
        form.Module == "00_system"
        && form.Table == "dk_templates"
        && form.Variant is "szablon1" or "szablon2"
        && field == "path"
        && form.Fields.Any(f =>
            f.Name == field
            && !f.Persist
            && f.Editor == "file");

    public string Stage(string session, string file, string content)
    {
        if (string.IsNullOrWhiteSpace(session)
            || string.IsNullOrWhiteSpace(file)
            || file.Length > 150
            || file.IndexOfAny(['/', '\\', ':', '"', '<', '>', '|', '*', '?']) >= 0
            || file.Any(char.IsControl)
            || !file.EndsWith(".odt", StringComparison.OrdinalIgnoreCase))
            throw Invalid("Wybierz plik ODT o nazwie do 150 znaków.");
        // 11,184,812 base64 characters is exactly the encoding of 8 MiB: 8,388,608 bytes need
        // 2,796,203 groups of three, times four characters each.
        if (content is null || content.Length > 11_184_812)
            throw Invalid("Plik ODT może mieć najwyżej 8 MiB.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(content); }
        catch (FormatException)
        { throw Invalid("Niepoprawna zawartość pliku ODT."); }
        RecordOdtTemplate.Validate(bytes);
        // Re-encoding after decoding stores one canonical base64 form of the same bytes.
        var normalized = Convert.ToBase64String(bytes);
        lock (_gate)
        {
            RemoveExpired();
            // The caller's own grant is left out of the limits because it is replaced below, so
            // re-uploading never counts twice.
            var others = _grants.Values
                .Where(g => g.Session != session).ToArray();
            // Global limits are at most 64 grants and 64 MiB of decoded bytes across the other
            // sessions.
            if (others.Length >= 64
                || others.Sum(g => (long)g.Bytes) + bytes.Length
                > 64L * 1_048_576L)
                throw new ApiException(409, "source_file_capacity",
                    "Zakończ inne importy plików i spróbuj ponownie.");
            foreach (var key in _grants
                .Where(g => g.Value.Session == session).Select(g => g.Key)
                .ToArray()) _grants.Remove(key);
            // 32 random bytes give a 64-character hex token.
            var token = Convert.ToHexString(
                RandomNumberGenerator.GetBytes(32));
            _grants.Add(token, new(session, file, normalized,
                bytes.Length, Now.AddHours(2)));
            return token;
        }
    }

    public string Read(string token, string file)
    {
        lock (_gate)
        {
            RemoveExpired();
            // The file name must match the staged one, so a token is only good for the file it was
            // issued for.
            if (!_grants.TryGetValue(token, out var grant)
                || grant.File != file)
                throw Invalid("Wybierz ponownie plik ODT przyciskiem przy polu ścieżki.");
            return grant.Base64;
        }
    }

    public void Release(string session)
    {
        lock (_gate) foreach (var key in _grants
            .Where(g => g.Value.Session == session).Select(g => g.Key)
            .ToArray()) _grants.Remove(key);
    }

    /// <summary>
    /// This method takes no lock itself, so it must only be called while holding _gate.
    /// </summary>
    private void RemoveExpired()
    {
        foreach (var key in _grants
            .Where(g => g.Value.Expires <= Now).Select(g => g.Key)
            .ToArray()) _grants.Remove(key);
    }

    public static long Target(string currentTable, string currentId,
        IReadOnlyList<object> args)
    {
        // A currentId of "42" only accepts a mapping like " id = 42 ". NumberStyles.None rejects
        // signs and spaces in the id, so "+42" fails. "id=042" also fails because the pattern is
        // built from the parsed number.
        if (args.Count == 4
            && currentTable == "dk_templates"
            && args[0] is string t && t == "dk_templates"
            && args[1] is string f && f == "tresc"
            && args[2] is string
            && args[3] is string mapping
            && long.TryParse(currentId, NumberStyles.None,
                CultureInfo.InvariantCulture, out var id) && id > 0
            && Regex.IsMatch(mapping,
                "^\\s*id\\s*=\\s*" + id.ToString(CultureInfo.InvariantCulture) + "\\s*$",
                RegexOptions.CultureInvariant))
            return id;
        throw Invalid("InsertFile wymaga wybranego pliku ODT i bieżącego zapisanego szablonu.");
    }

    private static ApiException Invalid(string message) =>
        new(422, "source_file_input", message);
}
