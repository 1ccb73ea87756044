/*
 * Serves paged previews of a form's child tables, together with the actions the grid may offer.
 * Both entry points check the parent id and page range, find the show-table definition in a
 * layout, and run it through ValidateRelation before any rows are touched. A saved parent is read
 * from the database inside one navigation query. An unsaved parent (id 0) is paged from the rows
 * held by its form session. The only state shared between calls is the cached database-status task
 * behind its lock; the static helpers check ids, schema conditions and physical column names.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using RalroRen.Web.Columns;

namespace RalroRen.Web.Forms;

/// <summary>
/// Optional dependencies change behaviour when absent. Without sessions, any request carrying a
/// session id fails with 409. Without programs, CanOpen lets every target form open. drafts is
/// handed to the invoice-row lookup for unsaved documents.
/// </summary>
public sealed class LegacyChildTableService(FormCatalog forms, LegacyFormLayoutCatalog layouts,
    DatabaseSession database, PascalRuntime pascal, LicenseService licenses,
    FormSessions? sessions = null, InvoiceDraftRows? drafts = null,
    ProgramSelection? programs = null, NbpCurrencyHistory? nbpHistory = null,
    FormService? formService = null)
{
    // Stateless view-only plan used to resolve a relation before sizing the preview query.
    private readonly FormPreparation _positionPlans = new(
        forms, InvoiceFormPascalHost.CreateRuntime(pascal));

    // The startup probe is an operator affordance, not a report prerequisite.
    private readonly object _previewStatusGate = new();
    /// <summary>
    /// Holds the most recent status probe and is read and replaced only under _previewStatusGate,
    /// so concurrent previews see one consistent task.
    /// </summary>
    private Task<DatabaseStatus>? _previewStatus;

    private Task<DatabaseStatus> PreviewStatusAsync(CancellationToken ct)
    {
        // Cancellation is checked before taking the lock, so an already-cancelled caller never
        // starts or joins a probe.
        ct.ThrowIfCancellationRequested();
        lock (_previewStatusGate)
        {
            // An unfinished probe is shared by every caller. A finished one, successful or
            // faulted, is replaced by a fresh probe, so a completed status is never reused.
            _previewStatus = _previewStatus?.IsCompleted == false
                ? _previewStatus
                : database.GetStatusSnapshotAsync();
            // WaitAsync lets this caller stop waiting on its own token without cancelling the
            // shared probe that other callers may still await.
            return _previewStatus.WaitAsync(ct);
        }
    }

    // Child rows of a branch are read only for a saved record with stored values,
    // after the branch form has been re-authorized.
    internal async Task<LegacyChildTablePreview> PreviewBranchAsync(FormService owner,
        string module, string key, string parentId, SourceChildPreviewRequest request,
        CancellationToken ct, IReadOnlyList<string>? selectedIds = null)
    {
        // ValidateParentId accepts "0", so the unsaved-parent case has to be rejected explicitly
        // on the next line.
        var id = ValidateParentId(parentId);
        if (id == 0 || request.SessionId is not null || request.Values?.Count > 0)
            throw new ApiException(403, "child_branch_scope",
                "Podgląd pozycji wymaga zapisanego rekordu i zapisanych wartości.");
        // Pages are bounded to 1–200 rows from an offset of 0–5000. For example, a Limit of 0 or
        // an Offset of 5001 yields 400.
        if (request.Limit is < 1 or > 200
            || request.Offset is < 0 or > 5000)
            throw new ApiException(400, "child_page_invalid", "Niepoprawny zakres pozycji dokumentu.");
        // The license is read once and reused for branch authorization, the row read and column
        // resolution.
        var license = await licenses.StatusAsync(ct);
        var sourceLayout = layouts.Get(module, key);
        var search = SourceChildSearch.Normalize(request.Search);
        return await database.QueryNavigationFormAsync(async (connection,
            transaction, info, token) =>
        {
            // Re-authorization runs on the same connection and transaction as the child read
            // below.
            var read = await owner.RequireBranchFormAsync(connection, transaction, info,
                module, key, parentId, request.BranchOrigin, sourceLayout, license, token);
            var form = read.Layout;
            // SingleOrDefault throws if two show tables share one SourceIdentity, rather than
            // picking one.
            var definition = form.ShowTables.SingleOrDefault(candidate =>
                candidate.SourceIdentity == request.SourceIdentity)
                    ?? throw new ApiException(404, "child_table_missing",
                        "Ta tabela podrzędna nie jest dostępna w podglądzie formularza.");
            // A table hidden for this branch gets the same 404 as a missing one, so callers cannot
            // tell the two apart.
            if (!FormService.BranchChildVisible(form, definition))
                throw new ApiException(404, "child_table_missing",
                    "Ta tabela podrzędna nie jest dostępna w podglądzie formularza.");
            var link = ValidateRelation(form, definition);
            var snapshot = await database.ReadExactChildPreviewAsync(connection, transaction,
                info, definition, link, id, request.Limit, request.Offset, module, key,
                license, search, request.SearchOptions, selectedIds, token);
            // Unlike PreviewAsync, Present receives no display values here, so cells are formatted
            // from the raw data alone.
            var terminal = SourceChildListCells.Resolve(definition, license,
                snapshot.SummaryPermissions);
            var display = SourceChildListCells.Present(terminal, snapshot.Data, null, DateTime.Now, token);
            // Only native, default-visible columns survive; hash, image and attachment editors are
            // always dropped from the branch preview.
            var columns = terminal.Columns.Where(column => column.NativePresent
                && SourceColumnPolicy.DefaultVisible(column.Attributes)
                && column.Editor is not ("md5" or "image" or "b64image" or "attachment")).ToArray();
            // Each kept column is mapped to its position in the presented data; a column with no
            // match (-1) is discarded.
            var keep = columns.Select(column => SourceChildListCells.Index(terminal, column, display))
                .Where(index => index >= 0).ToHashSet();
            // The id column is kept whether or not it passed the filter, matched
            // case-insensitively. For example, display columns [id, name, hash] with keep {1} give
            // positions (id,0), (name,1).
            var positions = display.Columns.Select((name, index) => (name, index))
                .Where(column => column.name.Equals("id", StringComparison.OrdinalIgnoreCase)
                    || keep.Contains(column.index)).ToArray();
            var names = positions.Select(column => column.name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Rows are projected onto the same positions in the same order, and aliases and cell
            // text are cut to the retained names, so every part of the data stays aligned.
            var projected = display with
            {
                Columns = [.. positions.Select(column => column.name)],
                Rows = display.Rows.Select(row => (IReadOnlyList<object?>)positions
                    .Select(column => row[column.index]).ToArray()).ToArray(),
                ColumnAliases = display.ColumnAliases.Where(pair => names.Contains(pair.Value))
                    .ToDictionary(),
                CellText = display.CellText.Where(cell => names.Contains(cell.Column)).ToArray()
            };
            // A branch preview is never writable, and it reports only the physical columns that
            // survived the projection.
            return new LegacyChildTablePreview(module, key, parentId,
                terminal with { Columns = columns },
                snapshot.PhysicalColumns.Where(column => names.Contains(column.Name)).ToArray(),
                projected, false, snapshot.Diagnostics, Array.Empty<PascalDiagnostic>())
            {
                Search = search,
                SearchOptions = request.SearchOptions
                    ?? new SourceChildSearchOptions(true, true, true, null, null, null),
                // Decide this grid affordance after the same exact-document authorization
                // as the child rows themselves.
                CanBrowseSelection = SourceTableSelect.Browse(definition) is not null
            };
        }, ct);
    }

    /// <summary>
    /// One page of a form's child table. A saved parent reads its rows from the database; an
    /// unsaved parent (id 0) shows the private rows its open session holds. With a session the
    /// layout resolved for that session decides what is shown and which actions are offered.
    /// </summary>
    public async Task<LegacyChildTablePreview> PreviewAsync(string module, string key, string parentId,
        string sourceIdentity, int limit, int offset, CancellationToken ct, string? sessionId = null,
        IReadOnlyList<string>? selectedIds = null, Dictionary<string, string>? values = null,
        string? search = null, SourceChildSearchOptions? searchOptions = null,
        string? appliedRevision = null, IReadOnlyDictionary<string, string>? retainCellPages = null,
        Func<FormSessions.Lease, LicenseStatus, CancellationToken, Task<ChildInitialization>>? initializeAsync = null,
        Action<LegacyFormShowTable>? warmAsync = null, bool deferEditor = false)
    {
        var id = ValidateParentId(parentId);
        // Same page bounds as the branch preview: a limit of 1–200 and an offset of 0–5000.
        if (limit is < 1 or > 200 || offset is < 0 or > 5000)
            throw new ApiException(400, "child_page_invalid", "Niepoprawny zakres pozycji dokumentu.");
        // Unsaved values and an unsaved parent exist only in an open form session.
        if (sessionId is null && (id == 0 || values?.Count > 0))
            throw new ApiException(403, "child_session_required", "Podgląd niezapisanych pozycji wymaga otwartego formularza.");
        var license = await licenses.StatusAsync(ct);
        // The lease is disposed when the method returns. Its scope combines the probed database
        // status with module, key and parent id.
        using var lease = sessionId is null ? null : await (sessions ?? throw new ApiException(409,
            "form_session_expired", "Sesja formularza wygasła. Otwórz formularz ponownie.")).AcquireAsync(sessionId,
            FormSessionScope.From(await PreviewStatusAsync(ct), module, key, parentId), ct);
        // A session's planned layout takes precedence over the catalog layout for the same module
        // and key.
        var layout = lease?.Plan.Layout ?? layouts.Get(module, key);
        var definition = layout.ShowTables.SingleOrDefault(candidate => candidate.SourceIdentity == sourceIdentity);
        // Here Hidden is the visibility test, whereas the branch preview applies
        // BranchChildVisible.
        if (definition is null || definition.Hidden)
            throw new ApiException(404, "child_table_missing", "Ta tabela podrzędna nie jest dostępna w formularzu.");
        // The relation is validated before warm-up, initialization or any read, so an unsupported
        // relation fails with 422 without side effects.
        var link = ValidateRelation(layout, definition);
        warmAsync?.Invoke(definition);
        // Initialization runs only with both a lease and a callback; its buttons and messages are
        // copied into the result.
        var initialization = lease is not null && initializeAsync is not null
            ? await initializeAsync(lease, license, ct) : null;
        var normalized = SourceChildSearch.Normalize(search);
        // Editing needs an open session and a writable license. NBP history tables are never
        // writable.
        var writable = lease is not null && !license.ReadOnly && definition.Adapter is not "nbp-history";
        // A fresh cache is passed per call. Draft reading is allowed only for an unsaved parent,
        // and double-click resolution is not used here.
        var editor = ResolveRelatedAvailability(definition, sessionId, license, module, new(), false, id == 0, deferEditor);
        LegacyChildTablePreview preview;
        if (id == 0)
        {
            // The private rows of the unsaved document: a new invoice's positions, the draft of a
            // multi-table form or the single-table document draft of this child table.
            var invoice = lease is null ? null : SourceChildReadOnly.Invoice(lease, definition, drafts);
            // Sources are tried in order: invoice positions, then the multi-table form draft for
            // this table, then a single document draft whose child table matches the relation.
            var draft = lease is null || invoice is not null ? null : SourceFormDraft.Get(lease.Context)?.Table(definition)
                ?? (SourceDocumentDraft.Get(lease.Context) is { } single && single.ChildTable == link.ChildTable ? single : null);
            var rows = invoice?.Rows.Select(row => new Dictionary<string, string>(row.Values)).ToArray() ?? draft?.Rows ?? [];
            // Keys come from invoice row ids or draft row keys. Otherwise they are synthetic
            // negatives by position, for example three rows give -1, -2, -3.
            var keys = invoice?.Rows.Select(row => row.Id).ToArray() ?? draft?.RowKeys ?? rows.Select((_, index) => -(long)(index + 1)).ToArray();
            // The header is "id" followed by the union of row keys in first-seen order, any id
            // dropped case-insensitively. For example, rows {a,b} and {b,c} give id, a, b, c.
            var columns = new[] { "id" }.Concat(rows.SelectMany(row => row.Keys)
                .Where(name => !name.Equals("id", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)).ToArray();
            // The id cell is the key as an invariant string, and missing fields become null. All
            // rows are built before paging: with 7 rows, offset 5 and limit 2, rows six and seven
            // are returned.
            var page = rows.Select((row, index) => (IReadOnlyList<object?>)columns.Select(column => column == "id"
                ? keys[index].ToString(CultureInfo.InvariantCulture) : (object?)row.GetValueOrDefault(column)).ToArray())
                .Skip(offset).Take(limit).ToArray();
            // The last flag is true only when rows remain past this page; in the 7-row example, 7
            // > 5 + 2 is false.
            var data = new RowPreview(link.ChildTable, columns, page, limit, offset, rows.Count > offset + limit);
            preview = new LegacyChildTablePreview(module, key, parentId, definition, [], data, writable,
                Array.Empty<string>(), Array.Empty<PascalDiagnostic>())
            {
                // Versions exist only for rows with their own keys, as the draft's edits compare them.
                DraftVersions = draft?.RowKeys is null ? new Dictionary<string, string>() : keys.ToDictionary(
                    rowKey => rowKey.ToString(CultureInfo.InvariantCulture), rowKey => SourceFormDraft.RowVersion(draft, rowKey)),
                RemovableDraftIds = writable && draft?.RowKeys is not null && LegacyChildActions.Allows(definition, "delete")
                    ? keys.Select(rowKey => rowKey.ToString(CultureInfo.InvariantCulture)).ToArray() : null
            };
        }
        else
        {
            // A saved parent is read, resolved and presented inside one navigation query, with the
            // snapshot's display values passed to Present.
            preview = await database.QueryNavigationFormAsync(async (connection, transaction, info, token) =>
            {
                var snapshot = await database.ReadExactChildPreviewAsync(connection, transaction, info, definition,
                    link, id, limit, offset, module, key, license, normalized, searchOptions, selectedIds, token);
                var terminal = SourceChildListCells.Resolve(definition, license, snapshot.SummaryPermissions);
                var display = SourceChildListCells.Present(terminal, snapshot.Data, snapshot.DisplayValues, DateTime.Now, token);
                return new LegacyChildTablePreview(module, key, parentId, terminal, snapshot.PhysicalColumns, display,
                    writable, snapshot.Diagnostics, Array.Empty<PascalDiagnostic>(), snapshot.DisplayValues)
                {
                    LastModifiedSelection = snapshot.LastModifiedId is { } last && appliedRevision is not null
                        ? new SourceChildSelection(appliedRevision, last, snapshot.LastModifiedDiagnostic) : null
                };
            }, ct);
        }
        // A null editor still permits adding through the session editor but not editing or opening
        // a form. Remove depends only on writability and the delete action, and print ignores
        // writability.
        return preview with
        {
            Search = normalized,
            SearchOptions = searchOptions ?? new SourceChildSearchOptions(true, true, true, null, null, null),
            CanAdd = writable && (SourceAllowsAdd(definition) || editor != false && LegacyChildActions.Allows(definition, "add")),
            CanEdit = writable && editor == true && LegacyChildActions.Allows(definition, "edit"),
            CanRemove = writable && LegacyChildActions.Allows(definition, "delete"),
            CanOpenForm = editor == true,
            CanDoubleClick = editor == true && LegacyChildActions.AllowsDoubleClick(definition),
            CanPrint = LegacyChildActions.Allows(definition, "print"),
            CanSelect = writable && LegacyChildActions.Allows(definition, "select"),
            CanBrowseSelection = SourceTableSelect.Browse(definition) is not null,
            Actions = LegacyChildActions.Defined(definition),
            ScriptButtons = initialization?.Buttons ?? [],
            InitializationMessages = initialization?.Messages ?? []
        };
    }

    /// <summary>
    /// The result is three-valued: false closes the editor action, true opens it, and null leaves
    /// it undecided. resolvedTargets caches each (table, variant, defer) lookup, null results
    /// included.
    /// </summary>
    private bool? ResolveRelatedAvailability(LegacyFormShowTable definition, string? sessionId,
        LicenseStatus license, string module,
        Dictionary<(string, string, bool), bool?> resolvedTargets, bool doubleClick = false,
        bool allowDraftRead = false, bool defer = false)
    {
        // With no enabled program selection every form can be opened; otherwise both the form's
        // module and its table must be allowed for the license.
        bool CanOpen(XmlForm form) => programs?.Enabled != true
            || programs.AllowsModule(form.Module, license, false) && programs.AllowsTable(form.Table, license);

        // The live table editor is bound to an open session; without one there is no
        // editor to plan. Document-local sources read the editor's in-memory rows.
        if (sessionId is null || definition.Adapter is not ("source-context"
            or "source-records" or "source-query")
            && (!allowDraftRead || definition.Adapter != "invoice-lines" &&
                (definition.Adapter != "source-read" || definition.ParentLink?.DraftRead is null))) return false;
        SourceTableEdit? edit;
        try
        {
            // Edit metadata that fails to read closes the action instead of failing the preview.
            edit = SourceTableEdit.Read(definition, doubleClick);
            // An invoice's billing-position table in its default variant, with no edit target of
            // its own and a double-click target on dk_bilingi, is never offered an editor.
            if (!doubleClick && edit is null && definition.ParentLink?.ParentTable == "dk_faktury"
                && definition.ParentLink.ChildTable == "dk_bilingi_pr"
                && LegacyChildActions.Variant(definition, null) == "default"
                && SourceTableEdit.Read(definition, true) is { Table: "dk_bilingi" })
                return false;
        }
        catch (ApiException)
        {
            return false;
        }
        // Product-row tables use a fixed conditional variant expression and are looked up under
        // the "04_faktury" menu module.
        var productRows = SourceInvoiceProductRows.List(module, definition);
        var variant = productRows ? "#if#id_dt#idsprzedazowa|0?idsprzedazowa|1?idzakupowa"
            : edit?.Variant ?? LegacyChildActions.Variant(definition, null);
        var child = edit?.Table ?? definition.ParentLink!.ChildTable;
        SourceFormVariant? sourceVariants;
        // Invalid source metadata is not executable. Never degrade it to a child table.
        try { sourceVariants = SourceFormVariant.Parse(variant); }
        catch (ApiException) { return false; }
        // When the variant does not parse into alternatives, the variant string itself is the only
        // candidate.
        IReadOnlyList<string> enumerated = sourceVariants?.Variants ?? [variant];
        bool? result = true;
        // Deferral is applied only to a plain variant, never to a conditional one.
        bool defaultDefer = defer && sourceVariants is null;
        foreach (var enabledVariant in enumerated.Distinct(StringComparer.Ordinal))
        {
            // Program restrictions may swap the variant for this license before the lookup.
            string selected = programs?.Restrictions?.ResolveVariant(child, enabledVariant, license)
                ?? enabledVariant;
            var targetKey = (child, selected, defaultDefer);
            if (!resolvedTargets.TryGetValue(targetKey, out var targetOpen))
            {
                using (OperationTrace.Measure("form.child-target-lookup"))
                {
                    var menuModule = productRows ? "04_faktury" : module;
                    // Popup-module tables and embedded planner branches are resolved through the
                    // planner target; all other tables go through the catalog's editor
                    // availability.
                    targetOpen = definition.Attributes.ContainsKey("_g5_popup_module")
                        // A planner source and every table-specific child target carry
                        // child ownership. Resolve that actual embedded branch.
                        || definition.EmbeddedPlanner && child == "dk_planner"
                        ? SourcePlanner.Target(forms, definition, menuModule, selected, CanOpen,
                            child, true, null) is not null
                        : forms.PreviewEditorAvailability(child, selected, menuModule, license, CanOpen,
                            defaultDefer);
                    resolvedTargets[targetKey] = targetOpen;
                }
            }
            // A specific unavailable target closes the action. An unresolved default
            // keeps the whole decision open.
            if (targetOpen == false) return false;
            // Example: with variants A and B, A true and B null yields null, while any false
            // returns false at once.
            if (targetOpen is null) result = null;
        }
        return result;
    }

    /// <summary>
    /// Adding through the source is allowed only when the add action is permitted and no dedicated
    /// add editor is defined; unreadable edit metadata yields false.
    /// </summary>
    public static bool SourceAllowsAdd(LegacyFormShowTable definition)
    {
        if (!LegacyChildActions.Allows(definition, "add")) return false;
        try { return SourceTableEdit.Read(definition, adding: true) is null; }
        catch (ApiException) { return false; }
    }

    /// <summary>
    /// Only the relation shapes recognised below are accepted, and for most of them the stored
    /// ParentLink must equal a link re-derived from the query attributes. Anything else fails with
    /// 422.
    /// </summary>
    public static LegacyParentLink ValidateRelation(LegacyFormLayout layout,
        LegacyFormShowTable definition)
    {
        var link = definition.ParentLink;
        // An NBP history table returns as soon as its derived link equals the stored one,
        // bypassing the parent-field and token checks further down.
        if (definition.Adapter == "nbp-history"
            && layout.ShowTables.Any(table => table.SourceIdentity == definition.SourceIdentity)
            && NbpCurrencyHistory.TryLink(layout.Table, definition.QueryAttributes,
                definition.Columns) is { } historyLink
            && historyLink == link)
            return historyLink;
        // Whitespace is removed, so "dk_faktury_pr.id_dokumentu = :id:" matches the literal
        // filters below.
        var filter = Regex.Replace(definition.QueryAttributes.GetValueOrDefault("where", ""), @"\s+", "");
        // Invoice lines are accepted only for this exact table, field and filter.
        var attachedDocument = layout.Table == "dk_faktury"
            && definition.Adapter == "invoice-lines"
            && link?.ChildTable == "dk_faktury_pr"
            && link.ChildField == "id_dokumentu"
            && filter == "dk_faktury_pr.id_dokumentu=:id:";
        var communicationClosure = layout.Table == "dk_smel"
            && definition.Adapter == "communication-closures"
            && link?.ChildTable == "dk_smel_pr"
            && link.ChildField == "id_rel"
            && filter == "dk_smel_pr.id_rel=:id:";
        // A source-records link must equal the one recomputed from the table and where attributes.
        var sourceRecord = definition.Adapter == "source-records"
            && link is not null
            && SourceChildRelation.TryLink(layout.Table,
                definition.QueryAttributes.GetValueOrDefault("table"),
                definition.QueryAttributes.GetValueOrDefault("where", "")) == link;
        var contextRecord = definition.Adapter == "source-context"
            ? SourceContextRelation.TryLink(layout.Table,
                definition.QueryAttributes.GetValueOrDefault("table"),
                definition.QueryAttributes.GetValueOrDefault("where", ""))
            : null;
        // An automatic relation field replaces the derived child field before the comparison with
        // the stored link.
        if (contextRecord is not null && SourceShowTableRelation.AutoRelationField(
            definition.QueryAttributes, contextRecord.ChildTable) is { } sourceRelationField)
            contextRecord = contextRecord with { ChildField = sourceRelationField };
        var sourceContext = definition.Adapter == "source-context"
            && link is not null && contextRecord == link;
        // A source-query table is checked only for a stored query and a derivable joined relation,
        // not for link equality.
        var sourceQuery = definition.Adapter == "source-query"
            && link?.Query is not null
            && SourceJoinedRelation.TryLink(layout.Table, definition.QueryAttributes) is not null;
        // A source-read table matches when its recomputed read SQL equals the stored SQL text.
        var sourceRead = definition.Adapter == "source-read"
            && link?.ReadQuery is not null
            && SourceReadTableQuery.TryLink(layout.Table, definition.QueryAttributes,
                definition.Columns)?.ReadQuery?.Sql == link.ReadQuery.Sql;
        // Every accepted shape must point from the layout table's id with the token of its kind
        // and name the child table. For source-read only the first table is compared, so "dk_a,
        // dk_b" compares "dk_a".
        if (layout.ShowTables.Any(t => t.SourceIdentity == definition.SourceIdentity)
            && (attachedDocument || communicationClosure || sourceRecord || sourceContext || sourceQuery || sourceRead)
            && link is not null
            && link.ParentTable == layout.Table
            && link.ParentField == "id"
            && link.ParentToken == (sourceRead ? ":read:"
                : sourceQuery ? ":query:"
                    : sourceContext ? ":context:" : ":id:")
            && (sourceRead
                ? definition.QueryAttributes.GetValueOrDefault("table", "").Split(',', 2)[0].Trim()
                : definition.QueryAttributes.GetValueOrDefault("table")) == link.ChildTable)
        {
            // A host containing query, groupby or having clauses must provide its own adapter.
            if (!sourceRead && (definition.QueryAttributes.ContainsKey("groupby")
                || definition.QueryAttributes.ContainsKey("having")
                || definition.QueryAttributes.ContainsKey("query")))
                throw new ApiException(422, "child_query_unsupported",
                    "Dodatkowa struktura zapytania tabeli podrzędnej wymaga adaptera hosta.");
            // A closure table accepts only plain source clauses and conditions.
            if (communicationClosure && definition.QueryAttributes.Keys.Any(name =>
                !(name is "table" or "where" or "name") && !name.StartsWith("if", StringComparison.Ordinal)))
                throw new ApiException(422, "child_query_unsupported",
                    "Adapter zamknięć wymaga prostego źródłowego zapytania bez dodatkowych złączeń i projekcji.");
            return link;
        }
        throw new ApiException(422, "child_relation_unsupported",
            "Tabela nie zawiera obsługiwanego, dokładnego powiązania pozycji z wybranym dokumentem.");
    }

    /// <summary>
    /// Accepts 1 to 19 ASCII digits that parse as a long; "0" passes. Signs, whitespace, 20 digits
    /// or 9999999999999999999 all yield 400.
    /// </summary>
    public static long ValidateParentId(string? parentId)
    {
        if (parentId is null || parentId.Length is 0 or > 19 ||
            !parentId.All(char.IsAsciiDigit) || !long.TryParse(parentId,
                NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id < 0)
            throw new ApiException(400, "child_parent_invalid", "Podaj poprawny identyfikator dokumentu.");
        return id;
    }

    /// <summary>
    /// Table-existence conditions are checked and then left out of the returned list; every other
    /// condition passes through unchanged in its original order.
    /// </summary>
    public static IReadOnlyList<NavigationCondition> ValidateSchemaConditions(
        IReadOnlyList<NavigationCondition> conditions, IReadOnlyList<string>? currentTables = null)
    {
        var validated = new List<NavigationCondition>(conditions.Count);
        foreach (var condition in conditions)
        {
            bool negated = condition.Name is "iftablenotexist" or "iftablenotexists";
            if (condition.Name is not ("iftableexist" or "iftableexists" or "iftablenotexist" or "iftablenotexists"))
            {
                validated.Add(condition);
                continue;
            }
            // A negated condition must name one valid identifier; a positive one may list
            // alternatives. Anything unparseable gives 422.
            IReadOnlyList<string>? names = negated ? FormCatalog.ValidIdentifier(condition.Value) ? [condition.Value] : null
                : NavigationConditions.TableAlternatives(condition.Value);
            if (names is null)
                throw new ApiException(422, "child_condition_unsupported", $"Warunek {
                    condition.Name} wymaga poprawnych lokalnych nazw tabel.");
            // Only when the current tables are known: a positive condition fails if none of its
            // names exists, a negated one if its table exists. Names compare case-insensitively.
            if (currentTables is not null &&
                names.Any(name => currentTables.Contains(name, StringComparer.OrdinalIgnoreCase)) == negated)
                throw new ApiException(422, "child_condition_unsupported", negated
                    ? $"Tabela podrzędna wymaga, aby w bieżącej bazie nie było tabeli {names[0]}."
                    : $"Brak wymaganej tabeli w bieżącej bazie danych ({string.Join(" lub ", names)}).");
        }
        return validated;
    }

    /// <summary>
    /// Columns with an sql attribute have no physical name.
    /// </summary>
    internal static string? PhysicalName(LegacyFormShowTableColumn column, string childTable)
    {
        if (column.Attributes.ContainsKey("sql")) return null;
        var name = column.Name;
        // A child-table prefix is stripped case-insensitively, for example "dk_x.nazwa" with child
        // table "dk_x" gives "nazwa".
        if (name.StartsWith(childTable + ".", StringComparison.OrdinalIgnoreCase))
            name = name[(childTable.Length + 1)..];
        // The remaining name is returned only if it is a valid identifier, otherwise null.
        return FormCatalog.ValidIdentifier(name) ? name : null;
    }
}
