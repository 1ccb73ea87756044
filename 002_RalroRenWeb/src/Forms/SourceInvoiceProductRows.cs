/*
 * Recognizes a legacy form's child list of invoice product rows, widens its read query so each row
 * also carries the product row id, and turns result records into validated list rows. Declaration
 * and List decide whether a source table is this list. IncludeDisplayFields rewrites the getfields
 * projection before reading. Row parses each record and Valid rechecks a row against an owner id.
 * Change maps menu actions to flag updates, and Invalid is the shared 409 error for rows that fail
 * these checks.
 */
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

internal static class SourceInvoiceProductRows
{
	internal const string PositionColumn = "fscolorid";
	internal const string InvoiceModule = "04_faktury";
	internal const string InvoiceVariant = "#if#id_dt#idsprzedazowa|0?idsprzedazowa|1?idzakupowa";

	internal static bool Declaration(string module, string name, string parent,
		IReadOnlyDictionary<string, string> query)
	{
		// && binds tighter than ||, so this means either a contact-data module under dk_firmy or
		// the invoice module under dk_faktury; any other module or parent pair returns false.
		if ((module is "02_dane_kontaktowe" or "02_dane_kontaktowe_apk_user"
			or "02_dane_kontaktowe_ogloszenia") && parent == "dk_firmy"
			|| module == InvoiceModule && parent == "dk_faktury")
		{
			return name == "dk_faktury_pr_sprzedaz"
				&& query.GetValueOrDefault("table") == "dk_faktury"
				&& query.GetValueOrDefault("fieldid") == "id"
				&& query.GetValueOrDefault("leftjoin", "").Trim()
					== "dk_faktury_pr#dk_faktury.id=dk_faktury_pr.id_dokumentu";
		}
		return false;
	}

	internal static bool List(string module, LegacyFormShowTable source)
	{
		// The relative script path is accepted from any module, but the bare "faktury_list.pas"
		// only from the invoice module; the parent query must also project dk_faktury_pr.id
		// (backticks ignored, any case) as the position column.
		return Declaration(module, source.Name, source.ParentLink?.ParentTable ?? "",
			source.QueryAttributes)
			&& (SourceChildMenuActions.Script(source)
				== "../04_faktury/faktury_list.pas"
				|| module == InvoiceModule
				&& SourceChildMenuActions.Script(source) == "faktury_list.pas")
			&& source.ParentLink?.Query?.Projections.Any(column => column.Alias
				== PositionColumn && column.Sql.Replace("`", "", StringComparison.Ordinal)
				.Equals("dk_faktury_pr.id", StringComparison.OrdinalIgnoreCase)) == true;
	}

	internal static IReadOnlyDictionary<string, string> IncludeDisplayFields(
		IReadOnlyDictionary<string, string> query,
		IReadOnlyList<LegacyFormShowTableColumn> columns)
	{
		List<string> fields = SourceReadTableQuery.SplitProjection(
			query.GetValueOrDefault("getfields", "")).ToList();
		// An existing "... as fscolorid" projection in any case is kept, and only otherwise is the
		// default one appended.
		if (!fields.Any(value => value.EndsWith(" as " + PositionColumn,
			StringComparison.OrdinalIgnoreCase)))
			fields.Add("dk_faktury_pr.id AS " + PositionColumn);
		foreach (LegacyFormShowTableColumn column in columns)
		{
			string sql = column.Attributes.GetValueOrDefault("sql");
			if (!string.IsNullOrEmpty(sql) && FormCatalog.ValidIdentifier(column.Name))
				fields.Add($"{sql} AS {column.Name}");
			else if (column.Name.StartsWith("dk_faktury_pr.", StringComparison.Ordinal)
				&& FormCatalog.ValidIdentifier(column.Name[14..]))
				fields.Add(column.Name);
		}
		// Returns a copy, so the caller's query is left unchanged; duplicate fields are dropped
		// ignoring case and the first spelling is kept.
		return new Dictionary<string, string>(query)
		{
			["getfields"] = string.Join(',', fields.Distinct(StringComparer.OrdinalIgnoreCase))
		};
	}

	internal static SourceListRow Row(string[] columns, IReadOnlyList<object?> values)
	{
		string Field(string name)
		{
			int index = Array.IndexOf(columns, name);
			if (index < 0) throw Invalid();
			return System.Convert.ToString(values[index],
				CultureInfo.InvariantCulture) ?? "";
		}
		string id = Field("id"), position = Field(PositionColumn);
		// An empty position, such as a null from the left join when an invoice has no product row,
		// is allowed; a non-empty one must be a valid physical id.
		if (!SourceListRow.ValidPhysical(id) || position.Length != 0
			&& !SourceListRow.ValidPhysical(position)) throw Invalid();
		return new(id, position);
	}

	internal static bool Valid(SourceListRow row, string owner) => row.PhysicalId == owner
		&& SourceListRow.ValidPhysical(row.PhysicalId)
		&& (row.NativeId == "" || SourceListRow.ValidPhysical(row.NativeId));

	internal static (string Field, int Value)? Change(
		NavigationContextAction action)
	{
		// Key matching is exact, while the handler is lowercased first; any other pair gives null.
		return (action.Key, action.Handler.ToLowerInvariant()) switch
		{
			("menu1/mn2", "mnustawznacznik") => ("znacznik", 1),
			("menu1/mn3", "mnusunznacznik") => ("znacznik", 0),
			("menu1/mn4", "mnzablokujdate") => ("zablokuj_date", 1),
			("menu1/mn5", "mnodblokujdate") => ("zablokuj_date", 0),
			_ => ((string Field, int Value)?)null
		};
	}

	internal static ApiException Invalid()
		=> new(409, "invoice_product_row_changed",
			"Nie można potwierdzić wybranej pozycji faktury. Odśwież listę.", null);
}
