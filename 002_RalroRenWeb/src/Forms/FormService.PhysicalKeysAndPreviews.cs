/*
 * Guards the physical primary key of form records and manages print previews whose buttons call
 * back into a form or child context. BindPhysicalKey stores the table's key as JSON in HostValues
 * under PhysicalKeyPolicy and marks the matching fields read-only. RequirePhysicalKeyInput,
 * RequirePhysicalKeyValue and RequirePhysicalKeyCurrentAsync later compare submitted data, script
 * results and the live table schema against that stored key. Publishing a preview binds an owner
 * to the print job, recording the session, scope, plan and revisions. PreviewActionAsync and
 * ChildPreviewActionAsync take a bound action back, and RequireFormPreviewAction and
 * RequireChildPreview reject it if anything has changed since. ResolvePrintCommandAsync filters
 * print templates, checks the print button and returns the template file and an optional mail
 * recipient.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Loads the target table's columns and requires the plan's fieldid column to exist, compared
    /// case-insensitively; a missing column throws through SourceNavigationFormIdentity.Bad. Only
    /// then is the key name taken from RecordPhysicalKey.
    /// </summary>
    internal static async Task<string> ReadNavigationTargetKeyAsync(
        System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx,
        ConnectionInfo info, SourceNavigationFormIdentity plan,
        CancellationToken ct)
    {
        IReadOnlyList<Column> columns = await Columns(
            c, tx, info.Database, plan.Table, ct);
        if (!columns.Any(column => column.Name.Equals(
            plan.Column, StringComparison.OrdinalIgnoreCase)))
        {
            throw SourceNavigationFormIdentity.Bad(
                "Tabela edycji " + plan.Table + " nie zawiera kolumny fieldid: " + plan.Column + ".");
        }
        return RecordPhysicalKey(plan.Table, columns, true).Name;
    }

    /// <summary>
    /// Builds the 422 "primary_key" error. The default message is used when no reason is given,
    /// which includes the case where PhysicalKeyName deserializes the stored JSON to null.
    /// </summary>
    private static ApiException PhysicalKeyFailure(string? reason = null) => new(
        422, "primary_key",
        reason ??
        "Formularz wymaga pojedynczego klucza głównego id albo liczbowego klucza AUTO_INCREMENT źródłowej tabeli.");

    /// <summary>
    /// A 422 error flagged as a validation failure, raised when more than one dk_company row has ID
    /// 1.
    /// </summary>
    private static ApiException AmbiguousCompanyRecord() => new(
        422, "company_record_ambiguous",
        "Tabela dk_company zawiera więcej niż jeden rekord o ID 1. " +
        "Administrator bazy powinien sprawdzić, który rekord zawiera właściwe dane firmy.",
        null) { IsValidation = true };

    /// <summary>
    /// Returns the name from the JSON stored under PhysicalKeyPolicy. With a null context or no
    /// stored entry it falls back to "id", so forms that never bound a key behave as plain id
    /// forms.
    /// </summary>
    private static string PhysicalKeyName(PascalExecutionContext context) =>
        context?.HostValues.GetValueOrDefault(PhysicalKeyPolicy) is { } json
            ? (JsonSerializer.Deserialize<PhysicalKey>(json) ?? throw PhysicalKeyFailure()).Name
            : "id";

    private static void BindPhysicalKey(PascalExecutionContext context, PhysicalKey key)
    {
        // An "id" key in any letter case is never stored, so every later Require check returns
        // early for such forms.
        if (key.Name.Equals("id", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var json = JsonSerializer.Serialize(key);
        // A previously bound key whose serialized form differs means the table's key changed while
        // the form was open, so the caller gets a 409 and must reopen the form.
        if (context.HostValues.TryGetValue(PhysicalKeyPolicy, out var previous) && previous != json)
        {
            throw new ApiException(409, "form_primary_key_changed", "Zmieniono klucz główny tabeli. Otwórz formularz ponownie.");
        }
        context.HostValues[PhysicalKeyPolicy] = json;
        context.HostValues["field:" + key.Name + ":ReadOnly"] = "true";
        // ToArray snapshots the matching names, because the loop writes back into context.Values.
        // Each value name equal to the key ignoring case is locked read-only and set to the record
        // id.
        foreach (var duplicate in context.Values.Keys
            .Where(name => name.Equals(key.Name, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            context.HostValues["field:" + duplicate + ":ReadOnly"] = "true";
            context.Values[duplicate] = context.RecordId == "0" ? "0" : context.RecordId;
        }
    }

    /// <summary>
    /// Rejects submitted input that tries to change the key. An entry fails when its value differs
    /// from RecordId. The exception is a new record (RecordId "0"), where an empty value is
    /// allowed. Examples: with RecordId "0", "" passes and "5" throws; with RecordId "12", "12"
    /// passes and "" throws.
    /// </summary>
    private static void RequirePhysicalKeyInput(
        PascalExecutionContext context,
        IReadOnlyDictionary<string, string> input)
    {
        if (!context.HostValues.ContainsKey(PhysicalKeyPolicy))
        {
            return;
        }
        var key = PhysicalKeyName(context);
        if (input.Any(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
            && p.Value != context.RecordId
            && (context.RecordId != "0" || !string.IsNullOrEmpty(p.Value))))
        {
            throw new ApiException(422, "form_primary_key_readonly",
                "Klucz główny rekordu jest nadawany przez bazę i nie może być zmieniany. Pole: " + key + ".");
        }
    }

    /// <summary>
    /// Validates the physical key value produced by script execution.
    /// </summary>
    private static void RequirePhysicalKeyValue(PascalExecutionContext context)
    {
        if (!context.HostValues.ContainsKey(PhysicalKeyPolicy))
        {
            return;
        }
        var key = PhysicalKeyName(context);
        // Runs after the script, so it catches scripts that rewrote the key. Unlike the input
        // check, an empty value on a new record is not excused: any value that differs from
        // RecordId fails.
        if (context.Values.Any(pair =>
            pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase) &&
            pair.Value != context.RecordId))
        {
            throw new ApiException(422, "form_primary_key_readonly",
                "Skrypt zmienił klucz główny rekordu. Pole: " + key + ". Zmian nie zapisano.");
        }
    }

    /// <summary>
    /// Rebuilds the key from the table's current columns inside the given connection and
    /// transaction, then compares the JSON with the stored one. A schema change is reported as 409
    /// before the 422 check on values runs.
    /// </summary>
    private static async Task RequirePhysicalKeyCurrentAsync(
        PascalExecutionContext context, XmlForm form,
        System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction? tx, ConnectionInfo info,
        CancellationToken ct)
    {
        if (!context.HostValues.TryGetValue(PhysicalKeyPolicy, out var previous))
        {
            return;
        }
        var key = JsonSerializer.Serialize(FormPhysicalKey(
            form, await Columns(c, tx, info.Database, form.Table, ct)));
        if (previous != key)
        {
            throw new ApiException(409, "form_primary_key_changed",
                "Zmieniono klucz główny tabeli. Otwórz formularz ponownie.");
        }
        RequirePhysicalKeyValue(context);
    }

    /// <summary>
    /// Parses the selected form ahead of opening it and warms the preview
    /// editor index. Failures are ignored; the ordinary open path reports them.
    /// </summary>
    public async Task WarmAsync(string module, string key, CancellationToken ct)
    {
        // Allows only one warm-up at a time per service instance. A concurrent call returns
        // immediately instead of waiting, and the finally block clears the flag on every exit
        // path.
        if (Interlocked.CompareExchange(ref _warming, 1, 0) != 0)
        {
            return;
        }
        try
        {
            var license = await RequireLicense(ct);
            key = EffectiveFormKey(key, license);
            // Catalog lookup and preparation run on the thread pool. Cancellation is checked
            // before the work and again between preparation and index warming.
            await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                var form = _catalog.Get(module, key);
                RequireProgramAccess(form, license);
                // Only buffer-window forms are prepared here, with no defaults and no prior plan.
                if (form.BufferWindow)
                {
                    _preparation.Prepare(
                        form, defaults: null, verifiedSnapshot: null,
                        ct);
                }
                ct.ThrowIfCancellationRequested();
                _catalog.WarmPreviewEditorIndex();
            }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception) when (exception is ApiException or IOException
            or UnauthorizedAccessException or XmlException or PascalRuntimeException)
        {
            return;
        }
        finally
        {
            Volatile.Write(ref _warming, 0);
        }
    }

    /// <summary>
    /// Narrows each script to the handler's hook and keeps the scripts that declare it. Exactly one
    /// owner is required, so zero or two matches both fail with 422. The call arguments are built
    /// from that hook's signature.
    /// </summary>
    private static FormLifecycleEvent PreviewActionEvent(
        FormLifecyclePlan plan, SourcePreviewCall call)
    {
        // A missing method is not an editor button; an ambiguous one
        // is a catalog error, not an invitation to choose an arbitrary script.
        var owners = plan.Scripts
            .Select(script => new FormPreparedScript(
                script.Name, script.Script.ForHooks([call.Handler])))
            .Where(script => script.Script.HookSignatures
                .ContainsKey(call.Handler))
            .ToArray();
        if (owners.Length != 1)
        {
            throw new ApiException(422, "source_preview_handler",
                "Funkcja " + call.Handler +
                " musi być jednoznaczna w skryptach formularza i ich uses.");
        }
        var script = owners[0].Script;
        if (!script.Analysis.IsSupported)
        {
            throw new PascalRuntimeException(script.Analysis.Diagnostics);
        }
        var signature = script.HookSignatures[call.Handler];
        return new FormLifecycleEvent(
            owners,
            [call.Handler],
            SourcePreviewActions.Arguments(signature, call));
    }

    /// <summary>
    /// Compares the owner bound at publish time with the current lease. When continuingFlow is set,
    /// the scope is compared with the lease's record id substituted and the revision checks are
    /// skipped. Otherwise the lease and parent revisions must match exactly.
    /// </summary>
    private void RequireFormPreviewAction(
        FormPreviewEntry entry, FormSessions.Lease lease,
        FormSessions.Lease? parent, bool continuingFlow)
    {
        var owner = entry.Owner;
        var form = _catalog.Get(lease.Scope.Module, lease.Scope.FormKey);
        var requestScope = continuingFlow
            ? owner.Scope with { RecordId = lease.Scope.RecordId }
            : owner.Scope;
        // Form config XML is compared unformatted, so whitespace alone does not invalidate a
        // preview. The script snapshot is compared against freshly reloaded sources.
        if (owner.SessionId != lease.Id || requestScope != lease.Scope
            || (!continuingFlow && (owner.Revision != lease.Revision
            || owner.ParentRevision != parent?.Revision))
            || _catalog.ReadFormConfig(form).ToString(SaveOptions.DisableFormatting)
            != owner.Plan.OwnerSource.ToString(SaveOptions.DisableFormatting)
            || !owner.Plan.SameScriptSnapshot(lease.Plan.ReloadSources()))
        {
            throw new ApiException(409, "source_preview_changed",
                "Formularz lub jego skrypty zmieniły się. Otwórz nowy podgląd.");
        }
        // A form disabled through its host value, "false" or "0", cannot run preview buttons.
        if ((lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled")
            is "false" or "0"))
        {
            throw ReadOnlyFormFailure();
        }
    }

    /// <summary>
    /// Documents without actions are returned as published. Otherwise an owner is bound to the job;
    /// if binding fails, the document is returned with Actions set to null.
    /// </summary>
    private SourcePrintDocument? PublishFormPreview(
        SourcePrintHost? printing, FormSessions.Lease lease,
        FormSessions.Lease? parent)
    {
        var document = printing?.Publish(_printJobs);
        if (document?.Actions is not { Count: > 0 })
        {
            return document;
        }
        var owner = new FormPreviewOwner(
            lease.Id, lease.Scope, lease.Plan,
            lease.Revision, parent?.Revision);
        return _printJobs.BindFormActions(
            document.JobId,
            new SourcePreviewBinding<FormPreviewOwner>(
                owner, printing!.PreviewCalls))
            ? document
            : document with { Actions = null };
    }

    /// <summary>
    /// Rebuilds the scope from the current database status. An action is taken only if its owner
    /// has that scope and the request's session id. The action then goes through the normal
    /// EventAsync path with empty values and a PreviewEntry; a job with no form actions gives a
    /// 409.
    /// </summary>
    public async Task<FormEventResult> PreviewActionAsync(
        string module, string key, string id,
        SourceFormPreviewRequest request, CancellationToken ct = default)
    {
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        var job = _printJobs.Get(request.JobId);
        var actions = job.FormActions
            ?? throw new ApiException(409, "source_preview_expired",
                "Podgląd nie ma aktywnych przycisków formularza.");
        var (owner, call) = actions.Take(
            request.ActionId,
            owner => owner.Scope == scope && owner.SessionId == request.SessionId);
        return await EventAsync(module, key, id,
            new FormEventRequest(
                request.SessionId, new Dictionary<string, string>())
            {
                PreviewEntry = new FormPreviewEntry(owner, call),
            }, ct);
    }

    /// <summary>
    /// Works like PreviewActionAsync, but also refuses owners whose lifetime token is cancelled. It
    /// replays the stored child request with the preview entry attached.
    /// </summary>
    public async Task<NavigationContextResult> ChildPreviewActionAsync(
        string module, string key, string id,
        SourceFormPreviewRequest request, CancellationToken ct)
    {
        var status = await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, module, key, id);
        var job = _printJobs.Get(request.JobId);
        var actions = job.ChildActions
            ?? throw SourcePreviewBinding<ChildPreviewOwner>.Expired();
        var (owner, call) = actions.Take(request.ActionId,
            candidate => candidate.Scope == scope
            && candidate.SessionId == request.SessionId
            && !candidate.Lifetime.IsCancellationRequested);
        return await ChildContextAsync(module, key, id, owner.Request with
        {
            PreviewEntry = new ChildPreviewEntry(owner, call),
        }, ct);
    }

    private IReadOnlyList<SourcePrintDocument> PublishChildPreviews(
        SourcePrintHost? print, FormSessions.Lease lease,
        ChildContextRequest request, string xml, PascalPreparedScript? script)
    {
        // Without a script, or when no document has preview calls, the previews are returned
        // unbound.
        var previews = print?.PublishList(_printJobs) ?? [];
        if (script is null || !previews.Any(d => d.PreviewCalls.Count > 0))
        {
            return previews;
        }
        // Clears the per-interaction fields, so the stored request keeps only host state for later
        // replay.
        var hostState = request with
        {
            InputToken = null, Answer = null, DialogToken = null,
            Values = null, PreviewEntry = null,
        };
        var owner = new ChildPreviewOwner(
            lease.Scope, lease.Id, lease.Revision, lease.Plan,
            hostState, xml, script.SourceHashes,
            lease.SourceContinuationCancellation);
        // Documents without calls pass through unchanged. A document whose binding fails has its
        // Actions removed.
        return [.. previews.Select(d => d.PreviewCalls.Count == 0
            || _printJobs.BindChildActions(d.JobId,
                new SourcePreviewBinding<ChildPreviewOwner>(
                    owner, d.PreviewCalls))
            ? d : d with { Actions = null })];
    }

    /// <summary>
    /// Stricter than the form check: there is no continuing-flow relaxation, and the child XML and
    /// owner lifetime must also still match.
    /// </summary>
    private void RequireChildPreview(
        ChildPreviewEntry entry, FormSessions.Lease lease, string xml)
    {
        var owner = entry.Owner;
        var form = _catalog.Get(lease.Scope.Module, lease.Scope.FormKey);
        if (owner.Scope != lease.Scope
            || owner.SessionId != lease.Id
            || owner.Revision != lease.Revision
            || owner.Lifetime.IsCancellationRequested
            || owner.Xml != xml
            || _catalog.ReadFormConfig(form).ToString(SaveOptions.DisableFormatting)
                != owner.Plan.OwnerSource.ToString(SaveOptions.DisableFormatting)
            || !owner.Plan.SameScriptSnapshot(lease.Plan.ReloadSources()))
        {
            throw new ApiException(409, "source_preview_changed",
                "Formularz lub tabela podglądu zmieniły się. Otwórz nowy podgląd.");
        }
    }

    private static void RequireRecordPrintButton(
        LegacyFormLayout layout,
        IReadOnlyDictionary<string, string>? effects)
    {
        // Single throws unless the layout has exactly one standard button named "print".
        var print = layout.StandardButtons.Single(b => b.Name == "print");
        // Checks run in a fixed order: form enabled, then button hidden, then button enabled. For
        // the form, "read:FormEnabled" takes precedence over "field:$form:Enabled", and a
        // non-blank lock reason replaces the default message.
        if ((effects?.GetValueOrDefault("read:FormEnabled")
            ?? effects?.GetValueOrDefault("field:$form:Enabled")) is "false" or "0")
        {
            throw new ApiException(403, "form_print_disabled", "Drukowanie zablokowane. " + ((effects?.GetValueOrDefault("field:$form:LockReason") is { } reason && !string.IsNullOrWhiteSpace(reason)) ? reason : "Formularz wyłączył obsługę akcji dokumentu."));
        }
        if (print.Hidden || (effects?.GetValueOrDefault("button:btnDrukuj:Visible")
            is "false" or "0"))
        {
            throw new ApiException(403, "form_print_disabled", "Formularz ukrył przycisk Drukuj.");
        }
        // An effect value overrides the layout flag. For example, a layout with Enabled true but
        // an effect of "0" still throws.
        var enabled = effects?.GetValueOrDefault("button:btnDrukuj:Enabled")
            ?? (print.Enabled ? "true" : "false");
        if (enabled is "false" or "0")
        {
            throw new ApiException(403, "form_print_disabled", "Formularz wyłączył przycisk Drukuj (btnDrukuj.Enabled).");
        }
    }

    /// <summary>
    /// Reads the stored record through ReadRecord and returns its Version string.
    /// </summary>
    internal static async Task<string> ReadStoredPrintVersionAsync(
        DbConnection connection, DbTransaction transaction, string databaseName,
        string table, string id, CancellationToken ct)
    {
        var loaded = await ReadRecord(
            connection, transaction, databaseName, table, id,
            false, ct);
        return Version(loaded);
    }

    private async Task<(string FileName, string? Recipient)> ResolvePrintCommandAsync(
        FormLifecyclePlan plan, PascalExecutionContext context, string templateId,
        LicenseStatus? license, CancellationToken ct, DbConnection? connection = null,
        DbTransaction? transaction = null, ConnectionInfo? info = null,
        bool checkButtons = true, bool readRecipient = false)
    {
        var layout = plan.Layout;
        // A recipient is read only when it is requested and at least one layout field is declared
        // by SourcePrintMail.
        readRecipient = readRecipient && layout.Fields.Any(
            SourcePrintMail.Declared);
        string? recipient = null;
        if (license is not null)
        {
            // Condition attributes from the templates, plus "if"-prefixed conditions of the mail
            // fields when a recipient is read, are deduplicated and used to build one permission
            // context. When a connection is given, transaction and info are used non-null.
            var conditions = layout.PrintTemplates.SelectMany(template
                => template.Conditions);
            IEnumerable<NavigationCondition> gridConditions = !readRecipient ? [] : layout.Fields
                .Where(SourcePrintMail.Declared)
                .SelectMany(field => field.Conditions)
                .Where(condition => condition.Attribute.StartsWith(
                    "if", StringComparison.Ordinal))
                .Select(condition => new NavigationCondition(
                    condition.Attribute, condition.Value));
            var predicates = conditions.Concat(gridConditions).Distinct()
                .ToArray();
            var context_ = connection is null
                ? await _database.GetNavigationPermissionContextAsync(
                    ct, predicates, layout.Table)
                : await _database.GetNavigationPermissionContextAsync(
                    connection, transaction!, info!, ct, predicates,
                    layout.Table);
            if (readRecipient)
            {
                // The recipient is resolved against the license-resolved layout, using a context
                // whose FieldValues are the form's current values.
                recipient = SourcePrintMail.Recipient(
                    LegacyFormLayoutService.ResolveContext(layout, license,
                        context_ with { FieldValues = context.Values }),
                    field => context.Values.GetValueOrDefault(field));
            }
            layout = layout with
            {
                PrintTemplates = LegacyFormPrintTemplates.Resolve(layout, license, context_),
            };
        }
        else
        {
            // Without a license, only unconditional templates survive. The default is the last one
            // marked default, or else the first; then exactly that one is flagged. Example:
            // A(default), B(conditional), C(default) leaves A and C, with C as default.
            var visible = layout.PrintTemplates
                .Where(template => template.Conditions.Count == 0).ToArray();
            var selected = visible.LastOrDefault(template => template.IsDefault)
                ?? visible.FirstOrDefault();
            layout = layout with
            {
                PrintTemplates = [.. visible.Select(template => template with
                {
                    Available = true,
                    IsDefault = template.Id == selected?.Id,
                })],
            };
            if (readRecipient)
            {
                recipient = SourcePrintMail.Recipient(
                    layout, field => context.Values.GetValueOrDefault(field));
            }
        }
        // When checkButtons is false, both the origin-action check and the print-button check are
        // skipped.
        if (checkButtons)
        {
            RequireOriginAction(plan.Form, context, "print", license);
            RequireRecordPrintButton(layout, context.HostValues);
        }
        // When no template is selected, "#SYSTEM#" is returned as the file.
        var selectedTemplate = LegacyFormPrintTemplates.Select(layout, templateId);
        string template = selectedTemplate?.File
            ?? "#SYSTEM#";
        return (template, recipient);
   }
}
