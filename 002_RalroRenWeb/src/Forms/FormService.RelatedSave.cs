/*
 * Commits a related parent form session after a child save, opens the reservation confirmation
 * print after a save has committed, and guards and opens resource planner forms. A planner binding
 * is stored as JSON in the context's host values; later reads and writes deserialize it and check
 * the planner again against the database or the current navigation definition. New planner forms
 * are opened through resumable drafts. Each draft is keyed by scope and operation token, kept in a
 * shared dictionary behind a gate, expires after fifteen minutes, and at most 128 are held at
 * once.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Returns null when no lease or context is given, and delegates when an after-add parent save
    /// is supplied. Otherwise it commits the context to the lease and reports the version together
    /// with the exposed values that differ from the lease's current context.
    /// </summary>
    private RelatedParentVersion? CommitRelatedParent(FormSessions.Lease? lease, PascalExecutionContext? context,
        Dictionary<string, string>? before, Dictionary<string, string>? after,
        AfterAddParentSave? savedParent = null, bool refreshedProductBarcodes = false)
    {
        if (lease == null || context == null)
            return null;
        if (savedParent != null)
            return CommitAfterAddParent(lease, context, savedParent);
        // Keeps only keys whose value differs from the lease context and that both the
        // private-field filter and, for setup forms, the setup filter expose.
        var changed = context.Values
            .Where(pair => lease.Context.Values.GetValueOrDefault(pair.Key) != pair.Value &&
                           SourcePrivateFields.Expose(lease.Plan.Form, pair.Key) &&
                           (!SourceSetupForms.Supports(lease.Plan.Form) || SourceSetupForms.Expose(lease.Plan.Form, pair.Key)))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var version = lease.Version;
        // The record version is adopted only when before and after differ in version but every
        // differing column is an audit field. The product barcode column also counts when
        // refreshedProductBarcodes is set. If any other column differs, the lease keeps its old
        // version.
        if (before != null && after != null && Version(before) != Version(after) &&
            before.Keys.Union(after.Keys, StringComparer.OrdinalIgnoreCase).All(name =>
                name is "modyf_time" or "modyf_id_users" ||
                refreshedProductBarcodes && name == "kodykreskowe" ||
                before.GetValueOrDefault(name) == after.GetValueOrDefault(name)))
        {
            context = FormSessions.Clone(context, null, null, null);
            // Only audit fields already present in the context are overwritten, with an empty
            // string when the after snapshot lacks them.
            foreach (var name in new[] { "modyf_time", "modyf_id_users" })
                if (context.Values.ContainsKey(name))
                    context.Values[name] = after.GetValueOrDefault(name) ?? "";
            version = Version(after);
            lease.Commit(context, lease.Scope.RecordId, version);
        }
        else
        {
            lease.Commit(context, null, null);
        }
        // Values is null rather than an empty map when nothing changed.
        return new RelatedParentVersion(lease.Id, lease.Scope.Module, lease.Scope.FormKey, lease.Scope.RecordId, version)
        {
            HostEffects = FormHostEffects.Project(context, true),
            Values = changed.Count == 0 ? null : changed
        };
    }

    /// <summary>
    /// Without a draft, the parent context must match the lease context. With a draft, the parent
    /// must be unsaved (record id "0"). Both the lease context and the current context must also
    /// carry the same draft relation id, or the callback is refused.
    /// </summary>
    private static void RequireBoundParentState(FormSessions.Lease parentLease, PascalExecutionContext parentContext,
        SourceFormDraft? parentDraft)
    {
        if (parentDraft == null)
        {
            RequireUnchangedRelatedParent(parentContext, parentLease.Context);
            return;
        }
        if (parentLease.Scope.RecordId != "0" ||
            SourceFormDraft.Get(parentLease.Context)?.RelationId != parentDraft.RelationId ||
            SourceFormDraft.Get(parentContext)?.RelationId != parentDraft.RelationId)
            throw SourceFormDraft.Failure("Callback pozycji wymaga prywatnego bufora bieżącej sesji rodzica.");
    }

    /// <summary>
    /// The repeat-add opening receives the job's own cancellation and the job itself, so it runs
    /// under the opening dialog pipeline.
    /// </summary>
    public Task<FormRecord> NewAfterSaveAsync(string module, string key, string id, FormKeepAliveRequest request,
        CancellationToken ct) =>
        _openingDialogs.Begin(job => OpenRepeatAddAsync(module, key, id, request, job.Cancellation, job),
            _database.SourceContinuationCancellation, ct);

    private async Task<NavigationContextResult> OpenReservationDocumentAsync(
        FormSessions.Lease lease, LegacyFormShowTable source, NavigationContextAction action,
        ChildContextRequest request, LicenseStatus license, CancellationToken ct)
    {
        using var diagnostic = XmlDiagnosticContext.Bind(action.XmlSource);
        // Accepted only for a saved product, with exactly one selected id. The request must be a
        // plain first request, with no dialog token, input token, answer or values.
        if (lease.Scope.RecordId == "0" || request.SelectedIds is not { Count: 1 } ||
            request.DialogToken != null || request.InputToken != null || request.Answer != null || request.Values != null)
            throw new ApiException(400, "reservation_document_selection",
                "Zaznacz jedną pozycję rezerwacji zapisanego produktu.");
        var id = request.SelectedIds[0];
        var destination = SourceReservationDocument.Target(request.SourceRow, id);
        return await _database.QueryAsync(new ReservationDocumentOpening { service = this, lease = lease, source = source,
            action = action, license = license, id = id, destination = destination }.OpenDocumentAsync, ct);
    }

    /// <summary>
    /// Returns null unless the save succeeded with a record id and the form uses the reservation
    /// print redirect. A print failure never undoes the save; it only adds a warning to the
    /// response.
    /// </summary>
    private async Task<SourcePrintDocument?> ReservationPrintAfterCommitAsync(
        FormLifecyclePlan plan, FormSessionScope scope, SaveTransactionResult? saved,
        PascalExecutionContext response, LicenseStatus license, CancellationToken ct)
    {
        if (saved is not { Saved: true } || saved.SavedRecordId == null || !SourceReservationPrintRedirect.Applies(plan.Form))
            return null;
        var form = plan.Form;
        const string hook = "fonsaveaftercommit";
        var command = "tpl\\rezerwacja.tpl";
        try
        {
            // The source event runs after its own commit; it has no caller network frame and cannot
            // print or email. The normal preview pipeline below then supplies physical current data,
            // print authority, final events and confirmation.
            var context = FormSessions.Clone(saved.Context, saved.SavedRecordId, "Edit", ct);
            var host = new SourceReservationPrintRedirect(saved.SavedRecordId);
            context.Host = host;
            var scripts = plan.Scripts.Where(s => s.Script.ContainsHookDeclaration(hook))
                .Select(s => new FormPreparedScript(s.Name, s.Script.ForHooks(hook))).ToArray();
            // Exactly one script must declare the after-commit hook; zero or several scripts give
            // a 422.
            if (scripts.Length != 1) throw new ApiException(422, "reservation_print_hook", "Brakuje jednoznacznego źródłowego zdarzenia wydruku po zapisie.");
            FormLifecyclePlan.Run(scripts, hook, context, saved.Runs);
            // The hook only asks for a print through the redirect host; if it made no request, no
            // preview is built.
            if (!host.Requested) return null;
            return await _database.QueryAsync(async (c, tx, info, token) =>
            {
                // Scope, view context and print permission are checked inside the same query that
                // reads the record, so the preview sees the same connection and transaction.
                await _database.RequireFormScopeAsync(c, tx, info, form.Module, form.Key,
                    saved.SavedRecordId, scope with { RecordId = saved.SavedRecordId }, token);
                await RequireSourceViewContextAsync(context, form, c, tx, info, token);
                await _database.RequireApplicationPrintAsync(c, tx, info, token);
                var current = await ReadRecord(c, tx, info.Database, form.Table, saved.SavedRecordId, false, token,
                    PhysicalKeyName(context));
                // A change made between the save and this read stops the preview with a 409
                // instead of printing stale data.
                if (Version(current) != Version(saved.Stored))
                    throw new ApiException(409, "record_changed", "Rezerwacja zmieniła się przed przygotowaniem potwierdzenia.");
                // Each current wire value goes into Values and into a matching baseline host
                // value, with null stored as an empty string. The captured flag then marks the
                // baseline as set.
                foreach (var pair in WireValues(form, context, current))
                {
                    context.Values[pair.Key] = pair.Value ?? "";
                    context.HostValues["native:baseline:" + pair.Key] = context.Values[pair.Key];
                }
                context.HostValues["native:baselineCaptured"] = "true";
                var printing = ((InvoiceFormPascalHost)AttachNativeHost(plan, context, c, tx, info, saved.SavedRecordId, token, license,
                    null, null, true)).Printing;
                printing.Command = command;
                var printScripts = plan.Scripts.Where(s => s.Script.ContainsHookDeclaration("fonprint")).Select(s => new FormPreparedScript(s.Name, s.Script.ForHooks("fonprint"))).ToArray();
                // The print command is passed to the fonprint hooks as their argument, after it
                // has been set on the printing host.
                FormLifecyclePlan.Run(printScripts, "fonprint", context, saved.Runs, [printing.Command]);
                printing.PreparePreview();
                // A publish that yields no document is reported as a 422 and becomes the warning
                // below.
                return printing.Publish(_printJobs) ?? throw new ApiException(422,
                    "reservation_print_empty", "Źródłowy wydruk rezerwacji nie zwrócił podglądu.");
            }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
        catch (Exception exception) when (exception is ApiException or PascalRuntimeException or MySqlException)
        {
            // A forbidden print still produces the warning but is not recorded as an error.
            if (exception is not ApiException { Code: "application_print_forbidden" })
                _errors?.RecordException(exception, "forms", "save/after-commit/reservation-print", "reservation_print_failed");
            // Database errors get a fixed detail text; other errors go through SafeHookError.
            var detail = exception is MySqlException ? "Odczyt danych wydruku zakończył się błędem bazy." : SafeHookError(exception);
            response.Messages.Add(new("warning",
                "Rezerwacja została zapisana. Nie udało się otworzyć potwierdzenia. " + detail));
            return null;
        }
    }

    internal static bool HasResourcePlannerContext(PascalExecutionContext context) => context.HostValues.ContainsKey(ResourcePlannerPolicy);

    /// <summary>
    /// Returns no guard when there is no lease or when its context carries no planner binding,
    /// navigation form identity or physical key policy. Otherwise the guard fails with 409 if no
    /// service is available, and else runs the child context checks.
    /// </summary>
    internal static Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task>? ResourcePlannerReadGuard(
        FormService? service, FormSessions.Lease? lease) => lease == null ||
        (!HasResourcePlannerContext(lease.Context) && SourceNavigationFormIdentity.Get(lease.Context) == null &&
         !lease.Context.HostValues.ContainsKey(PhysicalKeyPolicy)) ? null
        : (c, tx, info, ct) =>
        {
            if (service == null) throw new ApiException(409, "resource_planner_context", "Brakuje hosta formularza planera. Otwórz okno ponownie.");
            return service.RequireResourcePlannerChildContextAsync(lease, c, tx, info, ct);
        };

    /// <summary>
    /// Checks run in order: physical key, then planner in read mode, then navigation form context.
    /// </summary>
    internal async Task RequireResourcePlannerChildContextAsync(FormSessions.Lease lease,
        DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken ct)
    {
        await RequirePhysicalKeyCurrentAsync(lease.Context, lease.Plan.Form, c, tx, info, ct);
        await RequireResourcePlannerContextAsync(lease.Context, lease.Plan.Form, c, tx, info, ct, false);
        await RequireNavigationFormContextAsync(lease.Context, lease.Plan.Form, c, tx, info, ct, false);
    }

    /// <summary>
    /// When no navigation service is injected, one is built from configuration alone.
    /// </summary>
    private SourceResourcePlannerOrigin CurrentResourcePlanner(SourceResourcePlannerFormBinding binding) =>
        SourceResourcePlannerOrigin.Current(_navigation ?? new(_configuration, null, null),
            binding.Module, binding.Menu, binding.Planner);

    /// <summary>
    /// A null binding leaves the context untouched, so the later planner checks return without
    /// doing anything.
    /// </summary>
    private static void BindResourcePlanner(PascalExecutionContext context, SourceResourcePlannerFormBinding? binding)
    {
        if (binding != null)
            context.HostValues[ResourcePlannerPolicy] = JsonSerializer.Serialize(binding);
    }

    /// <summary>
    /// Does nothing when the context has no planner binding. A binding that deserializes to null is
    /// rejected. The database check receives a factory for the current planner, so it resolves the
    /// planner only when needed. The write flag selects the write check.
    /// </summary>
    private async Task RequireResourcePlannerContextAsync(PascalExecutionContext context, XmlForm form,
        DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken ct, bool write)
    {
        if (!context.HostValues.TryGetValue(ResourcePlannerPolicy, out var value)) return;
        var binding = JsonSerializer.Deserialize<SourceResourcePlannerFormBinding>(value)
            ?? throw SourceResourcePlannerDefinition.Bad("Brakuje kontekstu formularza planera.");
        await _database.RequireResourcePlannerFormAsync(c, tx, info,
            () => CurrentResourcePlanner(binding), binding, form.Table, context.RecordId, ct, write);
    }

    /// <summary>
    /// An in-memory check: the current planner revision must equal the bound fingerprint and its
    /// table must still be the form's table, otherwise 409.
    /// </summary>
    private void RequireResourcePlannerRevision(PascalExecutionContext context, XmlForm form)
    {
        if (!context.HostValues.TryGetValue(ResourcePlannerPolicy, out var value)) return;
        var binding = JsonSerializer.Deserialize<SourceResourcePlannerFormBinding>(value)
            ?? throw SourceResourcePlannerDefinition.Bad("Brakuje kontekstu formularza planera.");
        var current = CurrentResourcePlanner(binding);
        if (current.Revision != binding.Fingerprint || current.Definition.Table != form.Table)
            throw new ApiException(409, "resource_planner_changed",
                "Definicja planera zmieniła się podczas pracy z formularzem. Zmian nie zapisano.");
    }

    /// <summary>
    /// Builds new-record defaults from the planner intent, then converts the start and end fields
    /// to Unix seconds. Conversion happens only where the form field is an integer type without a
    /// Unix mask and the value parses as a date or date-time.
    /// </summary>
    private static Dictionary<string, string> ResourcePlannerDefaults(SourceResourcePlannerFormIntent intent,
        SourceResourcePlannerDefinition source, XmlForm form)
    {
        var defaults = new Dictionary<string, string>(SourceContextRelation.Defaults(intent.Defaults, "0", new Dictionary<string, string?>(), false),
            StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { source.StartField, source.EndField })
        {
            // Values are read as UTC. For example, midnight one day after the Unix epoch in
            // yyyy-MM-dd form becomes 86400. Values that fail both formats, or that sit on
            // non-integer fields, stay unchanged.
            if (defaults.TryGetValue(name, out var value) &&
                form.Fields.FirstOrDefault(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Type: "int" or "integer" or "bigint" } field &&
                !SourceTemporalFields.UnixMask(field) &&
                DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                defaults[name] = new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Utc)).ToUnixTimeSeconds()
                    .ToString(CultureInfo.InvariantCulture);
        }
        return defaults;
    }

    internal async Task<FormRecord> OpenResourcePlannerFormAsync(string module, string menu,
        string planner, SourceResourcePlannerFormRequest request, CancellationToken ct)
    {
        // Opening an existing record checks its version and joins the single opening; a new record
        // goes through the draft cache.
        ValidateId(request.Id, true);
        // An expected version must be exactly 64 hex digits. A length of 63, for example, is
        // rejected.
        if (request.ExpectedVersion is { Length: not 64 }
            || request.ExpectedVersion != null && !request.ExpectedVersion.All(Uri.IsHexDigit))
            throw SourceResourcePlannerDefinition.Bad("Niepoprawna wersja zdarzenia przy otwieraniu.");
        if (request.Id == "0" && request.ExpectedVersion != null)
            throw SourceResourcePlannerDefinition.Bad("Nowy formularz nie ma poprzedniej wersji rekordu.");
        var provisional = new SourceResourcePlannerFormBinding(module, menu, planner,
            request.Scope, request.Fingerprint, request.Day, request.Id, false, request.OperationToken);
        var target = await _database.PrepareResourcePlannerFormAsync(() => CurrentResourcePlanner(provisional),
            provisional, request.ExpectedVersion, ct);
        var definition = target.Origin.Definition;
        var license = await RequireLicense(ct);
        // An empty planner variant resolves the form under the "default" variant.
        var source = definition.Variant.Length == 0 ? "default" : definition.Variant;
        var form = _catalog.ResolveNavigationForm(module, definition.Table,
            EffectiveFormKey(definition.Table + ":" + source, license), f => f.Module == module && f.Variant == source)
            ?? throw SourceResourcePlannerDefinition.Bad("Brak formularza " + definition.Table + ":" + source +
                                                         " dla zdarzenia planera.");
        // The read-only flag comes from the prepared target, not from the client request.
        var binding = provisional with { ReadOnly = target.ReadOnly };
        var opening = new ResourcePlannerOpening
        {
            service = this, provisional = provisional, license = license, form = form, request = request,
            binding = binding, ct = ct
        };
        if (request.Id != "0")
            return await _openingDialogs.Begin(opening.LoadExisting, _database.SourceContinuationCancellation, ct);

        // One scope-bound client operation has exactly one resumable draft.
        var cacheKey = opening.cacheKey = request.Scope + "/" + request.OperationToken;
        var status = await _database.GetStatusSnapshotAsync(ct);
        // Draft ownership is scoped to the form with record id "0", so keep-alive checks compare
        // against the new-record scope.
        var owner = opening.owner = FormSessionScope.From(status, form.Module, form.Key, "0");
        Task<FormRecord> result;
        // The gate serializes all access to the draft dictionary. The opening task is awaited only
        // after the gate is released, so a slow opening does not block other requests.
        await _resourceDraftGate.WaitAsync(ct);
        try
        {
            // An expired draft that never produced a record has its pending opening cancelled
            // before it is removed.
            foreach (var expiredKey in _resourceDrafts.Where(pair => pair.Value.Expires < DateTimeOffset.UtcNow).Select(pair => pair.Key).ToArray())
            {
                var expired = _resourceDrafts[expiredKey];
                if (expired.Record == null) expired.Opening?.Cancel();
                _resourceDrafts.Remove(expiredKey);
            }
            if (_resourceDrafts.TryGetValue(cacheKey, out var existing))
            {
                if (existing.Record is { } record)
                {
                    /// <summary>
                    /// A finished draft is returned again only while its session can still be kept
                    /// alive for this owner. A record without a session id is returned as it is.
                    /// </summary>
                    if (record.SessionId is { } sessionId &&
                        !_sessions.TryKeepAlive(sessionId, owner, out _))
                        throw new ApiException(409, "resource_planner_draft_closed",
                            "Ten szkic został już zapisany lub zamknięty. Użyj istniejącego okna albo zaznacz nowy termin.");
                    return record;
                }
                // A draft that is still opening is joined by observing its existing opening task.
                result = opening.ObserveAsync(existing.Opening ?? throw MissingResourceDraftOpening());
            }
            else
            {
                // The limit counts entries that remain after expired drafts are purged.
                if (_resourceDrafts.Count >= 128)
                    throw new ApiException(429, "resource_planner_draft_limit",
                        "Zbyt wiele niedawno otwartych szkiców planera. Zamknij niepotrzebne okna i spróbuj później.");
                var defaults = ResourcePlannerDefaults(target.Intent, definition, form);
                var draft = new ResourceDraft(DateTimeOffset.UtcNow.AddMinutes(15));
                // The draft is added before its opening begins, so a concurrent request with the
                // same key joins it instead of starting a second opening.
                _resourceDrafts.Add(cacheKey, draft);
                result = _openingDialogs.Begin(
                    new ResourcePlannerDraftOpening { draft = draft, defaults = defaults, opening = opening }.OpenDraft,
                    _database.SourceContinuationCancellation, ct);
            }
        } finally
        {
            _resourceDraftGate.Release();
        }
        return await result;
    }

    // A resumable planner draft whose opening was never recorded cannot be joined.
    private static ApiException MissingResourceDraftOpening() => new(409, "resource_planner_draft_opening",
        "Otwieranie tego szkicu planera zostało przerwane. Zaznacz termin ponownie.");
}
