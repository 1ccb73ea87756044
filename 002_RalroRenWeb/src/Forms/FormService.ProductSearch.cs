/*
 * Handles three product and print flows for form sessions: printing a snapshot of rows picked from
 * a list, searching products for a product field, and applying the chosen product, plus a runner
 * for one barcode after-add hook. Search and select share _productSelections, keyed by lease id. A
 * search must come first: it stores the scope, trimmed query, field and rows for five minutes. A
 * select then reads that entry, checks that the field still holds the query, runs the choice
 * inside a database callback, and removes the entry only on success. Both flows recheck form
 * scope, record version and parent state inside the database callback, and commit the lease
 * context only after that callback returns.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using RalroRen.Web.Forms;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;
using RalroRen.Web.Licensing;
using RalroRen.Web.Printing;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Checks the licence and program access, requires a visible and enabled print button, and
    /// renders the requested rows. Inside a database query it then rechecks scope and print
    /// permission, restyles the output and stores a job. The anonymous result echoes the job, any
    /// styling warnings and the row ids in request order.
    /// </summary>
    public async Task<object> PrepareSelectedListPrintAsync(string module, string key,
        SelectedListPrintRequest request, PrintJobStore jobs, CancellationToken ct)
    {
        using var phase = OperationTrace.Measure("form.prepare-list-print");
        var license = await RequireLicense(ct);
        var form = _catalog.Get(module, key);
        RequireProgramAccess(form, license);
        var status = await _database.GetStatusAsync(ct);
        // Record id "0" gives a list-level scope that is not tied to any record; the same "0" is
        // passed to the scope check inside the query.
        var scope = FormSessionScope.From(status, module, key, "0");
        var baseLayout = new LegacyFormLayoutCatalog(_catalog).Get(module, key);
        // Without _licenses the catalogue layout is used unchanged; otherwise the layout service may
        // adjust it, and the hidden or disabled state of the print button is checked on that
        // adjusted layout.
        var layout = _licenses is null
            ? baseLayout
            : await new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog),
                _database, _licenses).GetAsync(module, key, ct, baseLayout);
        // Single throws when the layout has no button named "print" or has more than one.
        var print = layout.StandardButtons.Single(button => button.Name == "print");
        if (print.Hidden || !print.Enabled)
            throw new ApiException(403, "form_print_disabled",
                "Drukowanie jest wyłączone w tym formularzu.");
        // Rendering uses only the form caption and the request, so it happens before any
        // connection is opened.
        var rendered = SelectedListPrint.Render(form.Caption, request);
        return await _database.QueryAsync(async (connection, transaction, info, token) =>
        {
            // Rechecking scope inside the query rejects the print if the session state changed
            // after GetStatusAsync was read.
            await _database.RequireFormScopeAsync(connection, transaction, info,
                module, key, "0", scope, token);
            await _database.RequireApplicationPrintAsync(connection, transaction, info, token);
            var snapshot = StyleSystemPrint(form, rendered, connection, transaction, info, token);
            // The column layout is tied to the current user and to the key ["form-list", module,
            // key], so each list form keeps its own print columns.
            var layout = PrintListLayout.ForList(info, scope.UserId, request.Columns,
                ["form-list", module, key]);
            var job = jobs.Add(snapshot.Rendered.Title, snapshot.Rendered.Html, snapshot.Rendered.Landscape,
                listLayout: layout);
            return (object)new
            {
                job.Id,
                job.Title,
                job.Html,
                Origin = "selected-list-snapshot",
                snapshot.Warnings,
                RowIds = request.Rows.Select(row => row.Id).ToArray()
            };
        }, ct);
    }

    /// <summary>
    /// Builds a fresh Pascal context with no values, record id "0", the form's table and mode
    /// "Print". It wraps the caller's open connection and transaction in a PascalDatabaseHost, so
    /// any reads made while styling see the same transaction.
    /// </summary>
    private RalroRen.Web.Printing.SourceDefaultPrintSnapshot StyleSystemPrint(
        XmlForm form, SourceRecordPrintResult rendered, DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, CancellationToken token)
    {
        var parent = new PascalExecutionContext(new Dictionary<string, string>(),
            "0", form.Table, "Print");
        var host = new PascalDatabaseHost(connection, transaction, info, parent,
            false, token);
        return new SourcePrintHost(_catalog, form, host, parent,
            _configuration).StyleSystemPrint(rendered);
    }

    /// <summary>
    /// Returns false when no script declares the implicit after-add hook, or when the hook ran but
    /// never issued the allowed barcode update. Returns true only after that update ran and the
    /// parent's kodykreskowe value was reloaded and revalidated. Bad signatures, unsupported
    /// scripts, disallowed writes and a "false" hook result all throw.
    /// </summary>
    private async Task<bool> RunProductBarcodeAfterAddAsync(FormSessions.Lease lease,
        PascalExecutionContext parent, string childId, DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, LicenseStatus license,
        List<HookRun> runs, CancellationToken ct)
    {
        // ForHooks narrows each script to the implicit hook, and scripts whose narrowed signatures
        // lack it are dropped, so a plan without the hook exits early.
        var implicitScripts = lease.Plan.Scripts
            .Select(script => new FormPreparedScript(script.Name, script.Script.ForHooks([ImplicitAfterAdd])))
            .Where(script => script.Script.HookSignatures.ContainsKey(ImplicitAfterAdd)).ToArray();
        if (implicitScripts.Length == 0)
            return false;
        // Exactly one script may declare the hook. Its signature must sit in the StockLabelTable
        // unit and take three by-value string parameters, matching the three strings passed to
        // Execute below.
        if (implicitScripts.Length > 1 ||
            implicitScripts[0].Script.HookSignatures[ImplicitAfterAdd] is not
            { UnitName: StockLabelTable, Parameters: [_, _, _] } signature ||
            signature.Parameters.Any(parameter => parameter.ByReference ||
                !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase)))
            throw new ApiException(422, "child_afteradd_signature",
                "Źródłowy callback kodów kreskowych wymaga trzech argumentów tekstowych.");
        var script = implicitScripts[0];
        if (!script.Script.Analysis.IsSupported)
            throw new ApiException(422, "child_afteradd_source",
                "Nie można przygotować callbacku kodów kreskowych.",
                new PascalRuntimeException(script.Script.Analysis.Diagnostics));
        // All permission checks run before any script code: edit rights on the origin form, the
        // save button, and a transactional stock label table.
        RequireOriginAction(lease.Plan.Form, parent, "edit", license);
        RequireSaveButton(lease.Plan, parent);
        await RequireTransactionalTable(connection, transaction,
            info.Database, StockLabelTable, ct);
        var parentId = lease.Scope.RecordId;
        // The only write the hook may make is to rebuild this product's kodykreskowe column from
        // its distinct codes in dk_kodykreskowe, with parentId in both filters. Statements are
        // compared as token sequences, not as raw text.
        var expected = PascalDatabaseHost.ExactTokens(
            $"UPDATE dk_magazyn SET kodykreskowe=(\n    SELECT GROUP_CONCAT(kodykreskowe_group_before.kod SEPARATOR ', ')\n    FROM (select id_produktu, kod FROM dk_kodykreskowe GROUP by id_produktu,kod) as kodykreskowe_group_before\n    WHERE dk_magazyn.id=kodykreskowe_group_before.id_produktu\n    AND kodykreskowe_group_before.id_produktu={parentId}\n    GROUP BY kodykreskowe_group_before.id_produktu)\nWHERE 1=1 AND dk_magazyn.id={parentId}", true);
        var host = AttachNativeHost(lease.Plan, parent, connection, transaction, info,
            parentId, ct, license, null, null);
        var database = NativeDatabase(parent);
        var calculated = false;
        // The first statement that matches the expected tokens and comes from fUpdateBarcodes in
        // funkcje_kody_kreskowe sets calculated. Any other write throws 422, and so does a second
        // identical write, because calculated is already true.
        database.RestrictWrites(statement =>
        {
            if (!calculated &&
                parent.ActiveHostCallSite is { } routine &&
                routine.UnitName.Equals("funkcje_kody_kreskowe", StringComparison.OrdinalIgnoreCase) &&
                routine.Routine.Equals("fUpdateBarcodes", StringComparison.OrdinalIgnoreCase) &&
                PascalDatabaseHost.ExactTokens(statement, true)
                    .SequenceEqual(expected, StringComparer.Ordinal))
            {
                calculated = true;
                return;
            }
            throw new ApiException(422, "child_afteradd_barcode_scope",
                "Callback może przeliczyć wyłącznie kody kreskowe bieżącego produktu.");
        });
        // The wrapper replaces the host only for this run; the finally block puts the original
        // host back even when the hook or a check throws.
        var wrapper = new WdbAfterAddHost(host, database, false, false, null, "onafteradd");
        parent.Host = wrapper;
        try
        {
            // Recording the message count lets a rejection report only the messages this hook
            // produced.
            var before = parent.Messages.Count;
            // The hook receives the table name "dk_kodykreskowe", the child id and "1" as its
            // three string arguments.
            var result = script.Script.Execute(ImplicitAfterAdd, parent, "dk_kodykreskowe", childId, "1");
            // The run is recorded before the completion and result checks, so runs lists it even
            // if one of them throws.
            runs.Add(new HookRun(ImplicitAfterAdd, script.Name, result.Result));
            RequireCompletedNativeDatabase(parent);
            if (result.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
                throw ApiUserMessages.HookRejected(parent.Messages.Skip(before),
                    "Callback kodów kreskowych zablokował zapis pozycji.");
            // A hook that returns without running the barcode routine leaves the parent values
            // untouched.
            if (!calculated)
                return false;
            // Rereads the parent row to copy the database-computed barcode list into the context;
            // a missing value becomes an empty string before field and state validation.
            var loaded = await ReadRelatedParentAsync(lease, connection,
                transaction, info, false, ct);
            parent.Values["kodykreskowe"] = loaded.GetValueOrDefault("kodykreskowe") ?? "";
            lease.Plan.ValidateFields(parent);
            FormSessions.ValidateState(parent);
            return true;
        }
        finally
        {
            parent.Host = host;
        }
    }

    /// <summary>
    /// Runs the form's product lookup for the current field value, stores the rows for a later
    /// SelectProductAsync on the same lease, and commits the lease context.
    /// </summary>
    public async Task<InvoiceChildProductChoices> SearchProductsAsync(string module, string key, string id,
        RecordProductSearchRequest request, CancellationToken ct)
    {
        using var timing = OperationTrace.Measure("orders.product-search");
        // Length is measured after trimming, so "   " (0 characters) fails, while " ab " counts as
        // 2 and passes.
        if (request.Query is null || request.Query.Trim().Length is < 1 or > 100)
            throw new ApiException(400, "record_product_search",
                "Wpisz od 1 do 100 znaków nazwy lub symbolu produktu.");
        var license = await RequireLicense(ct);
        ValidateId(id, true);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        // The parent lease may be null, which is why later checks read parentLease?.Context.
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        RequireProductSource(lease, request.Field);
        RequireProgramAccess(lease.Plan.Form, license);
        SourceFormProgramAccess.Require(_configuration, _programs, license, module, [StockLabelTable, "dk_magazyn_lista"]);
        var context = ProductContext(lease, request.Values);
        var query = request.Query.Trim();
        // The value sent for the field must equal the query after both are trimmed. For example, a
        // field value "abc " passes with query "abc", while "abd" gives 409.
        if (context.Values.GetValueOrDefault(request.Field)?.Trim() != query)
            throw new ApiException(409, "record_product_search_changed",
                "Podpowiedzi muszą odpowiadać aktualnej wartości pola.");
        var rows = await _database.RollbackInvoiceDraftAsync(_configuration,
            async (connection, transaction, info, token) =>
            {
                await _database.RequireFormScopeAsync(connection, transaction, info,
                    module, key, id, scope, token);
                // The record version and parent state are checked inside the callback, so a record
                // edited in another session since the lease was taken is rejected.
                await RequireProductRecordVersion(connection, transaction, info.Database,
                    lease, token);
                var current = await PrepareRelatedParentAsync(lease.Parent, parentLease,
                    lease.Plan.Form, lease.Scope.RecordId, connection, transaction, info,
                    license, token, false, true);
                RequireRelatedChildValues(lease.Parent, context);
                AttachNativeHost(lease.Plan, context, connection, transaction, info, id,
                    token, license, current);
                var values = InvoiceChildService.SourceProductRows(lease.Plan, context, query, request.Field);
                RequireCompletedNativeDatabase(context);
                // The parent is checked again after the lookup, so a lookup that changed the
                // parent fails instead of returning rows.
                RequireUnchangedRelatedParent(current, parentLease?.Context);
                return values;
            }, ct);
        // The host is detached before the context is stored in the lease, so the committed context
        // holds no live connection.
        context.Host = null;
        // Expired entries are purged on every search. New leases are refused at 128 entries, but a
        // lease that already has an entry may always replace it.
        foreach (var expired in _productSelections
            .Where(pair => pair.Value.Expires <= DateTimeOffset.UtcNow).ToArray())
            _productSelections.TryRemove(expired.Key, out _);
        if (_productSelections.Count >= 128 && !_productSelections.ContainsKey(lease.Id))
            throw new ApiException(429, "record_product_limit", "Zamknij wcześniejsze okna produktów.");
        _productSelections[lease.Id] = new ProductSelection(scope, query, request.Field,
            rows, DateTimeOffset.UtcNow.AddMinutes(5));
        lease.Commit(context);
        // The second argument is true when the lookup returned 20 or more rows.
        return new(rows.Select(row => row.Public).ToArray(), rows.Count >= 20);
    }

    /// <summary>
    /// Applies one row from the stored search to the form. Cart forms run under MutateAsync with
    /// serializable isolation, and other forms run through RollbackInvoiceDraftAsync; both paths
    /// run the same checks.
    /// </summary>
    public async Task<FormEventResult> SelectProductAsync(string module, string key, string id,
        RecordProductSelectRequest request, CancellationToken ct)
    {
        using var timing = OperationTrace.Measure("orders.product-select");
        var license = await RequireLicense(ct);
        ValidateId(id, true);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        // The stored selection must exist for this lease, match the current scope and not be
        // expired; otherwise the client must search again.
        if (!_productSelections.TryGetValue(lease.Id, out var selection) ||
            selection.Scope != scope || selection.Expires <= DateTimeOffset.UtcNow)
            throw new ApiException(409, "record_product_choice",
                "Odśwież podpowiedzi i wybierz produkt ponownie.");
        RequireProductSource(lease, selection.Field);
        RequireProgramAccess(lease.Plan.Form, license);
        SourceFormProgramAccess.Require(_configuration, _programs, license, module, [StockLabelTable, "dk_magazyn_lista"]);
        // The choice must match exactly one stored row; SingleOrDefault throws if two rows share
        // the id.
        var choice = selection.Rows.SingleOrDefault(row => row.Public.Id == request.ChoiceId) ??
            throw new ApiException(409, "record_product_choice", "Produkt nie należy do podpowiedzi tego okna.");
        var context = ProductContext(lease, request.Values);
        if (context.Values.GetValueOrDefault(selection.Field)?.Trim() != selection.Query)
            throw new ApiException(409, "record_product_search_changed",
                "Zmieniono pole wyszukiwania. Wybierz produkt z nowych podpowiedzi.");
        var cart = SourceOperationalForms.UserCart(lease.Plan.Form);
        // Cart forms use the "fonautohintrun" hook and other forms use "fonautohintrunext", the
        // same choice RequireProductSource makes.
        var hook = cart ? "fonautohintrun" : "fonautohintrunext";
        var scripts = InvoiceChildService.ProductScripts(lease.Plan, [hook], 3);
        // EventKind includes the choice id, so a confirmation answer is bound to the product it
        // was asked about.
        var confirmationRequest = new FormEventRequest(request.SessionId,
            request.Values, selection.Field, EventKind: $"product-choice:{request.ChoiceId}",
            ConfirmationToken: request.ConfirmationToken,
            ConfirmationAnswer: request.ConfirmationAnswer,
            InputAnswer: request.InputAnswer, InputCancelled: request.InputCancelled);
        // Take is called before the transaction, so an answer from an earlier confirmation round
        // is available to the scripts on this attempt.
        var confirmation = _confirmations.Take(confirmationRequest, lease);
        var runs = new List<HookRun>();
        try
        {
            if (cart)
                await _database.MutateAsync(_configuration, async (connection, transaction,
                    info, token) =>
                {
                    await _database.RequireFormScopeAsync(connection, transaction, info,
                        module, key, id, scope, token);
                    await RequireProductRecordVersion(connection, transaction,
                        info.Database, lease, token);
                    var currentContext = await PrepareRelatedParentAsync(lease.Parent,
                        parentLease, lease.Plan.Form, lease.Scope.RecordId, connection,
                        transaction, info, license, token);
                    RequireRelatedChildValues(lease.Parent, context);
                    await InvoiceChildService.SelectSourceProductAsync(lease.Plan, context,
                        choice, connection, transaction, info, license, _licenses,
                        _configuration, lease.Scope, _programs, token);
                    RequireUnchangedRelatedParent(currentContext, parentLease?.Context);
                    return true;
                }, true, ct, IsolationLevel.Serializable);
            else
                await _database.RollbackInvoiceDraftAsync(_configuration,
                    async (connection, transaction, info, token) =>
                {
                    await _database.RequireFormScopeAsync(connection, transaction, info,
                        module, key, id, scope, token);
                    await RequireProductRecordVersion(connection, transaction,
                        info.Database, lease, token);
                    var currentContext = await PrepareRelatedParentAsync(lease.Parent,
                        parentLease, lease.Plan.Form, lease.Scope.RecordId, connection,
                        transaction, info, license, token);
                    RequireRelatedChildValues(lease.Parent, context);
                    await InvoiceChildService.SelectSourceProductAsync(lease.Plan, context,
                        choice, connection, transaction, info, license, _licenses,
                        _configuration, lease.Scope, _programs, token);
                    RequireUnchangedRelatedParent(currentContext, parentLease?.Context);
                    return true;
                }, ct);
        }
        catch (NativeFormConfirmation native)
        {
            return new(lease.Id, new Dictionary<string, string>(), [], [],
                lease.Plan.Buttons(lease.Context))
            {
                Version = lease.Version,
                ConfirmationRequested = _confirmations.Issue(confirmationRequest,
                    lease, native.Question, confirmation)
            };
        }
        // On success the host is detached, the context is committed, and the selection is removed,
        // so the same rows cannot be applied again without a new search.
        context.Host = null;
        lease.Commit(context);
        _productSelections.TryRemove(lease.Id, out _);
        return new(lease.Id, context.Values.ToDictionary(pair => pair.Key, pair => pair.Value),
            context.Messages.ToArray(), runs, lease.Plan.Buttons(context))
        { HostEffects = FormHostEffects.Project(context, true), Version = lease.Version };
    }

    /// <summary>
    /// A form qualifies when it is a user cart, or when it is the "dk_zamowienia_pr:default" form
    /// in "05_zamowienia" with a parent lease. It must also support the product auto-hint for the
    /// field and have product context available.
    /// </summary>
    private static void RequireProductSource(FormSessions.Lease lease, string field)
    {
        if ((!SourceOperationalForms.UserCart(lease.Plan.Form) &&
                (lease.Plan.Form.Module != "05_zamowienia" ||
                    lease.Plan.Form.Key != "dk_zamowienia_pr:default" || lease.Parent is null)) ||
            !InvoiceFormPascalHost.SupportsProductAutoHint(lease.Plan.Form, "", field) ||
            !SourceAutoHints.ProductContextAvailable(lease.Context, field))
            throw new ApiException(422, "record_product_source", "Ten formularz nie ma obsługi źródłowych podpowiedzi produktów.");
        // Host flags accept both spellings, "false"/"0" and "true"/"1". A disabled form, a
        // disabled, hidden or read-only field, or any policy block on the field gives 403.
        if (lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0" ||
            lease.Context.HostValues.GetValueOrDefault($"field:{field}:Enabled") is "false" or "0" ||
            lease.Context.HostValues.GetValueOrDefault($"field:{field}:Visible") is "false" or "0" ||
            lease.Context.HostValues.GetValueOrDefault($"field:{field}:ReadOnly") is "true" or "1" ||
            lease.Context.HostValues.ContainsKey($"policy:blocked:{field}"))
            throw new ApiException(403, "record_product_disabled", "Źródłowy skrypt zablokował wybór produktu.");
        // Both lookups' results are discarded here; the run-hook lookup repeats the cart-based
        // hook choice made in SelectProductAsync.
        InvoiceChildService.ProductScripts(lease.Plan, ["fonautohint"], 4);
        InvoiceChildService.ProductScripts(lease.Plan,
            [SourceOperationalForms.UserCart(lease.Plan.Form)
                ? "fonautohintrun" : "fonautohintrunext"], 3);
    }
}
