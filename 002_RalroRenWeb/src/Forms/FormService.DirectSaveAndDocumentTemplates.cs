/*
 * Covers three server-side form flows that share the session lease, the form catalog and the
 * database helper. A save can take a direct path: the request is sent through the form event
 * pipeline as a save action, and the modal flow's recorded save is then turned into a save result,
 * or into a pending-prompt result that the client answers and resumes. Document-template
 * operations take the lease, check that the form definition and record version are unchanged, and
 * then either rewrite the print definitions of the form's node inside a ReadCommitted write
 * transaction or read, download and fill ODT templates in a query. Clearing field bindings works
 * on a clone of the session context, empties the bound fields, runs change hooks only for fields
 * whose value really changed, and commits the clone to the lease after the transaction succeeds.
 * Smaller helpers open a document draft's target form, read the template query slots and make safe
 * file names.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Integrations;
using RalroRen.Web.Licensing;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Builds a copy whose value dictionaries are new case-insensitive copies, so later changes do
    /// not reach the caller's dictionaries. Every continuation field (resume, confirmation, input,
    /// selection, tab) is reset, so the copy is a fresh save rather than an answer to a pending
    /// prompt.
    /// </summary>
    static SaveFormRequest CopyDirectSaveRequest(SaveFormRequest request) => request with
    {
        Values = new Dictionary<string, string>(request.Values, StringComparer.OrdinalIgnoreCase),
        DynamicValues = request.DynamicValues is null
            ? null
            : new Dictionary<string, string>(request.DynamicValues, StringComparer.OrdinalIgnoreCase),
        ResumeToken = null,
        ConfirmationToken = null,
        ConfirmationAnswer = null,
        InputAnswer = null,
        InputCancelled = null,
        SelectionToken = null,
        SelectedId = null,
        SelectedTab = 0
    };

    /// <summary>
    /// Returns true only for a native record form that is neither an invoice nor a setup form and
    /// has no parent lease. It must also have no pending document draft, no virtual result dialog
    /// flag, no warehouse foreign key, neither of the two invoice tables, no invoice-child saved
    /// document, no virtual main table and no user cart. If any of these conditions fails, the save
    /// is not eligible for the direct path.
    /// </summary>
    static bool DirectSaveEligible(FormSessions.Lease lease, bool allowPrivateFormDraft = false)
    {
        // With no draft relation id the check passes. Otherwise it passes only when private form
        // drafts are allowed and the source form draft's relation id equals it.
        var draftMatches = lease.Context.DraftRelationId is null
            || (allowPrivateFormDraft
                && SourceFormDraft.Get(lease.Context)?.RelationId == lease.Context.DraftRelationId);
        return lease.Plan.NativeRecord && !lease.Plan.NativeInvoice && !lease.Plan.NativeSetup
            && lease.Parent is null && draftMatches
            && SourceDocumentDraft.Get(lease.Context) is null
            && !lease.Context.HostValues.ContainsKey("native:virtual-result-dialog")
            && !SourceWarehouseForeignKey.Form(lease.Plan.Form)
            && lease.Plan.Form.Table is not "dk_faktury" and not "dk_faktury_pr"
            && !InvoiceChildService.SupportsSavedDocument(lease.Context)
            && (string?)lease.Plan.SourceTable.Attribute("maintable") != "virtual"
            && !SourceOperationalForms.UserCart(lease.Plan.Form);
    }

    async Task<FormSaveResult> DirectSaveAsync(
        string module,
        string key,
        string id,
        SaveFormRequest request,
        CancellationToken ct)
    {
        // The direct save runs as an event of an open form session, so a request without a session
        // id is rejected with 409.
        if (request.SessionId is null)
            throw new ApiException(409, "form_session_required",
                "Kontynuacja zapisu wymaga otwartego formularza.");
        // The positional nulls leave field, button and other event inputs unset. The action is
        // "save-close" or "save" for a new save but null when a resume token is present, so the
        // event resumes a suspended flow instead of starting another save. Confirmation, selection
        // and input answers are passed on so an earlier prompt can be answered.
        var event_ = new FormEventRequest(
            request.SessionId,
            request.Values,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            request.ConfirmationToken,
            request.ConfirmationAnswer,
            request.SelectionToken,
            request.SelectedId,
            null,
            request.ResumeToken,
            false,
            null,
            null,
            request.ResumeToken is null
                ? request.CloseAfterSave ? "save-close" : "save"
                : null,
            request.InputAnswer,
            request.InputCancelled,
            request.SelectedTab) { DynamicValues = request.DynamicValues };
        // The original request is passed as the last argument, so the event core has the save
        // request alongside the event.
        var result = await EventCoreAsync(module, key, id, event_, ct, request);
        // A completed direct save is returned as is, except that it takes the external URLs from
        // the event result.
        if (result.DirectSaveResult is { } direct)
            return direct with { ExternalUrls = result.ExternalUrls };
        // Otherwise the event stopped before a save completed. The result reports not saved and
        // falls back to the route id and to the request's version or "". It carries any
        // confirmation, selection or open request so the client can answer and continue.
        return new FormSaveResult(
            false, false, result.RecordId ?? id,
            result.Version ?? request.Version ?? "", result.SessionId, result.Values,
            result.Hooks, result.Messages, [], [], result.ScriptButtons)
        {
            ConfirmationRequested = result.ConfirmationRequested,
            SelectionRequested = result.SelectionRequested,
            OpenRequested = result.OpenRequested,
            HostEffects = result.HostEffects,
            ExternalUrls = result.ExternalUrls
        };
    }

    /// <summary>
    /// flow.DirectSave holds the request that started the flow, and flow.Save?.Result holds the
    /// save the flow actually recorded. The two are combined with the final event result.
    /// </summary>
    static FormSaveResult DirectSaveOutcome(
        FormSessions.Lease lease,
        PascalExecutionContext context,
        SourceModalFlow flow,
        FormEventResult result)
    {
        var form = lease.Plan.Form;
        var request = flow.DirectSave;
        var save = flow.Save?.Result;
        // A pending confirmation, selection, continued open or reference work means the flow is
        // suspended. The unsaved result keeps the lease id as session id so the client can resume
        // it.
        if (result.ConfirmationRequested is not null || result.SelectionRequested is not null
            || result.OpenRequested?.ContinuationToken is not null
            || result.ReferenceWork is not null)
        {
            return new FormSaveResult(
                false, false, context.RecordId, result.Version ?? lease.Version ?? "",
                lease.Id, result.Values, result.Hooks, result.Messages, [], [],
                result.ScriptButtons)
            {
                ConfirmationRequested = result.ConfirmationRequested,
                SelectionRequested = result.SelectionRequested,
                OpenRequested = result.OpenRequested,
                HostEffects = result.HostEffects,
                ExternalUrls = result.ExternalUrls
            };
        }
        // If the flow finished without any recorded save, there is nothing to report, so the call
        // fails with 409.
        if (save is null)
            throw new ApiException(409, "form_save_result", "Nie uzyskano rzeczywistego wyniku zapisu formularza.");
        // A new blank record is offered only when the save succeeded and neither the client nor a
        // script asked to close. The form must also open a new record after add, and the lease
        // must hold a repeat-add open. The flag is stored on the lease for the follow-up open.
        var reopen = save.Saved && !request.CloseAfterSave
            && !result.CloseRequested && form.NewRecordAfterAdd && lease.RepeatAddOpen is not null;
        // The server accepts the close itself only when the client asked to save, close and
        // complete, the save did not request a close on its own, and the plan needs no close
        // event.
        var acceptCompleted = save.Saved && !save.CloseRequested && request is not null
            && request.CloseAfterSave && request.CompleteClose && !lease.Plan.RequiresCloseEvent;
        lease.RepeatAddReady = reopen;
        // The values returned are read from the stored row through DtoValues, the public setup
        // filter and the private-field projection, not from the session. The session id is null
        // when closing, which ends the client's session. The version comes from the event result,
        // otherwise it is derived from the stored row.
        return new FormSaveResult(
            save.Saved, true, save.ClosedStoredId ?? context.RecordId,
            result.Version ?? Version(save.Stored),
            result.CloseRequested ? null : lease.Id,
            SourcePrivateFields.Project(form, SourceSetupForms.PublicValues(form, DtoValues(context, save.Stored))),
            result.Hooks, result.Messages, [], [], result.ScriptButtons)
        {
            // CloseAccepted stays null unless a close was requested. It is true only when the save
            // produced no closed stored id and either acceptCompleted holds or SourceSaveClose
            // accepts the context.
            NewRecordRequested = reopen,
            HostEffects = result.HostEffects,
            RelatedParent = result.RelatedParent,
            CloseRequested = result.CloseRequested,
            CloseAccepted = result.CloseRequested
                ? save.ClosedStoredId is null && (acceptCompleted || SourceSaveClose.Accepted(context))
                : null,
            PrintDocument = result.PrintDocument,
            ExternalUrls = result.ExternalUrls
        };
    }

    /// <summary>
    /// Runs inside the caller's connection and transaction. It binds the draft to a new-record
    /// context, resolves the target form among those the license allows, checks program access and
    /// the form scope for record "0", and returns an open command whose token carries the scope,
    /// the default values and the draft.
    /// </summary>
    internal FormOpenCommand IssueDocumentDraft(
        FormSessionScope scope,
        string originModule,
        SourceDocumentDraft draft,
        string defaults,
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        LicenseStatus license,
        CancellationToken ct)
    {
        // The draft is bound to an empty new-record context on its parent table before the target
        // form is looked up.
        draft.Bind(new PascalExecutionContext(new Dictionary<string, string>(), "0", draft.ParentTable, "new"));
        // The lookup uses the draft's parent table, variant and owner module, and the filter drops
        // candidates the license does not allow. If no form is found, the draft's own failure is
        // thrown.
        var form = _catalog.ResolveTableForm(
            draft.ParentTable,
            draft.Variant,
            draft.OwnerModule,
            candidate => ProgramAllows(candidate.Module, candidate.Table, license))
            ?? throw SourceDocumentDraft.Failure("Brakuje formularza docelowego dokumentu.");
        RequireProgramAccess(form, license);
        // The method is synchronous, so the async scope check is waited on directly within the
        // caller's transaction.
        _database.RequireFormScopeAsync(c, tx, info, form.Module, form.Key, "0", null, ct)
            .GetAwaiter().GetResult();
        var values = SourceContextRelation.Defaults(defaults, "0", new Dictionary<string, string?>(), false);
        var command = new FormOpenCommand(form.Module, form.Key, "0", form.Caption);
        // The client opens the target form with this token. The token, not the command, carries
        // the defaults and the draft.
        return command with
        {
            OpenToken = _sourceOpens.Issue(scope, command, values, null, null, draft)
        };
    }

    /// <summary>
    /// Reads six slots: "add_query", then "add_query1" to "add_query5". A missing or blank slot is
    /// skipped, so gaps are allowed. Because this is an iterator, legend errors surface only when
    /// the caller enumerates that slot.
    /// </summary>
    static IEnumerable<TemplateQuery> ReadTemplateQueries(
        IReadOnlyDictionary<string, string> attributes)
    {
        for (var slot = 0; slot <= 5; slot += 1)
        {
            var suffix = slot == 0
                ? ""
                : slot.ToString(CultureInfo.InvariantCulture);
            if (!attributes.TryGetValue("add_query" + suffix, out var sql)
                || string.IsNullOrWhiteSpace(sql)) continue;
            var legends = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The legend is a list of "Caption = column" entries separated by ';'. Empty entries
            // are dropped and each entry is trimmed.
            if (attributes.TryGetValue("add_query_legend" + suffix, out var rawLegends))
            {
                foreach (var definition in rawLegends.Split(
                    ';',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // The last '=' splits the entry, so a caption may itself contain '='. For
                    // example, "Net = gross = net_sum" gives the caption "Net = gross" and the
                    // column "net_sum". An entry with no '=', or one starting with it, leaves an
                    // empty caption and fails below.
                    var separator = definition.LastIndexOf('=');
                    var caption = separator > 0
                        ? definition[..separator].Trim()
                        : "";
                    var column = separator > 0
                        ? definition[(separator + 1)..].Trim()
                        : "";
                    // A caption must be 1 to 255 characters and the column must match
                    // TemplateMarker. Otherwise the call fails with 422, and the message names the
                    // slot.
                    if (caption.Length < 1 || caption.Length > 255 || !TemplateMarker.IsMatch(column))
                        throw new ApiException(
                            422,
                            "document_template_legend",
                            "Niepoprawny opis pola szablonu dla " + "add_query" + suffix +
                            ". Użyj zapisu Opis = identyfikator;");
                    // Columns matching SecretTemplateField pass validation but are left out of the
                    // legends. A repeated column, compared case-insensitively, keeps its last
                    // caption.
                    if (!SecretTemplateField.IsMatch(column)) legends[column] = caption;
                }
            }
            yield return new TemplateQuery(
                "add_query" + suffix,
                sql,
                legends);
        }
    }

    /// <summary>
    /// Trims the name, turns spaces into underscores and drops parentheses. For example, " Net
    /// price (PLN)" becomes "Net_price_PLN".
    /// </summary>
    static string TemplateColumnName(string column)
        => column.Trim().Replace(" ", "_", StringComparison.Ordinal)
            .Replace("(", "", StringComparison.Ordinal)
            .Replace(")", "", StringComparison.Ordinal);

    public async Task<object> DocumentTemplatesAsync(
        string module,
        string key,
        string id,
        string operation,
        RecordDocumentTemplateRequest request,
        CancellationToken ct)
    {
        using var timing = OperationTrace.Measure("form.document-templates");
        OperationTrace.Form(module, key);
        // The operation must be one of five, the offset must be 0 to 100000, and the search must
        // be non-null and at most 200 characters. All of this is checked before any session or
        // database work.
        if (operation is not ("list" or "save" or "delete" or "download" or "generate")
            || request.Offset is < 0 or > 100000
            || request.Search is null or { Length: > 200 })
            throw new ApiException(400, "document_template_request", "Niepoprawna operacja szablonu dokumentu.");
        ValidateId(id, false);
        var license = await RequireLicense(ct);
        // The lease is held for the whole call, and its scope is built from the database status,
        // module, key and id, so the session must belong to this form and record.
        using var lease = await _sessions.AcquireAsync(
            request.SessionId,
            FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id),
            ct);
        // The call is refused while a modal flow is still pending on the session.
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form, license);
        // Only "save" and "delete" open a mutating ReadCommitted transaction. "list", "download"
        // and "generate" run in a read query.
        var write = operation is "save" or "delete";
        return write
            ? await _database.MutateAsync<object>(_configuration, async (c, tx, info, token) =>
            {
                // The form scope is checked again inside the transaction, this time against the
                // scope the lease was opened with.
                await _database.RequireFormScopeAsync(
                    c, tx, info, module, key, id, lease.Scope, token);
                await RequireResourcePlannerContextAsync(
                    lease.Context, lease.Plan.Form, c, tx, info, token, true);
                var source = _catalog.ReadFormConfig(lease.Plan.Form);
                // Single matches the table on name and on idname, with a missing idname treated as
                // "default". It throws when there is no match or more than one.
                var sourceTable = source.Descendants("tables").Elements("table").Single(t =>
                    (string?)t.Attribute("name") == lease.Plan.Form.Table &&
                    ((string?)t.Attribute("idname") ?? "default") == lease.Plan.Form.Variant);
                // If the stored definition differs from the one the session was planned from, the
                // call fails with 409 and the form must be reopened.
                if (!XNode.DeepEquals(sourceTable, lease.Plan.SourceTable))
                    throw new ApiException(409, "form_changed", "Formularz zmienił definicję. Otwórz go ponownie.");
                // For an existing record, the stored row must still exist and its version must
                // equal the lease version. A new record ("0") skips this check.
                if (id != "0")
                {
                    var stored = await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, id, false, token)
                        ?? throw new ApiException(409, "record_missing", "Rekord już nie istnieje.");
                    if (Version(stored) != lease.Version)
                        throw new ApiException(409, "record_changed", "Rekord zmienił się. Otwórz formularz ponownie.");
                }
                var relationships = await _database.GetRelationshipsAsync(c, tx, info, true, token);
                var node = request.Node;
                // When the request names no node, the node is the parent table of the
                // relationships referencing the form's table. SingleOrDefault throws if more than
                // one distinct parent is found, and gives null if none is.
                if (string.IsNullOrWhiteSpace(node))
                    node = relationships.Where(r => r.ReferencedTable.Equals(
                            lease.Plan.Form.Table, StringComparison.OrdinalIgnoreCase))
                        .Select(r => r.ParentTable).Distinct(StringComparer.OrdinalIgnoreCase)
                        .SingleOrDefault();
                // The node must parse as an invariant decimal with only a decimal point allowed,
                // so signs, spaces and thousands separators fail with 409.
                if (string.IsNullOrWhiteSpace(node) || !decimal.TryParse(
                        node, NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out var nodeValue))
                    throw new ApiException(409, "form_node_required", "Formularz nie ma unikalnego węzła wydruków.");
                // The parsed value is written back, which normalises the text. For example, "007"
                // becomes "7".
                node = nodeValue.ToString(CultureInfo.InvariantCulture);
                if (operation == "save")
                {
                    // Existing definition rows keyed by this node are deleted before the terms are
                    // applied.
                    await _database.ExecuteAsync(c, tx, info, "delete from `drukformularze` where node=@node",
                        new { node }, token);
                    var terms = new Dictionary<string, object?> { ["node"] = node };
                    var clauses = new List<string>();
                    var clauseTerms = new List<int>();
                    // A term with a From value becomes one clause. A term with only To fails with
                    // 422, and a term with neither is skipped. The term's field must be an
                    // existing column of the form's table.
                    for (var i = 0; i < request.Terms.Count; i++)
                    {
                        var from = request.Terms[i].From?.Trim();
                        var to = request.Terms[i].To?.Trim();
                        if (string.IsNullOrEmpty(from))
                        {
                            if (!string.IsNullOrEmpty(to)) throw new ApiException(422, "document_template_term",
                                "Warunek odbiorcy wymaga wartości Od.");
                            continue;
                        }
                        await _database.FindRequiredColumn(
                            c, tx, info, lease.Plan.Form.Table,
                            request.Terms[i].Field, token);
                        terms["field" + i] = request.Terms[i].Field;
                        terms["from" + i] = from;
                        // With one value the tested text is From. With a range it is the larger of
                        // From and To, and it must lie between the stored "from" and "to" JSON
                        // values. The comparison is textual, so "10" sorts before "9". Parameter
                        // names carry the term index, so every clause shares one dictionary.
                        var expression = to is null
                            ? "cast(@from" + i + " as char)"
                            : "greatest(cast(@from" + i + " as char), cast(@to" + i + " as char))";
                        terms["to" + i] = to is null ? from : to;
                        clauses.Add("(f.`nazwa`=@field" + i + " and " + expression + $" >= {MySqlSourceJson.JsonColumnSql("th", "from")} and " + expression + $" <= {MySqlSourceJson.JsonColumnSql("th", "to")})");
                        // The original term index is kept because skipped terms leave gaps. Clause
                        // 0 may come from term 2.
                        clauseTerms.Add(i);
                    }
                    // A save without any clause must name a default template, otherwise it fails
                    // with 422.
                    if (clauses.Count == 0 && (request.DefaultTemplateId is null or 0))
                        throw new ApiException(422, "document_template_default",
                            "Zakres bez warunku musi wskazywać szablon domyślny.");
                    // The default flag is cleared on every row of the node before at most one row
                    // gets it back.
                    await _database.ExecuteAsync(c, tx, info,
                        "update `drukformularze` set domyslny=0 where ident_wezla=@node",
                        new { node }, token);
                    if (request.DefaultTemplateId is { } defaultId)
                    {
                        // The default template must be a type 1 row whose JSON name holds this
                        // module and form key. Otherwise the call fails with 422.
                        var exists = await _database.QueryAsync(c, tx, info,
                            $"select 1 from `szablony` where id=@id and {MySqlSourceJson.JsonColumnSql("nazwa", "module")}=@module and {MySqlSourceJson.JsonColumnSql("nazwa", "form")}=@form and `typ`=1",
                            new Dictionary<string, object?> { ["id"] = defaultId, ["module"] = module, ["form"] = key }, token);
                        if (exists.Count == 0) throw new ApiException(422, "document_template_not_found",
                            "Domyślny szablon nie należy do tego dokumentu.");
                        // An existing mapping of node and template is flagged as default.
                        // Otherwise a new mapping is inserted with the flag set.
                        var existing = await _database.QueryAsync(c, tx, info,
                            "select 1 from `drukformularze` where ident_wezla=@node and ident_szablonu=@id",
                            new Dictionary<string, object?> { ["node"] = node, ["id"] = defaultId }, token);
                        terms["default"] = defaultId;
                        if (existing.Count > 0)
                            await _database.ExecuteAsync(c, tx, info,
                                "update `drukformularze` set domyslny=1 where ident_wezla=@node and ident_szablonu=@default",
                                terms, token);
                        else
                            await _database.ExecuteAsync(c, tx, info,
                                "insert into `drukformularze` (`ident_wezla`,`ident_szablonu`,`domyslny`) values (@node,@default,1)",
                                terms, token);
                    }
                    else if (clauses.Count == 0)
                        throw new ApiException(422, "document_template_default",
                            "Zakres bez warunku musi wskazywać szablon domyślny.");
                    string? condition = null;
                    for (var i = 0; i < clauses.Count; i++)
                    {
                        // A clause uses its term's TemplateId. When that is the default value, it
                        // falls back to the request's default template.
                        terms["template" + i] = request.Terms[clauseTerms[i]].TemplateId != default
                            ? request.Terms[clauseTerms[i]].TemplateId
                            : request.DefaultTemplateId;
                        // condition starts as null, and concatenating null gives "", so the first
                        // clause is added without a leading " or ".
                        condition += (i == 0 ? "" : " or ") + "(ident_szablonu=@template" + i + " and "
                            + clauses[i] + ")";
                    }
                    // Rows of the node matching none of the clause conditions lose the default
                    // flag. When there are no clauses this step is skipped.
                    if (clauses.Count > 0)
                        await _database.ExecuteAsync(c, tx, info,
                            "update `drukformularze` set domyslny=0 where ident_wezla=@node and not (" + condition + ")",
                            terms, token);
                    return new { };
                }
                if (operation == "delete")
                {
                    // Detail rows are removed first through a join on the definition id, and only
                    // then the definition rows of this node and template.
                    await _database.ExecuteAsync(c, tx, info,
                        "delete ds from `drukformularzesc` ds inner join `drukformularze` d on d.id=ds.id_definicji where d.ident_wezla=@node and d.ident_szablonu=@page",
                        new Dictionary<string, object?> { ["node"] = node, ["page"] = request.TemplateId }, token);
                    await _database.ExecuteAsync(c, tx, info,
                        "delete from `drukformularze` where ident_wezla=@node and ident_szablonu=@page",
                        new Dictionary<string, object?> { ["node"] = node, ["page"] = request.TemplateId }, token);
                    // When no node uses the template any more, its type 1 row is deleted and
                    // references to it in other templates' ident_wzor and ident_szablonu are set
                    // to null.
                    var stillUsed = await _database.QueryAsync(c, tx, info,
                        "select 1 from `drukformularze` where ident_szablonu=@page",
                        new Dictionary<string, object?> { ["page"] = request.TemplateId }, token);
                    if (stillUsed.Count == 0)
                    {
                        await _database.ExecuteAsync(c, tx, info,
                            "delete from `szablony` where id=@id and `typ`=1",
                            new Dictionary<string, object?> { ["id"] = request.TemplateId }, token);
                        await _database.ExecuteAsync(c, tx, info,
                            "update `szablony` set ident_wzor=null,ident_szablonu=null where ident_wzor=@id or ident_szablonu=@id",
                            new Dictionary<string, object?> { ["id"] = request.TemplateId }, token);
                    }
                    return new { };
                }
                return await ReadDocumentTemplatesAsync(
                    c,
                    tx,
                    info,
                    token,
                    module,
                    key,
                    id,
                    operation,
                    request,
                    lease.Context,
                    lease.Plan.Form.Table);
            }, true, ct, IsolationLevel.ReadCommitted)
            : await _database.QueryAsync<object>(async (c, tx, info, token) => await ReadDocumentTemplatesAsync(
                c,
                tx,
                info,
                token,
                module,
                key,
                id,
                operation,
                request,
                lease.Context,
                lease.Plan.Form.Table), ct);
    }

    /// <summary>
    /// The read operations of the record's document templates, the dk_templates rows of the form's
    /// table: "list" pages them 50 at a time (one row more tells whether another page exists),
    /// "download" returns the chosen ODT file and "generate" fills it with the record's stored
    /// values under the session's current ones. The revision the client holds must still match.
    /// </summary>
    private async Task<object> ReadDocumentTemplatesAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        CancellationToken token, string module, string key, string id, string operation,
        RecordDocumentTemplateRequest request, PascalExecutionContext context, string table)
    {
        // The table must be allowed before any query, and its name is qualified with the
        // connection's database identifier.
        await _database.RequireTableAllowedAsync("dk_templates", token, true);
        var templates = DatabaseSession.Identifier(info.Database) + ".`dk_templates`";
        if (operation == "list")
        {
            // An empty search matches every row. The pattern wraps the search in '%', so '%' and
            // '_' typed by the user also act as wildcards. Rows come newest id first from the
            // client's offset.
            var rows = await _database.QueryAsync(c, tx, info,
                $"SELECT CAST(id AS CHAR),COALESCE(nazwa,''),COALESCE(kategoria,''),COALESCE(identyfikator,''),{TemplateRevision} " +
                $"FROM {templates} WHERE tabela=@table AND (@search='' OR nazwa LIKE @pattern OR identyfikator LIKE @pattern) " +
                "ORDER BY id DESC LIMIT 51 OFFSET @offset",
                new Dictionary<string, object?>
                {
                    ["table"] = table, ["search"] = request.Search, ["pattern"] = "%" + request.Search + "%",
                    ["offset"] = request.Offset
                }, token);
            return new
            {
                templates = rows.Take(50).Select(row => new
                {
                    id = Convert.ToString(row[0], CultureInfo.InvariantCulture),
                    name = Convert.ToString(row[1], CultureInfo.InvariantCulture),
                    category = Convert.ToString(row[2], CultureInfo.InvariantCulture),
                    identifier = Convert.ToString(row[3], CultureInfo.InvariantCulture),
                    revision = Convert.ToString(row[4], CultureInfo.InvariantCulture)
                }).ToArray(),
                more = rows.Count > 50
            };
        }
        // "download" and "generate" need a template id and the application's print permission.
        if (request.TemplateId is null)
            throw new ApiException(400, "document_template_id", "Wybierz szablon dokumentu.");
        ValidateId(request.TemplateId, false);
        await _database.RequireApplicationPrintAsync(c, tx, info, token);
        // The template must belong to the form's table, so an id from another table reads as
        // missing (404).
        var found = await _database.QueryAsync(c, tx, info,
            $"SELECT COALESCE(nazwa,''),COALESCE(identyfikator,''),tresc,{TemplateRevision} FROM {templates} WHERE id=@id AND tabela=@table",
            new Dictionary<string, object?> { ["id"] = request.TemplateId, ["table"] = table }, token);
        if (found.Count == 0)
            throw new ApiException(404, "document_template_missing", "Nie znaleziono szablonu tego formularza.");
        var template = found[0];
        // The revision is compared as text, and any difference fails with 409 so the client
        // refreshes the list.
        if (Convert.ToString(template[3], CultureInfo.InvariantCulture) != request.Revision)
            throw new ApiException(409, "document_template_changed",
                "Szablon zmienił się. Odśwież listę przed wykonaniem operacji.");
        // The body is stored base64-encoded, as text or as bytes of that text.
        byte[] source;
        // Text that is not valid base64 fails with 422 instead of a format error.
        try
        {
            source = Convert.FromBase64String(template[2] is byte[] stored
                ? System.Text.Encoding.UTF8.GetString(stored)
                : Convert.ToString(template[2], CultureInfo.InvariantCulture) ?? "");
        }
        catch (FormatException)
        {
            throw new ApiException(422, "document_template_file", "Szablon nie zawiera pliku ODT.");
        }
        // An empty body or one over the maximum size fails with 422, and Validate then checks the
        // file's structure before it is used.
        if (source.Length == 0 || source.Length > Printing.RecordOdtTemplate.MaximumBytes)
            throw new ApiException(422, "document_template_file", "Szablon nie zawiera pliku ODT lub przekracza limit 8 MiB.");
        Printing.RecordOdtTemplate.Validate(source);
        if (operation == "generate")
        {
            var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // Stored values are loaded first and session values override them. For example, a
            // stored price "10" with an unsaved edit "12" is filled as "12". A new record uses
            // only session values.
            if (id != "0" && await ReadRecord(c, tx!, info.Database, table, id, false, token) is { } record)
                foreach (var pair in record) values[pair.Key] = pair.Value;
            foreach (var pair in context.Values) values[pair.Key] = pair.Value;
            // Secret columns never reach a generated document.
            foreach (var secret in values.Keys.Where(name => SecretTemplateField.IsMatch(name)).ToArray()) values.Remove(secret);
            // The generation time passed in is the server's local time.
            source = Printing.RecordOdtTemplate.Generate(source, values, DateTime.Now);
        }
        // The file name falls back from the template name to its identifier, then to "Dokument".
        var name = Convert.ToString(template[0], CultureInfo.InvariantCulture);
        return new
        {
            file_name = SafeDocumentName(string.IsNullOrEmpty(name) ? Convert.ToString(template[1], CultureInfo.InvariantCulture) ?? "Dokument" : name),
            content_base64 = Convert.ToBase64String(source),
            mime_type = "application/vnd.oasis.opendocument.text"
        };
    }

    /// <summary>
    /// Replaces path-reserved characters and every \p{C} character (control, format, surrogate
    /// halves) with "_". It then strips one trailing ".odt" in any case, cuts the name to 120
    /// characters and appends ".odt". For example, "Faktura: 1/2.ODT" becomes "Faktura_ 1_2.odt",
    /// and an emoji becomes "__".
    /// </summary>
    static string SafeDocumentName(string name)
    {
        var result = Regex.Replace(name, "[\\\\/:*?\"<>|\\p{C}]", "_");
        if (result.EndsWith(".odt", StringComparison.OrdinalIgnoreCase)) result = result[..^4];
        return result[..Math.Min(result.Length, 120)] + ".odt";
    }

    public async Task<FormEventResult> ClearFieldBindingsAsync(
        string module,
        string key,
        string id,
        FormBindingsClearRequest request,
        CancellationToken ct)
    {
        // A missing request, missing values or an invalid field identifier all give the same
        // Unavailable error.
        if (request is null || request.Values is null || !FormCatalog.ValidIdentifier(request.Field))
            throw SourceFieldBindings.Unavailable();
        ValidateId(id, true);
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        // The related parent's lease is held as well, so the parent can be prepared and checked as
        // unchanged inside the transaction.
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form, license);
        // Clearing is refused for a non-native or unsupported plan, a read-only form or a
        // read-only license.
        if (!lease.Plan.NativeHost || !lease.Plan.Supported || IsReadOnlyForm(lease.Context) || license?.ReadOnly == true)
            throw SourceFieldBindings.Unavailable();
        // The submitted values are validated, normalised and checked against native policy before
        // they touch the context.
        ValidateRequest(lease.Plan.Form, request.Values);
        FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form, request.Values);
        ValidateNativePolicy(lease.Plan.Form, lease.Context, request.Values);
        ValidateNativeInput(lease.Plan.Form, request.Values);
        SourceControlEnabled.RequireField(lease.Context, request.Field);
        // The targets are the fields the form and layout bind to the requested field.
        var targets = SourceFieldBindings.Read(lease.Plan.Form, lease.Plan.Layout, request.Field);
        // All work happens on a clone. The lease receives it only at Commit after the transaction
        // succeeds, so any failure leaves the session as it was.
        var context = FormSessions.Clone(lease.Context);
        var runs = new List<HookRun>();
        var version = lease.Version;
        FormEventResult? result = null;
        FormLifecyclePlan.ApplyBulk(context, () =>
        {
            foreach (var pair in request.Values!) context.Values[pair.Key] = pair.Value ?? "";
        });
        await _database.MutateAsync(_configuration, async (c, tx, info, token) =>
        {
            await _database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            await RequireResourcePlannerContextAsync(context, lease.Plan.Form, c, tx, info, token, true);
            var source = _catalog.ReadFormConfig(lease.Plan.Form);
            var currentTable = source.Descendants("tables").Elements("table").Single(table =>
                (string?)table.Attribute("name") == lease.Plan.Form.Table &&
                ((string?)table.Attribute("idname") ?? "default") == lease.Plan.Form.Variant);
            // If the stored table definition changed since the session was planned, the call fails
            // with 409.
            if (!XNode.DeepEquals(currentTable, lease.Plan.SourceTable))
                throw new ApiException(409, "field_bindings_changed",
                    "Definicja powiązanych pól zmieniła się. Otwórz formularz ponownie.");
            var navigation = await _database.GetNavigationPermissionContextAsync(
                c, tx, info, token, LegacyFormLayoutService.RequiredConditions(lease.Plan.Layout),
                lease.Plan.Form.Table);
            // Layout conditions are resolved against the current, possibly unsaved values instead
            // of the stored record.
            navigation = navigation with { FieldValues = context.Values };
            var layouts = new LegacyFormLayoutService(
                new LegacyFormLayoutCatalog(_catalog), _database, _licenses);
            var resolved = layouts.Resolve(lease.Plan.Layout, license, navigation);
            var currentField = resolved.Fields.SingleOrDefault(field => field.Name == request.Field);
            // The field is forbidden when it is missing or hidden in the resolved layout, blocked
            // by policy, or read-only in the form. The same applies when host flags mark it
            // invisible, disabled or read-only as "false"/"0" or "true"/"1" strings, or the whole
            // form is disabled. Single throws if the form does not define the field exactly once.
            var forbidden = currentField is null || currentField.Hidden
                || context.HostValues.ContainsKey("policy:blocked:" + request.Field)
                || lease.Plan.Form.Fields.Single(field => field.Name == request.Field).ReadOnly
                || context.HostValues.GetValueOrDefault("field:" + request.Field + ":Visible") is "false" or "0"
                || context.HostValues.GetValueOrDefault("field:" + request.Field + ":Enabled") is "false" or "0"
                || context.HostValues.GetValueOrDefault("field:" + request.Field + ":ReadOnly") is "true" or "1"
                || context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0";
            if (forbidden) throw SourceFieldBindings.Unavailable();
            var stored = id == "0"
                ? null
                : await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, id, false, token);
            // An existing record must still exist with the lease's version, otherwise the call
            // fails with 409.
            if (id != "0" && (stored is null || Version(stored) != lease.Version))
                throw new ApiException(409, "record_changed", "Rekord zmienił się. Otwórz formularz ponownie.");
            var parent = await PrepareRelatedParentAsync(
                lease.Parent,
                parentLease,
                lease.Plan.Form,
                id,
                c,
                tx,
                info,
                license,
                token);
            // The native host is attached to this connection and transaction before any script
            // runs, so the SetValue calls below go through it.
            AttachNativeHost(lease.Plan, context, c, tx, info, id, token, license, parent);
            // The snapshot is taken after the submitted values were applied, so only changes made
            // by the clearing and its hooks count as changes.
            var before = new Dictionary<string, string>(context.Values, StringComparer.OrdinalIgnoreCase);
            FormLifecyclePlan.ApplyBulk(context, () =>
            {
                // Each target is set through the host to the empty value SourceFieldBindings.Empty
                // gives for that field.
                foreach (var field in targets) context.Host.Invoke(
                    "SetValue",
                    [field.Name, SourceFieldBindings.Empty(field)]);
            });
            // Change events fire only for non-read-only targets whose value actually changed and
            // that are visible in the resolved layout. Each event runs its hooks in order and
            // collects the runs.
            foreach (var field in targets.Where(field =>
                !field.ReadOnly && before.GetValueOrDefault(field.Name)
                    != context.Values.GetValueOrDefault(field.Name)
                && resolved.Fields.Any(control =>
                    control.Name == field.Name && !control.Hidden)))
            {
                var changeEvent = new FormEventRequest(lease.Id, new(), field.Name, null, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, 0);
                var evt = lease.Plan.Event(changeEvent, context);
                foreach (var hook in evt.Hooks)
                    await FormLifecyclePlan.RunAsync(evt.Scripts, hook, context, runs, evt.Arguments);
            }
            // After the hooks, the fields, native database state, child values and parent are all
            // validated before anything is returned.
            lease.Plan.ValidateFields(context);
            RequireCompletedNativeDatabase(context);
            RequireRelatedChildValues(lease.Parent, context);
            RequireUnchangedRelatedParent(parent, parentLease?.Context);
            if (stored is not null)
            {
                // The record is read again so the returned and committed version matches the row
                // as it stands after the hooks in this transaction.
                var current = await ReadRecord(
                    c, tx, info.Database, lease.Plan.Form.Table, id, false, token)
                    ?? throw new ApiException(409, "record_missing", "Rekord już nie istnieje.");
                version = Version(current);
            }
            FormSessions.ValidateState(context);
            // Only exposed values that differ from the snapshot are returned. A value the client
            // sent is not echoed back unless clearing or a hook changed it.
            result = new FormEventResult(
                lease.Id,
                context.Values
                    .Where(pair => SourcePrivateFields.Expose(lease.Plan.Form, pair.Key)
                        && before.GetValueOrDefault(pair.Key) != pair.Value)
                    .ToDictionary(pair => pair.Key, pair => pair.Value),
                [.. context.Messages],
                runs,
                lease.Plan.Buttons(context))
            { Version = version, HostEffects = FormHostEffects.Project(context, true) };
            return true;
        }, true, ct, IsolationLevel.ReadCommitted, () => id != "0");
        // The clone and the new version replace the lease's state only once the transaction has
        // finished.
        lease.Commit(context, version: version);
        return result!;
    }
}
