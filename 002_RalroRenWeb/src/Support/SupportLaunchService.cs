/*
 * Builds the fixed, hashed set of form fields that opens the support system's check-in page, and
 * caches one such set for reply checks. PrepareAsync gathers contact details, the installed serial
 * and edition, and a caller-supplied hardware id. It reads the database status before and after,
 * so a change of connection or login in the meantime fails the launch. SupportLaunch.Create
 * validates and transliterates these values and signs them with a hash key, and Encode turns the
 * fields into a URL-encoded form body. PrepareReplyCheckAsync reuses the last launch for 15
 * minutes while the session and serial still match.
 */
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Support;

public sealed class SupportLaunchService(HelpService help, DatabaseSession database, LicenseService licenses)
{
    /// <summary>
    /// Single cached entry shared by all calls on this instance; each successful
    /// PrepareReplyCheckAsync overwrites it.
    /// </summary>
    private ReplyIdentity? _replyIdentity;

    /// <summary>
    /// Two statuses without an application session compare equal here, because both
    /// null-conditional reads yield null.
    /// </summary>
    public static bool SameSession(DatabaseStatus before, DatabaseStatus after)
        => before.Connection == after.Connection
           && before.ApplicationSession?.User == after.ApplicationSession?.User
           && before.ApplicationSession?.LoggedInAt == after.ApplicationSession?.LoggedInAt
           && before.ApplicationSession?.Branch == after.ApplicationSession?.Branch;

    public async Task<SupportLaunch?> PrepareReplyCheckAsync(DatabaseStatus session,
        Func<CancellationToken, Task<string?>> readHardwareId, CancellationToken ct)
    {
        // Without a connection and a logged-in session there is nothing to identify, so the cache
        // is neither read nor written.
        if (session.Connection is null || session.ApplicationSession is null) return null;
        var cached = _replyIdentity;
        // A cache hit needs all three: not expired, same session, and a serial that still matches;
        // the serial check asks the license service on every call.
        if (cached is not null && cached.Expires > DateTimeOffset.UtcNow && SameSession(cached.Session, session)
            && await HasCurrentSerialAsync(cached.Launch, ct))
            return cached.Launch;
        // Always built from the "support" resource, so the program-context comparison inside
        // PrepareAsync compares that resource with itself.
        var launch = await PrepareAsync(help.Resource("support"), readHardwareId, ct);
        var after = await database.GetStatusAsync(ct);
        // If the session changed while preparing, null is returned and the previous cache entry is
        // left untouched.
        if (!SameSession(session, after)) return null;
        _replyIdentity = new ReplyIdentity(session, launch, DateTimeOffset.UtcNow.AddMinutes(15));
        return launch;
    }

    public async Task<bool> HasCurrentSerialAsync(SupportLaunch launch, CancellationToken ct)
    {
        try
        {
            var serial = await licenses.ErrorSubmissionSerialAsync(ct);
            // Create always sets this field, so the indexer cannot miss; an empty stored serial
            // matches only an empty current one.
            return serial == launch.Fields["asystent_serial_ltn"];
        }
        catch (ApiException exception) when (exception.Code == "license_store")
        {
            // A missing license store counts as a changed serial, so the caller builds a fresh
            // launch.
            return false;
        }
    }

    public async Task<SupportLaunch> PrepareAsync(HelpResource resource,
        Func<CancellationToken, Task<string?>> readHardwareId, CancellationToken ct)
    {
        // Snapshot compared after all slow calls below, so a launch never mixes data from two
        // sessions.
        var before = await database.GetStatusAsync(ct);
        ErrorSubmissionContact contact;
        try
        {
            contact = await database.SupportContactAsync(ct);
        }
        catch (ApiException exception) when (exception.StatusCode == 403)
        {
            // A technician may prepare support without management permission.
            contact = new ErrorSubmissionContact("", "", "", before.ApplicationSession?.User.Name ?? "", "", "");
        }
        string serial = "";
        LicenseStatus? status = null;
        try
        {
            var installedSerial = await licenses.ErrorSubmissionSerialAsync(ct);
            status = await licenses.StatusAsync(ct, false);
            // Assigned only after both calls succeed, so a failure leaves serial empty and status
            // null, and no edition suffix is added.
            serial = installedSerial;
        }
        catch (ApiException exception) when (exception.Code == "license_store")
        {
            // Support preparation must still work before any activation has completed.
        }
        // A null or blank id is not rejected here; Create throws 422 for it.
        var hardwareId = await readHardwareId(ct);
        var after = await database.GetStatusAsync(ct);
        if (before.Connection != after.Connection || before.ApplicationSession?.User != after.ApplicationSession?.User
            || before.ApplicationSession?.LoggedInAt != after.ApplicationSession?.LoggedInAt
            // The desktop context from authentication wins; a stale web browser
            // must not be able to mislabel the launched workstation.
            || new[] { "asystent_programid_ltn", "asystent_appname_ltn", "asystent_wersja_ltn" }
                .Any(name => resource.PostFields[name] != help.Resource("support").PostFields[name]))
            throw new ApiException(409, "support_context_changed", "Zmieniono bazę, użytkownika lub program. Otwórz Wsparcie ponownie.");
        if (status is not null)
        {
            // Trial mode is labelled "TRIAL" whatever the edition; an edition outside the listed
            // cases falls back to its display name.
            var mode = status.Mode == "trial" ? "TRIAL" : status.EffectiveEdition switch
            {
                GemsEditions.Gratis => "BEZPLATNA",
                GemsEditions.Start => "START",
                GemsEditions.Pro => "PRO",
                GemsEditions.Biznes => "BIZNES",
                GemsEditions.Max => "MAX",
                GemsEditions.Ultra => "ULTRA",
                _ => status.EditionName
            };
            // The dictionary is copied, so the caller's resource keeps its original fields; an app
            // name "X" becomes, for example, "X PRO".
            resource = resource with { PostFields = new Dictionary<string, string>(resource.PostFields)
            {
                ["asystent_appname_ltn"] = resource.PostFields["asystent_appname_ltn"] + " " + mode
            } };
        }
        // The connection from the first snapshot is used, which the check above proved equal to
        // the current one.
        return SupportLaunch.Create(resource, contact, serial, hardwareId,
            Environment.OSVersion.VersionString, before.Connection);
    }

