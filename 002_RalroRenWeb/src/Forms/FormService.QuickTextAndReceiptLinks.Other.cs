using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace RalroRen.Web.Forms;

/// <summary>
/// Another version's SaveQuickTextAsync (FormService.QuickTextAndReceiptLinks), moved here whole: its save runs through
/// draft sinks, run guards and result types that exist nowhere in this program. This version's
/// quick text save runs through QuickTextEdit (FormService.ProductAndInvoiceScopes, FormService.QuickTextAndReceiptLinks). Kept out of the
/// build.
/// </summary>
public sealed partial class FormService
{
	/// <summary>
	/// Saves one text field outside the full form save. The request carries the 64-hex-character
	/// version of the open form, and the write is refused with 409 when the stored version no
	/// longer matches.
	/// </summary>
	internal async Task<QuickTextResult> SaveQuickTextAsync(string module, string key,
		string? id, QuickTextRequest request, CancellationToken ct)
	{
		ValidateId(id, false);
		// Values are limited to 2,000,000 characters. A null Value passes here and is normalized
		// to an empty string below.
		if (request is null || !FormCatalog.ValidIdentifier(request.Field)
			|| request.Version is not { Length: 64 } version || !version.All(Uri.IsHexDigit)
			|| request.Value?.Length > 2_000_000)
			throw new ApiException(400, "quick_text_request", "Podaj pole i aktualną wersję otwartego formularza.");
		LicenseStatus? license = await RequireLicense(ct);
		if (license is null) throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
		var status = await database.GetStatusAsync(ct);
		FormSessionScope scope = FormSessionScope.From(status, module, key, id);
		using FormSessions.Lease lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
		_modalFlows.RequireIdle(lease.Id);
		XmlForm form = lease.Plan.Form;
		RequireProgramAccess(form, license);
		if (license.ReadOnly || IsReadOnlyForm(lease.Context)) throw ReadOnlyFormFailure();
		RequireOriginAction(form, lease.Context, "edit", license);
		RequireSaveButton(lease.Plan, lease.Context, false);
		FormField? field = form.Fields.SingleOrDefault(item => SourceFormDraft.Storage(item).Equals(request.Field, StringComparison.OrdinalIgnoreCase));
		// Only a plain persisted, visible, editable free-text field with no options, repeater or
		// binding qualifies, and only while both the field and the form are enabled.
		if (!DirectSaveEligible(lease, false) || !lease.Plan.Supported || field is null
			|| !field.SaveOnExit || !field.Visible || field.ReadOnly || !field.Persist
			|| field.Options.Count > 0 || field.Rules.Repeater || field.BindingId is not null
			|| SourceFieldRules.InputDisabled(lease.Context, field.Name)
			|| lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0")
			throw QuickTextUnavailable();
		// Hooks run on a clone, so a failed transaction leaves the lease context untouched. The
		// lease is committed only after the mutation succeeds.
		PascalExecutionContext context = FormSessions.Clone(lease.Context);
		Dictionary<string, string> supplied = new() { [field.Name] = request.Value! };
		ValidateRequest(form, supplied);
		ValidateNativePolicy(form, context, supplied);
		ValidateNativeInput(form, supplied);
		SourceControlEnabled.RequireField(context, field.Name);
		string value = SourceFieldRules.NormalizeValue(field, request.Value ?? "");
		QuickTextResult result = await database.MutateAsync(configuration,
			async (connection, transaction, info, ct) => {
				var view = await ReadRecord(connection, transaction, info.Database, scope.ResourceId, scope.RecordId ?? "", true, ct);
				// Without a dense id, an unchanged value is also treated as stale, because no
				// later check would notice a concurrent edit.
				if (view["" + scope.VersionField] != version || (!scope.HasDenseId && view[field.Name] == value))
					throw new ApiException(409, "stale_form", "Formularz albo tekst został zmieniony inaczej. Odśwież stronę bez tracenia pozostałych danych.");
				await ApplyStoredViewPolicyAsync(scope, lease.PolicyParameters, view, connection, transaction, info, ct);
				SourceFormDraft quickDraft = new(lease.Plan, view, null) {
					Id = scope.RecordId,
					Sink = connection,
					SinkTransaction = transaction
				};
				quickDraft.Clone(context);
				await quickDraft.AddInternalValidationAsync("$quick_text", "1", ct);
				await _modalFlows.ApplyPendingAsync(lease.Id, context, quickDraft, ct);
				await ConfirmCoupledQuantityAdjustmentAsync(connection, transaction, info, lease.Plan, scope, scope.RecordId ?? "", context, true, license, ct);
				VerifyDelphiForm46Effects(connection, transaction, info, scope, lease.Plan, context, null);
				// Validation errors abort the save only for dense-id scopes. Otherwise they stay
				// in the context.
				if (scope.HasDenseId && context.Errors.Count > 0) throw new ApiException(422, "source_validation", string.Join(Environment.NewLine, context.Errors));
				string objectName = await ResolveRecordObjectName(scope, info, connection, transaction, ct, false);
				CancellationToken quickToken = SourceRunGuard.Begin(context);
				Task<DataResult> save = context.RunForm<DataResult>(lease.Plan.Scripts, "dsaveafter",
					() => SaveFormAsync(scope, lease.Plan, objectName, view, null, context, connection, transaction,
						scope.HasDenseId ? SourceDataActionExecutor.Context(connection, transaction, configuration, nap, systemStatus, RalroRen.Web.Navigation.BuiltInModuleNames.IsStockUpdateOriginModule(scope.Module)) : null,
						license, null, Ct: ct, QuickApiToken: quickToken));
				// The overlay is refinished after the save task starts but before it is awaited,
				// so it runs alongside the source save.
				RefinishAppendOverlayAfterSource(lease.Plan, context, scope);
				DataResult saved = await SourceRunGuard.Await(save, ct);
				await context.RunForm(lease.Plan.Scripts, "fonsaveafter", ct);
				SourceSaveClose.ThrowIfRequested(context);
				await quickDraft.ProcessHtmlQueueAsync(ct);
				await Services.SourceGridSink.ProcessDirtyAsync(context, connection, transaction, info, ct);
				await SynchronizeUserAssistantSinkAsync(connection, transaction, info, context, ct);
				// For dense-id scopes the stored value is returned, since hooks may have rewritten
				// it. Otherwise the normalized input is echoed back.
				return new QuickTextResult(ResultVersion(saved),
					scope.HasDenseId ? saved.Record?[quickDraft.Storage(field)] ?? value : value);
			}, true, ct, IsolationLevel.ReadCommitted);
		lease.Commit(context, null, result.Version);
		return result;
	}
}
