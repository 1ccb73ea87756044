/*
 * Keeps short-lived photo-collector tickets for list windows, and replays barcode-scanner and
 * print-preview callbacks through the list context. AddPhotoList issues a random token for a
 * review. GetPhotoListAsync resolves the token and checks expiry, owner state, database scope,
 * catalog source and the live list window. RunPhotoListMethodAsync then replaces the ticket with
 * updated linked values and choices, and SavePhotoListAsync removes it before saving. Here
 * _photoLists is read and written under _photoListGate, and writes first recheck that the stored
 * ticket is the same instance. Scanner and preview actions keep a frozen copy of the request and
 * later rerun it through ContextAsync with an entry attached.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Runs a collector field event (keyup or change) for the ticket's review and returns the
    /// visible changes, the fresh choice rows and the fields that currently drive linked values.
    /// The ticket is fetched without any owner requirement and is stored back with an empty Owner.
    /// A following SavePhotoListAsync, which requires a non-empty Owner, therefore rejects it as
    /// expired.
    /// </summary>
    internal async Task<object> RunPhotoListMethodAsync(
        string module,
        string menu,
        string item,
        SourcePhotoListMethodRequest request,
        CancellationToken ct)
    {
        if (forms == null) throw PhotoListExpired();
        CheckPhotoFields(request.Fields);
        SourceAutoHints.Row selected = null;
        if (!FormCatalog.ValidIdentifier(request.Field)
            || request.Kind is not ("keyup" or "change"))
            throw new ApiException(400, "source_photo_method",
                "Wybierz poprawne zdarzenie pola kolektora.");

        PhotoListTicket ticket = await GetPhotoListAsync(
            module, menu, item,
            request.Token, request.ThreadWindow, null, ct);
        // Tylko te ogniwa, których aktualny tokenowy formularz używa teraz, opisują wynik.
        // Te zniknięte nie przechodzą na nowe pola ani nie zmieniają swojej ostatniej wartości.
        var linked = ActivePhotoLinks(ticket, request.Fields);
        // A chosen row is accepted only when the stored choice set came from the same field, event
        // and key code with exactly the same field values. For example, stored input {A:"1"} fails
        // against a request with {A:"2"} or with an extra field B. Such a mismatch, or a ChoiceId
        // with no stored set, raises the expired error.
        if (request.ChoiceId != null && ticket.Choices is { } choices
            && request.ChoiceId.Length == 48
            && choices.Field == request.Field
            && choices.Kind == request.Kind
            && choices.KeyCode == request.KeyCode
            && choices.Input.Count == request.Fields.Count
            && !choices.Input.Any(pair =>
                request.Fields.GetValueOrDefault(pair.Key) != pair.Value))
            selected = choices.Rows.SingleOrDefault(row =>
                               row.Public.Id == request.ChoiceId)
                           ?? throw PhotoListExpired();
        else if (request.ChoiceId != null) throw PhotoListExpired();
        // The linked source lets either the caller's cancellation or the collector window's own
        // cancellation stop the form call.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            ct, ticket.Review.Window.Collector.Cancellation);
        // Linked values reach the form as a plain field-to-value map, and only links still
        // anchored to the current control values are included.
        var result = await forms.RunPhotoListMethodAsync(
            ticket.Review, request.Fields,
            linked.ToDictionary(pair => pair.Key, pair => pair.Value.Value),
            request.Field, request.Kind, request.KeyCode, selected,
            cancellation.Token);
        var plan = ticket.Review.Source.Plan;
        // grid is the triggering field's value after the call: its new value if the method changed
        // it, otherwise what ReadControls reads from the request. It becomes the anchor for the
        // links recorded below.
        string grid = result.Changes.GetValueOrDefault(request.Field)
                      ?? plan.ReadControls(request.Fields)[request.Field];
        // Only read-only fields become links. If a change on Code reading "A1" sets read-only
        // Weight to "5", linked["Weight"] records (Code, "A1", "5") and survives later calls only
        // while Code still reads "A1".
        foreach (var field in plan.Fields.Where(field => !field.Editable))
            if (result.Changes.TryGetValue(field.Name, out string value))
                linked[field.Name] = new PhotoLinkedValue(
                    request.Field, grid, value);
        // Changes to fields that the plan does not mark visible are not returned to the caller.
        var visible = result.Changes
            .Where(pair => plan.Fields.Any(field =>
                field.Name == pair.Key && field.Visible))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        // The choice set keeps an ordinal copy of the request's fields, so a later selection can
        // be checked against exactly the input that produced these rows. When there are no rows,
        // the previous set is cleared.
        PhotoChoiceSet nextChoices = result.Choices.Count == 0
            ? null
            : new PhotoChoiceSet(
                request.Field, request.Kind, request.KeyCode,
                new Dictionary<string, string>(
                    request.Fields, StringComparer.Ordinal),
                result.Choices);
        // The ticket was read before the awaits, so the lock first rechecks that the same instance
        // is still stored and unexpired. A concurrent call that already replaced or removed it
        // makes this one fail.
        lock (this._photoListGate)
        {
            // Odpowiedź po alert/confirm/rozpoznawaniu wróci tylko do okna zgodnego z tokenem.
            RequirePhotoListTicket(request.Token, ticket);
            this._photoLists[request.Token] = ticket with
                {
                    Review = ticket.Review with { Owner = "" },
                    Linked = linked,
                    Choices = nextChoices
                };
        }
        // Linked lists each distinct source field that anchors a link, not the linked fields
        // themselves.
        return new
        {
            Changes = visible,
            Choices = result.Choices.Select(row => row.Public).ToArray(),
            Linked = linked.Values.Select(value => value.Field)
                .Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Rejects null input, more than 32 entries, keys that are not valid identifiers, and null
    /// values or values longer than 8192 characters, all with the same 400 error.
    /// </summary>
    private static void CheckPhotoFields(Dictionary<string, string> fields)
    {
        if (fields == null || fields.Count > 32
            || fields.Any(pair => !FormCatalog.ValidIdentifier(pair.Key)
                || pair.Value == null || pair.Value.Length > 8192))
            throw new ApiException(400, "source_photo_fields",
                "Podaj poprawne pola kolektora zdjęć.");
    }

    /// <summary>
    /// Keeps a stored link only while the control it was anchored to still reads the same value in
    /// the current input. A control absent from the reading yields null, which drops the link.
    /// </summary>
    private static Dictionary<string, PhotoLinkedValue> ActivePhotoLinks(
        PhotoListTicket ticket,
        IReadOnlyDictionary<string, string> input)
    {
        var controls = ticket.Review.Source.Plan.ReadControls(input);
        return ticket.Linked
            .Where(pair => controls.GetValueOrDefault(
                pair.Value.Field) == pair.Value.Anchor)
            .ToDictionary(pair => pair.Key, pair => pair.Value,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Saves the collector contents for a reviewed ticket. The ticket is removed before any save
    /// work, so its token works once even when the save fails.
    /// </summary>
    internal async Task<object> SavePhotoListAsync(
        string module,
        string menu,
        string item,
        SourcePhotoListUpload request,
        IReadOnlyList<GalleryUploadPart> photos,
        AttachmentFtp storage,
        CancellationToken ct)
    {
        if (forms == null) throw PhotoListExpired();
        PhotoListTicket ticket = await GetPhotoListAsync(
            module, menu, item, request.Token, request.ThreadWindow,
            reviewed: true, ct);
        lock (this._photoListGate)
            TakePhotoList(request.Token, ticket);
        SourcePhotoListReview review = ticket.Review;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            ct, review.Window.Collector.Cancellation);
        var editor = await forms.LoadPhotoListEditorAsync(
            review, cancellation.Token);
        // editorId starts as the review's owner and becomes the saved record id only after a
        // successful save, so the finally block closes the editor under whichever id applies at
        // that point.
        var editorId = review.Owner;
        try
        {
            var result = await forms.SavePhotoListAsync(
                review, editor, storage, photos, cancellation.Token);
            editorId = result.Save.RecordId;
            return new
            {
                RecordId = editorId,
                Saved = result.Photos.Count + result.Attachments.Count,
                result.Save.Messages,
                result.Save.AfterErrors
            };
        }
        finally
        {
            // Właścicielem edytora jest serwer, nie przeglądarka.
            var editorSession = editor.SessionId;
            if (editorSession != null)
                try
                {
                    // Closing uses CancellationToken.None, so the editor session is still closed
                    // when the request itself was cancelled.
                    await forms.CloseAsync(review.Form.Module,
                        review.Form.Key, editorId, editorSession,
                        CancellationToken.None);
                }
                catch (ApiException)
                {
                    // TTL usuwa zapomniany edytor; nie maskujmy sukcesu zapisu.
                }
        }
    }

    /// <summary>
    /// Registers a review under a new token. It first purges tickets that have expired, whose
    /// collector was cancelled, or that belong to the same window object, so one window holds at
    /// most one ticket. The 64-ticket cap is checked only after this purge.
    /// </summary>
    private string AddPhotoList(
        SourcePhotoListReview review,
        IReadOnlyDictionary<string, PhotoLinkedValue> linked = null)
    {
        lock (this._photoListGate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var entry in this._photoLists.Where(entry =>
                         entry.Value.Expires <= now
                         || entry.Value.Review.Window.Collector.Cancellation
                             .IsCancellationRequested
                         || ReferenceEquals(entry.Value.Review.Window, review.Window)).ToArray())
                this._photoLists.Remove(entry.Key);
            if (this._photoLists.Count >= 64)
                throw new ApiException(429, "source_photo_limit",
                    "Zamknij nieużywane kolektory i spróbuj ponownie.");
            // 24 random bytes in hexadecimal give the 48 characters that GetPhotoListAsync
            // requires of a token.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            // Tickets last ten minutes from creation; later updates made with "with" keep the same
            // Expires.
            var ticket = new PhotoListTicket(review, now.AddMinutes(10));
            this._photoLists.Add(token,
                linked == null ? ticket : ticket with { Linked = linked });
            return token;
        }
    }

    /// <summary>
    /// Resolves a token to its ticket without removing it. When reviewed is null the owner test is
    /// skipped; true requires a non-empty Owner and false an empty one. The database and catalog
    /// checks run after the lock is released, so callers that change the dictionary recheck the
    /// ticket under the lock.
    /// </summary>
    private async Task<PhotoListTicket> GetPhotoListAsync(
        string module,
        string menu,
        string item,
        string token,
        string window,
        bool? reviewed,
        CancellationToken ct)
    {
        PhotoListTicket ticket;
        lock (this._photoListGate)
            ticket = token is { Length: 48 }
                ? this._photoLists.GetValueOrDefault(token)
                : null;
        // && binds tighter than ||, so the owner test applies only when reviewed has a value; a
        // null window also fails.
        if (ticket == null || ticket.Expires <= DateTimeOffset.UtcNow
            || reviewed is { } expected
            && ticket.Review.Owner.Length > 0 != expected
            || ticket.Review.Window?.Token != window || window == null)
            throw PhotoListExpired();
        // Kopii można użyć tylko, gdy to nadal aktywne okno wyszukiwania tego wiersza.
        var review = ticket.Review;
        // The ticket is rejected if the database status now gives a different list scope, the
        // catalog item's source has changed, or the list window for this token is no longer the
        // very object the ticket was created for.
        var status = await database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(
            status, module, menu + "/" + item, "List");
        if (scope != review.ListScope) throw PhotoListExpired();
        var definition = catalog.GetCurrent(module, menu, item);
        if (!NavigationCatalog.SameSource(definition, review.List)
            || !ReferenceEquals(review.Window, await database.SourceListWindowAsync(
                    definition, window, null, false, ct)))
            throw PhotoListExpired();
        return ticket;
    }

    /// <summary>
    /// Must be called with _photoListGate held, as its caller here does.
    /// </summary>
    private void TakePhotoList(string token, PhotoListTicket ticket)
    {
        RequirePhotoListTicket(token, ticket);
        this._photoLists.Remove(token);
    }

    private void RequirePhotoListTicket(
        string token,
        PhotoListTicket ticket)
    {
        // Reference equality is required here, not equal contents. A ticket replaced by
        // RunPhotoListMethodAsync is a new instance, so an older copy fails even when its fields
        // match.
        if (ticket.Expires <= DateTimeOffset.UtcNow
            || !ReferenceEquals(this._photoLists.GetValueOrDefault(token), ticket))
            throw PhotoListExpired();
    }

    private static ApiException PhotoListExpired() => new(409,
        "source_photo_list_expired",
        "Kolektor wygasł albo zmieniło się okno listy. Otwórz kolektor ponownie.");

    /// <summary>
    /// Publishes the print jobs and attaches list-preview actions to documents that have preview
    /// calls. The frozen request drops one-shot tokens and entries, pins the thread window and
    /// gives each panel a new Selected array, so a later replay does not see later edits to the
    /// caller's arrays. A document whose actions cannot be bound is returned with Actions cleared.
    /// Nothing is bound when there is no prepared script or no window.
    /// </summary>
    private IReadOnlyList<SourcePrintDocument> PublishListPreviews(
        SourcePrintHost print,
        NavigationItem definition,
        NavigationContextRequest request,
        FormSessionScope scope,
        PascalPreparedScript prepared,
        SourceThreadListWindow window)
    {
        var results = print?.PublishList(printJobs)
                      ?? Array.Empty<SourcePrintDocument>();
        if (prepared == null || window == null || !results.Any(document =>
                document.PreviewCalls.Count > 0))
            return results;
        var frozen = request with
        {
            InputToken = null, Answer = null, DialogToken = null,
            ScannerEntry = null, PreviewEntry = null,
            ThreadWindow = window.Token,
            Panels = request.Panels?.ToDictionary(pair => pair.Key, pair => pair.Value with
            {
                Selected = pair.Value.Selected?.ToArray()
            }, StringComparer.Ordinal)
        };
        var owner = new ListPreviewOwner(scope, definition, frozen,
            prepared.SourceHashes, window.Token,
            window.Collector.Cancellation);
        return results.Select(document =>
            document.PreviewCalls.Count == 0
            || printJobs.BindListActions(document.JobId, new(
                owner, document.PreviewCalls))
                ? document
                : document with { Actions = null })
            .ToArray();
    }

    /// <summary>
    /// Replays a bound preview action. Take is given a filter that requires the same list scope,
    /// the same thread window and a live window lifetime. The stored frozen request then runs again
    /// through ContextAsync with a preview entry naming the owner and the call.
    /// </summary>
    public async Task<NavigationContextResult> PreviewActionAsync(
        string module,
        string menu,
        string item,
        SourceListPreviewRequest request,
        CancellationToken ct = default)
    {
        var status = await database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, menu + "/" + item, "List");
        var bindings = printJobs?.Get(request.JobId).ListActions
                       ?? throw SourcePreviewBinding<ListPreviewOwner>.Expired();
        var (owner, call) = bindings.Take(request.ActionId, value =>
            value.Scope == scope
            && value.ThreadWindow == request.ThreadWindow
            && !value.Lifetime.IsCancellationRequested);
        return await ContextAsync(module, menu, item,
            owner.Request with { PreviewEntry = new ListPreviewEntry(owner, call) },
            ct);
    }

    /// <summary>
    /// Checks the script's onBarcode hook: unsupported analysis raises its diagnostics as a runtime
    /// error, and an incompatible signature gives a 422.
    /// </summary>
    private static void RequireListScannerCallback(PascalPreparedScript source)
    {
        var callback = source.ForHooks("onBarcode");
        var signature = SourceListInvocation.Signature(
            callback,
            "onBarcode");
        if (!callback.Analysis.IsSupported)
            throw new PascalRuntimeException(callback.Analysis.Diagnostics);
        if (!SourceScannerCalls.Compatible(signature))
            throw new ApiException(422, "source_scanner_signature",
                "Funkcja onBarcode listy musi przyjmować jeden argument tekstowy.");
    }

    /// <summary>
    /// Issues one scanner token per call, each holding the frozen request, definition, scope and
    /// source hashes, and each tied to the given lifetime. The request is frozen as for previews
    /// but keeps its own ThreadWindow.
    /// </summary>
    private IReadOnlyList<SourceScannerCommand> IssueListScanners(
        IReadOnlyList<SourceScannerCall> calls,
        NavigationItem definition,
        NavigationContextRequest request,
        FormSessionScope scope,
        PascalPreparedScript source,
        CancellationToken lifetime)
    {
        var frozen = request with
        {
            InputToken = null, Answer = null, DialogToken = null,
            ScannerEntry = null, PreviewEntry = null,
            Panels = request.Panels?.ToDictionary(pair => pair.Key, pair => pair.Value with
            {
                Selected = pair.Value.Selected?.ToArray()
            }, StringComparer.Ordinal)
        };
        return calls.Select(call => call.Command(this._listScanners.Issue(
            new ListScanner(
                call, definition, frozen, scope, source.SourceHashes),
            lifetime))).ToArray();
    }

    /// <summary>callback barcode listy to zwykły call, nie osobny IPC kolektora.</summary>
    public async Task<NavigationContextResult> ScannerAsync(
        string module,
        string menu,
        string item,
        SourceScannerReply reply,
        CancellationToken ct = default)
    {
        var status = await database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(
            status, module, menu + "/" + item, "List");
        // Take runs before Cancel is examined, so even a cancelled reply must carry a token that
        // matches the same scope and the same module, menu and item.
        var entry = this._listScanners.Take(reply.Token,
            entry => entry.Scope == scope && entry.Definition.Module == module
                     && entry.Definition.Menu == menu
                     && entry.Definition.Name == item);
        if (reply.Cancel || reply.Value == null)
            return new NavigationContextResult(true, false,
                Array.Empty<PascalMessage>(), null, null);
        // Validate checks the scanned text against the scanner's call, and the frozen request then
        // reruns with a scanner entry holding the resulting code.
        var code = entry.Call.Validate(reply.Value);
        return await ContextAsync(module, menu, item,
            entry.Request with
            {
                ScannerEntry = new ScannerListEntry(
                    entry.Scope, entry.Definition, entry.Sources, code)
            },
            ct);
    }
}
