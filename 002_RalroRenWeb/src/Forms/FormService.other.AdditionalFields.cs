using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Devices;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Forms;

/// <summary>
/// The additional-fields endpoints as another version wrote them, on a field service, a native
/// transaction log and table mutation leases that this program does not have. FormService.cs
/// builds both endpoints on AdditionalFieldsStateReader and WriteAdditionalFieldsAsync; this
/// second copy stays out of the build.
/// </summary>
public sealed partial class FormService
{
    public async Task<AdditionalFieldsState> AdditionalFieldsAsync(string module, string key, string id, string sessionId, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(sessionId, scope, ct);
        return await _database.QueryAsync(async (c, tx, info, token) =>
        {
            var form = lease.Plan.Form;
            var layout = await RequireAdditionalFieldsAsync(lease, license, c, tx, info, token);
            var limit = AdditionalFieldsLimit(license);
            FormService.PhysicalKey key;
            // The AdministrationAdditionalFields module edits arbitrary tables, so its target
            // table is checked against the allow-list before its columns are read. Other forms
            // read their own table directly.
            if (form.Module == Programs.AdministrationAdditionalFields.Module)
            {
                await _database.RequireTableAllowedAsync(form.Table, token, true);
                var columns = await Columns(c, tx, info.Database, form.Table, token);
                key = FormPhysicalKey(form, columns, null);
            }
            else
            {
                var columns = await Columns(c, tx, info.Database, form.Table, token);
                key = FormPhysicalKey(form, columns, null);
            }
            var identifier = AdditionalFieldDefinition.Atom(form.Key);
            var values = lease.Context.Values;
            var primaryValue = values.GetValueOrDefault(key.Name);
            var fields = await AdditionalFieldsService.ListAsync(c, tx, info.Database, identifier, layout.Fields, token);
            var resolved = primaryValue == null ? AdditionalFieldDefinition.NewResolved() : AdditionalFieldDefinition.Resolve(primaryValue, key.Name);
            // When the record is unsaved but already holds non-default values, the warning tells
            // the user to save first instead of using the set's own warning, because choosing
            // fields now would detach those values.
            var warning = primaryValue == null && values.Values.Any(AdditionalFieldDefinition.HasNonDefaultValue)
                ? "Zapisz rekord przed wyborem pól. Lokalne wartości oraz wartości zależne nie zostaną utracone."
                : resolved.Warning;
            return new AdditionalFieldsState(fields, resolved.SetId, primaryValue != null, fields.Count, limit - fields.Count, warning);
        }, ct);
    }

