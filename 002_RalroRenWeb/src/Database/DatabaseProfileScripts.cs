/*
 * Runs database-profile operations through Pascal hooks in the 00_system scripts and turns what
 * the scripts do into profile data, flags or HTTP-style errors. Each operation builds a
 * PascalExecutionContext whose Values hold the form fields, attaches a ProfileHost set up for one
 * action string, and calls Run or Prepare/Execute for a single hook. Afterwards the caller reads
 * the values the script rewrote, or the flags the host recorded (SaveHidden, CommandApproved,
 * GeneratedKey, FolderSettingsRequested). The host answers only the calls and exact SQL statements
 * allowed for its action and throws ApiException for anything else, so the script can reach
 * profile state only through those checked paths. A missing script file makes Run return null,
 * which each caller turns into a notice, a fallback or an error, while a missing hook throws.
 */
using System.Globalization;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Programs;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Database;

public static class DatabaseProfileScripts
{
    /// <summary>
    /// Validates the profile, passes its fields to fonsavebefore, then rebuilds the profile from
    /// the values the script may have rewritten through SetValue. Refusal by the script becomes a
    /// 422 validation error. Error-kind script messages become a non-blocking notice.
    /// </summary>
    public static DatabaseProfileSaveRequest BeforeSave(
        PascalRuntime runtime,
        string root,
        DatabaseProfileSaveRequest request,
        IReadOnlyList<DatabaseProfile> profiles,
        CancellationToken ct)
    {
        // Validation runs first, so the script sees the normalized profile rather than raw input.
        request = request with { Profile = DatabaseProfiles.Validate(request.Profile) };
        // Keys match the field names the script reads and writes. A null password is passed as an
        // empty string, and key and last_open start empty.
        var values = new Dictionary<string, string>
        {
            ["name"] = request.Profile.Caption,
            ["protocol"] = request.Profile.Protocol,
            ["host"] = request.Profile.Host,
            ["port"] = request.Profile.Port.ToString(CultureInfo.InvariantCulture),
            ["database"] = request.Profile.Database,
            ["login"] = request.Profile.Username,
            ["pass"] = request.Password ?? "",
            ["key"] = "",
            ["last_open"] = ""
        };
        // A null ProfileId becomes 0, which Context maps to Add mode; a positive id gives Edit
        // mode.
        var context = Context(values, request.ProfileId ?? 0, ct);
        // The "save" action lets setvalue overwrite existing keys and answers the duplicate-name
        // getvalue query from the profiles list.
        var host = new ProfileHost(context, "save", request.ProfileId ?? 0, profiles);
        context.Host = host;
        var result = Run(runtime, root, "db_connections.pas", "fonsavebefore", context);
        // When the script file is missing, the validated request goes through unchanged and
        // carries only a notice.
        if (result is null)
            return request with { SourceNotice = "Brak pliku: 00_system/db_connections.pas" };
        // Either a "false" result or a hidesave call during the run counts as refusal.
        if (result.Result.Equals("false", StringComparison.OrdinalIgnoreCase) || host.SaveHidden)
        {
            // The last message the script produced explains the refusal; the fixed text is used
            // only when there are no messages.
            var message = result.Messages.LastOrDefault()?.Text
                ?? "Sprawdź dane połączenia.";
            throw new ApiException(422, "profile_validation", PlainMessage(message)) { IsValidation = true };
        }
        var profileName = context.Values["name"];
        var protocol = context.Values["protocol"];
        var host_ = context.Values["host"];
        // The port is read back with the invariant culture, so the script must leave a whole
        // number here or int.Parse throws.
        var port = int.Parse(context.Values["port"], CultureInfo.InvariantCulture);
        var updated = DatabaseProfiles.Validate(new DatabaseProfileRequest(
            profileName, protocol, host_, port,
            request.Profile.Protocol is "SQLite" or "Firebird" ? request.Profile.Database : context.Values["database"],
            context.Values["login"], request.Profile.SslMode));
        // HTML is stripped before de-duplication, so "<b>X</b>" and "X" collapse into one warning.
        var warnings = result.Messages
            .Where(m => m.Kind == "error")
            .Select(m => PlainMessage(m.Text))
            .Distinct()
            .ToArray();
        return request with
        {
            Profile = updated,
            Password = request.Password == null ? null : context.Values["pass"],
            SourceNotice = warnings.Length == 0 ? null : string.Join(" ", warnings)
        };
    }

    /// <summary>
    /// Removes every tag and then decodes entities, e.g. "&lt;b&gt;A &amp;amp; B&lt;/b&gt;" becomes
    /// "A &amp; B".
    /// </summary>
    private static string PlainMessage(string message)
        => WebUtility.HtmlDecode(Regex.Replace(message, "<[^>]*>", ""));

