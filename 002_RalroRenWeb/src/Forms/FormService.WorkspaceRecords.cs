/*
 * Opens workspace calendar tasks and notes, resolves which table a selection list writes to, and
 * builds the focus state for a form's table view, plus small predicates for columns, cart lines
 * and navigation actions. Both workspace loaders follow the same order: check access, store that
 * check as the job's Revalidate, load the form through LoadCoreAsync, check again, and close the
 * newly opened session if the second check throws. SelectionForList accepts exactly one matching
 * list definition. It moves the selection to another table only when the list confirms a
 * many-to-many insert of the clicked key. TableFocusProvider turns ReadTableFocusAsync into a
 * synchronous delegate that caches its result.
 */
using System.Data.Common;
using System.Linq;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Compares names case-insensitively; an empty column list means every name is missing.
    /// </summary>
    private static bool ColumnMissing(IReadOnlyList<Column> columns, string name) =>
        !columns.Any(col => col.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An id with no selected values gets an empty dictionary, so callers never receive a null
    /// value map.
    /// </summary>
    private static WdbSelectedRow SelectedRow(
        IReadOnlyDictionary<string, Dictionary<string, object?>> selectedValues, string id) =>
        new WdbSelectedRow(id, selectedValues.GetValueOrDefault(id) ?? new Dictionary<string, object?>(), null);

    /// <summary>
    /// Both parts must match; the table comparison is ordinal and case-sensitive.
    /// </summary>
    private static bool StoredDraftRowMatches(SourceStoredDraftRow row, string writeTable, long id) =>
        row.Table == writeTable && row.Id == id;

    private static Func<int, string> StoredValueReader(DbDataReader reader) =>
        index => StoredValue(reader, index);

    // Lista wyboru musi jednoznacznie wskazywać tabelę; inna tabela jest dozwolona tylko dla
    // wstawienia klikniętego klucza do tabeli powiązań.
    private (NativeSourceSelection, SelectionDefinition) SelectionForList(
        SourceWdbTableSelect command,
        NativeSourceSelection selection,
        LegacyFormShowTable source,
        LicenseStatus license,
        string owner,
        XElement[] matches)
    {
        // Zero matches and several matches are both rejected.
        if (matches.Length != 1)
        {
            throw SelectionUnsupported($"Niejednoznaczna lista „{command.List}” w module {owner}.");
        }
        XElement query = matches[0];

        var declaredTabs = query.Elements("tab").ToArray();
        // When the list declares tabs, queries are gathered from every tab; otherwise the query's
        // direct children are used. Only the first query decides listTable.
        XElement[] queries = (declaredTabs.Length != 0
            ? declaredTabs.SelectMany(tab => tab.Elements("query"))
            : query.Elements("query")).ToArray();
        string? listTable = (string?)queries.FirstOrDefault()?.Attribute("table");
        NativeSourceSelection result = selection with { ListModule = owner };
        // A list with no table attribute, or one naming the command's own table, keeps the
        // original table and only records the owning module.
        if (listTable is not null && listTable != command.Table)
        {
            // A query is unconfirmed when its table differs from listTable. For junction sources a
            // matching table is enough; otherwise its fieldid, defaulting to "id", must be "id" or
            // "<listTable>.id". For example, with listTable "towary", "towary.id" passes and "kod"
            // fails.
            bool Unconfirmed(XElement item)
            {
                if ((string?)item.Attribute("table") != listTable)
                {
                    return true;
                }
                if (command.Junction(source))
                {
                    return false;
                }
                string key = (string?)item.Attribute("fieldid") ?? "id";
                return key != "id" && key != listTable + ".id";
            }

            // The count check demands exactly one query per tab, or exactly one query when there
            // are no tabs; two tabs holding three queries fail.
            bool manyToMany = command.Insert &&
                command.Values[command.SelectedField] == "%clickid%" &&
                FormCatalog.ValidIdentifier(listTable) &&
                queries.Length == Math.Max(1, declaredTabs.Length) &&
                !queries.Any(Unconfirmed);
            if (!manyToMany)
            {
                throw SelectionUnsupported($"Lista „{command.List}” nie potwierdza klucza wybranego rekordu do powiązania.");
            }
            result = result with { Table = listTable };
        }
        return (result, SelectionTarget(result, license, 0, false));
    }

    private async Task<FormRecord> LoadWorkspaceCalendarTaskRecordAsync(
        string scope, long number, PascalRuntime runtime, string modules, string recordId,
        SourceOpeningDialogs.Job job)
    {
        // A single local check serves the pre-load check, the job's revalidation and the post-load
        // check.
        Task Revalidate(CancellationToken token) =>
            _database.RequireWorkspaceCalendarTaskAsync(scope, number, token);

        await Revalidate(job.Cancellation);
        await SourceWorkspaceCalendarTask.VerifyAsync(runtime, modules, recordId, job.Cancellation);
        // Set before LoadCoreAsync, which receives the job.
        job.Revalidate = Revalidate;
        FormRecord record = await LoadCoreAsync("02_zaplanowane_zadania", "dk_planner:default", recordId,
            null, null, job.Cancellation, job: job);
        try
        {
            await Revalidate(job.Cancellation);
            return record;
        }
        catch
        {
            if (record.SessionId is not null)
            {
                await CloseAsync(record.Form.Module, record.Form.Key, record.RecordId, record.SessionId,
                    CancellationToken.None);
            }
            throw;
        }
    }

    private async Task VerifyWorkspaceCalendarCreateAsync(
        CalendarOpenRequest request, CancellationToken token)
    {
        CalendarPreferences preferences = await _database.WorkspaceCalendarPreferencesAsync(request.Scope, token);
        // Only the create right is checked here; 403 otherwise.
        if (!preferences.CanCreate)
        {
            throw new ApiException(403, "calendar_readonly", "Brak prawa dodawania zadań.", null);
        }
    }

    private Func<object> TableFocusProvider(
        FormSessions.Lease lease, DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        LicenseStatus license, PascalExecutionContext context, FormTableFocusView view, CancellationToken ct)
    {
        // The first call blocks on the async read and caches it. If the read throws, nothing is
        // cached and the next call reads again.
        SourceFormTableFocus? tree = null;
        return () => tree ??= ReadTableFocusAsync(
            lease, connection, transaction, info, license, context, view, ct).GetAwaiter().GetResult();
    }

    private async Task<SourceFormTableFocus> ReadTableFocusAsync(
        FormSessions.Lease lease, DbConnection connection, DbTransaction transaction, ConnectionInfo info,
        LicenseStatus license, PascalExecutionContext context, FormTableFocusView view, CancellationToken ct)
    {
        LegacyFormLayout layout = lease.Plan.Layout;
        // Loads permissions for the conditions the layout requires, then resolves the layout
        // against the form's current field values.
        NavigationPermissionContext permissions = await _database.GetNavigationPermissionContextAsync(
            connection, transaction, info, ct, LegacyFormLayoutService.RequiredConditions(layout), layout.Table, null);
        LegacyFormLayout resolved = LegacyFormLayoutService.ResolveContext(
            layout, license, permissions with { FieldValues = context.Values });
        // SingleOrDefault throws if more than one table has the same source identity.
        LegacyFormShowTable? table = resolved.ShowTables.SingleOrDefault(
            item => item.SourceIdentity == view.SourceIdentity);
        bool unavailable = table is null || table.Hidden ||
            !SourceOperationalForms.CartPositions(lease.Scope.Module, lease.Scope.FormKey, table) ||
            !SourceControlEnabled.Allowed(context, view.SourceIdentity);
        // The host override is consulted only when the table passed every other check. "false" or
        // "0" disables it; any other value, or none, leaves it available.
        if (!unavailable)
        {
            string? enabled = context.HostValues.GetValueOrDefault($"table:{view.SourceIdentity}:Enabled");
            unavailable = enabled is "false" or "0";
        }
        if (unavailable)
        {
            throw SourceFormTableFocus.Unavailable();
        }
        // table is non-null here because a null table marked the view unavailable and threw above.
        await _database.RequireTableAllowedAsync(table!.ParentLink.ChildTable, ct, true);
        string? firstRow = _database.ReadCartFocusFirstRow(lease, table, view.FirstCellPage);
        // With no first row there is nothing to verify, and the focus is built with a null row.
        if (firstRow is not null)
        {
            await RequireChildRowAsync(table, lease.Scope.RecordId, firstRow,
                context.Values.ToDictionary(pair => pair.Key, pair => pair.Value),
                connection, transaction, info, ct, SourceNavigationFormIdentity.ParentValue(context));
        }
        return new SourceFormTableFocus(context, view, firstRow);
    }

    /// <summary>
    /// Matches on the key alone; the value is ignored.
    /// </summary>
    private static bool WritableParentValue(HashSet<string> writableParent, KeyValuePair<string, string?> pair) =>
        writableParent.Contains(pair.Key);

    private static bool CartLineField(CartLine line, FormField field)
    {
        if (!field.ReadOnly && line.Values.ContainsKey(field.Name))
        {
            // Identity and bookkeeping columns are never taken from a cart line, even when they
            // are writable and present.
            return field.Name is not ("id" or "idr" or "add_id_users" or "add_time" or "modyf_time" or "row_status");
        }
        return false;
    }

    /// <summary>
    /// The indexer throws for an absent field, so this relies on CartLineField having accepted the
    /// field.
    /// </summary>
    private static string CartLineValue(CartLine line, FormField field) =>
        line.Values[field.Name];

    private async Task<FormRecord> LoadWorkspaceNoteAsync(
        string scope, string id, SourceOpeningDialogs.Job job)
    {
        async Task VerifyAsync(CancellationToken token)
        {
            // A false result from the access query is reported as 403 note_read_only.
            if (!await _database.WorkspaceNoteAccessAsync(scope, id, token))
            {
                throw new ApiException(403, "note_read_only", "To konto może tylko przeglądać notatki.", null);
            }
        }

        await VerifyAsync(job.Cancellation);
        job.Revalidate = VerifyAsync;
        FormRecord record = await LoadCoreAsync("00_system", "dk_notes:default", id,
            null, null, job.Cancellation, job: job);
        try
        {
            await VerifyAsync(job.Cancellation);
            return record;
        }
        catch
        {
            if (record.SessionId is not null)
            {
                await CloseAsync(record.Form.Module, record.Form.Key, record.RecordId, record.SessionId,
                    CancellationToken.None);
            }
            throw;
        }
    }

    /// <summary>
    /// Actions are treated as the same when their keys are equal; other members are not compared.
    /// </summary>
    private static bool SameNavigationAction(NavigationContextAction entry, NavigationContextAction action) =>
        entry.Key == action.Key;
}
