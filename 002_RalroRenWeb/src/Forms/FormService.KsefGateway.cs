/*
 * Tests a KSeF gateway for a saved source form by running the form's own DBConnect script against
 * a cloned session context and capturing the connection request it prepares. Preparation runs
 * inside a single database query callback. It checks the form scope, runs the script, and may
 * build an HTTP call to the gateway's checkserver endpoint. After the callback returns, the SQL
 * probe and the API probe start together and are then awaited. Their outcomes become a toast, plus
 * an info message in one case. The status snapshot is then re-checked against the lease scope
 * before the status caption and colour are written into the lease context and committed.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Bramka KSeF jest źródłową bazą sesyjną: reguła testu wymaga najpierw Pascal DBConnect,
// a dopiero z jego faktycznego żądania połączenia wykonuje wspólną bazę i API bramki.
public sealed partial class FormService
{
    // Test przechodzi dokładnie tą samą ścieżkę sesji Pascal DBConnect co start formularza.

    private async Task<FormEventResult> TestSourceKsefGatewayAsync(
        FormSessions.Lease lease,
        FormLifecycleEvent plan,
        LicenseStatus license,
        CancellationToken ct)
    {
        var scope = lease.Scope;
        // A record without a valid physical id is rejected as a 422 user notice before any
        // database work starts.
        if (!SourceListRow.ValidPhysical(scope.RecordId))
        {
            throw new ApiException(
                422,
                "ksef_gateway_unsaved",
                "Zapisz konfigurację bramki KSeF przed uruchomieniem testu połączenia.")
            {
                IsUserNotice = true
            };
        }

        var preparation = await _database.QueryAsync(async (c, tx, info, token) =>
        {
            var form = lease.Plan.Form;
            await _database.RequireFormScopeAsync(c, tx, info, scope.Module, scope.FormKey, scope.RecordId, scope, token);
            await RequireSourceViewContextAsync(lease.Context, form, c, tx, info, token);
            // The plan must carry exactly one script, and that script's DBConnect hook must come
            // from the functions_connect unit. Any other shape fails with 422 before anything
            // runs.
            if (plan.Scripts is not [var script]
                || !script.Script.HookSignatures.TryGetValue("DBConnect", out var hook)
                || !hook.UnitName.Equals("functions_connect", StringComparison.OrdinalIgnoreCase))
                throw new ApiException(
                    422,
                    "ksef_gateway_test_source",
                    "Brakuje źródłowej funkcji połączenia z bramką KSeF.");

            // Kopia źródłowego kontekstu. DBConnect dostaje zwykły PascalDatabaseHost, ale rozpoznaje
            // przechwycony request bez żadnego połączenia referencyjnego. Test HTTP wykonuje
            // dopiero w następnym awaicie, bez trzymania otwartego połączenia MySQL/Firebird.
            var testContext = FormSessions.Clone(lease.Context);
            // Binds the cloned context to this callback's connection and transaction, so both
            // DBConnect and the later NativeDatabase query run inside it.
            AttachNativeHost(
                lease.Plan,
                testContext,
                c,
                tx,
                info,
                scope.RecordId,
                token,
                license,
                null,
                null);
            DbConnectionRequest? request = null;
            string? configurationIssue = null;
            // The callback stores whatever request DBConnect prepares. The finally block clears
            // it, so no later call on the clone can overwrite the captured request.
            testContext.KsefGatewayTestPrepared = value => request = value;
            var runs = new List<HookRun>();
            try
            {
                await FormLifecyclePlan.RunAsync([script], "DBConnect", testContext, runs, [scope.RecordId]);
            }
            catch (ApiException postFailure)
            {
                // Transport failures abort the whole test. Any other ApiException from the script
                // is kept as text and reported as the SQL-side result.
                if (DatabaseTransportFailure.Is(postFailure))
                    throw;

                configurationIssue = postFailure.Message;
            }
            finally
            {
                testContext.KsefGatewayTestPrepared = null;
            }

            var host = NativeDatabase(testContext);

            SourceHttpClient.Call? apiCall = null;
            string? apiIssue = null;
            // The API check is set up only when DBConnect captured a request and the dk_extdb row
            // whose id equals the record id has a non-blank klucz.
            if (request is not null)
            {
                var profile = host.QueryParameters(
                    "SELECT klucz FROM dk_extdb WHERE id=@profile",
                    1,
                    0,
                    [("@profile", scope.RecordId)]);
                if (!profile.End && !string.IsNullOrWhiteSpace(profile.Named("klucz")))
                {
                    var parser = script.Script.ForHooks(["getParamFromBase"]);
                    var key = profile.Named("klucz");
                    // getParamFromBase is called twice with the same key, once for the cloud URL
                    // and once for the REST API token. A blank value for either becomes an
                    // apiIssue instead of a call.
                    var url = (await parser.ExecuteAsync("getParamFromBase", testContext, [key, "cloud_url"])).Result;
                    var apiToken = (await parser.ExecuteAsync("getParamFromBase", testContext, [key, "rest_api_token"])).Result;
                    if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(apiToken))
                        apiIssue = "Klucz bramki KSeF nie zawiera adresu lub tokena API.";
                    else
                    {
                        // The token goes in as a single name=value entry of a Pascal string list.
                        // The URL loses any trailing slash, so a base ending in '/' still yields a
                        // single '/' before api/tools/checkserver.
                        var headers = new PascalStringList();
                        headers.InvokeMember("Add", ["X-mCloudToken=" + apiToken]);
                        try
                        {
                            // Building the call can throw a validation ApiException; its message
                            // is recorded as the API result rather than aborting the test.
                            apiCall = SourceHttpClient.Arguments(
                                "GetURLContent",
                                [url.TrimEnd('/') + "/api/tools/checkserver", "", headers]);
                        }
                        catch (ApiException validation)
                        {
                            apiIssue = validation.Message;
                        }
                    }
                }
            }

            return (request, configurationIssue, apiCall, apiIssue, host.Http, testContext.Messages, runs);
        }, ct);
        // Both probes start before either is awaited, so the SQL connection attempt and the HTTP
        // request overlap.
        Task<ApiException?> sqlProbe = preparation.request is { } gateway
            ? ProbeKsefDatabaseAsync(gateway, ct)
            : Task.FromResult<ApiException?>(null);
        Task<string?> apiProbe = preparation.apiCall is { } call
            ? ProbeKsefApiAsync(preparation.Http, call, ct)
            : Task.FromResult<string?>(preparation.apiIssue);
        var sqlIssue = await sqlProbe;
        var api = await apiProbe;
        // A script-side configuration error takes precedence over the probe's error.
        var sql = preparation.configurationIssue ?? sqlIssue?.Message;
        var sqlSuccess = preparation.request is not null && sql is null;
        // The API decides the result whenever a call was built or an API issue was recorded.
        // Example: with a call whose reply is ok, api is null, so the result is green even if SQL
        // failed. With no request at all, both API values are null and sql is null, so the red
        // missing-data text is chosen.
        var apiConfigured = preparation.apiCall is not null || api is not null;
        var warning = apiConfigured
            ? api is null ? "API bramki KSeF odpowiada poprawnie." : "Test API bramki KSeF. " + api
            : sql is not null ? "Test KSeF. Nie udało się połączyć z bazą bramki. " + sql
            : sqlSuccess ? "Połączenie z bazą bramki KSeF działa."
            : "Test KSeF. Brak danych do połączenia z bazą bramki. Sprawdź aktywny profil i zapisany klucz.";
        var success = apiConfigured ? api is null : sqlSuccess;
        preparation.Messages.Add(new PascalMessage("toast", warning, Color: success ? "green" : "red", DurationMs: 12000));
        // When the API decided the outcome but SQL failed, the SQL failure is still reported
        // separately. The database_tls_unavailable error code gets its own explanation.
        if (apiConfigured && sql is not null)
        {
            var gatewayInfo = sqlIssue?.Code == "database_tls_unavailable"
                ? "Bezpośrednie połączenie SQL z bramką jest niedostępne w trybie szyfrowanym. Serwer SQL nie obsługuje TLS."
                : "Osobny test połączenia SQL z bramką. " + sql;
            preparation.Messages.Add(new PascalMessage("info", gatewayInfo));
        }

        // The snapshot is re-read after the awaits. If the session, the connection or the derived
        // scope changed, the test ends with 409 and nothing is committed to the lease.
        var latest = await _database.GetStatusSnapshotAsync(ct);
        if (latest.ApplicationSession is null || latest.Connection is null
            || FormSessionScope.From(latest, scope.Module, scope.FormKey, scope.RecordId) != scope)
        {
            throw new ApiException(
                409,
                "form_session_scope",
                "Połączenie lub użytkownik zmienił się w trakcie testu KSeF.")
            {
                IsUserNotice = true
            };
        }
        // Only the status caption and font colour are written into the lease context. The clone
        // contributes its messages and hook runs, not its host values.
        var latestContext = lease.Context;
        latestContext.HostValues["field:status:Caption"] =
            success ? "Aktywny · Połączono z bramką KSeF" : "Aktywny · Błąd połączenia z KSeF";
        new PascalControlFont(latestContext, "status", "clBlack")
            .SetMember("Color", PascalNativeColors.StrToColor(success ? "#008000" : "#b42318"));
        lease.Commit(latestContext);
        return new FormEventResult(
            lease.Id,
            new Dictionary<string, string>(),
            preparation.Messages.ToArray(),
            preparation.runs,
            lease.Plan.Buttons(latestContext))
        {
            Version = lease.Version,
            RecordId = scope.RecordId,
            HostEffects = FormHostEffects.Project(latestContext)
        };
    }

    private static async Task<ApiException?> ProbeKsefDatabaseAsync(
        DbConnectionRequest gateway,
        CancellationToken ct)
    {
        // Success means only that the read source opened; it is disposed at once. ApiExceptions
        // are returned as they are, transport failures are translated for the captured protocol,
        // and any other exception propagates.
        try
        {
            // Bezpośrednia sesja SQL wyjątkowo używa protokołu przechwyconego żądania połączenia.
            await using var source = await RelationalReadSource.OpenMySqlReadAsync(
                gateway,
                gateway.Protocol,
                ct);
            return null;
        }
        catch (ApiException error)
        {
            return error;
        }
        catch (Exception error) when (DatabaseTransportFailure.Is(error))
        {
            return DatabaseConnectionErrors.Translate(error, gateway.Protocol);
        }
    }

    private static async Task<string?> ProbeKsefApiAsync(
        SourceHttpClient client,
        SourceHttpClient.Call call,
        CancellationToken ct)
    {
        try
        {
            // A warning on the reply wins. Otherwise the body counts as ready only if it contains
            // "ok" with its quotes, compared case-insensitively.
            var reply = await client.Send(call, ct);
            return reply.Warning
                ?? (reply.Text.Contains("\"ok\"", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : "API bramki KSeF nie potwierdziło gotowości.");
        }
        catch (ApiException apiException)
        {
            return apiException.Message;
        }
    }
}
