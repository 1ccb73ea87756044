/*
 * Handles record selection from menus, forms bound to navigation items, assistant access to forms,
 * object button commands and opening dialogs. SelectMenuRecords registers a short-lived token in
 * _menuSelections and asks the client through a callback. While that token is pending,
 * MenuSelectionPageAsync serves result pages for it, and the final JSON answer is checked against
 * the stored entry before rows and permissions are confirmed. The navigation-form methods compare
 * the binding kept in the Pascal context with the current catalog item and the database, and turn
 * a draft binding into a created one once the saved row has a key. ObjectAsync takes a session
 * lease and prepares a cloned context, then hands it to ObjectForContextAsync, which runs the
 * button handler in a read or write transaction.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalroRen.Web;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    internal object SelectMenuRecords(
        XmlForm origin, FormSessionScope owner, string invocation, PascalExecutionContext context,
        IReadOnlyList<object> arguments, bool returnsList, Func<NavigationInput, string> ask,
        DbConnection c, DbTransaction? tx, ConnectionInfo info, LicenseStatus license,
        IReadOnlyDictionary<string, string> sources, CancellationToken lifetime, CancellationToken ct,
        PascalExecutionContext? bindingContext = null)
    {
        // The request is built from the Pascal arguments and the active host call site, and the
        // caller decides whether the result is returned as a list.
        var request = NativeSourceSelection.Read(origin, arguments, context.ActiveHostCallSite)
            with { ReturnsList = returnsList };
        // The target is resolved before the token is issued, so its fingerprint, page name and tab
        // flag become part of the request value. That value is later compared field by field with
        // the stored entry.
        var target = SelectionTarget(request, license);
        request = request with
        {
            TargetFingerprint = target.Fingerprint,
            PageName = target.PageName,
            Tabbed = target.Tabs.Count > 1
        };
        // Access to the target is checked before any token exists, by blocking on the async check.
        RequireSelectionAccess(c, tx, info, target, ct).GetAwaiter().GetResult();
        // Expired or cancelled selections are removed before counting, so abandoned windows do not
        // count toward the limit of 128 open selections.
        foreach (var stale in _menuSelections.Where(pair => pair.Value.Expires < DateTimeOffset.UtcNow
            || pair.Value.Lifetime.IsCancellationRequested).Select(pair => pair.Key).ToArray())
            _menuSelections.TryRemove(stale, out _);
        if (_menuSelections.Count >= 128)
            throw new ApiException(429, "source_selection_limit", "Zamknij wcześniejsze okna wyboru.");
        // 24 random bytes give a 48-character hex token, which is exactly the length and alphabet
        // the answer check requires.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // Stores a fingerprint of the module configuration, so any configuration change while the
        // window is open invalidates the answer.
        var fingerprint = MenuFingerprint(_catalog.ReadConfig(origin.Module));
        // The context is cloned, preferring bindingContext when given, so later page queries read
        // a snapshot and not the live context. The entry expires five minutes after creation.
        _menuSelections[token] = new(owner, invocation, request,
            FormSessions.Clone(bindingContext ?? context), fingerprint, sources, lifetime,
            DateTimeOffset.UtcNow.AddMinutes(5));
        string? response;
        try
        {
            // NavigationInputRequired leaves the entry in place, so the client can page through it
            // and answer later. Any other failure removes the token.
            response = ask(new(request.Caption, "", "", Array.Empty<NavigationInputOption>())
            {
                Kind = "source-selection", Selection = request.Command(token, origin.Module)
            });
        }
        catch (NavigationInputRequired) { throw; }
        catch
        {
            _menuSelections.TryRemove(token, out _);
            throw;
        }
        // The token issued by this call is discarded here, so the answer can only match an entry
        // left by an earlier invocation whose ask threw NavigationInputRequired.
        _menuSelections.TryRemove(token, out _);
        // A null response means nothing was chosen and yields the result "0".
        if (response is null) return request.Result("0", null, null);
        // Oversized answers are rejected before deserialization.
        if (response.Length > 12000) throw MenuSelectionChanged();
        MenuSelectionAnswer answer;
        try { answer = JsonSerializer.Deserialize<MenuSelectionAnswer>(response, JsonSerializerOptions.Web)
            ?? throw MenuSelectionChanged(); }
        catch (JsonException) { throw MenuSelectionChanged(); }
        // The token must match this owner, invocation, request, lifetime and configuration
        // fingerprint, and must not be expired. The final TryRemove plus ReferenceEquals means
        // only one concurrent answer can consume a given entry.
        if (answer.Token?.Length != 48 || answer.Token.Any(ch => !char.IsAsciiHexDigit(ch))
            || answer.Id is null || !_menuSelections.TryGetValue(answer.Token, out var entry)
            || entry.Owner != owner || entry.Invocation != invocation || entry.Choice != request
            || entry.Lifetime != lifetime
            || entry.Expires < DateTimeOffset.UtcNow || entry.Lifetime.IsCancellationRequested
            || entry.OriginFingerprint != fingerprint
            || !_menuSelections.TryRemove(answer.Token, out var current) || !ReferenceEquals(current, entry))
            throw MenuSelectionChanged();
        // Tabs 0 to 31 are accepted, the same range the page endpoint enforces.
        if (answer.Tab is < 0 or > 31) throw MenuSelectionChanged();
        var selected = request.ValidateAnswer(answer.Id);
        // The target is resolved again for the tab the user answered from, because table and page
        // can differ per tab.
        target = SelectionTarget(request, license, answer.Tab);
        if (selected != "0")
        {
            // Selected ids must exist in the projected selection for the stored context, with the
            // owner's record id taken from that context.
            RequireProjectedSelectionRows(c, tx, info, target, entry.Owner with { RecordId = entry.Context.RecordId },
                selected, ct, entry.Context).GetAwaiter().GetResult();
            // Ids are separated by ';', and every one must pass the permission check for the
            // target table.
            if (!PascalPermissionScope.CheckMany(6, target.Table, selected.Split(';')))
                throw MenuSelectionChanged();
        }
        return request.Result(selected, target.Table, target.PageName);
    }

    /// <summary>
    /// Pages can be requested any number of times for a pending token, because the entry is read
    /// here but never removed.
    /// </summary>
    public async Task<FormSelectionPage> MenuSelectionPageAsync(string token, SourceMenuSelectionPageRequest request, CancellationToken ct)
    {
        if (request.Search is null || request.Search.Length > 200 || request.Offset is < 0 or > 5000
            || request.Tab is < 0 or > 31
            || !_menuSelections.TryGetValue(token, out var entry) || entry.Expires < DateTimeOffset.UtcNow
            || entry.Lifetime.IsCancellationRequested) throw MenuSelectionChanged();
        var status = await _database.GetStatusAsync(ct);
        // Rejects the page if the session scope from the current database status differs from the
        // owner, if the module configuration fingerprint changed, or if any recorded source file
        // is missing or its SHA-256 hex no longer matches.
        if (FormSessionScope.From(status, entry.Owner.Module, entry.Owner.FormKey, entry.Owner.RecordId)
                != entry.Owner || MenuFingerprint(_catalog.ReadConfig(entry.Owner.Module)) != entry.OriginFingerprint
            || entry.Sources.Any(source => !ModuleFiles.Exists(source.Key)
                || Convert.ToHexString(SHA256.HashData(ModuleFiles.ReadBytes(source.Key))) != source.Value))
            throw MenuSelectionChanged();
        var license = await RequireLicense(ct);
        var target = SelectionTarget(entry.Choice, license, request.Tab);
        var page = await _database.QueryAsync(async (c, tx, info, current) =>
        {
            await RequireSelectionAccess(c, tx, info, target, current);
            // Search, offset and tab come from the client, but the projection runs against the
            // context stored with the token.
            var catalog = await ReadProjectedSelection(c, tx, info, target, entry.Context,
                entry.Owner with { RecordId = entry.Context.RecordId },
                new("", token, request.Search, request.Offset, request.Tab), current);
            return catalog with { Tabs = target.Tabs, ActiveTab = target.Tab,
                Fingerprint = target.Fingerprint };
        }, ct);
        return page;
    }

    /// <summary>
    /// Every selection failure maps to this single 409 error, so the client only learns that it
    /// must reopen the option.
    /// </summary>
    private static ApiException MenuSelectionChanged() =>
        new(409, "source_selection_changed", "Wybór wygasł, zmieniło się źródło lub uprawnienia. Otwórz opcję ponownie.");
    private NavigationItem CurrentNavigationForm(SourceNavigationFormBinding binding)
    {
        // When no navigation catalog was injected, a new one is built from configuration on each
        // call.
        var catalog = _navigation ?? new NavigationCatalog(_configuration);
        return catalog.GetCurrent(binding.Module, binding.Menu, binding.Item);
    }

    /// <summary>
    /// Contexts without a navigation binding pass unchanged. Otherwise the current item must still
    /// have the same fingerprint and plan, and the binding must match the context record id and the
    /// form table.
    /// </summary>
    private void RequireNavigationFormRevision(PascalExecutionContext context, XmlForm form)
    {
        var binding = SourceNavigationFormIdentity.Get(context);
        if (binding is null) return;
        var current = CurrentNavigationForm(binding);
        if (current.SourceFingerprint != binding.Fingerprint
            || SourceNavigationFormIdentity.Read(current) != binding.Plan
            || binding.RecordId != context.RecordId || binding.Plan.Table != form.Table)
            throw new ApiException(409, "form_native_source_changed",
                "Zmieniono źródłowe powiązanie formularza. Otwórz go ponownie.");
        SourceNavigationFormIdentity.RequireValue(context, binding);
    }

    /// <summary>
    /// Beyond the revision check, this needs a license and a database identity check for the item.
    /// </summary>
    private async Task RequireNavigationFormContextAsync(
        PascalExecutionContext context, XmlForm form, DbConnection c, DbTransaction? tx,
        ConnectionInfo info, CancellationToken ct, bool write)
    {
        var binding = SourceNavigationFormIdentity.Get(context);
        if (binding is null) return;
        RequireNavigationFormRevision(context, form);
        var item = CurrentNavigationForm(binding);
        var license = await RequireLicense(ct)
            ?? throw new ApiException(403, "license_required", "Nie można potwierdzić uprawnień formularza.");
        await _database.RequireNavigationFormIdentityAsync(c, tx, info, item, binding,
            license, ct, write);
        // The variant is re-checked only for existing rows, meaning neither draft nor created in
        // this session, whose item has a variant selector. The stored variant, prefixed with the
        // declared table, must still resolve to the key of the open form.
        var variation = !binding.Draft && !binding.Created && item.VariantSelector is not null;
        if (variation)
        {
            var declaredTable = binding.Plan.Table;
            var rawVariant = await _database.NavigationVariantAsync(c, tx, info, item, binding.Row.PhysicalId, license, ct);
            variation = EffectiveFormKey(declaredTable + ":" + rawVariant, license) != form.Key;
        }
        if (variation)
            throw new ApiException(409, "form_variant_changed",
                "Typ źródłowego rekordu zmienił się. Otwórz formularz ponownie.");
    }

    /// <summary>
    /// After a confirmed non-draft target, the bound key column is marked read-only through host
    /// values, so Pascal and the client cannot change it.
    /// </summary>
    private async Task RequireNavigationFormOutcomeAsync(
        PascalExecutionContext context, XmlForm form, DbConnection c, DbTransaction? tx,
        ConnectionInfo info, CancellationToken ct, bool write)
    {
        var binding = SourceNavigationFormIdentity.Get(context);
        if (binding is null) return;
        RequireNavigationFormRevision(context, form);
        if (binding.Draft) return;
        await _database.RequireNavigationFormTargetAsync(c, tx, info, binding, ct, write);
        context.HostValues[$"field:{binding.Plan.Column}:ReadOnly"] = "true";
    }

    /// <summary>
    /// Only draft bindings are promoted. The saved row is re-read, and its key column must hold a
    /// value that SourceNavigationFormIdentity.Numeric accepts.
    /// </summary>
    private async Task PromoteNavigationFormAsync(
        PascalExecutionContext context, XmlForm form, DbConnection c, DbTransaction? tx,
        ConnectionInfo info, CancellationToken ct)
    {
        var binding = SourceNavigationFormIdentity.Get(context);
        if (binding is null || !binding.Draft) return;
        var row = await ReadRecord(c, tx, info.Database, form.Table, context.RecordId,
            true, ct, PhysicalKeyName(context));
        var native = row.GetValueOrDefault(binding.Plan.Column) ?? "";
        try { SourceNavigationFormIdentity.Numeric(native); }
        catch (ApiException)
        {
            // A rejected key becomes a 422 validation error attached to the bound column, so the
            // client can show it on that field.
            throw new ApiException(422, "form_native_key_required",
                $"Zapis wycofano: kolumna {form.Table}.{binding.Plan.Column} nie zwróciła dodatniego klucza rekordu. Uzupełnij to pole albo jego wartość domyślną w źródłowej definicji formularza.")
            { IsValidation = true, FieldErrors = new Dictionary<string, string> { [binding.Plan.Column] = "Podaj dodatni, jednoznaczny klucz rekordu." } };
        }
        // The binding becomes created rather than draft and points at the saved record and its
        // key. The target is then confirmed with write access before the binding is stored back.
        var promoted = binding with { Draft = false, Created = true, RecordId = context.RecordId,
            Row = new(context.RecordId, native) };
        await _database.RequireNavigationFormTargetAsync(c, tx, info, promoted, ct, true);
        // The key value is written back only when the context already holds that column.
        if (context.Values.ContainsKey(binding.Plan.Column)) context.Values[binding.Plan.Column] = native;
        SourceNavigationFormIdentity.Bind(context, promoted);
    }

    /// <summary>
    /// The form key is built as table:variant from the item's current binding and variant.
    /// </summary>
    internal async Task<object?> AvailableNavigationAsync(string module, string menu,
        string item, CancellationToken ct)
    {
        var current = (_navigation ?? new NavigationCatalog(_configuration)).GetCurrent(module, menu, item);
        var binding = SourceNavigationFormIdentity.Read(current);
        return await AvailableAsync(binding.Table, ct, module, binding.Table + ":" + current.Variant);
    }

    /// <summary>
    /// The default id "0" opens a new record, which the last LoadCoreAsync argument reflects.
    /// Hidden or unresolvable forms are rejected, and the optional expected status avoids reading
    /// the database status again.
    /// </summary>
    internal async Task<FormRecord> OpenAssistantRecordAsync(NavigationItem source,
        CancellationToken ct, IReadOnlyDictionary<string, string>? assistantDefaults = null,
        DatabaseStatus? expected = null, string id = "0")
    {
        var license = await RequireLicense(ct);
        var binding = SourceNavigationFormIdentity.Read(source);
        var key = EffectiveFormKey(binding.Table + ":" + source.Variant, license);
        var form = _catalog.ResolveNavigationForm(source.Module, binding.Table, key,
            item => ProgramAllows(item.Module, item.Table, license));
        if (form is null || form.Hidden)
            throw new ApiException(422, "assistant_form_unavailable",
                "Lista XML nie udostępnia formularza tego dokumentu.");
        var origin = new FormNavigationOrigin(source.Menu, source.Name, source.Module);
        var status = expected ?? await _database.GetStatusAsync(ct);
        var scope = FormSessionScope.From(status, form.Module, form.Key, id);
        return await _openingDialogs.Begin(job => LoadCoreAsync(
            form.Module, form.Key, id, origin, null, job.Cancellation,
            null, null, false, false, null, null, null, null, scope, null, null, null,
            job, null, false, null, null, null, null, null,
            assistantDefaults is null ? null : new(assistantDefaults), id == "0"),
            _database.SourceContinuationCancellation, ct);
    }

    /// <summary>
    /// Returns null instead of throwing when the item has no form key or the form cannot be shown.
    /// </summary>
    internal async Task<object?> DescribeAssistantRecordAsync(NavigationItem source, CancellationToken ct)
    {
        if (source.FormKey is null) return null;
        var license = await RequireLicense(ct);
        var binding = SourceNavigationFormIdentity.Read(source);
        var key = EffectiveFormKey(binding.Table + ":" + source.Variant, license);
        var form = _catalog.ResolveNavigationForm(source.Module, binding.Table, key,
            item => ProgramAllows(item.Module, item.Table, license));
        if (form is null || form.Hidden) return null;
        RequireProgramAccess(form, license);
        // Captions drop '&', ':', '?' and '!', skip leading spaces and hyphens, stop at the first
        // '/', then trim. For example, "&Nazwa klienta: / opis" becomes "Nazwa klienta".
        return new
        {
            caption = form.Caption, variant = form.Variant,
            fields = form.Fields.Where(RalroRen.Web.Rag.WorkspaceAssistant.AssistantFormField).Select(field =>
                new { name = field.Name, caption = string.Concat(field.Caption.Where(ch =>
                    ch is not ('&' or ':' or '?' or '!')).SkipWhile(ch => ch is ' ' or '-').TakeWhile(ch =>
                    ch is not ('/'))).Trim(), kind = field.Type, required = field.Required,
                    readOnly = field.ReadOnly, hidden = !field.Visible,
                    options = field.Options }).ToArray()
        };
    }
    /// <summary>
    /// The session lease is held for the whole command, and no modal flow may be running in that
    /// session.
    /// </summary>
    public async Task<FormObjectResult> ObjectAsync(string module, string key, string id,
        FormObjectRequest request, SourceBrowserStore browsers, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        ValidateId(id, true);
        var owner = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, owner, ct);
        _modalFlows.RequireIdle(request.SessionId);
        // Developer licenses reload sources on each call, so edited sources take effect without
        // reopening.
        if (_licenses?.DeveloperEnabled ?? false) lease.ReloadSources();
        RequireProgramAccess(lease.Plan.Form, license);
        var definition = SourceXmlButtons.ObjectButton(
            request.Button, request.ButtonItem, lease.Context, lease.Plan.Layout);
        // Buttons hidden or disabled through Pascal host values are refused even if the client
        // still sends them.
        if (lease.Context.HostValues
                .GetValueOrDefault($"button:{definition.Name}:Visible") == "false"
            || lease.Context.HostValues
                .GetValueOrDefault($"button:{definition.Name}:Enabled") == "false")
            throw new ApiException(422, "form_button_unavailable",
                "Przycisk został ukryty lub wyłączony przez Pascal.");
        ValidateRequest(lease.Plan.Form, request.Values);
        var source = SourceXmlButtons.ObjectSource(
            request.Button, request.ButtonItem, lease.Plan.Layout);
        var context = FormSessions.Clone(lease.Context);
        // Print commands skip normalization, policy checks and value copying. Other commands copy
        // the submitted values into the clone, so the lease context itself is not written here.
        if (SourceObjectCommands.Kind(source.Handler, source.Attributes) != "print")
        {
            FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form, request.Values);
            ValidateNativePolicy(lease.Plan.Form, lease.Context, request.Values);
            foreach (var (variable, value) in request.Values)
                context.Values[variable] = value ?? "";
        }
        return await ObjectForContextAsync(lease.Plan, context, lease.Scope, request,
            browsers, lease.Plan.Form.Table, ct, lease.Version);
    }

    /// <summary>
    /// Visibility is checked again against the supplied context, because callers other than
    /// ObjectAsync reach this method directly.
    /// </summary>
    internal async Task<FormObjectResult> ObjectForContextAsync(
        FormLifecyclePlan plan, PascalExecutionContext context, FormSessionScope scope,
        FormObjectRequest request, SourceBrowserStore browsers, string ownerTable,
        CancellationToken ct, string? printVersion = null, string? parentPrintVersion = null)
    {
        var license = await RequireLicense(ct);
        RequireProgramAccess(plan.Form, license);
        var module = plan.Form.Module;
        var button = SourceXmlButtons.ObjectButton(request.Button, request.ButtonItem, context, plan.Layout);
        // For a button item, exactly one item must have the requested index, otherwise Single
        // throws.
        var handler = request.ButtonItem is { } itemIndex
            ? button.Items.Single(i => i.Index == itemIndex).Handler
            : button.Handler;
        if (context.HostValues.GetValueOrDefault($"button:{button.Name}:Visible") == "false"
            || context.HostValues.GetValueOrDefault($"button:{button.Name}:Enabled") == "false")
            throw new ApiException(422, "form_button_unavailable",
                "Przycisk został ukryty lub wyłączony.");
        // A layout save of an envelope writes, so it runs in a write transaction; every other
        // command only reads.
        Func<DbConnection, DbTransaction?, ConnectionInfo, CancellationToken, Task<FormObjectResult>> run =
            (c, tx, info, token) => RunObjectCommandAsync(handler, request, button, scope, plan, context, printVersion,
                parentPrintVersion, module, ownerTable, license, browsers, c, tx, info, token);
        return request.SaveLayout ? await _database.MutateAsync(_configuration, run, true, ct) : await _database.QueryAsync(run, ct);
    }

    /// <summary>
    /// Replies are routed to the opening dialog of the scope derived from the current database
    /// status, module, key and id.
    /// </summary>
    public async Task<FormRecord> ResumeOpeningAsync(string module, string key, string id,
        FormOpeningReply request, CancellationToken ct)
    {
        ValidateId(id, true);
        await RequireLicense(ct);
        var owner = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        return await _openingDialogs.Reply(owner, request, ct);
    }

    /// <summary>
    /// Cancellation checks the id and scope but, unlike resuming, does not require a license.
    /// </summary>
    public async Task CancelOpeningAsync(string module, string key, string id, string token,
        CancellationToken ct)
    {
        ValidateId(id, true);
        var owner = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        await _openingDialogs.Cancel(owner, token);
    }
}
