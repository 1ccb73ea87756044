/*
 * Loads a form record for display, in steps that can pause and resume. It confirms the caller's
 * scope and every source the opening came from, reads the table columns and the stored row,
 * resolves the layout under the license and permissions, builds field dictionaries and
 * diagnostics, and then runs the form's open scripts. When a pausable opening reports a boundary,
 * it saves a draft and a snapshot and returns null. A later call on the same state compares that
 * snapshot, rebinds the surviving script context and continues. On success it opens a form
 * session, seeds invoice drafts and returns the record.
 */
namespace RalroRen.Web.Forms;

using System.Data.Common;
using RalroRen.Web.Creator;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;

public sealed partial class FormService
{
	private sealed partial class FormOpeningState
	{
		// The fingerprint of schema, record, layout and parent that a paused opening compares on
		// resume.
		internal Task<string> SnapshotAsync(DbConnection c, DbTransaction? tx, DatabaseInfo info, CancellationToken token) =>
			service.OpeningSnapshot(form, key, module, id, opening, parentBinding, parentLease, generated, originItem,
				openingFormDraft, sourceCalendar, sourceGantt, sourceResourcePlanner, readOnly, c, tx!, info, token);

		// A failed opening gives back the relation id it allocated for a new invoice.
		internal void ReleaseRelation() => service.ReleaseAllocatedRelation(ref allocatedRelation);

		// The form, its scripts and the navigation item the opening started from are unchanged.
		internal bool OpeningSourcesUnchanged() =>
			service.OpeningStillCurrent(opening, parentLease, generated, form, module, key, originItem);

