/*
 * Registers the web API for record forms as minimal-API routes on the WebApplication, including
 * their child tables, draft child editors, categories, field options and dialogs. Handlers mostly
 * bind route segments, query values and either a JSON body or a multipart form, and get their
 * service from dependency injection along with the request's CancellationToken. They then pass
 * everything on to a service method and wrap the result in Results.Json, Results.File or an empty
 * 204. Most per-record routes share the module, key and id segments and pass a sessionId through
 * unchanged. Checks made here are limited to multipart shape and the navigation-origin query
 * pairing; every other rule is left to the services.
 */
using System.Text.Json;
using Microsoft.Extensions.Primitives;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Mail;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

/// <summary>
/// Holds the route table; all of it is in one extension method, so calling app.MapFormEndpoints()
/// once at startup registers every route below.
/// </summary>
public static class FormEndpoints
{
  /// <summary>
  /// Each lambda parameter is bound by minimal-API convention: names matching a route segment come
  /// from the path, other simple types come from the query string, complex types come from the JSON
  /// body, and registered services come from dependency injection. A non-nullable query parameter
  /// that is absent makes the framework answer 400 before the handler runs.
  /// </summary>
  public static void MapFormEndpoints(this WebApplication app)
  {
    // The page request is read from the JSON body, and the token path segment is passed on with it
    // to FormService.MenuSelectionPageAsync.
    app.MapPost("/api/forms/source-menu-selection/{token}", async (
      string token,
      SourceMenuSelectionPageRequest request,
      FormService forms,
      CancellationToken ct) =>
      Results.Json(await forms.MenuSelectionPageAsync(token, request, ct)));
    // Preview and apply both hand the raw HttpRequest to FormService, so the body is parsed there
    // and not bound here. DisableAntiforgery opts each route out of antiforgery validation.
    app.MapPost("/api/imports/gs/preview", async (
      HttpRequest request, FormService forms, CancellationToken ct) =>
      Results.Json(await forms.PreviewGsAsync(request, ct))).DisableAntiforgery();
    app.MapPost("/api/imports/gs/apply", async (
      HttpRequest request, FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ApplyGsAsync(request, ct))).DisableAntiforgery();
    // ExportRecordXmlAsync returns both the bytes and the download name. Results.File sends them
    // as an application/xml attachment under that name, not as JSON.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/export-xml", async (
      string module,
      string key,
      string id,
      RecordXmlExportRequest request,
      FormService forms,
      CancellationToken ct) =>
    {
      var (bytes, fileName) = await forms.ExportRecordXmlAsync(module, key, id, request, ct);
      return Results.File(bytes, "application/xml", fileName);
    });
    // Returns the prepared PDF template sample as JSON; the request body decides which template
    // and options apply.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/print-template-sample", async (
      string module,
      string key,
      string id,
      PdfTemplateSampleRequest request,
      FormService forms,
      CancellationToken ct) =>
      Results.Json(await forms.PreparePdfTemplateSampleAsync(module, key, id, request, ct)));
    // The password dialog uses one token path with three verbs. GET reads the dialog state, POST
    // submits the change from the body, and DELETE cancels it and answers 204 with no body.
    app.MapGet("/api/forms/password-dialog/{token}", async (
      string token, FormService forms, CancellationToken ct) =>
      Results.Json(await forms.PasswordDialogAsync(token, ct)));
    app.MapPost("/api/forms/password-dialog/{token}", async (
      string token, PasswordChangeRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ChangePasswordAsync(token, request, ct)));
    app.MapDelete("/api/forms/password-dialog/{token}", async (
      string token, FormService forms, CancellationToken ct) =>
    {
      await forms.CancelPasswordDialogAsync(token, ct);
      return Results.NoContent();
    });
    // Works on a single password field of an open record; the body names the field and carries the
    // value.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/password-field", async (
      string module, string key, string id, PasswordFieldRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.PasswordFieldAsync(module, key, id, request, ct)));
    // Saves a quick-text entry for the record from the request body and returns the service result
    // as JSON.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/quick-text", async (
      string module, string key, string id, QuickTextRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.SaveQuickTextAsync(module, key, id, request, ct)));
    // Reads the multipart form itself because the file and the session id arrive together. A
    // request without a form content type is rejected with ApiException 400 before the body is
    // read.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/source-file", async (
      string module, string key, string id, HttpRequest request,
      FormService forms, CancellationToken ct) =>
    {
      if (!request.HasFormContentType)
        throw new ApiException(400, "source_file_request", "Wybierz plik do wczytania.");
      var form = await request.ReadFormAsync(ct);
      // IFormCollection.Keys lists text fields only; files are counted separately. The upload is
      // accepted only with exactly one file and exactly one text field, sessionId, holding one
      // value. A missing sessionId gives Count 0, and a second field such as extra=1 makes the Any
      // check true, so either case fails.
      if (form.Files.Count != 1 || form.Keys.Any(k => k != "sessionId") || form["sessionId"].Count != 1)
        throw new ApiException(400, "source_file_request", "Wybierz jeden plik w bieżącym formularzu.");
      // By this point form.Files[0] is the only uploaded file and sessionId holds one value, so
      // ToString() yields that single value.
      return Results.Json(await forms.StageSourceFileAsync(
        module, key, id, form["sessionId"].ToString(), form.Files[0], ct));
    }).DisableAntiforgery();
    // The table query value is required. When inspect is omitted it defaults to true; module and
    // key are optional filters passed through as null when absent.
    app.MapGet("/api/forms", async (string table, string? module, string? key, bool? inspect, FormService forms, CancellationToken ct) =>
      Results.Json(await forms.AvailableAsync(table, ct, module, key, inspect ?? true)));
    // Literal segments outrank parameters in ASP.NET Core route matching. A six-segment GET such
    // as /api/forms/navigation/a/records/b therefore reaches this route rather than the
    // record-load route further down.
    app.MapGet("/api/forms/navigation/{module}/{menu}/{item}", async (
      string module, string menu, string item, FormService forms, CancellationToken ct) =>
      Results.Json(await forms.AvailableNavigationAsync(module, menu, item, ct)));
    // Loads a record using a FormNavigationOrigin taken from the JSON body. Unlike the GET load
    // route, no menu/item pairing check is made here before LoadAsync.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/navigation-open", async (
      string module, string key, string id, FormNavigationOrigin request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.LoadAsync(module, key, id, request, ct)));
    // Only warms the form for the module and key through WarmAsync and returns 204 with no
    // content; no record id is involved.
    app.MapPost("/api/forms/{module}/{key}/prepare", async (string module, string key, FormService forms, CancellationToken ct) =>
    {
      await forms.WarmAsync(module, key, ct);
      return Results.NoContent();
    });
    // GET reads the additional fields for the session given in the required sessionId query value,
    // and the POST below saves them from a body.
    app.MapGet("/api/forms/{module}/{key}/records/{id}/additional-fields", async (
      string module, string key, string id, string sessionId, FormService forms, CancellationToken ct) =>
      Results.Json(await forms.AdditionalFieldsAsync(module, key, id, sessionId, ct)));
    // Returns the change reports for the record as JSON; the body selects what is reported.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/change-reports", async (
      string module, string key, string id, ChangeReportRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ChangeReportsAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/additional-fields", async (
      string module, string key, string id, AdditionalFieldsRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.SaveAdditionalFieldsAsync(module, key, id, request, ct)));
    // The category routes go to SourceCategoriesService. When mode is omitted it defaults to the
    // string "true" for both reading and mutating, and addons is passed through as given, null
    // included.
    app.MapGet("/api/categories/scopes", async (SourceCategoriesService categories, CancellationToken ct) =>
      Results.Json(await categories.ScopesAsync(ct)));
    app.MapGet("/api/categories", async (
      string table, string? mode, string? addons, SourceCategoriesService categories, CancellationToken ct) =>
      Results.Json(await categories.GetAsync(table, mode ?? "true", ct, addons)));
    app.MapPost("/api/categories", async (
      string table, string? mode, string? addons, CategoryMutation request,
      SourceCategoriesService categories, CancellationToken ct) =>
      Results.Json(await categories.MutateAsync(table, mode ?? "true", request, ct, addons)));
    // Returns the stored layout for the module and key from LegacyFormLayoutService; no record or
    // session is needed.
    app.MapGet("/api/forms/{module}/{key}/layout", async (
      string module, string key, LegacyFormLayoutService layouts, CancellationToken ct) =>
      Results.Json(await layouts.GetAsync(module, key, ct)));
    // Group membership is read with GET and replaced with PUT. Both need the sourceIdentity query
    // value, so omitting it gives a 400 from parameter binding.
    app.MapGet("/api/forms/{module}/{key}/records/{id}/groups", async (
      string module, string key, string id, string sourceIdentity,
      SourceGroupsService groups, CancellationToken ct) =>
      Results.Json(await groups.GetAsync(module, key, id, sourceIdentity, ct)));
    app.MapPut("/api/forms/{module}/{key}/records/{id}/groups", async (
      string module, string key, string id, string sourceIdentity,
      SourceGroupRequest request, SourceGroupsService groups, CancellationToken ct) =>
      Results.Json(await groups.SaveAsync(module, key, id, sourceIdentity, request, ct)));
    // Options for one field are capped by limit, which defaults to 200 when omitted. The POST
    // below fetches options for several fields in one request body.
    app.MapGet("/api/forms/{module}/{key}/options/{field}", async (
      string module, string key, string field, int? limit,
      LegacyFieldOptionsService options, CancellationToken ct) =>
      Results.Json(await options.GetAsync(module, key, field, limit ?? 200, ct)));
    app.MapPost("/api/forms/{module}/{key}/options", async (
      string module, string key, LegacyFieldOptionsRequest request,
      LegacyFieldOptionsService options, CancellationToken ct) =>
      Results.Json(await options.GetManyAsync(module, key, request, ct)));
    // Unlike the two routes above, this one goes through FormService with a record id and a
    // session-bound request, not through LegacyFieldOptionsService.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/options", async (
      string module, string key, string id, SessionFieldOptionsRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.FieldOptionsAsync(module, key, id, request, ct)));
    // Sends field settings for the record to FormService and returns its answer as JSON.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/field-settings", async (
      string module, string key, string id, FieldSettingsRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.FieldSettingsAsync(module, key, id, request, ct)));
    // A child table page defaults to limit 50 and offset 0. sessionId is optional here and passed
    // by name because it follows the token in PreviewAsync's parameter order.
    app.MapGet("/api/forms/{module}/{key}/children/{id}", async (
      string module,
      string key,
      string id,
      string sourceIdentity,
      int? limit,
      int? offset,
      string? sessionId,
      LegacyChildTableService children,
      CancellationToken ct) =>
      Results.Json(await children.PreviewAsync(
        module,
        key,
        id,
        sourceIdentity,
        limit ?? 50,
        offset ?? 0,
        ct,
        sessionId: sessionId)));
    // Reuses the child preview only for its totals. It asks for one row at offset 0 and returns
    // just preview.Data.TableSummary, so the summary reflects the selection, values and search in
    // the body without sending a full page.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/summary", async (
      string module, string key, string id, SourceSummaryRequest request,
      LegacyChildTableService children,
      FormService forms, CancellationToken ct) =>
    {
      // Without BranchOrigin the plain preview runs. With it, a branch request is built carrying
      // the same source identity, session, values and search, fixed at limit 1 and offset 0, with
      // the branch origin set, and the selected ids go in as a separate argument.
      var preview = request.BranchOrigin is null
        ? await children.PreviewAsync(
          module, key, id, request.SourceIdentity, 1, 0, ct,
          sessionId: request.SessionId, selectedIds: request.SelectedIds,
          values: request.Values, search: request.Search,
          searchOptions: request.SearchOptions)
        : await children.PreviewBranchAsync(forms, module, key, id, new(
          request.SourceIdentity, request.SessionId, 1, 0, request.Values,
          request.Search, request.SearchOptions)
        { BranchOrigin = request.BranchOrigin }, ct, request.SelectedIds);
      return Results.Json(preview.Data.TableSummary);
    });
    // Fetches the full child table page, as opposed to the summary route, which keeps only the
    // totals.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/query", async (
      string module, string key, string id, SourceChildPreviewRequest request,
      LegacyChildTableService children,
      FormService forms, CancellationToken ct) =>
    {
      // A branch request skips every option below and returns PreviewBranchAsync's whole result as
      // JSON.
      if (request.BranchOrigin is not null)
        return Results.Json(await children.PreviewBranchAsync(
          forms, module, key, id, request, ct));
      // The plain path passes the body's limit, offset, applied selection revision and cell-page
      // retention through. It also supplies two callbacks that route child initialization and
      // warming back into FormService with the same request. PreviewAsync decides when to call
      // them; the literal true is passed to InitializeChildAsync on every call from this route.
      var preview = await children.PreviewAsync(
        module, key, id, request.SourceIdentity, request.Limit, request.Offset,
        ct, sessionId: request.SessionId, values: request.Values,
        search: request.Search, searchOptions: request.SearchOptions,
        appliedRevision: request.AppliedSelectionRevision, retainCellPages: request.RetainCellPages,
        initializeAsync: (lease, license, token) => forms.InitializeChildAsync(
          lease, license, request, token, true),
        warmAsync: source => forms.WarmChildInitialization(module, source, request),
        deferEditor: request.DeferEditor);
      return Results.Json(preview);
    });
    // Opens a related form for a child row through FormService.LoadRelatedAsync.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/open", async (
      string module, string key, string id, RelatedFormRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.LoadRelatedAsync(module, key, id, request, ct)));
    // The shop-file edit gets the injected AttachmentFtp handed to it, so FormService does not
    // resolve that service itself.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/shop-file", async (
      string module, string key, string id, ShopFileEditRequest request,
      FormService forms, AttachmentFtp ftp, CancellationToken ct) =>
      Results.Json(await forms.EditShopFileAsync(module, key, id, request, ftp, ct)));
    // Branch selection, inline edits, imports and deletes of child rows each map to one
    // FormService method that takes the request body as given.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/branch-selection", async (
      string module, string key, string id, BranchChildSelectionRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.BranchSelectionAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/inline", async (
      string module, string key, string id, ChildInlineRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ChildInlineAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/import", async (
      string module, string key, string id, ChildImportRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ChildImportAsync(module, key, id, request, ct)));
    // The workbook import reads its own multipart form. The sheet index comes from the query
    // string and defaults to 0 when omitted.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/import/workbook", async (
      string module, string key, string id, int? sheet, HttpRequest request,
      FormService forms, CancellationToken ct) =>
    {
      if (!request.HasFormContentType)
        throw new ApiException(400, "import_workbook", "Wybierz plik Excel.");
      var form = await request.ReadFormAsync(ct);
      // IFormCollection.Count counts text fields only, so Count == 2 together with the two
      // TryGetValue checks means exactly sessionId and sourceIdentity, each with one value, plus
      // one file. A third field or a repeated sessionId is rejected with 400.
      if (form.Files.Count != 1
        || form.Count != 2
        || !form.TryGetValue("sessionId", out StringValues sessionId)
        || sessionId.Count != 1
        || !form.TryGetValue("sourceIdentity", out StringValues sourceIdentity)
        || sourceIdentity.Count != 1)
        throw new ApiException(400, "import_workbook",
          "Wybierz jeden skoroszyt dla otwartej tabeli formularza.");
      // Both StringValues hold exactly one value after the check above, so ToString() returns that
      // value alone.
      return Results.Json(await forms.ChildImportWorkbookAsync(
        module, key, id, sessionId.ToString(), sourceIdentity.ToString(),
        form.Files[0], sheet ?? 0, ct));
    }).DisableAntiforgery();
    app.MapPost("/api/forms/{module}/{key}/children/{id}/delete", async (
      string module, string key, string id, ChildDeleteRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.DeleteChildAsync(module, key, id, request, ct)));
    // Printing children gets the injected PrintJobStore passed in along with the request.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/print", async (
      string module, string key, string id, ChildPrintRequest request,
      FormService forms, PrintJobStore jobs, CancellationToken ct) =>
      Results.Json(await forms.PrintChildAsync(module, key, id, request, jobs, ct)));
    // Context and map actions on child rows go straight to FormService with the request body and
    // return its result as JSON.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/context", async (
      string module, string key, string id, ChildContextRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ChildContextAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/map", async (
      string module, string key, string id, ChildMapRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.MapChildAsync(module, key, id, request, ct)));
    // The zip route and the mail-draft route take the same ChildAttachmentArchiveRequest and both
    // use AttachmentFtp. The zip route streams the archive back as an application/zip file
    // download, while the mail draft returns JSON.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/attachments/zip", async (
      string module, string key, string id, ChildAttachmentArchiveRequest request,
      FormService forms, AttachmentFtp ftp, CancellationToken ct) =>
    {
      var download = await forms.DownloadChildAttachmentsAsync(module, key, id, request, ftp, ct);
      return Results.File(download.Bytes, "application/zip", download.FileName);
    });
    app.MapPost("/api/forms/{module}/{key}/children/{id}/attachments/mail-draft", async (
      string module, string key, string id, ChildAttachmentArchiveRequest request,
      FormService forms, AttachmentFtp ftp, CancellationToken ct) =>
      Results.Json(await forms.PrepareChildAttachmentMailAsync(module, key, id, request, ftp, ct)));
    // Two parallel sets of draft child routes exist: draft/... goes to InvoiceChildService, while
    // source-draft/... goes to FormService. The open, event, save and relation request types are
    // shared between the two.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/open", async (
      string module, string key, string id, InvoiceChildOpenRequest request,
      InvoiceChildService children, CancellationToken ct) =>
      Results.Json(await children.OpenAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/source-draft/open", async (
      string module, string key, string id, InvoiceChildOpenRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.OpenSourceDraftChildAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/source-draft/events", async (
      string module, string key, string id, InvoiceChildEventRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.EventSourceDraftChildAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/source-draft/save", async (
      string module, string key, string id, InvoiceChildSaveRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.SaveSourceDraftChildAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/source-draft/options", async (
      string module, string key, string id, SourceDraftOptionsRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.SourceDraftChildOptionsAsync(module, key, id, request, ct)));
    // Source-draft relations get the injected LegacyChildTableService passed into FormService for
    // the preview.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/source-draft/relations", async (
      string module, string key, string id, InvoiceChildRelationRequest request,
      FormService forms, LegacyChildTableService relations, CancellationToken ct) =>
      Results.Json(await forms.PreviewSourceDraftRelationsAsync(module, key, id, request, relations, ct)));
    // Removing and closing a source draft return 204 with no body. On close, childSessionId comes
    // from the path and the parent sessionId from the required query value.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/source-draft/remove", async (
      string module, string key, string id, SourceDraftRemoveRequest request,
      FormService forms, CancellationToken ct) =>
    {
      await forms.RemoveSourceDraftChildAsync(module, key, id, request, ct);
      return Results.NoContent();
    });
    app.MapDelete("/api/forms/{module}/{key}/children/{id}/source-draft/{childSessionId}", async (
      string module, string key, string id, string childSessionId, string sessionId,
      FormService forms, CancellationToken ct) =>
    {
      await forms.CloseSourceDraftChildAsync(module, key, id, sessionId, childSessionId, ct);
      return Results.NoContent();
    });
    // From here the draft/... routes all go to InvoiceChildService: events, related rows, product
    // and hint search and selection, and save.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/events", async (
      string module, string key, string id, InvoiceChildEventRequest request,
      InvoiceChildService children, CancellationToken ct) =>
      Results.Json(await children.EventAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/relations", async (
      string module, string key, string id, InvoiceChildRelationRequest request,
      InvoiceChildService children, LegacyChildTableService relations, CancellationToken ct) =>
      Results.Json(await children.PreviewRelatedAsync(module, key, id, request, relations, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/products/search", async (
      string module, string key, string id, InvoiceChildProductSearchRequest request,
      InvoiceChildService children, CancellationToken ct) =>
      Results.Json(await children.SearchProductsAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/product-picker", async (
      string module, string key, string id, InvoiceChildPickerRequest request,
      InvoiceChildService children, CancellationToken ct) =>
      Results.Json(await children.ProductPickerAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/products/select", async (
      string module, string key, string id, InvoiceChildProductSelectRequest request,
      InvoiceChildService children, CancellationToken ct) =>
      Results.Json(await children.SelectProductAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/hints/search", async (
      string module, string key, string id, InvoiceChildProductSearchRequest request,
      InvoiceChildService children, CancellationToken ct) =>
      Results.Json(await children.SearchHintsAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/hints/select", async (
      string module, string key, string id, SourceChildHintSelectRequest request,
      InvoiceChildService children, CancellationToken ct) =>
      Results.Json(await children.SelectHintAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/save", async (
      string module, string key, string id, InvoiceChildSaveRequest request,
      InvoiceChildService children, CancellationToken ct) =>
      Results.Json(await children.SaveAsync(module, key, id, request, ct)));
    // Closing an invoice draft child needs the parent sessionId from the query as well as the
    // child session id from the path.
    app.MapDelete("/api/forms/{module}/{key}/children/{id}/draft/{childSessionId}", async (
      string module, string key, string id, string childSessionId, string sessionId,
      InvoiceChildService children, CancellationToken ct) =>
    {
      await children.CloseAsync(module, key, id, sessionId, childSessionId, ct);
      return Results.NoContent();
    });
    // The :long constraint means a non-numeric rowId does not match this route, so such a request
    // falls through to a 404 instead of a binding error. sessionId and version are required query
    // values passed to RemoveAsync.
    app.MapDelete("/api/forms/{module}/{key}/children/{id}/draft/rows/{rowId:long}", async (
      string module, string key, string id, long rowId, string sessionId, string version,
      InvoiceChildService children, CancellationToken ct) =>
    {
      await children.RemoveAsync(module, key, id, sessionId, rowId, version, ct);
      return Results.NoContent();
    });
    // Loads a record by GET. The optional menu, item, originModule and selectedIds query values
    // together describe the list the form was opened from.
    app.MapGet("/api/forms/{module}/{key}/records/{id}", async (
      string module, string key, string id,
      string? menu, string? item, string? originModule, string? selectedIds,
      FormService forms, CancellationToken ct) =>
    {
      // menu and item must come as a pair: ?menu=a without item, or item without menu, is rejected
      // with 400, while neither present is allowed.
      if ((menu is null) != (item is null))
        throw new ApiException(400, "form_origin", "Podaj menu i widok źródłowego formularza.");
      // selectedIds only makes sense with a source list, so selectedIds given without menu is a
      // 400. Combined with the check above, reaching the load call means either no origin at all
      // or a full menu and item pair.
      if (selectedIds is not null && menu is null)
        throw new ApiException(400, "form_selection_origin",
          "Wybór rekordów wymaga listy źródłowej.");
      // With no menu the origin passed is null. Otherwise a FormNavigationOrigin is built from
      // menu, item and the possibly null originModule, with selectedIds set on it.
      return Results.Json(await forms.LoadAsync(
        module, key, id,
        menu is null ? null : new FormNavigationOrigin(menu, item, originModule)
        { SelectedIds = selectedIds }, ct));
    });
    // Opening a record can pause for a reply: POST resumes the opening from the body, and DELETE
    // with the opening token cancels it and answers 204.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/opening", async (
      string module, string key, string id, FormOpeningReply request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ResumeOpeningAsync(module, key, id, request, ct)));
    app.MapDelete("/api/forms/{module}/{key}/records/{id}/opening/{token}", async (
      string module, string key, string id, string token,
      FormService forms, CancellationToken ct) =>
    {
      await forms.CancelOpeningAsync(module, key, id, token, ct);
      return Results.NoContent();
    });
    // Opens a form from the source-open body alone; no module, key or id appears in the path.
    app.MapPost("/api/forms/source-open", async (
      SourceOpenRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.LoadSourceOpenAsync(request, ct)));
    // Starts a new record after a save. The body is the same FormKeepAliveRequest type used by
    // keepalive.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/new-after-save", async (
      string module, string key, string id, FormKeepAliveRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.NewAfterSaveAsync(module, key, id, request, ct)));
    // Clears field bindings for the record using the fields named in the body.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/bindings/clear", async (
      string module, string key, string id, FormBindingsClearRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ClearFieldBindingsAsync(module, key, id, request, ct)));
    // Saves the record from SaveFormRequest and returns FormService.SaveAsync's result as JSON.
    app.MapPost("/api/forms/{module}/{key}/records/{id}", async (
      string module, string key, string id, SaveFormRequest request,
      FormService forms, CancellationToken ct) =>
    {
      return Results.Json(await forms.SaveAsync(module, key, id, request, ct));
    });
    // Two preview-action routes share SourceFormPreviewRequest: the children path calls
    // ChildPreviewActionAsync and the records path calls PreviewActionAsync.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/preview-action", async (
      string module, string key, string id, SourceFormPreviewRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ChildPreviewActionAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/preview-action", async (
      string module, string key, string id, SourceFormPreviewRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.PreviewActionAsync(module, key, id, request, ct)));
    // Passes the scanner reply from the body to FormService.ScannerAsync.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/scanner", async (
      string module, string key, string id, SourceFormScannerReply reply,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ScannerAsync(module, key, id, reply, ct)));
    // These two handlers are not async and return FormService's task unchanged, so the response is
    // whatever those methods produce, not a Results.Json wrapper.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/call-center-editor", (
      string module, string key, string id, CallCenterEditorRequest request,
      FormService forms, CancellationToken ct) =>
      forms.CallCenterEditorAsync(module, key, id, request, ct));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/call-center-campaign", (
      string module, string key, string id, CallCenterCampaignRequest request,
      FormService forms, CancellationToken ct) =>
      forms.CallCenterCampaignAsync(module, key, id, request, ct));
    // Form events, checklist and users-list each forward their body to one FormService method and
    // return its result as JSON.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/events", async (
      string module, string key, string id, FormEventRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.EventAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/checklist", async (
      string module, string key, string id, FormChecklistRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.ChecklistAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/users-list", async (
      string module, string key, string id, FormUsersListRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.UsersListAsync(module, key, id, request, ct)));
    // Keepalive first asks FormService whether the record session is still active, and only then
    // extends the matching InvoiceChildService session. The client gets the boolean, so false
    // means the session has ended and the child keepalive was skipped.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/session/keepalive", async (
      string module, string key, string id, FormKeepAliveRequest request,
      FormService forms, InvoiceChildService children, CancellationToken ct) =>
    {
      var active = await forms.KeepAliveAsync(
        module, key, id, request.SessionId, ct);
      if (active) await children.KeepAliveAsync(module, key, id, request.SessionId, ct);
      return Results.Json(active);
    });
    // Object actions get the injected SourceBrowserStore passed through with the request.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/objects", async (
      string module, string key, string id, FormObjectRequest request,
      FormService forms, SourceBrowserStore browsers, CancellationToken ct) =>
      Results.Json(await forms.ObjectAsync(module, key, id, request, browsers, ct)));
    // The operation path segment is passed to the service as a raw string; no check on its value
    // is made here. The same holds for document templates below.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/data-templates/{operation}", async (
      string module, string key, string id, string operation, FormDataTemplateRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.DataTemplateAsync(
        module, key, id, operation, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/document-templates/{operation}", async (
      string module, string key, string id, string operation, RecordDocumentTemplateRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.DocumentTemplatesAsync(
        module, key, id, operation, request, ct)));
    // Draft object actions use InvoiceChildService with the same SourceBrowserStore, in parallel
    // with the record objects route above.
    app.MapPost("/api/forms/{module}/{key}/children/{id}/draft/objects", async (
      string module, string key, string id, InvoiceChildObjectRequest request,
      InvoiceChildService children, SourceBrowserStore browsers, CancellationToken ct) =>
      Results.Json(await children.ObjectAsync(module, key, id, request, browsers, ct)));
    // Selection handling, label printing and attachment deletion for selections each forward to
    // one FormService method.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/selection", async (
      string module, string key, string id, FormSelectionRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.SelectionAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/selection/labels", async (
      string module, string key, string id, FormSelectionLabelRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.PrintSelectionLabelsAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/selection/attachments/delete", async (
      string module, string key, string id, FormSelectionAttachmentDeleteRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(
        await forms.DeleteSelectionAttachmentAsync(module, key, id, request, ct)));
    // Native field actions get the injected SourceRegistryClient handed to FormService.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/field-actions", async (
      string module, string key, string id, NativeFieldActionRequest request,
      FormService forms, SourceRegistryClient registry, CancellationToken ct) =>
      Results.Json(await forms.NativeFieldActionAsync(module, key, id, request, registry, ct)));
    // The field picker and branch picker routes differ only in request type and FormService
    // method.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/field-picker", async (
      string module, string key, string id, FormFieldPickerRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.FieldPickerAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/branch-picker", async (
      string module, string key, string id, BranchFieldPickerRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.BranchFieldPickerAsync(module, key, id, request, ct)));
    // Buyer listing needs sessionId and takes an optional q. limit defaults to 50 and offset to 0;
    // offset goes last, after the token, in ListAsync's argument order.
    app.MapGet("/api/forms/{module}/{key}/records/{id}/buyers", async (
      string module, string key, string id, string sessionId,
      string? q, int? limit, int? offset,
      InvoiceBuyerService buyers, CancellationToken ct) =>
      Results.Json(await buyers.ListAsync(
        module, key, id, sessionId, q, limit ?? 50, ct, offset ?? 0)));
    // Selects a buyer through InvoiceBuyerService from the request body.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/buyer", async (
      string module, string key, string id, InvoiceBuyerSelectRequest request,
      InvoiceBuyerService buyers, CancellationToken ct) =>
      Results.Json(await buyers.SelectAsync(module, key, id, request, ct)));
    // Product and hint search and selection at record level go to FormService, separate from the
    // draft child versions above.
    app.MapPost("/api/forms/{module}/{key}/records/{id}/products/search", async (
      string module, string key, string id, RecordProductSearchRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.SearchProductsAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/hints/search", async (
      string module, string key, string id, SourceHintSearchRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.SearchHintsAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/hints/select", async (
      string module, string key, string id, SourceHintSelectRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.SelectHintAsync(module, key, id, request, ct)));
    app.MapPost("/api/forms/{module}/{key}/records/{id}/products/select", async (
      string module, string key, string id, RecordProductSelectRequest request,
      FormService forms, CancellationToken ct) =>
      Results.Json(await forms.SelectProductAsync(module, key, id, request, ct)));
    // Ends the form session named in the path and answers 204 with no body.
    app.MapDelete("/api/forms/{module}/{key}/records/{id}/session/{sessionId}", async (
      string module, string key, string id, string sessionId,
      FormService forms, CancellationToken ct) =>
    {
      await forms.CloseAsync(module, key, id, sessionId, ct);
      return Results.NoContent();
    });
  }
}
