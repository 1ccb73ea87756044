/*
 * Serves read-only previews of a branch form's field pickers and child-table selection lists, and
 * holds small helpers for advance-order rows. Both public readers first resolve the parent form
 * through RequireBranchFormAsync, whose layout, values and session scope drive every later check.
 * Before any rows are read, the picker is gated by layout visibility, license, navigation
 * conditions and table access. The advance helpers copy order-line fields, insert rows with branch
 * and audit columns, serialize saved selections and build the link or unlink validation errors.
 */
using System.Data.Common;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Navigation;
using RalroRen.Web.Licensing;
namespace RalroRen.Web.Forms;
public sealed partial class FormService
{
    /// <summary>
    /// Resolves the picker from either a visible field or a layout button, picks a usable tab,
    /// compiles a branch-scoped preview query and returns one page of at most 50 display rows with
    /// tab metadata.
    /// </summary>
    public async Task<FormFieldPickerResult> ReadFormFieldPickerAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, string module, string key, string id, XElement table, string fieldName, string formTable, BranchFieldPickerRequest request, LegacyFormLayout? layout, LicenseStatus license, CancellationToken token)
    {
        BranchFormRead parent = await RequireBranchFormAsync(connection, transaction, info, module, key, id,
            request.Origin, layout, license, token);
        // A button only counts when an action of that name exists and BranchPickerAction accepts
        // it for the current parent values; otherwise action stays null and the button path below
        // throws.
        LegacyFormLayoutAction? action = request.Button == null ? null : parent.Layout.Actions.FirstOrDefault(action =>
            action.Name == request.Button && BranchPickerAction(action, parent.Values));

        // The field path requires a visible field of that name that SourcePrivateFields exposes;
        // the button path requires the matched action.
        SourceFieldPicker.Definition picker = request.Button == null
            ? !parent.Form.Fields.Any(field => field.Name == fieldName && field.Visible && SourcePrivateFields.Expose(parent.Form, field.Name))
                ? throw SourceFieldPicker.Unavailable()
                : SourceFieldPicker.Read(table, parent.Layout, fieldName, _catalog.ReadConfig)
            : action != null
                ? SourceFieldPicker.ReadButton(table, parent.Layout, request.Button)
                : throw SourceFieldPicker.Unavailable();
        // Rejects a requested tab index at or past the tab count before tabs[request.Tab] is
        // indexed further down.
        if (request.Tab >= picker.Tabs.Count) throw SourceFieldPicker.Unavailable();
        if (picker.Loader != null) SourceFormProgramAccess.Require(_configuration, _programs, license, picker.Loader.Module, [picker.Loader.Table]);
        // Gathers conditions from the picker object, every element inside every tab and the
        // loader, removing duplicates so the permission context is built for each condition once.
        NavigationCondition[] conditions = SourceFieldPicker.Conditions(picker.Object)
            .Concat(picker.Tabs.SelectMany(tab => tab.DescendantsAndSelf().SelectMany(SourceFieldPicker.Conditions)))
            .Concat(picker.Loader?.Conditions ?? [])
            .Distinct()
            .ToArray();
        // The copied context carries the parent form values, so conditions that test field values
        // see the form being edited.
        NavigationPermissionContext permissions = await _database.GetNavigationPermissionContextAsync(connection,
            transaction, info, token, conditions, formTable) with { FieldValues = parent.Values };
        // Every failing check here, whether object, hidden loader module, loader condition or
        // loader option source, ends in the same Unavailable error.
        if (!SourceFieldPicker.Available(picker.Object, license, permissions) || picker.Loader != null &&
            (permissions.ModuleAccess.HiddenModules.Contains(picker.Loader.Module) ||
             NavigationConditions.Rejection(picker.Loader.Conditions, license,
                 permissions with { CurrentTable = picker.Loader.Table }) != null ||
             !SourceFieldPicker.Available(picker.Loader.OptionSource, license, permissions)))
            throw SourceFieldPicker.Unavailable();
        FormFieldPickerTab[] tabs = picker.Tabs.Select((tab, index) =>
        {
            // A tab without a query element gets an empty table name for its permission check.
            XElement? element = tab.Element("query"); string tableName = (string?)element?.Attribute("table") ?? "";
            bool available = SourceFieldPicker.BranchPreviewTab(tab) &&
                             SourceFieldPicker.Available(element, license, permissions with { CurrentTable = tableName });
            // Tabs without a caption fall back to "Lista"; unsupported tabs keep their index and
            // carry a reason text instead of being dropped.
            return new FormFieldPickerTab(index, (string?)tab.Attribute("caption") ?? "Lista",
                available, available ? null : "Zakładka nie udostępnia podglądu w tym kontekście.");
        }).ToArray();
        // Falls back to the first supported tab; for example, request.Tab 2 unsupported with tabs
        // 0 and 1 supported selects 0, and no supported tab throws.
        int selectedTab = tabs[request.Tab].Supported
            ? request.Tab
            : tabs.FirstOrDefault(tab => tab.Supported)?.Index ?? throw SourceFieldPicker.Unavailable();
        XElement selectedTabElement = picker.Tabs[selectedTab]; XElement selectedQuery = selectedTabElement.Element("query")!;
        string selectedTable = (string)selectedQuery.Attribute("table")!;
        NavigationPermissionContext selectedPermissions = permissions with { CurrentTable = selectedTable };

        // The branch-column lookup runs only for restricted tables, because the && skips it
        // otherwise; scopedBranch is therefore never true without restrictedBranch.
        bool restrictedBranch = _database.RestrictsCurrentBranch(transaction, selectedTable);
        bool scopedBranch = restrictedBranch && await _database.HasBranchColumnAsync(connection, transaction,
            info, selectedTable, token);
        SourceFieldPicker.Query query = SourceFieldPicker.CompileBranchPreview(selectedTabElement, restrictedBranch,
            scopedBranch);
        // Every table the compiled query touches needs read access, and primary tables are flagged
        // in the allowance check.
        foreach (string accessedTable in query.Tables)
        {
            _database.RequireTableReadAccess(accessedTable);
            await _database.RequireTableAllowedAsync(accessedTable, token, query.ReadQuery.PrimaryTables.Contains(accessedTable));
        }
        // Keeps columns the license and permissions allow and drops those whose editor is hash,
        // image or attachment.
        SourceFieldPicker.Column[] availableColumns = query.Columns.Where(column =>
            SourceFieldPicker.Available(column.Source, license, selectedPermissions) &&
            SourceFieldPicker.PurchaseColumnAvailable(column.Source, selectedPermissions) &&
            SourceFieldPicker.Editor(column.Source) is not ("md5" or "image" or "b64image" or "attachment")).ToArray();
        // The loader receives all available columns, hidden ones included, before the visibility
        // filter below.
        picker.Loader?.KeyIndex(query, availableColumns);
        SourceFieldPicker.Column[] columns = availableColumns.Where(column => column.Visible).ToArray();
        // A picker whose visible columns all fell away is treated as unavailable.
        if (columns.Length == 0) throw SourceFieldPicker.Unavailable();
        PascalExecutionContext context = new(parent.Values, id, formTable, "BranchPicker")
        {
            LoginIdentity = new(parent.Scope.UserId, parent.Scope.BranchId)
        };
        // The read uses availableColumns rather than only visible ones, so hidden columns stay in
        // the rows for DisplayRows and the picker fields.
        var rows = await ReadPickerSourceQuery(connection, transaction, query, availableColumns, context,
            id, parent.Scope, new("", fieldName, new Dictionary<string, string>(), selectedTab, request.Search, request.Offset), token);
        // Only 50 rows are shown; the page's final flag is true when more than 50 came back.
        var selected = rows.Take(50).ToArray();
        return new(picker.Caption, picker.Fingerprint, tabs, new FormSelectionPage(
            columns.Select(column => column.Caption).ToArray(),
            SourceFieldPicker.DisplayRows(query, availableColumns, selected),
            request.Offset, rows.Count > 50)
        {
            SearchEnabled = SourceFieldPicker.SearchColumns(availableColumns, query.Table).Length != 0
        }.WithPickerFields(query, availableColumns).WithPickerSize(query.Source, picker.Object))
        { ActiveTab = selectedTab, Subtitle = picker.Subtitle, IconIndex = picker.IconIndex };
    }
    /// <summary>
    /// Returns one page of the source selection list behind a visible child table, after relation,
    /// table access and selection conditions are checked.
    /// </summary>
    public async Task<FormSelectionPage> ReadChildSelectionAsync(DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, string module, string key, string id, BranchChildSelectionRequest request,
        LicenseStatus license, CancellationToken token, LegacyFormLayout? layout = null)
    {
        var parent = await RequireBranchFormAsync(connection, transaction, info, module, key, id,
            request.Origin, layout, license, token);
        // SingleOrDefault throws if two show tables share the requested source identity.
        var showTable = parent.Layout.ShowTables.SingleOrDefault(table => table.SourceIdentity == request.SourceIdentity);
        if (showTable == null || !BranchChildVisible(parent.Layout, showTable))
            throw new ApiException(404, "child_select_disabled",
                "Tabela nie udostępnia źródłowej listy wyboru do podglądu.");
        var source = SourceTableSelect.Browse(showTable)
            ?? throw new ApiException(404, "child_select_disabled",
                "Tabela nie udostępnia źródłowej listy wyboru do podglądu.");
        LegacyChildTableService.ValidateRelation(parent.Layout, showTable);
        var (native, selectedTab) = WdbSelectionTarget(module, showTable, source, license);
        // A non-zero tab is resolved again from the native target, pinned to the default tab's
        // fingerprint.
        if (request.Tab != 0) selectedTab = SelectionTarget(native with { TargetFingerprint = selectedTab.Fingerprint }, license, request.Tab, false);
        // Binds diagnostics to the predicate source until the method returns and the binding is
        // disposed.
        using var predicateDiagnostics = XmlDiagnosticContext.Bind(selectedTab.PredicateSource);
        _database.RequireTableReadAccess(selectedTab.Table);
        await _database.RequireTableAllowedAsync(selectedTab.Table, token, true);
        await RequireSelectionConditions(connection, transaction, info, selectedTab, token);
        PascalExecutionContext context = new(parent.Values, id, parent.Form.Table, "BranchSelection")
        { LoginIdentity = new(parent.Scope.UserId, parent.Scope.BranchId) };
        var page = await ReadProjectedSelection(connection, transaction, info, selectedTab, context, parent.Scope,
            new("", "", request.Search, request.Offset, request.Tab), token, true, true, false, false);
        // The page comes back with the selected target's tabs, active tab and fingerprint.
        return page with
        {
            Tabs = selectedTab.Tabs,
            ActiveTab = selectedTab.Tab,
            Fingerprint = selectedTab.Fingerprint
        };
    }
    /// <summary>
    /// Copies only the listed order-line fields present in source and adds the document id; for
    /// example, source with nazwa, sztuk and an unlisted x yields nazwa, sztuk and id_dokumentu.
    /// </summary>
    static Dictionary<string, string> AdvanceOrderLine(Dictionary<string, string> source, long orderId)
    {
        string[] fields = ["id_produktu", "nazwa", "symbol", "typ", "jednostka", "sztuk", "rabat", "s_cena_brutto_pr",
            "s_cena_netto_pr", "s_cena_netto", "s_cena_brutto", "stawka_vat", "s_stawka_vat_dec", "id_magazynu"];
        Dictionary<string, string> line = fields.Where(source.ContainsKey)
            .ToDictionary(field => field, field => source[field]);
        // Invariant culture keeps the id free of culture-specific formatting.
        line["id_dokumentu"] = orderId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return line;
    }
    /// <summary>
    /// Inserts one row with the given values plus branch, user and timestamp columns, and returns
    /// the new id.
    /// </summary>
    static long InsertAdvanceOrderRow(PascalExecutionContext invoice, FormSessionScope scope, string table,
        IEnumerable<KeyValuePair<string, string>> values)
    {
        PascalInsertObject insert = new(NativeDatabase(invoice), table, "id");
        foreach (var (name, value) in values) insert.Add(name, "", "", value ?? "", false, false, null);
        // A missing branch id is written as "0".
        insert.Add("id_oddzial", "int", "int", scope.BranchId ?? "0", false, true, null);
        insert.Add("add_id_users", "int", "int", scope.UserId, false, true, null);
        insert.Add("modyf_id_users", "int", "int", scope.UserId, false, true, null);
        insert.Add("add_time", "datetime", "add_time", "", false, true, null);
        insert.Add("modyf_time", "datetime", "modyf_time", "", false, true, null);
        long rowId = insert.Execute("0");
        // A non-positive id from Execute is treated as a failed insert and raised as a 409
        // conflict.
        if (rowId <= 0L)
            throw new ApiException(409, "invoice_advance_order",
                "Nie utworzono zamówienia lub jego pozycji. Zmiany wycofano.");
        return rowId;
    }
    /// <summary>
    /// Serializes the saved rows to JSON; a stamp is read only when unlinking, since link skips it
    /// and returns null.
    /// </summary>
    static async Task<(string Rows, SavedFinalFingerprint? Stamp)> ReadAdvanceSelectionAsync(DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, string id, bool link, CancellationToken ct)
    {
        IReadOnlyList<Dictionary<string, string>> rows = await InvoiceChildService.ReadSavedRowsAsync(connection, transaction, info, id, true, ct);
        string content = JsonSerializer.Serialize(rows);
        SavedFinalFingerprint? stamp = link
            ? null
            : await SavedFinalFingerprintAsync(id, false, connection, transaction, info, ct, false, false, false, true);
        return (content, stamp);
    }
    /// <summary>
    /// The error code follows the direction: link or unlink selection, always flagged as
    /// validation.
    /// </summary>
    static ApiException AdvanceSelectionError(bool link, string message) =>
        new(422, link ? "invoice_advance_link_selection" : "invoice_advance_unlink_selection", message)
        { IsValidation = true };
    /// <summary>
    /// True when order id, buyer or currency differs; a missing key reads as null and so differs
    /// from any supplied string.
    /// </summary>
    static bool DifferentAdvanceDocument(Dictionary<string, string> invoice, string order, string buyer, string currency) =>
        invoice.GetValueOrDefault("id_zamowienia") != order || invoice.GetValueOrDefault("a_id") != buyer ||
        invoice.GetValueOrDefault("waluta_kod") != currency;
}
