/*
 * Registers the workspace HTTP API as minimal-API routes on the application. Each handler is thin:
 * it binds route segments, query-string values or a JSON body record together with injected
 * services, then forwards to FormService, DatabaseSession, ImapWorkspace or InvoiceChildService
 * and returns that result. Reads are GETs whose scope comes from the query string; actions are
 * POSTs whose scope, where needed, travels inside the body record. Every POST handler that calls
 * DatabaseSession also hands it IConfiguration, and the notification-read and note-removal
 * handlers add the PascalRuntime and the catalog's merged root. Nothing is kept between requests
 * here; each call gets its services per request through dependency injection.
 */
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using Microsoft.AspNetCore.Routing;

namespace RalroRen.Web.Tools;
#pragma warning disable CS9113

/// <summary>The workspace (protected) user's own endpoints. The scope is
/// passed as a query or body value, never as part of a route.</summary>
public static class WorkspaceEndpoints
{
    /// <summary>
    /// Must be called once during startup, before the app runs, so that every route below exists;
    /// calling it twice would register duplicate endpoints. Simple-typed parameters not in the
    /// route bind from the query string, so a missing non-nullable value such as scope makes the
    /// framework answer 400 before the handler runs.
    /// </summary>
    public static void MapWorkspaceEndpoints(this WebApplication app)
    {
        //!? global-search window: open, query, open a result, close.
        RouteGroupBuilder sw = app.MapGroup("/api/workspace/global-search");
        // The global-search window goes through FormService, not DatabaseSession, and its result
        // is returned as produced. Its lifecycle is open, query, result, close.
        sw.MapPost("/open", (FormService forms, CancellationToken ct) =>
            forms.OpenGlobalSearchAsync(ct));
        sw.MapPost("/query", (GlobalSearchRequest request, FormService forms, CancellationToken ct) =>
            forms.SearchGlobalAsync(request, ct));
        sw.MapPost("/result", (GlobalSearchResultRequest request, FormService forms,
                               CancellationToken ct) =>
            forms.OpenGlobalSearchResultAsync(request, ct));
        // Close has no payload to return, so after awaiting the service it answers 204 No Content
        // instead of passing on a result.
        sw.MapPost("/close", async (GlobalSearchWindow request, FormService forms, CancellationToken ct) =>
        {
            await forms.CloseGlobalSearchAsync(request, ct);
            return Results.NoContent();
        });

        //!? Message compose picker: recipient candidates for one scope,
        //!? optionally narrowed by a search text.
        app.MapGet("/api/workspace/messages/compose",
            async (string scope, string recipient, string? search, DatabaseSession database, CancellationToken ct) =>
            {
                // The recipient is required and the search text is optional; a null search is
                // forwarded unchanged for the session to interpret.
                WorkspaceComposeTargets targets = await database.WorkspaceMessageComposeAsync(scope, recipient, search, ct);
                // Results.Json writes the compose targets with the default JSON serializer
                // settings.
                return Results.Json(targets);
            });

        //!? Capability probe: the features available to the login.
        app.MapGet("/api/workspace/features",
            (DatabaseSession db, CancellationToken ct) => db.WorkspaceFeaturesAsync(ct));

        //!? the notification list per scope, one notification, and read marks.
        app.MapGet("/api/workspace/notifications",
            (string scope, bool? list, string? before, bool? all,
             DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceNotificationsAsync(scope, list ?? false, before, all ?? false, ct));
        // The id stays a string here, unlike the long-constrained message and cart ids, while the
        // scope still comes from the query string.
        app.MapGet("/api/workspace/notifications/{id}",
            (string scope, string id, DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceNotificationAsync(scope, id, ct));
        // Marking read is a POST, so the scope is taken from the body's WorkspaceAction rather
        // than the query, and the id from the route.
        app.MapPost("/api/workspace/notifications/{id}/read",
            (string id, WorkspaceAction request, DatabaseSession db, Microsoft.Extensions.Configuration.IConfiguration cfg,
             PascalRuntime runtime, FormCatalog catalog, CancellationToken ct) =>
                db.WorkspaceNotificationReadAsync(cfg, runtime, catalog.MergedRoot, request.Scope, id, ct));
        // The body names the scope and a Through marker, and everything up to that marker is
        // marked read in one call.
        app.MapPost("/api/workspace/notifications/read-all",
            async (NotificationReadAllRequest request, DatabaseSession db, Microsoft.Extensions.Configuration.IConfiguration cfg,
                   FormCatalog catalog, PascalRuntime runtime, CancellationToken ct) =>
            {
                // The awaited count of notifications marked read is returned as a JSON object, for
                // example {"read": 3}.
                int read = await db.WorkspaceNotificationsReadAllAsync(cfg, runtime, catalog.MergedRoot, request.Scope,
                    request.Through, ct);
                return Results.Ok(new { read });
            });

        //!? notes: a page of notes for the scope, opening one, removing one.
        app.MapGet("/api/workspace/notes",
            (string scope, int? offset, string? search, DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceNotesAsync(scope, offset ?? 0, ct, search));
        // Opening a note produces a form through FormService; only the scope from the body is
        // used, together with the route id.
        app.MapPost("/api/workspace/notes/{id}/open",
            (string id, WorkspaceAction request, FormService forms, CancellationToken ct) =>
                forms.OpenWorkspaceNoteAsync(request.Scope, id, ct));
        // Unlike the other actions, the whole WorkspaceNoteDelete record is forwarded instead of
        // just its scope.
        app.MapPost("/api/workspace/notes/{id}/remove",
            async (string id, WorkspaceNoteDelete request, DatabaseSession db,
                   Microsoft.Extensions.Configuration.IConfiguration cfg, FormCatalog catalog,
                   PascalRuntime runtime, CancellationToken ct) =>
            {
                // The boolean outcome is wrapped as {"ok": true} or {"ok": false}, so a failed
                // removal still answers 200.
                bool ok = await db.WorkspaceDeleteNoteAsync(cfg, runtime, catalog.MergedRoot, id, request, ct);
                return Results.Ok(new { ok });
            });

        //!? work schedule: a year of shift codes, a month or day detail,
        //!? and saving changes.
        app.MapGet("/api/workspace/schedule",
            (string scope, int year, DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceScheduleAsync(scope, year, ct));
        // A month is required; when day is absent, null is forwarded, and offset defaults to 0 for
        // the first page.
        app.MapGet("/api/workspace/schedule/detail",
            (string scope, int year, int month, int? day, int? offset, DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceScheduleDetailAsync(scope, year, month, day, offset ?? 0, ct));
        // The save request carries its own scope, so nothing is read from the query string.
        app.MapPost("/api/workspace/schedule",
            (WorkScheduleSave request, DatabaseSession db, Microsoft.Extensions.Configuration.IConfiguration cfg, CancellationToken ct) =>
                db.SaveWorkspaceScheduleAsync(cfg, request, ct));

        //!? Cart: one scope's pending items, the cart window, product lookup,
        //!? adding, editing and removing lines.
        app.MapGet("/api/workspace/cart",
            (string scope, DatabaseSession db, CancellationToken ct) => db.WorkspaceCartAsync(scope, ct));
        // The cart window is a form opened through FormService, separate from the plain cart data
        // returned by GET /cart.
        app.MapPost("/api/workspace/cart/open",
            (WorkspaceAction request, FormService forms, CancellationToken ct) =>
                forms.OpenWorkspaceCartAsync(request, ct));
        // Product lookup requires both scope and query; an empty query string is still passed
        // through unchanged.
        app.MapGet("/api/workspace/products",
            (string scope, string query, DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceProductsAsync(scope, query, ct));
        // Adding a line posts to the bare /cart path; editing and removing use the id-bearing
        // routes below.
        app.MapPost("/api/workspace/cart",
            (CartAddRequest request, DatabaseSession db, Microsoft.Extensions.Configuration.IConfiguration cfg, CancellationToken ct) =>
                db.WorkspaceCartAddAsync(cfg, request, ct));
        // The :long constraint means a non-numeric segment never reaches this handler, so POST
        // /cart/invoice is not captured here. Edit and remove share WorkspaceCartEditAsync and
        // differ only in the boolean passed as the fourth argument.
        app.MapPost("/api/workspace/cart/{id:long}",
            (long id, CartEditRequest request, DatabaseSession db, Microsoft.Extensions.Configuration.IConfiguration cfg,
             CancellationToken ct) =>
                db.WorkspaceCartEditAsync(cfg, id, request, false, ct));
        // The same CartEditRequest body is bound as for an edit; only the true flag turns the call
        // into a removal.
        app.MapPost("/api/workspace/cart/{id:long}/remove",
            (long id, CartEditRequest request, DatabaseSession db, Microsoft.Extensions.Configuration.IConfiguration cfg,
             CancellationToken ct) =>
                db.WorkspaceCartEditAsync(cfg, id, request, true, ct));
        //!? Workspace invoicing: prepares the invoice window from the
        //!? picked cart lines.
        app.MapPost("/api/workspace/cart/invoice",
            (CartCheckoutRequest request, FormService forms, InvoiceChildService children, CancellationToken ct) =>
                forms.CreateInvoiceFromCartAsync(request, children, ct));

        //!? messaging: people, inbox or sent pages, one message, sending.
        app.MapGet("/api/workspace/people",
            (string scope, DatabaseSession db, CancellationToken ct) =>
                db.WorkspacePeopleAsync(scope, ct));
        // Without parameters this lists the first page of received messages: sent defaults to
        // false and offset to 0. Peer is forwarded as null when absent.
        app.MapGet("/api/workspace/messages",
            (string scope, bool? sent, int? offset, long? peer, DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceMessagesAsync(scope, sent ?? false, offset ?? 0, ct, peer));
        // The id must parse as a long, and scope is still required in the query.
        app.MapGet("/api/workspace/messages/{id:long}",
            (long id, string scope, DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceMessageAsync(scope, id, ct));
        // Sending takes everything, scope included, from the MessageSendRequest body.
        app.MapPost("/api/workspace/messages",
            (MessageSendRequest request, DatabaseSession db, Microsoft.Extensions.Configuration.IConfiguration cfg,
             CancellationToken ct) =>
                db.WorkspaceSendAsync(cfg, request, ct));
        //!? mark a received message read; the scope rides the body.
        app.MapPost("/api/workspace/messages/{id:long}/read",
            (long id, WorkspaceAction request, DatabaseSession db, Microsoft.Extensions.Configuration.IConfiguration cfg,
             CancellationToken ct) =>
                db.WorkspaceMessageReadAsync(cfg, request.Scope, id, ct));

        //!? calendar feed: one month or one day of the scope's own tasks
        app.MapGet("/api/workspace/calendar",
            (string scope, string month, string day, bool? mine, string? period, int? offset, string? search, int? status,
             DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceCalendarAsync(scope, month, day, mine ?? true, ct,
                    period == "month", offset ?? 0, search, status, period));
        // GET reads the saved calendar preferences for a scope; the POST below stores them from a
        // body record.
        app.MapGet("/api/workspace/calendar/settings",
            (string scope, DatabaseSession db, CancellationToken ct) =>
                db.WorkspaceCalendarPreferencesAsync(scope, ct));
        app.MapPost("/api/workspace/calendar/settings",
            (CalendarSettingsRequest request, DatabaseSession db, Microsoft.Extensions.Configuration.IConfiguration cfg,
             CancellationToken ct) =>
                db.SaveWorkspaceCalendarPreferencesAsync(cfg, request, ct));
        // This opens a task from the request body alone, whereas the {id}/open route below opens
        // an existing task row.
        app.MapPost("/api/workspace/calendar/open",
            (CalendarOpenRequest request, FormService forms, CancellationToken ct) =>
                forms.OpenWorkspaceTaskAsync(request, ct));
        //!? open one concrete task row
        app.MapPost("/api/workspace/calendar/{id}/open",
            (string id, WorkspaceAction request, FormService forms, PascalRuntime runtime, FormCatalog catalog,
             CancellationToken ct) =>
                forms.OpenWorkspaceExistingTaskAsync(runtime, catalog.MergedRoot, request.Scope, id, ct));
        // Moving a task is handled by FormService rather than DatabaseSession.
        app.MapPost("/api/workspace/calendar/move",
            (CalendarMoveRequest request, FormService forms, CancellationToken ct) =>
                forms.MoveWorkspaceTaskAsync(request, ct));

        //!? mail: mailbox list for the picker, then live IMAP folders,
        //!? message listing and message fetch per mailbox.
        app.MapGet("/api/workspace/mailboxes",
            (string scope, DatabaseSession db, CancellationToken ct) => db.WorkspaceMailboxesAsync(scope, ct));
        // Mailbox ids come from the /mailboxes list and must be numeric. The folder names returned
        // here are what the message, body and attachment routes expect in folder.
        app.MapGet("/api/workspace/mail/{mailbox:long}/folders",
            (long mailbox, string scope, RalroRen.Web.Tools.ImapWorkspace mail, CancellationToken ct) =>
                mail.FoldersAsync(scope, mailbox, ct));
        // Folder is required; offset pages through the listing and defaults to 0.
        app.MapGet("/api/workspace/mail/{mailbox:long}/messages",
            (long mailbox, string scope, string folder, int? offset, RalroRen.Web.Tools.ImapWorkspace mail,
             CancellationToken ct) => mail.MessagesAsync(scope, mailbox, folder, offset ?? 0, ct));
        // A message is addressed by folder, uid and validity together. IMAP treats a UID as
        // meaningful only alongside the folder's UIDVALIDITY value.
        app.MapGet("/api/workspace/mail/{mailbox:long}/body",
            (long mailbox, string scope, string folder, uint uid, uint validity, RalroRen.Web.Tools.ImapWorkspace mail, CancellationToken ct) =>
                mail.BodyAsync(scope, mailbox, folder, uid, validity, ct));
        //!? read / answered marks
        app.MapPost("/api/workspace/mail/{mailbox:long}/flag",
            (long mailbox, ImapFlagRequest request, RalroRen.Web.Tools.ImapWorkspace mail, CancellationToken ct) =>
                mail.FlagAsync(mailbox, request, ct));
        //!? attachment download
        app.MapGet("/api/workspace/mail/{mailbox:long}/attachment",
            async (long mailbox, string scope, string folder, uint uid, uint validity, int index,
                   RalroRen.Web.Tools.ImapWorkspace mail, CancellationToken ct) =>
            {
                // Index picks one attachment of the message identified by folder, uid and
                // validity; the call returns the content together with its file name.
                var (data, name) = await mail.AttachmentAsync(scope, mailbox, folder, uid, validity, index, ct);
                // The generic octet-stream type plus a download name makes the browser save the
                // attachment as a file rather than display it.
                return Results.File(data, "application/octet-stream", name);
            });
    }

    /// <summary>Notifications seen through `through`, one scope.</summary>
    public sealed record NotificationReadAllRequest(string Scope, string Through);
}
