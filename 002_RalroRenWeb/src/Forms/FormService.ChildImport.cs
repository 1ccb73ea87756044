/*
 * Imports rows into a child table of a form session and supports child lists with toolbar actions
 * and inline cell scripts. ChildImportAsync checks the license, session lease, access rights,
 * read-only state and the source's import declaration. It then resolves the child form and three
 * Pascal hooks and hashes everything an import depends on into a revision. A call without rows
 * runs the import work in a query and hands back that revision. A call with rows must echo the
 * revision, passes size limits and runs in a transaction, after which invoice draft state is
 * updated and the cloned context is committed to the lease.
 */
using System.Runtime.CompilerServices;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Rows are accepted only when request.Revision equals the revision computed on this call, so
    /// the session version, form fields, values, draft tables, import sequence and hook sources
    /// must all be unchanged since the client received it.
    /// </summary>
    public async Task<object> ChildImportAsync(
        string module,
        string key,
        string parentId,
        ChildImportRequest request,
        CancellationToken ct)
    {
        // allowNew lets parentId "0" stand for a parent document that has not been saved yet.
        ValidateId(parentId, allowNew: true);
        var license = await RequireLicense(ct) ?? throw new ApiException(
            StatusCodes.Status403Forbidden,
            "license_required",
            "Nie można potwierdzić licencji.");
        await RequireImportAccessAsync(license, ct);

        var status = await database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, parentId);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        // The lease stays held for the whole import. Request cancellation, the lease's source
        // continuation and the database's continuation all cancel the linked token, and ct is
        // replaced so every later await observes it.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            ct,
            lease.SourceContinuationCancellation,
            database.SourceContinuationCancellation);
        ct = lifetime.Token;
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form, license);
        if (IsReadOnlyForm(lease.Context))
        {
            throw ReadOnlyFormFailure();
        }
        // The origin action checked is "add" for an unsaved parent ("0") and "edit" otherwise.
        RequireOriginAction(lease.Plan.Form, lease.Context, parentId == "0" ? "add" : "edit", license);
        RequireSaveButton(lease.Plan, lease.Context, false);
        ReceiveRelatedValues(lease, request.Values);
        var source = ChildMenuSource(lease, request.SourceIdentity);
        var import = source.ImportSupport;
        // Import needs an ImportSupport declaration, the HasImport flag and the legacy "add"
        // action on the child source; any one missing is a 422.
        if (import is null || !source.HasImport || !LegacyChildActions.Allows(source, "add"))
        {
            throw new ApiException(
                StatusCodes.Status422UnprocessableEntity,
                "child_import_source",
                "Ta tabela formularza nie udostępnia importu do powiązanego dokumentu.");
        }

        using var xmlDiagnostics = XmlDiagnosticContext.Bind(import.XmlSource);
        SourceFormProgramAccess.Require(
            configuration,
            programSelection,
            license,
            module,
            [import.Table]);
        // All work happens on a clone; only lease.Commit at the end stores it, so any throw before
        // that leaves the lease context as it was.
        var context = FormSessions.Clone(lease.Context);
        var invoiceDraft = SourceChildReadOnly.Invoice(lease, source, _invoiceDrafts);
        if (invoiceDraft is not null && InvoiceAdvanceDraft.Exists(context))
        {
            throw InvoiceAdvanceDraft.SaveUnavailable();
        }
        if (invoiceDraft is not null && InvoiceFinalDraft.Exists(context))
        {
            throw InvoiceFinalDraft.Invalid();
        }
        // For an unsaved parent, rows need somewhere to go: either an invoice draft or a named
        // draft table for this source. Without either the import is refused.
        var namedDraft = parentId == "0" && invoiceDraft is null ? SourceFormDraft.Get(context) : null;
        var draftTable = namedDraft?.Table(source);
        if (parentId == "0" && invoiceDraft is null && draftTable is null)
        {
            throw import.Invalid(
                "child_parent_unsaved",
                "Zapisz dokument przed importem. Tabela nie ma prywatnego bufora pozycji.");
        }
        var isDraft = parentId == "0";
        // The relation id comes first from the invoice draft, then from the draft table, and only
        // for a saved parent without either from the navigation source id.
        var relationId = invoiceDraft is not null
            ? RowId(invoiceDraft.RelationId)
            : draftTable is not null
                ? RowId(draftTable.RelationId)
                : SourceNavigationFormIdentity.SourceId(parentId, context);
        // Sales invoice line handling applies only to a saved parent whose source uses the
        // "invoice-lines" adapter in a native invoice plan.
        var salesInvoiceLine = !isDraft
            && source.Adapter == "invoice-lines"
            && lease.Plan.NativeInvoice;
        var invoiceKind = lease.Context.Values.GetValueOrDefault("id_dl");
        if (salesInvoiceLine && invoiceKind == "6")
        {
            throw InvoiceAdvanceDraft.SaveUnavailable();
        }
        if (salesInvoiceLine && InvoiceDocumentPolicy.HasDedicatedSalesKind(invoiceKind))
        {
            InvoiceChildService.RequireSavedDocument(lease.Context);
        }
        // A saved invoice snapshot is taken only when the saved document is supported, and it must
        // allow adding, have no pending buffer changes and not be a saved correction.
        var savedInvoice = salesInvoiceLine && InvoiceChildService.SupportsSavedDocument(lease.Context)
            ? _invoiceDrafts.Snapshot(lease.Id, scope)
            : null;
        if (savedInvoice is not null)
        {
            if (InvoiceChildService.SupportsSavedCorrection(lease.Context)
                || !savedInvoice.AllowSavedAdd
                || savedInvoice.HasChanges)
            {
                throw import.Invalid(
                    "invoice_lines_pending",
                    "Import wymaga zapisanej faktury z dostępnym dodawaniem pozycji i bez oczekujących zmian w buforze.");
            }
        }
        // The child form is looked up by module, import table and a "table:variant" key,
        // considering only candidates the license's program selection allows; no match throws.
        var childForm = catalog.ResolveNavigationForm(
            module,
            import.Table,
            import.Table + ":" + LegacyChildActions.Variant(source, null),
            candidate => ProgramAllows(candidate.Module, candidate.Table, license))
            ?? throw import.Invalid("child_import_form", "Brak definicji pól formularza tabeli " + import.Table + ".");
        // An empty OnDone falls back to fonTableImportAfter; otherwise a leading '%' is stripped,
        // so "%Done" becomes "Done", and the result must be a valid identifier.
        var ondone = import.OnDone.Length == 0
            ? "fonTableImportAfter"
            : import.OnDone.TrimStart('%');
        if (!FormCatalog.ValidIdentifier(ondone))
        {
            throw import.Invalid("child_import_command", "Nieobsługiwane polecenie ondone w deklaracji importu.");
        }
        // Only the ondone hook can be required, and only when the declaration names one;
        // fonTableImport is the per-row hook and is checked for a single string parameter.
        var hooks = new[]
        {
            ("fonTableImportBefore", ChildImportHook(lease, import, "fonTableImportBefore")),
            ("fonTableImport", ChildImportHook(lease, import, "fonTableImport", row: true)),
            (
                ondone,
                ChildImportHook(
                    lease,
                    import,
                    ondone,
                    @required: import.OnDone.Length != 0)
            ),
        };
        // The revision is the hex SHA-256 of the JSON payload. Values are sorted ordinally so
        // dictionary order cannot change the hash, and each hook contributes its name plus
        // "key=value" source hashes joined by '|', or an empty string when the hook is absent.
        var revision = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new RevisionPayload<
                string,
                string,
                string,
                IReadOnlyList<FormField>,
                KeyValuePair<string, string>[],
                string,
                string,
                IEnumerable<KeyValuePair<string, string>[]>>(
                lease.Id,
                lease.Version,
                SourceChildListCells.Identity(module, key, source).Hash,
                childForm.Fields,
                context.Values.OrderBy(value => value.Key, StringComparer.Ordinal).ToArray(),
                SourceChildReadOnly.InvoiceVersion(invoiceDraft)
                    ?? context.HostValues.GetValueOrDefault("form-draft:tables"),
                lease.Context.HostValues.GetValueOrDefault(ChildImportSequence),
                hooks.Select(hook => new[]
                {
                    new KeyValuePair<string, string>(hook.Item1, hook.Item2 is { } prepared ? string.Join('|', prepared.Script.SourceHashes
                        .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value)) : ""),
                })))));
        var rows = request.Rows;
        // Rows must number 1 to 200, each with at most 500 pairs, and the summed key and value
        // lengths may not exceed 2,000,000. For example, 200 rows of 500 pairs at 20 characters
        // total exactly 2,000,000 and pass. The sum is widened to long before adding.
        if (rows is not null && (request.Revision != revision
            || rows.Count is > 200 or 0
            || rows.Any(row => row.Count > 500)
            || rows.Sum(row => (long)row.Sum(pair =>
                pair.Key.Length + pair.Value.Length)) > 2_000_000))
        {
            throw new ApiException(
                StatusCodes.Status409Conflict,
                "child_import_batch",
                "Import wygasł, został już zapisany albo przekracza limit 200 wierszy i 2 MB. Sprawdź listę przed ponowieniem.");
        }
        // The work object carries every input into ValidateSourceTableImportAsync and returns
        // capturedInvoiceRows, savedInvoiceRows and originalInvoiceIds through its fields, which
        // are read after the database call.
        var work = new ChildTableImport
        {
            owner = this, lease = lease, source = source, import = import, context = context, license = license,
            scope = scope, childForm = childForm, rows = rows, namedDraft = namedDraft, draftTable = draftTable,
            invoiceDraft = invoiceDraft, savedInvoice = savedInvoice, parentId = parentId, relationId = relationId,
            revision = revision, invoiceKind = invoiceKind, isDraft = isDraft, hooks = hooks,
        };
        // The same delegate serves both phases; the transaction argument is asserted non-null with
        // tx!.
        Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task<object>> ChildImportRowsAsync =
            (c, tx, info, token) => work.ValidateSourceTableImportAsync(c, tx!, info, token);
        if (rows is null)
        {
            // Without rows the work runs under QueryAsync and its result is returned directly; the
            // lease context is not committed on this path.
            return await database.QueryAsync<object>(ChildImportRowsAsync, ct);
        }
        // An unsaved parent goes through RollbackInvoiceDraftAsync. A saved parent goes through
        // MutateAsync at ReadCommitted isolation.
        var result = isDraft
            ? await database.RollbackInvoiceDraftAsync<object>(
                configuration,
                ChildImportRowsAsync,
                ct)
            : await database.MutateAsync<object>(
                configuration,
                ChildImportRowsAsync,
                true,
                ct,
                IsolationLevel.ReadCommitted);
        if (isDraft)
        {
            // For drafts, cancellation is checked again after the database call, before any
            // session state is changed.
            ct.ThrowIfCancellationRequested();
        }
        var (capturedInvoiceRows, savedInvoiceRows, originalInvoiceIds) =
            (work.capturedInvoiceRows, work.savedInvoiceRows, work.originalInvoiceIds);
        // Rows captured for an invoice draft replace that draft's source rows for its relation,
        // together with the original invoice ids.
        if (capturedInvoiceRows is not null)
        {
            _invoiceDrafts.ReplaceSourceRows(
                    lease.Id,
                    scope,
                    invoiceDraft!.RelationId,
                    capturedInvoiceRows,
                    originalInvoiceIds);
        }
        if (savedInvoiceRows is not null)
        {
            // Rows from a saved invoice reinitialize its saved state, carrying over the add and
            // remove permissions from the snapshot taken earlier.
            _invoiceDrafts.InitializeSaved(
                    lease.Id,
                    scope,
                    savedInvoiceRows,
                    savedInvoice!.AllowSavedAdd,
                    savedInvoice.AllowSavedRemove);
        }
        lease.Commit(context);
        return result;
    }

    /// <summary>
    /// Scans every plan script for the named hook, allowing at most one definer. A match needs
    /// supported analysis and an accepted signature. A non-row hook needs no arguments or arguments
    /// NativeEmptyHookArguments accepts; a row hook needs none or one by-value string. A script
    /// without the hook still fails when its uses graph has import problems, since absence cannot
    /// then be confirmed. Null is returned only for a missing, non-required hook.
    /// </summary>
    private static FormPreparedScript? ChildImportHook(
        FormSessions.Lease lease,
        SourceTableImport import,
        string name,
        bool required = false,
        bool row = false)
    {
        FormPreparedScript? result = null;
        foreach (var script in lease.Plan.Scripts)
        {
            var prepared = script.Script.ForHooks([name]);
            if (prepared.HookSignatures.TryGetValue(name, out var signature))
            {
                if (result is not null)
                {
                    throw import.Invalid("child_import_pascal_ambiguous", $"Więcej niż jeden skrypt formularza udostępnia {name}.");
                }
                if (!prepared.Analysis.IsSupported)
                {
                    throw new ApiException(
                        StatusCodes.Status422UnprocessableEntity,
                        "child_import_pascal_source",
                        $"Nie można przygotować funkcji importu {name}.",
                        new PascalRuntimeException(prepared.Analysis.Diagnostics));
                }
                if (signature.ArgumentCount != 0
                    && (!row && !NativeEmptyHookArguments.Compatible(prepared, signature)
                        || row && (signature.ArgumentCount != 1
                            || signature.Parameters[0].ByReference
                            || !signature.Parameters[0].Type.Equals("string", StringComparison.OrdinalIgnoreCase))))
                {
                    throw import.Invalid("child_import_pascal_signature", $"Nieobsługiwana sygnatura funkcji importu {name} w {script.Name}.");
                }
                result = new FormPreparedScript(script.Name, prepared);
                // The matching script skips the uses-graph check below, which applies only to
                // scripts where the hook was not found.
                continue;
            }
            var search = prepared.DescribeHookSearch(name);
            if (search.ImportProblems.Count > 0)
            {
                throw import.Invalid("child_import_pascal_source", $"Niepełny graf uses przy szukaniu {name} w {script.Name}.");
            }
        }
        return result ?? (required
            ? throw import.Invalid("child_import_pascal_missing", $"Brak funkcji {name} w skryptach formularza i ich uses.")
            : null);
    }

    // The values a child import revision hashes, in a fixed order.
    private sealed record RevisionPayload<T1, T2, T3, T4, T5, T6, T7, T8>(
        T1 Session, T2 Version, T3 Source, T4 Fields, T5 Values, T6 Draft, T7 Sequence, T8 Hooks);

    private static object? ChildImportDefault(
        SourceTableImport import,
        SourceTableImportField field,
        Column column,
        PascalExecutionContext context,
        FormSessionScope scope,
        DateTime now)
    {
        if (SourceScalarEditors.Managed(field.Editor) && field.Value.Length > 0)
        {
            throw import.Invalid("import_support_metadata", "Metadane importu muszą pochodzić z bieżącej sesji: " + field.Name + ".");
        }
        return field.Editor switch
        {
            "add_idusers" or "modyf_idusers" => scope.UserId,
            "add_idoddzial" => scope.BranchId ?? "0",
            "add_time" or "modyf_time" => column.Type.Contains("int", StringComparison.OrdinalIgnoreCase)
                ? new DateTimeOffset(DateTime.SpecifyKind(now, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
                : now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            _ when field.Value == ":id:" => scope.RecordId,
            _ when field.Value.StartsWith('@') && context.Values.TryGetValue(field.Value[1..], out var supplied) => supplied,
            _ when field.Value.StartsWith('@') || SourceFormDefaults.NeedsAdapter(field.Value) || SourceFormDefaults.Supported(field.Value)
                => throw import.Invalid("import_support_context", "Nie można rozwiązać wartości importu dla pola " + field.Name + "."),
            _ => field.Value,
        };
    }

    /// <summary>
    /// Hashes the source's training XML together with the script's source hashes, sorted ordinally
    /// so the order of the hash map does not alter the fingerprint.
    /// </summary>
    private static string ChildScriptFingerprint(LegacyFormShowTable source, PascalPreparedScript script)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            ChildTrainingXml(source) + string.Join('|', script.SourceHashes
            .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value)))));

    // One toolbar entry of an initialized child list: a button (no parent) or one of its items. A
    // disabled entry stays listed but cannot be run.
    private static void AddAction(string key, string caption, string handler, string? parent,
        List<NavigationContextAction> result, bool visible, bool enabled)
        => result.Add(new NavigationContextAction(key, caption, parent ?? "", visible, enabled,
            enabled ? null : "Przycisk jest wyłączony.", [])
        { Handler = handler, Toolbar = true });

    /// <summary>
    /// Builds toolbar actions from the child list state that initialization stored in the lease;
    /// with no state the list is empty. A button is hidden only by a host value of "false". It is
    /// enabled only for a saved record (RecordId not "0") and when not set to "false". Visible
    /// items get keys "$init/Name/Index" and inherit the button's visibility and enabled state.
    /// </summary>
    private static IReadOnlyList<NavigationContextAction> InitializedButtons(
        FormSessions.Lease lease,
        LegacyFormShowTable source)
    {
        var state = lease.ChildList(source.SourceIdentity);
        if (state is null)
        {
            return [];
        }
        var result = new List<NavigationContextAction>();
        foreach (var button in state.Context.Buttons)
        {
            var visible = state.Context.HostValues.GetValueOrDefault($"button:{button.Name}:Visible") != "false";
            var enabled = lease.Scope.RecordId != "0"
                && state.Context.HostValues.GetValueOrDefault($"button:{button.Name}:Enabled") != "false";
            var parent = "$init/" + button.Name;
            AddAction(parent, button.Caption, button.Handler, null, result, visible, enabled);
            foreach (var item in button.Items.Where(item => item.Visible))
            {
                AddAction(
                    $"{parent}/{item.Index}",
                    item.Caption,
                    item.Handler,
                    parent,
                    result,
                    visible,
                    enabled);
            }
        }
        return result;
    }

    /// <summary>
    /// Static context menu entries from the source come first, followed by the initialized buttons.
    /// </summary>
    private static IReadOnlyList<NavigationContextAction> ChildActions(
        FormSessions.Lease lease,
        LegacyFormShowTable source)
        => NavigationContextMenus.Read(source.Source)
            .Concat(InitializedButtons(lease, source))
            .ToArray();

    /// <summary>
    /// Paging is checked before anything else: Limit 1 to 200 and Offset 0 to 5000. A request
    /// without a session returns an empty initialization without touching the license or database.
    /// </summary>
    public async Task<ChildInitialization> InitializeChildAsync(
        string module,
        string key,
        string parentId,
        SourceChildPreviewRequest request,
        CancellationToken ct)
    {
        if (request.Limit is < 1 or > 200 || request.Offset is < 0 or > 5000)
        {
            throw new ApiException(
                StatusCodes.Status400BadRequest,
                "child_page_invalid",
                "Niepoprawny zakres pozycji dokumentu.");
        }
        if (request.SessionId is null)
        {
            return new ChildInitialization([], []);
        }

        ValidateId(parentId, allowNew: true);
        var license = await RequireLicense(ct) ?? throw new ApiException(
            StatusCodes.Status403Forbidden,
            "license_required",
            "Nie można potwierdzić licencji.");
        using var waitTiming = OperationTrace.Measure("form.child-initialize-session-wait");
        var status = await database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, parentId);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        // The timing span ends as soon as the lease is acquired, so it measures only the wait for
        // the session.
        waitTiming.Dispose();
        return await InitializeChildAsync(lease, license, request, ct);
    }

    /// <summary>
    /// Returns null when the source declares no script. Otherwise exactly one script element and a
    /// resolvable menu script name are required, and the script is prepared with navigation host
    /// capabilities for the inline hook only.
    /// </summary>
    private RalroRen.Web.Pascal.PascalPreparedScript? PrepareChildInlineList(
        string module,
        LegacyFormShowTable source)
    {
        if (source.Source?.Elements("script").Any() != true)
        {
            return null;
        }
        if (SourceChildMenuActions.Script(source) is not { } name
            || source.Source.Elements("script").Count() != 1)
        {
            throw new ApiException(
                StatusCodes.Status422UnprocessableEntity,
                "child_inline_source",
                "Edycja komórki wymaga jednego źródłowego skryptu tabeli.");
        }
        return pascalRuntime
            .WithHostCapabilities(NavigationPascalHost.Capabilities)
            .Prepare(catalog.ResolveScript(module, name), [ChildInlineHook]);
    }

    /// <summary>
    /// A hook that is not defined is silently skipped, unless its uses graph reports import
    /// problems, in which case a Pascal diagnostic is raised. A defined hook must take exactly as
    /// many parameters as arguments are passed, all by-value strings.
    /// </summary>
    private static void RunChildInlineHook(
        PascalPreparedScript script,
        string hook,
        PascalExecutionContext context,
        params object[] arguments)
    {
        if (script.HookSignatures.GetValueOrDefault(hook) is not { } signature)
        {
            var search = script.DescribeHookSearch(hook);
            if (search is not null && search.ImportProblems is { Count: > 0 })
            {
                throw new PascalRuntimeException([
                    new PascalDiagnostic(
                        "child_inline_source",
                        $"Nie można potwierdzić funkcji {hook} w grafie uses.",
                        0,
                        0,
                        hook,
                        search.RootUnit,
                        search.RootSource)
                    {
                        SourceSearch = search,
                    }]);
            }
            return;
        }
        if (signature.ArgumentCount != arguments.Length
            || signature.Parameters.Any(parameter => parameter.ByReference
                || !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ApiException(
                StatusCodes.Status422UnprocessableEntity,
                "child_inline_signature",
                $"Funkcja {hook} wymaga czterech argumentów string.");
        }
        // The message count before execution lets a rejection report only the messages this run
        // added.
        var rollback = context.Messages.Count;
        var result = script.Execute(hook, context, arguments);
        // A result of "false", in any case, blocks the cell change and surfaces the hook's
        // messages to the user.
        if (result.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            throw ApiUserMessages.HookRejected(
                context.Messages.Skip(rollback),
                "Pascal zablokował zmianę komórki. Zmiany wycofano.");
        }
    }
}
