using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Integrations;

/// <summary>
/// The calendar connection's routes, in the same form as the contacts routes beside it: status,
/// credentials, consent in the browser, the calendar list, logout and Google's return page.
/// </summary>
internal static class GoogleCalendarEndpoints
{
    internal static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/local-google-calendar");
        group.MapGet("/status", (GoogleCalendarConnection calendar, CancellationToken ct) =>
            calendar.StatusAsync(ct));
        group.MapPost("/credentials", async (GoogleCalendarCredentials input,
            GoogleCalendarConnection calendar, CancellationToken ct) =>
        {
            await calendar.ConfigureAsync(input, ct);
            return Results.NoContent();
        });
        group.MapPost("/authorize", async (HttpContext http, GoogleCalendarConnection calendar,
            DatabaseSession database, SourceBrowserStore browsers, Navigation.NavigationListActionService lists,
            string? listLoginToken, CancellationToken ct) =>
        {
            // The consent belongs to the browser window that the scope names, as for contacts.
            var scope = FormSessionScope.From(await database.GetStatusAsync(ct),
                "00_system", "google-calendar", "0");
            // A login that a list option asked for (its input token) also grants the events; the
            // connect toggle's login expects no connection yet.
            var toggle = listLoginToken is not null && await lists.RequireGoogleListLoginAsync(listLoginToken, ct);
            var url = await calendar.BeginAsync(http.Connection.LocalPort, ct, events: listLoginToken is not null,
                listLoginToken: listLoginToken, expectDisconnected: toggle, expected: scope);
            return browsers.AddExternal(url, scope) with { Caption = "Połącz Kalendarz Google" };
        });
        group.MapGet("/calendars", (GoogleCalendarConnection calendar, CancellationToken ct) =>
            calendar.ListAsync(ct));
        group.MapPost("/logout", async (GoogleCalendarConnection calendar, CancellationToken ct) =>
        {
            await calendar.LogoutAsync(ct);
            return Results.NoContent();
        });
        app.MapGet(GoogleCalendarConnection.CallbackPath, async (HttpContext http, GoogleCalendarConnection calendar,
            CancellationToken ct) =>
        {
            // The return URL carries the authorization code: no cache, no referrer.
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
            var success = await calendar.CompleteAsync(q["state"].ToString(), q["code"].ToString(),
                q.ContainsKey("error"), http.Connection.LocalPort, ct);
            return Results.Text(success
                    ? "Połączono Kalendarz Google. Możesz wrócić do programu."
                    : "Nie połączono Kalendarza Google. Wróć do programu i rozpocznij logowanie ponownie.",
                statusCode: success ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
        });
    }
}
