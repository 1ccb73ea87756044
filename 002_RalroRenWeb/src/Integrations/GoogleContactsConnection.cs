/*
 * Wraps a GoogleCalendarConnection built with contacts: true, so consent status, credentials,
 * sign-in and logout are delegated to it and contact reads, fetches and updates run through its
 * UseContactsAsync under the caller's form scope and grant stamp. The endpoint class exposes
 * status, credentials, authorize and logout under one API group, plus a separate callback route
 * that screens the request before finishing the consent.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Net.Http.Headers;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Integrations;

/// <summary>Use-case layer over the shared loopback consent; contact scope, grant-stamped content.</summary>
public sealed class GoogleContactsConnection : IDisposable
{
    internal const string CallbackPath = "/oauth/google-contacts/callback";
    internal const string ContactScope = "https://www.googleapis.com/auth/contacts";
    internal const string RequestedScopes = "openid " + ContactScope;

    /// <summary>
    /// Every operation is delegated to this object, and Dispose disposes it, so this class owns it.
    /// </summary>
    private readonly GoogleCalendarConnection consent;

    /// <summary>
    /// The public constructor creates its own client through CreateHttpClient; the internal one
    /// lets a client be supplied instead.
    /// </summary>
    public GoogleContactsConnection(IConfiguration configuration, DatabaseSession database)
        : this(configuration, database, GoogleCalendarConnection.CreateHttpClient()) { }

    internal GoogleContactsConnection(IConfiguration configuration, DatabaseSession database,
        HttpClient client) =>
        consent = new GoogleCalendarConnection(configuration, database, client, contacts: true);

    internal async Task<GoogleContactsStatus> StatusAsync(CancellationToken ct,
        FormSessionScope? expected = null)
    {
        var status = await consent.StatusAsync(ct, expected);
        // Copies the shared status and adds the connection stamp and contacts account key, which
        // the status record keeps out of JSON.
        return new GoogleContactsStatus(status.ClientId, status.Connected, status.Pending, status.Message)
        {
            GrantStamp = status.ConnectionStamp,
            AccountKey = status.ContactsAccountKey,
        };
    }

    internal Task ConfigureAsync(GoogleCalendarCredentials credentials, CancellationToken ct) =>
        consent.ConfigureAsync(credentials, ct);

    internal Task<string> BeginAsync(int port, FormSessionScope scope, CancellationToken ct) =>
        consent.BeginAsync(port, ct, expected: scope);

    internal Task<bool> CompleteAsync(string state, string code, bool denied, int port, CancellationToken ct) =>
        consent.CompleteAsync(state, code, denied, port, ct);

    internal Task LogoutAsync(CancellationToken ct) => consent.LogoutAsync(ct);

    internal Task<GoogleContactsRead> ReadAsync(GoogleContactsCursor? cursor,
        FormSessionScope scope, string grantStamp, CancellationToken ct) =>
        consent.UseContactsAsync(scope, grantStamp, async (people, access, key, token) =>
        {
            // The stored sync token is reused only when the cursor's account key equals the key of
            // the current grant; a missing cursor or a different account passes null instead.
            var batch = await people.ReadAsync(access,
                cursor?.AccountKey == key ? cursor.SyncToken : null, token);
            return new GoogleContactsRead(batch, key);
        }, true, requiredAccount: null, ct: ct);

    /// <summary>
    /// Unlike ReadAsync, update and get pass the caller's account key as requiredAccount, while
    /// ReadAsync passes null.
    /// </summary>
    internal Task<GooglePerson> UpdateAsync(string accountKey, GooglePerson contact,
        IReadOnlyDictionary<string, JsonArray> mergedFields,
        FormSessionScope scope, string grantStamp, CancellationToken ct) =>
        consent.UseContactsAsync(scope, grantStamp,
            (people, access, _, token) => people.UpdateAsync(access, contact, mergedFields, token),
            false, requiredAccount: accountKey, ct: ct);

    internal Task<GooglePerson> GetAsync(string accountKey, string resourceName,
        FormSessionScope scope, string grantStamp, CancellationToken ct) =>
        consent.UseContactsAsync(scope, grantStamp,
            (people, access, _, token) => people.GetAsync(access, resourceName, token),
            true, requiredAccount: accountKey, ct: ct);

    internal Task<T> WithCurrentGrantAsync<T>(string accountKey, FormSessionScope scope,
        string stamp, Func<CancellationToken, Task<T>> operation, CancellationToken ct) =>
        consent.WithContactsGrantAsync(accountKey, scope, stamp, operation, ct);

    public void Dispose() => consent.Dispose();
}

internal static class GoogleContactsEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The callback route is mapped on the app itself, outside this group, at CallbackPath.
        var group = app.MapGroup("/api/local-google-contacts");
        group.MapGet("/status", (GoogleContactsConnection contacts, CancellationToken ct) =>
            contacts.StatusAsync(ct));
        group.MapPost("/credentials", async (GoogleCalendarCredentials input,
            GoogleContactsConnection contacts, CancellationToken ct) =>
        {
            await contacts.ConfigureAsync(input, ct);
            return Results.NoContent();
        });
        group.MapPost("/authorize", async (HttpContext http, GoogleContactsConnection contacts,
            DatabaseSession database, SourceBrowserStore browsers, CancellationToken ct) =>
        {
            // The scope comes from the current database status plus fixed identifiers, and the
            // same scope goes to BeginAsync and to the browser entry.
            var scope = FormSessionScope.From(await database.GetStatusAsync(ct),
                "00_system", "google-contacts", "0");
            // The local port of this request is passed on, and the callback also passes its own
            // local port to CompleteAsync.
            var url = await contacts.BeginAsync(http.Connection.LocalPort, scope, ct);
            return browsers.AddExternal(url, scope) with { Caption = "Połącz Kontakty Google" };
        });
        group.MapPost("/logout", async (GoogleContactsConnection contacts, CancellationToken ct) =>
        {
            await contacts.LogoutAsync(ct);
            return Results.NoContent();
        });
        app.MapGet(GoogleContactsConnection.CallbackPath, async (HttpContext http, GoogleContactsConnection contacts,
            CancellationToken ct) =>
        {
            // no-store and no-referrer keep the callback URL, which carries the authorization
            // code, out of caches and Referer headers.
            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers["Referrer-Policy"] = "no-referrer";
            var q = http.Request.Query;
            if (http.Request.Host.Host != "127.0.0.1"
                || http.Connection.RemoteIpAddress is not { } remote
                || !System.Net.IPAddress.IsLoopback(remote)
                || q["state"].Count != 1 || q["code"].Count > 1 || q["error"].Count > 1)
            {
                return Results.Text("Nieprawidłowy powrót z Google.", statusCode: StatusCodes.Status400BadRequest);
            }
            // Denial is signalled only by the presence of an error parameter, and an absent code
            // reaches CompleteAsync as an empty string.
            var success = await contacts.CompleteAsync(q["state"].ToString(), q["code"].ToString(),
                q.ContainsKey("error"), http.Connection.LocalPort, ct);
            // Success gives 200 with a message to return to the program; failure gives 400 and
            // asks the user to sign in again.
            return Results.Text(success
                    ? "Połączono Kontakty Google. Możesz wrócić do programu."
                    : "Nie połączono Kontaktów Google. Wróć do programu i rozpocznij logowanie ponownie.",
                statusCode: success ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
        });
    }
}
