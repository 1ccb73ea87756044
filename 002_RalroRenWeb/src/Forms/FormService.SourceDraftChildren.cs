/*
 * Moves calendar entries by saving new start and end values through a form session, and opens
 * child-row windows for a new parent record (id "0") whose rows live in a private draft buffer.
 * Opening a child validates the request, acquires the parent lease, resolves the draft table and
 * child form, and builds default values. It then runs the open flow through
 * `_database.RollbackInvoiceDraftAsync` and registers a random token in `_sourceDraftChildren`.
 * Those entries are shared state: they are capped at 128 and purged after 30 idle minutes.
 * `SourceDraftState` re-checks the owner, scope and source snapshot each time an entry is reused.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Diagnostics;
using System.Globalization;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;
public sealed partial class FormService
{
/// <summary>
/// Requires an existing id and both expected dates. The new end must fall after the start, with a
/// span of at most 366 days: a one-day move passes, while equal dates or a 400-day span are
/// rejected. Only the start and end fields are saved, and any result that is not both saved and
/// committed becomes a 422.
/// </summary>
internal async Task<SourceCalendarMoveResult> MoveSourceCalendarAsync(string module, string menu, string item, SourceCalendarFormRequest request, CancellationToken ct, string? calendar = null)
	{
		if (request.Id == "0" || request.ExpectedStart == null || request.ExpectedEnd == null) throw SourceCalendarDefinition.Bad("Wybierz istniejącą pozycję i jej poprzednie daty.");
		var start = DatabaseSession.CalendarFormDate(request.Start ?? "");
		var end = DatabaseSession.CalendarFormDate(request.End ?? "");
		if (end <= start || end - start > TimeSpan.FromDays(366)) throw SourceCalendarDefinition.Bad("Wybierz poprawny początek i koniec pozycji.");
		// The expected dates are parsed only to reject malformed input; the parsed values are
		// discarded.
		DatabaseSession.CalendarFormDate(request.ExpectedStart);
		DatabaseSession.CalendarFormDate(request.ExpectedEnd);
		var record = await OpenSourceCalendarAsync(module, menu, item, request, ct, calendar);
		try
		{
			if (!record.CanSave || record.SessionId == null) throw new ApiException(403, "calendar_readonly", "Pozycja jest dostępna tylko do odczytu. Otwórz formularz, aby zobaczyć szczegóły.");
			var provisional = new SourceCalendarFormBinding(module, menu, item, request.Scope, request.Fingerprint, request.Id, record.RecordId, null, null, false, null, calendar);
			var target = await _database.PrepareSourceCalendarFormAsync(() => CurrentSourceCalendar(provisional), request.Scope, request.Fingerprint, request.Id, true, ct);
			var values = SourceCalendarDefaults(target, record.Form, start, end, null, false);
			// The record version and session id from the opened record go with the save, so it
			// applies to the session that opened it.
			var saved = await SaveAsync(record.Form.Module, record.Form.Key, record.RecordId, new SaveFormRequest(new()
			{
				[target.StartField] = values[target.StartField],
				[target.EndField] = values[target.EndField]
			}, record.Version, record.SessionId, false), ct);
			if (saved is not FormSaveResult result || !result.Saved || !result.Committed) throw new ApiException(422, "calendar_save_required", "Zmiana wymaga uzupełnienia lub potwierdzenia w formularzu. Otwórz pozycję kalendarza.");
			return new(true, result.RecordId, result.Version, result.AfterErrors.Concat(result.Diagnostics).ToArray());
		}
		finally
		{
			// Uses `CancellationToken.None` so the session is still closed when the caller's token
			// was cancelled or the save threw.
			if (record.SessionId != null) await CloseAsync(record.Form.Module, record.Form.Key, record.RecordId, record.SessionId, CancellationToken.None);
		}
	}
	private void PurgeSourceDraftChildren()
	{
		// Drops every entry whose `Used` time is more than 30 minutes old; removing while
		// enumerating is permitted on a `ConcurrentDictionary`.
		foreach (var pair in _sourceDraftChildren.Where(pair => DateTimeOffset.UtcNow - pair.Value.Used > TimeSpan.FromMinutes(30))) _sourceDraftChildren.TryRemove(pair.Key, out _);
	}
	private SourceDraftChild SourceDraftState(string token, FormSessions.Lease owner)
	{
		PurgeSourceDraftChildren();
		// A token must be exactly 48 characters, matching the 24 random bytes hex-encoded when it
		// was issued. It must also belong to the same lease id and scope, otherwise the caller
		// gets a 409.
		if (token == null || token.Length != 48 || !_sourceDraftChildren.TryGetValue(token, out var state) || state.Owner != owner.Id || state.Scope != owner.Scope) throw new ApiException(409, "source_draft_child_expired", "Okno pozycji wygasło lub należy do innego formularza.");
		// The stored form XML must still equal the catalog's current config, and the script
		// sources must match the snapshot. Any change forces the child to be reopened instead of
		// reusing a stale plan.
		if (!XNode.DeepEquals(state.Plan.OwnerSource, _catalog.ReadFormConfig(state.Plan.Form)) || !state.Plan.SameScriptSnapshot(state.Plan.ReloadSources())) throw new ApiException(409, "source_draft_child_changed", "Źródła formularza pozycji zmieniły się. Otwórz pozycję ponownie.");
		// Refreshing `Used` restarts the 30-minute purge window.
		state.Used = DateTimeOffset.UtcNow;
		return state;
	}
	/// <summary>
	/// Only sessions of a new parent record (`RecordId` "0") can carry a draft; otherwise, or when
	/// the context has none, a failure is thrown.
	/// </summary>
	private static SourceFormDraft SourceDraft(FormSessions.Lease lease) => (lease.Scope.RecordId == "0" ? SourceFormDraft.Get(lease.Context) : null) ?? throw SourceFormDraft.Failure("Ta sesja nie udostępnia prywatnego bufora pozycji.");
	private LegacyFormShowTable SourceDraftDefinition(FormSessions.Lease lease, SourceFormDraft draft, string identity, string action)
	{
		// No modal flow may be running on this lease before a child definition is resolved.
		_modalFlows.RequireIdle(lease.Id);
		var source = ChildSource(lease, identity, action);
		draft.RequireCurrent(new LegacyFormLayoutCatalog(_catalog).Get(lease.Scope.Module, lease.Scope.FormKey));
		// Rejects sources that have no draft table, and sources for which `SourceTableEdit.Read`
		// returns a non-null value. The third argument is true for every action other than "edit".
		if (draft.Table(source) == null || SourceTableEdit.Read(source, false, action != "edit") != null) throw SourceFormDraft.Failure("Tabela nie udostępnia tego formularza pozycji roboczej.");
		return source;
	}
	private static string RowId(long value) => value.ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// Builds the values returned to the client: the context values (merged with `stored`) are
	/// reduced to public values, then projected through the private-field rules.
	/// </summary>
	private static Dictionary<string, string> SourceDraftValues(XmlForm form, PascalExecutionContext context, Dictionary<string, string>? stored = null)
		=> SourcePrivateFields.Project(form, SourceSetupForms.PublicValues(form, DtoValues(context, stored)));
	/// <summary>
	/// Returns -1 when the table has no row keys or the key is absent.
	/// </summary>
	private static int SourceDraftRowIndex(SourceDocumentDraft table, long key)
		=> table.RowKeys?.ToList().IndexOf(key) ?? -1;
	/// <summary>
	/// Maps a logical draft row key to its native id. The offset is the row count of all tables
	/// before this one plus the row's index. For example, with tables A (3 rows) and B (2 rows),
	/// index 1 in B gives `ids[4]`. Key 0 (a new row) maps to 0.
	/// </summary>
	private static long SourceDraftNativeId(SourceFormDraft draft, SourceDocumentDraft table, long key, IReadOnlyList<long> ids)
	{
		if (key == 0) return 0;
		var index = SourceDraftRowIndex(table, key); if (index < 0) throw new ApiException(409, "source_draft_row_changed", "Pozycję usunięto lub zmieniono. Odśwież listę.");
		return ids[draft.Tables.TakeWhile(candidate => candidate.ChildTable != table.ChildTable).Sum(candidate => candidate.Rows.Count) + index];
	}
	private static void RequireDraftRow(SourceDocumentDraft table, long id, string? version)
	{
		// A new row (id 0) must arrive without a version. Positive ids are always rejected, and
		// negative ids must match the stored row version.
		if (id == 0) { if (version != null) throw new ApiException(409, "source_draft_row_changed", "Nowa pozycja nie ma zapisanej wersji."); return; }
		if (id > 0 || SourceFormDraft.RowVersion(table, id) != version) throw new ApiException(409, "source_draft_row_changed", "Pozycja zmieniła się od otwarcia. Otwórz ją ponownie.");
	}
	/// <summary>
	/// All checks run on the caller's connection and transaction: parent form scope for id "0",
	/// draft currency, a license context, then layout resolution with the parent's values. `Single`
	/// throws unless exactly one show table matches the source.
	/// </summary>
	private async Task RequireDraftSourceAsync(FormSessions.Lease lease, SourceFormDraft draft, LegacyFormShowTable source, PascalExecutionContext parent, DbConnection c, DbTransaction tx, ConnectionInfo info, LicenseStatus license, CancellationToken ct)
	{
		await _database.RequireFormScopeAsync(c, tx, info, lease.Scope.Module, lease.Scope.FormKey, "0", lease.Scope, ct);
		await RequireFormDraftAsync(draft, lease.Plan, parent, c, tx, info, license, ct);
		if (_licenses == null || license == null) throw SourceFormDraft.Failure("Brak kontekstu licencji.");
		var layout = new LegacyFormLayoutCatalog(_catalog).Get(lease.Scope.Module, lease.Scope.FormKey);
		var context = await _database.GetNavigationPermissionContextAsync(c, tx, info, ct, LegacyFormLayoutService.RequiredConditions(layout), lease.Plan.Form.Table);
		var layouts = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog), _database, _licenses).Resolve(layout, license,
			context with { CurrentTable = lease.Plan.Form.Table, FieldValues = parent.Values });
		if (layouts.ShowTables.Single(table => table.SourceIdentity == source.SourceIdentity).Hidden) throw new ApiException(403, "child_table_hidden", "Tabela pozycji jest niedostępna.");
	}
/// <summary>
/// Public entry point with no preselected product values.
/// </summary>
public Task<InvoiceChildRecord> OpenSourceDraftChildAsync(string module, string key, string parentId, InvoiceChildOpenRequest request, CancellationToken ct)
		=> OpenSourceDraftChildAsync(module, key, parentId, request, ct, null);
internal async Task<InvoiceChildRecord> OpenSourceDraftChildAsync(string module, string key, string parentId, InvoiceChildOpenRequest request, CancellationToken ct, IReadOnlyDictionary<string, string>? selectedProduct)
{
	// The parent must be the unsaved record "0". `RowId` 0 adds a row, and a negative `RowId`
	// edits an existing draft row.
	if (parentId != "0" || request.RowId > 0) throw SourceFormDraft.Failure("Podaj nowy formularz rodzica i logiczny numer pozycji szkicu.");
	var license = await RequireLicense(ct);
	var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, parentId);
	using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
	// The linked token cancels when the caller, the lease or the database continuation cancels;
	// `ct` is replaced so every later await observes all three.
	using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, lease.SourceContinuationCancellation, _database.SourceContinuationCancellation);
	ct = lifetime.Token;
	ReceiveRelatedValues(lease, request.ParentValues);
	var draft = SourceDraft(lease);
	var source = SourceDraftDefinition(lease, draft, request.SourceIdentity, request.RowId == 0 ? "add" : "edit");
	var table = draft.Table(source);
	using var sourceTrace = XmlDiagnosticContext.Bind(source.Source, module, null, null, source.Caption, table.ChildTable);
	// Editing requires the row key to still exist in the draft table.
	var selectedIndex = request.RowId == 0 ? -1 : SourceDraftRowIndex(table, request.RowId); if (request.RowId != 0 && selectedIndex < 0) throw new ApiException(409, "source_draft_row_changed", "Nie znaleziono pozycji w tym szkicu.");
	var variant = LegacyChildActions.Variant(source, null, false);
	// A parsed variant is resolved from the selected row's value, using the last dot-separated
	// segment of the field name as the column. New rows pass null and true.
	var selectedVariant = SourceFormVariant.Parse(variant); if (selectedVariant != null) variant = selectedVariant.Resolve(selectedIndex < 0 ? null : table.Rows[selectedIndex].GetValueOrDefault(selectedVariant.Field.Split('.').Last()), selectedIndex < 0);
	// Only a candidate form containing the table's relation field qualifies; no unique match gives
	// a 422.
	var form = SourcePlanner.Target(_catalog, source, module, variant, form => form.Fields.Any(field => field.Name.Equals(table.RelationField, StringComparison.OrdinalIgnoreCase)), table.ChildTable) ?? throw new ApiException(422, "child_form_ambiguous", "Nie znaleziono jednoznacznego formularza pozycji.");
	RequireProgramAccess(form, license);
	// Defaults come from the source's "default" query attribute, the draft relation id and a copy
	// of the parent context values.
	var parent = SourceContextRelation.Defaults(source.QueryAttributes.GetValueOrDefault("default", ""), RowId(draft.RelationId), lease.Context.Values.ToDictionary(pair => pair.Key, pair => pair.Value), false);
	var values = parent.Where(pair => form.Fields.Any(field => field.Name.Equals(pair.Key, StringComparison.OrdinalIgnoreCase))).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
	// The relation field is forced to the draft relation id even when defaults supplied another
	// value.
	values[table.RelationField] = RowId(draft.RelationId);
	// Product values override defaults only when non-null and named after a field of the child
	// form.
	if (selectedProduct != null) foreach (var (name, value) in selectedProduct) if (value != null && form.Fields.Any(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) values[name] = value;
	// Unsupported scripts fail with at most the first five diagnostics joined into one message.
	var prepared = Prepare(form, values, null, RowId(draft.RelationId)); if (!prepared.Plan.Supported) throw new ApiException(422, "pascal_unsupported", string.Join(" ", prepared.Plan.Diagnostics.Take(5)));
	// The open flow works on a clone of the parent context, which is committed to the lease only
	// at the end.
	var parentContext = FormSessions.Clone(lease.Context, null, null, ct); var runs = new List<HookRun>(); var layout = prepared.Plan.Layout;
	var options = new Dictionary<string, LegacyFieldOptions>(StringComparer.OrdinalIgnoreCase);
	var open = new SourceDraftChildOpen { service = this, lease = lease, draft = draft, source = source, parent = parentContext, license = license, table = table, request = request, form = form, scope = scope, layout = layout, prepared = prepared, runs = runs, options = options };
	// `open.layout` is read back after the flow because the flow can replace it.
	var context = await _database.RollbackInvoiceDraftAsync(_configuration, open.OpenAsync, ct);
	layout = open.layout;
	context.Host = null; context.RecordId = RowId(request.RowId);
	// Purging first keeps expired windows out of the 128-entry limit.
	PurgeSourceDraftChildren(); if (_sourceDraftChildren.Count >= 128) throw new ApiException(429, "source_draft_child_limit", "Zamknij wcześniejsze okna pozycji.");
	var childToken = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
	var version = request.RowId == 0 ? null : SourceFormDraft.RowVersion(table, request.RowId);
	_sourceDraftChildren[childToken] = new SourceDraftChild(lease.Id, scope, source.SourceIdentity, prepared.Plan, FormSessions.Clone(context), request.RowId, version);
	// Reached only when every earlier step succeeded, so a failed open never commits the cloned
	// parent context.
	lease.Commit(parentContext);
	// Available hooks from all scripts are merged without case-insensitive duplicates.
	var record = new FormRecord(form, RowId(request.RowId), SourceDraftValues(form, context), version, true, [], [.. prepared.Plan.Scripts.SelectMany(script => script.Script.Analysis.AvailableHooks).Distinct(StringComparer.OrdinalIgnoreCase)]) { SessionId = childToken, NativeHost = true, LifecycleHooks = runs, Messages = [.. context.Messages], HostEffects = FormHostEffects.Project(context, true), ScriptButtons = prepared.Plan.Buttons(context), EventBindings = prepared.Plan.Events(context), SourceLayout = layout, FieldOptions = options, NativeEditors = layout.Fields.Where(SourceNativeFieldActions.ScalarEditor).Select(field => field.Name).ToArray(), NativeChoices = SourceRecordChoices.Fields(form, prepared.Plan.SourceTable) };
	return new InvoiceChildRecord(childToken, record, layout, request.RowId, version) { ParentValues = SourceDraftValues(lease.Plan.Form, parentContext) };
}
	private async Task RequireSourceDraftRowAsync(LegacyFormShowTable source, string id, PascalExecutionContext parent, SourceFormDraft draft, DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct)
	{
		var parentValues = parent.Values.ToDictionary(pair => pair.Key, pair => pair.Value);
		// Checks are tried in order (draft read, joined query, plain child row), and the first
		// that applies decides.
		if (source.ParentLink.DraftRead != null) { await _database.RequireDraftReadChildAsync(c, tx, info, source, parent, draft.RelationId, id, ct); return; }
		if (source.ParentLink.Query is { } query) { await _database.RequireJoinedChildAsync(c, tx, info, query, "0", id, ct, source.ParentLink.ParentTable, parentValues, null, draft.RelationId); return; }
		await RequireChildRowAsync(source, RowId(draft.RelationId), id, parentValues, c, tx, info, ct);
	}
/// <summary>
/// Public entry point passing false for the final flag.
/// </summary>
public Task<InvoiceChildResult> SaveSourceDraftChildAsync(string module, string key, string parentId, InvoiceChildSaveRequest request, CancellationToken ct) => SaveSourceDraftChildAsync(module, key, parentId, request, ct, false);
}
