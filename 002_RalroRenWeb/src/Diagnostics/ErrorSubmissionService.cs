/*
 * Builds error reports from journaled incidents, shows them for preview, and then sends or saves
 * them. Each report's state is kept as a JSON envelope under the journal's outbox directory.
 * SubmitAsync collects a sender contact from the license and the database within a short time
 * budget, builds a preview, and passes that preview's token on to the send path. Preview either
 * rebuilds the report fields or reuses the fields of the stored envelope, depending on the
 * envelope's status and the configured mode. Access grants and preview tokens sit in capped,
 * expiring dictionaries guarded by one lock, and every outbox write goes through a
 * temp-file-then-move routine that refuses reparse points.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Diagnostics;

public sealed partial class ErrorSubmissionService : IDisposable
{
    private readonly ErrorJournal _journal;
    private readonly IConfiguration _configuration;
    private readonly ProgramSelection _programs;
    /// <summary>
    /// Optional at construction, so the code below checks it for null before use.
    /// </summary>
    private readonly DatabaseSession database;
    private readonly LicenseService? _licenses;
    /// <summary>
    /// Web defaults with indentation; used for outbox files, the serialized incident placed in the
    /// "code" field, and the contact block appended to it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public const string LegacyEndpoint = "https://api100.bugs-legacy.example/bugs/bugs.php";
    public const string LegacyErrorEndpoint = "https://api100.bugs-legacy.example/bugs/";
    public const string DesktopEndpoint = "https://downloads.vendor.example/api/desktop/errors.php";
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Token, DateTimeOffset Expiry)> _access = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (ErrorSubmissionPreview Preview, DateTimeOffset Expiry)> _previews = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _sending = new(1, 1);
    /// <summary>
    /// Redirects, cookies and proxies are off, and there is no client timeout, so only the caller's
    /// cancellation token bounds a request.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false })
    { Timeout = Timeout.InfiniteTimeSpan };
    private const string ScreenshotPrefix = "screenshot-";

    /// <summary>
    /// The same thirteen field names that Fields puts into a report dictionary.
    /// </summary>
    private static readonly string[] Keys =
        ["hash_id", "date", "company", "name", "serial", "nip", "user_name", "version", "email", "oes", "code", "image", "file"];

    public ErrorSubmissionService(ErrorJournal journal, IConfiguration configuration, ProgramSelection programs, DatabaseSession? database = null, LicenseService? licenses = null)
    {
        _journal = journal;
        _configuration = configuration;
        _programs = programs;
        this.database = database!;
        _licenses = licenses;
    }

    /// <summary>
    /// Hands out a 24-hour token for one incident. An unexpired token is returned unchanged, so
    /// repeated calls within the day give the same value. Once 512 ids are held, whichever key
    /// enumerates first is evicted to make room. Expired entries are only replaced when their own
    /// id is granted again.
    /// </summary>
    public string Grant(string id)
    {
        lock (_gate)
        {
            if (_access.TryGetValue(id, out var existing) && existing.Expiry > DateTimeOffset.UtcNow) return existing.Token;
            if (_access.Count >= 512) _access.Remove(_access.Keys.First());
            var token = Guid.NewGuid().ToString("N");
            _access[id] = (token, DateTimeOffset.UtcNow.AddHours(24));
            return token;
        }
    }

    /// <summary>
    /// Passes at once when the id holds an unexpired grant whose token matches exactly; a null
    /// token never matches. Otherwise it falls back to an administrator check on the session passed
    /// in, not on the injected one.
    /// </summary>
    public async Task RequireAccessAsync(string id, string? token, DatabaseSession database, CancellationToken ct)
    {
        lock (_gate)
            if (_access.TryGetValue(id, out var grant) && grant.Expiry > DateTimeOffset.UtcNow && grant.Token == token) return;
        await database.RequireAdministratorAsync(ct);
    }

    /// <summary>
    /// Captured before any network or database work, so the history owner reflects the identity at
    /// the moment of submission.
    /// </summary>
    public async Task<ErrorSubmissionResult> SubmitAsync(string id, CancellationToken ct)
    {
        // Historia wysłanych jest diagnostyką dla developera, ale jej brak nie może blokować właściciela licencji.
        var senderKey = CaptureDeveloperHistoryOwner();
        var incident = _journal.Get(id);
        var mode = Settings().Mode;
        var envelope = Read(id);
        // A report already sent, or already saved in local mode, is not resubmitted. Its stored
        // outcome is returned with the already flag set.
        if (envelope?.Status is "sent" || mode == "local" && envelope?.Status is "saved")
            return Result(envelope!, mode, already: true);
        var senderName = incident.UiContext?.Actor?.Name;
        var contact = new ErrorSubmissionContact("", "", "", senderName ?? "", "", "");
        // One three-second budget covers both the license serial lookup and the database contact
        // lookup, because both use this same linked token.
        using var contactCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        contactCancellation.CancelAfter(TimeSpan.FromSeconds(3));
        // A failing or slow license lookup leaves the serial empty instead of blocking the report.
        try { if (_licenses is not null) contact = contact with { Serial = await _licenses.ErrorSubmissionSerialAsync(contactCancellation.Token) }; }
        catch (Exception exception) when (exception is ApiException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or OperationCanceledException) { }
        try
        {
            if (database is not null)
            {
                // The site contact replaces the draft contact but keeps the license serial, and
                // keeps the UI actor's name when the site has no user name.
                var siteContact = await database.ErrorSubmissionContactAsync(incident, contactCancellation.Token);
                contact = siteContact with
                {
                    Serial = contact.Serial,
                    UserName = siteContact.UserName.Length == 0 ? contact.UserName : siteContact.UserName
                };
            }
        }
        catch (Exception exception) when (exception is ApiException or IOException or OperationCanceledException or MySqlConnector.MySqlException) { }
        // Empty user input means the company and e-mail come from the contact, and the freshly
        // issued preview token authorizes the send.
        var preview = Preview(id, new(null, null, null), contact);
        return await SendAsync(id, new(preview.PreviewToken), senderKey, ct);
    }

    /// <summary>
    /// Returns the report that would be sent and registers it under a new preview token valid for
    /// 15 minutes, with at most 64 held. Input is validated before any lookup, so invalid input
    /// fails without touching the journal.
    /// </summary>
    public ErrorSubmissionPreview Preview(string id, ErrorSubmissionInput input, ErrorSubmissionContact? contact = null)
    {
        Validate(input);
        contact = Normalize(contact ?? new("", "", "", "", "", ""));
        var incident = _journal.Get(id);
        var settings = Settings();
        var envelope = Read(id);
        // Stored fields are reused as they are unless the envelope is "saved" and the mode is
        // http. In that one case the fields are rebuilt from current input so that a corrected
        // e-mail can take effect.
        var fields = envelope is not null && (envelope.Status != "saved" || settings.Mode != "http") ? envelope.Fields : Fields(incident, input, contact);
        if (envelope is not null && envelope.Status == "saved" && settings.Mode == "http")
        {
            // Stary niepoprawny e-mail nie może odebrać poprawionej odpowiedzi, ale pusta pozostała wartość nie nadpisuje stałej tożsamości.
            foreach (var key in new[] { "company", "email", "serial", "nip", "user_name" })
                if (fields[key].Length == 0) fields[key] = envelope.Fields[key];
            // Hash raportu musi pozostać stały także po poprawieniu e-maila.
            fields["hash_id"] = envelope.Fields["hash_id"];
            // The stored report body is kept and the new contact is appended to it as JSON. "file"
            // is then recomputed so that it stays the Base64 of the final "code" text.
            fields["code"] = envelope.Fields["code"] + "\n\nDane zgłaszającego:\n" + JsonSerializer.Serialize(contact, Json);
            fields["file"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(fields["code"]));
        }
        // With no envelope the state is "ready"; other observed values are sent, saved, sending,
        // uncertain and failed.
        var state = envelope?.Status ?? "ready";
        var notice = state switch
        {
            "sent" => ResponseMessage(envelope!.ResponseCode),
            "saved" when settings.Mode == "local" => "Zgłoszenie jest już zapisane lokalnie. Nie wysłano go do serwera.",
            "sending" or "uncertain" => "Nie potwierdzono odbioru. Odbiorca mógł przyjąć zgłoszenie; ponowne kliknięcie świadomie ponawia ten sam POST.",
            _ => settings.Mode == "local" ? "Tryb lokalny: przycisk zapisze zgłoszenie w errors/outbox. Wysyłka do serwera jest wyłączona." : "Zgłoszenie zostanie wysłane dopiero po kliknięciu „Wyślij błąd”.",
        };
        // Sending stays enabled for uncertain or failed reports, so a retry may deliver the same
        // POST twice.
        var sendingEnabled = state != "sent" && !(settings.Mode == "local" && state == "saved");
        var result = new ErrorSubmissionPreview(id, Guid.NewGuid().ToString("N"), settings.Mode, settings.Endpoint, fields, state,
            envelope is null ? null : FilePath(id), notice, sendingEnabled)
        { Operation = incident.Operation };
        lock (_gate)
        {
            if (_previews.Count >= 64) _previews.Remove(_previews.Keys.First());
            _previews[result.PreviewToken] = (result, DateTimeOffset.UtcNow.AddMinutes(15));
        }
        return result;
    }

    public Task<ErrorSubmissionResult> SendAsync(string id, ErrorSubmissionSend request, CancellationToken ct)
        => SendAsync(id, request, CaptureDeveloperHistoryOwner(), ct);

    /// <summary>
    /// Builds the user-facing outcome message from the envelope status. Any status other than
    /// saved, sent or failed is reported as unconfirmed delivery.
    /// </summary>
    private ErrorSubmissionResult Result(Envelope envelope, string mode, bool already = false) => new(envelope.Id, mode,
        envelope.Status,
        envelope.Status == "saved" ? "Zapisano zgłoszenie lokalnie. Nie wysłano go do serwera." :
            envelope.Status == "sent" ? ResponseMessage(envelope.ResponseCode) :
            envelope.Status == "failed" ? "Serwer nie potwierdził zgłoszenia. Pozostaje zapisane lokalnie; ponowienie przyciskiem może wysłać je ponownie." :
            "Nie potwierdzono odbioru. Zgłoszenie pozostaje lokalnie. Odbiorca mógł je przyjąć; ponowienie wymaga kolejnego kliknięcia.",
        FilePath(envelope.Id), envelope.ResponseCode, already);
    /// <summary>
    /// Codes 1 and 2 carry server advice, and any other or missing code gets the generic acceptance
    /// message.
    /// </summary>
    private static string ResponseMessage(int? code) => code switch
    {
        1 => "Zgłoszenie przyjęte. Poprawka błędu jest w trakcie realizacji.",
        2 => "Zgłoszenie przyjęte. Serwer zaleca aktualizację programu.",
        _ => "Zgłoszenie przyjęte przez serwer.",
    };
    private (string Mode, string Endpoint) Settings()
    {
        var mode = _configuration["ErrorSubmission:Mode"] ?? "Http";
        if (mode.Equals("Local", StringComparison.OrdinalIgnoreCase)) return ("local", "Lokalny katalog errors/outbox");
        var endpoint = _configuration["ErrorSubmission:Endpoint"] ?? DesktopEndpoint;
        if (!mode.Equals("Http", StringComparison.OrdinalIgnoreCase) || !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || endpoint != DesktopEndpoint && endpoint != LegacyEndpoint
            && endpoint != LegacyErrorEndpoint
            // Fałszywy local jest świadomie odrzucany: nie ma cichego powrotu do poufnej produkcji.
            && (uri.Scheme != "http" || !IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) || !IPAddress.IsLoopback(address))) throw new ApiException(503, "error_submission_configuration", "Niepoprawna konfiguracja lokalnej wysyłki błędów.");
        return ("http", uri.AbsoluteUri);
    }
    private static void Validate(ErrorSubmissionInput input)
    {
        if (input.Company?.Length > 200 || input.Email?.Length > 254 || input.Description?.Length > 4000 || input.Company?.Any(char.IsControl) == true || input.Email?.Any(char.IsControl) == true || (!string.IsNullOrWhiteSpace(input.Email) && (!System.Net.Mail.MailAddress.TryCreate(input.Email.Trim(), out var parsed) || parsed.Address != input.Email.Trim()))) throw new ApiException(400, "error_submission_input", "Sprawdź adres e-mail i długość opisu zgłoszenia (maksymalnie 4000 znaków).");
    }
    private static ErrorSubmissionContact Normalize(ErrorSubmissionContact contact) => new(Sanitize(contact.Company, 200),
        Sanitize(contact.Nip, 40), CleanEmail(contact.CompanyEmail), Sanitize(contact.UserName, 200), CleanEmail(contact.UserEmail), Sanitize(contact.Serial, 120));
    /// <summary>
    /// Control characters are removed before truncation and trimming happens after it, so the
    /// result can be shorter than the maximum.
    /// </summary>
    internal static string Sanitize(string? text, int maximum)
        => new string((text ?? "").Where(c => !char.IsControl(c)).Take(maximum).ToArray()).Trim();
    /// <summary>
    /// Yields only the bare address part, or an empty string when the text does not parse.
    /// </summary>
    internal static string CleanEmail(string? text) => System.Net.Mail.MailAddress.TryCreate(Sanitize(text, 254), out var parsed) ? parsed.Address : "";
    /// <summary>
    /// Builds the form fields for one report from a copy of the incident stripped of local file
    /// paths and resource directories. The SQL is passed through ErrorSqlText.ForSubmission.
    /// </summary>
    private Dictionary<string, string> Fields(ErrorIncident incident, ErrorSubmissionInput input, ErrorSubmissionContact contact)
    {
        // Only null input falls back to the contact. An empty string given by the user stays
        // empty.
        var company = input.Company?.Trim() ?? contact.Company;
        var email = input.Email?.Trim() ?? contact.ReplyEmail;
        var sanitized = incident with
        {
            FilePath = null,
            Sql = ErrorSqlText.ForSubmission(incident.Sql),
            Exceptions = incident.Exceptions.Select(detail => detail with
            {
                Frames = detail.Frames?.Select(frame => frame with { SourcePath = null }).ToArray(),
                Diagnostics = detail.Diagnostics?.Select(diagnostic => diagnostic with { SourcePath = null }).ToArray(),
                Resource = detail.Resource is null ? null : detail.Resource with { Directory = "[katalog lokalny]", ExpectedFiles = [] }
            }).ToArray()
        };
        var payload = JsonSerializer.SerializeToNode(sanitized, Json)!;
        payload["supportContact"] = JsonSerializer.SerializeToNode(contact, Json);
        var code = payload.ToJsonString(Json);
        if (!string.IsNullOrWhiteSpace(input.Description)) code += "\n\nOpis użytkownika:\n" + input.Description.Trim();
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["hash_id"] = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(company + email + incident.Message))),
            ["date"] = incident.OccurredAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            ["company"] = company,
            ["name"] = ProductIdentity.Brand.DisplayName + (_programs.Current is { } current ? " · " + current.Name : ""),
            ["serial"] = contact.Serial, ["nip"] = contact.Nip, ["user_name"] = contact.UserName,
            ["version"] = incident.Version, ["email"] = email, ["oes"] = incident.Message, ["code"] = code,
            ["image"] = "", ["file"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(code))
        };
        return fields;
    }
    private string OutboxPath => Path.Combine(_journal.DirectoryPath, "outbox");
    private string FilePath(string id) => Path.Combine(OutboxPath, id + ".json");
    private void Write(Envelope envelope) => WriteOutboxFile(FilePath(envelope.Id), envelope);
    /// <summary>
    /// Writes JSON atomically: data goes to a uniquely named temp file with CreateNew, is flushed
    /// to disk, then moved over the target. Payloads over 360,000 bytes, reparse points and IO or
    /// access errors all surface as a 503 ApiException.
    /// </summary>
    private void WriteOutboxFile<T>(string path, T data)
    {
        string? temporaryPath = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The journal directory, the outbox directory and any existing target are checked so
            // the write cannot follow a link elsewhere.
            RejectLinks(_journal.DirectoryPath); RejectLinks(Path.GetDirectoryName(path)!); if (File.Exists(path)) RejectLinks(path);
            temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(data, Json);
            if (bytes.Length > 360_000) throw new IOException();
            using (var handle = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                handle.Write(bytes); handle.Flush(true);
            }
            File.Move(temporaryPath, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ApiException(503, "error_submission_write", "Nie można zapisać zgłoszenia. Sprawdź dostęp i wolne miejsce w errors/outbox.");
        }
        finally { try { if (temporaryPath is not null && File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
    }
    private static void RejectLinks(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(); }
    public void Dispose() { _http.Dispose(); _sending.Dispose(); _statusReads.Dispose(); }
    /// <summary>
    /// Returns null unless developer mode is enabled, so normal submission never depends on the
    /// local history identity.
    /// </summary>
    public string? CaptureDeveloperHistoryOwner()
    {
        // Sama komunikacja serwerowa nie może wymagać autoryzacji lokalnej historii.
        if (_licenses?.DeveloperEnabled != true) return null;
        return HistoryOwner();
    }
    /// <summary>
    /// SHA-256 over a JSON array of the local app-data path, the OS user name and either "windows"
    /// or the database connection and user id. The result is 64 lowercase hex characters, which is
    /// what Hex(senderKey, 64) expects.
    /// </summary>
    private string HistoryOwner()
    {
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var exception = database?.CaptureExceptionOwner();
        string[] parts = exception is null
            ? [localData, Environment.UserName, "windows"]
            : [localData, Environment.UserName, "database", exception.Value.Connection.Protocol.ToUpperInvariant(),
                exception.Value.Connection.Host.ToLowerInvariant(),
                exception.Value.Connection.Port.ToString(CultureInfo.InvariantCulture),
                exception.Value.Connection.Database, exception.Value.Identity.User.Id];
        return Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(parts)));
    }
    /// <summary>
    /// The id must be 32 lowercase hex characters, the same shape as Guid "N" output. The receipt
    /// is written under a "screenshot-" prefix so it cannot collide with the incident envelope of
    /// the same id.
    /// </summary>
    public void RecordSentScreenshot(string senderKey, string id, string version, string comment)
    {
        if (!Hex(senderKey, 64) || !Hex(id, 32)) throw new ArgumentException("Invalid screenshot receipt identity.");
        var safeComment = string.IsNullOrWhiteSpace(comment) ? "Zgłoszenie ze zrzutem ekranu" : comment.Trim();
        var receipt = new ScreenshotReceipt(senderKey, new(id, "screenshot", DateTimeOffset.UtcNow, safeComment, version, null, "received"));
        WriteOutboxFile(Path.Combine(OutboxPath, ScreenshotPrefix + id + ".json"), receipt);
    }
    /// <summary>
    /// Records the current time as the history cutoff for this owner. It runs under the gate so
    /// that concurrent clears do not interleave.
    /// </summary>
    internal void ClearSent(string scope)
    {
        lock (_gate)
        {
            var owner = RequireHistoryOwner(scope);
            WriteOutboxFile(HistoryCutoffPath(owner), DateTimeOffset.UtcNow);
        }
    }
    /// <summary>
    /// Fails with 403 when developer mode is off, and with 409 when the current identity differs
    /// from the one the caller's list was opened under.
    /// </summary>
    private string RequireHistoryOwner(string expected)
    {
        var senderKey = CaptureDeveloperHistoryOwner() ?? throw DeveloperRequired();
        if (senderKey != expected) throw new ApiException(409, "error_submission_history_changed", "Zmieniono konto. Otwórz listę ponownie.") { IsUserNotice = true };
        return senderKey;
    }
    private string HistoryCutoffPath(string owner) => Path.Combine(OutboxPath, "history-cleared-" + owner + ".json");
    /// <summary>
    /// Returns default(DateTimeOffset) when no cutoff file exists, which puts it before every
    /// timestamp. Files over 100 bytes or files with invalid JSON are reported as IOException.
    /// </summary>
    private DateTimeOffset ReadHistoryCutoff(string owner)
    {
        var path = HistoryCutoffPath(owner);
        if (!File.Exists(path)) return default;
        RejectLinks(path);
        using var handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (handle.Length > 100) throw new IOException();
        try { return JsonSerializer.Deserialize<DateTimeOffset>(handle, Json); }
        catch (JsonException exception) { throw new IOException("Invalid local history cutoff.", exception); }
    }
    private sealed record ScreenshotReceipt(string SenderKey, SentErrorReport Report);
    /// <summary>
    /// Accepts lowercase hex digits only, so uppercase input fails.
    /// </summary>
    private static bool Hex(string value, int length) => value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static ApiException DeveloperRequired() => new(403, "developer_mode_required", "Ta funkcja jest dostępna w trybie developera (Ctrl+Alt+B).") { IsValidation = true };
    /// <summary>
    /// Only an http endpoint with the desktop endpoint's path gets a status URL. The relative name
    /// replaces the last path segment, so ".../desktop/errors.php" becomes
    /// ".../desktop/report-status.php". A configuration error yields null instead of throwing.
    /// </summary>
    private Uri? ReportStatusEndpoint()
    {
        try
        {
            var (mode, endpoint) = Settings();
            if (mode != "http") return null;
            var uri = new Uri(endpoint);
            return uri.AbsolutePath == new Uri(DesktopEndpoint).AbsolutePath ? new Uri(uri, "report-status.php") : null;
        }
        catch (ApiException) { return null; }
    }
    /// <summary>
    /// POSTs the ids as a JSON "ids" array and buffers at most 16,384 bytes of response. The reply
    /// must map every requested id to one of four known statuses with no extra keys, so duplicate
    /// ids in the request always fail the count check.
    /// </summary>
    private async Task<Dictionary<string, string>> FetchReportStatusesAsync(Uri endpoint, string[] ids, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = JsonContent.Create(new { ids }) };
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await response.Content.LoadIntoBufferAsync(16384, ct);
        var results = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>(ct);
        if (results is null || results.Count != ids.Length
            || ids.Any(id => !results.TryGetValue(id, out var status) || status is not ("received" or "in_review" or "completed" or "unknown")))
            throw new JsonException("Invalid report statuses.");
        return results;
    }
    /// <summary>
    /// Stored outbox record for one incident. Fields holds the report form fields, and ResponseCode
    /// holds the server's reply code once it is sent.
    /// </summary>
    private sealed record Envelope(string Id, string Status, Dictionary<string, string> Fields, DateTimeOffset UpdatedAt, int? ResponseCode = null)
    {
        public string? SenderKey { get; init; }
        public string? Operation { get; init; }
    }
    /// <summary>
    /// Cached report status and update time per id, keyed with ordinal comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Status, DateTimeOffset Updated)> _reportStatuses = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _statusReads = new(1, 1);
}