    /// <summary>
    /// Accepts either an encoded connection code or a pasted text block, detected by the "Nazwa
    /// bazy danych" label. Returns a validated draft, the password, and whether a trailing FTP
    /// section was found.
    /// </summary>
    public static ProfileAuthorizationDraft ImportAuthorization(
        PascalRuntime runtime,
        string root,
        ProfileAuthorizationInput input,
        CancellationToken ct)
    {
        // Blank input, or input over 32768 characters, is rejected before any decoding.
        if (string.IsNullOrWhiteSpace(input.Text) || input.Text.Length > 32_768)
            throw AuthorizationError("Wklej kod autoryzacyjny lub blok danych połączenia.");
        // Whitespace is trimmed first and then a leading U+FEFF byte-order mark, which pasted text
        // can carry.
        var text = input.Text.Trim().TrimStart('\uFEFF');
        var caption = input.Caption?.Trim() ?? "";
        try
        {
            // Text without the label is treated as a code, and only the pasted-block branch runs
            // the script.
            if (!text.Contains("Nazwa bazy danych", StringComparison.OrdinalIgnoreCase))
            {
                var decoded = SourceConnectionKey.Decode(text);
                // Decoded fields by index: 0 protocol, 1 host, 2 port, 3 login, 4 password, 5
                // database (also the fallback caption), 6 to 8 optional.
                var parts = decoded.Split(';');
                // Six to nine fields are accepted. An empty port reads as "0", and
                // NumberStyles.None rejects signs and spaces, so "-1" or " 3306" fails.
                if (parts.Length is < 6 or > 9
                    || !int.TryParse(parts[2].Length == 0 ? "0" : parts[2],
                        NumberStyles.None, CultureInfo.InvariantCulture, out var decodedPort))
                    throw AuthorizationError("Kod nie zawiera kompletnych danych połączenia.");
                // Any non-empty field after the sixth rejects the whole code.
                if (parts.Skip(6).Any(value => value.Length > 0))
                    throw AuthorizationError("Ten kod zawiera ścieżki do certyfikatów SSL. Skonfiguruj połączenie z certyfikatami osobno.");
                var protocol = RelationalReadSource.NormalizeProtocol(parts[0]);
                // A MySQL or MariaDB code with port 0 or an empty port gets 3306.
                if (decodedPort == 0 && protocol is "MySQL" or "MariaDB") decodedPort = 3306;
                var draft = new DatabaseProfileRequest(
                    caption.Length > 0 ? caption : parts[5], protocol, parts[1], decodedPort,
                    parts[5], parts[3], input.SslMode);
                // The remote-section flag is false because a code has no FTP section.
                return new(DatabaseProfiles.Validate(draft), parts[4], false);
            }

            // Finds the first line that starts with FTP, in any case and after optional blanks.
            // Everything from that line on is dropped, and the match is reported back to the
            // caller.
            var remoteMatch = Regex.Match(text, @"(?im)^[ \t]*FTP\b");
            var paste = remoteMatch.Success ? text[..remoteMatch.Index] : text;
            // Line endings are unified to \n first, so the split below sees CRLF, CR and LF alike.
            paste = paste.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            // Rebuilds the text with CRLF, removes each line's leading indentation and adds a
            // fixed header line before handing it to the script.
            paste = "Dane do bazy danych\r\n"
                + string.Join("\r\n", paste.Split('\n').Select(line => line.TrimStart()));
            // The pasted text goes in "key", with MariaDB and "asystent" as starting values. The
            // script is expected to fill the fields and empty "key" once parsing succeeds.
            var sourceValues = new Dictionary<string, string>
            {
                ["name"] = caption,
                ["key"] = paste,
                ["protocol"] = "MariaDB",
                ["host"] = "",
                ["port"] = "",
                ["database"] = "asystent",
                ["login"] = "",
                ["pass"] = ""
            };
            // Id 1 gives Edit mode. The "paste" action enables setvalue and the FTP special case
            // of Explode.
            var parseContext = Context(sourceValues, 1, ct);
            var parseHost = new ProfileHost(parseContext, "paste", 1, []);
            parseContext.Host = parseHost;
            // Only a missing file is checked here; success is judged by the values the script
            // leaves behind.
            if (Run(runtime, root, "db_connections.pas", "fonsavebefore", parseContext) is null)
                throw AuthorizationError("Nie można wczytać wklejki połączenia. Brakuje skryptu db_connections.pas.");
            var values = parseContext.Values;
            // Parsing failed if hidesave was called, "key" was not emptied, or the trimmed port is
            // not an unsigned whole number.
            if (parseHost.SaveHidden
                || values["key"].Length != 0
                || !int.TryParse(values["port"].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port))
                throw AuthorizationError("Sprawdź wklejkę. Użyj pól Adres serwera, Użytkownik, Hasło, Nazwa bazy danych i opcjonalnie Port.");
            return new(DatabaseProfiles.Validate(new DatabaseProfileRequest(
                values["name"], values["protocol"], values["host"], port,
                values["database"], values["login"], input.SslMode)), values["pass"], remoteMatch.Success);
        }
        catch (PascalRuntimeException)
        {
            // A script runtime error in either branch becomes a 422 authorization error;
            // ApiExceptions raised inside pass through unchanged.
            throw AuthorizationError("Nie można odczytać danych połączenia. Sprawdź, czy kod lub wklejka zostały skopiowane w całości.");
        }
    }

