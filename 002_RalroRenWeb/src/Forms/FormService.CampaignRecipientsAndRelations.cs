/*
 * Adds campaign recipients chosen in a native picker, attaches child rows to the current parent
 * record through a relation column, detaches them again, and copies contact fields into an open
 * form. Both attach flows validate the request and prepare the Pascal script. When the hook search
 * status is anything other than "missing-in-uses", they hand the action to RunChildContextAsync.
 * Otherwise they run in two calls: a call with no answer issues a selection token, and a later
 * call carrying that token performs the writes inside one MutateAsync transaction. Removal and
 * contact refresh reuse the caller's connection and transaction. Each write captures an audit
 * watermark first and records one audit entry per changed row.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Runs as a two-step exchange. The first call returns SelectionRequested. A second call
    /// carrying the selection token and chosen ids inserts one campaign row per distinct contact.
    /// An answer of "0" returns a cancelled result without touching the database.
    /// </summary>
    private async Task<NavigationContextResult> AddCampaignRecipientsAsync(
        FormSessions.Lease lease,
        LegacyFormShowTable source,
        NavigationContextAction action,
        ChildContextRequest request,
        LicenseStatus license,
        CancellationToken ct)
    {
        var scope = lease.Scope;
        if (license.ReadOnly || IsReadOnlyForm(lease.Context)) throw ReadOnlyFormFailure();
        // An unsaved campaign has RecordId "0" and is rejected. So is any request carrying input,
        // dialog, answer or source-row data. A nonzero tab is accepted only together with a
        // selection token, because a tab choice only comes back from a picker response.
        if (scope.RecordId == "0" || request.InputToken is not null || request.DialogToken is not null ||
            request.Answer is not null || request.SourceRow is not null ||
            (request.SelectedTab != 0 && request.SelectionToken is null))
        {
            throw new ApiException(400, "campaign_recipient_selection", "Najpierw zapisz kampanię, a następnie wybierz klientów.");
        }
        RequireOriginAction(lease.Plan.Form, lease.Context, "edit", license);
        // The script is prepared with both the action handler and fdodaj_klientow, so the hook
        // search and the signature check below see both names.
        var handler = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities)
            .Prepare(_catalog.ResolveScript(scope.Module, "klienci_list.pas"), [action.Handler, "fdodaj_klientow"]);
        // Any status other than "missing-in-uses" means the script handles the action itself. A
        // selection token or id left over from the native path then belongs to a flow that no
        // longer applies, so it is rejected with 409.
        if (handler.DescribeHookSearch(action.Handler).Status != "missing-in-uses")
        {
            if (request.SelectionToken is not null || request.SelectedId is not null)
                throw new ApiException(409, "child_context_changed", "Skrypt zmienił się. Otwórz opcję ponownie.");
            return await RunChildContextAsync(request, lease, source, scope, null, ct);
        }
        // The native path proceeds only when the prepared script declares fdodaj_klientow.
        if (!handler.HookSignatures.ContainsKey("fdodaj_klientow"))
            throw new ApiException(422, "campaign_recipient_source", "Brakuje wspólnej funkcji dodawania klientów do kampanii.");

        // The picker allows several rows at once and limits its tables to
        // SourceCampaignRecipients.PickerTables.
        var selection = new NativeSourceSelection(CampaignContact, "list_dk_firmy", "Klienci", "",
            new PascalHostCallSite("XML", source.SourceIdentity, 0, 0))
        {
            OriginModule = scope.Module,
            ListModule = "02_dane_kontaktowe",
            Multiple = true,
            AllowedTables = SourceCampaignRecipients.PickerTables
        };
        // The target is first resolved for tab 0. Its fingerprint, page name and tab state are
        // copied into the selection so the issued token is tied to that target.
        var target = SelectionTarget(selection, license, 0, false);
        selection = selection with { TargetFingerprint = target.Fingerprint, PageName = target.PageName, Tabbed = target.Tabs.Count > 1 };
        // The script source hashes are appended in key order, so the selection key built from
        // action.Key changes whenever any script hash changes.
        string trainingXml = ChildTrainingXml(source) + string.Join('|', handler.SourceHashes.OrderBy(static pair => pair.Key)
            .Select(static pair => pair.Value));
        var selectionRequest = new FormEventRequest(lease.Id, request.Values ?? new(), null, null, null,
            action.Key + "/" + trainingXml, null, null, null, null, null,
            request.SelectionToken, request.SelectedId, null, null, false, null, null, null, null, null, request.SelectedTab);
        // Take returns null when no stored selection matches this request. chosen then stays null
        // and the transaction below issues a new selection request instead of writing.
        var selected = _selections.Take(selectionRequest, lease);
        // The answer is either "0" for cancel or a semicolon-separated list of row ids, split
        // below.
        string? chosen = selected?.Answer(selection);
        if (chosen == "0") return new(true, false, [])
        {
            Cancelled = true
        };
        // When the user picked on another tab, the target is resolved again for that tab.
        // target.Table can then be CampaignContact, dk_pracownicy or another picker table.
        if (selected is { Tab: > 0 }) target = SelectionTarget(selection, license, selected.Tab, false);
        RequirePhysicalSelectionIdentity(target, target.Table, false);

        // License, program access and permission checks are repeated inside the transaction rather
        // than relying on the checks made before it.
        return await _database.MutateAsync<NavigationContextResult>(_configuration, async (connection, transaction, info, token) =>
        {
            var currentLicense = await RequireLicense(token) ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
            if (currentLicense.ReadOnly) throw ReadOnlyFormFailure();
            RequireProgramAccess(lease.Plan.Form, currentLicense);
            SourceFormProgramAccess.Require(_configuration, _programs, currentLicense, scope.Module, [CampaignClients]);
            // The permission check is made for CampaignClients with row id "0", so it does not
            // depend on any existing campaign row.
            if (_database.IsBranchLimitedRead(transaction) ||
                !PascalPermissionScope.Check(1, CampaignClients, "0"))
            {
                throw new ApiException(403, "campaign_recipient_restricted", "Brak uprawnień do dodawania klientów kampanii.");
            }
            await RequireTransactionalTable(connection, transaction, info.Database, CampaignClients, token);
            await ChildParentAsync(lease, source, connection, transaction, info, token);
            // With no answer yet, nothing is written: selection access is verified and a fresh
            // selection token is returned.
            if (chosen is null)
            {
                await RequireSelectionAccess(connection, transaction, info, target, token);
                return new(false, false, [])
                {
                    SelectionRequested = _selections.Issue(selectionRequest, lease, selection)
                };
            }
            string[] ids = chosen.Split(';');
            // The raw chosen string is validated against the resolved target before any id is used
            // in SQL.
            await RequireSelectionRow(connection, transaction, info, target, chosen, token);
            string database_ = DatabaseSession.Identifier(info.Database);
            string qualified = database_ + "." + DatabaseSession.Identifier(CampaignClients);
            string sourceTable = database_ + "." + DatabaseSession.Identifier(target.Table);
            // Picks the column of the source row that holds the contact id. Contact rows use their
            // own id, dk_pracownicy rows use idf, and other tables use a_id. For example, employee
            // row 17 with idf 5 joins to contact 5.
            string contactField = target.Table switch
            {
                CampaignContact => "id",
                "dk_pracownicy" => "idf",
                _ => "a_id"
            };
            bool employee = target.Table == "dk_pracownicy";
            ModuleSqlAccess.Primary?.Invoke(CampaignContact);
            // One parameter is built per id, so ids "3;8" become @row0 and @row1 inside the IN
            // list.
            string[] parameters = ids.Select((_, index) => "@row" + index).ToArray();
            var contacts = new Dictionary<string, string>(StringComparer.Ordinal);
            // Locks the selected source rows and keeps only those whose contact is active, with
            // nieaktywny and row_status both null or 0. contacts maps each selected row id to its
            // contact id.
            await using (var select = DatabaseSession.Command(connection, transaction,
                $"SELECT r.id,f.id FROM {sourceTable} r JOIN {database_}.`{CampaignContact}` f ON f.id=r.`{contactField}` " +
                $"WHERE r.id IN ({string.Join(',', parameters)}) AND IFNULL(f.nieaktywny,0)=0 AND IFNULL(f.row_status,0)=0 " +
                "ORDER BY r.id FOR UPDATE"))
            {
                for (int index = 0; index < ids.Length; index++)
                    BusinessDb.AddWithValue(select.Parameters, parameters[index], ids[index]);
                await using var reader = await select.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                    contacts.Add(RowId(reader.GetInt64(0)), RowId(reader.GetInt64(1)));
            }
            // The counts differ when a selected row is missing, when its contact is filtered out,
            // or when an id was repeated in the answer, because the IN query returns a repeated id
            // only once. Each of these cases aborts with 409. The distinct contact ids must also
            // pass the level-6 check.
            if (contacts.Count != ids.Length ||
                !PascalPermissionScope.CheckMany(6, CampaignContact, contacts.Values.Distinct().ToArray()))
            {
                throw new ApiException(409, "campaign_recipient_changed", "Co najmniej jeden wybrany rekord nie ma dostępnego kontrahenta.");
            }
            // The watermark is captured before the first insert, and each audit record below
            // receives it.
            long? watermark = await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, token: token);
            var restrictions = _programs?.Restrictions ?? LegacyRestrictions.ForConfiguration(_configuration, currentLicense.Product);
            int count = 0;
            // Both commands are created once and reused. Only the @contact and @employee parameter
            // values change per iteration.
            await using var exists = DatabaseSession.Command(connection, transaction,
                "SELECT id FROM " + qualified +
                " WHERE id_kampanii=@campaign AND a_id=@contact LIMIT 1 FOR UPDATE");
            await using var insert = DatabaseSession.Command(connection, transaction,
                "INSERT INTO " + qualified +
                " (id_kampanii,a_id,id_pracownika,id_opiekun,add_id_users,add_time) " +
                "VALUES (@campaign,@contact,@employee,@user,@user,CURRENT_TIMESTAMP)");
            BusinessDb.AddWithValue(exists.Parameters, "@campaign", scope.RecordId);
            BusinessDb.AddWithValue(insert.Parameters, "@campaign", scope.RecordId);
            BusinessDb.AddWithValue(insert.Parameters, "@user", scope.UserId);
            var existing = BusinessDb.AddWithValue(exists.Parameters, "@contact", "0");
            var contact = BusinessDb.AddWithValue(insert.Parameters, "@contact", "0");
            var person = BusinessDb.AddWithValue(insert.Parameters, "@employee", "0");
            // Selected rows are grouped by contact id, in ordinal key order, so each contact is
            // inserted at most once. For example, employee rows 4 and 9 that share contact 5 give
            // one row for contact 5 with id_pracownika 9, the last id in answer order. For
            // non-employee tables id_pracownika is "0".
            foreach (var group in ids.GroupBy(id => contacts[id], StringComparer.Ordinal).OrderBy(static group => group.Key, StringComparer.Ordinal))
            {
                existing.Value = group.Key;
                // A contact already in this campaign is skipped and not counted.
                if (await exists.ExecuteScalarAsync(token) is not null) continue;
                contact.Value = group.Key;
                person.Value = employee ? group.Last() : "0";
                // The table limit is checked before each insert rather than once for the whole
                // batch.
                await LegacyTableLimits.RequireInsertAsync(
                    connection, transaction, info.Database, CampaignClients, restrictions, currentLicense, token);
                await insert.ExecuteNonQueryAsync(token);
                // The audit entry uses the id generated by the insert that just ran, flagged as an
                // addition.
                await LegacyRecordAudit.RecordAsync(
                    connection, transaction, info.Database, watermark, _database.AdministrationUser,
                    scope.BranchId, CampaignClients, RowId(BusinessDb.InsertedId(insert)),
                    LegacyChildActions.Variant(source, null),
                    added: true, false, token);
                count++;
            }
            // When every contact was already present, the result reports no change and shows an
            // info message instead of the added count.
            string message = count == 0
                ? "Wybrani klienci są już w kampanii."
                : $"Dodano klientów do kampanii: {count}.";
            return new(true, count > 0,
                [new PascalMessage(count == 0 ? "info" : "success", message)]);
        }, true, ct);
    }

    /// <summary>
    /// Uses the same two-step picker exchange, but sets the profile's relation column on the
    /// selected child rows to the parent record id instead of inserting rows. The picker lists only
    /// rows whose relation value is null or 0.
    /// </summary>
    private async Task<NavigationContextResult> AttachChildRelationAsync(
        FormSessions.Lease lease,
        LegacyFormShowTable source,
        NavigationContextAction action,
        ChildContextRequest request,
        LicenseStatus license,
        SourceChildRelationAttach profile,
        CancellationToken ct)
    {
        if (license.ReadOnly || IsReadOnlyForm(lease.Context)) throw ReadOnlyFormFailure();
        // The parent must already be saved, because RecordId becomes the stored relation value.
        if (lease.Scope.RecordId == "0") throw new ApiException(409, "child_relation_parent", "Najpierw zapisz rekord, aby dodać powiązanie.");
        if (request.InputToken is not null || request.DialogToken is not null || request.Answer is not null)
            throw new ApiException(400, "child_relation_selection", "Niepoprawna odpowiedź wyboru powiązania.");
        RequireOriginAction(lease.Plan.Form, lease.Context, "edit", license);
        var scope = lease.Scope;
        var link = source.ParentLink!;
        string table = link.ChildTable;
        string relation = profile.Relation;
        // When the profile has no AlternateHook, the action handler is passed twice.
        var handler = _pascal.WithHostCapabilities(NavigationPascalHost.Capabilities)
            .Prepare(_catalog.ResolveScript(scope.Module, SourceChildMenuActions.Script(source)),
                [action.Handler, profile.AlternateHook ?? action.Handler]);
        if (handler.DescribeHookSearch(action.Handler).Status != "missing-in-uses")
        {
            // Unlike the campaign flow, a nonzero tab is also treated as a stale native selection
            // here.
            if (request.SelectionToken is not null || request.SelectedId is not null || request.SelectedTab != 0)
                throw new ApiException(409, "child_context_changed", "Skrypt zmienił się. Otwórz opcję ponownie.");
            return await RunChildContextAsync(request, lease, source, scope, null, ct);
        }
        // The alternate hook signature is required only when the profile names one.
        if (profile.AlternateHook is not null && !handler.HookSignatures.ContainsKey(profile.AlternateHook))
            throw new ApiException(422, "child_relation_source", "Brakuje źródłowej funkcji wiązania pojazdu.");
        var selection = new NativeSourceSelection(table, "list_" + table, action.Caption, "",
            new PascalHostCallSite("XML", source.SourceIdentity, 0, 0))
        {
            OriginModule = scope.Module,
            ListModule = profile.ListModule,
            Multiple = true,
            Where = $"IFNULL({table}.{relation},0)=0"
        };
        var target = SelectionTarget(selection, license, 0, false);
        selection = selection with { TargetFingerprint = target.Fingerprint, PageName = target.PageName, Tabbed = target.Tabs.Count > 1 };
        string trainingXml = ChildTrainingXml(source) + string.Join('|', handler.SourceHashes.OrderBy(static pair => pair.Key)
            .Select(static pair => pair.Value));
        var selectionRequest = new FormEventRequest(lease.Id, request.Values ?? new(), null, null, null,
            action.Key + "/" + trainingXml, null, null, null, null, null,
            request.SelectionToken, request.SelectedId, null, null, false, null, null, null, null, null, request.SelectedTab);
        var selected = _selections.Take(selectionRequest, lease);
        string? selectedRows = selected?.Answer(selection);
        if (selectedRows == "0") return new(true, false, [])
        {
            Cancelled = true
        };
        if (selected is { Tab: > 0 }) target = SelectionTarget(selection, license, selected.Tab, false);
        // Physical identity is checked against the link's child table, not against target.Table.
        RequirePhysicalSelectionIdentity(target, table, false);

        return await _database.MutateAsync<NavigationContextResult>(_configuration, async (connection, transaction, info, token) =>
        {
            var currentLicense = await RequireLicense(token) ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
            if (currentLicense.ReadOnly) throw ReadOnlyFormFailure();
            RequireProgramAccess(lease.Plan.Form, currentLicense);
            // Program access is required for both the picker target table and the child table.
            SourceFormProgramAccess.Require(_configuration, _programs, currentLicense, scope.Module, [target.Table, table]);
            await ChildParentAsync(lease, source, connection, transaction, info, token);
            if (selectedRows is null)
            {
                await RequireSelectionAccess(connection, transaction, info, target, token);
                return new(false, false, []) { SelectionRequested = _selections.Issue(selectionRequest, lease, selection) };
            }
            var selectedIds = selectedRows.Split(';');
            await RequireSelectionRow(connection, transaction, info, target, selectedRows, token);

            // The legacy filter may be wider than PascalScript permissions; re-check atomically.
            if (!PascalPermissionScope.CheckMany(6, table, selectedIds))
                throw new ApiException(403, "child_relation_selection", "Nie można odczytać zaznaczonego rekordu.");
            // Level 6 is paired with the read message and level 2 with the edit message. Both must
            // hold for every selected id.
            if (!PascalPermissionScope.CheckMany(2, table, selectedIds))
                throw new ApiException(403, "child_relation_selection", "Brak uprawnień do edycji zaznaczonego rekordu.");
            long? watermark = await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, token: token);
            await using var update = DatabaseSession.Command(connection, transaction,
                $"UPDATE {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(table)} " +
                $"SET {DatabaseSession.Identifier(relation)}=@owner WHERE id=@row");
            BusinessDb.AddWithValue(update.Parameters, "@owner", scope.RecordId);
            var rowId = BusinessDb.AddWithValue(update.Parameters, "@row", "0");
            foreach (string selectedId in selectedIds)
            {
                // Each row is read before its update, and an unreadable row aborts the batch with
                // 403.
                if (await ReadRecord(connection, transaction, info.Database, table, selectedId, false, token) is null)
                    throw new ApiException(403, "child_relation_row", "Nie można odczytać wybranego rekordu.");
                rowId.Value = selectedId;
                // Any affected-row count other than one aborts with 409, since the update matches
                // by id only.
                if (await update.ExecuteNonQueryAsync(token) != 1)
                    throw new ApiException(409, "child_relation_changed", "Powiązany rekord zmienił się. Odśwież formularz.");
                // The audit flags here are false/false, while removal passes false/true and the
                // campaign insert passes added: true.
                await LegacyRecordAudit.RecordAsync(
                    connection, transaction, info.Database, watermark, _database.AdministrationUser,
                    scope.BranchId, table, selectedId, LegacyChildActions.Variant(source, null), false, false, token);
            }
            return new(true, true, [new PascalMessage("success", profile.SuccessMessage)]);
        }, true, ct);
    }

    /// <summary>
    /// Detaches already-selected child rows, keyed by row id with their field values, using the
    /// caller's connection and transaction. There is no picker step.
    /// </summary>
    private async Task<NavigationContextResult> RemoveChildRelationAsync(
        FormSessions.Lease lease,
        LegacyFormShowTable source,
        IReadOnlyDictionary<string, Dictionary<string, string>> rows,
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        CancellationToken ct)
    {
        var link = source.ParentLink!;
        var scope = lease.Scope;
        string table = link.ChildTable;
        string relation = link.ChildField;
        // An empty selection is rejected. Every row must currently hold the parent id in its
        // relation field and pass the level-2 check. For example, with parent 12 a row holding
        // "12" passes, while "0" or "13" fails.
        if (rows.Count == 0 || rows.Any(pair => pair.Value.GetValueOrDefault(relation) != scope.RecordId ||
                                               !PascalPermissionScope.Check(2, table, pair.Key)))
            throw new ApiException(403, "child_relation_scope", "Zaznaczone pozycje nie mają edytowalnego powiązania z bieżącym rekordem.");
        long? watermark = await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, token: ct);
        string column = DatabaseSession.Identifier(relation);
        string qualified = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);
        // The update also matches the current owner, so a row relinked since it was read updates
        // zero rows and aborts with 409.
        await using var update = DatabaseSession.Command(connection, transaction,
            $"UPDATE {qualified} SET {column}=0 WHERE id=@row AND {column}=@owner");
        BusinessDb.AddWithValue(update.Parameters, "@owner", scope.RecordId);
        var rowId = BusinessDb.AddWithValue(update.Parameters, "@row", "0");
        foreach (string id in rows.Keys)
        {
            rowId.Value = id;
            if (await update.ExecuteNonQueryAsync(ct) != 1)
                throw new ApiException(409, "child_relation_changed", "Powiązanie pozycji zmieniło się. Odśwież formularz.");
            // The row is read back to confirm the value became "0". A missing row also fails here,
            // because null is not equal to "0".
            var current = await ReadRecord(connection, transaction, info.Database, table, id, false, ct);
            if (current?.GetValueOrDefault(relation) != "0")
                throw new ApiException(409, "child_relation_changed", "Nie udało się potwierdzić odpięcia pozycji. Zmiany wycofano.");
            await LegacyRecordAudit.RecordAsync(
                connection, transaction, info.Database, watermark, _database.AdministrationUser,
                scope.BranchId, table, id, LegacyChildActions.Variant(source, null),
                false, true, ct);
        }
        return new(true, true, [new PascalMessage("success", "Usunięto powiązanie zaznaczonych pozycji.")]);
    }

    /// <summary>
    /// Copies contact fields from the linked CampaignContact row into the form values. Only fields
    /// that are persisted and not read-only are written, and a success message is added after the
    /// copy.
    /// </summary>
    private async Task RefreshSourceContactAsync(
        XmlForm form, PascalExecutionContext context, DbConnection connection, DbTransaction transaction,
        ConnectionInfo info, LicenseStatus license, CancellationToken ct)
    {
        // A missing d_id becomes "" before validation. d_tabela may be absent, empty or
        // CampaignContact, and any other value is rejected as a validation error.
        string contact = context.Values.GetValueOrDefault("d_id") ?? "";
        if (!SourceListRow.ValidPhysical(contact) || context.Values.GetValueOrDefault("d_tabela") is not null and not "" and not CampaignContact)
            throw new ApiException(422, "form_contact_refresh_link", "Wybierz kontrahenta z Danych kontaktowych.") { IsValidation = true };
        SourceFormProgramAccess.Require(_configuration, _programs, license, form.Module, [CampaignContact]);
        await _database.RequireTableAllowedAsync(CampaignContact, ct, true);
        _database.RequireTableReadAccess(CampaignContact);
        if (!PascalPermissionScope.Check(6, CampaignContact, contact) || _database.IsBranchLimitedRead(transaction))
            throw new ApiException(403, "form_contact_refresh_access", "Bieżące konto nie może odczytać danych kontrahenta.");
        var row = await ReadRecord(connection, transaction, info.Database, CampaignContact, contact, false, ct);
        // Only a numeric negative row_status counts as unavailable. A missing or non-numeric
        // status passes.
        if (row is null || long.TryParse(row.GetValueOrDefault("row_status"), out long status) && status < 0)
            throw new ApiException(404, "form_contact_refresh_missing", "Powiązany kontrahent jest niedostępny.");
        // Field names are compared without regard to case, so "D_Nazwa" on the form matches
        // "d_nazwa".
        var writable = form.Fields.Where(static field => field.Persist && !field.ReadOnly)
            .Select(static field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each name from SourceContactRefresh.Fields is written to "d_" plus that name, and only
        // when the row has that column. For nazwa, carriage returns are stripped, so "A\r\nB"
        // becomes "A\nB". Null values become "".
        FormLifecyclePlan.ApplyBulk(context, () =>
        {
            foreach (string source in SourceContactRefresh.Fields)
                if (writable.Contains("d_" + source) && row.TryGetValue(source, out string? value))
                    context.Values["d_" + source] = source == "nazwa"
                        ? (value ?? "").Replace("\r", "") : value ?? "";
        });
        context.Messages.Add(new PascalMessage("success", "Zaktualizowano dane kontrahenta w formularzu."));
    }
}
