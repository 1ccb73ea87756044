/*
 * Runs row-level actions for navigation lists: inline cell edits, linking and unlinking invoice
 * advance groups, a two-step import of purchase invoice XML, and address label printing. Each
 * entry point first validates the request and re-reads the current list definition from the
 * catalog. It then checks the license and program access. The actual work runs in a callback
 * passed to `database.ListScriptOperationAsync` or `database.LabelReadAsync`, which supplies the
 * connection, transaction and session scope. The file import issues a pending file input on its
 * first call and consumes it on the second call.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    /// <summary>
    /// Edits one cell of one record. The source list must permit it, and the edit is delegated to
    /// `forms.InlineEditAsync` inside a list script operation over that single record.
    /// </summary>
    public async Task<NavigationInlineResult> InlineAsync(
        string module, string menu, string item, NavigationInlineRequest request, CancellationToken ct)
    {
        // The record id must be a canonical positive decimal. `NumberStyles.None` rejects signs
        // and whitespace, and the round-trip comparison rejects "007", which parses to 7 but
        // formats back as "7". A null Value passes the length test. A non-null Version must be
        // exactly 64 uppercase hex characters.
        if (!FormCatalog.ValidIdentifier(module)
            || !long.TryParse(request.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out var key)
            || key <= 0 || key.ToString(CultureInfo.InvariantCulture) != request.RecordId
            || request.Value?.Length > 32768
            || (request.Version is not null && !Regex.IsMatch(request.Version, "^[A-F0-9]{64}$")))
            throw new ApiException(400, "inline_input", "Niepoprawne dane edycji komórki.");
        // Runs before the MergedModulesPath setting is read to build the path to the module's
        // menu.xml.
        ModuleSourcePaths.Configure(configuration);
        var sourceFile = Path.Combine(configuration["MergedModulesPath"]!, module, "menu.xml");
        // The menu source is fingerprinted before and after the catalog read. A change in between
        // gives 409, so an edit is never authorised from a list definition read while its source
        // was being rewritten.
        var sourceHash = ModuleXmlIncludes.Fingerprint(sourceFile);
        var list = catalog.GetCurrent(module, menu, item);
        if (ModuleXmlIncludes.Fingerprint(sourceFile) != sourceHash)
            throw new ApiException(409, "inline_source_changed", "Źródło listy zmieniło się podczas odczytu.");
        // Field names are matched case-sensitively. If no field matches, the 403 below follows.
        // `SingleOrDefault` throws if two fields share the name.
        var field = list.Fields.SingleOrDefault(value => string.Equals(value.Name, request.Field, StringComparison.Ordinal));
        // Editing needs a supported, non-navigate-only list on a valid table whose name does not
        // start with "view_" (checked case-insensitively). The list must declare an "edit" action,
        // and the field must pass `SourceInlinePolicy.Editable`.
        if (!list.Supported || list.NavigateOnly || !FormCatalog.ValidIdentifier(list.Table)
            || list.Table.StartsWith("view_", StringComparison.OrdinalIgnoreCase)
            || !list.Actions.Contains("edit", StringComparer.Ordinal) || field is null || !SourceInlinePolicy.Editable(field))
            throw new ApiException(403, "inline_disabled", "Źródłowy XML nie udostępnia edycji tej komórki.");
        // Write permission is required first. The status read next is what program access is
        // checked against.
        await licenses.RequireWriteAsync(ct);
        var actionLicense = await licenses.StatusAsync(ct);
        SourceFormProgramAccess.Require(configuration, programs, actionLicense, module, list.Table);
        // The scope path joins menu and item, e.g. "menu1/item7".
        var current = FormSessionScope.From(await database.GetStatusAsync(ct), module, menu + "/" + item, "List");
        // A synthetic "$inline" action carries the field's Conditions into the script operation in
        // place of a declared list action.
        var action = new NavigationContextAction("$inline", "Edycja komórki", null, true, true, null, field.Conditions);
        // When the field has a Unique rule, the operation runs Serializable so the uniqueness
        // check and the write share the strictest isolation. Otherwise it runs ReadCommitted.
        return await database.ListScriptOperationAsync(configuration, list, action, new[] { request.RecordId },
            request.Panels, current, (connection, transaction, info, scope, token) => forms.InlineEditAsync(list, key, field,
                request.Value, request.Reason, request.Version, connection, transaction, info, scope, token),
            ct, false, true,
            field.FieldRules.Unique ? System.Data.IsolationLevel.Serializable : System.Data.IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Operator precedence pairs each key with its handler: "m1/napraw2" must go with the link
    /// handler and "m1/napraw3" with the unlink handler. A key combined with the other handler does
    /// not match. Toolbar actions and any other list variant are excluded.
    /// </summary>
    private static bool InvoiceAdvanceGroupAction(
        NavigationItem? list,
        NavigationContextAction? action)
        => list is not null
           && list.Module == "04_faktury"
           && list.Table == "dk_faktury"
           && list.Variant == "idsprzedazowa"
           && action is not null
           && action.Kind == "pascal"
           && !action.Toolbar
           && (action.Key == "m1/napraw2" && action.Handler == "powiazZaliczkiid_faktury_zal"
               || action.Key == "m1/napraw3" && action.Handler == "rozlaczZaliczkiid_faktury_zal");

    private async Task<NavigationContextResult> ChangeInvoiceAdvanceGroupAsync(
        NavigationItem list,
        NavigationContextAction action,
        NavigationContextRequest request,
        FormSessionScope scope,
        Func<NavigationItem> readCurrent,
        SourceThreadListWindow? window,
        Pending? confirmed,
        CancellationToken ct)
    {
        // "m1/napraw2" means link. Any other matched key means unlink. The choice also sets the
        // prefix of every error code returned here.
        var link = action.Key == "m1/napraw2";
        var code = link ? "invoice_advance_link" : "invoice_advance_unlink";
        // Between one and five documents may be selected. Zero or six is a validation error.
        if (request.SelectedIds.Count is < 1 or > 5)
            throw new ApiException(422, code + "_selection",
                "Wybierz od 1 do 5 dokumentów tego samego rozliczenia.") { IsValidation = true };
        if (forms is null)
            throw new ApiException(422, code + "_source", "Brakuje obsługi formularzy rozliczenia zaliczek.");
        // The token cancels when the request is cancelled or when the thread window's collector
        // cancels. Without a window, the database's source continuation cancellation is used
        // instead.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            ct, window?.Collector.Cancellation ?? database.SourceContinuationCancellation);
        var changed = await database.ListScriptOperationAsync(configuration, list, action,
            request.SelectedIds, request.Panels, scope, async (connection, transaction, info, current, token) =>
            {
                // Inside the transaction the window is re-checked. The catalog list must still
                // have the same source as the list this action started from, or the confirmation
                // is treated as invalid.
                database.RequireCurrentSourceListWindow(list, window);
                if (!NavigationCatalog.SameSource(list, readCurrent()))
                    throw InvalidConfirmation();
                var license = await licenses.StatusAsync(token);
                // The script is prepared again with the license read in this transaction. Its
                // source hashes must agree with the ones recorded for the confirmation.
                var plan = PrepareScript(list, action.Handler, license);
                RequireConfirmationSources(confirmed, plan.SourceHashes);
                // The handler must resolve to a one-argument hook in unit dk_faktury_list, loaded
                // from a file named faktury_list.pas (compared case-insensitively). Anything else
                // means the definition has changed and is refused.
                if (!plan.HookSignatures.TryGetValue(action.Handler, out var signature) || signature is null
                    || signature.UnitName != "dk_faktury_list" || signature.ArgumentCount != 1
                    || !string.Equals(Path.GetFileName(signature.SourcePath), "faktury_list.pas", StringComparison.OrdinalIgnoreCase))
                    throw new ApiException(422, code + "_source",
                        "Definicja ręcznej zmiany grupy zaliczek wymaga ponownego sprawdzenia.");
                // An administration identity is required within the same transaction as the
                // change.
                await database.RequireAdministrationIdentityAsync(connection, transaction, info, token, true);
                // Rows sent by the client are verified only when present.
                if (request.SourceRows is not null)
                    await database.RequireSourceListRowsAsync(connection, transaction, info, list, request.SourceRows,
                        request.Panels, license, token);
                // Returns how many documents changed. That count drives the message and the
                // changed flag below.
                return await forms!.ChangeAdvanceGroupAsync(request.SelectedIds, link, connection, transaction,
                    info, current, license, token);
            }, lifetime.Token, isolationLevel: IsolationLevel.ReadCommitted);
        // A count of zero is not an error. It returns an informational message saying the
        // documents are already linked, or already unlinked, with the changed flag false.
        return link
            ? new(true, changed > 0, new[] { changed > 0
                ? new PascalMessage("success", $"Powiązano dokumenty rozliczenia: {changed}.")
                : new PascalMessage("info", "Zaznaczone dokumenty należą już do tej samej grupy zaliczek.") })
            : new(true, changed > 0, new[] { changed > 0
                ? new PascalMessage("success", $"Rozłączono zaliczki: {changed}.")
                : new PascalMessage("info", "Zaznaczone zaliczki są już rozłączone.") });
    }

    internal static bool InvoiceRestoreAction(NavigationItem list, NavigationContextAction? action)
        => InvoiceRestoreAction(list.Module, list.Menu, list.Name, list.Table, list.Variant, action);

    /// <summary>
    /// Handler names are compared case-insensitively. Module, menu, item, table, variant and key
    /// must match exactly.
    /// </summary>
    internal static bool InvoiceRestoreAction(string module, string menu, string item, string table,
        string variant, NavigationContextAction? action)
        => module == "04_faktury" && menu == "menu1" && item == "item7" && table == "dk_faktury"
           && variant == "idzakupowa" && action is not null
           && action.Key == "menu1/importFak1" && action.Kind == "pascal" && action.Supported
           && !action.Toolbar
           && action.Handler.Equals("fimportFakturyAsystent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Works in two rounds. A call without an input token issues a file input that expires in five
    /// minutes. A later call with that token and a staged file name imports the file.
    /// </summary>
    private async Task<NavigationContextResult> RestoreInvoiceXmlAsync(NavigationItem list,
        NavigationContextAction action, NavigationContextRequest request, FormSessionScope scope,
        PascalPreparedScript plan, Func<NavigationItem> readCurrent, SourceThreadListWindow? window,
        CancellationToken ct)
    {
        var license = await licenses.StatusAsync(ct);
        SourceFormProgramAccess.Require(configuration, programs, license, list.Module, "dk_faktury");
        Pending? upload = null;
        // The pending entry must exist, be a file input and carry no Flow. If an Answer is sent,
        // it must equal the staged answer and be one of the entry's files. An Answer sent without
        // a token is rejected.
        if (request.InputToken is { } inputId)
        {
            if (!_pending.TryGetValue(inputId, out var p) || p.InputKind != "file" || p.Flow is not null
                || (request.Answer is not null && (request.Answer != p.StagedAnswer
                    || !p.Files.Contains(request.Answer))))
                throw InvalidConfirmation();
            // Answer is cleared here, as it was when the input was issued below.
            upload = TakeActionConfirmation(inputId, p, list, request with { Answer = null }, scope,
                window?.Token);
        }
        else if (request.Answer is not null) throw InvalidConfirmation();
        // The `finally` releases the upload's file session whether the import succeeds, is
        // cancelled or throws.
        try
        {
            // Source hashes recorded when the input was issued must still match the prepared
            // script.
            RequireConfirmationSources(upload, plan.SourceHashes);
            // A token without an answer means the file was not chosen. The call reports Cancelled
            // and imports nothing.
            if (upload is not null && request.Answer is null)
                return new(true, false, Array.Empty<PascalMessage>()) { Cancelled = true };
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
                ct, window?.Collector.Cancellation ?? database.SourceContinuationCancellation);
            // With no upload the operation still runs but imports nothing and returns 0. With an
            // upload, the staged file is read for this scope and restored in the same transaction.
            var imported = await database.ListScriptOperationAsync(configuration, list, action,
                request.SelectedIds, request.Panels, scope, (connection, transaction, info, current, token)
                    => upload is null ? Task.FromResult(0) : DatabaseSession.RestoreInvoiceXmlAsync(
                        _listFiles.Read(upload.FileSession, scope, request.Answer ?? throw InvalidConfirmation()),
                        connection, transaction, info.Database, token),
                lifetime.Token, isolationLevel: IsolationLevel.ReadCommitted);
            if (upload is not null)
                return new(true, true, new[] { new PascalMessage("info",
                    $"Zaimportowano faktury zakupu: {imported}.") });
            var input = new NavigationInput("Import faktury XML (Asystent 1:1)", "Wybierz plik XML faktur zakupu. Import zachowa identyfikatory faktur i pozycji.", "", Array.Empty<NavigationInputOption>())
            { Kind = "file" };
            // Each issued input gets a fresh file session id: a GUID in "N" format, which is 32
            // hex digits without hyphens. It expires five minutes after issue.
            var token = IssueInput(new(request with { Answer = null }, list, scope, plan.SourceHashes,
                Array.Empty<string>(), DateTimeOffset.UtcNow.AddMinutes(5))
            { FileSession = Guid.NewGuid().ToString("N"), InputKind = "file",
                ThreadWindowBinding = window?.Token });
            return new(false, false, Array.Empty<PascalMessage>(), input, token);
        }
        finally { if (upload is not null) _listFiles.Release(upload.FileSession); }
    }

    /// <summary>
    /// Prints address labels for the selected rows: a sheet drawn by the list script's label
    /// function, or labels built from the envelope query, one per page on a label printer or in
    /// columns on an A4 sheet.
    /// </summary>
    public async Task<NavigationLabelsResult> LabelsAsync(string module, string menu, string item, NavigationLabelsRequest request,
        FormCatalog forms, PrintJobStore jobs, CancellationToken ct = default)
    {
        // A null request passes this point and is rejected by ValidateLabels with labels_selection.
        if (request is not null && request.Format is not "sheet" and not "dedicated")
            throw new ApiException(400, "labels_format", "Niepoprawny format etykiet.");
        // Selection and dimension checks run before the catalog is read. A null request is
        // rejected here.
        ValidateLabels(request!);
        // Source rows, when sent, are copied together with the selected ids, passing 200 to the
        // copy.
        SourceListRow[]? sourceRows = request.SourceRows is null ? null : SourceListRow.Copy(request.SourceRows, request.SelectedIds, 200);
        var list = catalog.GetCurrent(module, menu, item);
        if (!list.Supported || list.NavigateOnly || !FormCatalog.ValidIdentifier(list.Table)
            || list.Table.StartsWith("view_", StringComparison.OrdinalIgnoreCase))
            throw new ApiException(403, "labels_disabled", "To źródło nie obsługuje tego formatu etykiet.");
        // The list must define exactly one labels action for the requested format.
        // `SingleOrDefault` throws if two actions match.
        var action = list.ContextMenu.SingleOrDefault(a => a.Kind == "labels" && a.PrintFormat == request.Format)
            ?? throw new ApiException(404, "labels_missing", "Lista nie definiuje tego wydruku etykiet.");
        if (!action.Supported) throw new ApiException(403, "labels_disabled", action.UnsupportedReason ?? "To źródło nie obsługuje tego formatu etykiet.");
        // A script-drawn sheet cannot be combined with design mode or a saved layout.
        if (action.LabelSourcePreview && (request.Design || request.Layout is not null))
            throw new ApiException(422, "address_layout_source_hook", "Źródłowy skrypt przygotowuje własny wydruk etykiet. Otwórz jego podgląd z menu listy.");
        var scope = FormSessionScope.From(await database.GetStatusAsync(ct), module, menu + "/" + item, "List");
        bool dedicated = request.Format == "dedicated";
        // These locals are set inside the read callback and used after it returns, to build the
        // result.
        SourcePrintHost? print = null;
        AddressPrintDesign? design = null;
        AddressPrintLayout? appliedLayout = null;
        PascalMessage[] messages = [];
        bool cancelled = false;
        await database.LabelReadAsync(list, action, request.SelectedIds, sourceRows, request.Panels, scope, async (connection, transaction, info, current, token) =>
        {
            // License and program access are checked again inside the read transaction.
            var license = await licenses.StatusAsync(token);
            SourceFormProgramAccess.Require(configuration, programs, license, module, list.Table!);
            // The execution context runs as the session's user and branch, and observes the
            // operation's cancellation token.
            var context = new PascalExecutionContext(new(), "0", list.Table, "List")
            {
                LoginIdentity = new PascalLoginIdentity(current.UserId, current.BranchId),
                Cancellation = token
            };
            var sql = new PascalDatabaseHost(connection, transaction, info, context, false, token);
            // A form descriptor with no fields, used only to host printing. Its caption adds " —
            // etykiety" to the list caption.
            var descriptor = new XmlForm("labels", module, list.Table!, "List", list.Caption + " — etykiety", [], [], [], []);
            print = new SourcePrintHost(forms, descriptor, sql, context, configuration);
            var envelope = action.Envelope!;
            if (action.LabelSourcePreview)
            {
                // The list script draws the sheet itself. Width and height each get 4 added, and
                // skip and columns are joined as "skip:columns", as the label function expects.
                var script = PrepareScript(list, envelope.Function, license);
                // The label function must be an exposed hook of the list script. It must take two
                // integers then two strings, with no by-reference parameters.
                if (!script.HookSignatures.TryGetValue(envelope.Function, out var signature) || signature is null)
                    throw new ApiException(422, "labels_hook", "Skrypt listy nie udostępnia funkcji etykiet " + envelope.Function + ".");
                RequireLabelHookArguments(signature, false);
                RequireLabelCallbackSelection(signature, sourceRows);
                context.Host = new NavigationPascalHost(context, connection, transaction, info, request.SelectedIds, false, token,
                    configuration: configuration, license: license, sourceRows: sourceRows) { Printing = print, Buffers = database.SourceBuffers };
                // For example, Width 70, Height 36, Skip 2 and Columns 3 pass "74", "40", "0" and
                // "2:3".
                var result = ExecuteHook(script, envelope.Function, context,
                    (request.Width + 4).ToString(CultureInfo.InvariantCulture), (request.Height + 4).ToString(CultureInfo.InvariantCulture),
                    "0", FormattableString.Invariant($"{request.Skip}:{request.Columns}"));
                // A script may decline the sheet only by returning "false".
                if (!print.HasPreview && !string.Equals(result, "false", StringComparison.OrdinalIgnoreCase))
                    throw new ApiException(422, "labels_preview", "Skrypt nie przygotował podglądu arkusza etykiet.");
                // Reaching this point without a preview means the script returned "false". That
                // outcome is reported as cancelled, and the script's messages are kept.
                cancelled = !print.HasPreview;
                messages = context.Messages.ToArray();
                print.PreparePreview();
                return true;
            }
            if (envelope.Query.Length == 0) throw new ApiException(422, "labels_query", "XML nie definiuje zapytania etykiet.");
            // Address rows are read at most once, and only if layout preparation or rendering asks
            // for them.
            Lazy<IReadOnlyList<Dictionary<string, string>>> rows = new(() => ReadEnvelopeRows(sql, envelope, list.Table!, request.SelectedIds));
            var (layout, prepared) = await PrepareAddressLayoutAsync(connection, transaction, info, current, "labels",
                request.Format, request.Width, request.Height, request.Layout, request.Design, () => rows.Value, token);
            // Design mode returns the prepared design without building a preview.
            if (request.Design)
            {
                design = prepared;
                return true;
            }
            // A saved layout renders the rows itself. Its printer name later becomes the job's
            // preferred printer.
            if (layout is not null)
            {
                appliedLayout = layout;
                print.Invoke("PrintPreview", [AddressPrintLayout.Render(layout, rows.Value), descriptor.Caption]);
                print.PreparePreview();
                return true;
            }
            // Skipped places come first and stay empty; each row then prints Copies times.
            var sections = new StringBuilder();
            // The index runs across skipped and printed places, so positions continue. With Skip 2
            // and Columns 3, places 1 and 2 are hidden, and the first label at 3 gets
            // break="true".
            int index = 0;
            for (int skip = 0; skip < request.Skip; skip++)
                sections.Append("<section>").Append(Label(LabelPosition(++index, request.Width, request.Height, request.Columns, true), null)).Append("</section>");
            foreach (var values in rows.Value)
                for (int copy = 0; copy < request.Copies; copy++)
                {
                    var position = LabelPosition(++index, request.Width, request.Height, request.Columns);
                    // Column names become lowercase child elements of "row", with HTML-encoded
                    // values. `DedicatedLabelContent` decodes them again.
                    position.Add(new XElement("row", values.Select(pair => new XElement(pair.Key.ToLowerInvariant(), WebUtility.HtmlEncode(pair.Value)))));
                    sections.Append("<section>").Append(Label(position, envelope)).Append("</section>");
                }
            string size = FormattableString.Invariant($"width:{request.Width}mm;height:{request.Height}mm");
            // A label printer takes one label a page; an A4 sheet places the labels in rows of
            // the requested number of columns.
            string style = dedicated
                ? FormattableString.Invariant($"<style>@page{{size:{request.Width}mm {request.Height}mm;margin:0}}body{{margin:0}}section{{box-sizing:border-box;{size};padding:2mm;white-space:pre-wrap;overflow:hidden;break-after:page}}section:last-child{{break-after:auto}}</style>")
                : FormattableString.Invariant($"<style>@page{{size:A4;margin:10mm}}body{{margin:0;display:grid;grid-template-columns:repeat({request.Columns},{request.Width}mm)}}section{{box-sizing:border-box;{size};padding:2mm;white-space:pre-wrap;overflow:hidden;break-inside:avoid}}</style>");
            print.Invoke("PrintPreview", [style + sections, descriptor.Caption]);
            print.PreparePreview();
            return true;

            // A skipped place has no envelope, so its section stays empty.
            string Label(XElement position, NavigationEnvelope? source) =>
                source is null ? "" : DedicatedLabelContent(print!, source, position, list.Table!);
        }, ct);
        // Design mode returns early without publishing a print job.
        if (design is not null) return new(false, null, messages) { Design = design };
        // A dedicated job is published with the label's own page size. A cancelled sheet publishes
        // nothing.
        var document = cancelled ? null : dedicated ? print!.Publish(jobs, request.Width, request.Height) : print!.Publish(jobs);
        if (document is not null && appliedLayout is not null)
            jobs.SetPreferredPrinter(document.JobId, appliedLayout.PrinterName);
        return new(cancelled, document, messages);
    }

    /// <summary>
    /// "break" is true on every columns-th index: with 3 columns, on 3, 6, 9. "wd" repeats the
    /// width.
    /// </summary>
    internal static XElement LabelPosition(int index, decimal width, decimal height, int columns, bool hidden = false)
        => new("pozycja", new XAttribute("lp", index), new XAttribute("width", width), new XAttribute("height", height),
            new XAttribute("wd", width), new XAttribute("break", index % columns == 0 ? "true" : "false"),
            new XAttribute("visible", hidden ? "hidden" : "visible"));

    /// <summary>
    /// When the envelope has a label template, a copy of the position is wrapped as
    /// data/lista/pozycje and rendered through it. Otherwise the decoded row values fill the
    /// envelope's address template. The result is HTML-encoded inside a pre-wrap div.
    /// </summary>
    internal static string DedicatedLabelContent(SourcePrintHost print, NavigationEnvelope envelope, XElement position, string table)
    {
        if (envelope.LabelTemplate.Length > 0)
        {
            var template = envelope.LabelTemplate;
            return print.RenderXml(new XElement("data", new XElement("lista", new XElement("pozycje", new XElement(position)))).ToString(), template);
        }
        var values = position.Element("row")!.Elements().ToDictionary(e => e.Name.LocalName, e => WebUtility.HtmlDecode(e.Value),
            StringComparer.OrdinalIgnoreCase);
        return "<div style='white-space:pre-wrap'>" + WebUtility.HtmlEncode(SourceObjectCommands.EnvelopeAddress(
            envelope.Template, new(values, "0", table, "List"), true, false)) + "</div>";
    }

    /// <summary>
    /// Between 1 and 200 ids are allowed, with no ordinal duplicates. Each id must be a canonical
    /// positive integer, tested the same way as the inline record id.
    /// </summary>
    public static void ValidateLabels(NavigationLabelsRequest request)
    {
        if (request is null || request.SelectedIds is null || request.SelectedIds.Count is < 1 or > 200
            || request.SelectedIds.Distinct(StringComparer.Ordinal).Count() != request.SelectedIds.Count
            || request.SelectedIds.Any(id => !long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var key)
                || key <= 0 || key.ToString(CultureInfo.InvariantCulture) != id))
            throw new ApiException(400, "labels_selection", "Zaznacz od 1 do 200 rekordów.");
        ValidateLabelDimensions(request);
    }

    internal static void ValidateLabelDimensions(NavigationLabelsRequest request)
    {
        // The total is source rows (or selected ids) times copies plus skip, computed as long. For
        // example, 200 ids at 10 copies make 2000 and pass; one skipped place more fails. On a
        // sheet, 3 columns of 63 mm give 189 mm and pass, while 64 mm gives 192 and fails. A label
        // printer allows one column and no skip.
        if (request.Width is < 10 or > 200 || request.Height is < 10 or > 285
            || request.Columns is < 1 or > 10 || request.Skip is < 0 or > 200
            || request.Copies is < 1 or > 100 || request.Format is not ("sheet" or "dedicated")
            || (long)(request.SourceRows?.Count ?? request.SelectedIds.Count) * request.Copies + request.Skip > 2000
            || request.Format == "sheet" && request.Width * request.Columns > 190
            || request.Format == "dedicated" && (request.Columns != 1 || request.Skip != 0))
            throw new ApiException(400, "labels_dimensions", "Sprawdź wymiary, kolumny i liczbę kopii. Arkusz A4: szerokość do 190 mm. Limit 2000 etykiet; drukarka etykiet: 1 kolumna, bez pustych miejsc.");
    }

    internal static void RequireLabelCallbackSelection(
        PascalHookSignature signature,
        IReadOnlyList<SourceListRow>? rows)
    {
        // Only drukujEtykiety in unit indexmaterialow_fnc is checked. It is refused when any row's
        // NativeId differs from its PhysicalId.
        if (signature.UnitName.Equals("indexmaterialow_fnc", StringComparison.OrdinalIgnoreCase)
            && signature.Name.Equals("drukujEtykiety", StringComparison.OrdinalIgnoreCase)
            && rows is not null
            && rows.Any(row => row.NativeId != row.PhysicalId))
            throw new ApiException(422, "labels_product_key_mismatch",
                "Skrypt drukujEtykiety szuka produktu po kluczu pozycji magazynowej. Wydruk wymaga poprawienia klucza w źródle PAS/XML.");
    }

    internal static void RequireLabelHookArguments(PascalHookSignature signature, bool dedicated)
    {
        // The sheet contract is four arguments: integer, integer, string, string. The dedicated
        // contract is one string argument. By-reference parameters fail both.
        var valid = !signature.Parameters.Any(p => p.ByReference) && (!dedicated
            ? (signature.ArgumentCount == 4
                && signature.Parameters.Take(2).All(p => p.Type.Equals("integer", StringComparison.OrdinalIgnoreCase))
                && signature.Parameters.Skip(2).All(p => p.Type.Equals("string", StringComparison.OrdinalIgnoreCase)))
            : signature.ArgumentCount == 1 && signature.Parameters[0].Type.Equals("string", StringComparison.OrdinalIgnoreCase));
        if (!valid)
            throw new ApiException(422, "labels_function_arguments", "Funkcja etykiet wymaga innego kontraktu argumentów.");
    }

    /// <summary>
    /// Matches only SELECT columns FROM table WHERE [table.]column = :fieldId: with nothing after
    /// it; the table name may be backticked. "SELECT nazwa FROM t WHERE id = :id:" matches. A join
    /// or a second condition does not.
    /// </summary>
    internal static bool SimpleEnvelopeQuery(string query, string table, string fieldId = "id")
    {
        var name = Regex.Escape(table);
        var source = $"(?:{name}|`{name}`)";
        return Regex.IsMatch(query, @"\A\s*SELECT\s+[a-z0-9_.* ,`\s]+\s+FROM\s+" + source
            + @"\s+WHERE\s+(?:" + source + @"\s*\.\s*)?`?[a-z_][a-z0-9_]*`?\s*=\s*:" + Regex.Escape(fieldId) + @":\s*\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private IReadOnlyList<Dictionary<string, string>> ReadEnvelopeRows(PascalDatabaseHost sql, NavigationEnvelope envelope,
        string table, IReadOnlyList<string> ids)
    {
        // The query's read dependencies are validated. Every table it references must be allowed
        // and readable before any row is read.
        var select = SourceChildLabels.Query(envelope); sql.ValidateReadDependencies(select.Sql);
        foreach (var referencedTable in select.Tables)
        {
            database.RequireTableAllowedAsync(referencedTable, sql.Cancellation, true).GetAwaiter().GetResult();
            database.RequireTableReadAccess(referencedTable);
        }
        var rows = new List<Dictionary<string, string>>();
        foreach (var email in ids)
        {
            var value = email;
            // With a fieldid other than "id", the key comes from that column of the selected
            // record. A missing record yields "", which fails the parse and gives 422.
            if (envelope.FieldId != "id")
            {
                var target = sql.QueryParameters($"SELECT `{envelope.FieldId}` FROM `{table}` WHERE id=@labelId", 0, 0,
                    ("@labelId", email));
                try
                {
                    value = target.End ? "" : target.Cell(0);
                }
                finally
                {
                    // The query object is freed even when reading the cell throws.
                    target.InvokeMember("Free");
                }
                if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var related) || related <= 0)
                    throw new ApiException(422, "labels_fieldid", "Pole fieldid nie zawiera poprawnego identyfikatora powiązanego adresu.");
                value = related.ToString(CultureInfo.InvariantCulture);
            }
            var row = sql.QueryParameters(select.Sql, 201, 0, ("@labelKey", (object?)long.Parse(value, CultureInfo.InvariantCulture)));
            try
            {
                // Every selected key must find an address. None gives 409.
                if (row.End) throw new ApiException(409, "labels_record_missing", "Nie znaleziono adresu zaznaczonego rekordu.");
                var first = row.Columns.Select((name, i) => (Name: name, Value: row.Cell(i))).ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
                row.InvokeMember("Next");
                // Further rows count from 2. They must repeat the first row exactly. A differing
                // row or more than 200 matches gives 422.
                for (var total = 2; !row.End; total++)
                {
                    var values = row.Columns.Select((name, i) => (Name: name, Value: row.Cell(i))).ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
                    if (total > 200 || values.Any(pair => first[pair.Key] != pair.Value))
                        throw new ApiException(422, "labels_query_rows", "Zapytanie wydruku zwróciło różne dane dla tego klucza lub przekroczyło limit 200 dopasowań.");
                    row.InvokeMember("Next");
                }
                // One row per selected id is kept, in selection order, and only after its query
                // was fully checked.
                rows.Add(first);
            }
            finally
            {
                row.InvokeMember("Free");
            }
        }
        return rows;
    }
}
