/*
 * Handles one open invoice line form against its parent invoice session: browser events, saving
 * through a shared overload, closing and removing lines. Each public method first checks the
 * license and program access, then resolves the parent scope, takes the parent session lease and,
 * where a line session is involved, finds its state under _gate. EventAsync works only on clones
 * of the line and parent contexts and runs the script hooks inside the callback given to
 * database.RollbackInvoiceDraftAsync. Only after that callback returns are the clones stored in
 * the line state and the lease. Line states live in _children and are dropped after 30 idle
 * minutes whenever State runs.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService
{
    /// <summary>
    /// Applies the browser's line and parent values, runs the source hooks for the event, and
    /// returns the new values of both forms together with the hook runs, messages, host effects and
    /// any open command that was requested.
    /// </summary>
    public async Task<InvoiceChildResult> EventAsync(string module, string key, string parentId,
        InvoiceChildEventRequest request, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license);
        var scope = await ParentScope(module, key, parentId, ct);
        // The lease stays held until the method returns, and it is committed only at the end,
        // after the database callback has finished.
        using var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        var state = State(request.ChildSessionId, request.SessionId, scope);
        // Only when the license service reports developer mode does the state reload its sources
        // before this event is planned.
        if (licenses?.DeveloperEnabled == true)
        {
            state.ReloadSources();
        }
        // Needs both the parent form and the line form, so it runs only once the lease and the
        // line state are known.
        RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license);
        // The parent is checked with the line table's source identity, so a script-disabled table
        // blocks edits just as a disabled form does.
        RequireMutationAllowed(lease.Context, state.SourceIdentity);
        RequireMutationAllowed(state.Context);
        var snapshot = drafts.Snapshot(request.SessionId, scope);
        var parent = Parent(lease, request.ParentValues);
        // All edits go to this clone, so any throw before state.Context is replaced further down
        // leaves the stored line context unchanged.
        var context = FormSessions.Clone(state.Context);
        SourceDynamicControls.Receive(context, request.DynamicValues,
            context.HostValues.GetValueOrDefault("field:$form:Enabled") != "false");
        // A document that is already saved has no draft relation; a new draft gives both contexts
        // the snapshot's relation id.
        context.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        parent.DraftRelationId = snapshot.ExistingDocument ? null : snapshot.RelationId;
        Apply(state.Plan.Form, context, request.Values);
        // A null Field passes this check. A named field must be a visible, editable field of the
        // line form and also a valid identifier, otherwise the event is refused with 422.
        if (request.Field is not null && !state.Plan.Form.Fields.Any(field =>
                field.Name == request.Field && !field.ReadOnly && field.Visible)
            || request.Field is not null && !FormCatalog.ValidIdentifier(request.Field))
        {
            throw new ApiException(422, "invoice_child_event",
                "Zdarzenie nie odpowiada edytowalnemu polu źródłowej pozycji.");
        }
        NativeSelectEditLists.ReceiveCaret(context, request.Field, request.CaretStart);
        // Checks that the button's handler matches the layout under the values just applied,
        // before the event is planned.
        if (request.Button is not null)
        {
            SourceXmlButtons.RequireCurrentHandler(request.Button, request.ButtonItem, context, state.Plan.Layout);
        }
        var eventPlan = state.Plan.Event(new FormEventRequest(request.ChildSessionId, request.Values, request.Field,
            null, null, request.Button, request.ButtonItem, request.EventKind, request.KeyCode), context);
        // openRequested holds at most one open command, and operationCompleted tells the finally
        // block whether that command must be revoked.
        var runs = new List<HookRun>();
        FormOpenCommand? openRequested = null;
        var operationCompleted = false;
        try
        {
            await database.RollbackInvoiceDraftAsync(configuration, async (connection, transaction, info, token) =>
            {
                // Checks the scope and the saved parent again inside the transaction, so a change
                // made since the lease was taken is caught here.
                await database.RequireFormScopeAsync(connection, transaction, info, module, key, parentId, scope, token);
                await RequireCurrentSavedParentAsync(connection, transaction, info, lease, token, true);
                // The button is resolved a second time with database permission conditions, and
                // only when a license service exists.
                if (request.Button is not null && licenses is not null)
                {
                    var layouts = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(forms), database, licenses);
                    var context = await database.GetNavigationPermissionContextAsync(connection, transaction, info, token,
                        LegacyFormLayoutService.RequiredConditions(state.Plan.Layout), state.Plan.Form.Table);
                    SourceXmlButtons.RequireAvailable(request.Button, request.ButtonItem,
                        layouts.Resolve(state.Plan.Layout, license, context));
                }
                // The parent host is attached first so that the line's host further down can
                // receive the parent context.
                AttachPositionHost(parent, connection, transaction, info, lease.Plan, token, license);
                // Writes the draft snapshot into the transaction and returns a map from draft row
                // ids to database ids; the callback handles rows that are saved and deleted.
                var rowMap = await MaterializeSnapshotAsync(connection, transaction, info, state.Plan.Form, snapshot,
                    scope, token, row => InvoiceSavedDeletion.Run(forms, pascal, database, lease.Plan, parent, scope,
                        connection, transaction, info, row, token));
                // A new line (RowId 0) keeps record id 0. An existing line must still be in the
                // map; for example, a RowId removed from the draft since opening gets 409.
                var rowId = state.RowId == 0 ? 0L : rowMap.TryGetValue(state.RowId, out var mapped) ? mapped
                    : throw new ApiException(409, "invoice_draft_changed", "Pozycję usunięto od otwarcia. Odśwież listę pozycji.");
                context.RecordId = rowId.ToString(CultureInfo.InvariantCulture);
                var childHost = AttachPositionHost(context, connection, transaction, info,
                    state.Plan, token, license, parent);
                // For button events, a source form open resolves its command at once and throws it
                // as NativeFormHandoff, which ends the running script and is caught below.
                if (request.Button is not null && childHost is InvoiceFormPascalHost sourceFormHost)
                {
                    sourceFormHost.OpenSourceForm = arguments =>
                    {
                        if (sourceForms is null)
                        {
                            throw new ApiException(422, "form_open_host",
                                "Brak wspólnego serwisu otwierania formularzy.");
                        }
                        throw new NativeFormHandoff(sourceForms.ResolveSourceOpen(state.Plan.Form, scope, context, eventPlan, arguments,
                            connection, transaction, info, license, token));
                    };
                }
                // Hooks run in plan order, and for each hook only the scripts that declare a
                // signature for it run. Arguments are passed only when that signature takes some.
                foreach (var hook in eventPlan.Hooks)
                {
                    foreach (var script in eventPlan.Scripts.Where(script =>
                                 script.Script.HookSignatures.ContainsKey(hook)))
                    {
                        var signature = script.Script.HookSignatures[hook];
                        var hookArguments = signature.ArgumentCount == 0 ? Array.Empty<object>() : eventPlan.Arguments;
                        try
                        {
                            FormLifecyclePlan.Run([script], hook, context, runs, hookArguments);
                        }
                        catch (NativeFormHandoff handoff)
                        {
                            // A second open command in the same event aborts the whole callback
                            // with 422.
                            if (openRequested is not null)
                            {
                                throw new ApiException(422, "form_open_unsupported_multiple",
                                    "Handler może wydać jedno końcowe polecenie otwarcia.");
                            }
                            openRequested = handoff.Command;
                            runs.Add(new HookRun(hook, script.Name, "open_requested"));
                        }
                    }
                }
                // After all hooks, the fields are validated, and neither context may carry a
                // rollback flag or an open source transaction.
                state.Plan.ValidateFields(context);
                RequireCompletedSourceOperation(context, parent);
                return true;
            }, ct);
            operationCompleted = true;
        }
        finally
        {
            // When the callback or anything inside it threw, an open command that was already
            // resolved is revoked; revoking also gets null when no open was requested.
            if (!operationCompleted)
            {
                sourceForms?.RevokeSourceOpen(openRequested);
            }
        }
        // The hosts were attached with the callback's connection and transaction, so they are
        // detached before the contexts are stored.
        context.Host = null;
        parent.Host = null;
        // Restores the draft row id in place of the database id set inside the callback.
        context.RecordId = state.RowId.ToString(CultureInfo.InvariantCulture);
        state.Context = context;
        state.LastUsed = DateTimeOffset.UtcNow;
        // Stores the edited parent clone in the parent session; the line state was replaced just
        // above.
        lease.Commit(parent);
        return new InvoiceChildResult(false, state.RowId, state.Version, Values(context), Values(parent), runs,
            context.Messages.ToArray())
        {
            HostEffects = FormHostEffects.Project(context, true),
            ScriptButtons = state.Plan.Buttons(context),
            OpenRequested = openRequested
        };
    }
    /// <summary>
    /// The public save calls the shared overload with false as its last argument.
    /// </summary>
    public Task<InvoiceChildResult> SaveAsync(string module, string key, string parentId,
        InvoiceChildSaveRequest request, CancellationToken ct) =>
        SaveAsync(module, key, parentId, request, ct, false);

    /// <summary>
    /// A missing id_dokumentu reads as null, so it never matches and throws as well.
    /// </summary>
    private static void RequireInvoiceLineRelation(IReadOnlyDictionary<string, string> row, string relation)
    {
        if (row.GetValueOrDefault("id_dokumentu") != relation)
        {
            throw new ApiException(422, "invoice_draft_scope",
                "Pozycja zmieniła powiązanie z bieżącą fakturą. Wycofano zapis.");
        }
    }

    /// <summary>
    /// Null, empty or "0" count as unlinked. Any other value in either link column, such as "17",
    /// makes the line refuse with 422.
    /// </summary>
    internal static void RequireUnlinkedCorrectionAddition(IReadOnlyDictionary<string, string> row)
    {
        if (row.GetValueOrDefault("id_korekty_pr") is not (null or "" or "0")
            || row.GetValueOrDefault("id_korekty_prf") is not (null or "" or "0"))
        {
            throw new ApiException(422, "invoice_reference_readonly",
                "Nowa pozycja dodana ręcznie nie może nadpisać powiązania korekty z pozycją źródłową.");
        }
    }

    /// <summary>
    /// Checks the same access and session ownership as an event before the line state is dropped.
    /// The draft rows are left as they are.
    /// </summary>
    public async Task CloseAsync(string module, string key, string parentId, string sessionId,
        string childSessionId, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license);
        var scope = await ParentScope(module, key, parentId, ct);
        using var lease = await sessions.AcquireAsync(sessionId, scope, ct);
        var state = State(childSessionId, sessionId, scope);
        RequireProgramAccess(lease.Plan.Form, state.Plan.Form, license);
        lock (_gate)
        {
            _children.Remove(childSessionId);
        }
    }
    /// <summary>
    /// Deletes one draft line by id and version in the database transaction, then removes it from
    /// the drafts after the callback returns.
    /// </summary>
    public async Task RemoveAsync(string module, string key, string parentId, string sessionId, long rowId,
        string version, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(module, license);
        var scope = await ParentScope(module, key, parentId, ct);
        using var lease = await sessions.AcquireAsync(sessionId, scope, ct);
        SourceFormProgramAccess.Require(configuration, programs, license, lease.Plan.Form.Module, [lease.Plan.Form.Table,
            "dk_faktury_pr"]);
        RequireMutationAllowed(lease.Context);
        // Purchase corrections delete from dk_faktury_pr and never allow removing saved rows;
        // other documents delete from dk_faktury_cen.
        var purchase = IsPurchaseCorrection(lease.Context);
        // Exactly one line table with function 1009 or 1019 whose adapter is not disabled must
        // exist. It must also be visible and allow deletion, otherwise the call gets 403.
        var tables = lease.Plan.Layout.ShowTables
            .Where(table => !string.Equals(table.Adapter, "disabled", StringComparison.OrdinalIgnoreCase) && table.Attributes.GetValueOrDefault("function") is "1009" or "1019").ToArray();
        if (tables.Length != 1 || tables[0].Hidden || !LegacyChildActions.Allows(tables[0], "delete"))
        {
            throw new ApiException(403, "child_delete_disabled", "Źródłowa tabela nie pozwala usuwać pozycji.");
        }
        RequireMutationAllowed(lease.Context, tables[0].SourceIdentity);
        var snapshot = drafts.Snapshot(sessionId, scope);
        var row = snapshot.Rows.SingleOrDefault(row => row.Id == rowId);
        // Checking the version means a line edited in another request since the list was read gets
        // 409 instead of being deleted.
        if (row is null || row.Version != version)
        {
            throw new ApiException(409, "invoice_draft_changed", "Pozycja zmieniła się od otwarcia. Odśwież listę pozycji.");
        }
        InvoiceDraftRows.RequireRemovable(row, snapshot.AllowSavedRemove && !purchase);
        await database.RollbackInvoiceDraftAsync(configuration, async (connection, transaction, info, token) =>
        {
            await database.RequireFormScopeAsync(connection, transaction, info, module, key, parentId, scope, token);
            await RequireCurrentSavedParentAsync(connection, transaction, info, lease, token);
            if (purchase)
            {
                // Null means the row is not saved or the link column is missing; only true blocks
                // the delete.
                var referenced = await PurchaseCorrections.RowReferencedAsync(connection, transaction, info, row, token);
                if (referenced == true) throw new ApiException(422, "purchase_correction_reference", "Pozycji powiązanej z korektą zakupu nie można usunąć równoległym procesem.");
            }
            if (purchase) await ExecutePurchaseCorrectionSqlAsync(transaction, info, "DELETE FROM dk_faktury_pr WHERE id=@rowId", new { rowId }, token);
            else await ExecuteQueryboxAsync(connection, transaction, info, "DELETE FROM dk_faktury_cen WHERE id=@rowId", new { rowId });
            return true;
        }, ct);
        // Runs only after the callback returned, so a failed delete leaves the draft row in place.
        drafts.Remove(sessionId, scope, rowId, version);
    }
    /// <summary>
    /// The module must be 04_faktury and parentId must be plain digits, since NumberStyles.None
    /// rejects signs and spaces. The sales key accepts id 0, for example "dk_faktury:idsprzedazowa"
    /// with "0", while the purchase key needs an id above 0.
    /// </summary>
    private async Task<FormSessionScope> ParentScope(string module, string key, string parentId, CancellationToken ct)
    {
        if (module != "04_faktury" || !long.TryParse(parentId, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            || id < 0 || (key != "dk_faktury:idsprzedazowa" && (key != "dk_faktury:idzakupowa" || id <= 0)))
        {
            throw new ApiException(422, "invoice_child_scope", "Pozycje robocze wymagają otwartej faktury lub korekty w obsługiwanym wariancie.");
        }
        var status = await database.GetStatusAsync(ct);
        return FormSessionScope.From(status, module, key, parentId);
    }

    /// <summary>
    /// Module-level access requires both the invoice and the purchase-correction table.
    /// </summary>
    private void RequireProgramAccess(string module, LicenseStatus license) =>
        SourceFormProgramAccess.Require(configuration, programs, license, module, ["dk_faktury", "dk_faktury_pr"]);

    /// <summary>
    /// Checks the parent and the line separately, each against its own module and table.
    /// </summary>
    private void RequireProgramAccess(XmlForm parent, XmlForm child, LicenseStatus license)
    {
        SourceFormProgramAccess.Require(configuration, programs, license, parent.Module, [parent.Table]);
        SourceFormProgramAccess.Require(configuration, programs, license, child.Module, [child.Table]);
    }
    /// <summary>
    /// A form whose plan is a native record gets a source host; otherwise the regular invoice host
    /// is attached. A line host receives the parent context.
    /// </summary>
    private IPascalHost AttachPositionHost(PascalExecutionContext context, DbConnection c, DbTransaction tx,
        ConnectionInfo info, FormLifecyclePlan plan, CancellationToken ct, LicenseStatus license,
        PascalExecutionContext? parent = null) =>
        plan.NativeRecord
            ? InvoiceFormPascalHost.AttachSource(context, c, tx, info, plan.Form, plan.Source, true, ct,
                parent, license, configuration)
            : InvoiceFormPascalHost.Attach(context, c, tx, info, plan.Form, plan.Source, true, ct,
                parent, license, configuration);

    /// <summary>
    /// Open advance or final drafts are refused first. After that, a form or a table that a script
    /// set to "false" or "0" is locked, as is a source control that is not allowed.
    /// </summary>
    private static void RequireMutationAllowed(PascalExecutionContext context,
        string? sourceIdentity = null)
    {
        if (InvoiceAdvanceDraft.Exists(context)) throw InvoiceAdvanceDraft.SaveUnavailable();
        if (InvoiceFinalDraft.Exists(context)) throw InvoiceFinalDraft.Invalid();
        if (context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0"
            || sourceIdentity is not null && !SourceControlEnabled.Allowed(context, sourceIdentity)
            || sourceIdentity is not null && context.HostValues.GetValueOrDefault(
                "table:" + sourceIdentity + ":Enabled") is "false" or "0")
        {
            // Saved-correction documents report invoice_source_locked and all others report
            // form_locked, with the same message.
            throw new ApiException(422, SupportsSavedCorrection(context) ? "invoice_source_locked" : "form_locked", "Źródłowy skrypt zablokował zmianę formularza lub jego pozycji.");
        }
    }

    /// <summary>
    /// Finds the line table by source identity and accepts it only when the relation is valid, the
    /// table is visible and its adapter fits the document kind.
    /// </summary>
    private static LegacyFormShowTable Definition(FormLifecyclePlan parent, string identity, PascalExecutionContext context)
    {
        var table = parent.Layout.ShowTables.SingleOrDefault(table => table.SourceIdentity == identity)
            ?? throw new ApiException(404, "child_table_missing", "Nie znaleziono tej tabeli w źródłowym formularzu.");
        LegacyChildTableService.ValidateRelation(parent.Layout, table);
        var expected = IsPurchaseCorrection(context) ? PurchaseCorrectionTable(table)
            : table.Adapter == "invoice-lines" && table.QueryAttributes.GetValueOrDefault("idname") == "sprzedaz";
        if (!expected || table.Hidden)
        {
            throw new ApiException(422, "invoice_child_source", "Tabela wymaga innego adaptera pozycji.");
        }
        return table;
    }
    /// <summary>
    /// Purges expired states first, so a line idle for 30 minutes fails here with 409. A state
    /// belonging to another parent session or scope fails the same way.
    /// </summary>
    private ChildState State(string id, string parentSession, FormSessionScope scope)
    {
        lock (_gate)
        {
            Purge();
            if (!_children.TryGetValue(id, out var state) || state.ParentSession != parentSession || state.Scope != scope)
            {
                throw new ApiException(409, "invoice_child_session", "Sesja pozycji wygasła lub należy do innej faktury.");
            }
            // A successful lookup refreshes the idle timer.
            state.LastUsed = DateTimeOffset.UtcNow;
            return state;
        }
    }

    private void Purge()
    {
        // The keys are copied with ToArray before removing, because the dictionary cannot change
        // while it is enumerated; this runs inside the _gate lock held by State.
        foreach (var expired in _children.Where(pair => DateTimeOffset.UtcNow - pair.Value.LastUsed >= TimeSpan.FromMinutes(30)).Select(pair => pair.Key).ToArray())
        {
            _children.Remove(expired);
        }
    }

    private async Task<LicenseStatus?> RequireLicense(CancellationToken ct)
    {
        // Without a license service the callers get a null license and pass it on unchanged.
        if (licenses is null) return null;
        var license = await licenses.StatusAsync(ct);
        if (!license.CanUse) throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        return license;
    }
    /// <summary>
    /// Validates the request values against the form and writes them into the given context, which
    /// is a clone in both callers.
    /// </summary>
    private static void Apply(XmlForm form, PascalExecutionContext context, Dictionary<string, string>? values)
    {
        // A null map, more than 1000 entries, more than 2,000,000 bytes or any name that is not
        // editable all fail with 400. For example, "ilosc" with "2" counts 6 bytes.
        if (values is null || values.Count > 1000
            || values.Sum(MutableBytes) > 2_000_000L
            || values.Keys.Any(name => !AssignableFields(form).Contains(name)))
        {
            throw new ApiException(400, "unknown_field", "Żądanie zawiera pole spoza edytowalnego źródłowego formularza.");
        }
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values)
        {
            // Single compares names case-insensitively; the name is already known to exist from
            // the check above.
            var field = form.Fields.Single(field => string.Equals(field.Name, pair.Key, StringComparison.OrdinalIgnoreCase));
            normalized[pair.Key] = CanonicalSelection(form, field, pair.Value);
        }
        // Correction link columns of a purchase line may never be sent. On a saved-correction
        // invoice, id_korektyref may be sent only with its current value, where null counts as
        // empty.
        if (form.Table == "dk_faktury_pr"
                && normalized.Any(pair => LinkedCorrectionField(pair.Key))
            || form.Table == "dk_faktury" && SupportsSavedCorrection(context)
                && normalized.TryGetValue("id_korektyref", out var reference)
                && (reference ?? "") != context.Values.GetValueOrDefault("id_korektyref", ""))
        {
            throw new ApiException(422, "invoice_reference_readonly",
                "Powiązania korekty pochodzą ze źródłowego skryptu i nie mogą zostać zmienione przez edycję pozycji.");
        }
        FormLifecyclePlan.NormalizeSourceInput(form, normalized);
        FormService.ValidateNativePolicy(form, context, normalized, null, false);
        FormService.ValidateNativeInput(form, normalized);
        // Null values are stored as empty text.
        foreach (var pair in normalized) context.Values[pair.Key] = pair.Value ?? "";
    }
    /// <summary>
    /// The parent document's values as the browser holds them, checked and applied to a copy of
    /// the parent session's context; the session itself changes only when the caller commits.
    /// </summary>
    private static PascalExecutionContext Parent(FormSessions.Lease lease, Dictionary<string, string>? values)
    {
        var parent = FormSessions.Clone(lease.Context);
        Apply(lease.Plan.Form, parent, values);
        return parent;
    }
    // The bytes a request value counts against the limit: its name and its text in UTF-8.
    private static long MutableBytes(KeyValuePair<string, string> pair) =>
        System.Text.Encoding.UTF8.GetByteCount(pair.Key) + System.Text.Encoding.UTF8.GetByteCount(pair.Value ?? "");
    // The fields a request may set: every field of the form that is not read-only.
    private static IReadOnlySet<string> AssignableFields(XmlForm form) =>
        form.Fields.Where(field => !field.ReadOnly).Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
    // The links of a correction line to the line it corrects.
    private static bool LinkedCorrectionField(string name) =>
        name.Equals("id_korekty_pr", StringComparison.OrdinalIgnoreCase) || name.Equals("id_korekty_prf", StringComparison.OrdinalIgnoreCase);
    // Runs one statement with the properties of an anonymous object as its named parameters.
    private static async Task<int> ExecuteAsync(DbConnection c, DbTransaction tx, string sql, object values, CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(c, tx, sql);
        // Each public property becomes a parameter with an @ prefix; for example, new { rowId }
        // binds @rowId.
        foreach (var property in values.GetType().GetProperties())
            RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(command.Parameters, "@" + property.Name, property.GetValue(values));
        return await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Runs on the transaction's own connection.
    /// </summary>
    private static Task<int> ExecutePurchaseCorrectionSqlAsync(DbTransaction tx, ConnectionInfo info, string sql, object values, CancellationToken ct) =>
        ExecuteAsync(tx.Connection!, tx, sql, values, ct);
    /// <summary>
    /// Runs without a cancellation token, so this statement ignores the request's cancellation.
    /// </summary>
    private static Task<int> ExecuteQueryboxAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, string sql, object values) =>
        ExecuteAsync(c, tx, sql, values, CancellationToken.None);

    private static class PurchaseCorrections
    {
        /// <summary>
        /// Whether another purchase-correction line points at this saved line (id_korekty_pr), read
        /// under lock; null for a line that is not saved yet or a table without the link column.
        /// </summary>
        internal static async Task<bool?> RowReferencedAsync(DbConnection c, DbTransaction tx, ConnectionInfo info,
            InvoiceDraftRow row, CancellationToken ct)
        {
            // A line with no positive id is not saved, so no other line can point at it.
            if (row.Id <= 0) return null;
            // Looks in information_schema for the link column in the connection's database, and
            // answers null when the column is absent.
            await using (var column = DatabaseSession.Command(c, tx, "SELECT COUNT(*) FROM information_schema.columns "
                + "WHERE table_schema=@db AND table_name='dk_faktury_pr' AND column_name='id_korekty_pr'"))
            {
                RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(column.Parameters, "@db", info.Database);
                if (Convert.ToInt64(await column.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) == 0) return null;
            }
            // FOR UPDATE locks the referencing row in this transaction, and id<>@row ignores a
            // line that points at itself.
            await using var command = DatabaseSession.Command(c, tx, "SELECT id FROM " + DatabaseSession.Identifier(info.Database)
                + ".`dk_faktury_pr` WHERE id_korekty_pr=@row AND id<>@row LIMIT 1 FOR UPDATE");
            RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(command.Parameters, "@row", row.Id);
            return await command.ExecuteScalarAsync(ct) is not null;
        }
    }

    /// <summary>
    /// A context marked for rollback fails first with its own abort error; after that, any source
    /// transaction depth other than "0" fails with 422.
    /// </summary>
    private static void RequireCompletedSourceOperation(params PascalExecutionContext[] contexts)
    {
        var aborted = contexts.FirstOrDefault(context => context.HostValues.GetValueOrDefault(
            "database:rollbackRequired") == "true");
        if (aborted is not null)
        {
            throw PascalDatabaseHost.SourceAbortFailure(aborted);
        }
        if (contexts.Any(context => context.HostValues.GetValueOrDefault(
            "database:sourceTransactionDepth", "0") != "0"))
        {
            throw new ApiException(422, "source_transaction_open",
                "Źródłowy skrypt nie zakończył transakcji SQL. Pozycja nie została przyjęta.");
        }
    }
    /// <summary>
    /// True only for a native no-selection field whose value is exactly "0".
    /// </summary>
    public static bool AllowsNoSelection(XmlForm form, FormField field, string? value) =>
        FormLifecyclePlan.NativeNoSelectionField(form, field) && value == "0";
    /// <summary>
    /// In a native no-selection field, null or empty becomes "0", while "5" stays "5". Other fields
    /// keep their value as sent.
    /// </summary>
    public static string? CanonicalSelection(XmlForm form, FormField field, string? value)
    {
        if (!FormLifecyclePlan.NativeNoSelectionField(form, field) || !string.IsNullOrEmpty(value)) return value;
        return "0";
    }
    public static void NormalizeNoSelections(XmlForm form, IDictionary<string, string> values) =>
        FormLifecyclePlan.NormalizeNativeSelections(form, values);

    /// <summary>
    /// Copies the values with case-insensitive keys for the response.
    /// </summary>
    private static Dictionary<string, string?> Values(PascalExecutionContext context) =>
        context.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
}
