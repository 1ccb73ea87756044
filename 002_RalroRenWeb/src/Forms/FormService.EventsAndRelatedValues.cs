/*
 * Runs the form-service steps that sit around record events: record plugins, XML export, event
 * segments chained through reference-data imports, and values and parent checks for child forms
 * opened from a parent. A child form reaches its parent through a `RelatedFormBinding` and a
 * second session lease, and most checks compare that lease's live context with the database or
 * with the binding. Values sent for a session go into a cloned context first and reach the live
 * context only through `lease.Commit`. The work for the event and export paths runs inside a
 * database transaction passed in as `c`, `tx` and `info`.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AngleSharp;
using MailKit.Net.Smtp;
using MailKit.Security;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;
using MimeKit;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// True only when `id_dt` is "0", `id_dl` equals `kind`, and each of `row_status`, `proforma`,
    /// `koncowa`, `id_korektyref` and `id_faktury_zal` is missing, "" or "0".
    /// </summary>
    private static bool OrdinarySale(IReadOnlyDictionary<string, string> document, string kind)
    {
        return document.GetValueOrDefault("id_dt") == "0" &&
               document.GetValueOrDefault("id_dl") == kind &&
               Empty(document.GetValueOrDefault("row_status")) &&
               Empty(document.GetValueOrDefault("proforma")) &&
               Empty(document.GetValueOrDefault("koncowa")) &&
               Empty(document.GetValueOrDefault("id_korektyref")) &&
               Empty(document.GetValueOrDefault("id_faktury_zal"));
    }
    /// <summary>
    /// A missing value, an empty string and "0" all count as empty, so a foreign key stored as 0
    /// reads as unset.
    /// </summary>
    private static bool Empty(string? value) => value is null or "" or "0";
    private static ApiException ReceiptLinkFailure(string detail) => new(422, "receipt_link_state", detail) { IsValidation = true };
    /// <summary>
    /// Returns an empty list when no product id above zero can be found, first from the selected
    /// program and then from the license, or when the script root is blank.
    /// </summary>
    internal IReadOnlyList<SourceRecordPlugin> PrepareRecordPlugins(XmlForm form, LicenseStatus? license, SourceHttpEffects? effects, string eventName = "RecordAfterSave")
    {
        var product = _programs?.SelectedId ?? license?.Product;
        var scriptRoot = _catalog.ScriptRoot;
        if (product is not > 0 || string.IsNullOrWhiteSpace(scriptRoot)) return [];
        var effectiveProduct = product.Value;
        var productRoot = Path.GetFullPath(Path.Combine(scriptRoot, effectiveProduct.ToString(CultureInfo.InvariantCulture)));
        var pluginDirectory = Path.Combine(productRoot, "plugins");
        var installedPlugins = new PluginInstallations(_configuration).Sources(scriptRoot, product);
        // A plan is read only when the product has a plugins folder or installed plugin sources; a
        // form variant named "default" is passed as "".
        var pluginPlan = Directory.Exists(pluginDirectory) || installedPlugins.Count > 0
            ? SourceRecordPlugins.ReadEvent(pluginDirectory, productRoot, form.Table, eventName, "record_plugin",
                InvoiceFormPascalHost.CreateRuntime(_pascal), form.Variant == "default" ? "" : form.Variant, installedPlugins)
            : null;
        if (effects is not null)
        {
            // The fingerprint is a hex SHA-256 over the plugin hashes sorted by key, ignoring
            // case, so the same set of hashes in any order gives the same value; with no plan it
            // is "absent".
            var pluginState = pluginPlan is null ? "absent" : Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(pluginPlan.Hashes.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))));
            // Registers the plugin source under "module/key/event" with the product root and
            // fingerprint joined by "|".
            effects.RequireRecordPluginSource($"{form.Module}/{form.Key}/{eventName}", $"{productRoot}|{pluginState}");
        }
        return pluginPlan?.Plugins ?? [];
    }
    /// <summary>
    /// Runs the plugins one at a time in list order and passes an empty string for each argument
    /// the hook's signature declares.
    /// </summary>
    internal static async Task RunRecordPluginsAsync(IReadOnlyList<SourceRecordPlugin> plugins, PascalExecutionContext context, List<HookRun> runs, string eventName = "RecordAfterSave")
    {
        foreach (var plugin in plugins)
        {
            var signature = plugin.Script.HookSignatures[plugin.Name];
            var execution = await plugin.Script.ExecuteAsync(plugin.Name, context, Enumerable.Repeat<object?>("", signature.ArgumentCount).ToArray());
            // The run is recorded before the result is checked, so a rejecting plugin still shows
            // up in `runs`.
            runs.Add(new HookRun(eventName, plugin.Name, execution.Result));
            // A result of "false", in any case, stops the loop with a 422, and later plugins do
            // not run.
            if (execution.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiException(422, "record_plugin_rejected", $"Wtyczka zapisu odrzuciła operację: {plugin.Name}. Wycofano zmiany.");
            }
            // Checked after every plugin, so a plugin that leaves native database work unfinished
            // fails before the next one starts.
            RequireCompletedNativeDatabase(context);
        }
    }
    /// <summary>
    /// Checks the id and the license (403 without one), then takes the session lease and, when the
    /// session has a parent, the parent's lease as well. Both leases stay held until the awaited
    /// query ends.
    /// </summary>
    internal async Task<(byte[] Body, string FileName)> ExportRecordXmlAsync(string module, string key, string id, RecordXmlExportRequest request, CancellationToken ct)
    {
        ValidateId(id, false);
        var license = await RequireLicense(ct) ?? throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        using var parentLease = await AcquireRelatedParentAsync(lease.Parent, ct);
        // Export is refused while a modal flow is still active on this session.
        _modalFlows.RequireIdle(lease.Id);
        var form = lease.Plan.Form;
        RequireProgramAccess(form, license);
        // The record is written as one XML file (FormService.RecordXmlExport) in a read transaction.
        return await _database.QueryAsync<(byte[] Body, string FileName)>(async (c, tx, info, token) =>
            await SourceRecordXmlAsync(c, tx, info, module, key, id, scope, form, lease, parentLease, status, license, request, token), ct);
    }
    private static ApiException RecordXmlLimit() => new(422, "record_xml_export_limit", "Eksport rekordu przekracza limit 10 000 pozycji lub 8 MB danych XML.");
    // Packs the exported XML files, in the given order, into one ZIP archive; each entry holds
    // its content as UTF-8 without a byte order mark.
    private static byte[] Zip(IEnumerable<(string FileName, string Content)> items)
    {
        using var output = new MemoryStream();
        // The archive is opened with leaveOpen so `output` can still be read after it closes. It
        // must be disposed before `ToArray`, because disposing it finishes writing the ZIP.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            foreach (var (fileName, content) in items)
            {
                using var entry = archive.CreateEntry(fileName).Open();
                entry.Write(new UTF8Encoding(false).GetBytes(content));
            }
        }
        return output.ToArray();
    }
    public Task<FormEventResult> EventAsync(string module, string key, string id, FormEventRequest request, CancellationToken ct) => EventCoreAsync(module, key, id, request, ct);
    /// <summary>
    /// Runs event segments in a loop. When a segment hands back reference work, that work runs and
    /// the event resumes with its reply, until a segment needs no more work.
    /// </summary>
    private async Task<FormEventResult> EventCoreAsync(string module, string key, string id, FormEventRequest request, CancellationToken ct, SaveFormRequest? directSave = null)
    {
        FormEventResult result;
        SourceReferenceFormReply? referenceReply = null;
        SourceModalFlow? active = null;
        Dictionary<string, string>? values = null;
        List<SourceBrowserDocument>? urls = null;
        string? changedRecordId = null;
        RelatedParentVersion? relatedParent = null;
        try
        {
            while (true)
            {
                result = await EventSegmentAsync(module, key, id, request, ct, referenceReply, directSave);
                // A first segment without reference work returns as is. Once anything has been
                // collected, the results are always merged.
                if (result.ReferenceWork is null && values is null)
                {
                    return result;
                }
                values ??= new(StringComparer.OrdinalIgnoreCase);
                urls ??= [];
                // The record id and related parent keep the last non-null value reported by any
                // segment.
                changedRecordId = result.RecordId ?? changedRecordId;
                relatedParent = result.RelatedParent ?? relatedParent;
                // Later segments overwrite earlier values, with keys matched ignoring case. For
                // example, {a:1} and then {a:2,b:3} give {a:2,b:3}.
                foreach (var pair in result.Values)
                {
                    values[pair.Key] = pair.Value;
                }
                urls.AddRange(result.ExternalUrls);
                if (result.ReferenceWork is not { } work)
                {
                    return result with { Values = values, ExternalUrls = urls, RecordId = changedRecordId, RelatedParent = relatedParent };
                }
                active = work.Flow;
                // The import stops if the caller, the work owner, the flow's execution or database
                // source continuation is cancelled. The source is disposed at the end of each
                // pass.
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, work.Owner, work.Flow.ExecutionCancellation, _database.SourceContinuationCancellation);
                // If the form's configuration or scripts changed after the flow started, the
                // import does not run and the event fails with 409.
                if (!ReferenceSourceCurrent(work))
                {
                    throw new ApiException(409, "form_reference_source_changed", "Zmieniono źródła lub zamknięto formularz importu kursów.");
                }
                Exception? failure = null;
                try
                {
                    await _currencyImport!.RunOwnedAsync(work.Scope, () => ReferenceWorkCurrent(work), cancellation.Token, (c, tx, info, innerCancellation) =>
                        RequireReferenceSourceAsync(work, work.Flow.Scope.Module, work.Flow.Scope.FormKey, c, tx, info, innerCancellation));
                }
                catch (ApiException exception) when (exception.Code.StartsWith("reference_data_", StringComparison.Ordinal))
                {
                    failure = SourceReferenceListReply.ForSource(exception, work.Flow.Context);
                }
                referenceReply = new SourceReferenceFormReply(work.Flow, failure);
                // The next segment continues on the flow's record, with an empty request that
                // carries only the session id and the flow token.
                id = work.Flow.Scope.RecordId;
                request = new FormEventRequest(result.SessionId, new(), null, null, null, null, null, null, null, null, null, null, null, null, work.Flow.Token, false, null, null, null, null, null, 0);
            }
        }
        catch
        {
            if (active is not null)
            {
                _modalFlows.Finish(active, true);
            }
            throw;
        }
    }
    /// <summary>
    /// Checks that the form configuration XML, compared without formatting, and the script source
    /// hashes still match what they were when the flow began.
    /// </summary>
    private bool ReferenceSourceCurrent(SourceReferenceFormWork work)
    {
        var origin = work.Origin;
        var form = _catalog.Get(origin.Form.Module, origin.Form.Key);
        if (_catalog.ReadFormConfig(form).ToString(SaveOptions.DisableFormatting) != origin.OwnerSource.ToString(SaveOptions.DisableFormatting))
        {
            return false;
        }
        var result = Prepare(form, null, null, null, false).Plan;
        if (!origin.SameScriptSnapshot(result) || work.Flow.OriginalRequest is not { } request)
        {
            return false;
        }
        var launch = work.Flow.Plan.Scripts;
        // A direct save compares all of the plan's scripts. Otherwise it compares only the scripts
        // the original event request selects.
        var current = work.Flow.DirectSave is null ? result.Event(request, work.Flow.Context).Scripts : result.Scripts;
        // The scripts must match pairwise in the same order, with equal hash counts and every hash
        // key giving the same value.
        return launch.Count == current.Count && launch.Zip(current).All(pair =>
            pair.First.Script.SourceHashes.Count == pair.Second.Script.SourceHashes.Count
            && pair.First.Script.SourceHashes.All(item => pair.Second.Script.SourceHashes.GetValueOrDefault(item.Key) == item.Value));
    }
    /// <summary>
    /// Runs the load as an opening-dialog job that uses the job's own cancellation token in place
    /// of `ct`.
    /// </summary>
    public Task<FormRecord> LoadRelatedAsync(string module, string key, string parentId, RelatedFormRequest request, CancellationToken ct, IReadOnlyDictionary<string, string>? sourceDefaults = null) =>
        _openingDialogs.Begin(job => LoadRelatedCoreAsync(module, key, parentId, request, job.Cancellation, sourceDefaults, job), _database.SourceContinuationCancellation, ct);
    private Task<FormRecord> LoadRelatedCoreAsync(string module, string key, string parentId, RelatedFormRequest request, CancellationToken ct, IReadOnlyDictionary<string, string>? sourceDefaults, SourceOpeningDialogs.Job job)
        => OpenRelatedAsync(request, module, key, parentId, ct, job, sourceDefaults);
    /// <summary>
    /// Does nothing for null. When every sent value already equals the session value, with null
    /// counted as "", the state is only revalidated and nothing is committed.
    /// </summary>
    internal static void ReceiveRelatedValues(FormSessions.Lease lease, Dictionary<string, string>? values)
    {
        if (values is null) return;
        ValidateRelatedValues(lease, values);
        // A key the session lacks makes this false, so new keys always go through the commit path.
        if (values.All(pair => lease.Context.Values.TryGetValue(pair.Key, out var current) && current == (pair.Value ?? "")))
        {
            FormSessions.ValidateState(lease.Context);
            return;
        }
        var candidate = CopyRelatedValues(lease, values);
        // Only the sent keys are copied into the live context, using the candidate's values,
        // before the candidate is committed.
        foreach (var pair in values) lease.Context.Values[pair.Key] = candidate.Values[pair.Key];
        lease.Commit(candidate);
    }
    /// <summary>
    /// Validates the values and returns a changed copy, leaving the lease's context untouched.
    /// </summary>
    private static PascalExecutionContext PrepareRelatedValues(FormSessions.Lease lease, Dictionary<string, string> values)
    {
        ValidateRelatedValues(lease, values);
        return CopyRelatedValues(lease, values);
    }
    /// <summary>
    /// `NormalizeSourceInput` runs before both native checks, so those checks see the values after
    /// that step.
    /// </summary>
    private static void ValidateRelatedValues(FormSessions.Lease lease, Dictionary<string, string> values)
    {
        ValidateRequest(lease.Plan.Form, values);
        if (InvoiceChildService.IsPurchaseCorrection(lease.Context)) ValidateSavedCorrectionInput(lease.Context, values);
        FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form, values);
        ValidateNativePolicy(lease.Plan.Form, lease.Context, values);
        ValidateNativeInput(lease.Plan.Form, values);
    }
    /// <summary>
    /// Input for a saved purchase correction keeps the correction's profile: its stored kind, a
    /// supported purchase correction with its source reference, and the currency and rate it was
    /// issued with. A value not sent keeps the session's value.
    /// </summary>
    private static void ValidateSavedCorrectionInput(PascalExecutionContext context, Dictionary<string, string> values)
    {
        string? Before(string name) => context.Values.GetValueOrDefault(name);
        // A key sent with a null value counts as "", while a key not sent at all falls back to the
        // session value.
        string? After(string name) => values.TryGetValue(name, out var value) ? value ?? "" : Before(name);
        InvoiceDocumentPolicy.RequireStableCorrectionKind(Before("id_dl"), After("id_dl"), true);
        InvoiceDocumentPolicy.RequirePurchaseCorrection(After);
        InvoiceDocumentPolicy.RequireUnchangedCorrectionCurrency(Before, After);
    }
    /// <summary>
    /// Works on a clone so a failed `ValidateState` leaves the session as it was; a null value
    /// becomes "".
    /// </summary>
    private static PascalExecutionContext CopyRelatedValues(FormSessions.Lease lease, Dictionary<string, string> values)
    {
        var candidate = FormSessions.Clone(lease.Context);
        foreach (var pair in values)
        {
            candidate.Values[pair.Key] = pair.Value ?? "";
        }
        FormSessions.ValidateState(candidate);
        return candidate;
    }
    private static ApiException PurchaseCorrectionPositionFailure() => new(422, "invoice_purchase_correction_position", "Pozycję korekty zakupu edytuj w buforze bieżącej faktury.");
    /// <summary>
    /// A null binding means the form has no parent, so no lease is taken.
    /// </summary>
    private async Task<FormSessions.Lease?> AcquireRelatedParentAsync(RelatedFormBinding? binding, CancellationToken ct)
    {
        return binding is null ? null : await _sessions.AcquireAsync(binding.SessionId, binding.Scope, ct);
    }
    /// <summary>
    /// Returns null without a binding. Otherwise it checks, in order, the parent lease's scope,
    /// program access, calculation mode, database scope, relation key, child table, parent version,
    /// child action and enabled flags. Any mismatch throws.
    /// </summary>
    private async Task<PascalExecutionContext?> PrepareRelatedParentAsync(RelatedFormBinding? binding, FormSessions.Lease? lease, XmlForm child, string childId, DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus license, CancellationToken ct, bool requireMutation = false, bool lockRows = true)
    {
        if (binding is null)
        {
            return null;
        }
        if (lease is null || lease.Scope != binding.Scope)
        {
            throw new ApiException(409, "child_parent_scope", "Nieprawidłowy kontekst zamówienia dla pozycji.");
        }
        RequireProgramAccess(lease.Plan.Form, license);
        // The check is skipped when the binding carries no calculation mode.
        if (binding.CalculationMode.Length > 0 && RelatedParentCalculationMode(lease.Context) != binding.CalculationMode)
        {
            throw new ApiException(409, "child_parent_changed", "Zmieniono typ lub tryb obliczeń zamówienia. Otwórz ponownie pozycję, aby przeliczyć ją w tym trybie.");
        }
        await _database.RequireFormScopeAsync(c, tx, info, binding.Scope.Module, binding.Scope.FormKey, binding.Scope.RecordId, binding.Scope, ct);
        if (binding.RelationId != SourceNavigationFormIdentity.ParentValue(lease.Context))
        {
            throw new ApiException(409, "child_parent_changed", "Klucz relacji rodzica zmienił się. Otwórz pozycję ponownie.");
        }
        var layout = new LegacyFormLayoutCatalog(_catalog).Get(binding.Scope.Module, binding.Scope.FormKey);
        // The child table is found by its source identity among the parent layout's shown tables.
        // If none matches, the call fails with 409.
        var source = layout.ShowTables.SingleOrDefault(table => table.SourceIdentity == binding.SourceIdentity)
            ?? throw new ApiException(409, "child_table_missing", "Tabela pozycji nie należy do tego zamówienia.");
        var link = LegacyChildTableService.ValidateRelation(layout, source);
        SourceUnsavedChildren.Require(binding.Scope.RecordId, lease.Plan.Form, source);
        // An unsaved parent (record id "0") with an independent child table takes its values from
        // `ChildParentAsync`; any other parent is read through `ReadRelatedParentAsync`.
        var parentValues = binding.Scope.RecordId == "0" && SourceUnsavedChildren.Independent(source)
            ? await ChildParentAsync(lease, source, c, tx, info, ct, lockRows)
            : await ReadRelatedParentAsync(lease, c, tx, info, lockRows, ct);
        // The version check applies only to a saved parent. It fails when the stored row no longer
        // matches the version seen at lease time.
        if (binding.Scope.RecordId != "0" && Version(parentValues) != lease.Version)
        {
            throw new ApiException(409, "child_parent_changed", "Zamówienie zmieniło się od otwarcia. Otwórz ponownie zamówienie i jego pozycję.");
        }
        // Child id "0" asks for the "add" action and any other id for "edit"; the action is
        // checked only when `requireMutation` is set.
        var childAction = childId == "0" ? "add" : "edit";
        if (requireMutation && !LegacyChildActions.Allows(source, childAction))
        {
            throw new ApiException(403, "child_action_disabled", "Źródłowa deklaracja buttons nie udostępnia zapisu tej pozycji.");
        }
        var targetTable = binding.EditTarget?.TargetTable ?? link.ChildTable;
        // Fails when the edit target or relation's table is not the child's table, or when the
        // parent's form, its control, or the table's "Enabled" host value is "false" or "0".
        if (targetTable != child.Table || lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0" ||
                !SourceControlEnabled.Allowed(lease.Context, source.SourceIdentity) || lease.Context.HostValues.GetValueOrDefault($"table:{source.SourceIdentity}:Enabled") is "false" or "0")
        {
            throw new ApiException(403, "child_form_disabled", "Źródłowy skrypt zablokował tabelę pozycji tego zamówienia.");
        }
        if (binding.EditTarget is not null)
        {
            SourceObjectLists.RequireAvailable(lease, source);
            await RequireRelatedEditTargetAsync(binding, source, childId, c, tx, info, lease.Context.Values.ToDictionary(p => p.Key, p => p.Value), ct, lockRows);
        }
        // Returns a clone with a native host attached, so the lease's own context is not changed
        // by child scripts.
        var parentContext = FormSessions.Clone(lease.Context);
        AttachNativeHost(lease.Plan, parentContext, c, tx, info, binding.Scope.RecordId, ct, license);
        return parentContext;
    }
    /// <summary>
    /// Three scope checks on the child's values, each giving 422 and each applied only when its
    /// condition holds.
    /// </summary>
    private static void RequireRelatedChildValues(RelatedFormBinding? binding, PascalExecutionContext context)
    {
        // For a user cart under an unsaved parent, a cart position must have `idr` equal to "-"
        // plus the user id, for example "-42" for user 42. An existing position whose `idr` is "0"
        // is let through.
        if (binding?.Scope is { RecordId: "0" } scope && SourceOperationalForms.UserCart(binding.Scope.Module, binding.Scope.FormKey) &&
            context.TableName == CartPositionTable && context.Values.GetValueOrDefault("idr") != "-" + scope.UserId &&
            (context.RecordId == "0" || context.Values.GetValueOrDefault("idr") != "0"))
        {
            throw new ApiException(422, "child_record_scope", "Pozycja musi pozostać w koszyku bieżącego użytkownika.");
        }
        // A relation field value that is sent must parse as a long whose invariant text equals the
        // relation id. "007" passes for relation id "7", while "7a" fails. A field that is not
        // sent is not checked.
        if (binding?.RelationId is not null && binding.AutoRelationField is { } relationField &&
            context.Values.TryGetValue(relationField, out var relationInput) &&
            !(long.TryParse(relationInput, out var relation) && relation.ToString(CultureInfo.InvariantCulture) == binding.RelationId))
        {
            throw new ApiException(422, "child_record_scope", $"Pozycja musi zachować źródłowy klucz rodzica: {relationField}.");
        }
        // When the binding has a calculation mode, `id_dokumentu` must equal the relation id, or
        // the parent record id when there is no relation id.
        if (binding?.CalculationMode is { Length: > 0 } &&
            context.Values.GetValueOrDefault("id_dokumentu") != (binding.RelationId ?? binding.Scope.RecordId))
        {
            throw new ApiException(422, "child_record_scope", "Pozycja musi pozostać przypisana do zamówienia, z którego ją otwarto.");
        }
    }
    /// <summary>
    /// Checks the parent's physical key, resource planner and navigation context first. Rows are
    /// locked only when `locked` is set and the parent form is not read-only.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadRelatedParentAsync(FormSessions.Lease lease, DbConnection c, DbTransaction tx, ConnectionInfo info, bool locked, CancellationToken ct)
    {
        await RequirePhysicalKeyCurrentAsync(lease.Context, lease.Plan.Form, c, tx, info, ct);
        await RequireResourcePlannerContextAsync(lease.Context, lease.Plan.Form, c, tx, info, ct, locked && !IsReadOnlyForm(lease.Context));
        await RequireNavigationFormContextAsync(lease.Context, lease.Plan.Form, c, tx, info, ct, locked && !IsReadOnlyForm(lease.Context));
        // An unsaved parent has no row yet, so its session values are copied with case-insensitive
        // keys. A saved parent is read from its table by the physical key.
        return lease.Scope.RecordId == "0"
            ? lease.Context.Values.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)
            : await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, lease.Scope.RecordId, locked, ct, PhysicalKeyName(lease.Context));
    }
    /// <summary>
    /// Joins `id_rodzaj`, `typ_obliczen_zakup` and `typ_obliczen_sprzedaz` with "|" and uses "0"
    /// for a missing field. For example, `id_rodzaj` = 2 with the other two missing gives "2|0|0".
    /// </summary>
    private static string RelatedParentCalculationMode(PascalExecutionContext context)
    {
        return string.Join('|', new[] { "id_rodzaj", "typ_obliczen_zakup", "typ_obliczen_sprzedaz" }
            .Select(field => context.Values.GetValueOrDefault(field, "0")));
    }
    /// <summary>
    /// Skipped when either context is null. Otherwise, a different value count or any changed value
    /// means the child's script wrote to the parent, and the call fails with 422.
    /// </summary>
    private static void RequireUnchangedRelatedParent(PascalExecutionContext? current, PascalExecutionContext? original)
    {
        if (current is not null && original is not null && (current.Values.Count != original.Values.Count || current.Values.Any(pair => original.Values.GetValueOrDefault(pair.Key) != pair.Value)))
        {
            throw new ApiException(422, "child_parent_write_unsupported", "Skrypt pozycji próbował zmienić pola zamówienia. Ta gałąź wymaga adaptera wspólnego zapisu.");
        }
    }
}
