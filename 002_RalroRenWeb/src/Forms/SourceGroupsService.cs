/*
 * Reads and changes which groups a record belongs to, through link rows in dk_groups_pr. GetAsync
 * checks program access, form scope and navigation permissions, then returns the record's group
 * state and whether the user may edit it. SaveAsync does the same checks for one form record
 * inside a serializable transaction that holds a form-session lease, then commits the lease with
 * the new record version. ApplyListAsync applies an add, move or remove operation to many records
 * from a list inside a transaction the caller supplies. Both write paths share the same delete and
 * insert SQL, the afteraddgroup hook, the fsingroup flag update and the audit entry.
 */
using System.Data;
using System.Data.Common;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using static RalroRen.Web.Forms.SourceGroups;
namespace RalroRen.Web.Forms;
public sealed class SourceGroupsService(FormCatalog catalog, DatabaseSession database, Microsoft.Extensions.Configuration.IConfiguration configuration, LicenseService licenses, FormSessions sessions, PascalRuntime pascal, ProgramSelection? programs = null)
{
    public async Task<SourceGroupState> GetAsync(string module, string key, string id, string? sourceIdentity, CancellationToken ct)
    {
        var form = catalog.Get(module, key);
        var source = catalog.ReadConfig(module);
        // Program access is checked before any database work, using the license status read here,
        // so a record outside the licensed programs is refused before the id is even validated.
        var license = await licenses.StatusAsync(ct, false); SourceFormProgramAccess.Require(configuration, programs, license, module, form.Table);
        ValidateId(id);
        return await database.QueryAsync(async (c, tx, info, token) =>
        {
            await database.RequireFormScopeAsync(c, tx, info, module, key, id, null, token);
            var document = LegacyFormLayoutCatalog.Parse(source, module, form.Table, form.Variant);
            var nav = await database.GetNavigationPermissionContextAsync(c, tx, info, token, LegacyFormLayoutService.RequiredConditions(document), form.Table);
            var descriptor = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(catalog), database, licenses).Resolve(document, license, nav);
            // The group mode comes from the resolved layout, so the same table can expose
            // different group sets depending on the source identity passed in.
            var mode = ObjectMode(descriptor, sourceIdentity, form.Table);
            await database.RequireTableAllowedAsync(form.Table, token, true);
            var record = await FormService.ReadRecord(c, tx, info.Database, form.Table, id, false, token) ?? throw Missing();
            var state = await ReadAsync(c, tx, info, database, mode, form.Table, id, record, token);
            var canWrite = true;
            // Write permission is probed by catching its ApiException, so a read-only user still
            // gets the group state, with CanWrite set to false instead of an error.
            try { database.RequireWritePermission(configuration, info, true); } catch (ApiException) { canWrite = false; }
            // CanWrite needs both a navigation UserStatus of 0 and write permission; ShowAddons is
            // also taken from the layout descriptor.
            return state with { CanWrite = nav is { UserStatus: 0 } && canWrite, ShowAddons = ObjectShowAddons(descriptor, sourceIdentity, form.Table) };
        }, ct);
    }
    public async Task<SourceGroupState> SaveAsync(string module, string key, string id, string? sourceIdentity, SourceGroupRequest request, CancellationToken ct)
    {
        ValidateId(id);
        var scope = FormSessionScope.From(await database.GetStatusAsync(ct), module, key, id);
        // The lease ties the save to an open form session; disposing it at the end of the method
        // releases it whether or not the save succeeded.
        using var lease = await sessions.AcquireAsync(request.SessionId, scope, ct);
        // A lease with a parent belongs to a related form being edited, so group changes are
        // refused until that edit is finished.
        if (lease.Parent != null) throw new ApiException(422, "groups_related_form", "Zakończ edycję powiązanego rekordu przed zmianą grup.");
        var current = catalog.Get(module, key);
        var source = catalog.ReadConfig(module);
        var license = await licenses.StatusAsync(ct, false); SourceFormProgramAccess.Require(configuration, programs, license, module, current.Table);
        var selected = request.Selected ?? throw new ApiException(400, "groups_invalid", "Wybierz grupy rekordu.");
        // Input is checked before the transaction opens: at most 100 entries, no duplicates, and
        // every entry must pass ValidId. An empty list is allowed and clears all groups.
        if (selected.Count > 100 || selected.Distinct().Count() != selected.Count || selected.Any(x => !ValidId(x))) throw new ApiException(400, "groups_invalid", "Niepoprawny wybór grup.");
        // Form, layout and mode are resolved again inside the transaction, so the checks use what
        // is current at commit time rather than the values read above.
        var state = await database.MutateAsync(configuration, async (c, tx, info, token) =>
        {
            await database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            var currentForm = catalog.Get(module, key);
            var document = LegacyFormLayoutCatalog.Parse(source, module, currentForm.Table, currentForm.Variant);
            var nav = await database.GetNavigationPermissionContextAsync(c, tx, info, token, LegacyFormLayoutService.RequiredConditions(document), currentForm.Table);
            var descriptor = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(catalog), database, licenses).Resolve(document, license, nav);
            var mode = ObjectMode(descriptor, sourceIdentity, currentForm.Table);
            var record = await FormService.ReadRecord(c, tx, info.Database, currentForm.Table, id, true, token) ?? throw Missing();
            // Two optimistic checks: the stored record version must equal the client's version,
            // and the client's version must equal the version held by the lease. If the record
            // changed in either place, the result is 409.
            if (FormService.StoredVersion(record) != request.RecordVersion || request.RecordVersion != lease.Version) throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia formularza. Otwórz go ponownie.");
            await RequireTransactionalAsync(c, tx, info, currentForm.Table, token);
            var state = await ReadAsync(c, tx, info, database, mode, currentForm.Table, id, record, token);
            // A second version covers the groups and the links themselves, so a concurrent change
            // to the group list also rejects the save.
            if (state.Version != request.Version) throw new ApiException(409, "groups_changed", "Grupy lub przypisania zmieniły się. Wczytaj je ponownie.");
            // Each selected id is mapped to its group, which supplies the path for the insert; an
            // id outside this module's groups fails the whole save with 422.
            var after = selected.Select(x => state.Groups.SingleOrDefault(g => g.Id == x) ?? throw new ApiException(422, "groups_invalid_option", "Wybrana grupa nie należy do tego modułu.")).ToArray();
            // Example: stored {A,B} and selected {B,C} give removed {A} and added {C}; B is left
            // untouched.
            var removed = state.Selected.Except(selected).ToArray(); var added = after.Where(g => !state.Selected.Contains(g.Id)).ToArray();
            // The audit capture runs before any delete or insert, so RecordAsync can pair the
            // captured id with the changes made afterwards.
            var changedId = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, token);
            foreach (var group in removed)
            {
                // A link matches if it is stored under this table, under the state's category,
                // with a blank table when IncludeBlankLinks is set, or with a null table, so older
                // link rows are removed too.
                await using (var cmd = DatabaseSession.Command(c, tx, "DELETE FROM dk_groups_pr WHERE idg=@g AND idr=@id AND (tabela=@table OR tabela=@category OR (tabela='' AND @blank) OR tabela IS NULL)"))
                { BusinessDb.AddWithValue(cmd.Parameters, "@g", group); BusinessDb.AddWithValue(cmd.Parameters, "@id", id); BusinessDb.AddWithValue(cmd.Parameters, "@table", currentForm.Table); BusinessDb.AddWithValue(cmd.Parameters, "@category", state.Category); BusinessDb.AddWithValue(cmd.Parameters, "@blank", state.IncludeBlankLinks); await cmd.ExecuteNonQueryAsync(token); }
            }
            foreach (var group in added)
            {
                await using (var cmd = DatabaseSession.Command(c, tx, "INSERT INTO dk_groups_pr(idg,idr,tabela,sciezka) VALUES(@g,@id,@table,@path)"))
                { BusinessDb.AddWithValue(cmd.Parameters, "@g", group.Id); BusinessDb.AddWithValue(cmd.Parameters, "@id", id); BusinessDb.AddWithValue(cmd.Parameters, "@table", currentForm.Table); BusinessDb.AddWithValue(cmd.Parameters, "@path", group.Path); await cmd.ExecuteNonQueryAsync(token); }
                // The hook runs once per newly added group, inside the same transaction, so an
                // exception from it rolls back the whole save.
                await AfterAddAsync(c, tx, info, group.Id, currentForm.Table, lease.Context.LoginIdentity, license, token);
            }
            if (record.ContainsKey("fsingroup"))
            {
                // fsingroup holds two flags: bit 1 for the "@groups@" category and bit 2 for any
                // other. Only the bit for this category changes.
                var bit = state.Category == "@groups@" ? 1 : 2;
                await using var cmd = DatabaseSession.Command(c, tx, $"UPDATE {DatabaseSession.Identifier(currentForm.Table)} SET fsingroup=(COALESCE(fsingroup,0) & @mask) | @bit WHERE id=@id");
                // The mask 3 ^ bit keeps the other flag. Example: fsingroup 3 in a non-"@groups@"
                // category gives bit 2 and mask 1; an empty selection then yields (3 & 1) | 0 = 1.
                BusinessDb.AddWithValue(cmd.Parameters, "@mask", 3 ^ bit); BusinessDb.AddWithValue(cmd.Parameters, "@bit", selected.Count == 0 ? 0 : bit); BusinessDb.AddWithValue(cmd.Parameters, "@id", id); await cmd.ExecuteNonQueryAsync(token);
            }
            var updatedRecord = await FormService.ReadRecord(c, tx, info.Database, currentForm.Table, id, false, token) ?? throw Missing();
            // The audit entry is marked as a change when links were added or removed, or when
            // fsingroup differs after re-reading the record.
            await LegacyRecordAudit.RecordAsync(c, tx, info.Database, changedId, database.AdministrationUser, scope.BranchId, currentForm.Table, id, currentForm.Variant, false, added.Length > 0 || removed.Length > 0 || record.GetValueOrDefault("fsingroup") != updatedRecord.GetValueOrDefault("fsingroup"), token);
            var next = await ReadAsync(c, tx, info, database, mode, currentForm.Table, id, updatedRecord, token);
            // RecordChanges keeps only the fields that changed and that the session's form context
            // already holds, so other columns never reach the client state.
            return next with { RecordChanges = updatedRecord.Where(p => record.GetValueOrDefault(p.Key) != p.Value && lease.Context.Values.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value), ShowAddons = ObjectShowAddons(descriptor, sourceIdentity, currentForm.Table) };
        }, true, ct, IsolationLevel.Serializable);
        // Once the transaction returns, the changed fields are copied into the lease context, with
        // null stored as an empty string, before the lease commits with the new record version.
        foreach (var change in state.RecordChanges) lease.Context.Values[change.Key] = change.Value ?? "";
        lease.Commit(lease.Context, null, state.RecordVersion);
        return state with { CanWrite = true };
    }
    /// <summary>
    /// Ids that fail ValidId raise 422 groups_unsaved, asking the user to save the record first;
    /// both GetAsync and SaveAsync call this before touching the database.
    /// </summary>
    private static void ValidateId(string id) { if (!ValidId(id)) throw new ApiException(422, "groups_unsaved", "Najpierw zapisz rekord."); }
    /// <summary>
    /// Runs the optional afteraddgroup procedure from modules/system.pas under the script root. If
    /// that procedure is absent, nothing runs. The work is synchronous, and a completed task is
    /// returned.
    /// </summary>
    private Task AfterAddAsync(System.Data.Common.DbConnection c, DbTransaction tx, ConnectionInfo info, string group, string table, PascalLoginIdentity identity, LicenseStatus license, CancellationToken ct)
    {
        var systemPath = Path.Combine(catalog.ScriptRoot, "modules", "system.pas"); var prepared = pascal.WithHostCapabilities(ModuleLifecycleDatabaseHost.Capabilities).Prepare(systemPath, ["afteraddgroup"]);
        if (prepared.HookSignatures.TryGetValue("afteraddgroup", out var hook))
        {
            // Only a two-argument hook is supported; it receives the group id and then the table
            // name.
            if (hook.ArgumentCount != 2) throw new ApiException(422, "groups_hook_signature", "Nieobsługiwana sygnatura afteraddgroup.");
            // The hook's database host uses the caller's connection and transaction, so whatever
            // the script writes commits or rolls back together with the link rows.
            var hookContext = new PascalExecutionContext(new Dictionary<string, string>(), "0", "", "Global") { LoginIdentity = identity }; hookContext.Host = new ModuleLifecycleDatabaseHost(c, tx, info, hookContext, true, 0, license.Product, license.EffectiveEdition, license.Developer, configuration["LegacyProgramVersion"] ?? PascalProgramInfo.BuildVersion, ct, null, false, 30, null, null, configuration, license) { Buffers = database.SourceBuffers };
            prepared.Execute("afteraddgroup", hookContext, [group, table]);
            FormService.RequireCompletedNativeDatabase(hookContext);
            // Host values with a "form:" prefix would need the form to continue, which is not
            // possible here, so the exception rolls back the transaction.
            if (hookContext.HostValues.Keys.Any(k => k.StartsWith("form:", StringComparison.Ordinal))) throw new ApiException(422, "groups_hook_effect", "afteraddgroup wymaga adaptera kontynuacji formularza; zmiany wycofano.");
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Used for bulk operations from a list. The caller owns the connection and the transaction,
    /// and the records are processed one by one in the order of ids; any failure stops the loop and
    /// leaves rollback to the caller.
    /// </summary>
    internal async Task ApplyListAsync(System.Data.Common.DbConnection c, DbTransaction tx, ConnectionInfo info, NavigationItem list, IReadOnlyList<string> ids, IReadOnlyList<string> selected, string operation, FormSessionScope scope, LicenseStatus license, CancellationToken ct)
    {
        if (!SourceGroups.SupportedMode(list.GroupsSupport, list.Table)) throw new ApiException(422, "groups_disabled", "Ta lista nie udostępnia kategorii.");
        await RequireTransactionalAsync(c, tx, info, list.Table, ct);
        foreach (var id in ids)
        {
            var record = await FormService.ReadRecord(c, tx, info.Database, list.Table, id, true, ct) ?? throw Missing();
            var state = await ReadAsync(c, tx, info, database, list.GroupsSupport, list.Table, id, record, ct);
            // Every selected id must exist among this record's groups; ids are not deduplicated
            // here, but Union and Except do it when building the sets.
            if (selected.Any(x => state.Groups.All(g => g.Id != x))) throw new ApiException(422, "groups_invalid_option", "Wybrana grupa nie należy do tego modułu.");
            // Example: current {A,B} and selected {B,C} give {A,B,C} for group-add, {B,C} for
            // group-move and {A} for group-remove; any other operation is a 400.
            var after = operation switch { "group-add" => state.Selected.Union(selected).ToArray(), "group-move" => selected.ToArray(), "group-remove" => state.Selected.Except(selected).ToArray(), _ => throw new ApiException(400, "groups_operation", "Niepoprawna operacja kategorii.") };
            var removed = state.Selected.Except(after).ToArray(); var added = after.Except(state.Selected).ToArray(); var changedId = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, ct);
            foreach (var group in removed)
            {
                await using (var cmd = DatabaseSession.Command(c, tx, "DELETE FROM dk_groups_pr WHERE idg=@g AND idr=@id AND (tabela=@table OR tabela=@category OR (tabela='' AND @blank) OR tabela IS NULL)"))
                { BusinessDb.AddWithValue(cmd.Parameters, "@g", group); BusinessDb.AddWithValue(cmd.Parameters, "@id", id); BusinessDb.AddWithValue(cmd.Parameters, "@table", list.Table); BusinessDb.AddWithValue(cmd.Parameters, "@category", state.Category); BusinessDb.AddWithValue(cmd.Parameters, "@blank", state.IncludeBlankLinks); await cmd.ExecuteNonQueryAsync(ct); }
            }
            foreach (var group in added.Select(x => state.Groups.Single(g => g.Id == x)))
            {
                await using (var cmd = DatabaseSession.Command(c, tx, "INSERT INTO dk_groups_pr(idg,idr,tabela,sciezka) VALUES(@g,@id,@table,@path)"))
                { BusinessDb.AddWithValue(cmd.Parameters, "@g", group.Id); BusinessDb.AddWithValue(cmd.Parameters, "@id", id); BusinessDb.AddWithValue(cmd.Parameters, "@table", list.Table); BusinessDb.AddWithValue(cmd.Parameters, "@path", group.Path); await cmd.ExecuteNonQueryAsync(ct); }
                // No form session exists here, so the hook's login identity is built from the
                // scope's user and branch.
                await AfterAddAsync(c, tx, info, group.Id, list.Table, new(scope.UserId, scope.BranchId), license, ct);
            }
            if (record.ContainsKey("fsingroup"))
            {
                var bit = state.Category == "@groups@" ? 1 : 2;
                await using var cmd = DatabaseSession.Command(c, tx, $"UPDATE {DatabaseSession.Identifier(list.Table)} SET fsingroup=(COALESCE(fsingroup,0) & @mask) | @bit WHERE id=@id");
                // The category bit is set when the resulting set is non-empty, unlike SaveAsync,
                // which tests the requested selection.
                BusinessDb.AddWithValue(cmd.Parameters, "@mask", 3 ^ bit); BusinessDb.AddWithValue(cmd.Parameters, "@bit", after.Length == 0 ? 0 : bit); BusinessDb.AddWithValue(cmd.Parameters, "@id", id); await cmd.ExecuteNonQueryAsync(ct);
            }
            // The change flag here looks only at links added or removed; fsingroup is not re-read
            // for the audit.
            await LegacyRecordAudit.RecordAsync(c, tx, info.Database, changedId, database.AdministrationUser, scope.BranchId, list.Table, id, list.Variant, false, added.Length > 0 || removed.Length > 0, ct);
        }
    }
    /// <summary>
    /// Every path uses this 404 when a record disappears between lookup and use.
    /// </summary>
    private static ApiException Missing() => new(404, "record_missing", "Rekord już nie istnieje.");
}
