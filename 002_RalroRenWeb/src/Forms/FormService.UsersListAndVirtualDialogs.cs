/*
 * Implements several form operations on the shared FormService. It audits stored draft rows
 * against their current database state, re-checks related-record edit targets, and opens the
 * training contact form. It recalculates participant finance totals for a training, warns when
 * form field types differ from column types, and serves the users-list operation. It also runs
 * list virtual dialogs: OpenListVirtualDialogAsync issues a pending entry stamped with a source
 * fingerprint. TakeListVirtualDialog recomputes that fingerprint before it consumes the entry and
 * returns its output buffers.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Groups the draft's stored rows by table, ignoring case, and reads the current copy of each
    /// group's rows in one call. A change report is appended only when a row still exists, differs
    /// from its original and a navigation form was resolved. An audit record is written for every
    /// row, with 3 passed when the row counts as removed.
    /// </summary>
    private async Task AuditStoredDraftRowsAsync(SourceFormDraft draft, DbConnection c, DbTransaction tx,
        ConnectionInfo info, LicenseStatus? license, long? watermark, ApplicationIdentity user,
        string branch, CancellationToken ct)
    {
        foreach (var group in draft.StoredRows.GroupBy(row => row.Table, StringComparer.OrdinalIgnoreCase))
        {
            var actual = await SourceStoredDraftRows.ReadAsync(
                c,
                tx,
                info,
                group.Key,
                group.Select(row => row.Id).ToArray(),
                ct);
            // Single throws unless exactly one draft table has a ChildTable equal to the group
            // key. The variant from that table forms the navigation key "table:variant" and is
            // also passed to the report and audit calls.
            var variant = draft.Tables
                .Single(table => table.ChildTable == group.Key)
                .Variant;
            var form = _catalog.ResolveNavigationForm(
                draft.Module,
                group.Key,
                group.Key + ":" + variant,
                entry => ProgramAllows(entry.Module, entry.Table, license));
            foreach (var row in group)
            {
                var edited = actual.GetValueOrDefault(row.Id);
                // A row is removed when it no longer exists, or when deletion was requested and
                // its row_status now reads "-2". For example, a missing row has edited null, so it
                // is both removed and changed, and its audit gets 3 with no change report.
                var removed = edited == null ||
                    (row.DeleteRequested && edited.GetValueOrDefault("row_status") == "-2");
                var changed = edited == null || !SourceStoredDraftRows.Same(row.Original, edited);
                if (!removed && changed && form != null)
                {
                    var changes = LegacyChangeReports.Changes(
                        form,
                        SourceStoredDraftRows.Copy(row.Original),
                        edited);
                    if (changes.Length > 0)
                        await LegacyChangeReports.AppendAsync(c, tx, info.Database, user,
                            group.Key, RowId(row.Id), changes, variant, ct);
                }
                await LegacyRecordAudit.RecordAsync(c, tx, info.Database, watermark, user, branch,
                    group.Key, RowId(row.Id), variant, false, changed, ct,
                    removed ? 3 : null);
            }
        }
    }

    /// <summary>
    /// Uses the parent link's own query first. Otherwise it tries to derive a link from the parent
    /// table name, or an empty name when there is no link, and the query attributes. If neither
    /// gives a query, it throws SourceTableEdit.Bad.
    /// </summary>
    private static SourceJoinedRelation TableEditQuery(LegacyFormShowTable source) =>
        source.ParentLink?.Query ??
        SourceJoinedRelation.TryLink(
            source.ParentLink?.ParentTable ?? "",
            source.QueryAttributes)?.Query ??
        throw SourceTableEdit.Bad("Źródłowe zapytanie edycji nie ma potwierdzonego powiązania z rodzicem.");

    /// <summary>
    /// Checks in a fixed order. First the source must still yield the bound target table and
    /// fingerprint (409). Then the child id must equal the bound target record (403). Last, the
    /// database must resolve the same child from the parent record and source record id (409).
    /// locked defaults to true.
    /// </summary>
    private async Task RequireRelatedEditTargetAsync(
        RelatedFormBinding binding, LegacyFormShowTable source, string childId,
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        IReadOnlyDictionary<string, string> values, CancellationToken ct, bool locked = true)
    {
        var target = binding.EditTarget;
        var table = SourceTableEdit.Read(source, target.DoubleClick, adding: false);
        if (table == null || SourceTableEdit.Fingerprint(source) != target.SourceFingerprint ||
            table.Table != target.TargetTable)
            throw new ApiException(409, "child_edit_target_changed",
                "Źródło edycji powiązanego rekordu zmieniło się. Otwórz rekord ponownie z listy.");
        if (childId != target.TargetRecordId)
            throw new ApiException(403, "child_edit_target_scope",
                "Okno nie należy do wskazanego rekordu powiązanego.");
        // Arguments are evaluated left to right, so a failure inside TableEditQuery is thrown
        // before ParentLink is dereferenced.
        var resolved = await _database.ResolveChildEditTargetAsync(c, tx, info, TableEditQuery(source),
            table, source.ParentLink!.ParentTable, binding.Scope.RecordId, target.SourceRecordId,
            values, ct, locked, binding.RelationId);
        if (resolved != childId)
            throw new ApiException(409, "child_edit_target_changed",
                "Powiązanie wskazuje już inny rekord. Otwórz go ponownie z listy.");
    }

    /// <summary>
    /// Opens the contact form for an existing record only, because new ids are rejected. The
    /// license decides the effective key, and SingleOrDefault throws if the module holds two forms
    /// with that key. Access, form scope and record existence (404) are checked before an open
    /// token is issued for the origin with no initial values.
    /// </summary>
    internal async Task<FormOpenCommand> OpenTrainingContactAsync(FormSessionScope origin,
        string id, DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus license,
        CancellationToken ct)
    {
        ValidateId(id, allowNew: false);
        var key = EffectiveFormKey("dk_firmy:idfirma", license);
        var target = _catalog.ForModule("02_dane_kontaktowe").SingleOrDefault(form => form.Key == key) ??
            throw new ApiException(422, "form_open_unsupported_target",
                "Program nie udostępnia formularza kontaktu.");
        RequireProgramAccess(target, license);
        await _database.RequireFormScopeAsync(c, tx, info, target.Module, target.Key, id,
            (FormSessionScope?)null, ct);
        if (await ReadRecord(c, tx, info.Database, target.Table, id, false, ct) == null)
            throw new ApiException(404, "record_missing", "Powiązany kontakt już nie istnieje.");
        var command = new FormOpenCommand(target.Module, target.Key, id, target.Caption);
        return command with
        {
            OpenToken = _sourceOpens.Issue(origin, command, new Dictionary<string, string>())
        };
    }

    /// <summary>
    /// Rejects unsaved trainings (record id "0"), non-physical ids and any pending dialog, input or
    /// answer. The license, read-only state and permission action 2 on the selected ids are then
    /// checked again inside a ReadCommitted mutation.
    /// </summary>
    private async Task<NavigationContextResult> RebuildTrainingFinanceAsync(
        FormSessions.Lease lease, LegacyFormShowTable source,
        ChildContextRequest request, LicenseStatus license, CancellationToken ct)
    {
        var scope = lease.Scope;
        if (scope.RecordId == "0" ||
            request.SelectedIds.Any(id => !SourceListRow.ValidPhysical(id)) ||
            request.DialogToken != null || request.InputToken != null || request.Answer != null)
            throw new ApiException(400, "training_finance_selection",
                "Zapisz szkolenie i zaznacz jego uczestników.");
        RequireOriginAction(lease.Plan.Form, lease.Context, "edit", license);
        return await _database.MutateAsync(_configuration, async (connection, transaction, info, token) =>
        {
            var current = await RequireLicense(token) ??
                throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
            if (current.ReadOnly) throw ReadOnlyFormFailure();
            RequireProgramAccess(lease.Plan.Form, current);
            SourceFormProgramAccess.Require(_configuration, _programs, current, scope.Module, ["dk_u_szkolenia"]);
            if (!PascalPermissionScope.CheckMany(2, "dk_u_szkolenia", request.SelectedIds))
                throw new ApiException(403, "training_finance_restricted",
                    "Brak uprawnień do zmiany zaznaczonych uczestników.");
            var db = DatabaseSession.Identifier(info.Database);
            await RequireTransactionalTable(connection, transaction, info.Database, "dk_u_szkolenia", token);
            // The parent is read with forUpdate set before the before-snapshot, so the snapshot
            // and the update follow the parent check inside the same transaction.
            await ChildParentAsync(lease, source, connection, transaction, info, token, forUpdate: true);
            var before = await NavigationListActionService.TrainingRows(connection, transaction,
                info, request.SelectedIds, token, scope.RecordId, finance: true);
            // Only dk_finance and dk_kasa are considered, and either one or both may exist. The
            // update fails with 409 only when neither exists.
            var ledgers = new List<string>(2);
            await using (var tables = DatabaseSession.Command(connection, transaction,
                $"SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME IN ('dk_finance','dk_kasa')"))
            {
                tables.Parameters.AddWithValue("@db", info.Database);
                await using var reader = await tables.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token)) ledgers.Add(reader.GetString(0));
            }
            if (ledgers.Count == 0)
                throw new ApiException(409, "training_finance_unavailable",
                    "W bazie brakuje tabel finansów i dokumentów kasowych.");
            // Builds one summand per ledger, summing kwota in dk_finance or wartosc in dk_kasa for
            // rows whose idr is the participant and whose tabela is the relation. With both
            // present the result is COALESCE(sum kwota,0)+COALESCE(sum wartosc,0), so a
            // participant with no entries gets 0 rather than NULL.
            var sums = new List<string>(ledgers.Count);
            foreach (var ledger in ledgers)
            {
                ModuleSqlAccess.Primary?.Invoke(ledger);
                var column = ledger == "dk_finance" ? "kwota" : "wartosc";
                sums.Add($"COALESCE((SELECT SUM(f.`{column}`) FROM {db}.{DatabaseSession.Identifier(ledger)} f " +
                    $"WHERE f.idr=p.id AND f.tabela=@relation),0)");
            }
            // Captured before the UPDATE and passed to every audit record written below.
            var watermark = await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database,
                false, token);
            // Each selected id is bound as its own parameter, so three ids give IN
            // (@row0,@row1,@row2). Only rows of this training whose ucz_pro is 0 or NULL are
            // updated.
            var names = request.SelectedIds.Select((_, index) => "@row" + index).ToArray();
            await using var update = DatabaseSession.Command(connection, transaction,
                $"UPDATE {db}.`dk_u_szkolenia` p SET wartosc_finanse={string.Join("+", sums)} " +
                $"WHERE p.id_szkolenia=@owner AND IFNULL(p.ucz_pro,0)=0 AND p.id IN ({string.Join(',', names)})");
            update.Parameters.AddWithValue("@relation", "dk_u_szkolenia");
            update.Parameters.AddWithValue("@owner", scope.RecordId);
            for (var index = 0; index < names.Length; index++)
                update.Parameters.AddWithValue(names[index], request.SelectedIds[index]);
            await update.ExecuteNonQueryAsync(token);
            var after = await NavigationListActionService.TrainingRows(connection, transaction,
                info, request.SelectedIds, token, scope.RecordId, finance: true);
            var form = _catalog.Get(scope.Module, "dk_u_szkolenia:uczestnicy");
            // Compares the before and after snapshots per participant. Rows the UPDATE skipped, or
            // whose total did not change, produce no report or audit. Changed rows are recorded
            // under the administration user with the uczestnicy variant.
            foreach (var id in request.SelectedIds)
            {
                var changed = LegacyChangeReports.Changes(form, before[id], after[id]);
                if (changed.Length == 0) continue;
                await LegacyChangeReports.AppendAsync(connection, transaction, info.Database,
                    _database.AdministrationUser, "dk_u_szkolenia", id, changed,
                    "uczestnicy", token);
                await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, watermark,
                    _database.AdministrationUser, scope.BranchId, "dk_u_szkolenia", id, "uczestnicy",
                    false, true, token);
            }
            return new NavigationContextResult(true, true,
                [new PascalMessage("success", "Przeliczono finanse zaznaczonych uczestników.")]);
        }, true, ct, IsolationLevel.ReadCommitted);
    }

    /// <summary>
    /// Reduces a type to a comparable base name by trimming, lowercasing and cutting at the first
    /// '(' or space, then maps aliases. For example, "Currency(10,2)" becomes "decimal",
    /// "VARCHAR(50)" becomes "varchar" and "int unsigned" becomes "int".
    /// </summary>
    private static string PhysicalTypeName(string type)
    {
        var normalized = type.Trim().ToLowerInvariant().Split(['(', ' '])[0];
        return normalized switch
        {
            "integer" => "int",
            "bool" or "boolean" or "checkbox" => "tinyint",
            "currency" => "decimal",
            _ => normalized
        };
    }

    /// <summary>
    /// Only persisted fields are compared, matched to columns by name ignoring case. Fields with no
    /// matching column are skipped, and mismatches are only reported when _errors is set.
    /// </summary>
    private void WarnColumnTypes(XmlForm form, IReadOnlyList<Column> columns, ConnectionInfo info)
    {
        foreach (var field in form.Fields.Where(field => field.Persist))
        {
            var column = columns.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (column != null && PhysicalTypeName(field.Type) != PhysicalTypeName(column.Type))
                _errors?.RecordColumnTypeWarning(info.Database, form.Module, form.Key, form.Table, field.Name,
                    field.Caption, field.Type, column.Type);
        }
    }

    /// <summary>
    /// Validates the id, action, license, session lease, idle modal state, access and input before
    /// any query runs. The form's current XML table node must deep-equal the one in the lease plan,
    /// or the call fails with 409.
    /// </summary>
    public async Task<FormUsersListState> UsersListAsync(string module, string key, string id,
        FormUsersListRequest request, CancellationToken ct)
    {
        ValidateId(id, allowNew: true);
        if (request.Values == null || request.Action is not ("read" or "add" or "remove"))
            throw new ApiException(400, "userslist_request", "Nieprawidłowa operacja listy wykonawców.");
        var license = await RequireLicense(ct);
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        _modalFlows.RequireIdle(lease.Id);
        RequireProgramAccess(lease.Plan.Form, license);
        ValidateRequest(lease.Plan.Form, request.Values);
        FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form, request.Values);
        ValidateNativePolicy(lease.Plan.Form, lease.Context, request.Values);
        ValidateNativeInput(lease.Plan.Form, request.Values);
        var current = _catalog.ReadFormConfig(lease.Plan.Form);
        var table = current.Descendants("tables").Elements("table").Single(node =>
            (string?)node.Attribute("name") == lease.Plan.Form.Table &&
            ((string?)node.Attribute("idname") ?? "default") == lease.Plan.Form.Variant);
        if (!XNode.DeepEquals(table, lease.Plan.SourceTable))
            throw new ApiException(409, "userslist_changed", "Definicja formularza zmieniła się. Otwórz go ponownie.");
        // Works on a clone so the lease context changes only through Commit. Null values are
        // stored as empty strings.
        var context = FormSessions.Clone(lease.Context);
        foreach (var value in request.Values)
            context.Values[value.Key] = value.Value ?? "";
        // The rights, the user list and the change itself are worked out in one read.
        var run = new UsersListScope
        {
            lease = lease, service = this, module = module, key = key, id = id, scope = scope,
            current = current, context = context, license = license, request = request, table = table,
        };
        var state = await _database.QueryAsync(run.RunUsersListAsync, ct);
        // Only add and remove commit the updated context, and only after the query has returned
        // without throwing.
        if (request.Action != "read")
            lease.Commit(context, null);
        return state;
    }

    /// <summary>
    /// Only an expired dialog yields false. Any other ApiException from Get propagates to the
    /// caller.
    /// </summary>
    internal bool IsListVirtualDialogAlive(string token, FormSessionScope caller)
    {
        try
        {
            _virtualDialogs.Get(token, caller);
            return true;
        }
        catch (ApiException ex) when (ex.Code == "list_dialog_expired")
        {
            return false;
        }
    }

    /// <summary>
    /// Only trainer and grade lists of module 01_szkolenia are supported, and they always open the
    /// default variant with record id "0". The caller scope must match one rebuilt from the current
    /// database status, or the call fails with 409.
    /// </summary>
    internal async Task<ListVirtualDialog> OpenListVirtualDialogAsync(FormSessionScope caller,
        string table, CancellationToken ct)
    {
        if (caller.Module != "01_szkolenia" || table is not ("dk_trener" or "dk_ocena"))
            throw new ApiException(422, "list_dialog_target", "Nieobsługiwane źródłowe okno listy.");
        var status = await _database.GetStatusAsync(ct);
        if (FormSessionScope.From(status, caller.Module, caller.FormKey, caller.RecordId) != caller)
            throw new ApiException(409, "list_dialog_scope", "Zmieniono sesję listy. Otwórz opcję ponownie.");
        var form = _catalog.Get(caller.Module, table + ":default");
        var license = await RequireLicense(ct);
        RequireProgramAccess(form, license);
        var command = new FormOpenCommand(form.Module, form.Key, "0", form.Caption);
        var pending = _virtualDialogs.Issue(caller, command, VirtualDialogFingerprint(form));
        try
        {
            // The continuation token is set before the open token is issued, so the issued command
            // carries it. If issuing fails, the pending entry is revoked and not left behind.
            command = command with { ContinuationToken = pending.Token };
            command = command with
            {
                OpenToken = _sourceOpens.Issue(caller, command, new Dictionary<string, string>(), pending.Token)
            };
            return new ListVirtualDialog(pending.Token, command);
        }
        catch
        {
            _virtualDialogs.Revoke(pending.Token);
            throw;
        }
    }

    /// <summary>
    /// Get reads the entry without consuming it, so a fingerprint mismatch leaves the entry in
    /// place. Take then consumes it. Trainer dialogs return trener_nazwa and trener_dyplom, and
    /// other dialogs return ocena_nazwa. Each value is empty when the dialog was not accepted.
    /// </summary>
    internal ListVirtualResult TakeListVirtualDialog(string token, FormSessionScope caller)
    {
        var pending = _virtualDialogs.Get(token, caller);
        RequireVirtualDialogFingerprint(pending);
        pending = _virtualDialogs.Take(token, caller);
        var outputs = pending.Command.FormKey == "dk_trener:default"
            ? new[] { "trener_nazwa", "trener_dyplom" }
            : new[] { "ocena_nazwa" };
        return new ListVirtualResult(pending.Accepted,
            outputs.ToDictionary(name => name, name => pending.Accepted ? pending.Buffers.GetNamed(name) : "",
                StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Entries with initial buffers resolve through ListResultForm, which prefers a virtual form.
    /// The fingerprint is recomputed with the entry's Physical flag so it matches how it was
    /// issued.
    /// </summary>
    private void RequireVirtualDialogFingerprint(SourceVirtualDialogs.Pending pending)
    {
        var form = pending.InitialBuffers == null
            ? _catalog.Get(pending.Command.Module, pending.Command.FormKey)
            : ListResultForm(pending.Command.Module, pending.Command.FormKey);
        if (pending.Fingerprint != VirtualDialogFingerprint(form, pending.Physical))
            throw new ApiException(409, "list_dialog_source_changed",
                "Źródło okna zmieniło się. Otwórz opcję listy ponownie.");
    }
    /// <summary>
    /// Selects the table node for the form's table and variant, using "default" when idname is
    /// missing. Non-physical forms must be virtual, and physical forms must not be marked virtual.
    /// The result hashes the unformatted XML together with a "path:hash" line for each distinct
    /// script source, sorted ignoring case, so script order does not change it.
    /// </summary>
    private string VirtualDialogFingerprint(XmlForm form, bool physical = false)
    {
        var xml = _catalog.ReadFormConfig(form);
        var table = xml.Descendants("tables").Elements("table").Single(t =>
            (string?)t.Attribute("name") == form.Table &&
            ((string?)t.Attribute("idname") ?? "default") == form.Variant);
        if (!physical && !IsVirtualListTable(table))
            throw new ApiException(422, "list_dialog_virtual", "Źródłowe okno musi być formularzem wirtualnym.");
        if (physical &&
            ((string?)table.Attribute("virtualtable") == "true" ||
             (string?)table.Attribute("maintable") == "virtual"))
            throw new ApiException(422, "list_dialog_physical",
                "Okno rekordu z listy wymaga fizycznego formularza XML.");
        var builder = new StringBuilder(xml.ToString(SaveOptions.DisableFormatting));
        foreach (var path in Prepare(form).Plan.Scripts.SelectMany(s => s.Script.SourceFilePaths)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
        {
            // A missing script source fails like a changed source (409). Each file is read with a
            // 50,000,000 limit before hashing.
            if (!ModuleFiles.Exists(path))
                throw new ApiException(409, "list_dialog_source_changed", "Brak źródła otwartego okna listy.");
            builder.Append('\n').Append(path).Append(':')
                .Append(Convert.ToHexString(SHA256.HashData(ModuleFiles.ReadBytes(path, 50_000_000))));
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }
    /// <summary>
    /// Looks up a virtual form first and falls back to the catalog form with the same module and
    /// key.
    /// </summary>
    private XmlForm ListResultForm(string module, string key) =>
        _catalog.FindVirtualForm(module, key) ?? _catalog.Get(module, key);
    private static bool IsVirtualListTable(XElement node) => ModuleXmlIncludes.IsVirtualTable(node);
}