    public async Task<AdditionalFieldsApplied> SaveAdditionalFieldsAsync(string module, string key, string id, AdditionalFieldsRequest request, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        // A pending modal flow on the same session would otherwise see the field layout change
        // underneath it.
        _modalFlows.RequireIdle(request.SessionId);
        // Field management is limited to a top-level, editable form. Child forms, read-only forms
        // and forms whose script disabled $form (via "false" or "0") are all rejected before any
        // transaction opens.
        if (IsReadOnlyForm(lease.Context) || lease.Parent != null || lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled")
            is "false" or "0")
        {
            throw new ApiException(403, "additional_fields_readonly", "Zarządzanie polami wymaga samodzielnego formularza otwartego do edycji przez Administratora.");
        }
        var table = lease.Plan.Form.Table;
        return await _database.MutateAsync(_configuration, async (c, tx, info, token) =>
        {
            var layout = await RequireAdditionalFieldsAsync(lease, license, c, tx, info, token);
            var context = lease.Context;
            const PhysicalKeyPlacement cataloguePlacement =
                PhysicalKeyPlacement.RegisterAssignedColumn;
            var manager = new AdditionalFieldsService(form =>
                TableMutationLeases.Physical(
                    form.Table,
                    cataloguePlacement == PhysicalKeyPlacement.RegisterAssignedColumn));
            await manager.EnsureCatalogAsync(c, tx, info.Database, token);
            var storage = lease.Plan.Form.Table;
            var storageKey = FormPhysicalKey(lease.Plan.Form, await Columns(c, tx, info.Database, storage, token), null);
            var identifier = AdditionalFieldDefinition.Atom(lease.Plan.Form.Key);
            var fields = await AdditionalFieldsService.ListAsync(c, tx, info.Database, identifier, layout.Fields, token);
            var operation = new NativeAdditionalFieldsOperation(request.Operation,
                AdditionalFieldsLimit(license), AdditionalFieldDefinition.Atom(lease.Plan.Form.Key),
                AdditionalFieldDefinition.Atom(table), storageKey.Name, request.Expected,
                request.Field, request.Label, _dataTemplates.SecurePassword, request.PopulateFromForm);
            var sizes = await manager.NativeSizesAsync(operation.Operation, fields, token);
            // Before and Confirm bracket the mutation with the same size snapshot, so a change to
            // the catalogue between them can be detected inside the transaction.
            await NativeTransaction.BeforeAdditionalFieldsAsync(lease.Plan.Form.Key, request.SessionId, sizes, c, tx, token);
            // List, Active and Context only read the catalogue. Every other operation persists,
            // which takes the table and row mutation leases and triggers the default, orphan and
            // copy-back steps below.
            var persist = operation.Operation is not (NativeAdditionalFieldsKind.List or NativeAdditionalFieldsKind.Active or NativeAdditionalFieldsKind.Context);
            var revision = persist ? lease.Scope.Revision : lease.Scope.Revision;
            await _database.RequireCurrentFormScopeAsync(c, tx, info, lease.Scope with { Revision = revision }, token,
                persist ? TableMutationLeases.Physical(table, true) : TableMutationLeases.None,
                persist && !string.IsNullOrWhiteSpace(id) ? TableMutationLeases.Row(table, storageKey.Name, id) : TableMutationLeases.None);
            // A record that has no id yet cannot own a field set. The values the user has already
            // entered are captured before ApplyAsync runs, so they can be moved onto the set it
            // creates.
            var orphan = persist && string.IsNullOrWhiteSpace(id)
                ? NativeAdditionalFieldsOrphan.FromContext(context, layout.PositionColumns)
                : null;
            AdditionalFieldsApplied result;
            try
            {
                result = await manager.ApplyAsync(c, tx, info, identifier,
                    operation, layout.Fields, id ?? "", token, token, context.SourceHttpEffects);
            }
            catch (AdditionalFieldsException error)
            {
                throw new ApiException(error.StatusCode, error.Code, error.Message);
            }
            if (persist)
            {
                // An unsaved record gets the host's new-record marker as its set id instead of
                // whatever ApplyAsync returned.
                if (string.IsNullOrWhiteSpace(id))
                {
                    result = result with { SetId = Host.NewRecordId };
                }
                ApplyAdditionalFieldDefaults(context, fields, result.Set);
                if (orphan != null)
                {
                    await manager.MigrateOrphanAsync(c, tx, info, identifier, operation,
                        layout.Fields, result.SetId, orphan, token, token);
                }
                else if (!string.IsNullOrWhiteSpace(id) && operation.Operation == NativeAdditionalFieldsKind.Save &&
                    context.Values.TryGetValue(storageKey.Name, out var value) &&
                    AdditionalFieldDefinition.NormalizedSetId(value) == result.SetId)
                {
                    // The storage key column is excluded so the UPDATE never overwrites the row's
                    // own identifier.
                    var settings = layout.Fields.Where(item => item.Column != storageKey.Name).ToArray();
                    var names = settings.Select(item => AdditionalFieldDefinition.Atom(item.Column)).ToArray();
                    var read = string.Join(", ", names.Select(DatabaseSession.SqlType));
                    var write = string.Join(", ", names.Select(name => $"n.{DatabaseSession.SqlType(name)}"));
                    // A row-value assignment copies every setting column from the single dk_addons
                    // row with id = SetId onto the record matched by its raw key value. If no such
                    // row exists, the subquery yields no row.
                    await using var update = DatabaseSession.Command(c, tx,
                        $"UPDATE {DatabaseSession.Identifier(storage)} SET ({read})=(SELECT {write} FROM {DatabaseSession.Identifier(AdditionalFieldDefinition.Table)} n WHERE n.id=@id) WHERE {DatabaseSession.Identifier(storageKey.Name)}=@token");
                    update.Parameters.AddWithValue("@id", result.SetId);
                    update.Parameters.AddWithValue("@token", value);
                    await update.ExecuteNonQueryAsync(token);
                }
            }
            await NativeTransaction.ConfirmAdditionalFieldsAsync(lease.Plan.Form.Key, request.SessionId, sizes, c, tx, token);
            return result;
        }, false, ct);
    }
}
