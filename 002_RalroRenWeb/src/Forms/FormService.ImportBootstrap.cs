/*
 * Part of FormService, the code supports an import wizard and a form field picker. It builds the
 * wizard's opening payload from the shared definitions, navigation, tableProtection and captions
 * fields. It hashes an invoice's child rows into one fingerprint and serves paged picker results.
 * Table "ln" is read through an XML grid layout, and every other table goes through a source-based
 * picker. It also reads one advance row and returns null whenever its amounts or text fail
 * validation.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.XPath;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
	public async Task<object> BootstrapAsync(
		DbConnection c,
		DbTransaction? tx,
		ConnectionInfo info,
		LicenseStatus? license,
		IReadOnlyList<TableInfo> tables,
		FormSessionScope scope,
		CancellationToken token
	)
	{
		// Permissions are fetched once, for the conditions of every definition together, so the
		// per-definition filter below needs no further database calls.
		var permissions = await navigation.GetNavigationPermissionContextAsync(
			c,
			tx,
			info,
			token,
			[.. definitions.SelectMany(d => d.Conditions).ToArray()]
		);
		// Without a license only unconditional definitions are shown. With one, a definition stays
		// when Rejection returns null, or when it rejects but does not set hidden.
		var visible = definitions.Where(d =>
			license == null
				? d.Conditions.Count == 0
				: NavigationConditions.Rejection(d.Conditions, license, permissions, out var hidden) == null || !hidden
		).ToArray();
		// Saved schemes are scoped to this connection and the session's user.
		var templates = await ImportSchemeStore().ReadAsync(ImportWizardSchemes.Scope(info, scope.UserId), token);
		// Stored schemes come first and legacy schemes are appended after them, with no
		// de-duplication between the two lists.
		var schemes = templates
			.Select(s => new ImportWizardScheme(s.Id, s.Name, s.Revision, s.Values))
			.Concat(await navigation.ReadLegacyImportSchemesAsync(c, tx, info, token))
			.ToArray();

		// When table protection is enabled, an exportable table also needs a license that
		// AllowsTable accepts. A table without a caption is labelled with its own name.
		return new
		{
			session = scope,
			imports = visible,
			schemes,
			export = tables
				.Where(t => SourceExportCatalog.TableVisible(t.Name, t.Kind)
					&& (tableProtection?.Enabled != true
						|| (license != null && tableProtection.AllowsTable(t.Name, license))))
				.Select(t => new SourceExportChoice(t.Name,
					captions.GetValueOrDefault(t.Name, t.Name)))
				.ToArray()
		};
	}

	/// <summary>
	/// Returns null when the invoice has no control fingerprint. Otherwise it returns the SHA-256
	/// of the three child queries plus that control value, as uppercase hex.
	/// </summary>
	public async Task<string?> InvoiceChildrenFingerprintAsync(
		DbConnection connection,
		DbTransaction? transaction,
		string invoiceId,
		CancellationToken ct
	)
	{
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

		async Task DigestAsync(string sql)
		{
			// A zero byte is written before each query's rows, so the boundary between sections is
			// part of the digest.
			hash.AppendData([0]);
			await using var c = DatabaseSession.Command(connection, transaction, sql);
			BusinessDb.AddWithValue(c.Parameters, "@id", invoiceId);
			await using var reader = await c.ExecuteReaderAsync(ct);
			while (await reader.ReadAsync(ct))
			{
				// Each row is hashed as a JSON array of its values, after ReadStoredValue
				// normalises them.
				hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(Enumerable.Range(0, reader.FieldCount)
						.Select(index => InvoiceChildService.ReadStoredValue(reader.GetValue(index)))
						.ToArray()));
			}
		}

		// Every query orders its rows, so identical data always produces the same byte stream and
		// therefore the same hash.
		foreach (var sql in new[]
		{
			$"SELECT a.autoid, {DatabaseSession.Quoted(tables.DivisionNumberColumn())}, a.idx_towar, a.ilosc, a.cena, a.wartosc, a.cena_brak_19, a.wartosc_netto_19, a.rabat, a.cena_brutto, a.vat_19, a.rabated_amount, a.data_last_update FROM {BusinessDb.Table(TableNames.InvoiceChildren)} a WHERE a.autoid=@id ORDER BY a.pozycja",
			$"SELECT a.autoid, a.typ, a.idx_nagl, a.idx, a.wartosc, a.kwota_dol FROM {BusinessDb.Table(TableNames.Advances)} a WHERE a.autoid=@id ORDER BY a.idx",
			$"SELECT a.autoid, a.idx, a.idx_partner, a.wartosc FROM {BusinessDb.Table(TableNames.InvoiceApportionments)} a WHERE a.autoid=@id ORDER BY a.idx"
		})
		{
			await DigestAsync(sql);
		}
		var control = await InvoicePackageIds.ControlFingerprintAsync(connection, transaction, invoiceId, ct);
		// The rows have already been hashed here, but a missing control value still makes the
		// whole result null.
		if (control == null) return null;
		hash.AppendData([0]);
		hash.AppendData(Encoding.UTF8.GetBytes(control));
		return Convert.ToHexString(hash.GetHashAndReset());
	}

	public async Task<FormFieldPickerResult> FieldPickerAsync(DbConnection connection, DbTransaction? transaction,
		ConnectionInfo info, CancellationToken token, string module, string key, string id,
		BranchFieldPickerRequest request, XmlForm form, LegacyFormLayout layout, LicenseStatus? license)
	{
		if (!Valid(module) || !Valid(key))
			return FormFieldPickerResult.ValidationFailure("Błędny egzemplarz okna.");
		// Only table "ln" uses the XML layout path below; any other table is delegated.
		if (form.Table != "ln")
			return await SourceBasedPickerAsync(connection, transaction, info, token, module, key, request, form, license);

		// The grid table is matched on name and on idname, and a missing idname counts as
		// "default".
		var table = layout.Document.XPathSelectElements("//table[tr/td/business/@type='grid']")
			.FirstOrDefault(element => (string?)element.Attribute("name") == form.Table
				&& ((string?)element.Attribute("idname") ?? "default") == form.Variant);
		if (table == null) return FormFieldPickerResult.NotFound("Brak układu kolumn wyszukiwania.");
		// Hidden cells are dropped before numbering and invalid fields after it, so an index
		// counts visible cells and can skip numbers. For example, with cells a, hidden b, c,
		// invalid d and e, the indexes are a=0, c=1 and e=3.
		var columns = table.XPathSelectElements(".//business[@type='grid']/td")
			.Where(cell => cell.Attribute("hidden") == null).Select(static (c, i) =>
				(field: (string)c.Attribute("field")!, index: i,
				 basic: string.Equals((string?)c.Attribute("in_basic_search"), "TAK", StringComparison.OrdinalIgnoreCase),
				 sortable: string.Equals((string?)c.Attribute("order"), "order", StringComparison.OrdinalIgnoreCase)))
			.Where(c => BranchFieldPickerBuilder.ValidField(c.field)).ToArray();
		// Uses the layout root's name when it is non-empty, and otherwise the table name.
		var title = (string)layout.Document.Root!.Attribute("name")! is { Length: > 0 } name
			? name : form.Table;
		BranchFieldPickerRead read;
		try
		{
			// The builder validates the request against the field list and calls back with a
			// reference resolver, which turns names such as @0 into the placeholders it binds.
			read = BranchFieldPickerBuilder.Build(request, columns.Select(c => c.field).ToArray(), rows =>
			{
				// Each visible field is cast to text, uppercased and matched by substring with
				// LIKE, and these matches are ORed, so one hit in any column selects the row.
				var clauses = columns.Select(c =>
					$"UPPER(CAST(a.`{c.field}` AS CHAR CHARACTER SET utf8mb3))" +
					$" LIKE CONCAT('%', {rows.Reference($"@{c.index}")}, '%')" +
					$" ESCAPE '{BranchFieldPickerBuilder.LikeEscape}'").ToArray();
				// The primary column is aliased through the "@f" reference, and the reader later
				// finds it by the name "f". Paging uses the builder's limit and offset parameters.
				return $"SELECT CAST(a.`{ColumnName(info, form.Table, form.PrimaryColumn)}` AS CHAR" +
					$" CHARACTER SET utf8mb3) AS {rows.Reference("@f")}, {string.Join(", ",
						columns.Select(c => $"CAST(a.`{c.field}` AS CHAR CHARACTER SET utf8mb3) AS {rows.Reference($"@{c.index}")}"))}" +
					$" FROM {BusinessDb.Table(form.Table)} a WHERE ({string.Join(" OR ", clauses)})" +
					$" ORDER BY UPPER(CAST(a.`{ColumnName(info, form.Table, form.PrimaryColumn)}` AS CHAR CHARACTER SET utf8mb3)) ASC" +
					$" LIMIT {rows.Reference("@__meteoryt_limit")} OFFSET {rows.Reference("@__meteoryt_offset")}";
			});
		}
		catch (BranchFieldPickerBuilder.ValidationException ex)
		{
			// Request validation errors become a validation-failure result instead of an
			// exception.
			return FormFieldPickerResult.ValidationFailure(ex.Message);
		}

		await using var command = DatabaseSession.Command(connection, transaction, read.Sql);
		foreach (var parameter in read.Parameters) command.Parameters.Add(BusinessDb.Param(parameter.Name, parameter.Value));
		await using var reader = await command.ExecuteReaderAsync(token);
		var codeOrdinal = reader.GetOrdinal("f");
		// A column with a negative Index has no SQL column and receives the builder's
		// ComputedText.
		var rows = read.Columns.Select(c => new { Id = c.Id,
			Index = (int?)(c.Index >= 0 ? reader.GetOrdinal(c.Name) : null) }).ToArray();
		CompanyAccountingSheet? companyCounterparty = null;
		var pickerValues = new List<(string Id, string[] Values)>();
		while (await reader.ReadAsync(token))
		{
			// The company counterparty is loaded at most once, on the first row, and not at all
			// when the query returns nothing.
			companyCounterparty ??= await InvoiceChildService.GetCompanyCounterpartyAsync(
				connection, transaction, info, token);
			var values = new Dictionary<string, string>();
			foreach (var column in rows)
				values[column.Id] = column.Index is { } index
					? InvoiceChildService.ReadStoredValue(reader.GetValue(index))
					: read.ComputedText;
			// Trailing spaces are trimmed from the code, and rows with a null code or an empty
			// final-field selection are skipped.
			var final = reader.IsDBNull(codeOrdinal)
				? null : reader.GetString(codeOrdinal).TrimEnd();
			if (final == null || InvoiceChildService.NonemptySelection(values[form.FinalField]) is not { } res)
				continue;
			var single = new Dictionary<string, object?>
			{
				[form.FinalField] = res,
				["__contractor_account"] = values.GetValueOrDefault("__contractor_account")
			};
			ApplyCompanyCounterparty(single, form.FinalField, companyCounterparty);
			if (form.CodesField is { } codesField
				&& SourceFieldPicker.NormalizeCodes(res) is { } codes)
				single[codesField] = codes;
			// Each picked row is sent as "key=value" strings, with the final field, the contractor
			// account and, where set, the normalised codes.
			pickerValues.Add((final, single.Select(entry =>
				$"{entry.Key}={entry.Value}").ToArray()));
		}

		// A first request is limited by RecordLimit and a continuation by PageSize, with one extra
		// when a column selection is sent. For example, RecordLimit 50 with a selection gives 51.
		var pickerPageSize = (request.ContinuationToken == null
			? request.RecordLimit : request.PageSize) +
			(request.ColumnSelection?.Count is > 0 ? 1 : 0);
		// The result counts as complete when fewer values than the page size were collected.
		var pickerComplete = pickerValues.Count < pickerPageSize;
		// A continuation token is stored only when there is at least one value, and it expires
		// after TokenTtl.
		var pickerToken = pickerValues.Count == 0 ? null :
			await WindowPlaceholderService.CreateAsync(connection, transaction, info,
				token, pickerValues.Select(v => v.Id).ToArray(),
				FormFieldPickerResult.TokenTtl);

		// The first column is captioned "Formatka" and the rest use their built column ids. The
		// first and last indexes are null for an empty page, and LastWindowNumber is set only when
		// the result is complete.
		return new FormFieldPickerResult(module, key, title, string.Join("\n", columns.Select(c => c.field)),
			columns.Select((c, i) => (c.field, form.Table == "ln" && i == 0 ? "Formatka"
				: rows[i].Id)).ToArray(),
			pickerValues.Select(v => v.Id).ToArray(), form.Variant,
			ContinuationToken: pickerToken,
			Complete: pickerComplete,
			ColumnSelection: new(read.Export == null ? [] : columns.Where(
				c => read.Export.Included.Contains(c.field))
				.Select(c => read.Columns.Single(r => r.Name == c.field).Id).ToArray(),
				request.ColumnSelection?.Count is > 0,
				columns.Where(c => c.sortable && read.Columns.Any(r => r.Name == c.field))
					.Select(c => read.Columns.Single(r => r.Name == c.field).Id).ToArray(),
				read.EffectiveSort == null ? null :
					read.Columns.Single(c => c.Name == read.EffectiveSort.Field).Id,
				[.. columns.Where(c => c.basic && read.Columns.Any(r => r.Name == c.field))
					.Select(c => read.Columns.Single(r => r.Name == c.field).Id !)],
				read.EffectiveBasicTerm?.Length is > 0 ? read.EffectiveBasicTerm : null,
				Array.ConvertAll(read.Columns, r => r.Id), read.Filters),
			read.Window!.Page, pickerValues.Select(v => v.Values).ToArray(),
			read.Window.NextToken, read.Window.PreviousToken,
			read.Window.PageSize, read.Window.WindowNumber,
			pickerValues.Count == 0 ? null : 0, pickerValues.Count == 0 ? null : pickerValues.Count - 1,
			read.Window.WindowKey, HasNextPage: !pickerComplete,
			LastWindowNumber: pickerComplete ? read.Window.WindowNumber : null);
	}

	private async Task<FormFieldPickerResult> SourceBasedPickerAsync(DbConnection connection, DbTransaction? transaction,
		ConnectionInfo info, CancellationToken token, string module, string key, BranchFieldPickerRequest request,
		XmlForm form, LicenseStatus? license)
	{
		// The form's own table must pass the protection check before any of its columns are read.
		var primaryKind = await InvoiceImportReferenceResolver.RequireTableAsync(connection, transaction, license,
			tableProtection!, [form.Table], token);
		var details = await InvoiceImportReferenceResolver.ReadColumnsAsync(connection, transaction,
			[form.Table], token);
		// Only source entries for this form's table that are period-filtered or indexed are used,
		// with the table name compared case-insensitively.
		var sourceFieldTables = Array.FindAll(form.SourceTables, item =>
			string.Equals(item.Table, form.Table, StringComparison.OrdinalIgnoreCase) &&
			(item.PeriodFilter || item.Indexed));
		var sourceFields = SourceFieldPicker.SelectedFields(details[form.Table].Select(c => c.Name),
			sourceFieldTables.Select(item => item.Column)).ToArray();
		// A picker reference is kept only when protection allows its table and column for the
		// license.
		var references = SourceFieldPicker.ValidReferences(details[form.Table].Select(c => c.Name),
			form.SourcePickerColumns,
			reference => tableProtection.AllowsTableColumn(reference.Table, reference.Author, license));
		var protectedTables = references.Select(reference => reference.Table)
			.Concat(sourceFieldTables.Select(item => item.ReferenceTable))
			.Distinct().ToArray();
		// Referenced tables are checked only when at least one exists, which skips a needless
		// call.
		if (protectedTables.Length > 0)
			await InvoiceImportReferenceResolver.RequireTableAsync(connection, transaction, license,
				tableProtection, protectedTables, token);
		var unavailableFields = sourceFieldTables.Select(item => item.ReferenceTable)
			.Distinct().Where(table => !WindowPlaceholderService.SourceAvailable(table)).ToArray();
		// Any referenced table that is not available stops the picker, and every such table is
		// named in the message.
		if (unavailableFields.Length > 0)
			throw new InvalidOperationException("Dokumenty vat i vat_podgl zawierają zduplikowane kolumny; zamień zasoby i spróbuj ponownie. (" +
				string.Join(", ", unavailableFields) + ")");
		var definition = new SourceFieldPicker.Definition(module, key, form.Table, form.Variant,
			form.FinalField, form.CodesField, sourceFields, references,
			form.FinalFields);
		// The first available referenced table names the resource in the generic error below.
		var sourceName = references.Select(r => r.Table)
			.Concat(sourceFieldTables.Select(item => item.ReferenceTable))
			.FirstOrDefault(WindowPlaceholderService.SourceAvailable);
		try
		{
			return await SourceFieldPicker.FindManyAsync(connection, transaction, info, token, definition,
				request, FormFieldPickerResult.TokenTtl);
		}
		catch (SourceFieldPicker.IdentifierException ex)
		{
			// Identifier errors are reported as a bad field definition when the table is
			// available, and as an unreadable resource when it is not.
			throw new InvalidOperationException(WindowPlaceholderService.SourceAvailable(ex.Table)
				? $"Tabela {ex.Table} ma nieprawidłową definicję pola {ex.Field}."
				: $"Nie można odczytać zasobu {ex.Table}.", ex);
		}
		catch (InvalidOperationException ex) when (WindowPlaceholderService.SourceAvailable(sourceName))
		{
			throw new InvalidOperationException($"Nie można odczytać zasobu {sourceName}.", ex);
		}
	}

	private async Task<(InvoiceAdvanceOrigin Origin, decimal Amount, decimal Used, IReadOnlyDictionary<string, string> Values, string Id)?>
		ReadAdvanceAsync(DbConnection c, DbTransaction? t, ConnectionInfo i, InvoiceAdvanceOrigin origin, int autoid, CancellationToken ct)
	{
		// Both branches alias their columns so that positions 0 and 1 always hold the amount and
		// the settled part.
		var columns = origin == InvoiceAdvanceOrigin.CostInvoice
			? "kwota AS wartosc, rozliczono"
			: "wartosc, kwota_dol AS rozliczono";
		await using var cmd = DatabaseSession.Command(c, t,
			$"SELECT {columns}, typ, idx, data_wystaw, partner, opis, zapis_ksiegowy, nr_dowodu FROM " +
			$"{BusinessDb.Table(InvoiceChildService.AdvanceTable(origin))} WHERE autoid=@id");
		RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(cmd.Parameters, "@id", autoid);
		await using var r = await cmd.ExecuteReaderAsync(ct);
		// A missing row yields null.
		if (!await r.ReadAsync(ct)) return null;
		bool Printable(object value)
		{
			var text = value.ToString() ?? "";
			// Text counts as printable only up to 500 characters and when GeneratorText accepts
			// it.
			return text.Length <= 500 && GeneratorText.Printable(text);
		}
		// Returns null when the amount, the settled part or the type is null or unparsable, when
		// the amount is not positive, or when the settled part is negative or above the amount.
		// For example, amount 100 with 120 settled gives null. Otherwise the values are keyed by
		// name, with the date key chosen by origin.
		return r.IsDBNull(0) || r.IsDBNull(1) || r.IsDBNull(2) ||
			ParseDecimal(r.GetValue(0).ToString()) is not { } amount || ParseDecimal(r.GetValue(1).ToString()) is not { } used
			|| amount <= 0 || used < 0 || used > amount || !Printable(r.GetValue(3)) ||
			!Printable(r.GetValue(4)) || !Printable(r.GetValue(5)) || !Printable(r.GetValue(6)) ||
			!Printable(r.GetValue(7))
				? null
				: (origin, amount, used, new Dictionary<string, string> {
					["typ"] = r.GetValue(2).ToString()!, ["idx"] = r.GetValue(3).ToString()!,
					[origin == InvoiceAdvanceOrigin.CostInvoice ? "a_data_zaplaty" : "a_data_wystawienia"] =
						BusinessArchive.FormatValue("date", null, r.GetValue(4)),
					["a_partner"] = r.GetValue(5).ToString()!, ["a_powod"] = r.GetValue(6).ToString()!,
					["a_nr_dowodu_zapl"] = r.GetValue(8).ToString()! }, i.Archive.FingerprintAutoId(autoid));
	}
}
