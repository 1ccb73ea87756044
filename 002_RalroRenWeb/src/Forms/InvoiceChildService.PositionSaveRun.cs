/*
 * Saves one invoice position (line) inside the caller's connection and transaction, and returns
 * the line's final field values. The flow first checks scope and the parent and rebuilds the
 * draft's existing lines, which maps each line's logical id to its real row id. It then runs the
 * before-save scripts, field, required-field and option checks, and inserts or updates the line.
 * After that it runs plugins or after-save scripts and cross-checks the stored row against the
 * parent. When plugins are present, they may save the invoice header through a SaveParent callback
 * on the position host. Afterwards the saved header and the set of its lines are re-read and must
 * match the lines this save produced.
 */
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;
namespace RalroRen.Web.Forms;
public sealed partial class InvoiceChildService {
    private sealed partial class PositionSave {
        internal async Task<Dictionary<string, string?>> SaveAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken token)
        {
            // The scope and parent checks run before anything is materialised, so a failing check
            // leaves no rows written in the transaction.
            await database.RequireFormScopeAsync(
                connection,
                transaction,
                info,
                module,
                key,
                parentId,
                scope,
                token);
            await owner.RequireCurrentSavedParentAsync(
                connection,
                transaction,
                info,
                lease,
                token,
                true);

            // The add-permission and table checks apply only when record plugins will run, because
            // a plugin save commits the lines for real.
            if (plugins.Count != 0)
            {
                var definition = Definition(
                    lease.Plan,
                    state.SourceIdentity,
                    parent);

                // A RowId of 0 marks a new line, so only adding, not editing, is blocked by the
                // source form's add setting.
                if (state.RowId == 0 &&
                    !LegacyChildTableService.SourceAllowsAdd(definition))
                {
                    throw new ApiException(403, "child_add_disabled", "Źródłowy formularz nie pozwala dodawać pozycji.");
                }

                await database.RequireTableAllowedAsync(state.Plan.Form.Table, token, true);
            }

            // The parent host is attached first so that the deletion and materialisation callbacks
            // below run with the invoice header as their host.
            owner.AttachPositionHost(
                parent,
                connection,
                transaction,
                info,
                lease.Plan,
                token,
                license,
                null);
            // Stays null without plugins; when set, it checks the licence's line limit before each
            // line is written, since a plugin save commits the lines.
            Func<Task>? repriceForPlugins = null;
            if (plugins.Count != 0)
            {
                // The lines table must be transactional, otherwise plugin rollback could not undo
                // the rows written below.
                await FormService.RequireTransactionalTable(connection, transaction, info.Database, "dk_faktury_pr", token);
                var restrictions = programs?.Restrictions ??
                    LegacyRestrictions.ForConfiguration(settings, license.Product);
                repriceForPlugins = () => LegacyTableLimits.RequireInsertAsync(
                    connection,
                    transaction,
                    info.Database,
                    "dk_faktury_pr",
                    restrictions,
                    license,
                    token);
            }
            // Rebuilds the draft's lines in the transaction and returns a map from logical line
            // ids to the real row ids just written, for example {5→12, 7→14}.
            var actualRowsByLogicalId = await MaterializeSnapshotAsync(
                connection,
                transaction,
                info,
                state.Plan.Form,
                snapshot,
                scope,
                token,
                draft => InvoiceSavedDeletion.Run(
                    catalog,
                    pascal,
                    database,
                    lease.Plan,
                    parent,
                    scope,
                    connection,
                    transaction,
                    info,
                    draft,
                    token),
                repriceForPlugins);
            long temporaryId;
            // When an existing line is edited, its real row id comes from the map; with the
            // example map, RowId 7 gives temporaryId 14, while a RowId absent from the map means
            // the line was deleted since the form opened.
            if (state.RowId != 0)
            {
                if (!actualRowsByLogicalId.TryGetValue(
                    state.RowId,
                    out var actualId))
                {
                    throw new ApiException(
                        409,
                        "invoice_draft_changed",
                        "Pozycję usunięto od otwarcia. Odśwież listę pozycji.");
                }

                temporaryId = actualId;
            }
            else
            {
                temporaryId = 0;
            }
            // A new line gets RecordId "0" here, so the before-save scripts run before any row
            // exists.
            context.RecordId = temporaryId.ToString(CultureInfo.InvariantCulture);
            var positionHost = (InvoiceFormPascalHost)owner.AttachPositionHost(
                context,
                connection,
                transaction,
                info,
                state.Plan,
                token,
                license,
                parent);
            // The HTTP effects and the save question binding are set only for plugin runs, which
            // need them on the position host's database.
            if (plugins.Count != 0)
            {
                positionHost.Database.HttpEffects = effects;
                FormService.BindSaveQuestions(context, confirmation);
            }
            await FormLifecyclePlan.RunAsync(
                state.Plan.Scripts,
                "fonsavebefore",
                context,
                runs);
            state.Plan.ValidateFields(context);
            var layout = state.Plan.Layout;
            // The layout is re-resolved only when some field is required, because the resolved
            // layout can change which required fields apply; the current field values are passed
            // in so that value-dependent conditions see them.
            if (license is not null && layouts is not null && state.Plan.Form.Fields.Any(field => field.Required))
            {
                var task = new LegacyFormLayoutService(
                    new LegacyFormLayoutCatalog(catalog),
                    database,
                    layouts);
                var source = state.Plan.Layout;
                var restrictedChild = license;
                var permissions = await database.GetNavigationPermissionContextAsync(
                    connection,
                    transaction,
                    info,
                    token,
                    LegacyFormLayoutService.RequiredConditions(state.Plan.Layout),
                    state.Plan.Form.Table);
                var scopedPermissions = permissions with
                {
                    FieldValues = context.Values
                };
                layout = task.Resolve(source, restrictedChild, scopedPermissions);
            }
            FormRequiredFields.Validate(
                state.Plan.Form,
                layout,
                context,
                LocalPreferenceFolders.RequiredFieldsDisabled(settings),
                settings);
            // Each option-backed field is checked and, where a match is found, normalised to the
            // matched choice's value before the row is written.
            foreach (var option in state.Plan.Options)
            {
                var sourceField = state.Plan.Form.Fields.Single(field => field.Name == option.Field);
                // A select with a closed list of choices is settled here and skips the dictionary
                // lookup below, whether it matched or was allowed to stay empty.
                if (option.Editor == "select")
                {
                    var choices = NativeSelectEditLists.ClosedChoices(
                        state.Plan.Form,
                        context,
                        option.Field);
                    if (choices is not null)
                    {
                        var match = NativeSelectEditLists.MatchChoice(
                            choices,
                            context.Values.GetValueOrDefault(option.Field, ""),
                            true);
                        if (match is null && !AllowsNoSelection(
                            state.Plan.Form,
                            state.Plan.Form.Fields.Single(field => field.Name == option.Field),
                            context.Values.GetValueOrDefault(option.Field)))
                        {
                            throw new ApiException(
                                422,
                                "invalid_option",
                                $"Wybierz poprawną wartość źródłowej listy: {option.Field}");
                        }
                        if (match is not null)
                        {
                            context.Values[option.Field] = match.Value;
                        }
                        continue;
                    }
                }
                if (!option.Supported)
                {
                    throw new ApiException(
                        422,
                        "field_options_unsupported",
                        string.Join(" ", option.Diagnostics));
                }
                // Fields that accept free text, or an empty value when the form allows no
                // selection, skip the dictionary check.
                if (!option.AllowsCustomValue &&
                    !AllowsNoSelection(state.Plan.Form, sourceField, context.Values.GetValueOrDefault(option.Field)))
                {
                    // At most 500 options are fetched; if the dictionary holds more, HasMore is
                    // set and the value is rejected even when it would match, since the list is
                    // incomplete.
                    var optionSnapshot = await database.MaterializeLegacyFieldOptionsAsync(
                        connection,
                        transaction,
                        info,
                        option,
                        500,
                        token,
                        false,
                        context);
                    var match = NativeSelectEditLists.MatchChoice(
                        optionSnapshot.Options,
                        context.Values.GetValueOrDefault(option.Field, ""),
                        sourceField.Editor == "select");
                    if (optionSnapshot.HasMore || match is null)
                    {
                        throw new ApiException(
                            422,
                            "invalid_option",
                            $"Wybierz poprawną wartość źródłowego słownika: {option.Field}")
                        {
                            FieldErrors = new Dictionary<string, string>
                            {
                                [option.Field] = "Wybierz poprawną wartość źródłowego słownika."
                            }
                        };
                    }
                    // Only select editors store the matched value; other editors keep what the
                    // user typed once it is known to match.
                    if (sourceField.Editor == "select")
                    {
                        context.Values[option.Field] = match.Value;
                    }
                }
            }
            // A temporaryId of 0 still means a new line, so the insert-limit check and the
            // correction reset run only for inserts.
            if (temporaryId == 0)
            {
                if (repriceForPlugins is not null)
                {
                    await repriceForPlugins();
                }
                // For a correction addition, any present id_korekty_pr and id_korekty_prf values
                // are set to 0 so the new line is not linked to a corrected line;
                // RequireUnlinkedCorrectionAddition later enforces this on the stored row.
                if (correctionAddition)
                {
                    foreach (var name in new[] { "id_korekty_pr", "id_korekty_prf" })
                    {
                        if (context.Values.ContainsKey(name))
                        {
                            context.Values[name] = "0";
                        }
                    }
                }
                temporaryId = await MaterializeAsync(
                    connection,
                    transaction,
                    info,
                    state.Plan.Form,
                    Values(context),
                    scope,
                    token);
            }
            else
            {
                // The update passes the snapshot's RelationId, so the row is written under the
                // same parent relation as the rest of the draft.
                await UpdateMaterializedAsync(
                    connection,
                    transaction,
                    info,
                    state.Plan.Form,
                    Values(context),
                    scope,
                    temporaryId,
                    snapshot.RelationId,
                    token);
            }

            // RecordId is refreshed so that after-save code sees the real id of a newly inserted
            // row.
            context.RecordId = temporaryId.ToString(CultureInfo.InvariantCulture);
            // The map is copied only for plugins, because a header save from a plugin needs the
            // complete line set.
            var actualRowIds = plugins.Count == 0
                ? null
                : new Dictionary<long, long>(actualRowsByLogicalId);
            // A new line is keyed by long.MaxValue; for example, inserting row 20 into the earlier
            // map gives {5→12, 7→14, MaxValue→20}.
            var logicalId = state.RowId == 0
                ? long.MaxValue
                : state.RowId;
            if (actualRowIds is not null)
            {
                actualRowIds[logicalId] = temporaryId;
            }
            // This holds a header-save failure that a plugin or script might catch, so that it can
            // be rethrown after they return.
            ExceptionDispatchInfo? parentSaveFailure = null;

            async ValueTask<string> SaveParentAsync()
            {
                try
                {
                    return await SaveParentFromPluginAsync(
                        connection,
                        transaction,
                        info,
                        temporaryId,
                        logicalId,
                        actualRowIds!,
                        token);
                }
                catch (Exception exception)
                {
                    // Capture keeps the original stack trace for the later rethrow, and the throw
                    // still reaches the plugin that called it.
                    parentSaveFailure = ExceptionDispatchInfo.Capture(exception);
                    throw;
                }
            }

            if (plugins.Count != 0)
            {
                // Plugins reach the header save only through this callback on the position host.
                positionHost.SaveParent = SaveParentAsync;
            }
            try
            {
                if (plugins.Count != 0)
                {
                    await FormService.RunRecordPluginsAsync(
                        plugins,
                        context,
                        runs,
                        "RecordAfterSave");
                }
                // This rethrow makes a header-save failure fail the whole save, even when the
                // plugin swallowed the exception.
                parentSaveFailure?.Throw();
                // A plugin that cancelled its input aborts the line and the invoice together, and
                // the error is reported as a validation error.
                if (plugins.Count != 0 && request.InputCancelled == true)
                {
                    throw new ApiException(
                        422,
                        "invoice_plugin_cancelled",
                        "Anulowano zapis pozycji i faktury.")
                    {
                        IsValidation = true
                    };
                }
                // A line added to a purchase correction runs the private purchase-line hook
                // instead of the fonsaveafter scripts.
                if (correctionAddition && IsPurchaseCorrection(parent))
                {
                    await FormService.RunPrivatePurchaseLineAfterSaveAsync(
                        state.Plan,
                        context,
                        parent,
                        runs);
                }
                else
                {
                    await FormLifecyclePlan.RunAsync(
                        state.Plan.Scripts,
                        "fonsaveafter",
                        context,
                        runs);
                }
                // The second rethrow catches a header save triggered by the after-save scripts.
                parentSaveFailure?.Throw();
            }
            finally
            {
                // The callback is cleared even on failure, so the host cannot save the header
                // after this method has left.
                positionHost.SaveParent = null;
            }

            InvoiceChildService.RequireCompletedSourceOperation(context, parent);

            // A fonsaveafter run that returned "false" rejects the save after the fact, and the
            // surrounding transaction can then be rolled back.
            if (runs.Any(run =>
                run.Hook.Equals("fonsaveafter", StringComparison.OrdinalIgnoreCase) &&
                run.Result.Equals("false", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ApiException(422, "hook_rejected", "Pascal odrzucił zakończenie zapisu pozycji.");
            }
            // The fields are validated again because the after-save scripts and plugins may have
            // changed the values.
            state.Plan.ValidateFields(context);
            // If a confirmation was supplied but never asked during this run, the question flow
            // differs from the one the client answered, so the save is refused.
            if (confirmation?.Used == false)
            {
                throw new ApiException(
                    409,
                    "form_confirmation_changed",
                    "Przebieg pytania zmienił się.");
            }
            // For an existing invoice that no plugin saved, the header is saved here so that its
            // line set is checked below.
            if (plugins.Count != 0 &&
                snapshot.ExistingDocument &&
                parentSaved is null)
            {
                await SaveParentAsync();
            }
            // With plugins, a header save is mandatory; a new invoice whose plugin never saved it
            // ends in an error.
            if (plugins.Count != 0 && parentSaved is null)
            {
                throw new ApiException(
                    422,
                    "invoice_plugin_parent_required",
                    "Wtyczka zapisu pozycji nie zapisała nagłówka nowej faktury. Wycofano zapis wtyczki.");
            }

            // The row is read back so that checks and returned values reflect what scripts and
            // triggers actually stored.
            var stored = await ReadMaterializedAsync(
                connection,
                transaction,
                info,
                temporaryId,
                token);

            // The stored line must point to the saved header, or to the snapshot's relation id
            // when no header was saved.
            InvoiceChildService.RequireInvoiceLineRelation(stored, parentSaved?.RecordId ?? snapshot.RelationId.ToString(CultureInfo.InvariantCulture));
            if (fixedRate is not null)
            {
                InvoiceDocumentPolicy.RequireFixedRateLine(stored, fixedRate);
            }
            if (correctionAddition)
            {
                InvoiceChildService.RequireUnlinkedCorrectionAddition(stored);
            }
            // Stored values overwrite only fields the form already holds, with nulls sent as empty
            // strings.
            foreach (var pair in stored)
            {
                if (context.Values.ContainsKey(pair.Key))
                {
                    context.Values[pair.Key] = pair.Value ?? "";
                }
            }

            if (parentSaved is not null)
            {
                var parentRow = await FormService.ReadRecord(
                    connection,
                    transaction,
                    info.Database,
                    "dk_faktury",
                    parentSaved.RecordId,
                    false,
                    token);
                var parentValues = parentRow ?? throw new ApiException(
                    409,
                    "record_missing",
                    "Skrypt usunął zapisany nagłówek faktury.");
                var rows = await ReadSavedRowsAsync(
                    connection,
                    transaction,
                    info,
                    parentSaved.RecordId,
                    false,
                    token);
                // The saved invoice's lines must be exactly the real ids in the map; with the
                // example, the header must own rows {12, 14, 20}, no more and no fewer.
                if (!actualRowIds.Values.ToHashSet().SetEquals(rows.Select(row => long.Parse(row["id"], CultureInfo.InvariantCulture))))
                {
                    throw new ApiException(
                        422,
                        "invoice_draft_scope",
                        "Skrypt zmienił zestaw pozycji zapisanej faktury. Wycofano zapis.");
                }
                FormSessions.ValidateState(parent);
                // The saved result is refreshed with the re-read header row and lines, so callers
                // see the state after scripts.
                parentSaved = parentSaved with
                {
                    Saved = parentSaved.Saved with
                    {
                        Stored = parentValues,
                        CorrectionRows = rows
                    }
                };

                // The committed result bundles the line id, its stored version, the line and
                // header values, the script runs and the messages of both forms.
                committed = new InvoiceChildResult(
                    true,
                    temporaryId,
                    FormService.StoredVersion(stored),
                    Values(context),
                    Values(parent),
                    runs,
                    context.Messages.Concat(parent.Messages).ToArray())
                {
                    HostEffects = FormHostEffects.Project(context, true),
                    ScriptButtons = state.Plan.Buttons(context)
                };
            }
            // Values(context) is the return value in both cases, whether or not a header was
            // saved.
            return Values(context);
        }
    }
}