    /// <summary>
    /// Runs btnGeneruj with the profile's connection fields. The script's GenerateKey call is
    /// captured by the host, and the captured key is returned.
    /// </summary>
    public static string GenerateAuthorization(
        PascalRuntime runtime,
        string root,
        DatabaseProfileSaveRequest request,
        CancellationToken ct)
    {
        var profile = DatabaseProfiles.Validate(request.Profile);
        var values = new Dictionary<string, string>
        {
            ["protocol"] = profile.Protocol,
            ["host"] = profile.Host,
            ["port"] = profile.Port.ToString(CultureInfo.InvariantCulture),
            ["login"] = profile.Username,
            ["pass"] = request.Password ?? "",
            ["database"] = profile.Database
        };
        // Semicolons are rejected because the code format splits on them, and control characters
        // are rejected as well. The password is capped at 4096 characters.
        if (values.Values.Any(value => value.Contains(';') || value.Any(char.IsControl))
            || values["pass"].Length > 4096)
            throw AuthorizationError("Dane do kodu nie mogą zawierać średników ani znaków nowej linii.");
        var context = Context(values, request.ProfileId ?? 0, ct);
        // The "generate-key" action is the only one in which generatekey is answered.
        var host = new ProfileHost(context, "generate-key", request.ProfileId ?? 0, [], null, "", "");
        context.Host = host;
        var result = Run(runtime, root, "db_connections.pas", "btnGeneruj", context, "", "", "");
        // With no captured key, the last script message explains the failure. With no messages, or
        // a missing script file (result null), the fixed text is used.
        return host.GeneratedKey ?? throw AuthorizationError(result?.Messages.LastOrDefault()?.Text
            ?? "Nie można wygenerować kodu. Sprawdź skrypt db_connections.pas.");
    }

    /// <summary>
    /// Authorization problems are all reported as 422 validation errors with code
    /// profile_authorization.
    /// </summary>
    private static ApiException AuthorizationError(string message)
        => new(422, "profile_authorization", message) { IsValidation = true };

    /// <summary>
    /// Maps a list action to its hook in connection_list.pas and requires the script to confirm it.
    /// Returns a notice when the file is missing and null on success.
    /// </summary>
    public static string? ListAction(
        PascalRuntime runtime,
        string root,
        string action,
        int id,
        CancellationToken ct)
    {
        // An unknown action throws before any context is built or script is run.
        var hook = action switch
        {
            "delete" => "fondeletebefore",
            "restore" => "przywrocOstatnia",
            "repair" => "mvacuum",
            _ => throw new ArgumentException("Unknown profile action")
        };
        var context = Context(new(), id, ct);
        var host = new ProfileHost(context, action, id, []);
        context.Host = host;
        // The delete hook is called with no arguments; restore and repair each get one empty
        // string.
        var result = Run(runtime, root, "connection_list.pas", hook, context,
            action == "delete" ? [] : [""]);
        // Delete and restore are confirmed only by their exact execsql statement, and repair only
        // by a ConfigRedump call.
        if (result is not null && !host.CommandApproved)
            throw new ApiException(422, "profile_action_incomplete",
                "Skrypt nie potwierdził operacji na liście połączeń.");
        return result is null
            ? "Brak pliku: 00_system/connection_list.pas"
            : null;
    }

    /// <summary>
    /// Asks the myDuplicate hook to copy a profile and name the copy, and returns that caption.
    /// When the script file is missing, it falls back to a fixed suffix and a notice.
    /// </summary>
    internal static (string Caption, string? Warning) Duplicate(
        PascalRuntime runtime,
        string root,
        DatabaseProfile source,
        int nextId,
        CancellationToken ct)
    {
        // Captions are cut to 112 characters, e.g. a 120-character caption keeps its first 112
        // before the script or the " (kopia)" fallback uses it.
        var caption = source.Caption[..Math.Min(source.Caption.Length, 112)];
        var duplicate = new ProfileDuplicate(source.Id, nextId, caption);
        var context = Context(new(), source.Id, ct);
        context.Host = new ProfileHost(context, "duplicate", source.Id, [], null, "", "",
            duplicate);
        var result = Run(runtime, root, "connection_list.pas", "myDuplicate", context, "");
        if (result is null)
            return (caption + " (kopia)", "Brak pliku: 00_system/connection_list.pas");
        // The run must leave a caption on the ProfileDuplicate and must not return "false".
        if (duplicate.Caption is null || result.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "profile_action_incomplete",
                "Skrypt nie potwierdził utworzenia i nazwania kopii połączenia.");
        return (duplicate.Caption, null);
    }

    /// <summary>
    /// Collects host-name suggestions by running fonenter_dohost. ProfileHostHints answers the
    /// script's reads and receives the options it sets.
    /// </summary>
    internal static IReadOnlyList<string> HostSuggestions(
        PascalRuntime runtime,
        string root,
        IReadOnlyList<DatabaseProfile> profiles,
        CancellationToken ct)
    {
        var hints = new ProfileHostHints(profiles);
        // Built directly instead of through Context: empty values, id "0", Add mode, and a
        // Variables store that allows reading wylacz_podpowiedzi.
        var context = new PascalExecutionContext(new(), "0", "db_connections", "Add")
        {
            Cancellation = ct,
            Variables = new Dictionary<string, string>(),
            VariablesReadKeys = new HashSet<string> { "wylacz_podpowiedzi" }
        };
        // Passing hints turns on the findfield, autochangeform, ifapk, dtoast2 and host setvalue
        // cases, the BinDB global, and the sqlite Protocol member.
        context.Host = new ProfileHost(context, "host-hints", 0, [], null, "", "", null, hints);
        // The run result is ignored, and only the options gathered in hints are returned.
        Run(runtime, root, "db_connections.pas", "fonenter_dohost", context);
        return hints.Options;
    }

