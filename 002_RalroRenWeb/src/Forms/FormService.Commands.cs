/*
 * Runs an object-button command on a source-XML form and returns a FormObjectResult shaped for the
 * kind of command the button holds. It first checks the session scope, the owner record and the
 * button's dynamic visibility, then resolves the layout against the license and permissions and
 * sends control to one of seven branches: print, list, envelope, browser, values, open or planner.
 * Every database call uses the caller's connection and optional transaction. Several branches
 * register entries in shared stores (print jobs, source browsers, open tokens) and return only
 * their ids or tokens. Every rejection is an ApiException carrying an HTTP status, a code and a
 * Polish user message.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// The order of checks matters: scope access, owner record existence, visibility, layout
    /// resolution and button availability all run before the command kind is examined, so no branch
    /// runs for a stale record or a hidden button.
    /// </summary>
    private async Task<FormObjectResult> RunObjectCommandAsync(string handler, FormObjectRequest request,
        PascalButton button, FormSessionScope scope, FormLifecyclePlan plan, PascalExecutionContext context,
        string? printVersion, string? parentPrintVersion, string module, string ownerTable,
        LicenseStatus? license, SourceBrowserStore browsers, DbConnection connection,
        DbTransaction? transaction, ConnectionInfo info, CancellationToken cancellation)
    {
        await _database.RequireFormScopeAsync(connection, transaction, info, scope.Module,
            scope.FormKey, scope.RecordId, scope, cancellation);
        // A RecordId of "0" is an unsaved record, so there is no owner row to read and ownerRecord
        // stays null.
        var ownerRecord = scope.RecordId == "0"
            ? null
            : await ReadRecord(connection, transaction, info.Database, ownerTable,
                scope.RecordId, false, cancellation);
        // A non-zero id whose row can no longer be read means the record was removed after the
        // session opened, which gives a 404.
        if (scope.RecordId != "0" && ownerRecord == null)
            throw new ApiException(404, "record_missing", "Rekord już nie istnieje.");
        var source = SourceXmlButtons.ObjectSource(button.Name, request.ButtonItem, plan.Layout);
        // Visibility must hold twice: for the source picked by the requested ButtonItem and for
        // the button's base source (no item). If either dynamicvisible expression fails against
        // the current values, the button is rejected.
        if (!SourceXmlButtons.DynamicVisible(source.Attributes.GetValueOrDefault("dynamicvisible"), context.Values)
            || !SourceXmlButtons.DynamicVisible(SourceXmlButtons.ObjectSource(button.Name, null, plan.Layout)
                ?.Attributes.GetValueOrDefault("dynamicvisible"), context.Values))
        {
            throw new ApiException(422, "form_button_unavailable",
                "Przycisk nie jest dostępny dla bieżącego powiązania.");
        }
        LegacyFormLayout layout;
        // With no license service the plan's layout is used unchanged. Otherwise the permission
        // conditions the layout needs are loaded for the form's table and merged with the live
        // field values before the layout is resolved.
        if (_licenses == null)
        {
            layout = plan.Layout;
        }
        else
        {
            var resolver = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog),
                _database, _licenses);
            var permissions = await _database.GetNavigationPermissionContextAsync(connection,
                transaction, info, cancellation,
                LegacyFormLayoutService.RequiredConditions(plan.Layout), plan.Form.Table, null);
            layout = resolver.Resolve(plan.Layout, license,
                permissions with { FieldValues = context.Values });
        }
        // Availability is checked against the resolved layout, so a button that passed the
        // visibility tests but is removed by license or permission rules still fails here.
        SourceXmlButtons.RequireAvailable(button.Name, request.ButtonItem, layout);
        var parsed = SourceObjectCommands.Kind(handler, source.Attributes);
        // Layout design, saving and custom layouts belong only to the envelope command, so any
        // other kind carrying those request flags is rejected.
        if (parsed != "envelope")
        {
            if (request.Design || request.SaveLayout || request.Layout != null)
                throw new ApiException(422, "address_layout",
                    "Układ jest dostępny dla źródłowego przycisku koperty.");
        }
        if (parsed == "print")
        {
            await _database.RequireApplicationPrintAsync(connection, transaction, info, cancellation);
            // Printing needs a saved record, a printVersion and a context RecordId that parses
            // with NumberStyles.None to a value above zero: "42" passes, while " 42", "-5" and "0"
            // are rejected.
            if (scope.RecordId == "0" || printVersion is null
                || !long.TryParse(context.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out var ownerRecordId)
                || ownerRecordId <= 0)
            {
                throw new ApiException(422, "object_print_unsaved",
                    "Zapisz rekord przed wydrukiem.");
            }
            // When a parent version is supplied, the owner row's current version must still equal
            // it. Otherwise the parent document changed after it was opened and a 409 asks the
            // user to reload.
            if (parentPrintVersion != null)
            {
                if (ownerRecord == null || Version(ownerRecord) != parentPrintVersion)
                    throw new ApiException(409, "record_changed",
                        "Dokument nadrzędny zmienił się od otwarcia. Wczytaj go ponownie.");
            }
            var candidates = await ResolvePrintCommandAsync(plan, context, null, license,
                cancellation, connection, transaction, info, true);
            var selectedCommand = candidates.Item1;
            // With no print hooks and a selected command of "#SYSTEM#", "#standard#" or empty, the
            // default record print is rendered right away and stored as a print job whose id, HTML
            // and mail/duplicate flags go back to the client.
            if (!plan.HasPrintHooks && (selectedCommand is "#SYSTEM#"
                or "#standard#" or ""))
            {
                var defaults = await ReadDefaultPrintSnapshotAsync(plan.Form, layout,
                    plan.Form.Module, plan.Form.Key, context.RecordId, connection, transaction,
                    info, license, FormHostEffects.Project(context, true),
                    context.Values.ToDictionary(pair => pair.Key, pair => pair.Value),
                    printVersion, cancellation);
                var printJob = _printJobs.Add(defaults.Rendered.Title,
                    defaults.Rendered.Html, defaults.Rendered.Landscape,
                    null, null, false, defaults.MailRecipient);
                return new FormObjectResult(null, null, new SourcePrintDocument(printJob.Id,
                    printJob.Title, printJob.Html, "source-record-menu", defaults.Warnings,
                    Array.Empty<LegacyTemplateSourceInfo>())
                {
                    CanPrepareMail = printJob.CanPrepareMail,
                    CanPrintDuplicate = printJob.CanPrintDuplicate
                });
            }
            // Any other print command is only allowed in the session of the form that owns it. The
            // result carries only PrintRequested, and the caller must perform the print itself.
            if (scope.FormKey != plan.Form.Key || scope.Module != plan.Form.Module)
                throw new ApiException(422, "object_print_native_context",
                    "Własny wydruk pozycji wymaga pełnego kontekstu jej źródłowego formularza.");
            return new FormObjectResult(null, null, null) { PrintRequested = true };
        }
        if (parsed == "list")
        {
            // The list is the first visible show-table tagged with this button's name and the same
            // popup item. A null ButtonItem is compared as "", so it matches tables with an empty
            // or missing item tag.
            var list = layout.ShowTables.FirstOrDefault(table => !table.Hidden
                && table.Attributes.GetValueOrDefault("_g5_popup_button") == button.Name
                && table.Attributes.GetValueOrDefault("_g5_popup_item") == (request.ButtonItem?.ToString() ?? ""));
            if (list is null)
                throw new ApiException(422, "object_list_unavailable",
                    "Brakuje dostępnej źródłowej listy tego przycisku.");
            return new FormObjectResult(null, null, null, null, null, null,
                list.Attributes["_g5_popup_group"]);
        }
        if (parsed == "envelope")
        {
            await _database.RequireApplicationPrintAsync(connection, transaction, info, cancellation);
            var envelope = SourceObjectCommands.Envelope(handler, source.Attributes,
                context, request.Format, request.Country, request.Marking, request.Sender);
            // Address layouts are stored under the plan's own module and form key, not under the
            // session's form, so every session that uses this source form shares one envelope
            // layout.
            var sourceScope = scope with
            {
                Module = plan.Form.Module,
                FormKey = plan.Form.Key
            };
            var configuredLayout = await DatabaseSession.ReadAddressLayoutAsync(
                connection, transaction, info, sourceScope,
                "envelopes", request.Format, cancellation);
            // A layout sent in the request replaces the stored one. Either is validated against
            // the envelope's two size values before it is used.
            var savedLayout = request.Layout ?? configuredLayout.Item1;
            savedLayout?.Validate(envelope.Item2, envelope.Item3);
            // Saving needs an explicit layout and passes the request's revision to the write. The
            // branch returns the saved result and renders nothing.
            if (request.SaveLayout)
            {
                if (request.Layout is null)
                    throw new ApiException(400, "address_layout", "Brak układu do zapisu.");
                var saved = await DatabaseSession.WriteAddressLayoutAsync(
                    connection, transaction, info, sourceScope, "envelopes",
                    request.Format, request.Layout, request.LayoutRevision, cancellation);
                return new FormObjectResult(null, null, null, null, null, saved);
            }
            var row = RalroRen.Web.Printing.AddressPrintLayout.SourceRow(handler,
                context, request.Country, request.Marking, request.Sender,
                source.Attributes);
            // Design mode opens the designer on the saved layout, or on a default layout built
            // from the envelope sizes, together with one sample address row.
            if (request.Design)
                return new FormObjectResult(null, null, null, null,
                    RalroRen.Web.Printing.AddressPrintLayout.Design(savedLayout
                        ?? RalroRen.Web.Printing.AddressPrintLayout.Default(
                            envelope.Item2, envelope.Item3, true), row,
                        configuredLayout.Item2, scope));
            // With no layout the envelope's own HTML is printed. With a layout the single address
            // row is rendered through it.
            var html = savedLayout == null
                ? envelope.Item1
                : RalroRen.Web.Printing.AddressPrintLayout.Render(
                    savedLayout, [row]);
            var wrapper = _printJobs.Add(button.Caption, html, false, envelope.Item2, envelope.Item3);
            // A layout's printer name is attached as the job's preferred printer only when a
            // layout was applied.
            if (savedLayout is not null)
                _printJobs.SetPreferredPrinter(wrapper.Id, savedLayout.PrinterName);
            return new FormObjectResult(null, null, new SourcePrintDocument(wrapper.Id,
                wrapper.Title, wrapper.Html, "source-envelope", Array.Empty<string>(),
                Array.Empty<LegacyTemplateSourceInfo>()));
        }
        if (parsed == "browser")
        {
            // The browser command registers a source browser bound to this scope and returns its
            // entry, not a document.
            var browserSource = SourceObjectCommands.Browser(handler, context);
            return new FormObjectResult(null, null, null, browsers.Add(button.Caption,
                browserSource.Item1, browserSource.Item2, browserSource.Item3, scope, false));
        }
        if (parsed == "values")
        {
            // The computed values go through native policy and input validation with
            // case-insensitive names before the client may apply them.
            var values = SourceObjectCommands.Values(handler, context, plan.Form);
            var native = values.ToDictionary(pair => pair.Key, pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);
            ValidateNativePolicy(plan.Form, context, native, null, false);
            ValidateNativeInput(plan.Form, native);
            foreach (var name in values.Keys)
            {
                // Each target field must exist and be visible in the resolved layout. A missing
                // field gives null, which also fails the `!= false` test.
                var field = layout.Fields.SingleOrDefault(f => f.Name == name);
                if (field?.Hidden != false)
                    throw new ApiException(422, "object_values_field",
                        "Pole docelowe jest ukryte przez warunki XML.");
            }
            return new FormObjectResult(values, null, null);
        }
        if (parsed == "open")
        {
            var (targetTable, targetVariant, relation, parentIdentity) =
                SourceObjectCommands.Open(handler, context);
            var owner = _catalog.ResolveTableForm(targetTable, targetVariant, module, form => ProgramAllows(form.Module, form.Table, license))
                ?? throw new ApiException(422, "form_open_unsupported_target",
                    "Cel otwarcia nie ma formularza w module ani jednoznacznej definicji wspólnej.");
            RequireProgramAccess(owner, license);
            // A new target record (relation "0") opened from an unsaved parent is refused when the
            // parent identity would default from the parent's id, since that id does not exist
            // yet.
            if (relation == "0" && scope.RecordId == "0"
                && SourceObjectCommands.ParentIdentityDefault(parentIdentity, owner))
            {
                throw new ApiException(422, "object_open_parent_unsaved",
                    "Najpierw zapisz rekord, aby utworzyć z nim powiązany dokument.");
            }
            await _database.RequireFormScopeAsync(connection, transaction, info, owner.Module,
                owner.Key, relation, null, cancellation);
            // For an existing target the row must still be readable. Setup-form targets also get
            // their own target check and row validation.
            if (relation != "0")
            {
                var existing = await ReadRecord(connection, transaction,
                    info.Database, owner.Table, relation, false, cancellation)
                    ?? throw new ApiException(404, "record_missing",
                        "Powiązany rekord już nie istnieje.");
                if (SourceSetupForms.Supports(owner))
                {
                    await RequireSetupFormTargetAsync(owner, connection, transaction,
                        info, cancellation);
                    SourceSetupForms.ValidateRow(owner, relation, existing);
                }
            }
            // Defaults for the target are built from the parent identity mapping, the current
            // record id and a copy of the current values.
            var defaults = SourceContextRelation.Defaults(parentIdentity,
                context.RecordId, context.Values.ToDictionary(p => p.Key, p => p.Value), true);
            var prepared = Prepare(owner, defaults);
            if (!prepared.Plan.Supported)
                throw new ApiException(422, "form_open_defaults",
                    "Parametry docelowego formularza wymagają dalszej obsługi źródłowego hosta.");
            var command = new FormOpenCommand(owner.Module, owner.Key, relation, owner.Caption);
            // A plain command is enough only for an existing record with no defaults. In every
            // other case an open token is issued that carries the defaults and the issuing scope,
            // so the target form can apply them later.
            return new FormObjectResult(null, relation != "0" && defaults.Count <= 0
                ? command
                : command with
                {
                    OpenToken = _sourceOpens.Issue(scope, command, defaults)
                });
        }
        if (parsed == "planner")
        {
            // A planner task links to its parent record, so the parent must be saved and the
            // request must come from the parent form's own session.
            if (scope.RecordId == "0")
                throw new ApiException(422, "planner_parent_unsaved",
                    "Najpierw zapisz rekord, aby dodać powiązane zadanie.");
            if (scope.FormKey != plan.Form.Key || scope.Module != plan.Form.Module)
                throw new ApiException(422, "planner_parent_scope",
                    "Panel zadań wymaga własnej sesji rodzica.");
            // The first nine characters of the trimmed handler are skipped. The rest is split at
            // the first '#' into the panel's source identity and extra default parameters.
            var parts = handler.Trim()[9..].Split('#', 2);
            // The panel must be exactly one visible show-table whose source identity matches
            // case-insensitively. More than one match makes SingleOrDefault throw.
            var panel = layout.ShowTables.SingleOrDefault(table => !table.Hidden
                && string.Equals(table.SourceIdentity, parts[0], StringComparison.OrdinalIgnoreCase));
            if (panel is null)
                throw new ApiException(422, "planner_panel_missing",
                    "Przycisk nie wskazuje dostępnego panelu zadań.");
            // A panel counts as disabled when the control rules disallow it or the host value
            // "table:<identity>:Enabled" is "false" or "0".
            if (!SourceControlEnabled.Allowed(context, panel.SourceIdentity)
                || context.HostValues.GetValueOrDefault(
                    "table:" + panel.SourceIdentity + ":Enabled") is "false" or "0")
                throw new ApiException(422, "planner_panel_disabled",
                    "Panel zadań został wyłączony.");
            // The task form is resolved for this panel in the current module, limited to forms the
            // license program allows.
            var target = SourcePlanner.Target(_catalog, panel, module,
                "default", form => ProgramAllows(form.Module, form.Table, license)) ?? throw new ApiException(422,
                "planner_form_missing", "Brakuje dostępnego formularza zadania.");
            await _database.RequireFormScopeAsync(connection, transaction, info, target.Module,
                target.Key, "0", null, cancellation);
            // The panel's "default" query attribute and the handler's parameters are joined with
            // ";" into a single default string, so the panel's defaults come first.
            var defaults = SourceContextRelation.Defaults(panel.QueryAttributes.GetValueOrDefault(
                "default", "") + ";" + parts[1], context.RecordId,
                context.Values.ToDictionary(pair => pair.Key, pair => pair.Value), false);
            var prepared = Prepare(target, defaults);
            if (!prepared.Plan.Supported) throw new ApiException(422,
                "planner_defaults_invalid",
                "Uzupełnij poprawną datę i parametry planowanego zadania.");
            var command = new FormOpenCommand(target.Module, target.Key, "0", target.Caption);
            // The token also carries a related-form request naming the panel and the parent
            // session and values, which lets the new task attach back to this parent's panel.
            return new FormObjectResult(null, command with
            {
                OpenToken = _sourceOpens.Issue(scope, command, defaults, null,
                    new RelatedFormRequest(panel.SourceIdentity, "0",
                        request.SessionId, request.Values, false))
            });
        }
        // Any kind not handled above, including unrecognised handlers, ends here with a 422.
        throw new ApiException(422, "object_command_unsupported",
            "Ta komenda XML wymaga osobnego adaptera hosta.");
    }
}
