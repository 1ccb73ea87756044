/*
 * Loads option lists for form fields within a session lease and supports field-picker flows.
 * LoadFieldOptionsAsync checks the scope, the source-view context and program access, then
 * compares the current form config with the leased plan and checks the record version. It rejects
 * edits to read-only or hidden fields, then builds choices for each requested option, turning 422
 * failures into per-field diagnostics. Helpers filter template fields, decode stored template
 * bytes, cache list configs per owner, copy picker values into the execution context and build a
 * picker result holding only changed, exposed values.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
	/// <summary>
	/// A field qualifies only if it is visible and persisted, its editor is not password, image or
	/// file, its name does not match SecretTemplateField, and required-field rules show it for the
	/// lease context.
	/// </summary>
	bool IsTemplateField(FormField field, LegacyFormLayout layout, FormSessions.Lease lease)
		=> field.Visible && field.Persist && field.Editor is not ("password" or "image" or "file")
			&& !SecretTemplateField.IsMatch(field.Name)
			&& FormRequiredFields.Visible(field.Name, layout, lease.Context);

	/// <summary>
	/// Status 1 means the stored bytes are UTF-8 Base64 text and are decoded to raw bytes; any
	/// other status returns the array unchanged.
	/// </summary>
	static byte[] TemplateBytes(int status, byte[] original)
	{
		try
		{
			return status == 1 ? Convert.FromBase64String(Encoding.UTF8.GetString(original)) : original;
		}
		catch (FormatException)
		{
			// Malformed Base64 is reported as a 422 API error instead of a FormatException.
			throw new ApiException(422, "document_template_file", "Niepoprawny zapis szablonu ODT w bazie.");
		}
	}

	static bool IsRequestedOption(string[] names, LegacyFieldOptionsDefinition option)
		=> names.Contains(option.Field, StringComparer.Ordinal);

	/// <summary>
	/// "id" counts as independent even when it appears among the dependencies.
	/// </summary>
	static bool IsIndependentField(HashSet<string> dependencies, string name)
		=> name == "id" || !dependencies.Contains(name);

	async Task<IReadOnlyDictionary<string, LegacyFieldOptions>> LoadFieldOptionsAsync(
		DbConnection connection,
		DbTransaction? tx,
		ConnectionInfo info,
		FormSessions.Lease lease,
		PascalExecutionContext context,
		LicenseStatus license,
		SessionFieldOptionsRequest request,
		LegacyFieldOptionsDefinition[] options,
		string module,
		string key,
		string id,
		FormSessionScope scope,
		CancellationToken token)
	{
		await _database.RequireFormScopeAsync(connection, tx, info, module, key, id, scope, token);
		await RequireSourceViewContextAsync(context, lease.Plan.Form, connection, tx, info, token, false);
		var config = _catalog.Get(module, key);
		RequireProgramAccess(config, license);
		XDocument form = _catalog.ReadFormConfig(config);
		// If the freshly read config deep-equals the leased source, the cached layout is reused;
		// otherwise the layout is reparsed and each option's fingerprint is rechecked below.
		bool unchanged = XNode.DeepEquals(form, lease.Plan.Source);
		LegacyFormLayout layout = unchanged ? lease.Plan.Layout : LegacyFormLayoutCatalog.Parse(form, module, config.Table, config.Variant);
		if (!unchanged)
			foreach (var option in options)
			{
				var current = LegacyFieldOptionsService.Parse(form, module, lease.Plan.Form.Table, lease.Plan.Form.Variant, option.Field);
				// A fingerprint mismatch means the option definition differs from the one the
				// session opened with, so the request fails with 409.
				if (current.SourceFingerprint != option.SourceFingerprint)
					throw new ApiException(409, "field_options_changed", "Definicja opcji zmieniła się. Otwórz formularz ponownie.");
			}
		// For any id other than "0", the stored record must still exist and its version must equal
		// the lease version.
		if (id != "0")
		{
			var latest = await ReadRecord(connection, tx, info.Database, lease.Plan.Form.Table, id, false, token, PhysicalKeyName(lease.Context));
			if (latest is null || Version(latest) != lease.Version) throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia. Otwórz go ponownie.");
		}
		var navigation = await _database.GetNavigationPermissionContextAsync(connection, tx, info, token, LegacyFormLayoutService.RequiredConditions(layout), config.Table, null);
		// Resolving with the current context values lets conditional visibility reflect the
		// in-progress form.
		var resolved = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(_catalog), _database, _licenses).Resolve(layout, license, navigation with { FieldValues = context.Values });
		// Only request values that differ from the lease context are checked, with null treated as
		// empty; Single throws if the key matches no field or several.
		foreach (var pair in request.Values.Where(pair => (pair.Value ?? "") != lease.Context.Values.GetValueOrDefault(pair.Key, "")))
			if (config.Fields.Single(field => field.Name == pair.Key).ReadOnly || resolved.Fields.Single(field => field.Name == pair.Key).Hidden)
				throw new ApiException(403, "field_options_context", "Zależne pole nie jest dostępne do zmiany w bieżącej definicji formularza.");
		var result = new Dictionary<string, LegacyFieldOptions>(StringComparer.Ordinal);
		foreach (var option in options)
		{
			// Taking two matches is enough to tell exactly one match apart from none or
			// duplicates.
			var fields = resolved.Fields.Where(field => field.Name == option.Field).Take(2).ToArray();
			// Unsupported options report their diagnostics joined by spaces. Supported ones fail
			// when the field is missing, duplicated or hidden, or when the host value
			// "field:<name>:Visible" is "false".
			string? error = !option.Supported
				? string.Join(" ", option.Diagnostics)
				: fields.Length != 1 || fields[0].Hidden || context.HostValues.GetValueOrDefault($"field:{option.Field}:Visible") == "false"
					? "Pole nie jest dostępne w bieżącym formularzu."
					: null;
			IReadOnlyList<LegacyFieldChoice> choices = Array.Empty<LegacyFieldChoice>();
			bool hasMore = false;
			if (error is null)
				try
				{
					// Source-list fields pass their current value, defaulting to "0", as the
					// selected key; other fields pass null.
					string[]? selected = SourceListLoader.IsField(fields[0]) ? [context.Values.GetValueOrDefault(option.Field, "0")] : null;
					var snapshot = await _database.MaterializeLegacyFieldOptionsAsync(connection, tx, info, option, request.Limit, token, false, context, selected, navigation, null);
					choices = snapshot.Options;
					hasMore = snapshot.HasMore;
				}
				catch (ApiException ex) when (ex.StatusCode == 422)
				{
					error = ex.Message;
				}
			IReadOnlyList<string> diagnostics = error is null ? Array.Empty<string>() : [error];
			// An option is marked available, and allows custom values, only when no error was
			// recorded.
			result[option.Field] = new LegacyFieldOptions(
				module,
				key,
				option.Field,
				option.Editor,
				error is null,
				error is null && option.AllowsCustomValue,
				hasMore,
				option.ValueSemantics,
				choices,
				option.Sources,
				diagnostics);
		}
		return result;
	}

	/// <summary>
	/// A table without an idname attribute matches the variant "default".
	/// </summary>
	static bool IsFormTable(XElement table, FormSessions.Lease lease)
		=> (string?)table.Attribute("name") == lease.Plan.Form.Table
			&& ((string?)table.Attribute("idname") ?? "default") == lease.Plan.Form.Variant;

	XDocument ReadListConfig(Dictionary<string, XDocument> listConfigs, string owner)
	{
		// Each owner's config is read once and then served from the dictionary for the rest of the
		// request.
		if (!listConfigs.TryGetValue(owner, out var config))
			listConfigs[owner] = config = _catalog.ReadConfig(owner);
		return config;
	}

	/// <summary>
	/// A request naming a button uses the button picker; otherwise the field picker runs, loading
	/// list configs lazily through the cache.
	/// </summary>
	SourceFieldPicker.Definition ReadPicker(FormFieldPickerRequest request, Dictionary<string, XDocument> listConfigs, XElement source, LegacyFormLayout view)
		=> request.Button is { } button
			? SourceFieldPicker.ReadButton(source, view, button)
			: SourceFieldPicker.Read(source, view, request.Field, owner => ReadListConfig(listConfigs, owner));

	static void ApplyPickerValues(FormFieldPickerRequest request, PascalExecutionContext context)
	{
		// Null request values are stored as empty strings.
		foreach (KeyValuePair<string, string> value in request.Values)
			context.Values[value.Key] = value.Value ?? "";
	}

	static FormEventResult PickerEventResult(
		FormSessions.Lease lease,
		PascalExecutionContext context,
		Dictionary<string, string> originalValues,
		List<HookRun> runs,
		string version)
		=> new(
			lease.Id,
			context.Values
				.Where(pair => SourcePrivateFields.Expose(lease.Plan.Form, pair.Key) && originalValues.GetValueOrDefault(pair.Key) != pair.Value)
				.ToDictionary(pair => pair.Key, pair => pair.Value),
			context.Messages.ToArray(),
			runs,
			lease.Plan.Buttons(context))
		{
			Version = version,
			HostEffects = FormHostEffects.Project(context, true)
		};

	/// <summary>
	/// True only when a selected id was supplied and the record id is not "0".
	/// </summary>
	static bool RefreshesSelection(FormFieldPickerRequest request, string id)
		=> request.SelectedId != null && id != "0";

	static void CommitStagedBuffers(SourceRuntimeBuffers? originalBuffers, SourceRuntimeBuffers? stagedBuffers)
	{
		// Does nothing unless both buffers exist.
		if (originalBuffers != null && stagedBuffers != null)
			originalBuffers.CommitFrom(stagedBuffers);
	}
}
