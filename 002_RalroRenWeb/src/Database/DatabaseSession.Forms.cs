/*
 * Reads and prepares child-list rows for legacy forms, resolves which record a child edit should
 * change, and saves workspace calendar preferences, all inside database transactions.
 * PreviewLegacyChildrenAsync opens a read transaction, checks the form scope and parent
 * authorization, and then calls ReadLegacyChildrenAsync. That method reads the raw rows, resolves
 * license-dependent columns, applies date progress, presentation and filtering, and then lets
 * ChildOptionCellsAsync swap stored dictionary keys for captions. ResolveChildEditTargetAsync
 * binds a joined relation to its parent and reads the edit field for one source row, optionally
 * locking it. Rejected input surfaces as ApiException carrying an HTTP-like status code.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Columns;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// The method is not async and returns MutateAsync's task directly, so a request that fails
    /// validation throws synchronously to the caller instead of producing a faulted task. The true
    /// argument asks MutateAsync for a write transaction.
    /// </summary>
    public Task<CalendarPreferences> SaveWorkspaceCalendarPreferencesAsync(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        CalendarSettingsRequest request,
        CancellationToken ct)
    {
        // Reject the request before any transaction opens. It must carry a grid or a view, and any
        // view must be a calendar view name (1-64 ASCII letters, like the stored default
        // "agendaWeek"; the tree lists no closed set of names). The slot must be 1–60 minutes, and working hours 0–23 with
        // from strictly before to. For example, from 8 to 16 passes, while from 16 to 16 fails.
        if ((request.Grid == null && request.View == null)
            || (request.View != null && (request.View.Length is 0 or > 64 || !request.View.All(char.IsAsciiLetter)))
            || (request.Grid is { } grid
                && (grid.Slot is < 1 or > 60
                    || grid.WorkhFrom is < 0 or > 23
                    || grid.WorkhTo is < 0 or > 23
                    || grid.WorkhFrom >= grid.WorkhTo)))
            throw new ApiException(400, "calendar_config", "Sprawdź krok czasu (1–60 minut) i godziny pracy (0–23, od < do).");
        // The save itself is CalendarPreferencesSave's SaveCalendarPreferencesAsync, run in this write transaction: it
        // locks the calendar_ rows FOR UPDATE before its revision check, so concurrent saves of
        // the same workspace preferences do not interleave.
        return MutateAsync(configuration,
            (c, tx, info, token) => SaveCalendarPreferencesAsync(c, tx!, info, request, token),
            true, ct);
    }

    /// <summary>
    /// Returns, as invariant text, the numeric id stored in target.Field for the single source row
    /// sourceRecordId, read under the relation's full predicate. When locked is set, the query adds
    /// FOR UPDATE so the caller's transaction holds that row until it finishes.
    /// </summary>
    internal async Task<string> ResolveChildEditTargetAsync(
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        SourceJoinedRelation query,
        SourceTableEdit target,
        string parentTable,
        string parentId,
        string sourceRecordId,
        IReadOnlyDictionary<string, string>? parentValues,
        CancellationToken ct,
        bool locked = false,
        string? nativeParentId = null)
    {
        // Binding uses nativeParentId when it is given and parentId otherwise; @parent is later
        // set with the same preference, so the predicate and the parameter agree.
        query = await BindJoinedRelationAsync(
            c,
            tx,
            info,
            query,
            parentTable,
            parentId,
            ct,
            parentValues,
            nativeParentId: nativeParentId);
        // The joined schema is confirmed before the edit table's permission is checked and before
        // any column metadata is read.
        query = await RequireJoinedSchemaAsync(c, tx, info, query, ct);
        await RequireTableAllowedAsync(target.Table, ct, verified: true);
        // With no FROM scopes, the base table serves as its own alias, so the field is searched
        // only in that table.
        IReadOnlyDictionary<string, string> scopes = query.FromScopes.Count > 0
            ? query.FromScopes
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [query.Table] = query.Table };
        List<(string Scope, string Field)> matches = [];
        foreach (KeyValuePair<string, string> scope in scopes)
        {
            // A non-empty target.Scope limits the search to that alias. An empty scope checks
            // every alias, so a field such as id_doc present in both alias a and alias b yields
            // two matches and is rejected as ambiguous.
            if (target.Scope.Length > 0 && !scope.Key.Equals(target.Scope, StringComparison.OrdinalIgnoreCase))
                continue;
            Dictionary<string, UtilityColumn> columns = await ReadUtilityColumnsAsync(
                c,
                tx,
                info.Database,
                scope.Value,
                ct);
            // The column name is taken in the casing read from the schema, and that spelling goes
            // into the generated SQL.
            if (columns.Keys.SingleOrDefault(name => name.Equals(target.Field, StringComparison.OrdinalIgnoreCase)) is { } column)
                matches.Add((scope.Key, column));
        }
        if (matches.Count != 1)
            throw SourceTableEdit.Bad(
                matches.Count == 0
                    ? $"Pole identyfikatora edytowanego rekordu nie należy do źródłowego zapytania: {target.Scope}.{target.Field}"
                    : "Pole identyfikatora edycji jest niejednoznaczne. Podaj kwalifikowane fieldid tabela.pole.");
        (string matchScope, string matchColumn) = matches[0];
        // DISTINCT together with LIMIT 2 is enough to tell one target from several: a join that
        // repeats the same target value still counts once. The source row is matched on the base
        // table's `id` column.
        await using DbCommand command = Command(
            c,
            tx,
            $"SELECT DISTINCT {Identifier(matchScope)}.{Identifier(matchColumn)} FROM {Qualified(info.Database, query.Table)}{query.Joins} WHERE ({query.Predicate}) AND {Identifier(query.Table)}.`id`=@sourceRow LIMIT 2{(locked ? " FOR UPDATE" : "")}");
        BusinessDb.AddWithValue(command.Parameters, "@parent", nativeParentId ?? parentId);
        BusinessDb.AddWithValue(command.Parameters, "@sourceRow", sourceRecordId);
        foreach ((string name, object value) in query.Parameters)
            BusinessDb.AddWithValue(command.Parameters, name, value);
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        // An empty result means the source row fails the parent-bound predicate, so it does not
        // belong to this document.
        if (!await reader.ReadAsync(ct))
            throw new ApiException(404, "child_record_scope", "Rekord nie należy do wybranego dokumentu według pełnego warunku XML.");
        string? raw = reader.IsDBNull(0) ? null : FormService.StoredValue(reader, 0);
        // Proste złączenie many-to-many nie może wybrać pierwszego pasującego rekordu.
        bool ambiguous = await reader.ReadAsync(ct);
        if (ambiguous)
            throw new ApiException(422, "child_edit_target_ambiguous",
                "Źródłowy wiersz wskazuje kilka rekordów do edycji. Doprecyzuj złączenie lub fieldid w XML.");
        // NumberStyles.None accepts only bare digits: "42" passes, while " 42", "+5" and "-3"
        // fail. A null value also fails, and so does 0 because of the positivity check.
        if (!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out long targetId) || targetId <= 0)
            throw new ApiException(404, "child_edit_target_missing",
                "Powiązany rekord do edycji nie istnieje. Sprawdź fieldid i tableedit w XML.");
        return targetId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces the stored codes in child-list columns that have a lookup plan with their
    /// dictionary captions, for the rows of the current page only. Failures are recorded per cell
    /// and per column instead of failing the whole read. The snapshot's collections are copied, and
    /// a new record is returned through with.
    /// </summary>
    async Task<LegacyChildSnapshot> ChildOptionCellsAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        LegacyFormShowTable source,
        LegacyChildSnapshot snapshot,
        string module,
        LicenseStatus license,
        CancellationToken ct)
    {
        RowPreview data = snapshot.Data;
        if (data.Rows.Count == 0)
            return snapshot;
        var displays = new Dictionary<string, IReadOnlyDictionary<string, string>>(
            snapshot.DisplayValues,
            StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string?> warnings = new(
            data.ColumnWarnings,
            StringComparer.OrdinalIgnoreCase);
        List<NativeListCellFailure> failures = [.. data.NativeCellFailures];
        List<string> diagnostics = [.. snapshot.Diagnostics];
        int ordinal = 0;
        foreach (LegacyFormShowTableColumn column in source.Columns.Where(c =>
                     c.NativePresent &&
                     !SourceChildListCells.Name(source, c).Equals("id", StringComparison.OrdinalIgnoreCase)))
        {
            ct.ThrowIfCancellationRequested();
            // From the 50th eligible column onward, only default-visible columns get lookups. For
            // example, the 49th column is always processed, but the 50th is processed only if it
            // is visible by default.
            if (++ordinal >= 50 && !SourceColumnPolicy.DefaultVisible(column.Attributes))
                continue;
            int index = SourceChildListCells.Index(source, column, data);
            // Columns missing from the data and binary columns are skipped.
            if (index < 0 || data.BinaryColumns.Contains(data.Columns[index]))
                continue;
            IReadOnlyList<SourceChildLookupStep> steps = SourceChildLookupPlans.Read(
                module,
                source,
                column,
                license,
                snapshot.SummaryPermissions);
            if (steps.Count == 0)
                continue;
            string name = data.Columns[index];
            // Only distinct, non-empty keys within the length limit are looked up. Longer keys get
            // the dedicated over-length message in the row loop below.
            string[] wanted = [.. data.Rows.Select(row => SqlTextValue.Value(row[index]))
                .Where(v => v.Length > 0 && v.Length <= AttachmentRebuildLimit)
                .Distinct(StringComparer.Ordinal)];
            HashSet<string> wantedSet = [.. wanted];
            Dictionary<string, string?> labels = new(StringComparer.Ordinal);
            Dictionary<string, string> unavailable = new(StringComparer.Ordinal);
            // Steps run in order, and a later success overwrites an earlier label and clears that
            // value's failure mark. A failing step marks every wanted value as unavailable, which
            // also removes labels that earlier steps had found unless a later step finds them
            // again.
            foreach (SourceChildLookupStep step in steps)
            {
                if (step.Constant is { } constant)
                {
                    if (wantedSet.Contains(constant.Value))
                    {
                        labels[constant.Value] = constant.Caption;
                        unavailable.Remove(constant.Value);
                    }
                    continue;
                }
                if (wanted.Length == 0)
                    continue;
                try
                {
                    // A planned diagnostic is thrown so that it goes through the same catch, and
                    // becomes the same cell failures, as a failed lookup.
                    if (step.Diagnostic is { } diagnostic)
                        throw new ApiException(422, "child_options_source", diagnostic);
                    LegacyFieldOptionsDefinition definition = step.Dictionary!;
                    // Each table read by any dictionary source must pass both the allowed-table
                    // check and the read-access check before the options are materialized.
                    foreach (string table in definition.Sources
                        .SelectMany(s => s.ReadQuery?.Tables ?? [s.Table])
                        .Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        await RequireTableAllowedAsync(table, ct, verified: true);
                        RequireTableReadAccess(table);
                    }
                    // The lookup asks for at most 500 choices, restricted to this page's wanted
                    // values. HasMore is treated as a failure so that the code never shows a
                    // truncated set of captions.
                    LegacyFieldOptionSnapshot definite = await MaterializeLegacyFieldOptionsAsync(
                        connection,
                        transaction,
                        info,
                        definition,
                        500,
                        ct,
                        false,
                        null,
                        wanted,
                        null,
                        null);
                    if (definite.HasMore)
                        throw new ApiException(422, "child_options_limit",
                            "Słownik przekracza 500 wyników dla wartości obecnej strony. Sprawdź idas i warunek where.");
                    foreach (LegacyFieldChoice choice in definite.Options.Where(c => wantedSet.Contains(c.Value)))
                    {
                        labels[choice.Value] = choice.Caption;
                        unavailable.Remove(choice.Value);
                    }
                }
                catch (ApiException exception) when (exception.StatusCode is 403 or 404 or 422)
                {
                    // Only status codes 403, 404 and 422 become per-cell messages; other
                    // exceptions propagate and abort the read. Each message names the column and
                    // is cut to the length limit.
                    string message = "Słownik kolumny „" + column.Caption + "” (" + column.Name + "): " + exception.Message;
                    if (message.Length > AttachmentRebuildLimit)
                        message = message[..AttachmentRebuildLimit];
                    foreach (string value in wanted)
                        unavailable[value] = message;
                }
            }
            // A value marked as unavailable loses any label, so its cells show the failure instead
            // of a caption from an earlier step.
            foreach (string value in unavailable.Keys)
                labels.Remove(value);
            displays[name] = labels;
            for (int row = 0; row < data.Rows.Count; row++)
            {
                string key = SqlTextValue.Value(data.Rows[row][index]);
                string? message = key.Length > AttachmentRebuildLimit
                    ? "Klucz słownika kolumny „" + column.Caption + "” przekracza 2000 znaków."
                    : unavailable.GetValueOrDefault(key);
                // A failure is added only when there is no CellText entry for that row and column,
                // so cells that already have text are not flagged twice.
                if (message != null
                    && !data.CellText.Any(cell => cell.Row == row && cell.Column == name))
                    failures.Add(new NativeListCellFailure(row, name, message));
            }
            // The column warning joins up to four distinct messages. These include failures
            // already present in data.NativeCellFailures, not only those added here.
            string[] rejected = [.. failures.Where(f => f.Column == name)
                .Select(f => f.Message)
                .Distinct(StringComparer.Ordinal)
                .Take(4)];
            if (rejected.Length != 0)
            {
                warnings[name] = string.Join(" ", rejected);
                diagnostics.Add(warnings[name]!);
            }
        }
        // Diagnostics are deduplicated, because several columns can contribute the same message.
        return snapshot with
        {
            DisplayValues = displays,
            Diagnostics = [.. diagnostics.Distinct()],
            Data = data with { ColumnWarnings = warnings, NativeCellFailures = failures }
        };
    }

    /// <summary>
    /// Besides integer types, only decimal, float and double count as numeric here.
    /// </summary>
    static bool ChildRelationNumberType(string type) =>
        IntegerType(type) || type is "decimal" or "float" or "double";

    /// <summary>
    /// Opens a read transaction (the false argument) and runs the checks in order: schema reset,
    /// native-parent preconditions, form scope, parent authorization, the read itself, and an
    /// optional last-modified selection.
    /// </summary>
    internal Task<LegacyChildSnapshot> PreviewLegacyChildrenAsync(
        LegacyFormShowTable definition,
        LegacyParentLink link,
        long parentId,
        int limit,
        int offset,
        CancellationToken ct,
        IReadOnlyList<NavigationCondition>? conditions = null,
        LicenseStatus? license = null,
        string? module = null,
        string? formKey = null,
        FormSessionScope? expectedScope = null,
        IReadOnlyList<string>? selectedIds = null,
        IReadOnlyDictionary<string, string>? parentValues = null,
        SourceDocumentDraft? documentDraft = null,
        string? search = null,
        SourceChildSearchOptions? searchOptions = null,
        Func<DbConnection, DbTransaction, ConnectionInfo, CancellationToken, Task>? authorizeParent = null,
        bool selectLastModified = false,
        InvoiceDraftSnapshot? invoiceDraft = null,
        string? nativeParentId = null,
        IReadOnlyList<NavigationCondition>? presentationConditions = null)
    => ReadAsync<LegacyChildSnapshot>(async (connection, transaction, info, token) =>
    {
        // When the link's draft read needs the physical schema, the schema cached on this
        // transaction's read authorization is set to null before reading.
        if (link.DraftRead?.NeedsPhysicalSchema == true
            && ReadAuthorizations.TryGetValue(transaction, out ReadAuthorization? read))
            read.Schema = null;
        // A native parent key is accepted only when there is both an expected form scope and a
        // parent authorization callback.
        if (nativeParentId != null && (authorizeParent == null || expectedScope == null))
            throw new ApiException(409, "child_parent_scope", "Natywny klucz rodzica wymaga otwartej sesji i bieżącego sprawdzenia uprawnień.");
        // The scope's record id must equal parentId as invariant text: parentId 15 requires "15",
        // so "015" is rejected.
        if (nativeParentId != null
            && expectedScope!.RecordId != parentId.ToString(CultureInfo.InvariantCulture))
            throw new ApiException(409, "child_parent_scope", "Fizyczny rodzic nie odpowiada otwartej sesji formularza.");
        if (expectedScope != null)
            await RequireFormScopeAsync(connection, transaction, info, expectedScope.Module,
                expectedScope.FormKey, expectedScope.RecordId, expectedScope, token);
        if (authorizeParent != null)
            await authorizeParent(connection, transaction, info, token);
        LegacyChildSnapshot result = await ReadLegacyChildrenAsync(
            connection, transaction, info, definition, link, parentId,
            limit, offset, token, conditions, license, module, formKey,
            selectedIds, parentValues, documentDraft, search, searchOptions, invoiceDraft, nativeParentId,
            presentationConditions);
        return selectLastModified
            ? await ReadLastModifiedSelectionAsync(connection, transaction, info, definition, link, result, token)
            : result;
    }, ct, false);

    /// <summary>
    /// Runs inside the caller's transaction and binds the XML diagnostic context for the whole
    /// read, so errors raised here carry the definition, module and child table.
    /// </summary>
    internal async Task<LegacyChildSnapshot> ReadLegacyChildrenAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        LegacyFormShowTable definition,
        LegacyParentLink link,
        long parentId,
        int limit,
        int offset,
        CancellationToken token,
        IReadOnlyList<NavigationCondition>? conditions = null,
        LicenseStatus? license = null,
        string? module = null,
        string? formKey = null,
        IReadOnlyList<string>? selectedIds = null,
        IReadOnlyDictionary<string, string>? parentValues = null,
        SourceDocumentDraft? documentDraft = null,
        string? search = null,
        SourceChildSearchOptions? searchOptions = null,
        InvoiceDraftSnapshot? invoiceDraft = null,
        string? nativeParentId = null,
        IReadOnlyList<NavigationCondition>? presentationConditions = null)
    {
        using IDisposable xmlContext = RalroRen.Web.Diagnostics.XmlDiagnosticContext.Bind(
            definition.Source, module, item: definition.Name,
            caption: definition.Caption, table: link.ChildTable);
        try
        {
            if (nativeParentId != null)
                SourceNavigationFormIdentity.Numeric(nativeParentId);
            LegacyChildSnapshot unfiltered = await ReadLegacyChildrenCoreAsync(connection,
                transaction, info, definition, link, parentId, limit, offset, token,
                conditions, license, module, formKey, selectedIds, documentDraft,
                search, searchOptions, invoiceDraft, parentValues, nativeParentId,
                presentationConditions);
            // Without a license the definition is used as it is. With a license, columns are
            // resolved against that license and the summary permissions returned by the unfiltered
            // read.
            LegacyFormShowTable rendered = license == null
                ? definition
                : SourceChildListCells.Resolve(definition, license, unfiltered.SummaryPermissions);
            // The projection is checked against the table and columns that were actually read,
            // leaving out the names the permissions deny.
            rendered.ShowProjection?.Validate(
                unfiltered.Data.Table,
                unfiltered.Data.Columns,
                SourceChildListCells.DeniedNames(rendered, null, unfiltered.SummaryPermissions));
            // The order matters: date progress is computed against today's date, then presentation
            // is applied, and columns are filtered last.
            LegacyChildSnapshot snapshot = SourceChildListCells.Filter(
                SourcePlanner.Present(
                    SourceDateProgress.Apply(unfiltered, rendered, DateTime.Today),
                    rendered),
                rendered);
            // Dictionary captions are looked up only when both a module and a license are
            // supplied.
            if (module != null && license != null)
                snapshot = await ChildOptionCellsAsync(
                    connection, transaction, info, rendered, snapshot, module, license, token);
            return snapshot;
        }
        catch (MySqlException exception) when (_applicationSession != null && IsSchemaFailure(exception))
        {
            // For schema errors in an application session, any shared cached schema for this
            // database is cleared before the error is rethrown as a schema failure.
            if (SharedReadSchema(connection, transaction, info.Database) != null) ClearReadSchemaCache();
            throw SchemaFailure(exception, info.Database);
        }
    }

    LegacyChildSnapshot ChildCapabilities(
        LegacyChildSnapshot snapshot,
        NavigationPermissionContext permissions,
        ConnectionInfo info)
    {
        // Write access needs UserStatus 0, a schema configuration, and a successful
        // RequireWritePermission call. An ApiException from that call turns write access off
        // instead of failing the read.
        bool canWrite = permissions.UserStatus == 0 && _schemaConfiguration != null;
        if (canWrite)
        {
            try
            {
                RequireWritePermission(_schemaConfiguration!, info, true);
            }
            catch (ApiException)
            {
                canWrite = false;
            }
        }
        // Printing needs UserStatus 0 and requires that opc_zdruk_listy is not "1"; if the options
        // or that key are absent, printing is allowed.
        LegacyChildSnapshot result = snapshot with
        {
            CanWrite = canWrite,
            CanPrint = permissions.UserStatus == 0
                && permissions.UserOptions?.GetValueOrDefault("opc_zdruk_listy") != "1"
        };
        return result;
    }
}
