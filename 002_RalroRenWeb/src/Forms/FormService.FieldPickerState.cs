/*
 * Carries one field-picker request through a form session: authorization, tab choice, running
 * picker scripts, listing rows and importing a chosen row into the form. The nested FieldPicking
 * object holds all per-request state, and PickAsync reads and fills it inside the caller's
 * connection and transaction. PickAsync computes tab states through TabStates, which stores them
 * in the tabs field; PageFor builds pager pages whose availability reads that field lazily.
 * PickAsync leaves its outcome in result and nextPicker, and every path that does not throw
 * returns true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using Microsoft.AspNetCore.Http;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class FieldPicking
    {
        /// <summary>
        /// Owning service whose database, catalog, license and configuration members PickAsync uses
        /// for every lookup.
        /// </summary>
        public FormService service;

        /// <summary>
        /// id is the edited record's key, where "0" means no stored row, so the record read and
        /// version checks are skipped.
        /// </summary>
        public string module, key, id, hookBase, beforeHook, afterHook;

        /// <summary>
        /// pickerToken is handed back to the client in the result; version receives the record's
        /// freshly read version after a selection.
        /// </summary>
        public string? pickerToken, version;

        public FormFieldPickerRequest request;

        public FormSessionScope scope;

        public FormSessions.Lease lease;

        public FormSessions.Lease? parentLease;

        public LicenseStatus? license;

        public LegacyFormLayout layout;

        public SourceFieldPicker.Definition picker;

        public SourceListLoader? loader;

        public PascalExecutionContext context;

        /// <summary>
        /// initial marks the first open: only then do the before scripts run and a new
        /// FieldPickerState get built; hasBefore and hasAfter gate the before and after hooks.
        /// </summary>
        public bool initial, hasBefore, hasAfter;

        public IReadOnlyList<FormPreparedScript> beforeScripts, afterScripts;

        public List<HookRun> runs;

        /// <summary>
        /// active is the state carried in from an earlier request; nextPicker is the state to carry
        /// forward, set by PickAsync.
        /// </summary>
        public FieldPickerState? active, nextPicker;

        /// <summary>
        /// Outcome of PickAsync; read it only after PickAsync returns true.
        /// </summary>
        public FormFieldPickerResult? result;

        /// <summary>
        /// For invoice hosts, originalBuffers keeps the host's buffers and stagedBuffers is the
        /// fork installed in their place, so scripts write to the copy.
        /// </summary>
        public SourceRuntimeBuffers? originalBuffers, stagedBuffers;

        // The tab states the last check worked out; the pager's pages read their availability here.
        public FormFieldPickerTab[]? tabs;

        /// <summary>
        /// One state per picker tab: a tab is supported when it compiles and both the tab and its
        /// query source are available; a tab that fails to compile carries the error as its
        /// diagnostic.
        /// </summary>
        internal FormFieldPickerTab[] TabStates(NavigationPermissionContext permissions)
        {
            // The array is also stored in tabs, because pager pages built by PageFor read
            // tabs[index].Supported when queried, so each call refreshes what they see.
            return tabs = picker.Tabs.Select((tab, index) =>
            {
                string caption = (string?)tab.Attribute("caption") ?? "Lista";
                try
                {
                    SourceFieldPicker.Query query = SourceFieldPicker.Compile(tab);
                    // The tab's own conditions use the permissions as given, while its query
                    // source is checked with CurrentTable set to the query's table.
                    bool available = SourceFieldPicker.Available(tab, license, permissions) &&
                        SourceFieldPicker.Available(query.Source, license, permissions with { CurrentTable = query.Table });
                    return new FormFieldPickerTab(index, caption, available, available ? null : "Zakładka niedostępna według warunków XML.");
                }
                catch (ApiException error)
                {
                    // A tab that fails to compile stays in the list, unsupported, so indexes keep
                    // matching picker.Tabs positions.
                    return new FormFieldPickerTab(index, caption, false, error.Message);
                }
            }).ToArray();
        }

        /// <summary>
        /// Builds pager page index from tab index; a tab without a name attribute gets "tab" plus
        /// its index, e.g. "tab2".
        /// </summary>
        internal SourcePickerPager.Page PageFor(int index)
        {
            // The supported check is deferred in a lambda: before TabStates has run, tabs is null
            // and the page reports false.
            var tab = picker.Tabs[index];
            return new SourcePickerPager.Page((string?)tab.Attribute("name") ?? "tab" + index,
                (string?)tab.Attribute("caption") ?? "Lista", () => tabs?[index].Supported ?? false);
        }

        /// <summary>The form state after the picker's scripts ran, as an event result.</summary>
        internal FormEventResult PickerEventResult()
        {
            // Every form value except the "id" key (matched case-insensitively) is returned, along
            // with messages, hook runs, current buttons, version and projected host effects.
            return new FormEventResult(lease.Id, context.Values.Where(
                pair => !string.Equals(pair.Key, "id", StringComparison.OrdinalIgnoreCase)).ToDictionary(
                pair => pair.Key, pair => pair.Value), context.Messages.ToArray(), runs,
                lease.Plan.Buttons(context)) { Version = version, HostEffects = FormHostEffects.Project(context, true) };
        }

        internal async Task<bool> PickAsync(DbConnection c, DbTransaction tx, DatabaseInfo info, CancellationToken token)
        {
            // Rejects the request early unless the form is open for this module, key, id and
            // scope.
            await service._database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            // A list loader needs the source-view context; other pickers need the resource-planner
            // context.
            if (loader != null)
            {
                await service.RequireSourceViewContextAsync(context, lease.Plan.Form, c, tx, info, token, request.SelectedId != null);
            }
            else await service.RequireResourcePlannerContextAsync(context, lease.Plan.Form, c, tx, info, token, true);
            // The record is read only for a stored id; the lease version must still match,
            // otherwise the client gets 409 and must reopen the form.
            var currentRecord = id == "0" ? null : await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, id, request.SelectedId != null, token);
            if (id != "0" && (currentRecord == null || Version(currentRecord) != lease.Version))
                throw new ApiException(409, "record_changed", "Rekord zmienił się. Otwórz formularz ponownie.");
            // Collects every condition the layout, picker object, loader, loader option source and
            // picker descendants mention, deduplicated, so one permission query covers them all.
            var required = LegacyFormLayoutService.RequiredConditions(layout)
                .Concat(SourceFieldPicker.Conditions(picker.Object))
                .Concat(loader?.Conditions ?? []).Concat(loader == null ? [] : SourceFieldPicker.Conditions(loader.OptionSource))
                .Concat(picker.Object.Descendants().SelectMany(SourceFieldPicker.Conditions))
                .Distinct().ToArray();
            var basePermissions = await service._database.GetNavigationPermissionContextAsync(c, tx, info, token, required, lease.Plan.Form.Table);
            // Permissions are bound to the current form values so value-dependent conditions see
            // the session's state.
            var permissions = basePermissions with { FieldValues = context.Values };
            var resolved = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(service._catalog), service._database, service._licenses).Resolve(layout, license, permissions);
            // A loader is refused when its module is hidden, its conditions reject with its own
            // table as current, or its option source is unavailable.
            if (loader != null && (permissions.ModuleAccess.HiddenModules.Contains(loader.Module) ||
                NavigationConditions.Rejection(loader.Conditions, license, permissions with { CurrentTable = loader.Table }) != null ||
                !SourceFieldPicker.Available(loader.OptionSource, license, permissions)))
                throw SourceListLoader.Unavailable();
            var host = resolved.Fields.SingleOrDefault(f => f.Name == request.Field);
            // A button-launched picker requires the button to exist in the resolved layout, map to
            // a "picker" handler, not be hidden or disabled through host values, and pass both the
            // button's and the picker's dynamicvisible rules.
            if (request.Button != null)
            {
                var button = SourceXmlButtons.ObjectButton(request.Button, null, context, layout);
                SourceXmlButtons.RequireAvailable(request.Button, null, resolved);
                if (SourceObjectCommands.Kind(button.Handler, picker.Object.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)) != "picker" ||
                    context.HostValues.GetValueOrDefault("button:" + request.Button + ":Visible") == "false" ||
                    context.HostValues.GetValueOrDefault("button:" + request.Button + ":Enabled") == "false" ||
                    !SourceXmlButtons.DynamicVisible(SourceXmlButtons.ObjectSource(request.Button, null, resolved)?.Attributes.GetValueOrDefault("dynamicvisible"), context.Values) ||
                    !SourceXmlButtons.DynamicVisible((string?)picker.Object.Attribute("dynamicvisible"), context.Values))
                    throw SourceFieldPicker.Unavailable();
            }
            // Field-launched pickers need a visible field that the plan does not mark read-only
            // and that host values have not disabled, made read-only, hidden or policy-blocked;
            // form-level disabling and picker availability are checked for both launch kinds.
            if (request.Button == null && (host == null || host.Hidden ||
                lease.Plan.Form.Fields.Single(f => f.Name == request.Field).ReadOnly ||
                (!SourceFieldPicker.AllowsDisabledButtons(host.Attributes) &&
                 context.HostValues.GetValueOrDefault("field:" + request.Field + ":Enabled") is "false" or "0") ||
                context.HostValues.GetValueOrDefault("field:" + request.Field + ":ReadOnly") is "true" or "1" ||
                context.HostValues.GetValueOrDefault("field:" + request.Field + ":EditorEnabled") is "false" or "0" ||
                context.HostValues.GetValueOrDefault("field:" + request.Field + ":Visible") is "false" or "0" ||
                context.HostValues.ContainsKey("policy:blocked:" + request.Field)) ||
                context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0" ||
                !SourceFieldPicker.Available(picker.Object, license, permissions))
                throw SourceFieldPicker.Unavailable();
            var tabs = TabStates(permissions);
            var tabIndex = request.Tab;
            // An unsupported tab falls back to the first supported one only for a plain listing; a
            // row selection or SMS request for that tab fails with the tab's diagnostic. E.g.
            // request.Tab = 2 unsupported, tab 0 supported, no selection: the list opens on tab 0.
            if (!tabs[tabIndex].Supported)
            {
                if (request.SelectedId == null && request.SmsIds == null &&
                    tabs.Any(tab => tab.Supported)) tabIndex = tabs.First(tab => tab.Supported).Index;
                else throw new ApiException(422, "field_picker_tab", tabs[tabIndex].Diagnostic);
            }
            // SMS preparation stops here: no scripts or row query run, the picker state is kept as
            // it was, and the result carries only tabs, token and draft.
            if (request.SmsIds != null)
            {
                var smsPage = picker.Tabs[tabIndex];
                var smsQuery = SourceFieldPicker.Compile(smsPage);
                if (service.CandidatePickerSmsAction(lease, picker, smsPage, smsQuery, license, permissions, tx) == null)
                    throw new ApiException(403, "picker_sms_unavailable", "Ta zakładka nie udostępnia przygotowania SMS.");
                var smsDraft = await service.ReadCandidatePickerSmsAsync(c, tx, info, request.SmsIds, token);
                this.nextPicker = this.active;
                this.result = new FormFieldPickerResult(picker.Caption, picker.Fingerprint, tabs, null, null)
                {
                    ActiveTab = tabIndex,
                    PickerToken = this.pickerToken,
                    SmsDraft = smsDraft
                };
                return true;
            }
            var requestFlow = await service.PrepareRelatedParentAsync(lease.Parent, parentLease, lease.Plan.Form, id, c, tx, info, license, token, false, true);
            var relatedParent = requestFlow;
            // A native host is attached only when scripts or a selection will touch form values:
            // an initial open with a before hook, any selection, or a cancellation with an after
            // hook.
            var snapshotFlow = initial && hasBefore || request.SelectedId != null || request.Cancelled && hasAfter ?
                service.AttachNativeHost(lease.Plan, context, c, tx, info, id, token, license, relatedParent, null, false, null) : null;
            var snapshotFacade = snapshotFlow;
            var invoiceBuffers = snapshotFacade as InvoiceFormPascalHost;
            // Invoice hosts get forked buffers so script changes land in the staged copy while
            // originalBuffers keeps the pre-picker state.
            if (invoiceBuffers != null)
            {
                originalBuffers = invoiceBuffers.Buffers;
                stagedBuffers = originalBuffers.Fork();
                invoiceBuffers.Buffers = stagedBuffers;
            }
            using (var pager = new SourcePickerPager(context, picker.Tabs.Select((_, i) => PageFor(i)), tabIndex))
        {
            // Before scripts run on the initial open only, inside the pager scope, so they can
            // change the active page.
            if (initial && hasBefore)
                await FormLifecyclePlan.RunAsync(beforeScripts, beforeHook, context, runs);
            // The tab is re-read from the pager and re-checked, since before scripts may have
            // switched it.
            tabIndex = pager.ActiveIndex;
            var tabStates = TabStates(permissions);
            if (!tabStates[tabIndex].Supported)
                throw new ApiException(422, "field_picker_tab", tabStates[tabIndex].Diagnostic);
            // The new state's key joins picker object name, hook base, field and button with
            // colons; a null button leaves the last segment empty.
            if (initial)
                nextPicker = new FieldPickerState(pickerToken, picker.Object.Name + ":" + hookBase + ":" + request.Field + ":" + request.Button, picker.Fingerprint, tabIndex, lease.Version, lease.Plan);
            else if (active != null) nextPicker = active with { ActiveTab = tabIndex };
            var page = picker.Tabs[tabIndex];
            var query = SourceFieldPicker.Compile(page);
            if (!SourceFieldPicker.Available(query.Source, license,
                permissions with { CurrentTable = query.Table })) throw SourceFieldPicker.Unavailable();
            // A local-dictionary selection without a picker token is rejected as expired.
            if (query.LocalDictionary && request.SelectedId != null && request.PickerToken == null)
                throw PickerExpired();
            // Cancelling imports nothing, but still runs the after hook and the same validations,
            // and returns the event result with no rows.
            if (request.Cancelled)
            {
                snapshotFacade?.Invoke("SetBuffer", new object?[] { query.Table, 80 });
                if (hasAfter)
                    await FormLifecyclePlan.RunAsync(afterScripts, afterHook, context, runs);
                lease.Plan.ValidateFields(context);
                RequireCompletedNativeDatabase(context);
                RequireUnchangedRelatedParent(relatedParent, parentLease?.Context);
                FormSessions.ValidateState(context);
                result = new FormFieldPickerResult(picker.Caption, picker.Fingerprint, tabStates, null, PickerEventResult())
                {
                    ActiveTab = pager.ActiveIndex,
                    Subtitle = picker.Subtitle,
                    IconIndex = picker.IconIndex
                };
                return true;
            }
            // Only columns whose source is available are projected; with none left the picker is
            // reported as unsupported.
            var projected = query.Columns.Where(c => SourceFieldPicker.Available(c.Source, license, permissions)).ToArray();
            // For a loader, the key column's position among the projected columns, used to read
            // the selected key from the row.
            var rowKeyIndex = loader?.KeyIndex(query, projected);
            var identity = SourceQueryIdentity.Qualify(query.ImportIdField, query.Table);
            if (query.Columns.Except(projected).Any(c =>
                SourceFieldPicker.Available(c.Source, license, permissions)))
                throw SourceFieldPicker.Unavailable();
            if (projected.Length == 0) throw SourceFieldPicker.Unsupported();
            var rows = await ReadFieldPickerRowsAsync(service._database, service._configuration, c, tx, info,
                query, projected, context, id, scope, request, token);
            // Without a selection the call returns one page of rows from request.Offset; an event
            // result is attached only when before scripts ran.
            if (request.SelectedId == null)
            {
                var packageSource = await FieldPickerPageAsync(service._database, c, tx, info, module,
                    picker, query, projected, rows, request.Offset, context, license,
                    permissions, token);
                lease.Plan.ValidateFields(context);
                RequireCompletedNativeDatabase(context);
                RequireUnchangedRelatedParent(relatedParent, parentLease?.Context);
                FormSessions.ValidateState(context);
                result = new FormFieldPickerResult(picker.Caption, picker.Fingerprint, tabStates, packageSource, initial && hasBefore ? PickerEventResult() : null)
                {
                    ActiveTab = tabIndex,
                    Subtitle = picker.Subtitle,
                    IconIndex = picker.IconIndex,
                    PickerToken = pickerToken,
                    SmsAction = service.CandidatePickerSmsAction(
                        lease, picker, page, query, license, permissions, tx)
                };
                return true;
            }
            // A selection must match exactly one row; zero or several rows give 404.
            if (rows.Count != 1) throw new ApiException(404, "field_picker_row", "Wybrany rekord nie jest już dostępny na tej liście.");
            // A plain picker maps the row's columns to form values; a loader imports only the key
            // into its field, with a null key becoming "".
            var selectedImport = loader == null
                ? SourceFieldPicker.Import(query, projected, rows[0].Item2, lease.Plan.Form, context.Values)
                : new Dictionary<string, string?>
                { [loader.Field] = rows[0].Item2[rowKeyIndex!.Value] ?? "" };
            var imported = selectedImport;
            if (loader != null && !SourceListRow.ValidPhysical(imported[loader.Field]))
                throw SourceListLoader.Unavailable();
            var before = new Dictionary<string, string?>(context.Values, StringComparer.OrdinalIgnoreCase);
            // Plain pickers let the plan's import-before step rewrite the imported values and
            // record its hook runs.
            if (loader == null)
                imported = lease.Plan.PickerImportBefore(context, query.ImportIdField, query.Table, imported, runs);
            // Local-dictionary imports are checked against native input rules and each field's
            // MaxLength, e.g. a 12-character value into a field with limit 10 fails with 422 as a
            // validation error.
            if (query.LocalDictionary)
            {
                ValidateNativeInput(lease.Plan.Form,
                    imported.ToDictionary(pair => pair.Key, pair => pair.Value));
                foreach (var field in lease.Plan.Form.Fields)
                    if (field.Rules.MaxLength is { } limit &&
                        imported.TryGetValue(field.Name, out var imported_value) &&
                        imported_value.Length > limit)
                        throw new ApiException(422, "field_length",
                            $"Wartość ze słownika przekracza limit {limit} znaków w polu „{field.Caption}”.")
                        { IsValidation = true };
            }
            // Each imported pair is written through the host, so the host's value handling applies
            // rather than a direct dictionary write.
            foreach (var pair in imported) context.Host.Invoke("SetValue", [pair.Key, pair.Value]);
            // Defaults come from the query source's "default" attribute only for plain pickers;
            // they are resolved against a snapshot of the current values, and only keys other than
            // "id" that name form fields are set.
            var defaults = SourceContextRelation.Defaults(loader == null ?
                (string?)query.Source.Attribute("default") ?? "" : "", id, new Dictionary<string, string?>(context.Values));
            foreach (var pair in defaults)
                if (pair.Key != "id" && lease.Plan.Form.Fields.Any(f => f.Name == pair.Key))
                    context.Host.Invoke("SetValue", [pair.Key, pair.Value]);
            // Each imported or defaulted form field that is visible in the resolved layout and not
            // read-only in the plan is treated as a user edit, so its change hooks run.
            foreach (var name in imported.Keys.Concat(defaults.Keys).Distinct()
                .Where(j => lease.Plan.Form.Fields.Any(f => f.Name == j)))
            {
                if (!resolved.Fields.Any(f => f.Name == name && !f.Hidden) ||
                    !lease.Plan.Form.Fields.Any(f => f.Name == name && !f.ReadOnly)) continue;
                var assignment = lease.Plan;
                var leaseId = lease.Id;
                var nativeValues = new Dictionary<string, string?>();
                string fieldName = name;
                int? expectedRecordVersion = null;
                int? expectedParentVersion = null;
                int? expectedActivityVersion = null;
                int? expectedRelatedVersion = null;
                bool expectedRelatedVersionReviewed = false;
                string? restoredDocument = null;
                // The change event carries no client values and no expected versions; only the
                // field name identifies what changed.
                var changed = assignment.Event(new FormEventRequest(leaseId, nativeValues, fieldName, null, null, null, expectedRecordVersion, null, expectedParentVersion, null, expectedActivityVersion, null, null, expectedRelatedVersion, null, expectedRelatedVersionReviewed, null, restoredDocument, null, null, null, 0), context);
                foreach (var hook in changed.Hooks)
                    await FormLifecyclePlan.RunAsync(changed.Scripts, hook, context, runs, changed.Arguments);
            }
            // After the field events run, the same SetBuffer call as the cancel path is made on
            // the host, and then the after hook runs.
            snapshotFacade.Invoke("SetBuffer", new object?[] { query.Table, 80 });
            if (hasAfter)
                await FormLifecyclePlan.RunAsync(afterScripts, afterHook, context, runs);
            lease.Plan.ValidateFields(context);
            RequireCompletedNativeDatabase(context);
            RequireRelatedChildValues(lease.Parent, context);
            RequireUnchangedRelatedParent(relatedParent, parentLease?.Context);
            // After the scripts, the stored record is read again so the result carries its current
            // version; if it has disappeared, the client gets 409.
            if (currentRecord != null)
            {
                var fresh = await ReadRecord(c, tx, info.Database, lease.Plan.Form.Table, id, false, token);
                var changedCurrent = fresh ?? throw new ApiException(409, "record_missing", "Rekord już nie istnieje.");
                version = Version(changedCurrent);
            }
            FormSessions.ValidateState(context);
            LegacyFieldChoice? chosenPicker = null;
            // A non-empty loader field gets a caption from the picker-label lookup, falling back
            // to the raw key when no label is found.
            if (loader != null && context.Values.GetValueOrDefault(loader.Field) is { Length: > 0 } justSelectedLoader)
            {
                var field = lease.Plan.Form.Fields.Single(candidate => candidate.Name == loader.Field);
                var lookup = SourceChildLookupPlans.ReadField(module, lease.Plan.Form.Table, loader.Field, field.Type, "select", loader.FieldSource, license, permissions);
                var caption = (await service._database.PickerLabelsAsync(c, tx, info, loader.Field, lookup, [justSelectedLoader], context, token))
                    .GetValueOrDefault(justSelectedLoader, justSelectedLoader);
                chosenPicker = new LegacyFieldChoice(justSelectedLoader, caption, false);
            }
            // The final result carries the post-import form state, with the same fields as
            // PickerEventResult, plus the loader's chosen option.
            result = new FormFieldPickerResult(picker.Caption, picker.Fingerprint, tabStates,
                null, new FormEventResult(lease.Id, context.Values.Where(
                pair => !string.Equals(pair.Key, "id", StringComparison.OrdinalIgnoreCase)).ToDictionary(
                pair => pair.Key, pair => pair.Value), context.Messages.ToArray(), runs,
                lease.Plan.Buttons(context)) { Version = version, HostEffects = FormHostEffects.Project(context, true) })
            { ListLoaderOption = chosenPicker };
            return true;
        }
        }
    }
}
