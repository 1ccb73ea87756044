/*
 * Runs one SQL action chosen from a document's child-table menu against the selected child rows,
 * inside the caller's connection and transaction. ChildXmlUpdateAsync fills a
 * ChildXmlUpdateClosure. RegistryChildApplicationAsync then re-checks the license, access rights
 * and source table, snapshots every selected row, and runs each statement per row, either through
 * its guard or through a Pascal database host whose writes are limited by a write policy. It then
 * checks the after-state of hidden or unlinked rows against the snapshots, writes an audit entry
 * per row, and for invoice lines reloads the saved rows into _refreshedRows.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// The state of one child-table SQL update (ChildXmlUpdateAsync): the session lease, the
    /// source table, the chosen action and the SQL statements that RegistryChildApplicationAsync
    /// runs in the caller's transaction, and the saved invoice lines it reloads.
    /// </summary>
    private sealed class ChildXmlUpdateClosure
    {
        public FormService _this = null!;
        public FormSessions.Lease _lease = null!;
        public LegacyFormShowTable _source = null!;
        public FormSessionScope _scope = null!;
        public ChildContextRequest _request = null!;
        public NavigationContextAction _action = null!;
        /// <summary>
        /// Each pair holds SQL text containing the ":id:" placeholder, which is replaced by each
        /// selected id, and the native update descriptor used to validate it, to find unlink fields
        /// and to run it when it has a guard.
        /// </summary>
        public (string Sql, SourceNativeXmlUpdate XmlUpdate)[] _statements = [];
        /// <summary>
        /// When set, a row with no child form definition is accepted, and every mutated row must
        /// afterwards differ from its snapshot only in row_status, which must read "-1".
        /// </summary>
        public bool _onlyHide;
        public DatabaseSession _permissions = null!;
        public IConfiguration _accountPermissions = null!;
        public Programs.ProgramSelection? _licenses;
        /// <summary>
        /// Set only for dk_faktury_pr when saved documents are supported; when it is non-null, the
        /// saved invoice rows are reloaded into _refreshedRows at the end.
        /// </summary>
        public InvoiceDraftSnapshot? _invoiceDraft;
        public IReadOnlyList<Dictionary<string, string>>? _refreshedRows;

    internal async Task<NavigationContextResult> RegistryChildApplicationAsync(
        DbConnection connection,
        DbTransaction? transaction,
        ConnectionInfo info,
        CancellationToken token,
        NavigationContextResult _)
    {
        LegacyFormShowTable child;
        Dictionary<string, string> parent;
        LegacyParentLink parentLink;
        string childTable;
        IReadOnlyList<NavigationContextAction> actions;
        NavigationCondition[] conditions;
        NavigationPermissionContext permissions;
        IReadOnlyList<NavigationContextAction> visibility;
        NavigationContextAction action;
        string parentValue;
        Dictionary<string, Dictionary<string, string>> childSources;
        IReadOnlyDictionary<string, XmlForm?> childForms;
        HashSet<string> expectedFields;
        IReadOnlySet<string> unlink;
        long? now;
        PascalExecutionContext pascal;
        PascalDatabaseHost host;
        HashSet<string> childMutated;
        // A missing license gives 403 and a read-only license is refused, before any row is read.
        var license = await _this.RequireLicense(token)
            ?? throw new ApiException(403, "license_required",
                "Nie można potwierdzić licencji.");
        if (license.ReadOnly)
        {
            throw ReadOnlyFormFailure();
        }
        _this.RequireProgramAccess(_lease.Plan.Form, license);
        _this.RequireOriginAction(_lease.Plan.Form, _lease.Context, "edit", license);
        RequireSaveButton(_lease.Plan, _lease.Context, false);
        // The child source is resolved again from the lease and compared with the source captured
        // for the request, so statements built for an earlier table definition give 409 instead of
        // running.
        child = _this.ChildMenuSource(_lease, _source.SourceIdentity,
            false, false);
        if (ChildTrainingXml(child) != ChildTrainingXml(_source))
        {
            throw new ApiException(409, "child_context_source_changed",
                "Źródło tabeli zmieniło się. Otwórz opcję ponownie.");
        }
        parent = await _this.ChildParentAsync(
            _lease,
            child,
            connection,
            transaction,
            info,
            token,
            true,
            null);
        parentLink = child.ParentLink;
        childTable = parentLink.ChildTable;
        // Pending unsaved invoice-line edits would disagree with the saved rows changed here, so
        // they must be saved first (409).
        if (childTable == "dk_faktury_pr" &&
            InvoiceChildService.SupportsSavedDocument(_lease.Context))
        {
            _invoiceDraft = _this._invoiceDrafts.Snapshot(_lease.Id, _lease.Scope);
            if (_invoiceDraft.HasChanges)
            {
                throw new ApiException(409, "source_menu_draft_changed",
                    "Zapisz robocze zmiany pozycji przed wykonaniem operacji na zapisanych danych.");
            }
        }
        SourceFormProgramAccess.Require(_accountPermissions,
            _licenses, license, _scope.Module, childTable);
        actions = ChildActions(_lease, child);
        // Conditions are deduplicated across all actions so the permission context is fetched in
        // one call.
        conditions = actions.SelectMany(entry => entry.Conditions).Distinct()
            .ToArray();
        permissions = await _permissions.GetNavigationPermissionContextAsync(
            connection,
            transaction,
            info,
            token,
            conditions,
            childTable);
        visibility = NavigationContextMenus.Context(
            actions,
            license,
            permissions);
        // Single throws InvalidOperationException when no visible-list entry, or more than one,
        // has the requested key.
        action = visibility.Single(entry => entry.Key == _action.Key);
        // A non-zero user status or a hidden action gives 403, even though the action exists.
        if (permissions.UserStatus != 0 || !action.Visible)
        {
            throw new ApiException(403, "child_context_restricted",
                "Bieżące uprawnienia nie udostępniają tej akcji SQL.");
        }
        await RequireTransactionalTable(
            connection,
            transaction,
            info.Database,
            childTable,
            token);
        parentValue = SourceNavigationFormIdentity.ParentValue(_lease.Context);
        childSources = new Dictionary<string, Dictionary<string, string>>(
            StringComparer.Ordinal);
        // The rows are read in ordinal id order, and each must belong to this document's parent; a
        // missing record becomes 404 child_record_scope. A duplicate id makes Dictionary.Add
        // throw.
        foreach (var selected in _request.SelectedIds.Order(StringComparer.Ordinal))
        {
            Dictionary<string, string>? childSource;
            try
            {
                childSource = await ReadRecord(connection,
                    transaction, info.Database, childTable, selected, true,
                    token);
            }
            catch (ApiException exception) when (exception.Code == "record_not_found")
            {
                throw new ApiException(404, "child_record_scope",
                    "Rekord nie należy do tej tabeli dokumentu.");
            }
            await _this.RequireChildRowAsync(
                child,
                _scope.RecordId!,
                selected,
                parent,
                connection,
                transaction,
                info,
                token,
                parentValue);
            childSources.Add(selected, childSource);
        }
        childForms = _this.ChildRecordForms(_scope.Module, child,
            childSources, license);
        // The write set is the writable fields shared by all row forms plus the link fields that
        // the statements clear; it drives both validation and the write policy.
        expectedFields = CommonChildWriteFields(childForms.Values,
            parentLink.ChildField);
        unlink = SourceChildXmlUpdate.UnlinkFields(child,
            _statements.Select(statement => statement.XmlUpdate).ToArray());
        expectedFields.UnionWith(unlink);
        // With no form definition there are no known writable fields, so only a hide-only action
        // may go on.
        if (childForms.Values.Any(form => form is null) && !_onlyHide)
        {
            throw new ApiException(422, "child_xml_update_unsupported",
                "Brak definicji formularza pozycji dla tego polecenia SQL.");
        }
        foreach ((string _, SourceNativeXmlUpdate nativeUpdate) in _statements)
        {
            nativeUpdate.Validate(
                childTable,
                nativeUpdate.WithTechnicalStatus(expectedFields));
        }
        // The policy is passed as the host's writeValidator, so host writes are checked against
        // the selected ids and the expected fields.
        var tracking = new SourceSelectedRowsWritePolicy(
            childTable,
            _request.SelectedIds,
            expectedFields);
        // The time is captured once, so every audit record of this action carries the same value.
        now = await LegacyRecordAudit.CaptureAsync(
            connection,
            transaction,
            info.Database,
            token: token);
        pascal = new PascalExecutionContext(
            new Dictionary<string, string>(),
            _scope.RecordId!,
            childTable,
            "List")
        {
            LoginIdentity = new PascalLoginIdentity(
                _scope.UserId,
                _scope.BranchId)
        };
        host = new PascalDatabaseHost(
            connection,
            transaction,
            info,
            pascal,
            true,
            token,
            writeValidator: tracking.Validate);
        // A row counts as mutated when any statement for it reports a change. For example, with
        // ids "5" and "7" and one guarded statement returning false for "7", only "5" is added.
        // Unguarded statements always count.
        childMutated = new HashSet<string>(StringComparer.Ordinal);
        foreach (var selected in _request.SelectedIds)
        {
            foreach ((string sql, SourceNativeXmlUpdate nativeUpdate) in _statements)
            {
                if (nativeUpdate.Guard is not null)
                {
                    if (await nativeUpdate.ExecuteGuardedAsync(
                            connection, transaction, info.Database, selected,
                            token))
                    {
                        childMutated.Add(selected);
                    }
                    continue;
                }
                host.Execute(sql.Replace(
                    ":id:",
                    selected,
                    StringComparison.Ordinal));
                childMutated.Add(selected);
            }
        }
        foreach (var selected in _request.SelectedIds)
        {
            Dictionary<string, string>? after = null;
            // For a hidden row, the row must still exist with row_status "-1", have the same
            // column count, and keep every other column equal to its snapshot; otherwise 409.
            if (_onlyHide && childMutated.Contains(selected))
            {
                after = await ReadRecord(
                    connection,
                    transaction,
                    info.Database,
                    childTable,
                    selected,
                    false,
                    token);
                if (after is null ||
                    after.GetValueOrDefault("row_status") != "-1" ||
                    childSources[selected].Count != after.Count ||
                    childSources[selected].Any(pair =>
                        !pair.Key.Equals(
                            "row_status",
                            StringComparison.OrdinalIgnoreCase) &&
                        (!after.TryGetValue(pair.Key, out var value) ||
                            pair.Value != value)))
                {
                    throw new ApiException(409, "child_xml_hide_scope",
                        "Ukrycie pozycji zmieniło dane poza polem statusu. Transakcję wycofano.");
                }
            }
            else if (unlink.Count == 0)
            {
                await _this.RequireChildRowAsync(
                    child,
                    _scope.RecordId!,
                    selected,
                    parent,
                    connection,
                    transaction,
                    info,
                    token,
                    parentValue);
            }
            // Every selected id gets an audit entry, and the mutation flag is passed along. When
            // no child form exists, the variant comes from the row snapshot.
            await LegacyRecordAudit.RecordAsync(
                    connection,
                    transaction,
                    info.Database,
                    now,
                    _permissions.AdministrationUser,
                    _scope.BranchId,
                    childTable,
                    selected,
                    childForms[selected]?.Variant ?? LegacyChildActions.Variant(
                        child,
                        childSources[selected],
                        false),
                    false,
                    childMutated.Contains(selected),
                    token: token);
        }
        // Cleared link fields must read null, "" or "0", and every other column must match the
        // snapshot. For example, id_faktury going from "15" to "0" passes, while going to "16"
        // gives 409.
        if (unlink.Count > 0)
        {
            foreach (var selected in _request.SelectedIds)
            {
                Dictionary<string, string>? after = await ReadRecord(
                    connection,
                    transaction,
                    info.Database,
                    childTable,
                    selected,
                    false,
                    token);
                if (after is null || childSources[selected].Count != after.Count ||
                    childSources[selected].Any(pair => unlink.Contains(pair.Key)
                        ? after.GetValueOrDefault(pair.Key) is not (null or "" or "0")
                        : !after.TryGetValue(pair.Key, out var value) || pair.Value != value))
                {
                    throw new ApiException(409, "child_xml_unlink_scope",
                        "Odłączenie zmieniło dane poza zadeklarowanym powiązaniem. Transakcję wycofano.");
                }
            }
        }
        if (_invoiceDraft is not null)
        {
            _refreshedRows = await InvoiceChildService.ReadSavedRowsAsync(
                connection,
                transaction,
                info,
                _scope.RecordId!,
                true,
                token);
        }
        // This result is reached only when every check above has passed.
        return new NavigationContextResult(
            true,
            true,
            Array.Empty<PascalMessage>());
    }
    }
}
