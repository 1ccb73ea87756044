using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Integrations;

/// <summary>
/// One instance serves exactly one service, chosen by the contacts flag. That flag switches the
/// redirect path, scopes, storage file names, error-code prefix and user messages.
/// </summary>
public sealed class GoogleCalendarConnection : IDisposable
{
    /// <summary>
    /// BeginAsync builds the redirect from this path and CompleteAsync rebuilds it, so both must
    /// produce the identical string or every callback is rejected.
    /// </summary>
    internal const string CallbackPath = "/oauth/google-calendar/callback";
    private const string Authorization = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    private const string CalendarScope = "https://www.googleapis.com/auth/calendar.calendarlist.readonly";
    private const string DeleteScope = "https://www.googleapis.com/auth/calendar.events.owned";
    private const string EventScope = "https://www.googleapis.com/auth/calendar.events.readonly";
    /// <summary>
    /// Maximum number of distinct events one ReadEventsAsync call may return; the 2001st distinct
    /// id aborts the read.
    /// </summary>
    private const int EventLimit = 2000;
    /// <summary>
    /// Maximum event pages per read. At 50 items per page, 40 pages can carry at most 2000 entries,
    /// which matches EventLimit.
    /// </summary>
    private const int PageLimit = 40;
    /// <summary>
    /// Upper bound in bytes for any response body read by ReadResponseAsync. This is 32 buffers of
    /// 8192 bytes.
    /// </summary>
    private const int MaximumResponse = 262144;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
    private readonly Database.DatabaseSession database;
    private readonly HttpClient client;
    /// <summary>
    /// Absolute directory that holds the grant files and the deletions subfolder. It is resolved
    /// once in the constructor.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Selects contacts mode instead of calendar mode for every path, code and message in this
    /// instance.
    /// </summary>
    private readonly bool contacts;
    /// <summary>
    /// Contacts use their own callback path, so the two instances never accept each other's
    /// redirects.
    /// </summary>
    private string RedirectPath => contacts ? "/oauth/google-contacts/callback" : CallbackPath;
    private string ServiceTitle => contacts ? "Kontakty Google" : "Kalendarz Google";
    /// <summary>
    /// Relative resource paths are appended to this value by plain concatenation, so a configured
    /// override needs a trailing slash.
    /// </summary>
    private string CalendarApi => configuration["GoogleCalendarEndpoint"] ?? "https://www.googleapis.com/calendar/v3/";
    /// <summary>
    /// Prefixes error codes by service; for example Code("port") gives "google_calendar_port" in
    /// calendar mode and "google_contacts_port" in contacts mode.
    /// </summary>
    private string Code(string suffix) => (contacts ? "google_contacts_" : "google_calendar_") + suffix;

    /// <summary>
    /// Uses the hardened client from CreateHttpClient. That client is owned by this instance and
    /// disposed in Dispose.
    /// </summary>
    public GoogleCalendarConnection(Microsoft.Extensions.Configuration.IConfiguration configuration, Database.DatabaseSession database)
        : this(configuration, database, CreateHttpClient())
    {
    }

    /// <summary>
    /// Accepts an external client, which Dispose will still dispose. The contacts flag can only be
    /// set through this overload.
    /// </summary>
    internal GoogleCalendarConnection(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Database.DatabaseSession database,
        HttpClient client,
        bool contacts = false)
    {
        this.configuration = configuration;
        this.database = database;
        this.client = client;
        this.contacts = contacts;
        // A configured path takes precedence over the product's default local folder, and
        // Path.GetFullPath pins relative settings to an absolute location.
        root = Path.GetFullPath(contacts
            ? configuration["GoogleContactsLocalPath"] ?? ProductIdentity.LocalPath(["google-contacts"])
            : configuration["GoogleCalendarLocalPath"] ?? ProductIdentity.LocalPath(["google-calendar"]));
    }

