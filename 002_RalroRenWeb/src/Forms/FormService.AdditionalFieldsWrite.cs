/*
 * Applies an administrator's edits to the extra-field definitions stored in dk_addons for one form
 * table, then rebuilds the open form session around the new definitions. The public method
 * resolves the license and hands the work to the database mutation helper. The private method
 * holds a named database lock for the table, checks the client's definitions version and the open
 * record's version, adds any missing physical columns, and rewrites the definition rows with audit
 * entries in a serializable transaction. It then re-reads the record, regenerates the plan, resets
 * session values and host flags, and swaps the lease's plan, releasing the lock in all cases.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    public async ValueTask<AdditionalFieldsApplied> WriteAdditionalFieldsAsync(
        FormSessions.Lease lease,
        AdditionalFieldsRequest request, CancellationToken token)
    {
        // The license result is reused later for the field-count limit, the reported maximum and
        // the layout resolution.
        var license = await RequireLicense(token);
        // The writes run on the session's own connection without an outer transaction, because
        // the definitions need their own read and write transactions around the ALTER TABLE.
        return await _database.MutateAsync(_configuration, (connection, _, info, ct) =>
            WriteAdditionalFieldsAsync(lease, request, license, connection, info, ct), false, token);
    }

    private async Task<AdditionalFieldsApplied> WriteAdditionalFieldsAsync(FormSessions.Lease lease,
        AdditionalFieldsRequest request, Licensing.LicenseStatus? license, DbConnection connection, ConnectionInfo info,
        CancellationToken token)
    {
        // The same database/table pair always hashes to the same name, so editors of one table
        // block each other while other tables do not. The name is the 10-character prefix plus 48
        // hex characters from the first 24 hash bytes, 58 characters in all, within MySQL's
        // 64-character limit for lock names.
        var lockName = "g5-addons-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(info.Database + "/" + lease.Plan.Form.Table))[..24]);
        await using (var locker = DatabaseSession.Command(connection, null, "SELECT GET_LOCK(@lock,10)"))
        {
            BusinessDb.AddWithValue(locker.Parameters, "@lock", lockName);
            // GET_LOCK waits up to 10 seconds and returns 1 only when the lock is taken; any other
            // result becomes a 409. The lock is taken before the try block, so the release in
            // finally runs only after a successful acquire.
            if (Convert.ToInt32(await locker.ExecuteScalarAsync(token)) != 1) throw new ApiException(409, "additional_fields_busy",
                "Inny administrator zmienia teraz pola tej tabeli. Spróbuj ponownie.");
        }
        try
        {
            IReadOnlyList<AdditionalFieldPanel> choices;
            // The layout and the allowed panel choices are read inside a repeatable-read
            // transaction that is rolled back, since this step writes nothing.
            await using (var read = await BusinessDb.BeginTransactionAsync(connection,
                IsolationLevel.RepeatableRead, true, token))
            {
                var layout = await RequireAdditionalFieldsAsync(lease, license, connection, read, info, token);
                choices = SourceAdditionalFields.PanelChoices(layout, lease.Plan.Layout);
                await read.RollbackAsync(token);
            }
            // The snapshot is read outside any transaction, and its version is compared with the
            // version the client last saw, for optimistic concurrency.
            var snapshot = await AdditionalFieldDefinitions.ReadAsync(connection, null, info, lease.Plan.Form.Table, token);
            if (snapshot.State.Version != request.Version)
                throw new ApiException(409, "additional_fields_changed",
                    "Definicje lub struktura tabeli zmieniły się. Odśwież okno zarządzania polami.");
            // This check comes after the version comparison, so it is reached only when both the
            // client and the snapshot report the table as absent.
            if (request.Version == "absent") throw AdditionalFieldDefinitions.Invalid(
                "Brakuje tabeli dk_addons. Odbuduj strukturę bazy narzędziami administracyjnymi.");
            // Validate returns the full desired set of definitions. An Id of "0" marks a
            // definition not yet stored, which the save loop inserts.
            var wanted = AdditionalFieldDefinitions.Validate(snapshot, request, choices);
            // The limit applies only when new definitions are added. For example, with a limit of
            // 10, a request keeping 12 existing fields passes, but the same request plus one new
            // field is rejected.
            if (wanted.Count > AdditionalFieldsLimit(license) && wanted.Any(d => d.Id == "0"))
                throw new ApiException(403, "additional_fields_edition_limit",
                    "Większa liczba pól dodatkowych wymaga wersji ULTRA, jak w starym desktopie.");
            await RequireAdditionalTransactionAsync(connection, null, info, "dk_addons", token);
            Dictionary<string, string>? before = null;
            // A RecordId of "0" means the form has no stored record, so there is nothing to
            // compare or reload.
            if (lease.Scope.RecordId != "0")
            {
                before = await ReadRecord(connection, null, info.Database, lease.Plan.Form.Table, lease.Scope.RecordId, false, token,
                    PhysicalKeyName(lease.Context));
            }
            if (before is not null && Version(before) != lease.Version)
                throw new ApiException(409, "record_changed",
                    "Rekord zmienił się od otwarcia. Wczytaj go ponownie przed zmianą pól.");
            // All missing columns are added in one ALTER TABLE as nullable, so existing rows need
            // no value. DDL commits implicitly in MySQL, which is why it runs outside the write
            // transaction below.
            var missing = wanted.Where(d => !d.ColumnExists).ToArray();
            if (missing.Length > 0)
            {
                await using var alter = DatabaseSession.Command(connection, null,
                    "ALTER TABLE " + DatabaseSession.Identifier(lease.Plan.Form.Table) + " " +
                    string.Join(',', missing.Select(d => "ADD COLUMN " +
                        DatabaseSession.Identifier(d.Column) + " " + AdditionalFieldDefinitions.SqlType(d.Type) +
                        " NULL")));
                await alter.ExecuteNonQueryAsync(token);
            }
            // The catch applies only when columns were added. It reports that the structure
            // changed while the definitions did not, and keeps the original error. Without added
            // columns, the exception propagates unchanged.
            try
            {
                await using var write = await connection.BeginTransactionAsync(IsolationLevel.Serializable, token);
                await RequirePhysicalKeyCurrentAsync(lease.Context, lease.Plan.Form, connection, write, info, token);
                // The audit context is captured once and reused for every delete and save below.
                var memberAudit = await LegacyRecordAudit.CaptureAsync(connection, write, info.Database, false, token);
                // Definitions present in the snapshot but absent from the request are deleted.
                // Their columns are not dropped.
                foreach (var field in snapshot.State.Fields.Where(d => wanted.All(r => r.Id != d.Id)))
                {
                    await using var delete = DatabaseSession.Command(connection, write,
                        "DELETE FROM dk_addons WHERE id=@id AND tabela=@table");
                    BusinessDb.AddWithValue(delete.Parameters, "@id", field.Id);
                    BusinessDb.AddWithValue(delete.Parameters, "@table", lease.Plan.Form.Table);
                    await delete.ExecuteNonQueryAsync(token);
                    await LegacyRecordAudit.RecordAsync(connection, write, info.Database, memberAudit,
                        administration.AdministrationUser,
                        administration.AdministrationBranchId, "dk_addons", field.Id,
                        "default", false, true, token, 3);
                }
                foreach (var field in wanted)
                {
                    // A definition is skipped only when its column already exists and an equal
                    // entry is in the snapshot.
                    if (field.ColumnExists && snapshot.State.Fields.Any(d => d == field)) continue;
                    // panel_name is written only when the snapshot reports support for it. The
                    // UPDATE leaves typ unchanged.
                    var panel = snapshot.State.SupportsPanelPlacement;
                    await using var save = DatabaseSession.Command(connection, write,
                        field.Id == "0"
                            ? "INSERT INTO dk_addons(nazwa,fnazwa,typ,domyslne,tabela,kol,height,required,visible" +
                              (panel ? ",panel_name" : "") +
                              ") VALUES(@name,@column,@type,@default,@table,@order,@height,@required,@visible" +
                              (panel ? ",@panel" : "") + ")"
                            : "UPDATE dk_addons SET nazwa=@name,fnazwa=@column,domyslne=@default,kol=@order," +
                              "height=@height,required=@required,visible=@visible" +
                              (panel ? ",panel_name=@panel" : "") + " WHERE id=@id AND tabela=@table");
                    // @id is bound for inserts too, where the SQL does not reference it.
                    BusinessDb.AddWithValue(save.Parameters, "@id", field.Id);
                    BusinessDb.AddWithValue(save.Parameters, "@name", field.Name);
                    BusinessDb.AddWithValue(save.Parameters, "@column", field.Column);
                    BusinessDb.AddWithValue(save.Parameters, "@type", field.Type);
                    BusinessDb.AddWithValue(save.Parameters, "@default", field.Default);
                    BusinessDb.AddWithValue(save.Parameters, "@table", lease.Plan.Form.Table);
                    BusinessDb.AddWithValue(save.Parameters, "@order", field.Order);
                    BusinessDb.AddWithValue(save.Parameters, "@height", field.Height);
                    BusinessDb.AddWithValue(save.Parameters, "@required", field.Required ? 1 : 0);
                    BusinessDb.AddWithValue(save.Parameters, "@visible", field.Visible ? 1 : 0);
                    if (panel) BusinessDb.AddWithValue(save.Parameters, "@panel", field.PanelName);
                    await save.ExecuteNonQueryAsync(token);
                    // Inserts are audited under the generated row id; updates are audited under
                    // the existing id.
                    var columnIdentifier = field.Id == "0" ? BusinessDb.InsertedId(save).ToString(CultureInfo.InvariantCulture) : field.Id;
                    // An existing definition whose column had to be added has its data migrated
                    // into the new column, inside the same transaction.
                    if (field.Id != "0" && !field.ColumnExists)
                        await MigrateAdditionalFieldAsync(connection, write, info, lease.Plan.Form.Table, field,
                            PhysicalKeyName(lease.Context), token);
                    await LegacyRecordAudit.RecordAsync(connection, write, info.Database, memberAudit,
                        administration.AdministrationUser,
                        administration.AdministrationBranchId, "dk_addons", columnIdentifier,
                        "default", field.Id == "0", true, token);
                }
                await write.CommitAsync(token);
            }
            catch (Exception ex) when (missing.Length > 0)
            {
                throw new ApiException(409, "additional_fields_structure_partial",
                    "Kolumny zostały utworzone, ale definicje nie zostały zatwierdzone. Otwórz rekord ponownie przed " +
                    "ponowieniem; zachowano dane i kolumny.", ex);
            }
            // The record and definitions are re-read after the commit, in a transaction that is
            // rolled back.
            Dictionary<string, string>? arguments;
            await using (var write = await BusinessDb.BeginTransactionAsync(connection,
                IsolationLevel.RepeatableRead, true, token))
            {
                arguments = lease.Scope.RecordId == "0" ? null
                    : await ReadRecord(connection, write, info.Database, lease.Plan.Form.Table, lease.Scope.RecordId, false, token,
                        PhysicalKeyName(lease.Context));
                // Only keys that existed before are compared, so the newly added columns do not
                // count as a change. For example, if the record had a and b and the reread has a,
                // b and a new column, only a and b are versioned.
                if (before is not null && (arguments is null || FormService.Version(arguments
                    .Where(p => before.ContainsKey(p.Key))
                    .ToDictionary(p => p.Key, p => p.Value)) != FormService.Version(before)))
                    throw new ApiException(409, "additional_fields_record_changed",
                        "Definicje zapisano, ale rekord zmienił się w międzyczasie. Otwórz go ponownie; " +
                        "nie zapisano wartości formularza.");
                var expanded = await SourceAdditionalFields.ExpandAsync(catalog, lease.Plan.Form, connection,
                    write, info, token, lease.Plan.Source, _errors);
                // The plan is regenerated from the expanded form. An unsupported result means the
                // definitions are saved but the session cannot continue.
                var regeneratedPlan = Prepare(expanded, null, lease.Plan, null, false);
                if (!regeneratedPlan.Plan.Supported)
                    throw AdditionalFieldDefinitions.Invalid(
                        "Definicje zapisano, ale nowy układ wymaga ponownego otwarcia formularza.");
                // The lease's context is cloned so the lease stays untouched until ReplacePlan,
                // and an exception before then leaves it as it was.
                var context = FormSessions.Clone(lease.Context);
                // The set covers the form's current extra-field names plus the requested columns,
                // case-insensitively, so removed and renamed fields are reset too.
                var regenerated = SourceAdditionalFields.Names(lease.Plan.Form).Concat(
                    wanted.Select(d => d.Column)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Cached per-field host state and policy flags for these fields are dropped so
                // they are rebuilt from the new plan.
                foreach (var name in regenerated)
                    foreach (var key in context.HostValues.Keys.Where(k =>
                        k.StartsWith("field:" + name + ":", StringComparison.OrdinalIgnoreCase)
                        || k.Equals("policy:blocked:" + name, StringComparison.OrdinalIgnoreCase)
                        || k.Equals("policy:inactive-options:" + name, StringComparison.OrdinalIgnoreCase))
                        .ToArray()) context.HostValues.Remove(key);
                // Values for fields that no longer exist in the expanded form are removed.
                var names = expanded.Fields.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var key in context.Values.Keys.Where(k => !names.Contains(k)).ToArray())
                    context.Values.Remove(key);
                // Layout container types carry no value. Every other field takes the record's
                // value, else its default, else an empty string.
                foreach (var field in expanded.Fields.Where(f =>
                    f.Type is not ("PAGE" or "TAB" or "GROUP" or "PANEL" or "SPLIT" or "CARDS")))
                    context.Values[field.Name] = arguments?.GetValueOrDefault(field.Name) ?? field.Default ?? "";
                // Without a license service the raw layout is used. Otherwise the layout is
                // resolved against permissions evaluated on the new field values.
                var layout = _licenses is null ? regeneratedPlan.Plan.Layout
                    : new LegacyFormLayoutService(new LegacyFormLayoutCatalog(catalog),
                        administration, _licenses).Resolve(regeneratedPlan.Plan.Layout, license,
                        await administration.GetNavigationPermissionContextAsync(connection, write, info, token,
                            LegacyFormLayoutService.RequiredConditions(regeneratedPlan.Plan.Layout),
                            lease.Plan.Form.Table) with { FieldValues = context.Values });
                // Each regenerated field is blocked and disabled in the session after the layout
                // is resolved, so the form values of this session cannot change those fields.
                foreach (var field in expanded.Fields.Where(f => regenerated.Contains(f.Name)))
                {
                    context.HostValues["policy:blocked:" + field.Name] = "true";
                    context.HostValues["field:" + field.Name + ":Enabled"] = "false";
                }
                // The record version is null when the form has no stored record.
                var recordVersion = arguments is null ? null : FormService.Version(arguments);
                var after = await AdditionalFieldDefinitions.ReadAsync(connection, write, info, lease.Plan.Form.Table, token);
                await write.RollbackAsync(token);
                lease.ReplacePlan(regeneratedPlan.Plan, context, recordVersion);
                // The returned state reports write access, the edition limit, and the panel
                // choices only when panel placement is supported.
                return new AdditionalFieldsApplied(after.State with
                {
                    CanWrite = true,
                    MaximumFields = AdditionalFieldsLimit(license),
                    Panels = after.State.SupportsPanelPlacement ? choices
                        : Array.Empty<AdditionalFieldPanel>()
                }, expanded, SourcePrivateFields.Project(expanded,
                        DtoValues(context, arguments)), recordVersion!, layout,
                    layout.Fields.Where(f => !f.Hidden).Select(f => f.Name).ToArray(),
                    regeneratedPlan.Plan.Events(context))
                {
                    HostEffects = FormHostEffects.Project(context, true),
                    FieldOptions = regeneratedPlan.Options
                        .ToDictionary(o => o.Field, o => new LegacyFieldOptions(o.Module, o.FormKey, o.Field, o.Editor,
                            o.Supported, o.Supported && o.AllowsCustomValue, false, o.ValueSemantics, [], o.Sources, o.Diagnostics))
                };
            }
        }
        finally
        {
            // The release uses CancellationToken.None so it still runs when the caller's token is
            // already cancelled.
            await using var unlock = DatabaseSession.Command(connection, null, "SELECT RELEASE_LOCK(@lock)");
            BusinessDb.AddWithValue(unlock.Parameters, "@lock", lockName);
            await unlock.ExecuteScalarAsync(CancellationToken.None);
        }
    }
}
