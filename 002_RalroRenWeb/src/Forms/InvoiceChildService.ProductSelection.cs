/*
 * Searches for products for one invoice line and applies the chosen product, working on a cloned
 * line context inside the database callback of RollbackInvoiceDraftAsync. SearchProductsAsync runs
 * the scripts' fonautohint hook through SourceProductRows and stores the parsed choices, query and
 * field on the line's ChildState. SelectProductAsync later finds a choice by its random id in that
 * stored list and hands it to ApplyProductRow, which runs the fonautohintrunext and fonautohintrun
 * callbacks and may raise a script question back to the client. A search must therefore come
 * before a selection, and a successful selection clears the stored choices. Further helpers
 * preview related tables read-only, run a line's object buttons and test whether the context is a
 * saved invoice or correction.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
    /// <summary>
    /// Every change is made on a clone of the line context, and state.Context is replaced only
    /// after the database callback returns. Any exception on the way leaves the stored line and its
    /// earlier choices as they were, and lease.Commit is never reached.
    /// </summary>
    public async Task<InvoiceChildProductChoices> SearchProductsAsync(
        string module, string key, string? parentId,
        InvoiceChildProductSearchRequest request, CancellationToken ct)
    {
        // Length is checked after trimming, so a null query or one made only of spaces is rejected
        // with 400, as is a 101-character query.
        if (request.Query is null || request.Query.Trim().Length is < 1 or > 100)
        {
            throw new ApiException(400, "invoice_product_search",
                "Wpisz od 1 do 100 znaków nazwy lub symbolu produktu.");
        }
        // Only the two field names that SourceProductRows has default conditions for are accepted.
        // This check runs before any license or session work.
        if (request.Field is not ("nazwa" or "symbol"))
        {
            throw new ApiException(400, "invoice_product_field",
                "Nieobsługiwane pole podpowiedzi produktu.");
        }

        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license);
        // Besides access to the requested module, the license must allow the dk_magazyn programs
        // that the product callbacks query.
        SourceFormProgramAccess.Require(configuration, programs, license,
            module, ["dk_magazyn", "dk_magazyn_lista"]);
        var scope = await ParentScope(module, key, parentId, ct);
        using var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        var state = State(request.ChildSessionId, request.SessionId, scope);
        if (licenses?.DeveloperEnabled == true)
        {
            // With developer mode on, the line's sources are reloaded on every request, so edited
            // scripts take effect without reopening the line.
            state.ReloadSources();
        }
        RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license);
        RequireMutationAllowed(lease.Context, state.SourceIdentity);
        RequireMutationAllowed(state.Context, null);
        RequireProductField(state, request.Field);
        var parent = Parent(lease, request.ParentValues);
        // The clone takes the request's values, so the search sees what the browser shows without
        // committing those values when the search fails.
        var context = FormSessions.Clone(state.Context);
        Apply(state.Plan.Form, context, request.Values);
        var snapshot = drafts.Snapshot(request.SessionId, scope);
        // A draft relation id is passed only for a new document. For an existing document both
        // contexts get null, and the stored document is used instead.
        context.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        parent.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        var query = request.Query.Trim();
        var rows = await database.RollbackInvoiceDraftAsync(configuration, async (c, tx, info, token) =>
        {
            await database.RequireFormScopeAsync(c, tx, info, module, key, parentId, scope, token);
            // The saved parent is read with forUpdate, which holds it for the rest of the callback
            // while the draft rows are materialized.
            await RequireCurrentSavedParentAsync(c, tx, info, lease, token, forUpdate: true);
            AttachPositionHost(parent, c, tx, info, lease.Plan, token, license);
            var nativeIds = await MaterializeSnapshotAsync(c, tx, info, state.Plan.Form, snapshot, scope, token,
                row => InvoiceSavedDeletion.Run(forms, pascal, database, lease.Plan, parent, scope,
                    c, tx, info, row, token));
            // The script host must see the line under its id in the materialized rows, not the
            // session row id. That mapping is restored to state.RowId after the callback.
            context.RecordId = NativeProductRecordId(state, nativeIds).ToString(CultureInfo.InvariantCulture);
            AttachPositionHost(context, c, tx, info, state.Plan, token, license, parent: parent);
            var result = SourceProductRows(state.Plan, context, query, request.Field);
            RequireCompletedSourceOperation(context, parent);
            return result;
        }, ct);
        // Both hosts were bound to the connection and transaction of the finished callback. They
        // are detached before the context is stored, so no later request reuses them.
        context.Host = null;
        parent.Host = null;
        context.RecordId = state.RowId.ToString(CultureInfo.InvariantCulture);
        state.Context = context;
        state.ProductQuery = query;
        state.ProductField = request.Field;
        state.ProductChoices = rows;
        lease.Commit(parent);
        // Only the public part of each choice reaches the client. The second value is true when 20
        // or more rows came back, meaning the list may be cut short.
        return new InvoiceChildProductChoices([.. rows.Select(choice => choice.Public)], rows.Count >= 20);
    }

    /// <summary>
    /// The choice id must come from the last SearchProductsAsync on this line. Otherwise the
    /// request fails with 409, including after an earlier selection has cleared the list.
    /// </summary>
    public async Task<InvoiceChildResult> SelectProductAsync(
        string module, string key, string? parentId,
        InvoiceChildProductSelectRequest request, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license);
        SourceFormProgramAccess.Require(configuration, programs, license,
            module, ["dk_magazyn", "dk_magazyn_lista"]);
        var scope = await ParentScope(module, key, parentId, ct);
        using var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        var state = State(request.ChildSessionId, request.SessionId, scope);
        if (licenses?.DeveloperEnabled == true)
        {
            state.ReloadSources();
        }
        RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license);
        RequireMutationAllowed(lease.Context, state.SourceIdentity);
        RequireMutationAllowed(state.Context, null);
        // The field is the one stored by the last search, not one sent with this request, so the
        // callbacks get the same field that produced the choice.
        RequireProductField(state, state.ProductField);
        var choice = state.ProductChoices.SingleOrDefault(item => item.Public.Id == request.ChoiceId)
            ?? throw new ApiException(409, "invoice_product_choice", "Odśwież wyszukiwanie i wybierz produkt z aktualnej listy.");
        var parent = Parent(lease, request.ParentValues);
        var context = FormSessions.Clone(state.Context);
        Apply(state.Plan.Form, context, request.Values);
        var snapshot = drafts.Snapshot(request.SessionId, scope);
        context.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        parent.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        var runs = new List<HookRun>();
        // Both callbacks must exist with three string parameters. ProductScripts throws 422 before
        // any database work when neither of them is defined by any script.
        IReadOnlyList<FormPreparedScript> scripts =
        [
            .. ProductScripts(state.Plan, ["fonautohintrunext", "fonautohintrun"], 3)
        ];
        NativeConfirmationSessions.Reply? confirmation = null;
        // The key joins the line's session id with the choice id. The same request is used for
        // Take and for Issue, so a reply can only answer a question raised for this line and this
        // choice.
        var questionRequest = new FormEventRequest(
            request.SessionId,
            request.Values,
            state.ProductField,
            null, null, null, null,
            $"child-product:{request.ChildSessionId}:{request.ChoiceId}",
            null,
            request.ConfirmationToken,
            request.ConfirmationAnswer) with
        {
            DynamicValues = request.ParentValues
        };
        // When the client sent a token and an answer for an earlier question, this returns that
        // reply; otherwise confirmation stays null and the first script question interrupts the
        // run.
        confirmation = _productQuestions.Take(questionRequest, lease);
        string? selectionState = null;
        try
        {
            // ApplyProductRow is synchronous because it takes ref parameters, so its result is
            // wrapped in a completed task for the callback.
            await database.RollbackInvoiceDraftAsync(configuration,
                (c, tx, info, token) => Task.FromResult(ApplyProductRow(
                    c, tx, info, token, state, lease, context, parent, module, key, parentId, scope, snapshot,
                    license, choice, scripts, runs, triggerCallback: true, ref confirmation, ref selectionState)),
                ct);
        }
        catch (NativeFormConfirmation question)
        {
            // A script question ends the request without committing the lease or storing the
            // context. The line is unchanged, and the client repeats the selection with the answer
            // attached.
            return new InvoiceChildResult(false, state.RowId, state.Version,
                new Dictionary<string, string>(), new Dictionary<string, string>(), [], [])
            {
                ConfirmationRequested = _productQuestions.Issue(
                    questionRequest, lease, question.Question, confirmation,
                    null, null, null, null, null, selectionState)
            };
        }
        context.Host = null;
        parent.Host = null;
        context.RecordId = state.RowId.ToString(CultureInfo.InvariantCulture);
        state.Context = context;
        // Clearing the choices after a successful selection makes every stored choice id
        // single-use. Selecting again needs a new search.
        state.ProductChoices = [];
        state.ProductQuery = "";
        lease.Commit(parent);
        return new InvoiceChildResult(false, state.RowId, state.Version,
            Values(context), Values(parent), runs, [.. context.Messages])
        {
            HostEffects = FormHostEffects.Project(context, true),
            ScriptButtons = state.Plan.Buttons(context)
        };
    }

    /// <summary>
    /// Applies a product chosen from the line's last search inside the rolled-back draft: the
    /// document's lines are written, the line's scripts run the product callbacks (fonautohintrunext
    /// with the row's cells, then fonautohintrun with its source id) and a margin document's line
    /// is recalculated. A script's question is answered from the client's reply or raised to it.
    /// </summary>
    private bool ApplyProductRow(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token,
        ChildState state, FormSessions.Lease lease, PascalExecutionContext context, PascalExecutionContext parent,
        string module, string key, string? parentId, FormSessionScope scope, InvoiceDraftSnapshot snapshot,
        LicenseStatus? license, SourceProductChoice choice, IReadOnlyList<FormPreparedScript> scripts,
        List<HookRun> runs, bool triggerCallback, ref NativeConfirmationSessions.Reply? confirmation,
        ref string? selectionState)
    {
        // Async methods cannot take ref parameters, so the awaited helpers are blocked on here
        // instead. The steps follow the same order as the search callback in SearchProductsAsync.
        database.RequireFormScopeAsync(c, tx, info, module, key, parentId, scope, token).GetAwaiter().GetResult();
        RequireCurrentSavedParentAsync(c, tx, info, lease, token, true).GetAwaiter().GetResult();
        AttachPositionHost(parent, c, tx, info, lease.Plan, token, license);
        var nativeIds = MaterializeSnapshotAsync(c, tx, info, state.Plan.Form, snapshot, scope, token,
            row => InvoiceSavedDeletion.Run(forms, pascal, database, lease.Plan, parent, scope,
                c, tx, info, row, token)).GetAwaiter().GetResult();
        context.RecordId = NativeProductRecordId(state, nativeIds).ToString(CultureInfo.InvariantCulture);
        // A lambda cannot capture a ref parameter, so the reply is copied into a local before the
        // confirmation callbacks are bound.
        var reply = confirmation;
        // The confirmation callbacks are bound only on an InvoiceFormPascalHost. Without a reply,
        // a script's question or input prompt throws NativeFormConfirmation, which
        // SelectProductAsync turns into a confirmation request.
        if (AttachPositionHost(context, c, tx, info, state.Plan, token, license, parent) is InvoiceFormPascalHost host)
        {
            host.ConfirmSourceAction = arguments =>
            {
                var question = NativeSourceQuestion.Read(arguments, context.ActiveHostCallSite);
                return (reply ?? throw new NativeFormConfirmation(question)).Answer(question);
            };
            host.BindSourceInputs(question => (reply ?? throw new NativeFormConfirmation(question)).AnswerInput(question));
        }
        // With triggerCallback false, the product callbacks are skipped, but margin normalization,
        // field validation and the completion check still run.
        if (triggerCallback)
        {
            FormLifecyclePlan.Run(scripts, "fonautohintrunext", context, runs, ["dk_magazyn", state.ProductField, choice.Csv]);
            FormLifecyclePlan.Run(scripts, "fonautohintrun", context, runs, ["dk_magazyn", state.ProductField, choice.SourceId]);
        }
        // This runs after the callbacks, so the margin recalculation starts from the price the
        // product callbacks set.
        NormalizeMarginProduct(state.Plan, parent, context, runs);
        state.Plan.ValidateFields(context);
        RequireCompletedSourceOperation(context, parent);
        return true;
    }

    /// <summary>
    /// Applies a product chosen on a form of its own (a cart, an order ...): with a host on the
    /// caller's transaction the form's product callbacks run against its context, first
    /// fonautohintrunext with the row's cells and then fonautohintrun with its source id, each
    /// when the form's scripts define it. The field is the one the last product prompt named.
    /// </summary>
    internal static Task SelectSourceProductAsync(FormLifecyclePlan plan, PascalExecutionContext context,
        SourceProductChoice choice, DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus? license,
        LicenseService? licenses, IConfiguration configuration, FormSessionScope scope, ProgramSelection? programs,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A missing or empty native:autohint:Field value falls back to nazwa.
        var field = context.HostValues.GetValueOrDefault("native:autohint:Field") is { Length: > 0 } named ? named : "nazwa";
        // A plan with a native record gets its host through AttachSource; any other plan uses
        // Attach.
        if (plan.NativeRecord)
            InvoiceFormPascalHost.AttachSource(context, c, tx, info, plan.Form, plan.Source, true, ct, null, license, configuration);
        else
            InvoiceFormPascalHost.Attach(context, c, tx, info, plan.Form, plan.Source, true, ct, null, license, configuration);
        var runs = new List<HookRun>();
        // Each hook is run only when some script defines it. Filtering first keeps ProductScripts
        // from failing with 422 on a form that has only one of the two callbacks.
        foreach (var (hook, argument) in new[] { ("fonautohintrunext", choice.Csv), ("fonautohintrun", choice.SourceId) })
            if (plan.Scripts.Any(script => script.Script.HookSignatures.ContainsKey(hook)))
                FormLifecyclePlan.Run(ProductScripts(plan, [hook], 3), hook, context, runs, ["dk_magazyn", field, argument]);
        RequireCompletedSourceOperation(context);
        // All work is synchronous, so a completed task is returned after the completion check
        // passes.
        return Task.CompletedTask;
    }

    /// <summary>
    /// This acts only when the parent's id_dt is 0, its id_dl is 3 and the line's stawka_vat is not
    /// 0. A missing stawka_vat counts as not 0. Once it has set stawka_vat to 0, a second call
    /// returns at once.
    /// </summary>
    internal static void NormalizeMarginProduct(FormLifecyclePlan plan,
        PascalExecutionContext parent, PascalExecutionContext context, List<HookRun> runs)
    {
        if (parent.Values.GetValueOrDefault("id_dt") != "0"
            || parent.Values.GetValueOrDefault("id_dl") != "3"
            || context.Values.GetValueOrDefault("stawka_vat") == "0")
        {
            return;
        }
        // With typ_obliczen_sprzedaz equal to 1 the gross price is recalculated; with any other
        // value, including a missing one, the net price is.
        string field = parent.Values.GetValueOrDefault("typ_obliczen_sprzedaz") == "1"
            ? "s_cena_brutto" : "s_cena_netto";
        context.Values["stawka_vat"] = "0";
        var calculation = plan.Event(new FormEventRequest(
            "", new Dictionary<string, string>(), field, null, null, null, null, "keyup", 9), context);
        // With no hook handling the replayed price event, the line would keep its old price with
        // the rate cleared, so the request fails with 422.
        if (calculation.Hooks.Count == 0)
        {
            throw new ApiException(422, "invoice_margin_calculation",
                "Brakuje źródłowego przeliczenia ceny pozycji marży.");
        }

        foreach (var hook in calculation.Hooks)
        {
            FormLifecyclePlan.Run(calculation.Scripts, hook, context, runs, calculation.Arguments);
        }
    }

    /// <summary>
    /// This returns the id that the line's row got when the draft snapshot was materialized.
    /// </summary>
    private static long NativeProductRecordId(ChildState state,
        IReadOnlyDictionary<long, long> nativeIds)
    {
        // A line with RowId 0 has no row in the snapshot yet, so it keeps record id 0.
        if (state.RowId is 0)
        {
            return 0;
        }
        // A row missing from the mapping was removed from the draft after the line was opened, so
        // the request fails with 409.
        if (!nativeIds.TryGetValue(state.RowId, out var nativeId))
        {
            throw new ApiException(409, "invoice_draft_changed",
                "Pozycję usunięto od otwarcia. Odśwież listę pozycji.");
        }
        return nativeId;
    }

    // Product selection is offered when the product field is open for it, as the selection
    // itself requires.
    private static bool ProductSelectionAvailable(ChildState state, LicenseStatus? license)
    {
        // A null or read-only license hides selection. Only an ApiException from the field check
        // becomes false; any other exception still propagates.
        if (license is null || license.ReadOnly) return false;
        try { RequireProductField(state); return true; }
        catch (ApiException) { return false; }
    }

    private static void RequireProductField(ChildState state, string name = "nazwa",
        bool checkHintContext = true)
    {
        // RequireField may fail on its own before the checks below are made.
        SourceControlEnabled.RequireField(state.Context, name);
        // The field must be open in every respect, or the request fails with 422. For example, a
        // host value field:nazwa:ReadOnly of 1 blocks the selection even when the form declares
        // nazwa as visible and editable. The hint context check can be skipped with
        // checkHintContext.
        if ((checkHintContext && !SourceAutoHints.ProductContextAvailable(state.Context, name))
            || !state.Plan.Form.Fields.Any(field => field.Name == name
                && field.Visible && !field.ReadOnly)
            || state.Context.HostValues.ContainsKey($"policy:blocked:{name}")
            || state.Context.HostValues.GetValueOrDefault($"field:{name}:Enabled") is "false" or "0"
            || state.Context.HostValues.GetValueOrDefault($"field:{name}:Visible") is "false" or "0"
            || state.Context.HostValues.GetValueOrDefault($"field:{name}:ReadOnly") is "true" or "1")
        {
            throw new ApiException(422, "invoice_product_unavailable",
                "Źródłowy skrypt zablokował wybór produktu w tej pozycji.");
        }
    }

    internal static IReadOnlyList<FormPreparedScript> ProductScripts(FormLifecyclePlan plan,
        string[] hooks, int count)
    {
        // Each script is narrowed to the requested hooks, so signatures of other hooks do not
        // affect the checks below.
        var scripts = plan.Scripts.Select(script => new FormPreparedScript(
            script.Name, script.Script.ForHooks(hooks))).ToArray();
        // The request is rejected when any narrowed script fails analysis, when any signature has
        // a parameter count other than count or a parameter not typed string (in any letter case),
        // or when no script defines one of the requested hooks.
        if (scripts.Any(script => !script.Script.Analysis.IsSupported ||
            script.Script.HookSignatures.Values.Any(signature =>
                signature.ArgumentCount != count || signature.Parameters.Any(parameter =>
                    !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase))))
            || hooks.Any(hook => !scripts.Any(script => script.Script.HookSignatures.ContainsKey(hook))))
        {
            // At most five diagnostics from the analyses are added to the message.
            var detail = string.Join(" ", scripts.SelectMany(
                    script => script.Script.Analysis.Diagnostics)
                .Take(5).Select(diagnostic => diagnostic.Message));
            throw new ApiException(422, "invoice_product_callback",
                $"Źródłowy callback produktu wymaga nieobsługiwanej funkcji lub sygnatury hosta. {detail}");
        }
        return scripts;
    }

    internal static IReadOnlyList<SourceProductChoice> SourceProductRows(
        FormLifecyclePlan plan, PascalExecutionContext context, string query,
        string field = "nazwa")
    {
        var runs = new List<HookRun>();
        var scripts = ProductScripts(plan, ["fonautohint"], 4);
        // A condition from the host is used only when autohint:Kind is not source and
        // native:autohint:Field names the searched field. Otherwise the default condition below
        // applies.
        var selectionCondition = context.HostValues.GetValueOrDefault("autohint:Kind") != "source"
            && context.HostValues.GetValueOrDefault("native:autohint:Field") == field
            ? context.HostValues.GetValueOrDefault("native:autohint:Condition", "") : "";
        if (selectionCondition.Length == 0)
        {
            // For symbol, only the symbol column is matched. For any other field, the name, symbol
            // and symbol_pro columns are matched.
            selectionCondition = field == "symbol"
                ? "dk_magazyn.symbol LIKE '%[PASTE]%'"
                : "(dk_magazyn.nazwa LIKE '%[PASTE]%' OR dk_magazyn.symbol LIKE '%[PASTE]%' OR dk_magazyn.symbol_pro LIKE '%[PASTE]%')";
        }
        // For a user cart, the user's default warehouse option limits the rows. An option of 4
        // turns condition X into (X) AND (view_dk_magazyn_pr2.idm=4 OR view_dk_magazyn_pr2.idm IS
        // NULL). Values of 0, -1 or non-digit values add nothing.
        var userCart = SourceOperationalForms.UserCart(plan.Form); if (userCart &&
            context.Host is InvoiceFormPascalHost warehouseHost)
        {
            var warehouse = warehouseHost.Database.GetOptions(
                $"domyslny_mag_{context.LoginIdentity.UserId}", "0");
            if (long.TryParse(warehouse, NumberStyles.None,
                CultureInfo.InvariantCulture, out var warehouseId) && warehouseId > 0)
            {
                selectionCondition = $"({selectionCondition}) AND (view_dk_magazyn_pr2.idm={warehouseId.ToString(CultureInfo.InvariantCulture)} OR view_dk_magazyn_pr2.idm IS NULL)";
            }
        }
        // The hook gets four string arguments: an empty first value, the field, the trimmed query
        // and the selection condition.
        FormLifecyclePlan.Run(scripts, "fonautohint", context, runs,
            "", field, query, selectionCondition);
        var rows = new List<SourceProductChoice>();
        // The results of all runs are split on !@#, with empty pieces removed. Each row is split
        // on semicolons, and each cell is cut at its first ##.
        foreach (var row in runs.SelectMany(run => run.Result.Split("!@#", StringSplitOptions.RemoveEmptyEntries)))
        {
            var cells = row.Split(';').Select(cell => cell.Split("##", 2)[0]).ToArray();
            // A row needs at least six cells and a non-zero integer first cell. int.MinValue is
            // skipped because Math.Abs would overflow on it.
            if (cells.Length < 6 || !int.TryParse(cells[0], NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out var sourceId) ||
                sourceId is 0 or int.MinValue)
            {
                continue;
            }
            // The public sign drops the minus sign, while cells[0] keeps it as the source id. For
            // example, -17 is shown as 17 but passed on as -17.
            var sign = Math.Abs(sourceId).ToString(CultureInfo.InvariantCulture);
            // The id is 48 hex characters drawn from 24 random bytes. Choices can only be found
            // again by this id in the stored list, not by position or by source id.
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            // The cells are rebuilt as indexed pairs for the fonautohintrunext callback. For
            // example, cells 12, A, B, ... become 0=12!@#1=A!@#2=B!@#...
            var values = string.Concat(cells.Select((cell, index) =>
                $"{index.ToString(CultureInfo.InvariantCulture)}={cell}!@#"));
            rows.Add(new SourceProductChoice(new InvoiceChildProductChoice(
                id, sign, cells[1], cells[2], cells[3], cells[4], cells[5]), cells[0], values));
            // The check runs after each add, so the 101st valid row fails the whole search with
            // 422.
            if (rows.Count > 100)
            {
                throw new ApiException(422, "invoice_product_callback",
                    "Źródłowy callback produktu przekroczył limit podpowiedzi.");
            }
        }
        if (userCart && context.Host is InvoiceFormPascalHost projectionHost)
        {
            // Only source ids without a leading minus are looked up. Duplicates are dropped before
            // they go into the IN list.
            var sourceIds = rows.Where(row => !row.SourceId.StartsWith('-'))
                .Select(row => row.SourceId).Distinct().ToArray();
            if (sourceIds.Length > 0)
            {
                // When the host's bigdata variable is true, owners are read from dk_magazyn_pr;
                // otherwise they come from view_dk_magazyn_pr2.
                var detail = Convert.ToString(projectionHost.Database.InvokeMember(
                    "GetVariable", "bigdata", "false"),
                    CultureInfo.InvariantCulture) == "true"
                    ? "dk_magazyn_pr" : "view_dk_magazyn_pr2";
                var owners = projectionHost.Database.Query(
                    $"SELECT id,idp FROM {detail} WHERE id IN ({string.Join(',', sourceIds)})");
                var mapping = new Dictionary<string, string>();
                // If an id appears more than once in the result, the last owner read wins.
                while (!owners.End)
                {
                    mapping[owners.Cell(0)] = owners.Cell(1);
                    owners.InvokeMember("Next");
                }
                for (var index = 0; index < rows.Count; index++)
                {
                    // Rows with no owner found keep their ProductId as it was.
                    if (mapping.TryGetValue(rows[index].SourceId, out var productId))
                    {
                        rows[index] = rows[index] with {
                            Public = rows[index].Public with { ProductId = productId }
                        };
                    }
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// This shows a table related to the line without changing it. The line's values go into a
    /// temporary child session, which is closed in the finally block even when the preview throws.
    /// </summary>
    public async Task<LegacyChildTablePreview> PreviewRelatedAsync(
        string module, string key, string? parentId,
        InvoiceChildRelationRequest request, LegacyChildTableService relations,
        CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        var scope = await ParentScope(module, key, parentId, ct);
        using var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        var state = State(request.ChildSessionId, request.SessionId, scope);
        if (licenses?.DeveloperEnabled == true)
        {
            state.ReloadSources();
        }
        RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license);
        Parent(lease, request.ParentValues);
        var snapshot = drafts.Snapshot(request.SessionId, scope);
        // For a new document, the owner id is 0 rather than the line's record id, so the preview
        // is asked for a line that is not yet stored.
        var ownerId = snapshot.ExistingDocument ? state.Context.RecordId : "0";
        var context = FormSessions.Clone(state.Context, ownerId);
        Apply(state.Plan.Form, context, request.Values);
        await database.QueryAsync(async (c, tx, info, token) =>
        {
            // These checks read the saved parent without forUpdate, because nothing is written.
            await database.RequireFormScopeAsync(
                c, tx, info, module, key, parentId, scope, token);
            await RequireCurrentSavedParentAsync(
                c, tx, info, lease, token, forUpdate: false);
            return true;
        }, ct);
        var childScope = scope with
        {
            Module = state.Plan.Form.Module,
            FormKey = state.Plan.Form.Key,
            RecordId = ownerId
        };
        var sessionId = sessions.Create(childScope, state.Plan, context);
        try
        {
            var preview = await relations.PreviewAsync(
                state.Plan.Form.Module, state.Plan.Form.Key, ownerId,
                request.SourceIdentity, request.Limit, request.Offset, ct, sessionId);
            // Every capability flag is cleared and the actions are dropped, so the preview stays
            // read-only whatever the relation service allows.
            return preview with {
                Writable = false, CanAdd = false, CanRemove = false,
                CanEdit = false, CanOpenForm = false, CanPrint = false,
                Actions = []
            };
        }
        finally { sessions.Close(sessionId, childScope); }
    }

    /// <summary>
    /// A saved invoice: a dk_faktury record with a positive id (no sign allowed). Its lines are
    /// edited on the stored document rather than in a new document's draft.
    /// </summary>
    /// <summary>
    /// An object button (an address print, an envelope ...) of an open invoice line: the line's
    /// values as the browser holds them go into a copy of its context, and the object runs as on
    /// any form, owned by the line's table, under the invoice's session scope.
    /// </summary>
    public async Task<FormObjectResult> ObjectAsync(string module, string key, string parentId,
        InvoiceChildObjectRequest request, SourceBrowserStore browsers, CancellationToken ct)
    {
        // Without the shared form-opening service no object can run, so the request fails with 422
        // before the license is checked.
        var owner = sourceForms ?? throw new ApiException(422, "form_open_host",
            "Brak wspólnego serwisu otwierania formularzy.");
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license);
        var scope = await ParentScope(module, key, parentId, ct);
        using var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        var state = State(request.ChildSessionId, request.SessionId, scope);
        RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license);
        Parent(lease, request.ParentValues);
        var context = FormSessions.Clone(state.Context);
        Apply(state.Plan.Form, context, request.Values);
        // The object runs on the copied context under the line's scope, with the line's table as
        // owner and the line's stored print version.
        return await owner.ObjectForContextAsync(state.Plan, context, state.Scope,
            new FormObjectRequest(request.SessionId, request.Button, request.Values, request.Format, request.Country,
                request.Marking, request.Sender ?? "", request.Layout, request.Design, request.SaveLayout,
                request.LayoutRevision, request.ButtonItem),
            browsers, state.Plan.Form.Table, ct, state.StoredPrintVersion);
    }

    /// <summary>
    /// The record id must be plain digits above zero. Values such as -5, +5 or 0 fail, as does any
    /// table other than dk_faktury.
    /// </summary>
    internal static bool SupportsSavedDocument(PascalExecutionContext context) =>
        context.TableName == "dk_faktury"
        && long.TryParse(context.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0;

    internal static void RequireSavedDocument(PascalExecutionContext context)
    {
        if (!SupportsSavedDocument(context))
            throw new ApiException(422, "invoice_saved_document", "Ta operacja wymaga zapisanej faktury. Zapisz dokument i spróbuj ponownie.");
    }

    /// <summary>
    /// On top of the saved-document test, id_korektyref must be an integer above zero. A sign is
    /// accepted in parsing, so -3 parses but fails the comparison.
    /// </summary>
    public static bool SupportsSavedCorrection(PascalExecutionContext context) =>
        context.TableName == "dk_faktury"
        && long.TryParse(context.RecordId, NumberStyles.None,
            CultureInfo.InvariantCulture, out var id) && id > 0
        && long.TryParse(context.Values.GetValueOrDefault("id_korektyref"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var source) && source > 0;

    /// <summary>
    /// This is true only for a saved correction whose form id name is idzakupowa.
    /// </summary>
    internal static bool IsPurchaseCorrection(PascalExecutionContext context) =>
        context.FormIdName == "idzakupowa" && SupportsSavedCorrection(context);

    /// <summary>
    /// Adding rows is refused only when id_dl is 6 and the document is a saved correction. A
    /// missing id_dl allows it.
    /// </summary>
    internal static bool CanAddSavedRows(PascalExecutionContext context) =>
        context.Values.GetValueOrDefault("id_dl") != "6" || !SupportsSavedCorrection(context);
}