    private sealed record ReplyIdentity(DatabaseStatus Session, SupportLaunch Launch, DateTimeOffset Expires);
}

public sealed record SupportReplyStatus(int Unread, string ReplyVersion)
{
    public DateOnly? SupportUntil { get; init; }
}

public sealed class SupportLaunch
{
    public const string Destination = "https://support.example/login/datacheck";

    private const string OfficialKeySeed = "<support-key-seed>";

    /// <summary>
    /// Keeps the key, hardware id and contact fields out of JSON output; ToString below hides them
    /// from logs as well.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyDictionary<string, string> Fields { get; }

    private SupportLaunch(Dictionary<string, string> fields)
        => Fields = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(fields);

    public override string ToString() => "SupportLaunch { dane logowania ukryte }";

    public static SupportLaunch Create(HelpResource resource,
        Diagnostics.ErrorSubmissionContact contact, string serial, string hardwareId, string systemVersion,
        ConnectionInfo? database = null)
    {
        // Returns the value unchanged or throws 422 if it is too long or holds any control
        // character such as a newline.
        static string Text(string value, int maximum)
        {
            if (value.Length > maximum || value.Any(char.IsControl))
                throw new ApiException(422, "support_context_invalid", "Dane identyfikacji systemu zgłoszeń mają niepoprawny format.");
            return value;
        }
        // Maps each Polish diacritic to its plain letter by position in the two strings, so "Łódź"
        // becomes "Lodz"; other characters pass through.
        static string Latin(string value)
            => new(value.Select(f => "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ".IndexOf(f)
                is var i && i >= 0 ? "acelnoszzACELNOSZZ"[i] : f).ToArray());
        // Only the support resource at the exact Destination address is accepted, and the hardware
        // id must be non-blank, at most 200 characters, with no control characters.
        if (resource.Id != "support" || resource.Url != Destination
            || string.IsNullOrWhiteSpace(hardwareId) || hardwareId.Length > 200 || hardwareId.Any(char.IsControl))
            throw new ApiException(422, "support_context_invalid", "Nie udało się przygotować identyfikacji systemu zgłoszeń.");
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in new[] { "asystent_appname_ltn", "asystent_programid_ltn", "asystent_wersja_ltn" })
            fields[name] = Text(resource.PostFields.GetValueOrDefault(name, ""), 1000);
        fields["asystent_appname_ltn"] = Latin(fields["asystent_appname_ltn"]);
        // Hyphens are dropped from the tax number, so "123-456-78-90" is sent as "1234567890".
        fields["asystent_nip_ltn"] = Text(contact.Nip.Replace("-", ""), 40);
        fields["asystent_email_ltn"] = Text(contact.CompanyEmail, 254);
        fields["asystent_serial_ltn"] = Text(serial, 120);
        fields["asystent_hid_ltn"] = hardwareId;
        // Encode percent-encodes again, so an '&' in the company name is sent as "%2526".
        fields["asystent_nazwa_ltn"] = Latin(Text(contact.Company, 400)).Replace("&", "%26");
        // Concatenation order and the already transliterated, hyphen-free values are part of the
        // key; changing either changes every key.
        var key = fields["asystent_email_ltn"] + fields["asystent_nip_ltn"] + serial + fields["asystent_nazwa_ltn"] + hardwareId + OfficialKeySeed;
        // Lowercase hex MD5, always 32 characters.
        fields["asystent_key_ltn"] = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        // When the contact has no user name, the hardware id doubles as the login.
        fields["asystent_login_ltn"] = Text(string.IsNullOrWhiteSpace(contact.UserName) ? hardwareId : contact.UserName, 400);
        fields["asystent_wersjasys_ltn"] = Text(systemVersion, 400);
        // Empty parts are trimmed away, and an absent connection sends an empty string.
        fields["asystent_dbinfo_ltn"] = database is null ? "" : Text($"{database.Database} {database.Protocol} {database.ServerVersion}".Trim(), 400);
        return new SupportLaunch(fields);
    }

    public byte[] Encode()
    {
        using var content = new System.Net.Http.FormUrlEncodedContent(Fields);
        // Blocking read is of in-memory content; the result is the
        // application/x-www-form-urlencoded body bytes.
        return content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }
}
