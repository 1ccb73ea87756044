namespace RalroRen.Web.Forms;

using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

public sealed partial class FormService
{
	// The form-open state: LoadCoreAsync fills it and FormOpeningState.RunOpeningAsync (FormService.FormOpening.cs) runs the open.
	private sealed partial class FormOpeningState(FormService service, CancellationToken ct)
	{
		internal readonly FormService service = service;
		readonly CancellationToken ct = ct;
		internal string module = "", key = "", id = "";
		internal string? originPhysicalId, campaignHistoryContact, virtualDialog, modalValuesIdName;
		internal FormSessionScope? expectedOpeningScope;
		internal XmlForm form = null!;
		internal LegacyCreatorRecordSource? generated;
		internal bool branchListEntry, readOnly, onlyModal, listVirtualResult, defaultsFromSource, assistantCreation;
		internal SourceCompanyCreation? companyCreation;
		internal SourceNavigationFormBinding? navigationBinding;
		internal SourceNavigationFormIdentity? navigationEditor;
		internal LicenseStatus? license;
		internal SourceCalendarFormBinding? sourceCalendar;
		internal SourceGanttFormBinding? sourceGantt;
		internal SourceResourcePlannerFormBinding? sourceResourcePlanner;
		internal NavigationItem? originItem;
		internal FormNavigationOrigin? origin;
		internal PreparedForm prepared = null!;
		internal SourceOpeningReference? opening;
		internal LegacyFormLayout? resolvedLayout;
		internal SourceDocumentDraft? documentDraft;
		internal SourceFormDraft? sourceFormDraft, openingFormDraft;
		internal RelatedFormBinding? parentBinding;
		internal FormSessions.Lease? parentLease;
		internal InvoiceAdvanceDraft? invoiceAdvance;
		internal InvoiceFinalDraft? invoiceFinal;
		internal Dictionary<string, string>? relatedDefaults, defaults;
		internal IReadOnlyDictionary<string, string>? repeatRelatedDefaults;
		internal SourcePrintHost? openingPrint;
		internal int? openingLastInsertId;
		internal IReadOnlyList<long> openingDraftIds = [];
		internal long? allocatedRelation;
		internal SourceOpeningDialogs.Job? openingDialog;
		internal SourcePhotoListReview? photoCollector;
		internal Func<SourceCalendarOrigin> currentCalendar = null!;
		internal Func<SourceGanttOrigin> currentGantt = null!;
		internal Func<SourceResourcePlannerOrigin> currentResourcePlanner = null!;
	}

	/// <summary>
	/// Opens a form record: it checks the licence, the id and program access, merges the assistant
	/// defaults, then builds the opening state and runs it. The whole open happens inside one
	/// database query, and the method returns the record that RunOpeningAsync produces.
	/// </summary>
	internal async Task<FormRecord> LoadCoreAsync(string module, string key, string id,
		FormNavigationOrigin? origin, Dictionary<string, string>? defaults, CancellationToken ct,
		RelatedFormBinding? parentBinding = null, FormSessions.Lease? parentLease = null,
		bool executeFormActions = true, bool keepAlive = false, string? virtualDialog = null,
		SourceDocumentDraft? documentDraft = null, SourceCalendarFormBinding? calendar = null,
		IReadOnlyDictionary<string, string>? sourceDefaults = null, FormSessionScope? recordScope = null,
		SourceGanttFormBinding? gantt = null, SourceResourcePlannerFormBinding? resourcePlanner = null,
		string? modalValuesIdName = null, SourceOpeningDialogs.Job? job = null,
		SourceCompanyCreation? companyCreation = null, bool hasInitialBuffers = false,
		InvoiceAdvanceDraft? invoiceAdvance = null, InvoiceFinalDraft? invoiceFinal = null,
		SourcePhotoListReview? photoReview = null, string? campaignHistoryContact = null,
		SourceFormDraft? formDraft = null, Dictionary<string, string>? assistantDefaults = null,
		bool assistantCreation = false)
	{
		var license = await RequireLicense(ct);
		ValidateId(id, true);
		var form = SourceSetupForms.Constrain(_catalog.Get(module, key));
		RequireProgramAccess(form, license);
		bool onlyModal = parentBinding?.OnlyModal == true;
		// The form is read-only if the database is in form preview, the licence is read-only, or
		// the calendar, Gantt or resource planner binding asks for it. A null licence or binding
		// does not count.
		bool readOnly = _database.ReadOnlyFormPreview || license?.ReadOnly == true || calendar?.ReadOnly == true
			|| gantt?.ReadOnly == true || resourcePlanner?.ReadOnly == true;
		// Assistant defaults fill only fields that persist and are not read-only. Each value is
		// encoded with PascalBinaryText first. A caller's defaults dictionary is written to in
		// place; without one, a new case-insensitive dictionary is made.
		if (assistantDefaults != null)
			foreach (FormField field in form.Fields.Where(field => field.Persist && !field.ReadOnly))
				if (assistantDefaults.TryGetValue(field.Name, out string? value))
					(defaults ??= new(StringComparer.OrdinalIgnoreCase))[field.Name] = PascalBinaryText.Encode(value);
		// defaults and relatedDefaults start as the same dictionary instance, as do
		// sourceFormDraft and openingFormDraft. originPhysicalId starts as the requested id.
		// Prepare sees the defaults after the assistant values have been merged.
		var state = new FormOpeningState(this, ct)
		{
			module = module, key = key, id = id, origin = origin, originPhysicalId = id, license = license, form = form,
			// The list the form is opened from, as the navigation catalogue holds it now.
			originItem = origin is null ? null : (_navigation ?? new NavigationCatalog(_configuration)).GetCurrent(origin.Module ?? module, origin.Menu, origin.Item),
			onlyModal = onlyModal, readOnly = readOnly, defaults = defaults, relatedDefaults = defaults,
			repeatRelatedDefaults = sourceDefaults, parentBinding = parentBinding, parentLease = parentLease,
			virtualDialog = virtualDialog, documentDraft = documentDraft, sourceCalendar = calendar,
			expectedOpeningScope = recordScope, sourceGantt = gantt, sourceResourcePlanner = resourcePlanner,
			modalValuesIdName = modalValuesIdName, openingDialog = job, companyCreation = companyCreation,
			invoiceAdvance = invoiceAdvance, invoiceFinal = invoiceFinal, photoCollector = photoReview,
			campaignHistoryContact = campaignHistoryContact, sourceFormDraft = formDraft,
			openingFormDraft = formDraft, assistantCreation = assistantCreation,
			prepared = Prepare(form, defaults),
			currentCalendar = () => CurrentSourceCalendar(calendar!), currentGantt = () => CurrentSourceGantt(gantt!),
			currentResourcePlanner = () => CurrentResourcePlanner(resourcePlanner!),
		};
		// The open gets the connection, transaction and info of this single QueryAsync call, and
		// its result is asserted non-null.
		return (await _database.QueryAsync((c, tx, info, token) => state.RunOpeningAsync(token, c, tx, info), ct))!;
	}
}
