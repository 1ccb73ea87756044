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

// Another version's OpenSourceDraftChildAsync moved whole from FormService.SourceDraftChildren.cs (its rollback body needs
// SourceFormDraft.FindSourceRelation, RequireSourceLookupsAsync, FormRuntime and HostSessionState, which exist
// nowhere here); FormService.SourceDraftChildren now opens the row through FormService.SourceDraftChildScopes's SourceDraftChildOpen. Kept out
// of the build.
public sealed partial class FormService
{
internal async Task<InvoiceChildRecord> OpenSourceDraftChildAsync(string module, string key, string parentId, InvoiceChildOpenRequest request, CancellationToken ct, IReadOnlyDictionary<string, string>? selectedProduct)
{
	// Draft children exist only under an unsaved parent ("0"); row ids are zero for a new row or
	// negative for an existing draft row.
	if (parentId != "0" || request.RowId > 0) throw SourceFormDraft.Failure("Podaj nowy formularz rodzica i logiczny numer pozycji szkicu.");
	var license = await RequireLicense(ct);
	var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, parentId);
	using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
	// The child work stops when the request, the lease's continuation or the service's
	// continuation is cancelled.
	using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, lease.SourceContinuationCancellation, _database.SourceContinuationCancellation);
	ct = lifetime.Token;
	ReceiveRelatedValues(lease, request.ParentValues);
	var draft = SourceDraft(lease);
	var source = SourceDraftDefinition(lease, draft, request.SourceIdentity, request.RowId == 0 ? "add" : "edit");
	var table = draft.Table(source);
	using var sourceTrace = XmlDiagnosticContext.Bind(source.Source, module, null, null, source.Caption, table.ChildTable);
	var selectedIndex = request.RowId == 0 ? -1 : SourceDraftRowIndex(table, request.RowId); if (request.RowId != 0 && selectedIndex < 0) throw new ApiException(409, "source_draft_row_changed", "Nie znaleziono pozycji w tym szkicu.");
	var variant = LegacyChildActions.Variant(source, null, false);
	// A variant keyed on a row field is resolved from the selected row's value, using the last
	// dotted segment as the field name; a new row resolves with no value.
	var selectedVariant = SourceFormVariant.Parse(variant); if (selectedVariant != null) variant = selectedVariant.Resolve(selectedIndex < 0 ? null : table.Rows[selectedIndex].GetValueOrDefault(selectedVariant.Field.Split('.').Last()), selectedIndex < 0);
	var form = SourcePlanner.Target(_catalog, source, module, variant, form => form.Fields.Any(field => field.Name.Equals(table.RelationField, StringComparison.OrdinalIgnoreCase)), table.ChildTable) ?? throw new ApiException(422, "child_form_ambiguous", "Nie znaleziono jednoznacznego formularza pozycji.");
	RequireProgramAccess(form, license);
	var parent = SourceContextRelation.Defaults(source.QueryAttributes.GetValueOrDefault("default", ""), RowId(draft.RelationId), lease.Context.Values.ToDictionary(pair => pair.Key, pair => pair.Value), false);
	// Only parent defaults whose names match fields of the child form are kept, compared without
	// regard to case.
	var values = parent.Where(pair => form.Fields.Any(field => field.Name.Equals(pair.Key, StringComparison.OrdinalIgnoreCase))).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
	// The relation field is always set to the draft relation id, overriding any default with the
	// same name.
	values[table.RelationField] = RowId(draft.RelationId);
	if (selectedProduct != null) foreach (var (name, value) in selectedProduct) if (value != null && form.Fields.Any(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) values[name] = value;
	var prepared = Prepare(form, values, null, RowId(draft.RelationId)); if (!prepared.Plan.Supported) throw new ApiException(422, "pascal_unsupported", string.Join(" ", prepared.Plan.Diagnostics.Take(5)));
	var parentContext = FormSessions.Clone(lease.Context, null, null, ct); var runs = new List<HookRun>(); var layout = prepared.Plan.Layout;
	var options = new Dictionary<string, LegacyFieldOptions>(StringComparer.OrdinalIgnoreCase);
	// Checks and the form runtime run inside a transaction that is rolled back, so opening a draft
	// row writes nothing to the database.
	var context = await _database.RollbackInvoiceDraftAsync(_configuration, async (c, tx, info, token) => {
		await RequireDraftSourceAsync(lease, draft, source, parentContext, c, tx, info, license, token);
		var current = draft.FindSourceRelation(source, parentContext.RecordId); if (current == null) throw new ApiException(409, "source_draft_relation_changed", "Nie odnaleziono aktualnej relacji szkicu.");
		await RequireSourceDraftRowAsync(source, RowId(request.RowId), parentContext, draft, c, tx, info, token);
		// The same source check is passed to the runtime so later database calls from scripts are
		// checked again.
		await RequireSourceLookupsAsync(prepared.Plan.SourceTable, prepared.Values, c, tx, info, token); return FormRuntime(lease.Plan.OwnerSource, prepared.Plan.Layout, options, (pc, ptx, pinfo, token) => RequireDraftSourceAsync(lease, draft, source, parentContext, pc, ptx, pinfo, license, token), token, HostSessionState.Create(parentContext), [source]);
	}, ct);
	context.Host = null; context.RecordId = RowId(request.RowId);
	// At most 128 child windows stay open after stale ones are purged; beyond that the caller must
	// close older windows.
	PurgeSourceDraftChildren(); if (_sourceDraftChildren.Count >= 128) throw new ApiException(429, "source_draft_child_limit", "Zamknij wcześniejsze okna pozycji.");
	var childToken = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
	var version = request.RowId == 0 ? null : SourceFormDraft.RowVersion(table, request.RowId);
	_sourceDraftChildren[childToken] = new SourceDraftChild(lease.Id, scope, source.SourceIdentity, prepared.Plan, FormSessions.Clone(context), request.RowId, version);
	// The parent context is committed only after the child is registered, so a failure earlier
	// leaves the parent lease unchanged.
	lease.Commit(parentContext);
	var record = new FormRecord(form, RowId(request.RowId), SourceDraftValues(form, context), version, true, [], [.. prepared.Plan.Scripts.SelectMany(script => script.Script.Analysis.AvailableHooks).Distinct(StringComparer.OrdinalIgnoreCase)]) { SessionId = childToken, NativeHost = true, LifecycleHooks = runs, Messages = [.. context.Messages], HostEffects = FormHostEffects.Project(context, true), ScriptButtons = prepared.Plan.Buttons(context), EventBindings = prepared.Plan.Events(context), SourceLayout = layout, FieldOptions = options, NativeEditors = layout.Fields.Where(SourceNativeFieldActions.ScalarEditor).Select(field => field.Name).ToArray(), NativeChoices = SourceRecordChoices.Fields(form, prepared.Plan.SourceTable) };
	return new InvoiceChildRecord(childToken, record, layout, request.RowId, version) { ParentValues = SourceDraftValues(lease.Plan.Form, parentContext) };
}
}