    /// <summary>
    /// Runs OpenDB for one profile and requires the script to call OpenDatabaseByID for exactly
    /// that id and return "true". Returns false when the script file is missing; otherwise returns
    /// whether the script asked for the folder settings.
    /// </summary>
    internal static bool PrepareOpen(
        PascalRuntime runtime,
        IConfiguration configuration,
        int id,
        DatabaseProfile profile,
        string added,
        bool checkDatabaseFolder,
        CancellationToken ct)
    {
        // The module root comes from configuration, not from a parameter as in the other
        // operations.
        var root = configuration["MergedModulesPath"];
        var paths = new SourceApplicationPaths(configuration);
        paths.TryInvoke("GetDatabaseFolder", [], out var settingsPath);
        // The folder returned by GetDatabaseFolder is what the script later receives from
        // getdatabasefolder and checks with directoryexists.
        var databasePath = (string?)settingsPath;
        var context = Context(new Dictionary<string, string>(), id, ct);
        var host = new ProfileHost(
            context,
            "open",
            id,
            [],
            profile,
            added,
            databasePath!,
            checkDatabaseFolder: checkDatabaseFolder);
        context.Host = host;
        // The hook receives the id as an invariant-culture string and the integer 0.
        var result = Run(runtime, root!, "connection_profiles.pas", "OpenDB", context, id.ToString(CultureInfo.InvariantCulture), 0);
        if (result is null)
            return false;
        // Throwing here leaves the profile unopened whenever either confirmation is missing.
        if (!host.CommandApproved || !result.Result.Equals("true", StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "profile_action_incomplete",
                "Skrypt nie potwierdził otwarcia wybranego profilu.") { IsValidation = true };
        return host.FolderSettingsRequested;
    }

    /// <summary>
    /// Runs stopLocalMysql and requires exactly one StopLocalDB call; a second call is not answered
    /// and throws.
    /// </summary>
    public static void PrepareLocalStop(
        PascalRuntime runtime,
        string root,
        CancellationToken ct)
    {
        var context = Context(new Dictionary<string, string>(), 0, ct);
        var host = new ProfileHost(context, "stop-local", 0, []);
        context.Host = host;
        var result = Run(runtime, root, "connection_profiles.pas", "stopLocalMysql", context, "", "");
        if (result is null || !host.CommandApproved)
            throw new ApiException(422, "profile_action_incomplete",
                "Skrypt nie potwierdził zatrzymania prywatnej bazy.") { IsValidation = true };
    }

    /// <summary>
    /// Runs startLocalMysqlInServiceMode and requires a StartLocalDB(true) call. The data directory
    /// is handed to GetLocalDBDataDir only after that call.
    /// </summary>
    public static void PrepareLocalRecovery(
        PascalRuntime runtime,
        string root,
        string dataDirectory,
        CancellationToken ct)
    {
        var context = Context(new Dictionary<string, string>(), 0, ct);
        var host = new ProfileHost(context, "recover-local", 0, [], null, "", dataDirectory);
        context.Host = host;
        var result = Run(runtime, root, "connection_profiles.pas", "startLocalMysqlInServiceMode",
            context, "", "");
        if (result is null || !host.CommandApproved)
            throw new ApiException(422, "profile_action_incomplete",
                "Skrypt nie potwierdził uruchomienia prywatnej bazy w trybie odzyskiwania.")
                { IsValidation = true };
    }

    /// <summary>
    /// Shared context factory: the id in invariant text, and Edit mode for ids above zero, Add mode
    /// otherwise.
    /// </summary>
    private static PascalExecutionContext Context(
        Dictionary<string, string> values,
        int id,
        CancellationToken ct)
        => new(values, id.ToString(CultureInfo.InvariantCulture), "db_connections",
            id > 0 ? "Edit" : "Add")
            { Cancellation = ct };

    /// <summary>
    /// Resolves root/00_system/file, returns null if it does not exist, prepares only the requested
    /// hook with the shared capability table and runs it.
    /// </summary>
    private static PascalExecutionResult? Run(
        PascalRuntime runtime,
        string root,
        string file,
        string hook,
        PascalExecutionContext context,
        params object?[] arguments)
    {
        var path = Path.Combine(root, "00_system", file);
        if (!ModuleFiles.Exists(path))
            return null;
        // Cancellation is checked once before preparation; after that the deadline bounds the run.
        context.Cancellation.ThrowIfCancellationRequested();
        var prepared = runtime.WithHostCapabilities(Capabilities).Prepare(path, [hook]);
        // The 5-second deadline is set after Prepare, so preparation time does not count against
        // it.
        context.ExecutionDeadline = DateTimeOffset.UtcNow.AddSeconds(5);
        var result = prepared.Execute(hook, context, arguments);
        if (!result.HookFound)
            throw new ApiException(422, "profile_hook_missing", "Brak funkcji obsługi profilu: " + hook + ".");
        return result;
    }

    /// <summary>
    /// Previews how the form fields change when the protocol changes, by running
    /// fonchange_doprotocol on a copy of the values. Nothing is saved.
    /// </summary>
    public static ProfileProtocolPreview ChangeProtocol(
        PascalRuntime runtime,
        string moduleRoot,
        ProfileProtocolPreviewRequest request,
        CancellationToken ct = default)
    {
        var profile = request.Profile;
        // A null ProfileId passes as a new profile. A zero or negative id, a missing field, an
        // over-long field, a port outside 0..65535 or an unknown protocol gives a 400 error.
        if (request.ProfileId is <= 0 || profile is null
            || profile.Caption is null or { Length: > 120 }
            || profile.Database is null or { Length: > 2048 }
            || profile.Host is null or { Length: > 200 }
            || profile.Username is null or { Length: > 100 }
            || profile.Port is < 0 or > 65_535
            || profile.SslMode is null or { Length: > 32 }
            || profile.Protocol is not ("MySQL" or "MariaDB" or "MSSQL" or "SQLite" or "Firebird"))
            throw new ApiException(400, "invalid_profile", "Nieprawidłowe dane podglądu profilu.")
                { IsValidation = true };
        var path = Path.Combine(moduleRoot, "00_system", "db_connections.pas");
        // Without the script, the profile comes back unchanged and the flag is false.
        if (!ModuleFiles.Exists(path)) return new(profile, false, "Brak pliku: 00_system/db_connections.pas");
        ct.ThrowIfCancellationRequested();
        var prepared = runtime.WithHostCapabilities(ProtocolCapabilities)
            .Prepare(path, ["fonchange_doprotocol"]);
        var values = new Dictionary<string, string>
        {
            ["name"] = profile.Caption,
            ["protocol"] = profile.Protocol,
            ["host"] = profile.Host,
            ["port"] = profile.Port.ToString(CultureInfo.InvariantCulture),
            ["database"] = profile.Database,
            ["login"] = profile.Username,
            ["pass"] = ""
        };
        // This preview gets a 3-second deadline and the narrower ProtocolHost instead of
        // ProfileHost.
        var context = new PascalExecutionContext(values, request.ProfileId?.ToString(CultureInfo.InvariantCulture) ?? "0",
            "db_connections", request.ProfileId is null ? "Add" : "Edit")
        {
            Cancellation = ct,
            ExecutionDeadline = DateTimeOffset.UtcNow.AddSeconds(3),
            Host = new ProtocolHost()
        };
        var result = prepared.Execute("fonchange_doprotocol", context, "protocol", "", "");
        if (!result.HookFound)
            throw new InvalidDataException("Brak funkcji db_connections.fonchange_doprotocol w źródle profilu.");
        // For Firebird the script still runs, but its values are replaced by fixed local defaults.
        if (profile.Protocol == "Firebird")
            return new(profile with
            {
                Host = "localhost",
                Port = 0,
                Username = "Firebird",
                SslMode = "None"
            }, true);
        // A port the script left unparsable becomes 0.
        var port = int.TryParse(context.Values["port"], out var parsedPort) ? parsedPort : 0;
        // A new MySQL or MariaDB profile that comes out on 3306 is moved to 3377; an existing
        // profile keeps 3306.
        if (request.ProfileId is null && profile.Protocol is "MySQL" or "MariaDB" && port == 3306)
            port = 3377;
        // SslMode and the password are not taken from the script; Protocol stays as requested.
        return new(profile with
        {
            Caption = context.Values["name"],
            Host = context.Values["host"],
            Port = port,
            Database = context.Values["database"],
            Username = context.Values["login"]
        }, true);
    }

    /// <summary>
    /// Host functions, globals and object members the profile scripts may use, with names matched
    /// in any case. The two counts in each function entry match the argument counts
    /// ProfileHost.Invoke handles, e.g. OpenDatabaseByID takes one or two and StartLocalDB zero or
    /// one.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = new()
    {
        DeferUnsupportedHostCalls = true,
        DeferSourceCallValidation = true,
        UseNativeNilConversions = true,
        UseNativeRoutineLookup = true,
        UseNativeGlobalLookup = true,
        UseNativeVariantParameters = true,
        UseNativeObjectAssignments = true,
        UseNativeLocalParameterShadowing = true,
        Functions = new(StringComparer.OrdinalIgnoreCase)
        {
            ["getselectedid"] = new("string", 0, 0),
            ["sp"] = new("variant", 2, 2),
            ["ConfigRedump"] = new("void", 0, 0),
            ["spp"] = new("variant", 1, 1),
            ["hp"] = new("variant", 0, 0),
            ["refreshalltables"] = new("variant", 0, 0),
            ["ActiveTableVTS"] = new("TVirtualStringTree", 0, 0),
            ["VTSGetNodeData"] = new("Pointer", 2, 2),
            ["GetPVirtualNodeText"] = new("string", 2, 2),
            ["bh"] = new("void", 2, 2),
            ["FindField"] = new("TProfileHostField", 1, 1),
            ["AutoChangeForm"] = new("boolean", 0, 0),
            ["ifapk"] = new("boolean", 0, 0),
            ["DTOAST2"] = new("void", 2, 2),
            ["SetValue"] = new("void", 2, 2),
            ["GenerateKey"] = SourceConnectionKey.Signature,
            ["hidesave"] = new("variant", 0, 0),
            ["fieldcolor2"] = new("variant", 2, 2),
            ["TStringList.Create"] = new("TStringList", 0, 0),
            ["setba"] = new("variant", 2, 2),
            ["getba"] = new("string", 1, 1),
            ["onlynumbers"] = new("string", 1, 1),
            ["explodestring"] = new("void", 4, 4),
            ["Explode"] = new("TStringList", 2, 3),
            ["Copy"] = new("string", 3, 3),
            ["GetDatabaseFolder"] = new("string", 0, 0),
            ["DirectoryExists"] = new("boolean", 1, 1),
            ["OpenSettings"] = new("void", 1, 1),
            ["OpenDatabaseByID"] = new("boolean", 1, 2),
            ["StopLocalDB"] = new("void", 0, 0),
            ["StartLocalDB"] = new("void", 0, 1),
            ["GetLocalDBDataDir"] = new("string", 0, 0)
        },
        Globals = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ConfigDB"] = "TDatabase",
            ["BinDB"] = "TDatabase"
        },
        ValueTypeAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["TAdvEdit"] = "TProfileHostField"
        },
        Objects = new Dictionary<string, PascalHostObjectSignature>(PascalStringList.ObjectContracts, StringComparer.OrdinalIgnoreCase)
        {
            ["TDatabase"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["execsql"] = new("variant", 1, 1, true),
                ["getvalue"] = new("string", 2, 2, true),
                ["gettable"] = new("TTable", 3, 3, true),
                ["Protocol"] = new("string", 0, 0, true, false, false),
                ["AddSlashes"] = new("string", 1, 1, true),
                ["DuplicateRow"] = new("integer", 2, 2, true),
                ["Insert"] = new("TInsert", 1, 1, true)
            }, null),
            ["TInsert"] = PascalInsertObject.Signature,
            ["TVirtualStringTree"] = SourceListSelectionTree.TreeContract,
            ["PVirtualNode"] = SourceListSelectionTree.OpaqueContract,
            ["Pointer"] = SourceListSelectionTree.OpaqueContract,
            ["TProfileHostField"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["SelStart"] = new("integer", 0, 0, true, true, false)
            }, null),
            ["TTable"] = PascalTableObject.Signature,
            ["TTableIndex"] = new(new Dictionary<string, PascalHostMemberSignature>(),
                "string")
        }
    };

    /// <summary>
    /// Reduced table for the protocol preview: field enabling, findfield for a single button
    /// member, and the computer name.
    /// </summary>
    private static readonly PascalHostCapabilities ProtocolCapabilities = new()
    {
        DeferUnsupportedHostCalls = true,
        DeferSourceCallValidation = true,
        Functions = new(StringComparer.OrdinalIgnoreCase)
        {
            ["fieldenabled"] = new("variant", 1, 1),
            ["fielddisabled"] = new("variant", 1, 1),
            ["findfield"] = new("TProfileField", 1, 1),
            ["getcomputername"] = new("string", 0, 0)
        },
        Objects = new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["TProfileField"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["showbutton"] = new("boolean", 0, 0, true, true, false)
            }, null)
        }
    };

    /// <summary>
    /// Answers the preview script's calls: records each field's enabled state and exposes one field
    /// object for "database". It has no globals.
    /// </summary>
    private sealed class ProtocolHost : IPascalHost
    {
        private readonly ProtocolField _database = new();
        private readonly Dictionary<string, bool> _enabled = new(StringComparer.OrdinalIgnoreCase);

        public object GetGlobal(string name) => throw new InvalidOperationException("Unknown protocol global");

        public object Invoke(string name, IReadOnlyList<object?> args)
        {
            switch (name.ToLowerInvariant())
            {
                case "fieldenabled":
                case "fielddisabled":
                    // fieldenabled stores true and fielddisabled false, and a later call for the
                    // same field overwrites the earlier one.
                    _enabled[args[0]!.ToString()!] = name.Equals("fieldenabled", StringComparison.OrdinalIgnoreCase);
                    return "";
                // findfield for any other field name falls through to the unsupported-call
                // exception.
                case "findfield" when args[0]!.ToString() == "database":
                    return _database;
                case "getcomputername":
                    return Environment.MachineName;
            }
            throw new InvalidOperationException("Unsupported protocol call");
        }
    }

    /// <summary>
    /// Field object with a single member, showbutton, which starts false and keeps whatever the
    /// script assigns. Every other access throws.
    /// </summary>
    private sealed class ProtocolField : IPascalHostObject
    {
        private object? _showButton = false;

        public string PascalType => "TProfileField";
        public object? GetMember(string name)
        {
            if (!name.Equals("showbutton", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException();
            return _showButton;
        }
        public void SetMember(string name, object? value)
        {
            if (!name.Equals("showbutton", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException();
            _showButton = value;
        }
        public object? InvokeMember(string name, IReadOnlyList<object?> args)
            => throw new InvalidOperationException();
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw new InvalidOperationException();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw new InvalidOperationException();
    }

    /// <summary>
    /// Host for one script run. The action string decides which calls are answered, the optional
    /// arguments supply data for particular actions, and the public flags record the outcome. It
    /// also acts as the TDatabase object returned for ConfigDB.
    /// </summary>
    private sealed class ProfileHost(
        PascalExecutionContext context,
        string action,
        int id,
        IReadOnlyList<DatabaseProfile> profiles,
        DatabaseProfile? selected = null,
        string added = "",
        string databaseFolder = "",
        ProfileDuplicate? duplicate = null,
        ProfileHostHints? hints = null,
        bool checkDatabaseFolder = true) : IPascalHost, IPascalHostObject
    {
        public bool SaveHidden { get; private set; }
        public string? GeneratedKey { get; private set; }
        /// <summary>
        /// Set only by the action-specific confirmations: ConfigRedump, StopLocalDB,
        /// StartLocalDB(true), OpenDatabaseByID and the matching execsql statements.
        /// </summary>
        public bool CommandApproved { get; private set; }
        public bool FolderSettingsRequested { get; private set; }
        public string PascalType => "TDatabase";

        /// <summary>
        /// ConfigDB resolves to this host, so member calls on it reach InvokeMember. BinDB exists
        /// only when hints are present.
        /// </summary>
        public object GetGlobal(string name)
            => name.ToLowerInvariant() switch
            {
                "configdb" => this,
                "bindb" when hints is not null => hints.Escape,
                _ => throw new InvalidOperationException("Unknown profile global")
            };

        public object? Invoke(string name, IReadOnlyList<object?> args)
        {
            switch (name.ToLowerInvariant())
            {
                case "configredump" when action == "repair":
                    CommandApproved = true;
                    return PascalNil.Instance;
                case "stoplocaldb" when action == "stop-local" && !CommandApproved:
                    CommandApproved = true;
                    return PascalNil.Instance;
                // Only a literal boolean true as the single argument confirms recovery; false or
                // any other argument falls through and throws.
                case "startlocaldb" when action == "recover-local" && !CommandApproved
                    && args.Count == 1 && args[0] is bool noRights && noRights:
                    CommandApproved = true;
                    return PascalNil.Instance;
                case "getlocaldbdatadir" when action == "recover-local" && CommandApproved:
                    return databaseFolder;
                case "getselectedid":
                    return id.ToString(CultureInfo.InvariantCulture);
                case "activetablevts" when duplicate is not null:
                    return duplicate.Selection;
                case "vtsgetnodedata" when duplicate is not null:
                    return duplicate.Selection.NodeData(args[0], args[1]);
                case "getpvirtualnodetext" when duplicate is not null:
                    return duplicate.Selection.Cell(args[0], args[1]);
                case "bh" when duplicate is not null:
                    // Adds a toast message made of the two arguments joined by a newline.
                    context.Messages.Add(new("toast", args[0]?.ToString() + "\n" + args[1]));
                    return PascalNil.Instance;
                case "findfield" when hints is not null && Equals(args[0], "host"):
                    return hints.Field;
                case "autochangeform" when hints is not null:
                case "ifapk" when hints is not null:
                    return false;
                case "dtoast2" when hints is not null:
                    return PascalNil.Instance;
                case "setvalue" when hints is not null && Equals(args[0], "host"):
                    hints.SetOptions(Convert.ToString(args[1], CultureInfo.InvariantCulture) ?? "");
                    return PascalNil.Instance;
                // Writes only to keys already in Values, e.g. setvalue('host', 'db1') updates
                // host, but an unknown field name falls through and throws.
                case "setvalue" when action is "save" or "paste"
                    && args[0] is string field
                    && context.Values.ContainsKey(field):
                    context.Values[field] = Convert.ToString(
                        args[1], CultureInfo.InvariantCulture) ?? "";
                    return PascalNil.Instance;
                case "generatekey" when action == "generate-key":
                {
                    // Round-trips the text through Encode and Decode, and stores the key only if
                    // decoding gives back the exact input.
                    var text = PascalDatabaseHost.Text(args[0]);
                    var key = SourceConnectionKey.Encode(text);
                    if (SourceConnectionKey.Decode(key) != text)
                        throw AuthorizationError("Dane zawierają znaki, których nie obsługuje format kodu ze starego programu.");
                    GeneratedKey = key;
                    return PascalNil.Instance;
                }
                // These calls are accepted and do nothing; each returns an empty string.
                case "sp":
                case "hp":
                case "spp":
                case "refreshalltables":
                    return "";
                case "hidesave":
                    SaveHidden = true;
                    return "";
                case "fieldcolor2":
                    return "";
                case "tstringlist.create":
                    return new PascalStringList();
                case "setba":
                    // The "BA." prefix keeps these entries separate from other keys in HostValues.
                    context.HostValues["BA." + args[0]?.ToString()] = args[1]!.ToString() ?? "";
                    return "";
                case "getba":
                    return context.HostValues.GetValueOrDefault("BA." + args[0]?.ToString(), "");
                case "getdatabasefolder" when action == "open":
                    return databaseFolder;
                // Answers only for the configured folder. With checkDatabaseFolder false it
                // reports true without touching the disk.
                case "directoryexists" when action == "open" && Equals(args[0], databaseFolder):
                    return !checkDatabaseFolder || Directory.Exists(databaseFolder);
                case "opensettings" when action == "open" && Equals(args[0], "katalogi"):
                    // The request is recorded only when folder checking is on.
                    FolderSettingsRequested = checkDatabaseFolder;
                    return PascalNil.Instance;
                case "opendatabasebyid" when action == "open":
                    // Allowed once, for a non-zero id, with the first argument equal to the id and
                    // an optional second argument of "0". For id 7, (7) or (7, 0) is approved, but
                    // (8) or a second call throws.
                    if (CommandApproved || id == 0
                        || Convert.ToString(args[0], CultureInfo.InvariantCulture)
                            != id.ToString(CultureInfo.InvariantCulture)
                        || args.Count == 2
                        && Convert.ToString(args[1], CultureInfo.InvariantCulture) != "0")
                        throw new ApiException(422, "profile_open_scope",
                            "Skrypt może otworzyć tylko profil wybrany w tym oknie.")
                            { IsValidation = true };
                    CommandApproved = true;
                    return true;
                case "onlynumbers":
                    // Keeps only ASCII digits, e.g. "+48 12-34" becomes "481234".
                    return new string((args[0]!.ToString() ?? "")
                        .Where(c => c is (>= '0' and <= '9')).ToArray());
                case "explodestring":
                    return LegacyPascalStrings.Split(args);
                case "copy":
                    // Pascal-style Copy with a 1-based start: Copy('abcdef', 2, 3) gives index 1
                    // and count 3, which is "bcd". A start past the end gives "", and negative
                    // values clamp to 0.
                    var value = Convert.ToString(args[0], CultureInfo.InvariantCulture) ?? "";
                    var index = Math.Max(0, (int)Convert.ToDecimal(args[1],
                        CultureInfo.InvariantCulture) - 1);
                    var count = Math.Max(0, (int)Convert.ToDecimal(args[2],
                        CultureInfo.InvariantCulture));
                    return index >= value.Length ? "" : value.Substring(index, Math.Min(count, value.Length - index));
                case "explode":
                    // When parsing a paste, an FTP split returns a one-item list holding the whole
                    // key text with the first colon on each line turned into "=", e.g. "Port :
                    // 3306" becomes "Port=3306".
                    if (action == "paste" && Equals(args[1], "FTP"))
                    {
                        var lines = new PascalStringList();
                        lines.InvokeMember("Add",
                            [Regex.Replace(context.Values["key"],
                                "(?m)^([^:=\\r\\n]+?)[ \\t]*:[ \\t]*", "$1=")]);
                        return lines;
                    }
                    // Every other Explode call goes to InvoiceFormPascalHost.Explode, which needs
                    // Windows. An absent third argument, or one equal to "true", turns on that
                    // function's last parameter.
                    if (!OperatingSystem.IsWindows())
                        throw new PlatformNotSupportedException(
                            "Explode requires Windows Variant comparison.");
                    return InvoiceFormPascalHost.Explode(
                        Convert.ToString(args[0], CultureInfo.InvariantCulture) ?? "",
                        Convert.ToString(args[1], CultureInfo.InvariantCulture) ?? "",
                        args.Count == 2
                        || PascalOleVariants.Compare(args[2], "true") == 0);
            }
            throw new ApiException(422, "profile_hook_unsupported", "Funkcja " + name + " jest niedostępna w tej operacji profilu.");
        }
        /// <summary>
        /// Method calls on ConfigDB. Duplicate and hint runs hand them all to their helper;
        /// otherwise only the statements matched below are answered.
        /// </summary>
        public object? InvokeMember(string name, IReadOnlyList<object?> args)
        {
            if (duplicate is not null)
                return duplicate.Invoke(name, args);
            if (hints is not null)
                return hints.Read(name, args);
            var sql = args[0]!.ToString() ?? "";
            // Open runs may read only their own row: whitespace is collapsed and the query must
            // equal the fixed SELECT for this id, with arguments 1 and 0.
            if (name.Equals("gettable", StringComparison.OrdinalIgnoreCase)
                && action == "open" && selected is not null
                && Regex.Replace(sql.Trim(), "\\s+", " ").Equals(
                    "SELECT * FROM db_connections WHERE id=" + id.ToString(
                        CultureInfo.InvariantCulture),
                    StringComparison.OrdinalIgnoreCase)
                && Convert.ToString(args[1], CultureInfo.InvariantCulture) == "1"
                && Convert.ToString(args[2], CultureInfo.InvariantCulture) == "0"
            ) {
                // Returns a one-row table built from the selected profile, with the added value as
                // add_time.
                return new PascalTableObject(["id", "add_time", "host", "login", "port",
                    "database", "protocol", "name"], [[
                        id.ToString(CultureInfo.InvariantCulture), added,
                        selected.Host, selected.Username,
                        selected.Port.ToString(CultureInfo.InvariantCulture),
                        selected.Database, selected.Protocol, selected.Caption
                    ]], sql);
            }
            if (name.Equals("execsql", StringComparison.OrdinalIgnoreCase))
            {
                // Collapsing whitespace lets "UPDATE  db_connections\n SET row_status=-1 WHERE
                // id=5" match for id 5. The restore text must still have its space before the
                // comma.
                var normalized = Regex.Replace(sql.Trim(), "\\s+", " ");
                if ((action == "delete"
                     && normalized.Equals("UPDATE db_connections SET row_status=-1 WHERE id=" + id,
                         StringComparison.OrdinalIgnoreCase))
                    || (action == "restore"
                        && normalized.Equals("UPDATE db_connections SET row_status=0 , modyf_time=NOW(), fscolor=12632256 WHERE row_status=-1",
                            StringComparison.OrdinalIgnoreCase)))
                {
                    CommandApproved = true;
                    // Returns 1 as a decimal as the affected-row result.
                    return 1m;
                }
            }
            if (name.Equals("getvalue", StringComparison.OrdinalIgnoreCase) && action == "save")
            {
                // Rebuilds the script's duplicate-name query from the current trimmed values. When
                // the query matches, the answer comes from the profiles list instead of a
                // database: the first matching caption, or "".
                var duplicateSql = " Select name from db_connections Where 1=1  AND ifnull(row_status,0)>=0  AND database='"
                    + context.Values["database"].Trim() + "'  AND port='" + context.Values["port"].Trim()
                    + "'  AND host='" + context.Values["host"].Trim() + "' ";
                if (Regex.Replace(sql.Trim(), "\\s+", " ").Equals(
                    Regex.Replace(duplicateSql.Trim(), "\\s+", " "), StringComparison.OrdinalIgnoreCase))
                {
                    return profiles.FirstOrDefault(p => p.Database == context.Values["database"].Trim()
                        && p.Port.ToString(CultureInfo.InvariantCulture) == context.Values["port"].Trim()
                        && p.Host == context.Values["host"].Trim())?.Caption ?? "";
                }
            }
            throw new ApiException(422, "profile_sql_unsupported", "Skrypt wymaga nieobsługiwanej operacji na konfiguracji połączeń.");
        }
        /// <summary>
        /// Only hint runs may read Protocol, and they always get "sqlite"; any other member read
        /// throws.
        /// </summary>
        public object? GetMember(string name)
        {
            if (hints is null || !name.Equals("Protocol", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Profile object is callable only");
            return "sqlite";
        }
        /// <summary>
        /// Assigning to members, reading indexes and writing indexes all throw.
        /// </summary>
        public void SetMember(string name, object? value)
            => throw new InvalidOperationException("Profile object is read-only");
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw new InvalidOperationException();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw new InvalidOperationException();
    }

}
