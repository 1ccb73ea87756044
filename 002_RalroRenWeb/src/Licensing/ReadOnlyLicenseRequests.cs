/*
 * Decides whether a request may run under a read-only license. All GET and HEAD requests are
 * allowed. Several API path prefixes are allowed wholesale. navigation-open is allowed only for a
 * nonzero record id. Everything else must match one of an explicit set of route templates, and any
 * request that matches none is denied.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace RalroRen.Web.Licensing;

internal static class ReadOnlyLicenseRequests
{
    [SuppressMessage("Style", "IDE0072:Add missing cases",
        Justification = "A denial switch must default to denial; the remaining routes fall through to return false below.")]
    internal static bool Allows(HttpContext context)
    {
        // Read requests are allowed before any path check.
        if (HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method))
        {
            return true;
        }

        var path = context.Request.Path;
        // StartsWithSegments matches whole segments, so "/api/license/x" passes but
        // "/api/licenses" does not. Every method on these subtrees is allowed.
        if (path.StartsWithSegments("/api/license") || path.StartsWithSegments("/api/programs") ||
            path.StartsWithSegments("/api/profiles") || path.StartsWithSegments("/api/errors") ||
            path.StartsWithSegments("/api/desktop/app-updates") || path.StartsWithSegments("/api/desktop/help") ||
            path.StartsWithSegments("/api/help") || path.StartsWithSegments("/api/settings/local") ||
            path.StartsWithSegments("/api/interface/preferences"))
        {
            return true;
        }

        // Compares the endpoint's route template text, not the concrete URL. With no matched
        // endpoint the route is null and the request falls through to false.
        var route = (context.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText;
        if (route == "/api/forms/{module}/{key}/records/{id}/navigation-open")
        {
            var id = context.Request.RouteValues["id"] as string;
            // Denied when the id route value is missing or is exactly "0"; any other id is
            // allowed.
            return id is not null && id != "0";
        }

        // Matching is exact string equality on templates, including constraints such as {id:guid}.
        // Renaming a route or changing its constraint therefore silently denies it.
        return route is
            "/api/logout" or
            "/api/login" or
            "/api/connect" or
            "/api/disconnect" or
            "/api/source-threads/{id}/cancel" or
            "/api/forms/{module}/{key}/options" or
            "/api/forms/field-html" or
            "/api/settings/menu-panel/order" or
            "/api/databases/test" or
            "/api/local-mail/{id:guid}/preview" or
            "/api/local-mail/{id:guid}/release" or
            "/api/local-mail/html" or
            "/api/local-mail/accounts/{id:guid}/test" or
            "/api/local-mail/accounts/{id:guid}/test-settings" or
            "/api/assistant/preferences" or
            "/api/desktop/shutdown" or
            "/api/desktop/database" or
            "/api/desktop/database-windows" or
            "/api/settings/workspace" or
            "/api/desktop/windows/close" or
            "/api/desktop/database/databases" or
            "/api/desktop/database/connect" or
            "/api/desktop/close" or
            "/api/desktop/print" or
            "/api/desktop/print-close" or
            "/api/desktop/service/browse-sqlite" or
            "/api/databases/browse" or
            "/api/navigation/{module}/{menu}/{item}/query" or
            "/api/navigation/{module}/{menu}/{item}/print" or
            "/api/navigation/{module}/{menu}/{item}/action" or
            "/api/navigation/{module}/{menu}/{item}/prepare" or
            "/api/navigation/{module}/{menu}/{item}/context" or
            "/api/forms/{module}/{key}/list/print" or
            "/api/print/invoices/{id}" or
            "/api/forms/{module}/{key}/records/{id}/print" or
            "/api/forms/{module}/{key}/children/{id}/open" or
            "/api/forms/{module}/{key}/children/{id}/summary" or
            "/api/forms/{module}/{key}/children/{id}/context" or
            "/api/forms/{module}/{key}/children/{id}/query" or
            "/api/forms/{module}/{key}/children/{id}/map" or
            "/api/forms/source-open" or
            "/api/forms/{module}/{key}/records/{id}/events" or
            "/api/forms/{module}/{key}/records/{id}/source-file" or
            "/api/forms/{module}/{key}/records/{id}/session/keepalive" or
            "/api/forms/{module}/{key}/records/{id}/session/{sessionId}" or
            "/api/statistics/{module}/{menu}" or
            "/api/tools/interest" or
            "/api/tools/cashier";
    }
}
