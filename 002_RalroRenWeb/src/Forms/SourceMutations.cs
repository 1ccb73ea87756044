/*
 * Works out how rows of a legacy show-table open for editing, and how its supportimport
 * declaration becomes list defaults. SourceTableEdit.Read combines the tableedit, fieldid and
 * onedit/ondbl query attributes into a target table, form variant and identity field. It returns
 * null when the plain child form should be used. AllowsHandler and UsesListDefaults rely on the
 * same handler choice. SourceTableImport.Read parses the XML, and ListDefaults then checks each
 * field against a form. Rejections are ApiExceptions with status 422.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalroRen.Web.Forms
{
internal sealed record SourceTableEdit(string Table, string Variant,
	string Scope, string Field)
{
	/// <summary>
	/// Accepts an optional scope followed by a dot and a field, e.g. "orders.client_id" gives scope
	/// "orders" and field "client_id". A plain "id" gives an empty scope.
	/// </summary>
	static readonly System.Text.RegularExpressions.Regex Identity = new(
		@"\A(?:(?<scope>[A-Za-z_][A-Za-z0-9_]*)\.)?(?<field>[A-Za-z_][A-Za-z0-9_]*)\z",
		System.Text.RegularExpressions.RegexOptions.CultureInvariant,
		System.TimeSpan.FromMilliseconds(100));
	/// <summary>
	/// Handler syntax is #rel_edit: or #rel_dbl:, then identity;table, with an optional #variant or
	/// ;variant. The prefix is case-insensitive. For "#rel_edit:orders.client_id;clients#short",
	/// identity is "orders.client_id" and target is "clients#short".
	/// </summary>
	static readonly System.Text.RegularExpressions.Regex Relation = new(
		@"\A#rel_(?:edit|dbl):(?<identity>(?:[A-Za-z_][A-Za-z0-9_]*\.)?[A-Za-z_][A-Za-z0-9_]*);(?<target>[A-Za-z_][A-Za-z0-9_]*(?:#[A-Za-z_][A-Za-z0-9_]*)?)(?:;(?<variant>[A-Za-z_][A-Za-z0-9_]*))?;?\z",
		System.Text.RegularExpressions.RegexOptions.CultureInvariant |
			System.Text.RegularExpressions.RegexOptions.IgnoreCase,
		System.TimeSpan.FromMilliseconds(100));
	static string Handler(LegacyFormShowTable source, bool doubleClick)
	{
		var edit = source.QueryAttributes.GetValueOrDefault("onedit", "").Trim();
		var dbl = source.QueryAttributes.GetValueOrDefault("ondbl", "").Trim();
		// A double click falls back to onedit when ondbl is empty. A single click never uses
		// ondbl.
		return doubleClick && dbl.Length > 0 ? dbl : edit;
	}
	internal static SourceTableEdit Read(LegacyFormShowTable source,
		bool doubleClick = false, bool adding = false)
	{
		var selected = source.QueryAttributes
			.GetValueOrDefault("tableedit", "").Trim();
		var identity = source.QueryAttributes.GetValueOrDefault("fieldid",
			source.ParentLink?.ChildTable + ".id").Trim();
		// When adding, handlers are ignored, so only tableedit and fieldid decide the target.
		var handler = adding ? "" : Handler(source, doubleClick);
		// Without a handler, the variant starts from the list's own child variant. With a handler
		// it becomes "default" unless the handler names one.
		var variant = handler.Length == 0 ?
			LegacyChildActions.Variant(source, null) : "default";
		if (handler.Length > 0)
		{
			var match = Relation.Match(handler);
			if (!match.Success)
				throw Bad("Polecenie " + (doubleClick ? "ondbl" : "onedit") +
					" nie ma obsługi edycji powiązanego rekordu.");
			identity = match.Groups["identity"].Value;
			selected = match.Groups["target"].Value;
			variant = match.Groups["variant"].Success ?
				match.Groups["variant"].Value : "default";
			// A variant may come from ";variant" or "#variant", but not both.
			if (match.Groups["variant"].Success && selected.Contains('#'))
				throw Bad("Polecenie edycji powiązania wskazuje dwa warianty formularza.");
		}
		if (selected.Length == 0) return null;
		var target = selected.Split('#');
		// Here && binds tighter than ||, so the second name is only checked when exactly one '#'
		// is present.
		if (target.Length > 2 ||
			!FormCatalog.ValidIdentifier(target[0]) ||
			target.Length == 2 && !FormCatalog.ValidIdentifier(target[1]))
			throw Bad("tableedit wymaga nazwy tabeli i opcjonalnego #wariantu formularza.");
		selected = target[0];
		if (target.Length == 2) variant = target[1];
		var identityMatch = Identity.Match(identity);
		if (!identityMatch.Success)
			throw Bad("fieldid edycji wymaga nazwy pola lub kwalifikowanej nazwy tabela.pole.");
		var scope = identityMatch.Groups["scope"].Value;
		var field = identityMatch.Groups["field"].Value;
		// A target that only restates the default child edit (same table and variant, field id, no
		// other scope) returns null. The field name is compared case-insensitively, the scope
		// ordinally.
		if (handler.Length == 0 && selected == source.ParentLink?.ChildTable &&
			variant == LegacyChildActions.Variant(source, null) &&
			field.Equals("id", System.StringComparison.OrdinalIgnoreCase) &&
			(scope.Length == 0 || scope == selected)) return null;
		return new SourceTableEdit(selected, variant, scope, field);
	}
	internal static bool AllowsHandler(LegacyFormShowTable source,
		bool doubleClick)
	{
		var handler = Handler(source, doubleClick);
		if (handler.Length == 0) return true;
		// With a handler, the target table always comes from the handler and the null return at 61
		// needs an empty handler. So Read either gives a target here or throws, and the throw is
		// turned into false.
		try { return Read(source, doubleClick) is not null; }
		catch (Database.ApiException) { return false; }
	}
	internal static bool UsesListDefaults(LegacyFormShowTable source,
		bool doubleClick) => Handler(source, doubleClick).Length == 0;
	internal static bool ShopFile(string module, LegacyFormShowTable source,
		bool doubleClick)
	{
		// The module must be exactly one of the two names, and the parent link must join exactly
		// those two tables.
		var owner = module is "08_sklep" or "09_cms" &&
			source.ParentLink is { ParentTable: "dk_sklepy_grf", ChildTable: "dk_sklepy_fls" };
		var command = Handler(source, doubleClick);
		return owner && command is "#editor_dbl" or "#editor_edit";
	}
	internal static string Fingerprint(LegacyFormShowTable source)
	{
		// Keys are sorted ordinally so the text, and therefore the hash, does not depend on
		// dictionary order. A null Source contributes an empty segment.
		var text = source.SourceIdentity + "|" +
			source.Source?.ToString(System.Xml.Linq.SaveOptions.DisableFormatting) +
			"|" + string.Join(";", source.QueryAttributes.OrderBy(p => p.Key,
			System.StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
		return System.Convert.ToHexString(System.Security.Cryptography.SHA256
			.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
	}
	internal static Database.ApiException Bad(string message) => new(
		422, "child_edit_target_unsupported", message);
}
public sealed record RelatedEditTarget(string SourceRecordId,
	string TargetTable, string TargetRecordId, bool DoubleClick,
	string SourceFingerprint);
internal sealed record SourceTableImportField(string Name, string Type,
	string Editor, string Value, bool Key);
internal sealed record SourceTableImport(string Table, string OnDone,
	System.Collections.Generic.IReadOnlyList<SourceTableImportField> Fields,
	Diagnostics.XmlDefinitionDiagnostic XmlSource)
{
	internal static SourceTableImport Read(System.Xml.Linq.XElement owner,
		string module)
	{
		// Only the first direct supportimport child is read. Without one there is no import.
		var probe = owner.Element("supportimport");
		if (probe is null) return null;
		var fields = probe.Elements("field").Select(field =>
		{
			var name = Attr(field, "name").ToLowerInvariant();
			var type = Attr(field, "type").ToLowerInvariant();
			var editor = Attr(field, "mtype").ToLowerInvariant();
			// Editor falls back to the field type when mtype is absent. The one alias is spelled
			// out here; every other editor name goes through CanonicalManaged.
			if (editor.Length == 0) editor = type;
			editor = editor == "modyf_id_users" ? "modyf_idusers" :
				SourceScalarEditors.CanonicalManaged(editor);
			return new SourceTableImportField(
				name, type, editor,
				Attr(field, "value"),
				Attr(field, "key").Length > 0);
		}).ToArray();
		var table = Attr(probe, "table");
		return new SourceTableImport(table, Attr(probe, "ondone"), fields,
			Diagnostics.XmlDiagnosticContext.Describe(probe, module, null,
				null, null, table));
	}
	internal System.Collections.Generic.IReadOnlyDictionary<string, string>
		ListDefaults(XmlForm form)
	{
		if (!Table.Equals(form.Table,
			System.StringComparison.OrdinalIgnoreCase))
			throw Invalid("import_support_table",
				"Deklaracja supportimport wskazuje inną tabelę niż formularz: " + Table);
		var result = new System.Collections.Generic.Dictionary<string, string>(
			System.StringComparer.OrdinalIgnoreCase);
		foreach (var field in Fields)
		{
			// Names were lowercased in Read, so the "id" check is effectively case-insensitive.
			// TryAdd on the case-insensitive dictionary catches duplicates.
			if (!FormCatalog.ValidIdentifier(field.Name) || field.Name == "id" ||
				!result.TryAdd(field.Name, field.Value))
				throw Invalid("import_support_field",
					"Niepoprawna lub powtórzona kolumna supportimport: " + field.Name);
			if (field.Key)
				throw Invalid("import_support_key",
					"Import z kluczem aktualizacji wymaga dopasowania istniejącego rekordu po kolumnie " + field.Name + ".");
			var target = form.Fields.FirstOrDefault(f => f.Name.Equals(
				field.Name, System.StringComparison.OrdinalIgnoreCase));
			if (target is null || !target.Persist)
				throw Invalid("import_support_field",
					"Kolumna supportimport nie jest zapisywana przez formularz: " + field.Name);
			// Managed fields must carry no value and must match the form field's canonical editor.
			if (SourceScalarEditors.Managed(field.Editor) &&
				(field.Value.Length != 0 ||
				 SourceScalarEditors.CanonicalManaged(target.Editor) != field.Editor))
				throw Invalid("import_support_metadata",
					"Formularz nie może ustawić metadanych supportimport dla pola " + field.Name + ".");
			// Plain fields cannot target a managed form field or use record-dependent values such
			// as '@…', ':id:' or '%id%'.
			if (!SourceScalarEditors.Managed(field.Editor) &&
				(SourceScalarEditors.Managed(target.Editor) ||
				 field.Value.StartsWith('@') ||
				 field.Value.Contains(":id:", System.StringComparison.OrdinalIgnoreCase) ||
				 field.Value.Contains("%id%", System.StringComparison.OrdinalIgnoreCase)))
				throw Invalid("import_support_context",
					"Wartość supportimport wymaga kontekstu rekordu dla pola " + field.Name + ".");
		}
		return result;
	}
	internal Database.ApiException Invalid(string code, string message)
	{
		// The binding is disposed on return, so it covers only construction of the exception, not
		// the later throw.
		using var _ = Diagnostics.XmlDiagnosticContext.Bind(XmlSource);
		return new Database.ApiException(422, code, message);
	}
	static string Attr(System.Xml.Linq.XElement node, string name) =>
		((string)node.Attribute(name) ?? "").Trim();
}
}