		/// <summary>
		/// Returns null when the opening pauses at a boundary. It returns a read-only record for
		/// branch-limited openings or when load scripts ask to close the form, and otherwise the
		/// full record. State fields such as opening, form, prepared, resolvedLayout,
		/// allocatedRelation and openingDraftIds are assigned here and carry over into a resumed
		/// call.
		/// </summary>
		internal async Task<FormRecord?> RunOpeningAsync(CancellationToken token, DbConnection c, DbTransaction? tx, DatabaseInfo info)
		{
			// The outer measure covers the whole call; the inner one covers only the scope, schema
			// and record reading that ends before drafts and scripts.
			IDisposable act = OperationTrace.Measure("form.database-and-lifecycle");
			try
			{
				IDisposable scopeSchemaRecord = OperationTrace.Measure("form.scope-schema-record");
				try
				{
					// Every opening first confirms the scope for module, key and record id. Each
					// check after it runs only when the opening came from the matching source, and
					// most receive !readOnly so they know whether the form will be writable.
					FormSessionScope scope = await service._database.RequireFormScopeAsync(c, tx, info, module, key, id, expectedOpeningScope, token);
					if (campaignHistoryContact != null)
					{
						await service.RequireCampaignHistoryFormAsync(c, tx, info, form, id, campaignHistoryContact, token, false);
					}
					if (generated != null)
					{
						await service._database.RequireLegacyCreatorRecordAsync(c, tx, info, generated.Binding, token, false);
					}
					// Branch-limited reads apply only to openings from a branch list entry; when
					// set, branchScope later turns the whole opening into a read-only picker view.
					bool branchScope = branchListEntry && service._database.IsBranchLimitedRead(tx);
					companyCreation?.RequireScope(scope);
					if (navigationBinding != null)
					{
						await service._database.RequireNavigationFormIdentityAsync(c, tx, info, service.CurrentNavigationForm(navigationBinding), navigationBinding, license, token, !readOnly);
					}
					if (sourceCalendar != null)
					{
						await service._database.RequireSourceCalendarFormAsync(c, tx, info, currentCalendar, sourceCalendar, form.Table, id, token, true, !readOnly);
					}
					if (sourceGantt != null)
					{
						await service._database.RequireSourceGanttFormAsync(c, tx, info, currentGantt, sourceGantt, form.Table, id, token, true, !readOnly);
					}
					if (sourceResourcePlanner != null)
					{
						await service._database.RequireResourcePlannerFormAsync(c, tx, info, currentResourcePlanner, sourceResourcePlanner, form.Table, id, token, !readOnly, true);
					}
					// An opening from a plain list item, with no variant selector and no
					// navigation binding, must prove the record still belongs to that list;
					// without a license this cannot be confirmed, so it fails with 403.
					if (originItem != null && originItem.VariantSelector == null && navigationBinding == null)
					{
						if (license == null)
						{
							throw new ApiException(403, "license_required", "Nie można potwierdzić kontekstu źródłowej listy.");
						}
						// In branch scope the list definition is read again from the catalog,
						// which is built from configuration when none is injected, and a changed
						// definition ends with 409. Otherwise the origin item is used as given.
						var current = branchScope
							? (service._navigation ?? new NavigationCatalog(service._configuration)).GetCurrent(originItem.Module, originItem.Menu, originItem.Name)
							: originItem;
						if (branchScope && !NavigationCatalog.SameSource(originItem, current))
						{
							throw new ApiException(409, "form_native_source_changed", "Definicja listy zmieniła się. Otwórz rekord ponownie.");
						}
						await service._database.RequireNavigationRecordAsync(c, tx, info, current, id, license, token);
					}
					if (originItem?.VariantSelector != null && license != null)
					{
						// For a variant list the record's actual variant is read again and turned
						// into a form key; if that key differs from the one this opening was
						// prepared for, the opening stops with 409.
						var actual = await service._database.NavigationVariantAsync(c, tx, info, originItem, originPhysicalId, license, token);
						if (service.EffectiveFormKey($"{navigationEditor.Table}:{actual}", license) != key)
						{
							throw new ApiException(409, "form_variant_changed", "Typ rekordu zmienił się podczas otwierania. Otwórz rekord ponownie.");
						}
					}
					// The opening reads in a read-only transaction, so the parent is read without row locks.
					var nativeParent = await service.PrepareRelatedParentAsync(
						parentBinding, parentLease, form, id, c, tx, info, license, token, false, false);
					// The extra column is requested only when the layout has a supported addons
					// action.
					string? reportSourceField =
						prepared.Plan.Layout.Actions.Any(action => action.Kind == "addons" && action.Supported)
							? "dk_addons"
							: null;
					IReadOnlyList<Column> columns;
					// List-virtual results read no table columns, so the column list stays empty
					// and the missing-column diagnostics further down are skipped.
					if (listVirtualResult)
					{
						columns = [];
					}
					else
					{
						columns = await FormService.Columns(c, tx, info.Database, form.Table, token, reportSourceField);
					}
					// A generated form whose fields the table does not hold yet needs its structure applied first.
					if (generated != null && form.Fields.Any(field => field.Persist &&
						!columns.Any(column => column.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))))
					{
						throw new ApiException(409, "creator_legacy_schema",
							"Najpierw zastosuj aktualną strukturę tabeli projektu.");
					}
					// A missing primary key is tolerated only for an existing record on a table
					// that has an id column. A new non-virtual record fails with a 422 validation
					// error, and an existing record without an id column rethrows.
					PhysicalKey? physicalKey = null;
					string? physicalKeyError = null;
					try
					{
						physicalKey = FormService.FormPhysicalKey(form, columns, id);
					}
					catch (ApiException error) when (error.Code == "primary_key")
					{
						if (id == "0" && !listVirtualResult)
						{
							throw new ApiException(422, error.Code,
								$"Nie można dodać rekordu. {error.Message}")
								{ IsValidation = true };
						}
						if (id != "0" && !columns.Any(column =>
							string.Equals(column.Name, "id", StringComparison.OrdinalIgnoreCase)))
						{
							throw;
						}
						// Example: id "17" on a keyless table with an id column keeps the error
						// text for the diagnostics; physicalKey stays null, so the record is read
						// by "id".
						physicalKeyError = error.Message;
					}
					Dictionary<string, string>? stored;
					XmlForm additionalFormDefinition;
					using (OperationTrace.Measure("form.additional-fields"))
					{
						// Additional fields configured for the source may widen the form
						// definition; list-virtual results skip this expansion and keep the form
						// unchanged.
						additionalFormDefinition = listVirtualResult
							? form
							: await SourceAdditionalFields.ExpandAsync(service._catalog,
								form, c, tx, info, token, prepared.Plan.Source, service._errors);
					}
					// A new definition instance means fields were added, so the plan is prepared
					// again and prepared.Plan and prepared.Options match the widened field list.
					if (!ReferenceEquals(additionalFormDefinition, form))
					{
						using (OperationTrace.Measure("form.additional-reprepare"))
						{
							form = additionalFormDefinition;
							prepared = service.Prepare(form, defaults, prepared.Plan, defaultsFromSource: defaultsFromSource);
						}
					}
					// New records (id "0") have no stored row; existing ones are read by the
					// physical key column, or by "id" when the key lookup failed above.
					stored = id == "0"
						? null
						: await FormService.ReadRecord(c, tx, info.Database, form.Table, id, false, token,
							physicalKey?.Name ?? "id");
					service.WarnColumnTypes(form, columns, info);
					// Layout conditions and the initial values below use wireStored, which is null
					// for a new record, rather than the raw stored row.
					var wireStored = FormService.WireValues(form, columns, stored);
					// A named draft is used only for a new, non-virtual form that is not a native
					// invoice and not the user cart. It decides whether child-table conditions are
					// evaluated and whether a form draft is created after loading.
					bool useNamedDraft = id == "0" && !listVirtualResult &&
						!prepared.Plan.NativeInvoice && !SourceOperationalForms.UserCart(form);
					LegacyFormLayout draftLayout = prepared.Plan.Layout;
					IReadOnlySet<string>? unavailablePages = null;
					// Layout conditions are resolved only for native hosts or branch openings, and
					// only when a license service is present. Otherwise draftLayout stays the
					// plan's layout and resolvedLayout is not assigned here.
					if ((prepared.Plan.NativeHost || branchScope) && service._licenses != null)
					{
						using var layoutMeasure = OperationTrace.Measure("form.layout-conditions");
						// Child tables become condition entities only when a fresh named draft
						// will be created. They are the child tables of visible show-tables that
						// have an unsaved-children column, deduplicated without regard to case.
						var conditionEntities = useNamedDraft && documentDraft == null && sourceFormDraft == null &&
							!branchScope
							? draftLayout.ShowTables.Where(table =>
								!table.Hidden && SourceUnsavedChildren.Column(table) != null)
								.Select(table => table.ParentLink?.ChildTable).OfType<string>()
								.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
							: [];
						var permissions = await service._database.GetNavigationPermissionContextAsync(
							c, tx, info, token,
							LegacyFormLayoutService.RequiredConditions(prepared.Plan.Layout), form.Table,
							conditionEntities);
						// Conditions see the stored values of an existing record, or the field
						// defaults for a new one. Null values become empty strings, and lookups
						// ignore case.
						resolvedLayout = new LegacyFormLayoutService(
							new LegacyFormLayoutCatalog(service._catalog), service._database, service._licenses)
							.Resolve(prepared.Plan.Layout, license, permissions with
							{
								FieldValues = (wireStored ?? form.Fields.ToDictionary(field => field.Name, field => field.Default))
									.ToDictionary(pair => pair.Key, pair => pair.Value ?? "", StringComparer.OrdinalIgnoreCase)
							});
						// Pages are checked for missing tables only when the form has option
						// definitions and the permission context reports which tables exist.
						if (prepared.Options.Count > 0 && permissions.ExistingTables != null)
						{
							unavailablePages = LegacyFormLayoutService.PagesWithMissingTables(
								resolvedLayout, permissions.ExistingTables);
						}
						draftLayout = resolvedLayout;
						IReadOnlySet<string>? availableViews = permissions.CatalogViews;
						// When the catalog lists any views, child tables whose rows live in a view
						// are hidden from the draft layout, since a view takes no draft rows.
						if (availableViews is { Count: > 0 })
						{
							draftLayout = resolvedLayout with
							{
								ShowTables = resolvedLayout.ShowTables
									.Select(new ViewChildHiding { views = availableViews }.HideViewChild).ToArray()
							};
						}
					}
					// Ends the schema and record measure before drafts and scripts run; the
					// matching finally block disposes it again on every exit.
					scopeSchemaRecord.Dispose();
					// A source form draft is accepted only for a new, writable, non-branch native
					// form with no document draft. It must also be a promotion duplicate, or the
					// layout must declare form drafts, and it must still match the current layout.
					if (sourceFormDraft != null)
					{
						if (id != "0" || documentDraft != null || readOnly || branchScope || !prepared.Plan.NativeHost ||
							!sourceFormDraft.PromotionDuplicate && !SourceFormDraft.Declared(resolvedLayout ?? prepared.Plan.Layout))
						{
							throw SourceFormDraft.Failure("Przekazane pozycje wymagają dostępnego nowego formularza.");
						}
						sourceFormDraft.RequireCurrent(resolvedLayout ?? prepared.Plan.Layout);
					}
					// Branch openings stop here, and no scripts run. The record shows only fields
					// visible in the layout, all forced read-only, with the stored values for
					// those fields. Picker actions become branch-picker script buttons, and the
					// returned layout drops standard buttons, the options button and print
					// templates.
					if (branchScope)
					{
						var branchLayout = resolvedLayout ?? prepared.Plan.Layout;
						var branchVisible = branchLayout.Fields.Where(field => !field.Hidden)
							.Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
						var branchAll = form.Fields.Where(field => branchVisible.Contains(field.Name))
							.Select(field => field with { ReadOnly = true }).ToArray();
						var branchNames = branchAll.Select(field => field.Name)
							.ToHashSet(StringComparer.OrdinalIgnoreCase);
						var branchValues = (wireStored ?? new Dictionary<string, string>())
							.Where(pair => branchNames.Contains(pair.Key))
							.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
						var branchButtons = FormService.BranchPickerActions(branchLayout,
							prepared.Plan.SourceTable, branchValues.ToDictionary(pair => pair.Key, pair => pair.Value ?? "", StringComparer.OrdinalIgnoreCase));
						return new FormRecord(form with { Fields = branchAll }, id, branchValues, null, false, [], [])
						{
							ReadOnly = true,
							OnlyModal = onlyModal,
							BranchOrigin = new BranchFormOrigin(
								originItem.Module, originItem.Menu, originItem.Name, originItem.SourceFingerprint),
							BranchPickerFields = service.BranchPickerFields(branchLayout,
								prepared.Plan.SourceTable, branchNames),
							ScriptButtons = [.. branchButtons.Select(action => new FormScriptButton(
								action.Name, action.Caption, true, []) { ObjectAction = "branch-picker", Parent = action.Attributes.GetValueOrDefault("$parent", "") })],
							// Hidden picker placements must not create virtual tabs.
							SourceLayout = branchLayout with
							{
								Fields = branchLayout.Fields.Where(item => !item.Hidden).ToArray(),
								ShowTables = branchLayout.ShowTables.Where(item =>
									FormService.BranchChildVisible(branchLayout, item)).ToArray(),
								Actions = branchButtons,
								StandardButtons = [],
								OptionsButton = null,
								PrintTemplates = []
							}
						};
					}
					// Setup forms must have a valid target, and the stored row is checked against
					// the company creation context before options or scripts are handled.
					if (prepared.Plan.NativeSetup)
					{
						await service.RequireSetupFormTargetAsync(form, c, tx, info, token, companyCreation);
						SourceSetupForms.ValidateRow(form, id, stored, companyCreation);
					}
					// Diagnostics start as a copy of the plan's own list, so the additions below
					// leave the plan unchanged.
					List<string> diagnostics = prepared.Plan.Diagnostics.ToList();
					FormService.AddWorkflowDiagnostics(form, diagnostics);
					Dictionary<string, LegacyFieldOptions> options = new Dictionary<string, LegacyFieldOptions>(StringComparer.Ordinal);
					IReadOnlySet<string> additionalNames = SourceAdditionalFields.Names(form);
					// Each option first gets a placeholder that is not loaded; a supported
					// option's placeholder carries a not-in-layout message. An option the next
					// loop never replaces, for instance a field placed twice in the layout, keeps
					// this placeholder and message.
					foreach (LegacyFieldOptionsDefinition option in prepared.Options)
					{
						options[option.Field] = new LegacyFieldOptions(option.Module, option.FormKey, option.Field, option.Editor, false, option.AllowsCustomValue, false, option.ValueSemantics, [], [], option.Supported ? ["Pole nie jest dostępne w bieżącym układzie formularza."] : option.Diagnostics);
					}
					// Fields hidden by the converted source may be shown by a
					// later hook, so keep their dictionaries ready but inactive.
					HashSet<string> inactiveOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (LegacyFieldOptionsDefinition definition in prepared.Options)
					{
						using var dictionaryMeasure = OperationTrace.Measure($"form.dictionary.{definition.Field}");
						// Taking two placements is enough for the single-placement patterns below
						// to tell one placement from none or several.
						var placed = (resolvedLayout ?? prepared.Plan.Layout).Fields.Where(field => field.Name.Equals(definition.Field, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
						// A single placement makes the option inactive when it is hidden behind
						// conditions and backed by a form field. It is also inactive when its page
						// has missing tables and there is either no vertical binding for the same
						// source or that binding's page is unavailable too. Inactive options are
						// not loaded and are later hidden and blocked through host values.
						if (prepared.Plan.NativeHost && resolvedLayout != null && placed is [var only] &&
							(only.Hidden && only.Conditions is { Count: > 0 } && form.Fields.Any(field =>
								field.Name.Equals(only.Name, StringComparison.OrdinalIgnoreCase)) ||
							unavailablePages != null && unavailablePages.Count > 0 &&
							only.PageIdentity is { } pageIdentity && unavailablePages.Contains(pageIdentity) &&
							(resolvedLayout.Vertical?.Bindings.FirstOrDefault(item =>
								item.SourceIdentity == only.SourceIdentity)?.PageIdentity is not { } virtualIdentity ||
								unavailablePages.Contains(virtualIdentity))))
						{
							inactiveOptions.Add(definition.Field);
							continue;
						}
						// Unsupported options add their diagnostics unless the native plan blocks
						// them; blocked ones are disabled after the scripts run instead.
						if (!definition.Supported)
						{
							if (!FormService.BlockedNativeOption(prepared.Plan, definition))
							{
								diagnostics.AddRange(definition.Diagnostics);
							}
							continue;
						}
						// Loading is deferred for a single visible placement of a plain form field
						// without static choices. Its conditions must all be known navigation
						// conditions or boolean visible/show flags. The entry is marked supported
						// and Deferred and carries no options yet.
						if (!additionalNames.Contains(definition.Field) &&
							!SourceOptionEditors.StaticChoices(definition) &&
							placed is [var deferredOnly] && !deferredOnly.Hidden &&
							form.Fields.Any(field => field.Name.Equals(definition.Field, StringComparison.OrdinalIgnoreCase)) &&
							deferredOnly.Conditions.All(condition =>
							{
								bool known = RalroRen.Web.Navigation.NavigationConditions.Known(new(condition.Attribute, condition.Value));
								return known || (condition.Attribute is "visible" or "show" && bool.TryParse(condition.Value, out _));
							}))
						{
							options[definition.Field] = new LegacyFieldOptions(definition.Module,
								definition.FormKey, definition.Field, definition.Editor,
								true, definition.AllowsCustomValue, false, definition.ValueSemantics, [],
								definition.Sources, definition.Diagnostics) { Deferred = true };
							continue;
						}
						try
						{
							// Option queries run against the field defaults, not the stored
							// record, in an options-mode context.
							var optionContext = new PascalExecutionContext(
							form.Fields.ToDictionary(field => field.Name,
								field => field.Default, StringComparer.OrdinalIgnoreCase),
							id, form.Table, "options");
							// For a single placement that is a list field, the query is filtered
							// by that field's default value, or by "0" when the form has no such
							// field.
							string[]? filterParents = placed is [LegacyFormLayoutField parent] &&
								SourceListLoader.IsField(parent) ? [optionContext.Values.GetValueOrDefault(definition.Field, "0")] : null;
							// The query receives CallCenterStepLimit as its limit and leaves out
							// the blank choice.
							var materialized = await service._database.MaterializeLegacyFieldOptionsAsync(
								c, tx, info, definition,
								CallCenterStepLimit, token, context: optionContext,
								includeBlank: false,
								filterParentValues: filterParents);
							// Loaded options are published only when the name is a form field
							// placed exactly once in the layout; otherwise the placeholder stays.
							bool singleField = form.Fields.Any(field =>
								field.Name.Equals(definition.Field, StringComparison.OrdinalIgnoreCase)) &&
								(resolvedLayout ?? prepared.Plan.Layout).Fields.Count(field =>
									field.Name.Equals(definition.Field, StringComparison.OrdinalIgnoreCase)) == 1;
							if (singleField)
							{
								options[definition.Field] = new LegacyFieldOptions(definition.Module,
									definition.FormKey, definition.Field, definition.Editor,
									true, definition.AllowsCustomValue, materialized.HasMore, definition.ValueSemantics,
									materialized.Options, definition.Sources, definition.Diagnostics);
							}
							// A closed dictionary with more entries than were loaded cannot be
							// validated, so a diagnostic is added. An empty diagnostics list is
							// what the final record passes as its success flag.
							if (!definition.AllowsCustomValue && materialized.HasMore)
							{
								diagnostics.Add($"Słownik pola {definition.Field} przekracza limit walidacji; zapis zablokowano.");
							}
						}
						catch (ApiException error) when (error.StatusCode == 422)
						{
							// A 422 from the option query is recorded and shown as a diagnostic,
							// and the field gets an unsupported entry carrying that message; other
							// failures propagate out of the opening.
							service._errors?.RecordException(error, "forms", "load/field-options", error.Code);
							diagnostics.Add(error.Message);
							options[definition.Field] = new LegacyFieldOptions(definition.Module,
								definition.FormKey, definition.Field, definition.Editor, false, false, false,
								definition.ValueSemantics, [], definition.Sources,
								[error.Message]);
						}
					}
					// The read-only reason is chosen in order: a read-only license first, then a
					// preview-only database account, then the view the form was opened from.
					if (readOnly)
					{
						diagnostics.Add(license?.ReadOnly == true
							? LicenseService.ReadOnlyFailure(license).Message
							: service._database.ReadOnlyFormPreview
								? "Zalogowane konto ma dostęp tylko do podglądu. Aby edytować, użyj konta z uprawnieniami do zapisu."
								: "Widok, z którego otwarto formularz, pozwala tylko na odczyt tego rekordu.");
					}
					else if (!listVirtualResult)
					{
						// A writable real form reports why writing is blocked for this database,
						// if it is.
						string? blocked = service.WriteBlockReason(info);
						if (blocked != null)
						{
							diagnostics.Add(blocked);
						}
					}
					if (!listVirtualResult)
					{
						if (physicalKeyError != null)
						{
							diagnostics.Add(physicalKeyError);
						}
						// Each form field without a table column adds its own diagnostic; the
						// comparison ignores case.
						foreach (FormField field in form.Fields.Where(field =>
							!columns.Any(column => column.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))))
						{
							diagnostics.Add($"W tabeli {form.Table} brakuje kolumny {field.Name}. "
								+ "Sprawdź plan struktury modułu i uzupełnij brakujące pole.");
						}
					}
					// Initial values are the field defaults, with nulls as empty strings, overlaid
					// by stored values only for names the form defines; stored columns outside the
					// form are dropped.
					Dictionary<string, string> values = form.Fields.ToDictionary(f => f.Name, f => f.Default ?? "", StringComparer.OrdinalIgnoreCase);
					if (wireStored != null)
					{
						foreach (KeyValuePair<string, string> pair in wireStored)
						{
							if (values.ContainsKey(pair.Key))
							{
								values[pair.Key] = pair.Value;
							}
						}
					}
					// beforeHook keeps these values so a failing non-native script can fall back
					// to them.
					Dictionary<string, string> beforeHook = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
					// On resume, the context and the hook list come from the saved opening state;
					// a fresh opening starts with neither.
					PascalExecutionContext? context = opening?.Context;
					var hooks = opening?.Runs ?? [];
					string? openingSessionId = null;
					IReadOnlyList<FormEventBinding> eventBindings = [];
					// Scripts run only when the plan allows opening this id; otherwise the record
					// keeps the plain values and gets no session.
					if (prepared.Plan.CanOpen(id))
					{
						try
						{
							if (!listVirtualResult)
							{
								// A pausable opening state is created only for native hosts, and
								// only when currency import or an opening dialog is present; other
								// openings run straight through with opening null.
								if (service._currencyImport != null || openingDialog != null)
								{
									if (prepared.Plan.NativeHost && opening == null)
									{
										opening = new(prepared.Plan, scope, ct, service._database.SourceContinuationCancellation);
									}
								}
							}
							if (opening != null)
							{
								// On resume the state must belong to the same scope. The snapshot
								// taken at the pause must also equal a new one, so a changed
								// schema, record, layout or parent aborts with 409 instead of
								// continuing.
								if (opening.Scope != scope)
								{
									throw new ApiException(409, "form_open_reference_owner", "Zmieniono właściciela otwieranego formularza.");
								}
								opening.ReferenceScope = service._database.ReferenceImportScope(info);
								if (opening.Snapshot is { } snapshot &&
									snapshot != await SnapshotAsync(c, tx, info, token))
								{
									throw new ApiException(409, "form_open_reference_conflict",
										"Zmieniono schemat, rekord, układ lub rodzica podczas importu. Otwórz formularz ponownie.");
								}
								// A script context that survived the pause gets a new host bound
								// to this call's connection and transaction.
								if (opening.Context is { } existing)
								{
									// The form draft is checked against the surviving context and
									// materialized again, and the returned row ids are kept for
									// the next call.
									if (openingFormDraft != null)
									{
										await service.RequireFormDraftAsync(openingFormDraft, prepared.Plan,
											existing, c, tx, info, license, token);
										var rows = await service.MaterializeFormDraftAsync(openingFormDraft, c, tx,
											info, license, token, openingDraftIds);
										openingDraftIds = rows;
										// In MySQL, LAST_INSERT_ID(expr) sets the value that the
										// next LAST_INSERT_ID() returns on this connection, so the
										// remembered insert id is restored before scripts
										// continue.
										if (openingLastInsertId != null)
										{
											await using var last = DatabaseSession.Command(c, tx, "SELECT LAST_INSERT_ID(@id)");
											last.Parameters.AddWithValue("@id", openingLastInsertId);
											_ = await last.ExecuteScalarAsync(token);
										}
									}
									// The previous host's printing state is passed to the new
									// host.
									var host = service.AttachNativeHost(prepared.Plan, existing, c, tx, info, id,
										token, license, nativeParent,
										(existing.Host as InvoiceFormPascalHost)?.Printing);
									// A pending question needs settings access, which only invoice
									// and setup hosts provide; any other host fails with 422.
									if (opening.Question != null)
									{
										PascalDatabaseHost settingsDatabase = host switch
										{
											InvoiceFormPascalHost invoiceHost => invoiceHost.Database,
											SetupFormPascalHost setupHost => setupHost.Database,
											_ => throw new ApiException(422, "form_open_settings_context",
												"Brakuje hosta ustawień.")
										};
										settingsDatabase.RequireSettingsAccess();
									}
									opening.Bind(existing, host, documentDraft == null,
										openingDialog != null, service._currencyImport != null);
								}
							}
							// Open scripts start only once; a resumed opening that already holds
							// its task continues with it.
							if (opening?.Opening == null)
							{
								using (OperationTrace.Measure("form.lifecycle-open"))
								{
									var run = prepared.Plan.OpenAsync(id, wireStored, hooks,
										loginIdentity: new PascalLoginIdentity(scope.UserId, scope.BranchId),
										hostFactory: prepared.Plan.NativeHost
											? hostContext =>
											{
												// A new native invoice reserves its private draft
												// relation before its scripts run; the draft is
												// initialized with it below.
												if (prepared.Plan.NativeInvoice && id == "0" && form.Table == "dk_faktury")
												{
													// The relation id is reserved at most once per
													// state, so later host creations reuse it;
													// ReleaseRelation hands it back when the opening
													// fails.
													hostContext.DraftRelationId = allocatedRelation ??= service._invoiceDrafts.AllocateRelationId();
												}
												return service.AttachNativeHost(prepared.Plan, hostContext,
													c, tx, info, id, token, license, nativeParent);
											}
											: null, contextualLayout: resolvedLayout, deferLoadAfter: true);
									// Without an opening state the run is awaited at once; with
									// one the task is kept so AtBoundary can detect a pause.
									if (opening == null)
									{
										context = await run;
									}
									else
									{
										opening.Opening = run;
									}
								}
							}
							if (opening != null)
							{
								// At a boundary, the draft and a new snapshot are saved and null
								// is returned; the next call compares this snapshot before it
								// continues.
								if (await opening.AtBoundary(opening.Opening!))
								{
									await CaptureOpeningDraftAsync(c, tx, info, opening.Context!, true, token);
									opening.Snapshot = await SnapshotAsync(c, tx, info, token);
									return null;
								}
								context = await opening.Opening!;
							}
							if (context == null)
							{
								throw new ApiException(409, "form_open_reference_state",
									"Brakuje wykonanego kontekstu formularza.");
							}
							// The executed context is bound to the column storage types,
							// navigation identity, physical key and each source the opening came
							// from before any outcome is checked.
							FormService.BindStorageTypes(form, columns, context);
							SourceNavigationFormIdentity.Bind(context, navigationBinding);
							if (physicalKey != null) FormService.BindPhysicalKey(context, physicalKey);
							FormService.BindSourceCalendar(context, sourceCalendar);
							FormService.BindSourceGantt(context, sourceGantt);
							FormService.BindResourcePlanner(context, sourceResourcePlanner);
							FormService.BindLegacyCreatorRecord(context, generated);
							// When load scripts ask to close the form, the navigation outcome and
							// view revision are checked, close runs, and any print preview is
							// authorized and kept. An empty read-only record flagged
							// CloseRequested is then returned with the messages and, when
							// requested, the modal values.
							if (SourceLoadClose.Requested(context))
							{
								await service.RequireNavigationFormOutcomeAsync(context, form, c, tx, info, token, !readOnly);
								service.RequireSourceViewRevision(context, form);
								SourceSaveClose.Close(prepared.Plan, context, hooks);
								FormService.RequireCompletedNativeDatabase(context);
								SourcePrintHost? preview = (context.Host as InvoiceFormPascalHost)?.Printing;
								if (preview?.HasPreview == true)
								{
									preview.AuthorizeCurrentPreview();
									preview.PreparePreview();
									openingPrint = preview;
								}
								return new FormRecord(form, id, new Dictionary<string, string>(), stored == null ? null : FormService.Version(stored), false, [], [])
								{
									ReadOnly = true,
									NativeHost = prepared.Plan.NativeHost,
									CloseRequested = true,
									CloseAccepted = false,
									LifecycleHooks = [.. hooks],
									Messages = [.. context.Messages],
									ClosedModalValues =
										modalValuesIdName == null ? null : SourceModalFormValues.Capture(form, modalValuesIdName, context)
								};
							}
							// These one-time adjustments run before load completes; AfterPrepared
							// stops them from running again when a call resumes after a pause
							// during completion.
							if (opening == null || !opening.AfterPrepared)
							{
								if (assistantCreation)
								{
									context.HostValues[AssistantCreationKey] = "1";
								}
								// The automatic parent relation field takes the parent's relation
								// id, or the parent scope's record id when there is none, but only
								// if the context holds that field.
								if (parentBinding?.AutoRelationField is { } autoParentField &&
									context.Values.ContainsKey(autoParentField))
								{
									context.Values[autoParentField] =
										parentBinding.RelationId ?? parentBinding.Scope.RecordId;
								}
								// A rate from the related defaults is applied only for an advance
								// or final invoice whose currency is not PLN; the advance's
								// currency takes precedence.
								if ((invoiceAdvance?.Currency ?? invoiceFinal?.Currency) is not null and not "PLN" &&
									relatedDefaults?.GetValueOrDefault("waluta_kurs") is { } rate)
								{
									context.Values["waluta_kurs"] = rate;
								}
								// Inactive options are hidden and blocked through host values
								// rather than removed from the form.
								foreach (string hidden in inactiveOptions)
								{
									context.HostValues["policy:inactive-options:" + hidden] = "true";
									context.HostValues["policy:blocked:" + hidden] = "true";
									context.HostValues["field:" + hidden + ":Visible"] = "false";
								}
								// A new native invoice on dk_faktury gets a previewed number
								// written into the number field, using the host's number identity.
								if (prepared.Plan.NativeInvoice && form.Table == "dk_faktury" && id == "0")
								{
									var invoiceNumber = FormService.InvoiceNumberSource(
										prepared.Plan, context, invoiceFinal);
									var reservation = await InvoiceNumbering.PreviewAsync(c, tx, info,
										invoiceNumber, context,
										((InvoiceFormPascalHost)context.Host!).NumberIdentity(), token);
									context.Values[invoiceNumber.Field] = reservation.Number;
								}
								// A new native record gets a previewed number for each numbering
								// source selected from the current values.
								if (prepared.Plan.NativeRecord && id == "0" && !listVirtualResult)
								{
									foreach (var rowGlobal in SourceRecordNumbering.SelectSource(
										form, prepared.Plan.SourceTable, context.Values))
									{
										var reservation = await SourceRecordNumbering.PreviewAsync(c, tx, info,
											rowGlobal, context,
											((InvoiceFormPascalHost)context.Host!).NumberIdentity(), token);
										context.Values[rowGlobal.Field] = reservation.Number;
									}
								}
								if (opening != null)
								{
									opening.AfterPrepared = true;
								}
							}
							if (opening == null)
							{
								await prepared.Plan.CompleteLoadAsync(context, hooks);
							}
							else
							{
								var bound = opening;
								// Completion starts only once; on resume the same task is awaited
								// again, and Detach ends the pausable state after it finishes.
								bound.Completing ??= prepared.Plan.CompleteLoadAsync(context, hooks);
								if (await bound.AtBoundary(bound.Completing))
								{
									await CaptureOpeningDraftAsync(c, tx, info, context, true, token);
									opening.Snapshot = await SnapshotAsync(c, tx, info, token);
									return null;
								}
								opening.Detach();
							}
							if (readOnly)
							{
								FormService.ProtectReadOnlyForm(context, form);
							}
							// From here on, values come from the context, with the stored row as
							// second input, and replace the defaults built earlier.
							values = FormService.DtoValues(context, stored);
							SourceSetupForms.ProtectControls(form, context);
							// Checklist resolution may replace both the form and the resolved
							// layout.
							if (resolvedLayout != null)
							{
								(form, resolvedLayout) = await service.ResolveChecklists(
									prepared.Plan, form, resolvedLayout, context, c, tx, info, token);
							}
							eventBindings = prepared.Plan.Events(context);
							// Native hosts enforce editor support per field. A field is blocked
							// when it is hidden in the resolved layout, or when its editor is
							// unsupported and matches none of the native editor kinds listed. A
							// field with an unsupported field event is blocked too; all other
							// fields are left alone.
							if (prepared.Plan.NativeHost)
							{
								FormService.ProjectInvoiceDiscountPolicy(form, context);
								foreach (LegacyFormLayoutField field in prepared.Plan.Layout.Fields)
								{
									LegacyFormLayoutField? resolved = resolvedLayout?.Fields.FirstOrDefault(item =>
										item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
									bool fieldBlocked = false;
									if (resolved != null)
									{
										if (resolved.Hidden)
										{
											fieldBlocked = true;
										}
										else if (!resolved.EditorSupported &&
											!(prepared.Plan.NativeHost && form.Fields.FirstOrDefault(item => item.Name == resolved.Name) is { } unsupported &&
												SourceTemporalFields.Optional(unsupported)) &&
											!(prepared.Plan.NativeHost && SourceNativeFieldActions.ScalarEditor(resolved)) &&
											!(prepared.Plan.NativeRecord && SourceRecordForms.NativeEditor(form, resolved)) &&
											!(prepared.Plan.NativeHost && SourceOptionEditors.Supports(form, resolved,
												prepared.Options.FirstOrDefault(option => option.Field == resolved.Name))) &&
											!(prepared.Plan.NativeRecord &&
												form.Fields.FirstOrDefault(f => f.Name == resolved.Name) is { } numbered &&
												SourceRecordNumbering.SupportsField(form, prepared.Plan.SourceTable, numbered)) &&
											!(prepared.Plan.NativeInvoice &&
												InvoiceFormPascalHost.NativeTextEditor(form, resolved,
													prepared.Options.FirstOrDefault(option => option.Field == resolved.Name))) &&
											!(prepared.Plan.NativeSetup && SourceSetupForms.NativeEditor(form, resolved)))
										{
											fieldBlocked = true;
										}
									}
									if (!fieldBlocked && !eventBindings.Any(item =>
										item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase) &&
										item.Kind == "field" && !item.Supported))
									{
										continue;
									}
									context.HostValues["policy:blocked:" + field.Name] = "true";
									LegacyFormLayoutField? designFallback = resolvedLayout?.Fields.FirstOrDefault(item =>
										item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
									// A hidden field with a supported editor, no event binding and
									// a gallery action in the layout is treated as linked photo
									// storage and stays enabled; every other blocked field is
									// disabled.
									bool linkedPhoto = designFallback is { Hidden: true, EditorSupported: true } &&
										!eventBindings.Any(item => field.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)) &&
										(resolvedLayout?.Actions.Any(action => action.Kind == "gallery") ?? false);
									// Fields in the photo collector's plan that have no event
									// binding are also marked as photo storage.
									if (photoCollector?.Source.Plan.Fields.Any(item =>
										item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)) == true &&
										resolvedLayout != null &&
										!eventBindings.Any(item => field.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
									{
										FormService.MarkPhotoStorageField(context, resolvedLayout, field);
									}
									if (linkedPhoto)
									{
										context.HostValues["userslist:storage:" + field.Name] = "true";
									}
									else
									{
										context.HostValues["field:" + field.Name + ":Enabled"] = "false";
									}
								}
								// Unsupported options that the native plan blocks are disabled
								// here; their diagnostics were skipped in the option loop.
								foreach (LegacyFieldOptionsDefinition option in prepared.Options.Where(option =>
									!option.Supported && FormService.BlockedNativeOption(prepared.Plan, option)))
								{
									context.HostValues["policy:blocked:" + option.Field] = "true";
									context.HostValues["field:" + option.Field + ":Enabled"] = "false";
								}
							}
							else
							{
								// Non-native forms only report the diagnostics of unsupported
								// event bindings.
								diagnostics.AddRange(eventBindings.Where(binding => !binding.Supported).SelectMany(binding => binding.Diagnostics));
							}
							FormService.RequireCompletedNativeDatabase(context);
							FormService.RequireUnchangedRelatedParent(nativeParent, parentLease?.Context);
							// An existing native record is read again after the scripts, and
							// stored is replaced, so the session version below reflects the row as
							// the scripts left it; a missing row ends with 409.
							if (prepared.Plan.NativeHost && id != "0")
							{
								Dictionary<string, string>? current = await FormService.ReadRecord(c, tx,
									info.Database, form.Table, id, false, token,
									FormService.PhysicalKeyName(context));
								if (current == null)
								{
									throw new ApiException(409, "record_missing",
										"Źródłowy skrypt usunął otwierany dokument.");
								}
								stored = current;
							}
							// The withdrawal button needs a writable form and an open transaction.
							if (!readOnly && tx != null)
							{
								await service.ShowCruWithdrawalButtonAsync(form, context, id, stored, c, tx, info, token);
							}
							// The origin module, menu and item are exposed to the context as host
							// values.
							if (origin != null)
							{
								context.HostValues["policy:origin:module"] = originItem.Module;
								context.HostValues["policy:origin:menu"] = origin.Menu;
								context.HostValues["policy:origin:item"] = origin.Item;
							}
							IReadOnlyList<Dictionary<string, string>>? savedRows = null;
							IReadOnlyList<Dictionary<string, string>>? draftRows = null;
							// Document draft rows are captured. For a native invoice on dk_faktury
							// they are kept for the invoice draft store and the context takes the
							// allocated relation and invoice bindings. Other forms bind the
							// snapshot into the context.
							if (documentDraft != null)
							{
								var draftSnapshot = prepared.Plan.NativeInvoice &&
									form.Table == "dk_faktury"
									? await SourceDocumentDraft.CaptureInvoiceRowsAsync(
										c, tx, info, documentDraft.RelationId, token,
										documentDraft.Variant)
									: await SourceDocumentDraft.CaptureAsync(
										c, tx, info, documentDraft.RelationId, token,
										documentDraft.ParentTable, documentDraft.Variant, false);
								if (prepared.Plan.NativeInvoice && form.Table == "dk_faktury")
								{
									draftRows = draftSnapshot.Rows;
									SourceDocumentDraft.Clear(context);
									context.DraftRelationId = allocatedRelation;
									invoiceAdvance?.Bind(context);
									invoiceFinal?.Bind(context);
									documentDraft.ProformaIssue?.Bind(context);
								}
								else
								{
									draftSnapshot.Bind(context);
								}
							}
							// Saved invoice rows are loaded for native invoices or purchase
							// corrections that support saved documents. Hitting the draft limit
							// only marks positions unavailable when saved corrections are
							// unsupported; otherwise the error propagates.
							if ((prepared.Plan.NativeInvoice || InvoiceChildService.IsPurchaseCorrection(context))
								&& InvoiceChildService.SupportsSavedDocument(context))
							{
								try
								{
									savedRows = await InvoiceChildService.ReadSavedRowsAsync(
										c, tx, info, id, false, token);
								}
								catch (ApiException error) when (error.Code == "invoice_draft_limit" &&
									!InvoiceChildService.SupportsSavedCorrection(context))
								{
									context.HostValues["invoice:saved:positionsUnavailable"] = "true";
								}
							}
							// The preview is authorized only after the navigation outcome check
							// has passed.
							SourcePrintHost? openingPreview = (context.Host as InvoiceFormPascalHost)?.Printing;
							await service.RequireNavigationFormOutcomeAsync(context, form, c, tx, info, token, !readOnly);
							if (openingPreview?.HasPreview == true)
							{
								openingPreview.AuthorizeCurrentPreview();
								openingPreview.PreparePreview();
								openingPrint = openingPreview;
							}
							service.RequireSourceViewRevision(context, form);
							SourceCompanyCreation.CaptureInitial(context);
							// An opening form draft is captured as final state, and a purchase
							// advance correction also sets PurchaseStockOption to "0".
							if (openingFormDraft != null)
							{
								await CaptureOpeningDraftAsync(c, tx, info, context, false, token);
								if (openingFormDraft.PurchaseAdvanceCorrection != null)
								{
									context.Values[PurchaseStockOption] = "0";
								}
							}
							else if (useNamedDraft && SourceDocumentDraft.Get(context) == null &&
								SourceFormDraft.Declared(draftLayout))
							{
								// A fresh named draft gets a random negative id from -2147483646
								// to -1000001, since GetInt32 excludes its upper bound.
								SourceFormDraft.Create(draftLayout,
									-System.Security.Cryptography.RandomNumberGenerator.GetInt32(1_000_001, int.MaxValue),
									false).Bind(context);
							}
							// Creator pages are projected only for writable existing records whose
							// add_id_users value equals the logged-in user id.
							if (!readOnly && id != "0" && FormService.IsLegacyCreator(prepared.Plan) &&
								stored?.GetValueOrDefault("add_id_users") == context.LoginIdentity?.UserId)
							{
								FormService.ProjectLegacyCreatorPages(context,
									await service._database.ReadLegacyCreatorFormPages(
										c, tx, info, id, token, null));
							}
							// Extra buttons appear only on writable, top-level, non-virtual forms.
							// The restore button needs the 04_faktury form keyed
							// dk_faktury:idsprzedazowa, an existing record and a detached final
							// basis.
							if (!readOnly && parentBinding == null && !listVirtualResult)
							{
								SourceKsefPurchaseAction.AddButton(
									form, context, resolvedLayout ?? prepared.Plan.Layout);
								if (prepared.Plan.NativeInvoice && form.Module == "04_faktury" &&
									form.Key == "dk_faktury:idsprzedazowa" && id != "0" &&
									await FormService.FindDetachedFinalBasisAsync(
										id, stored, c, tx, info, token) != null)
								{
									RalroRen.Web.Pascal.PascalNativeButtons.Create(context,
										RestoreFinalCorrectionButton,
										"Przywróć powiązanie korekty",
										FormService.RestoreFinalCorrectionHandler);
								}
							}
							// The session keeps the executed context with the stored row's
							// version, or null for a new record; from here a failure must close it
							// again.
							openingSessionId = service._sessions.Create(scope, prepared.Plan, context,
								stored == null ? null : FormService.Version(stored), parentBinding);
							// Repeat-add is bound only for forms that open a new record after
							// adding and did not come from a gantt, an invoice advance or final,
							// or a purchase advance correction draft.
							if (form.NewRecordAfterAdd && sourceGantt == null && invoiceAdvance == null &&
								invoiceFinal == null && sourceFormDraft?.PurchaseAdvanceCorrection == null)
							{
								service._sessions.BindRepeatAdd(openingSessionId, scope,
									FormRepeatAddOpen.Capture(origin,
										parentBinding == null ? relatedDefaults : repeatRelatedDefaults,
										sourceCalendar, virtualDialog, sourceResourcePlanner));
							}
							// The invoice draft store is seeded from this opening's reserved
							// relation when the context still uses it, with captured rows if a
							// document draft supplied them; otherwise saved rows are used when
							// present.
							if (allocatedRelation is { } allocated &&
								context.DraftRelationId == allocated)
							{
								if (draftRows != null)
								{
									service._invoiceDrafts.InitializeSource(
										openingSessionId, scope, allocated, draftRows);
								}
								else
								{
									service._invoiceDrafts.Initialize(
										openingSessionId, scope, allocated);
								}
							}
							else if (savedRows != null)
							{
								service._invoiceDrafts.InitializeSaved(openingSessionId, scope,
									savedRows, InvoiceChildService.CanAddSavedRows(context),
									!InvoiceChildService.SupportsSavedCorrection(context));
							}
						}
						catch (Exception error) when (error is ApiException or PascalRuntimeException)
						{
							// Expected and validation API errors are not recorded, while script
							// runtime errors and other API errors are.
							if (error is not ApiException expected ||
								(!ApiUserMessages.IsExpected(expected) && !ApiUserMessages.IsValidation(expected)))
							{
								service._errors?.RecordException(error, "forms", "load/lifecycle",
									"form_lifecycle_failed");
							}
							// Cleanup closes any session and returns the reserved relation. Native
							// hosts then rethrow; other forms continue with the pre-script values,
							// no context, hooks, events or session, and the error as a diagnostic.
							if (openingSessionId != null)
							{
								service._sessions.Close(openingSessionId, scope);
								openingSessionId = null;
							}
							ReleaseRelation();
							if (prepared.Plan.NativeHost)
							{
								throw;
							}
							context = null;
							hooks.Clear();
							eventBindings = [];
							openingSessionId = null;
							values = beforeHook;
							diagnostics.Add(FormService.SafeHookError(error));
						}
					}
					PascalMessage[] messages = context?.Messages.ToArray() ?? [];
					// A company table without a primary key adds a warning to the script messages.
					if (physicalKey?.CompanyWithoutPrimaryKey == true)
					{
						messages = [.. messages, new PascalMessage("warning",
							"Tabela dk_company nie ma klucza głównego (PRIMARY KEY). Formularz korzysta z rekordu nr 1. Administrator bazy powinien sprawdzić strukturę tabeli i dodać właściwy klucz.")];
					}
					// The record receives the projected public values. Its success flag is
					// computed before duplicate diagnostics are removed, and the save hooks listed
					// are the fonsavebefore and fonsaveafter hooks that any script declares.
					FormRecord record = new FormRecord(form, id, SourcePrivateFields.Project(
						form, SourceSetupForms.PublicValues(form, values)),
						stored == null ? null : FormService.Version(stored), diagnostics.Count == 0,
						diagnostics.Distinct(StringComparer.Ordinal).ToArray(), prepared.Plan.Scripts.SelectMany(script => script.Script.HookSignatures.Keys)
						.Where(hook => hook.Equals("fonsavebefore", StringComparison.OrdinalIgnoreCase) || hook.Equals("fonsaveafter", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
					{
						// NativeEditors joins invoice text editors or native record editors with
						// the scalar editors of native hosts. RelatedRefreshOnSaveOnly holds only
						// for a child form without scripts, session, events, show tables or
						// actions. Event fields and pages list only supported, available bindings.
						OnlyModal = onlyModal,
						ReadOnly = readOnly,
						NativeHost = prepared.Plan.NativeHost,
						HasRecordXmlExport = SourceRecordXmlExport.Allowed(prepared.Plan.SourceTable),
						NativeEditors = (prepared.Plan.NativeInvoice
							? InvoiceFormPascalHost.NativeTextEditors(form, prepared.Plan.Layout.Fields,
								prepared.Options)
							: (prepared.Plan.NativeRecord
								? prepared.Plan.Layout.Fields.Where(field =>
									SourceRecordForms.NativeEditor(form, field) ||
									(form.Fields.FirstOrDefault(f => f.Name == field.Name) is { } generated &&
										SourceRecordNumbering.SupportsField(form, prepared.Plan.SourceTable, generated)))
									.Select(field => field.Name).ToArray()
								: []))
							.Concat(prepared.Plan.NativeHost
								? prepared.Plan.Layout.Fields.Where(SourceNativeFieldActions.ScalarEditor)
									.Select(field => field.Name)
								: [])
							.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
						NativeChoices = prepared.Plan.NativeRecord
							? SourceRecordChoices.Fields(form, prepared.Plan.SourceTable)
							: [.. form.Fields.Where(prepared.Plan.SupportsInvoiceTypeChoice).Select(field => field.Name)],
						HasAttachmentPhotoCollector = prepared.Plan.Scripts.Any(script =>
							script.Script.ContainsHookDeclaration("multiaddAttRecordRekordGlobal")),
						SessionId = openingSessionId,
						Messages = messages,
						LifecycleHooks = hooks,
						RequiresShowEvent = openingSessionId != null && prepared.Plan.RequiresShowEvent,
						RelatedRefreshOnSaveOnly = parentBinding != null &&
							!prepared.Plan.NativeHost && !prepared.Plan.RequiresSession && !prepared.Plan.RequiresShowEvent &&
							!prepared.Plan.RequiresCloseEvent && prepared.Plan.Scripts.Count == 0 &&
							prepared.Plan.Layout.ShowTables.Count == 0 && prepared.Plan.Layout.Actions.Count == 0,
						SourceLayout = resolvedLayout ?? prepared.Plan.Layout,
						FieldOptions = options,
						ScriptButtons = context == null
							? []
							: prepared.Plan.Buttons(context),
						EventBindings = eventBindings,
						HostEffects = context == null
							? new Dictionary<string, string>()
							: FormHostEffects.Project(context, true),
						EventFields = [.. eventBindings.Where(b => b.Kind == "field" && b.Supported && b.Available)
							.Select(b => b.Name)],
						EventPages = [.. eventBindings.Where(b => b.Kind == "page" && b.Supported && b.Available)
							.Select(b => new FormEventPage(b.Section, b.Name))]
					};
					return record;
				}
				finally
				{
					// Runs on every exit, including early returns and thrown errors.
					scopeSchemaRecord.Dispose();
				}
			}
			finally
			{
				act.Dispose();
			}
		}
	}
}