    /// <summary>
    /// The 20-second timeout covers each request. A timeout surfaces as OperationCanceledException,
    /// which SendAsync turns into a provider error.
    /// </summary>
    internal static HttpClient CreateHttpClient() => new(new HttpClientHandler
    {
        // Redirects and cookies remain disabled for the OAuth exchange.
        AllowAutoRedirect = false,
        UseCookies = false
    }) { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// gate serializes every read and write of the fields below and of the grant file. deletionGate
    /// keeps DeliverDeletionsAsync single-file and is always acquired before gate, never after.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1), deletionGate = new(1, 1);
    /// <summary>
    /// Only one login attempt exists at a time across all owners; starting a new one replaces any
    /// earlier attempt.
    /// </summary>
    private Attempt? pending;
    /// <summary>
    /// Result text of the last completed callback, tagged with the session epoch so a later session
    /// does not see it.
    /// </summary>
    private (string Epoch, string Message)? outcome;
    /// <summary>
    /// Short-lived handoff proving that a login started from the calendar list finished with the
    /// event scope under the current grant.
    /// </summary>
    private (Owner Owner, string Token, string Grant, DateTimeOffset Expires)? listLogin;
    /// <summary>
    /// Single cached access token, keyed by owner hash, reused by AccessAsync until one minute
    /// before it expires.
    /// </summary>
    private Access? cached;

    /// <summary>
    /// Builds a read-only snapshot for the UI. Flags derive from the stored file and the in-memory
    /// attempt state, so nothing here talks to Google.
    /// </summary>
    internal async Task<GoogleCalendarStatus> StatusAsync(
        CancellationToken ct, Forms.FormSessionScope? expected = null, string? listLoginToken = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(ct, expected);
            var stored = await ReadAsync(owner, ct);
            // Event and delete permissions only count while a refresh token exists; after logout
            // the flags are cleared anyway.
            var events = stored?.RefreshToken is not null && stored.EventsAllowed;
            var delete = stored?.RefreshToken is not null && stored.DeleteAllowed;
            // Calendar stamps are the grant key; contacts stamps also bind the account subject,
            // see ConsentStamp.
            var stamp = stored?.RefreshToken is not null ? ConsentStamp(stored) : null;
            var now = DateTimeOffset.UtcNow;
            var accountKey = stored?.ClientId;
            var connected = stored?.RefreshToken is not null;
            // A login counts as in progress only for the same owner, before the five-minute
            // expiry, and, when a list token is supplied, only for the attempt started with that
            // token.
            var login = pending is { } current && current.Owner == owner && current.Expires > now &&
                (listLoginToken is null || current.ListLogin == listLoginToken);
            // Epoch comparison hides messages from a previous application session even if the
            // owner key is unchanged.
            var message = outcome is { } finished && finished.Epoch == owner.Epoch ? finished.Message : null;
            var status = new GoogleCalendarStatus(accountKey, connected, login, message, events, delete)
            {
                GrantStamp = events || delete ? stamp : null,
                ConnectionStamp = stamp,
                ContactsAccountKey = contacts && stamp is not null && stored?.Subject is { } subject
                    ? ContactsAccount(owner, subject) : null,
                ListLoginReady = listLoginToken is not null && events &&
                    listLogin is { } listed && listed.Owner == owner && listed.Expires > now &&
                    listed.Token == listLoginToken && listed.Grant == stamp
            };
            return status;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Stores the OAuth desktop client credentials for the current owner. Changing them drops any
    /// existing connection.
    /// </summary>
    internal async Task ConfigureAsync(GoogleCalendarCredentials credentials, CancellationToken ct)
    {
        var id = credentials.ClientId?.Trim() ?? "";
        var secret = credentials.ClientSecret ?? "";
        // The id must be a desktop-style client id of at most 180 prefix characters. The secret
        // may be empty but never over 512 characters or contain whitespace or control characters.
        if (!Regex.IsMatch(id, @"\A[A-Za-z0-9_.-]{1,180}\.apps\.googleusercontent\.com\z",
                RegexOptions.CultureInvariant) || secret.Length > 512 || secret.Any(char.IsWhiteSpace) || secret.Any(char.IsControl)) throw InvalidCredentials();
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(ct);
            var existing = await ReadAsync(owner, ct);
            // An empty secret means "keep the saved one", but only when the client id is
            // unchanged; with a new id an empty secret is rejected on the next line.
            if (secret.Length == 0 && existing?.ClientId == id) secret = existing.ClientSecret;
            if (secret.Length == 0) throw InvalidCredentials();
            // Identical credentials return early so an existing refresh token survives
            // resubmitting the same form.
            if (existing?.ClientId == id && existing.ClientSecret == secret) return;
            // Writing a record with a null refresh token disconnects the owner, because a token
            // issued to another client cannot be reused.
            await WriteAsync(owner, new(id, secret, null), ct);
            // Clears in-memory attempts and cached tokens that were tied to the old credentials.
            Reset(owner);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Starts a consent flow and returns the authorization URL for the browser. The callback must
    /// arrive at the loopback port given here within five minutes.
    /// </summary>
    internal async Task<string> BeginAsync(int port, CancellationToken ct,
        bool events = false, bool delete = false, string? listLoginToken = null, bool expectDisconnected = false,
        Forms.FormSessionScope? expected = null)
    {
        // Ports below 1024 are refused, so only unprivileged loopback ports are accepted as the
        // redirect target.
        if (port is < 1024 or > 65535) throw new Database.ApiException(422, Code("port"), "Nie można ustalić lokalnego adresu powrotu.");
        // Calendar grant flags have no meaning on a contacts instance and indicate a programming
        // error, hence a plain exception rather than an ApiException.
        if (contacts && (events || delete || listLoginToken is not null)) throw new InvalidOperationException("Calendar grant flags on a contacts connection.");
        // A list-login token must be exactly 64 hex characters and is only valid for an
        // events-only request without delete.
        if (listLoginToken is not null && (!events || delete || listLoginToken.Length != 64 ||
                !listLoginToken.All(character => char.IsAsciiHexDigit(character))))
            throw new Database.ApiException(400, "google_calendar_list_login", "Nieprawidłowa kontynuacja logowania z listy.");
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(ct, expected);
            var stored = await ReadAsync(owner, ct) ?? throw InvalidCredentials();
            // Lets a caller insist on a fresh connection; if a refresh token already exists the
            // request fails with grant-changed.
            if (expectDisconnected && stored.RefreshToken is not null) throw GrantChanged();
            // PKCE verifier: 32 random bytes in base64url give a 43-character string. The
            // challenge below is the base64url SHA-256 of its ASCII bytes, matching method S256.
            var verifier = WebEncoders.Base64UrlEncode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            var challenge = WebEncoders.Base64UrlEncode(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));
            // State is also 32 random bytes, so it is always 43 characters, which CompleteAsync
            // checks before comparing.
            var state = WebEncoders.Base64UrlEncode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            var redirect = $"http://127.0.0.1:{port}{RedirectPath}";
            // Delete implies event read, so Events is set when either flag is requested. The
            // attempt replaces any earlier one, and stale outcome and list-login handoffs are
            // cleared.
            pending = new(owner, state, verifier, redirect, DateTimeOffset.UtcNow.AddMinutes(5), events || delete, delete, listLoginToken);
            outcome = null;
            listLogin = null;
            return QueryHelpers.AddQueryString(configuration["GoogleAuthorizationEndpoint"] ?? Authorization, new Dictionary<string, string?>
            {
                ["client_id"] = stored.ClientId, ["redirect_uri"] = redirect, ["response_type"] = "code",
                ["scope"] = contacts
                    ? "openid https://www.googleapis.com/auth/contacts"
                    : CalendarScope + (events || delete ? " https://www.googleapis.com/auth/calendar.events.readonly" : "") +
                        (delete ? " https://www.googleapis.com/auth/calendar.events.owned" : ""),
                ["state"] = state, ["code_challenge"] = challenge, ["code_challenge_method"] = "S256",
                ["access_type"] = "offline", ["prompt"] = "consent"
            })!;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Handles the loopback callback. It returns true only when a refresh token was stored; every
    /// failure after the state check leaves a message in outcome for StatusAsync.
    /// </summary>
    internal async Task<bool> CompleteAsync(string? state, string? code, bool denied, int port, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // A mismatched, expired or wrong-port callback returns false without consuming the
            // pending attempt, so a stray request cannot cancel a real login. The state is
            // compared in constant time.
            if (state?.Length != 43 || pending is not { } attempt || attempt.Expires <= DateTimeOffset.UtcNow ||
                attempt.Redirect != $"http://127.0.0.1:{port}{RedirectPath}" ||
                !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(attempt.State))) return false;
            // The attempt is consumed before any network call, so each state value completes at
            // most once.
            pending = null;
            try
            {
                // The session that started the login must still be the current one; otherwise
                // SessionChanged is caught below and reported.
                await RequireCurrentAsync(attempt.Owner, ct);
                // A denial, a missing code or a code longer than 2048 characters or containing
                // control characters ends the attempt with a "not granted" message.
                if (denied || code is null || code.Length is < 1 or > 2048 || code.Any(char.IsControl))
                {
                    outcome = (attempt.Owner.Epoch, contacts ? "Google nie przyznał dostępu do kontaktów." : "Google nie przyznał dostępu do kalendarza.");
                    return false;
                }
                var stored = await ReadAsync(attempt.Owner, ct) ?? throw InvalidCredentials();
                // The code is redeemed with the original verifier and the identical redirect URI
                // that was sent in BeginAsync.
                using var response = await ExchangeAsync(stored, new()
                {
                    ["grant_type"] = "authorization_code", ["code"] = code,
                    ["code_verifier"] = attempt.Verifier, ["redirect_uri"] = attempt.Redirect
                }, ct);
                var refresh = Value(response.RootElement, "refresh_token");
                // Without a refresh token the connection could not survive the access token's
                // expiry, so the exchange is treated as failed.
                if (string.IsNullOrWhiteSpace(refresh) || refresh.Length > 8192) throw ProviderError("Google nie zwrócił tokena odświeżania.");
                var access = ReadAccess(attempt.Owner, response.RootElement);
                // When the response omits the scope field, scopes is null and every requested
                // scope is taken as granted by the checks below.
                var scopes = Value(response.RootElement, "scope")?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (!contacts && scopes is not null && !scopes.Contains(CalendarScope, StringComparer.Ordinal))
                    throw ProviderError("Google nie przyznał dostępu do listy kalendarzy.");
                // The session is rechecked after each network round trip because the user may have
                // switched databases or logged out meanwhile.
                await RequireCurrentAsync(attempt.Owner, ct);
                var subject = contacts ? await ReadContactsSubjectAsync(access.Token, scopes, ct) : null;
                if (contacts) await RequireCurrentAsync(attempt.Owner, ct);
                // A granted flag needs both a request and consent. For example, requesting events
                // while scope lists only the calendar list scope gives false; a missing scope
                // field gives true.
                var eventsAllowed = attempt.Events && scopes?.Contains(EventScope, StringComparer.Ordinal) != false;
                var deleteAllowed = attempt.Delete && scopes?.Contains(DeleteScope, StringComparer.Ordinal) != false;
                // Client id and secret are kept while the token, permissions and contacts subject
                // are replaced.
                var connected = stored with { RefreshToken = refresh, EventsAllowed = eventsAllowed, DeleteAllowed = deleteAllowed, Subject = subject };
                await WriteAsync(attempt.Owner, connected, ct);
                // The fresh access token from the exchange is cached, so the next call skips a
                // refresh round trip.
                cached = access;
                // Records the list-login handoff with the new grant key and a two-minute lifetime,
                // only when event access actually came through.
                if (eventsAllowed && attempt.ListLogin is { } originalRequest)
                    listLogin = (attempt.Owner, originalRequest, GrantKey(connected), DateTimeOffset.UtcNow.AddMinutes(2));
                outcome = (attempt.Owner.Epoch, contacts ? "Połączono Kontakty Google." : "Połączono z Kalendarzem Google.");
                return true;
            }
            catch (Database.ApiException)
            {
                // Only ApiException becomes a user message; cancellation and other exceptions
                // propagate, with the attempt already consumed.
                outcome = (attempt.Owner.Epoch, contacts
                    ? "Nie udało się połączyć Kontaktów Google. Rozpocznij logowanie ponownie."
                    : "Nie udało się połączyć z Kalendarzem Google. Rozpocznij logowanie ponownie.");
                return false;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Disconnects the current owner while keeping its client credentials. With expectedStamp it
    /// refuses to act if the connection changed since the caller last read it.
    /// </summary>
    internal async Task LogoutAsync(
        CancellationToken ct, Forms.FormSessionScope? expected = null, string? expectedStamp = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(ct, expected);
            var stored = await ReadAsync(owner, ct);
            // A stamp was expected but the owner is already disconnected or reconnected, so the
            // logout targets a grant that no longer exists.
            if (expectedStamp is not null && (stored?.RefreshToken is null || ConsentStamp(stored) != expectedStamp)) throw GrantChanged();
            // Clearing the token also resets both permissions and the subject, so StatusAsync
            // reports disconnected.
            if (stored?.RefreshToken is not null) await WriteAsync(owner, stored with { RefreshToken = null, EventsAllowed = false, DeleteAllowed = false, Subject = null }, ct);
            // Runs even when nothing was stored, so stale attempts and messages for this owner are
            // always dropped.
            Reset(owner);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Abandons a list-started login for the current owner: both the pending attempt and the
    /// completed handoff carrying the same token are cleared.
    /// </summary>
    internal async Task CancelListLoginAsync(string? token, Forms.FormSessionScope scope, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(ct, scope);
            if (pending is { } active && active.Owner == owner && active.ListLogin == token) pending = null;
            if (listLogin is { } listed && listed.Owner == owner && listed.Token == token) listLogin = null;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reads the user's calendar list page by page, deduplicated by calendar id, with at most ten
    /// pages and 1000 calendars.
    /// </summary>
    internal async Task<IReadOnlyList<GoogleCalendarListItem>> ListAsync(
        CancellationToken ct, Forms.FormSessionScope? expected = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(ct, expected);
            var stored = await ReadAsync(owner, ct);
            if (stored?.RefreshToken is null) throw NotConnected();
            var token = await AccessAsync(owner, stored, ct);
            // Later pages overwrite earlier rows with the same id, so a calendar repeated across
            // pages appears once.
            var rows = new Dictionary<string, GoogleCalendarListItem>(StringComparer.Ordinal);
            // Remembers every page token received, to detect a provider that cycles back to an
            // earlier page.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string? page = null;
            var retried = false;
            for (var pages = 0; pages < 10; pages++)
            {
                var url = QueryHelpers.AddQueryString(CalendarApi + "users/me/calendarList", new Dictionary<string, string?>
                {
                    ["maxResults"] = "100", ["pageToken"] = page,
                    ["fields"] = "nextPageToken,items(id,summary,summaryOverride,primary,accessRole,timeZone)"
                });
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
                using var response = await SendAsync(request, ct);
                // One 401 is treated as a revoked or stale access token: the cache is dropped, a
                // new token is fetched and the same page is retried.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    cached = null;
                    token = await AccessAsync(owner, stored, ct);
                    retried = true;
                    // Undoes the loop increment, so the retry does not use up one of the ten
                    // pages.
                    pages--;
                    continue;
                }
                if (!response.IsSuccessStatusCode) throw ProviderError("Google odmówił odczytu kalendarzy.");
                using var json = await ReadResponseAsync(response, ct);
                if (json.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    foreach (var item in items.EnumerateArray())
                    {
                        var id = Value(item, "id");
                        // Items without a usable id are skipped rather than failing the whole
                        // list.
                        if (id is null || id.Length is <= 0 or > 1024) continue;
                        // The user's own rename wins over the calendar's title, and the id is the
                        // last fallback.
                        var name = Value(item, "summaryOverride") ?? Value(item, "summary") ?? id;
                        rows[id] = new(id, name, item.TryGetProperty("primary", out var primary) && primary.ValueKind == JsonValueKind.True,
                            Value(item, "accessRole") ?? "", Value(item, "timeZone"));
                        // The check follows insertion, so 1000 distinct calendars pass and the
                        // 1001st fails.
                        if (rows.Count > 1000) throw ProviderError("Lista kalendarzy przekracza limit 1000 pozycji.");
                    }
                page = Value(json.RootElement, "nextPageToken");
                // An empty or absent next token marks the last page; the session is confirmed once
                // more before the rows are returned.
                if (string.IsNullOrEmpty(page))
                {
                    await RequireCurrentAsync(owner, ct);
                    return rows.Values.ToArray();
                }
                // Google page tokens should be short and eventually unique. Treat a loop/overlong token as provider drift.
                if (page.Length > 4096 || !seen.Add(page)) break;
                await RequireCurrentAsync(owner, ct);
            }
            // Reached after ten full pages, or after a break on an overlong or repeated token.
            throw ProviderError("Lista kalendarzy jest za długa lub Google zwrócił nieprawidłowe strony.");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns a usable access token for the owner. It reuses the cache when possible and otherwise
    /// redeems the stored refresh token.
    /// </summary>
    private async Task<Access> AccessAsync(Owner owner, Stored stored, CancellationToken ct)
    {
        // The cache is reused only for the same owner key and only if at least one minute of
        // validity remains. For example, a token valid for 3599 seconds is reused for about 3539
        // seconds.
        if (cached is { Owner: var cachedOwner } && cachedOwner == owner.Key && cached.Expires > DateTimeOffset.UtcNow.AddMinutes(1)) return cached;
        try
        {
            // Google's token response carries no refresh token here, so the stored one stays
            // unchanged.
            using var token = await ExchangeAsync(stored, new()
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = stored.RefreshToken!
            }, ct);
            // The session is rechecked before caching, so a token fetched for an owner who just
            // left is not kept.
            await RequireCurrentAsync(owner, ct);
            return cached = ReadAccess(owner, token.RootElement);
        }
        catch (Database.ApiException error) when (error.Code == Code("disconnected"))
        {
            // An invalid_grant response means the grant was revoked remotely. The local token and
            // permissions are wiped, in-memory state is reset, and the error is rethrown to the
            // caller.
            await RequireCurrentAsync(owner, ct);
            await WriteAsync(owner, stored with { RefreshToken = null, EventsAllowed = false, DeleteAllowed = false, Subject = null }, ct);
            Reset(owner);
            throw;
        }
    }

    /// <summary>
    /// Posts a form to the token endpoint with the stored client credentials added. It returns the
    /// parsed body on success; the caller owns and disposes that document.
    /// </summary>
    private async Task<JsonDocument> ExchangeAsync(Stored stored, Dictionary<string, string> data, CancellationToken ct)
    {
        data["client_id"] = stored.ClientId;
        data["client_secret"] = stored.ClientSecret;
        using var request = new HttpRequestMessage(HttpMethod.Post, configuration["GoogleTokenEndpoint"] ?? TokenEndpoint) { Content = new FormUrlEncodedContent(data) };
        using var response = await SendAsync(request, ct);
        var json = await ReadResponseAsync(response, ct);
        // On failure the body is parsed first to read the error field, then disposed here because
        // it is not returned.
        if (response.IsSuccessStatusCode) return json;
        // Require the explicit invalid_grant marker before deleting local material.
        var invalidGrant = Value(json.RootElement, "error") == "invalid_grant";
        json.Dispose();
        // Only explicit invalid_grant maps to the disconnected code that triggers local cleanup in
        // AccessAsync; any other refusal is a plain 502.
        throw invalidGrant ? NotConnected() : ProviderError("Google odrzucił wymianę tokena.");
    }

    /// <summary>
    /// Sends with header-only completion so ReadResponseAsync can cap the body size. Transport
    /// failures and client timeouts become 502 errors, while caller cancellation propagates
    /// unchanged.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        try { return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct); }
        catch (Exception error) when ((error is HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            throw ProviderError("Nie udało się połączyć z usługą Google.");
        }
    }

    /// <summary>
    /// Reads at most MaximumResponse bytes within 20 seconds and parses it as JSON. Only an object
    /// root is accepted; the caller disposes the returned document.
    /// </summary>
    private async Task<JsonDocument> ReadResponseAsync(HttpResponseMessage response, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Adds a hard per-response wall clock to the body read.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var content = new MemoryStream();
            var buffer = new byte[8192]; int read;
            while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0)
            {
                // The size is checked before each write, so a body of exactly 262144 bytes is
                // accepted and one more byte fails.
                if (content.Length + read > MaximumResponse) throw ProviderError("Odpowiedź Google przekracza limit rozmiaru.");
                content.Write(buffer, 0, read);
            }
            content.Position = 0;
            var document = await JsonDocument.ParseAsync(content, cancellationToken: deadline.Token);
            // Arrays or scalars at the root are rejected, because every caller reads named
            // properties from an object.
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
            document.Dispose();
            throw ProviderError("Google zwrócił nieprawidłową odpowiedź.");
        }
        catch (Exception error) when ((error is JsonException or IOException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            throw ProviderError("Nie można odczytać odpowiedzi Google.");
        }
    }

    /// <summary>
    /// Parses an access-token response into an Access entry. It requires a non-empty token of at
    /// most 8192 characters without control characters and a positive integer lifetime.
    /// </summary>
    private Access ReadAccess(Owner owner, JsonElement element)
    {
        var token = Value(element, "access_token");
        if (token is null || token.Length is <= 0 or > 8192 || token.Any(char.IsControl) ||
            !element.TryGetProperty("expires_in", out var expires) || !expires.TryGetInt32(out var seconds) || seconds <= 0)
            throw ProviderError("Google zwrócił nieprawidłowy token.");
        // The lifetime is capped at one day. For example, expires_in of 3599 sets Expires to now
        // plus 3599 seconds, while a reported 200000 becomes 86400.
        return new(owner.Key, token, DateTimeOffset.UtcNow.AddSeconds(Math.Min(seconds, 86400)));
    }

    /// <summary>
    /// Determines which local owner the request acts for. The Key is a SHA-256 hex of database
    /// connection identity and user id; the Epoch is the current session scope.
    /// </summary>
    private async Task<Owner> CurrentAsync(CancellationToken ct, Forms.FormSessionScope? expected = null)
    {
        // In LAN remote sessions Google integration is refused outright, so only the local process
        // ever holds these grants.
        if (configuration.GetValue<bool>("LanRemoteSession"))
            throw new Database.ApiException(403, Code("local_only"), contacts ? "Kontakty Google są dostępne w lokalnym EXE." : "Kalendarz Google jest dostępny w lokalnym EXE.");
        var status = await database.GetStatusAsync(ct);
        // When the caller passes the form scope it read earlier, any change in module, form,
        // record or underlying session fails with 409.
        if (expected is not null && Forms.FormSessionScope.From(status, expected.Module, expected.FormKey, expected.RecordId) != expected) throw SessionChanged();
        // Requires an open database connection, an application login and a session scope; without
        // them there is no owner to store a grant for.
        if (status.SourceThreadScope is not { } key || status.Connection is not { } connection || status.ApplicationSession is not { } login)
            throw new Database.ApiException(401, Code("login_required"), contacts
                ? "Zaloguj się do aplikacji przed połączeniem Kontaktów Google."
                : "Zaloguj się do aplikacji przed połączeniem Kalendarza Google.");
        // The host is lowercased so the same server written in different letter case maps to the
        // same grant file.
        var material = JsonSerializer.SerializeToUtf8Bytes(new
        {
            connection.Protocol, Host = connection.Host.ToLowerInvariant(), connection.Port, connection.Database,
            BranchId = login.User.Id
        });
        // Owner equality covers both Key and Epoch, so RequireCurrentAsync also fails after a
        // re-login that keeps the same key.
        return new(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(material)), key);
    }

    /// <summary>
    /// Confirms that nothing switched the session while a network call was awaited; used between
    /// every external step.
    /// </summary>
    private async Task RequireCurrentAsync(Owner owner, CancellationToken ct)
    {
        if (await CurrentAsync(ct) != owner) throw SessionChanged();
    }

    /// <summary>
    /// Contacts files get a prefix, so the calendar and contacts grants of the same owner live side
    /// by side in their separate roots.
    /// </summary>
    private string Store(Owner owner) => Path.Combine(root, (contacts ? "contacts-" : "") + owner.Key + ".dat");

    /// <summary>
    /// Loads the owner's grant. It returns null when no file exists, meaning that credentials were
    /// never configured.
    /// </summary>
    private async Task<Stored?> ReadAsync(Owner owner, CancellationToken ct)
    {
        var path = Store(owner);
        if (!File.Exists(path)) return null;
        try
        {
            // Files over 64000 bytes are rejected before reading, which bounds memory use for a
            // corrupted or replaced file.
            if (new FileInfo(path).Length > 64000) throw new IOException();
            var protectedBytes = await File.ReadAllBytesAsync(path, ct);
            var plain = RalroRen.Web.Tools.LocalSecretProtection.Unprotect(protectedBytes);
            // A JSON null deserializes to null and is turned into a JsonException, so it reports
            // the same store error. Plaintext is zeroed in all cases.
            try { return JsonSerializer.Deserialize<Stored>(plain) ?? throw new JsonException(); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception error) when (error is IOException or System.Security.Cryptography.CryptographicException or JsonException)
        {
            throw new Database.ApiException(422, Code("store"), "Nie można odczytać lokalnego połączenia z Google.");
        }
    }

    /// <summary>
    /// Serializes the record and hands it to the protected writer; the plaintext buffer is zeroed
    /// even if writing fails.
    /// </summary>
    private async Task WriteAsync(Owner owner, Stored stored, CancellationToken ct)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(stored);
        try { await RalroRen.Web.Mail.LocalMailboxStore.WriteProtected(Store(owner), plain, ct); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Drops in-memory state belonging to the given owner key regardless of epoch; the last outcome
    /// message is cleared unconditionally.
    /// </summary>
    private void Reset(Owner owner)
    {
        if (pending?.Owner.Key == owner.Key) pending = null;
        if (cached?.Owner == owner.Key) cached = null;
        if (listLogin?.Owner.Key == owner.Key) listLogin = null;
        outcome = null;
    }
    /// <summary>
    /// Returns a string property only when the element is an object and the value is a JSON string;
    /// numbers, nulls and missing keys all give null.
    /// </summary>
    private static string? Value(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Calendar stamps equal GrantKey. Contacts stamps additionally hash in the subject, so
    /// reconnecting as another Google account changes the stamp even if the key did not change.
    /// </summary>
    private string ConsentStamp(Stored stored) => contacts
        ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(GrantKey(stored) + "\0" + stored.Subject)))
        : GrantKey(stored);
    /// <summary>
    /// Raised both for malformed input and for an owner with no stored credentials.
    /// </summary>
    private Database.ApiException InvalidCredentials() => new(422, Code("credentials"), "Wprowadź identyfikator i sekret klienta OAuth typu aplikacja komputerowa.");
    /// <summary>
    /// Uses the disconnected code that AccessAsync matches on to wipe the local grant.
    /// </summary>
    private Database.ApiException NotConnected() => new(401, Code("disconnected"), "Połącz ponownie " + ServiceTitle + ".");
    private Database.ApiException ProviderError(string message) => new(502, Code("provider"), message);
    private Database.ApiException SessionChanged() => new(409, Code("scope"), "Sesja programu zmieniła się. Otwórz " + ServiceTitle + " ponownie.");
    /// <summary>
    /// Disposes the HTTP client and both semaphores; no operation may be running or started
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        client.Dispose(); gate.Dispose(); deletionGate.Dispose();
    }

    /// <summary>
    /// Builds a deletion grant for the current form scope. It needs delete permission, exactly one
    /// owned primary calendar and a grant that did not change while the list was read.
    /// </summary>
    internal async Task<GoogleCalendarDeleteGrant> DeletionGrantAsync(Forms.FormSessionScope scope, CancellationToken ct)
    {
        // StatusAsync and ListAsync each take and release the gate themselves, so this method
        // waits for it only afterwards, for the recheck.
        var status = await StatusAsync(ct, scope);
        if (!status.DeleteAllowed || status.GrantStamp is not { } stamp) throw DeletionPermission();
        var calendars = await ListAsync(ct, scope);
        // Take(2) is enough to tell "exactly one" from "several" without scanning further.
        var primary = calendars.Where(item => item.Primary && item.Role == "owner").Take(2).ToArray();
        if (primary.Length != 1) throw new Database.ApiException(422, "google_calendar_delete_primary", "Nie można ustalić głównego kalendarza należącego do tego konta Google.");
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(ct, scope);
            var stored = await ReadAsync(owner, ct);
            // Compares against the stamp read before listing; a reconnect in between would make
            // the calendar ids belong to another grant.
            if (stored?.RefreshToken is null || !stored.DeleteAllowed || GrantKey(stored) != stamp) throw GrantChanged();
            // The queue folder name binds owner, branch and primary calendar, so jobs staged for
            // one account are never delivered with another account's grant.
            var queueOwner = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(owner.Key + "\0" + scope.BranchId + "\0" + primary[0].Id)));
            // Deletion is limited to calendars with the owner role in this listing.
            return new(queueOwner, primary[0].Id,
                calendars.Where(item => item.Role == "owner").Select(item => item.Id).ToHashSet(StringComparer.Ordinal), stamp);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Writes one deletion job to the protected queue before the local change commits. The returned
    /// marker is what the database records to link the job with that change.
    /// </summary>
    internal async Task<string> StageDeletionAsync(
        GoogleCalendarDeleteGrant grant, GoogleCalendarDeleteTarget target, CancellationToken ct)
    {
        // An empty or "primary" calendar id is pinned to the concrete primary id, so a later
        // account change cannot redirect the job.
        var calendar = target.CalendarId is "" or "primary" ? grant.Primary : target.CalendarId;
        // The calendar and event ids must be valid single path segments, and the calendar must be
        // owned by the grant's account.
        if (!ValidDeleteSegment(calendar) || !ValidDeleteSegment(target.EventId) || !grant.Calendars.Contains(calendar))
            throw new Database.ApiException(422, "google_calendar_delete_target", "Zapisane zdarzenie nie wskazuje kalendarza należącego do połączonego konta Google.");
        // A random GUID in "N" format gives a 32-character hex file name that is unique per job.
        var marker = Guid.NewGuid().ToString("N");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new GoogleCalendarDeleteJob(grant.Primary, target with { CalendarId = calendar }));
        try { await Mail.LocalMailboxStore.WriteProtected(DeletionPath(grant.QueueOwner, marker), bytes, ct); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        return marker;
    }

    internal async Task<GoogleCalendarDeleteResult> RetryDeletionsAsync(CancellationToken ct)
    {
        // Uses a fixed planner form scope, so a background retry acts as if that form were open
        // for the current session.
        var scope = Forms.FormSessionScope.From(await database.GetStatusAsync(ct), "02_zaplanowane_zadania", "dk_planner:default", "0");
        // Passing null for the marker filter delivers every marker the database still lists for
        // this queue.
        return await DeliverDeletionsAsync(scope, await DeletionGrantAsync(scope, ct), null, ct);
    }

    /// <summary>
    /// Removes job files whose markers the database does not know, meaning the local transaction
    /// that staged them rolled back.
    /// </summary>
    internal async Task ClearUncommittedDeletionsAsync(
        Forms.FormSessionScope scope, GoogleCalendarDeleteGrant grant,
        IReadOnlyList<string> markers, CancellationToken ct)
    {
        // A queued file whose local change did not commit must not survive and be forwarded later.
        var present = await database.GoogleDeletionMarkersAsync(scope, grant.QueueOwner, markers, ct);
        // File.Delete does nothing for a file that is already gone, so repeated cleanup is
        // harmless.
        foreach (var missing in markers.Except(present, StringComparer.Ordinal)) File.Delete(DeletionPath(grant.QueueOwner, missing));
    }

    /// <summary>
    /// Delivers queued deletions one by one and stops at the first Google refusal. It returns how
    /// many were delivered and how many remain.
    /// </summary>
    internal async Task<GoogleCalendarDeleteResult> DeliverDeletionsAsync(
        Forms.FormSessionScope scope, GoogleCalendarDeleteGrant grant, IReadOnlyList<string>? only, CancellationToken ct)
    {
        await deletionGate.WaitAsync(ct);
        try
        {
            // The database decides which markers are pending; with only set, the list is limited
            // to those markers.
            var markers = await database.GoogleDeletionMarkersAsync(scope, grant.QueueOwner, only, ct);
            var delivered = 0;
            foreach (var marker in markers)
            {
                var path = DeletionPath(grant.QueueOwner, marker);
                // A missing or unreadable job file is skipped, not treated as an error; see the
                // note on ReadDeleteJobAsync.
                if (await ReadDeleteJobAsync(path, ct) is not { } job) continue;
                // Jobs staged for a different primary, or for a calendar no longer owned, stay
                // queued untouched.
                if (job.Primary != grant.Primary || !grant.Calendars.Contains(job.Target.CalendarId)) continue;
                // A job whose local record changed again since staging is skipped without
                // contacting Google.
                if (!await database.GoogleDeletionStillAppliesAsync(scope, job.Target, ct)) continue;
                // The first failed delete stops the run, so later jobs wait for the next retry
                // instead of repeating the same failure.
                if (!await DeleteEventAsync(scope, grant, job.Target, ct)) break;
                // The database completion happens before the file removal; if it throws, the file
                // stays and the job can be retried.
                await database.CompleteGoogleDeletionAsync(configuration, scope, grant.QueueOwner, marker, ct);
                File.Delete(path);
                delivered++;
            }
            // Skipped and undelivered jobs both count as remaining. For example, five markers with
            // two delivered and a failure on the third give (2, 3).
            return new(delivered, markers.Count - delivered);
        }
        finally { deletionGate.Release(); }
    }

    /// <summary>
    /// Issues one DELETE for an event with the caller's grant. It returns true on success or 410
    /// Gone and false otherwise; grant or session changes throw instead.
    /// </summary>
    private async Task<bool> DeleteEventAsync(
        Forms.FormSessionScope scope, GoogleCalendarDeleteGrant grant,
        GoogleCalendarDeleteTarget target, CancellationToken ct)
    {
        // Invalid ids give false, which stops delivery instead of sending a malformed request.
        if (!ValidDeleteSegment(target.CalendarId) || !ValidDeleteSegment(target.EventId)) return false;
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(ct, scope);
            var stored = await ReadAsync(owner, ct);
            // The grant is rechecked under the gate at the moment of deletion, not only when it
            // was issued.
            if (stored?.RefreshToken is null || !stored.DeleteAllowed || GrantKey(stored) != grant.Stamp) throw GrantChanged();
            var access = await AccessAsync(owner, stored, ct);
            // Each id is escaped as a single path segment. sendUpdates=none suppresses
            // notifications to attendees.
            var url = CalendarApi + "calendars/" + Uri.EscapeDataString(target.CalendarId) +
                      "/events/" + Uri.EscapeDataString(target.EventId) + "?sendUpdates=none";
            // At most two tries: the second happens only after a 401 on the first, with a freshly
            // fetched token.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                await RequireCurrentAsync(owner, ct);
                using var request = new HttpRequestMessage(HttpMethod.Delete, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access.Token);
                using var response = await SendAsync(request, ct);
                // Gone counts as success because the event is already deleted, so a repeated
                // delivery still completes.
                if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || attempt == 1)
                    return response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Gone;
                cached = null;
                access = await AccessAsync(owner, stored, ct);
            }
            return false;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Deletion jobs sit under root/deletions/&lt;queue owner&gt;/&lt;marker&gt;.dat, one folder
    /// per queue owner.
    /// </summary>
    private string DeletionPath(string owner, string marker) => Path.Combine(root, "deletions", owner, marker + ".dat");

    // An absent file is an already committed local application, not provider revocation.
    private static async Task<GoogleCalendarDeleteJob?> ReadDeleteJobAsync(string path, CancellationToken ct)
    {
        try
        {
            // Files over 16000 bytes are ignored, as are files that fail to decrypt or parse; a
            // JSON null also yields null.
            if (!File.Exists(path) || new FileInfo(path).Length > 16000) return null;
            var protectedBytes = await File.ReadAllBytesAsync(path, ct);
            var plain = RalroRen.Web.Tools.LocalSecretProtection.Unprotect(protectedBytes);
            try { return JsonSerializer.Deserialize<GoogleCalendarDeleteJob>(plain); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception error) when (error is IOException or System.Security.Cryptography.CryptographicException or JsonException) { return null; }
    }

    /// <summary>
    /// Accepts 1 to 1024 characters without control characters and excludes dot segments, so an
    /// escaped id cannot climb the URL path.
    /// </summary>
    private static bool ValidDeleteSegment(string value) =>
        value.Length is > 0 and <= 1024 && value is not ("." or "..") && !value.Any(char.IsControl);
    /// <summary>
    /// Marked as a validation error, unlike the other errors here, so it reaches the user as a
    /// prompt to grant delete access.
    /// </summary>
    internal static
        Database.ApiException
        DeletionPermission() =>
        new(422, "google_calendar_delete_permission", "Otwórz Kalendarz Google i wybierz „Zezwól na usuwanie zdarzeń”, a potem ponów usuwanie zadania.")
        {
            IsValidation = true
        };

    /// <summary>
    /// Reads all non-cancelled event instances in a range from one calendar under a specific grant
    /// stamp. It returns them with the grant key so WithEventGrantAsync can later confirm nothing
    /// changed.
    /// </summary>
    internal async Task<GoogleCalendarEventBatch> ReadEventsAsync(
        string calendarId, DateTimeOffset from, DateTimeOffset until,
        Forms.FormSessionScope expected, string grantStamp, CancellationToken ct)
    {
        // Google calendar IDs can contain URL-sensitive sequences. Escape exactly one path segment and reject controls.
        if (calendarId.Length is < 1 or > 1024 || calendarId is "." or ".." || calendarId.Any(char.IsControl) ||
            from >= until || until - from > TimeSpan.FromDays(366 * 10))
            throw new Database.ApiException(422, "google_calendar_range", "Nieprawidłowy kalendarz lub zakres synchronizacji.");
        // The 45-second deadline covers the whole multi-page read. Waiting for the gate still uses
        // only the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        var token = deadline.Token;
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(token, expected);
            var stored = await ReadAsync(owner, token);
            // Three distinct failures: no connection, a connection without event consent, or a
            // different grant than the one the caller saw.
            if (stored?.RefreshToken is null) throw NotConnected();
            if (!stored.EventsAllowed) throw EventPermission();
            if (GrantKey(stored) != grantStamp) throw GrantChanged();
            var access = await AccessAsync(owner, stored, token);
            var retried = false;
            var events = new Dictionary<string, GoogleCalendarEvent>(StringComparer.Ordinal);
            var pages = new HashSet<string>(StringComparer.Ordinal);
            var endpoint = CalendarApi + "calendars/" + Uri.EscapeDataString(calendarId) + "/events";
            string? page = null;
            // Counts down the page budget. Running out without a final page means more than
            // PageLimit pages, reported as too many events.
            for (var remaining = PageLimit; remaining > 0; remaining--)
            {
                await RequireCurrentAsync(owner, token);
                var url = QueryHelpers.AddQueryString(endpoint, new Dictionary<string, string?>
                {
                    ["maxResults"] = "50", ["pageToken"] = page, ["singleEvents"] = "true",
                    ["showDeleted"] = "false",
                    ["timeMin"] = from.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    ["timeMax"] = until.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    ["fields"] = "nextPageToken,items(id,status,summary,description,location,colorId,visibility,start,end,updated)"
                });
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access.Token);
                using var response = await SendAsync(request, token);
                // A single 401 refreshes the access token once and retries the same page.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !retried)
                {
                    cached = null;
                    access = await AccessAsync(owner, stored, token);
                    retried = true;
                    // Compensates the loop decrement, so the retry keeps the page budget at 40.
                    remaining++;
                    continue;
                }
                if (!response.IsSuccessStatusCode) throw ProviderError("Google odmówił odczytu zdarzeń z wybranego kalendarza.");
                using var json = await ReadResponseAsync(response, token);
                if (json.RootElement.TryGetProperty("items", out var items))
                {
                    // An items field that is not an array means the page is malformed. A missing
                    // items field is accepted as an empty page.
                    if (items.ValueKind != JsonValueKind.Array) throw InvalidEvent();
                    foreach (var entry in items.EnumerateArray())
                    {
                        // Cancelled entries are dropped even though showDeleted is false, because
                        // instances of recurring events can still report that status.
                        if (Value(entry, "status") == "cancelled") continue;
                        var value = ReadEvent(entry, calendarId, TimeZoneInfo.Local);
                        // The same id seen twice keeps the entry with the newer or equal updated
                        // time, so the later page wins ties.
                        if (!events.TryGetValue(value.Id, out var existing) || value.Updated >= existing.Updated) events[value.Id] = value;
                        // Overflow is checked per entry, so 2000 distinct events pass and the
                        // 2001st aborts.
                        if (events.Count > EventLimit) throw EventLimitExceeded();
                    }
                }
                page = Value(json.RootElement, "nextPageToken");
                if (string.IsNullOrEmpty(page))
                {
                    await RequireCurrentAsync(owner, token);
                    return new(events.Values.ToArray(), GrantKey(stored));
                }
                // An overlong or repeated page token means the provider's paging is unreliable,
                // and the read fails rather than looping.
                if (page.Length > 4096 || !pages.Add(page)) throw InvalidEvent();
            }
            throw EventLimitExceeded();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal 45-second deadline lands here; caller cancellation propagates as
            // cancellation.
            throw ProviderError("Przekroczono limit czasu odczytu zdarzeń Google.");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Runs apply under the gate only while the grant that produced the batch is still stored, so
    /// events from a replaced connection are never applied.
    /// </summary>
    internal async Task<T> WithEventGrantAsync<T>(
        GoogleCalendarEventBatch batch, Forms.FormSessionScope expected,
        Func<CancellationToken, Task<T>> apply, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var owner = await CurrentAsync(ct, expected);
            var stored = await ReadAsync(owner, ct);
            if (stored?.RefreshToken is null || !stored.EventsAllowed || GrantKey(stored) != batch.GrantKey) throw GrantChanged();
            return await apply(ct);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Hex SHA-256 over client id and refresh token, separated by NUL. Any reconnect stores a new
    /// refresh token and therefore a new key.
    /// </summary>
    private static string GrantKey(Stored value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        Encoding.UTF8.GetBytes(value.ClientId + "\0" + value.RefreshToken)));
    private static Database.ApiException GrantChanged() => new(409, "google_calendar_grant_changed", "Zmieniono połączenie Google podczas odczytu. Uruchom synchronizację ponownie.");

    /// <summary>
    /// Converts one event JSON object into GoogleCalendarEvent, with local times in the given zone
    /// and Unix-second instants.
    /// </summary>
    internal static GoogleCalendarEvent ReadEvent(JsonElement entry, string calendarId, TimeZoneInfo zone)
    {
        var id = Value(entry, "id");
        if (id is not { Length: > 0 and <= 1024 } || id.Any(char.IsControl) || !entry.TryGetProperty("start", out var start) ||
            !entry.TryGetProperty("end", out var end) || !TryInstant(Value(entry, "updated"), out var updated)) throw InvalidEvent();
        // The start object decides all-day versus timed; EventTime then requires the end object to
        // be of the same kind.
        var allDay = Value(start, "date") is not null;
        var (localStart, instantStart) = EventTime(start, allDay, zone);
        var (localEnd, instantEnd) = EventTime(end, allDay, zone);
        // Zero-length and reversed events are rejected as malformed.
        if (instantStart >= instantEnd) throw InvalidEvent();
        // Missing text fields become empty strings, while color and visibility stay null when
        // absent.
        return new(id, calendarId, Value(entry, "summary") ?? "", Value(entry, "description") ?? "", Value(entry, "location") ?? "",
            Value(entry, "colorId"), Value(entry, "visibility"), localStart, localEnd,
            instantStart.ToUnixTimeSeconds(), instantEnd.ToUnixTimeSeconds(), allDay, updated);
    }

    /// <summary>
    /// Returns local wall time and absolute instant. Timed values convert their instant into the
    /// zone; all-day dates become local midnight with the zone offset of that day.
    /// </summary>
    private static (DateTime Local, DateTimeOffset Instant) EventTime(JsonElement value, bool allDay, TimeZoneInfo zone)
    {
        // A timed value must carry dateTime and no date, so an object mixing both forms is
        // rejected.
        if (!allDay && Value(value, "date") is null && TryInstant(Value(value, "dateTime"), out var instant))
            return (TimeZoneInfo.ConvertTime(instant, zone).DateTime, instant);
        if (allDay && Value(value, "dateTime") is null && DateOnly.TryParseExact(Value(value, "date"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day))
        {
            var local = day.ToDateTime(TimeOnly.MinValue);
            // The offset is taken for that specific day, so daylight-saving changes are reflected
            // in the instant.
            return (local, new DateTimeOffset(local, zone.GetUtcOffset(local)));
        }
        // Any mismatch or unparsable value ends parsing with the provider error.
        throw InvalidEvent();
    }

    /// <summary>
    /// Accepts only full timestamps with an explicit zone, rejecting date-only strings and local
    /// times without an offset.
    /// </summary>
    private static bool TryInstant(string? value, out DateTimeOffset instant)
    {
        instant = default;
        // Needs at least 20 characters, a 'T' at index 10 and either a trailing Z or a sign six
        // from the end. For example, the form YYYY-MM-DDThh:mm:ssZ is exactly 20 characters.
        return value is { Length: >= 20 } && value[10] == 'T' &&
               (value.EndsWith('Z') || value[^6] is '+' or '-') && DateTimeOffset.TryParse(value,
                   System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out instant);
    }

    /// <summary>
    /// Shared by ReadEvent, EventTime and paging checks, so one malformed item fails the whole
    /// read.
    /// </summary>
    private static Database.ApiException InvalidEvent() => new(502, "google_calendar_provider", "Google zwrócił nieprawidłowe zdarzenie lub nieprawidłową stronę wyników.");
    private static Database.ApiException EventLimitExceeded() => new(422, "google_calendar_event_limit", "Odczyt przekracza limit zdarzeń. Wybierz krótszy zakres.");
    internal static Database.ApiException EventPermission() => new(403, "google_calendar_events_permission", "Połącz Kalendarz Google ponownie i zezwól na odczyt zdarzeń.");

    /// <summary>
    /// Hex SHA-256 of owner key and Google subject; it identifies which account's contacts a local
    /// record belongs to.
    /// </summary>
    private static string ContactsAccount(Owner owner, string subject) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        Encoding.UTF8.GetBytes(owner.Key + "\0" + subject)));

    // OpenID Connect userinfo returns the stable subject of the consenting Google account.
    private async Task<string> ReadContactsSubjectAsync(string accessToken, string[]? scopes, CancellationToken ct)
    {
        // When scopes are reported, both the contacts scope and openid must be present, because
        // the subject below requires an ID scope.
        if (scopes is not null &&
            (!scopes.Contains("https://www.googleapis.com/auth/contacts", StringComparer.Ordinal) ||
             !scopes.Contains("openid", StringComparer.Ordinal))) throw ProviderError("Google nie przyznał dostępu do kontaktów i identyfikatora konta.");
        // The userinfo endpoint can be overridden in configuration; the bearer token is the one
        // just issued by the exchange.
        using var request = new HttpRequestMessage(HttpMethod.Get, configuration["GoogleUserInfoEndpoint"] ?? "https://openidconnect.googleapis.com/v1/userinfo");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await SendAsync(request, ct);
        // Only status 200 is accepted, so redirects and other 2xx codes also fail.
        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw ProviderError("Google nie potwierdził konta Kontaktów.");
        using var document = await ReadResponseAsync(response, ct);
        // The subject must be 1 to 255 printable ASCII characters from '!' to '~', so spaces are
        // excluded as well.
        var subject = Value(document.RootElement, "sub");
        // OIDC subject identifiers are opaque printable values; a bounded control-free string is sufficient local authority data.
        if (subject is not { Length: > 0 and <= 255 } || subject.Any(character => character < '!' || character > '~'))
            throw ProviderError("Google zwrócił nieprawidłowy identyfikator konta.");
        return subject;
    }

    /// <summary>
    /// Runs one contacts operation with a current access token under the gate. The grant stamp, and
    /// optionally the account key, must match what the caller saw.
    /// </summary>
    internal async Task<T> UseContactsAsync<T>(
        Forms.FormSessionScope scope, string stamp,
        Func<GooglePeopleClient, string, string, CancellationToken, Task<T>> operation,
        bool retryUnauthorizedRead, string? requiredAccount, CancellationToken ct)
    {
        // A calendar instance has no contacts subject or scope, so using it here is a programming
        // error.
        if (!contacts) throw new InvalidOperationException("A calendar grant cannot access Google Contacts.");
        await gate.WaitAsync(ct);
        try
        {
            // Validates stamp and account and returns the derived account key, which is passed to
            // the operation.
            var (owner, stored, key) = await RequireContactsGrantAsync(scope, stamp, requiredAccount, ct);
            // Each provider call shares this session's close cancellation.
            using var session = CancellationTokenSource.CreateLinkedTokenSource(ct, database.SourceContinuationCancellation);
            // The linked token also cancels when the database session's continuation cancellation
            // fires, ending provider calls when that session closes.
            var token = session.Token;
            try
            {
                await RequireCurrentAsync(owner, token);
                var access = await AccessAsync(owner, stored, token);
                var people = new GooglePeopleClient(client, configuration["GooglePeopleEndpoint"] ?? GooglePeopleClient.Endpoint);
                T result;
                // The operation gets a People client on the shared HTTP client, the bearer token
                // and the account key.
                try { result = await operation(people, access.Token, key, token); }
                catch (Database.ApiException error) when (retryUnauthorizedRead && error.Code == "google_people_grant" && error.StatusCode == 401)
                {
                    // A server-side revoked access token is stale even inside its local cache window.
                    await RequireCurrentAsync(owner, token);
                    // When allowed, a 401 from the People client drops the cache and retries once
                    // with a freshly issued token; a second failure propagates.
                    cached = null;
                    access = await AccessAsync(owner, stored, token);
                    result = await operation(people, access.Token, key, token);
                }
                // The result is discarded if the session changed during the operation.
                await RequireCurrentAsync(owner, token);
                return result;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && token.IsCancellationRequested)
            {
                // Cancellation caused by the session token rather than the caller is reported as a
                // session change.
                throw SessionChanged();
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Runs an operation under the gate without any token, once the contacts grant and account
    /// match; used for local work that must not race a reconnect.
    /// </summary>
    internal async Task<T> WithContactsGrantAsync<T>(
        string accountKey, Forms.FormSessionScope scope, string stamp,
        Func<CancellationToken, Task<T>> operation, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            await RequireContactsGrantAsync(scope, stamp, accountKey, ct);
            return await operation(ct);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Shared check for contacts use: connected with a known subject, unchanged consent stamp, and
    /// optionally the same Google account.
    /// </summary>
    private async Task<(Owner Owner, Stored Stored, string AccountKey)> RequireContactsGrantAsync(
        Forms.FormSessionScope scope, string stamp, string? requiredAccount, CancellationToken ct)
    {
        var owner = await CurrentAsync(ct, scope);
        var stored = await ReadAsync(owner, ct);
        // A missing or empty subject counts as disconnected, because the account key cannot be
        // derived without it.
        if (!contacts || stored?.RefreshToken is null || stored.Subject is not { Length: > 0 }) throw NotConnected();
        // The stamp covers both grant and subject, so either a new token or a different account
        // fails here.
        if (ConsentStamp(stored) != stamp) throw new Database.ApiException(409, Code("grant_changed"), "Zgoda Kontaktów Google zmieniła się. Otwórz synchronizację ponownie.");
        var accountKey = ContactsAccount(owner, stored.Subject);
        // Protects records linked to one Google account from being written through another
        // account's grant.
        if (requiredAccount is not null && requiredAccount != accountKey) throw new Database.ApiException(409, Code("account_changed"), "Kontakt pochodzi z innego konta Google.");
        return (owner, stored, accountKey);
    }
    /// <summary>
    /// Key identifies the grant file and cache; Epoch ties in-memory state to one application
    /// session.
    /// </summary>
    private sealed record Owner(string Key, string Epoch);
    /// <summary>
    /// Persisted form of a grant. Property names form the stored JSON, so renaming one breaks
    /// reading existing files.
    /// </summary>
    private sealed record Stored(
        string ClientId, string ClientSecret, string? RefreshToken, bool EventsAllowed = false,
        bool DeleteAllowed = false, string? Subject = null);
    /// <summary>
    /// One in-flight OAuth attempt: state and PKCE verifier, exact redirect, expiry, requested
    /// permissions and optional list-login token.
    /// </summary>
    private sealed record Attempt(
        Owner Owner, string State, string Verifier, string Redirect, DateTimeOffset Expires,
        bool Events, bool Delete, string? ListLogin);
    /// <summary>
    /// Cached bearer token keyed by owner hash only, so it can survive an epoch change for the same
    /// owner.
    /// </summary>
    private sealed record Access(string Owner, string Token, DateTimeOffset Expires);
}
