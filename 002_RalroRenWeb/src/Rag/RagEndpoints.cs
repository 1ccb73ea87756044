/*
 * Exposes the /api/rag HTTP routes for semantic search and question answering. Each request passes
 * two filters in order: a call to DeveloperAccess.RequireEnabled, then RagApiValidation. Most
 * handlers pass the bound body and a cancellation token to a RagService method and return its
 * result as JSON. The storage and source routes query DatabaseSession directly, and the source
 * route downloads a file only if the same file and revision are listed before and after the
 * download.
 */
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using Microsoft.AspNetCore.Routing;

namespace RalroRen.Web.Rag;

/// <summary>Endpointy wyszukiwania semantycznego. Cała grupa /api/rag jest obramowana DeveloperAccess.RequireEnabled.</summary>
public static class RagEndpoints
{
    public static void MapRag(this WebApplication app)
    {
        var group = app.MapGroup("/api/rag")
            .AddEndpointFilter(async (context, next) =>
            {
                // This runs before next, so anything it throws ends the request before validation
                // or the handler runs.
                context.HttpContext.RequestServices.GetRequiredService<DeveloperAccess>().RequireEnabled();
                return await next(context);
            })
            .AddEndpointFilter<RagApiValidation>();

        // Only an explicit recover=false turns recovery off: a missing parameter (null) and true
        // both give true.
        group.MapGet("/status", async (bool? recover, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Status(ct, recover != false)));
        group.MapPost("/settings", async (RagSettingsRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Save(request, ct)));
        group.MapPost("/test", async (RagScope scope, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Test(scope, ct)));
        group.MapPost("/prepare", async (RagScope scope, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Prepare(scope, ct)));
        group.MapPost("/preview", async (RagRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Preview(request, ct)));
        group.MapPost("/index", async (RagIndexRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Start(request, ct)));
        // When Job returns null, the response body is the JSON literal null.
        group.MapPost("/job", async (RagScope scope, RagService rag, CancellationToken ct) =>
            await rag.Job(scope, ct) is { } job ? Results.Json(job) : Results.Text("null", "application/json"));
        group.MapPost("/pause", async (RagScope scope, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Pause(scope, ct)));
        // Resume and retry call the same method; the boolean is false here and true for /retry.
        group.MapPost("/resume", async (RagScope scope, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Resume(scope, false, ct)));
        group.MapPost("/retry", async (RagScope scope, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Resume(scope, true, ct)));
        // Storage usage is read straight from the database session for the scope, without going
        // through RagService.
        group.MapPost("/storage", async (RagScope scope, DatabaseSession db, CancellationToken ct) =>
            Results.Json(await db.RagStorageAsync(scope, ct)));
        group.MapPost("/conversations", async (RagRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Conversations(request, ct)));
        group.MapPost("/conversations/new", async (RagConversationRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.NewConversation(request, ct)));
        // The conversation id comes from the route; the body supplies the scope and target as a
        // RagRequest.
        group.MapPost("/conversations/{id}", async (string id, RagRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Conversation(request, id, ct)));
        // Rename and delete share EditConversation; the final flag is false for rename and true
        // for delete.
        group.MapPost("/conversations/{id}/rename", async (
            string id, RagConversationRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.EditConversation(request, id, false, ct)));
        group.MapPost("/conversations/{id}/delete", async (
            string id, RagConversationRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.EditConversation(request, id, true, ct)));
        group.MapPost("/ask", async (RagAskRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Ask(request, ct)));
        group.MapPost("/clear", async (RagRequest request, RagService rag, CancellationToken ct) =>
            Results.Json(await rag.Clear(request, ct)));
        group.MapPost("/source/{id}", async (
            string id, RagRequest request, DatabaseSession db, FormCatalog forms, AttachmentFtp ftp, CancellationToken ct) =>
        {
            // The id must belong to the files listed for this scope and target, otherwise the
            // request fails with 404.
            var files = await db.RagFilesAsync(forms, request.Scope, request.Target, ct);
            var file = files.FirstOrDefault(f => f.Id == id)
                ?? throw new ApiException(404, "rag_source_missing", "Źródło nie należy już do tej sprawy.");
            var download = await db.RagReadFileAsync(forms, ftp, request.Scope, file, ct);
            // The list is read again after the download because the file or its link may change
            // meanwhile. If the id is gone or its Revision differs from the first listing, the
            // result is 409 and no bytes are returned.
            var current = await db.RagFilesAsync(forms, request.Scope, request.Target, ct);
            if (!current.Any(f => f.Id == file.Id && f.Revision == file.Revision))
                throw new ApiException(409, "rag_source_changed", "Źródło lub jego powiązanie zmieniło się podczas pobierania.");
            // The bytes are sent as a generic binary file under the name the download reported.
            return Results.File(download.Bytes, "application/octet-stream", download.FileName);
        });
    }
}
