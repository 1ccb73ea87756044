/*
 * Runs purchase and invoice after-save hooks, saves one text field straight from an editor, and
 * checks or changes the links between invoices and receipts in dk_faktury. SaveQuickTextAsync
 * checks the request, lease, licence and field on a cloned context, then runs
 * QuickTextEdit.SaveAsync inside a database mutation. It commits the clone to the lease only after
 * that succeeds. Receipt checks throw LinkedReceiptInvoiceChanged failures flagged IsValidation,
 * and RequireUnchangedReceiptCorrectionBasisAsync catches and rethrows them.
 * ChangeReceiptLinkAsync first throws NativeFormSelection to ask for a receipt, then on a second
 * call with the reply writes, audits and verifies both rows.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
	// The daily physical stock command is the persistent source-form setting.
	// Disable it only while the line hook runs.
	internal static async Task RunPrivatePurchaseLineAfterSaveAsync(FormLifecyclePlan plan,
		PascalExecutionContext line, PascalExecutionContext parent, List<HookRun> runs)
	{
		// A missing option yields null, which is not "1", so the hook runs with the parent context
		// untouched.
		if (parent.Values.GetValueOrDefault(PurchaseStockOption) != "1")
		{
			await FormLifecyclePlan.RunAsync(plan.Scripts, "fonsaveafter", line, runs);
			return;
		}
		// The parent option reads "0" only while the line hook runs. The finally block restores
		// "1" even when the hook throws, so a failing line never leaves the parent with the option
		// switched off.
		parent.Values[PurchaseStockOption] = "0";
		try { await FormLifecyclePlan.RunAsync(plan.Scripts, "fonsaveafter", line, runs); }
		finally { parent.Values[PurchaseStockOption] = "1"; }
	}

	private static async Task CompletePurchaseDraftStockAsync(FormLifecyclePlan plan,
		PascalExecutionContext after, SourceFormDraft draft, DbConnection connection,
		DbTransaction transaction, ConnectionInfo info, List<HookRun> runs,
		CancellationToken ct)
	{
		// SingleOrDefault throws if two draft tables name dk_faktury_pr. When none does, the empty
		// list makes the callee return at once.
		await CompletePurchaseStockRowsAsync(plan, after,
			draft.Tables.SingleOrDefault(table => table.ChildTable == "dk_faktury_pr")?.NativeIds ?? [], connection,
			transaction, info, runs, ct);
	}

	// Source fDodajNazweProduktudoIndeksu receives the COMMA string. Its
	// in-string selection query is therefore the original dk_faktury_pr query,
	// with all daily-stock rows of this invoice (types 0 and 9).
	private static async Task CompletePurchaseStockRowsAsync(FormLifecyclePlan plan,
		PascalExecutionContext after, IReadOnlyList<long> ids, DbConnection connection,
		DbTransaction transaction, ConnectionInfo info, List<HookRun> runs,
		CancellationToken ct)
	{
		// An empty id list would also give an invalid "IN ()" clause, so it returns before
		// building the query.
		if (ids.Count == 0) return;
		List<string> rows = [];
		// The ids are longs formatted with the invariant culture, so the inlined IN list holds
		// only numbers. Only rows of this invoice with typ NULL, 0 or 9 are kept, in id order. For
		// example, ids [12, 7, 30] where row 30 has typ 1 give rows "7", "12".
		await using (DbCommand load = DatabaseSession.Command(connection, transaction,
			"SELECT id FROM " + DatabaseSession.Identifier(info.Database)
			+ ".`dk_faktury_pr` WHERE id_dokumentu=@invoice AND IFNULL(typ,0) IN (0,9) AND id IN ("
			+ string.Join(',', ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ") ORDER BY id"))
		{
			BusinessDb.AddWithValue(load.Parameters, "@invoice", after.RecordId);
			await using var reader = await load.ExecuteReaderAsync(ct);
			while (await reader.ReadAsync(ct)) rows.Add(reader.GetInt64(0).ToString(CultureInfo.InvariantCulture));
		}
		// No qualifying row means the stock hook is not run at all.
		if (rows.Count == 0) return;
		// The script is found by file name alone, ignoring case and directory, and is narrowed to
		// the single hook.
		var invoice = plan.Scripts.FirstOrDefault(script => Path.GetFileName(script.Name)
			.Equals("dk_faktury.pas", StringComparison.OrdinalIgnoreCase))?.Script
			.ForHooks("fDodajNazweProduktudoIndeksu");
		// The hook must come from unit functions_magazyny and take exactly two arguments, matching
		// the two values passed below. Otherwise the save fails with 422 instead of calling a
		// different function.
		if (invoice is null || !invoice.HookSignatures.TryGetValue("fDodajNazweProduktudoIndeksu", out var signature)
			|| !signature.UnitName.Equals("functions_magazyny", StringComparison.OrdinalIgnoreCase)
			|| signature.ArgumentCount != 2)
			throw new ApiException(422, "purchase_stock_source", "Nie znaleziono źródłowej funkcji powiązania pozycji zakupu z indeksem magazynowym.");
		// The narrowed script runs under the unit's file name with the comma-joined ids and the
		// table name as its arguments, for example "7,12" and "dk_faktury_pr".
		await FormLifecyclePlan.RunAsync(
			[new FormPreparedScript("functions_magazyny.pas", invoice)], "fDodajNazweProduktudoIndeksu",
			after, runs, [string.Join(',', rows), "dk_faktury_pr"]);
	}

	internal async Task<QuickTextResult> SaveQuickTextAsync(string module, string key,
		string? id, QuickTextRequest request, CancellationToken ct)
	{
		ValidateId(id, false);
		// A null Value passes this check, because null?.Length compared with 2,000,000 is false.
		// The version must be exactly 64 hex characters.
		if (request is null || !FormCatalog.ValidIdentifier(request.Field)
			|| request.Version is not { Length: 64 } version || !version.All(Uri.IsHexDigit)
			|| request.Value?.Length > 2_000_000)
			throw new ApiException(400, "quick_text_request", "Podaj pole i aktualną wersję otwartego formularza.");
		LicenseStatus? license = await RequireLicense(ct);
		// A null licence result is turned into 403 before any session is touched.
		if (license is null) throw new ApiException(403, "license_required", "Nie można potwierdzić licencji.");
		var status = await database.GetStatusAsync(ct);
		QuickTextEdit edit = new() { service = this, request = request, module = module, key = key, id = id, license = license };
		// The scope ties the lease to this module, key and record. The using declaration releases
		// the lease when the method exits, whether or not the save succeeded.
		edit.scope = FormSessionScope.From(status, module, key, id);
		using FormSessions.Lease lease = edit.lease = await _sessions.AcquireAsync(request.SessionId, edit.scope, ct);
		_modalFlows.RequireIdle(lease.Id);
		edit.plan = lease.Plan;
		XmlForm form = edit.form = lease.Plan.Form;
		// The checks run in this order: program access, then a read-only licence or form, then the
		// edit origin action, then the save button. The first one that fails decides the error.
		RequireProgramAccess(form, license);
		if (license.ReadOnly || IsReadOnlyForm(lease.Context)) throw ReadOnlyFormFailure();
		RequireOriginAction(form, lease.Context, "edit", license);
		RequireSaveButton(lease.Plan, lease.Context, false);
		// SingleOrDefault throws if more than one field matches the request.
		FormField? field = edit.field = form.Fields.SingleOrDefault(edit.IsRequestedField);
		// Every reason a field cannot be saved alone gives the same 422. These include options,
		// repeaters, bindings, disabled input and a form whose host Enabled value is "false" or
		// "0".
		if (!DirectSaveEligible(lease, false) || !lease.Plan.Supported || field is null
			|| !field.SaveOnExit || !field.Visible || field.ReadOnly || !field.Persist
			|| field.Options.Count > 0 || field.Rules.Repeater || field.BindingId is not null
			|| SourceFieldRules.InputDisabled(lease.Context, field.Name)
			|| lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0")
			throw QuickTextUnavailable();
		// The write works on a clone, so a failed transaction leaves the lease context untouched.
		// The lease is committed only after the mutation succeeds.
		PascalExecutionContext context = edit.context = FormSessions.Clone(lease.Context);
		// The validators see only this one field, so rules for other fields are not re-run for a
		// quick-text save.
		Dictionary<string, string> supplied = new() { [field.Name] = request.Value! };
		ValidateRequest(form, supplied);
		ValidateNativePolicy(form, context, supplied);
		ValidateNativeInput(form, supplied);
		SourceControlEnabled.RequireField(context, field.Name);
		// The normalized value is what SaveAsync writes and compares. IsFieldColumn becomes the
		// predicate SaveAsync uses to pick the table column.
		edit.value = SourceFieldRules.NormalizeValue(field, request.Value ?? "");
		edit.columnMatch = edit.IsFieldColumn;
		// The whole read-check-write sequence of SaveAsync runs inside one read-committed
		// transaction.
		QuickTextResult result = await database.MutateAsync(configuration, edit.SaveAsync, true, ct, IsolationLevel.ReadCommitted);
		// If MutateAsync throws, this line is not reached and the lease keeps its earlier context
		// and version.
		lease.Commit(context, null, result.Version);
		return result;
	}

	private sealed partial class QuickTextEdit
	{
		/// <summary>
		/// Writes the one field under a row lock: the stored row must still carry the version the
		/// browser and the session opened, and the column must be a plain text or blob column.
		/// </summary>
		internal async Task<QuickTextResult> SaveAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken token)
		{
			RequireUnchangedSource();
			await service._database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
			await RequireTransactionalTable(c, tx!, info.Database, form.Table, token);
			// The same column list serves both the column match and the physical key lookup.
			var columns = await Columns(c, tx!, info.Database, form.Table, token);
			var primaryKey = FormPhysicalKey(form, columns, id).Name;
			// Only existing, non-key columns of a text or blob type can be saved this way.
			if (columns.SingleOrDefault(columnMatch) is not { } column
				|| primaryKey.Equals(field.Name, StringComparison.OrdinalIgnoreCase)
				|| !(SourceBinaryFields.Blob(column.Type) || column.Type is "text" or "mediumtext" or "longtext" or "varchar" or "tinytext"))
				throw QuickTextUnavailable();
			var current = await ReadRecord(c, tx!, info.Database, form.Table, id!, true, token, primaryKey);
			// The stored version must equal both the browser's version and the lease's version. If
			// either differs, the save ends with 409, so a change made elsewhere since opening is
			// never overwritten.
			var baseline = Version(current);
			if (baseline != request.Version || baseline != lease.Version)
				throw new ApiException(409, "stale_form", "Formularz albo tekst został zmieniony inaczej. Odśwież stronę bez tracenia pozostałych danych.");
			// The new value goes into the clone before the uniqueness check, so RequireUniqueAsync
			// tests the value about to be written against this field's column type.
			context.Values[field.Name] = value;
			await SourceFieldRules.RequireUniqueAsync(form, context, c, tx, info.Database,
				new HashSet<string>(StringComparer.OrdinalIgnoreCase) { field.Name }, token,
				new Dictionary<string, string> { [field.Name] = column.Type }, primaryKey);
			// A value equal to the stored one returns the current version without a write.
			var stored = SourceBinaryFields.WireValue(field, column.Type, current[field.Name]);
			// A NULL stored value counts as "", so saving "" over NULL returns the baseline
			// version without an UPDATE or an audit entry.
			if (value == (stored ?? "")) return new(value, baseline);
			// Storage converts the wire value to the column's storage form and is also given the
			// current stored value.
			var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
			{
				[field.Name] = SourceBinaryFields.Storage(field, column.Type, value, current[field.Name], true)
			};
			// Managed columns added here join the field in the same UPDATE, so one audited write
			// covers both.
			AddManagedValues(values, form, columns, context.Values!, scope, false);
			// The audit is captured before the UPDATE and recorded after it, pairing the two
			// states of the row.
			var audit = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, token);
			// Parameter names follow key order. For the field opis plus one managed column this
			// gives "`opis`=@v0,`x`=@v1", and the loop below numbers values in the same dictionary
			// order.
			var sets = values.Keys.Select((name, index) => DatabaseSession.Identifier(name) + "=@v" + index.ToString(CultureInfo.InvariantCulture));
			await using (var save = DatabaseSession.Command(c, tx,
				$"UPDATE {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(form.Table)} SET {string.Join(',', sets)} WHERE {DatabaseSession.Identifier(primaryKey)}=@id"))
			{
				var n = 0;
				foreach (var parameter in values.Values) BusinessDb.AddWithValue(save.Parameters, "@v" + n++.ToString(CultureInfo.InvariantCulture), parameter);
				BusinessDb.AddWithValue(save.Parameters, "@id", id);
				await save.ExecuteNonQueryAsync(token);
			}
			// The row is read again so the result carries what the database stored.
			var saved = await ReadRecord(c, tx!, info.Database, form.Table, id!, false, token, primaryKey);
			// The entry is recorded under the administration user and the scope's branch.
			await LegacyRecordAudit.RecordAsync(c, tx, info.Database, audit, service._database.AdministrationUser, scope.BranchId, form.Table, id!, form.Variant, false, true, token);
			var text = SourceBinaryFields.WireValue(field, column.Type, saved[field.Name]) ?? "";
			// The clone receives the stored text, so the lease commit holds what the database
			// kept, not the request value.
			context.Values[field.Name] = text;
			return new(text, Version(saved));
		}
	}

	private static ApiException QuickTextUnavailable()
		=> new(422, "quick_text_unavailable", "To pole nie udostępnia zapisu po opuszczeniu edytora.");

	/// <summary>
	/// Each identity field must match between the stored and proposed invoice. For the listed
	/// flag-like fields an empty value counts as "0", so "" equals "0" but not "1". The currency
	/// rate is compared as a parsed number whenever either side is set, and it fails if either side
	/// does not parse.
	/// </summary>
	private static void RequireLinkedReceiptInvoiceFields(Func<string, string> stored, Func<string, string> proposed)
	{
		foreach (string name in LinkedInvoiceIdentity)
		{
			string left = stored(name), right = proposed(name);
			if (name is "id_korektyref" or "id_faktury_zal" or "proforma" or "koncowa" or PurchaseStockOption or "typ_obliczen_sprzedaz")
			{ if (string.IsNullOrEmpty(left)) left = "0"; if (string.IsNullOrEmpty(right)) right = "0"; }
			if (left != right) throw LinkedReceiptInvoiceChanged("Pole " + name);
		}
		string leftRate = stored("waluta_kurs"), rightRate = proposed("waluta_kurs");
		if (!string.IsNullOrEmpty(leftRate) || !string.IsNullOrEmpty(rightRate))
		{
			if (!InvoiceDocumentPolicy.TryRate(leftRate, out var left) || !InvoiceDocumentPolicy.TryRate(rightRate, out var right)
				|| left != right)
				throw LinkedReceiptInvoiceChanged("Kurs waluty");
		}
	}

	/// <summary>
	/// The invoice must not be a return or have a non-zero row_status. Its id_paragon_fkt key must
	/// exist, since the indexer throws otherwise. The receipt must be id_dl 4, id_dt 0, in the same
	/// branch, with row_status empty, 0 or 1 and paragon_zwrot "1". Its own back-link may only be
	/// empty, "0" or this invoice.
	/// </summary>
	private static async Task<Dictionary<string, string>> RequireLinkedReceiptAsync(string invoiceId,
		IReadOnlyDictionary<string, string> invoice, DbConnection c, DbTransaction tx,
		ConnectionInfo info, CancellationToken ct)
	{
		if (invoice.GetValueOrDefault("paragon_zwrot") is not (null or "" or "0"))
			throw LinkedReceiptInvoiceChanged("Pole paragon_zwrot wyłącza fakturę z rejestru sprzedaży");
		if (invoice.GetValueOrDefault("row_status") is not (null or "" or "0"))
			throw LinkedReceiptInvoiceChanged("Status dokumentu wyłącza fakturę z rejestru sprzedaży");
		string receiptId = invoice["id_paragon_fkt"];
		Dictionary<string, string> receipt;
		// Only a missing record becomes a link failure; any other load error propagates as thrown.
		try { receipt = await ReadRecord(c, tx, info.Database, "dk_faktury", receiptId, true, ct); }
		catch (ApiException loadFailure) when (loadFailure.Code == "record_not_found")
		{ throw LinkedReceiptInvoiceChanged("Brakuje powiązanego paragonu"); }
		if (receipt.GetValueOrDefault("id_dl") != "4" || receipt.GetValueOrDefault("id_dt") != "0"
			|| receipt.GetValueOrDefault("id_oddzial") != invoice.GetValueOrDefault("id_oddzial")
			|| receipt.GetValueOrDefault("row_status") is not (null or "" or "0" or "1")
			|| receipt.GetValueOrDefault("paragon_zwrot") != "1"
			|| (receipt.GetValueOrDefault("id_paragon_fkt") is { Length: > 0 } receiptBackLink
				&& receiptBackLink != "0" && receiptBackLink != invoiceId))
			throw LinkedReceiptInvoiceChanged("Powiązany paragon ma inny stan lub oddział albo nadal jest liczony w sprzedaży");
		return receipt;
	}

	/// <summary>
	/// Scripts run in plan order. dk_faktury.pas runs only its fonsaveaftercommit hook and every
	/// other script runs fonsaveafter. The loop stops after the first script that requests
	/// save-and-close.
	/// </summary>
	private static async Task RunInvoiceHeaderAfterSaveAsync(FormLifecyclePlan plan,
		PascalExecutionContext context, List<HookRun> runs)
	{
		foreach (var script in plan.Scripts)
		{
			if (Path.GetFileName(script.Name).Equals("dk_faktury.pas", StringComparison.OrdinalIgnoreCase))
				await FormLifecyclePlan.RunAsync([new FormPreparedScript(script.Name, script.Script.ForHooks("fonsaveaftercommit"))],
					"fonsaveaftercommit", context, runs);
			else await FormLifecyclePlan.RunAsync([script], "fonsaveafter", context, runs);
			if (SourceSaveClose.Requested(context)) break;
		}
	}

	/// <summary>
	/// IsValidation is what lets RequireUnchangedReceiptCorrectionBasisAsync recognise these
	/// failures and replace them.
	/// </summary>
	private static ApiException LinkedReceiptInvoiceChanged(string detail)
		=> new(422, "receipt_invoice_changed",
			"Faktura do paragonu musi zachować powiązanie, rozliczenie, pozycje oraz istniejące dokumenty magazynowe i kasowe. " + detail + ".")
		{ IsValidation = true };

	/// <summary>
	/// Null means the document is not a receipt correction. That holds unless it is an ordinary
	/// sale of type "9" with a non-zero total_us, an empty grupa and an id_korektyref. Once it
	/// qualifies, a link to an advance invoice or a set contractor is rejected instead of ignored.
	/// </summary>
	private static async Task<ReceiptCorrectionBasis?> PrepareReceiptCorrectionSaveAsync(
		string correctionId, IReadOnlyDictionary<string, string> correction, DbConnection c,
		DbTransaction tx, ConnectionInfo info, CancellationToken ct)
	{
		if (!OrdinarySale(correction, "9")
			|| !InvoiceDocumentPolicy.TryRate(correction.GetValueOrDefault("total_us"), out var sign)
			|| sign == 0
			|| !Empty(correction.GetValueOrDefault("grupa"))
			|| Empty(correction.GetValueOrDefault("id_korektyref")))
			return null;
		if (!Empty(correction.GetValueOrDefault("id_faktury_zal")))
			throw new ApiException(422, "receipt_invoice_correction_invalid",
				"Firma kontrolna Delphi wycofuje fakturę zaliczkową zamiast wystawiać zwykłą korektę do paragonu.")
			{ IsValidation = true };
		if (!Empty(correction.GetValueOrDefault("id_kontrahenta")))
			throw new ApiException(422, "receipt_invoice_correction_header",
				"Faktura korygująca paragon musi posiadać pusty typ 9, brak kontrahenta i dokładnie powiązany paragon źródłowy.")
			{ IsValidation = true };
		// The id_korektyref key is known to exist here, since the emptiness check above needed a
		// non-empty value.
		return await ReadReceiptCorrectionBasisAsync(correction["id_korektyref"],
				await ReadRecord(c, tx, info.Database, "dk_faktury", correction["id_korektyref"], true, ct),
				correctionId, c, tx, info, ct);
	}

	/// <summary>
	/// The duplicate check runs unless the caller turns it off. The basis pairs the invoice id, the
	/// invoice row and its linked receipt.
	/// </summary>
	private static async Task<ReceiptCorrectionBasis> ReadReceiptCorrectionBasisAsync(
		string basisId, IReadOnlyDictionary<string, string> invoice, string correctionId,
		DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct,
		bool checkDuplicate = true)
	{
		if (checkDuplicate)
			await RequireNoOtherReceiptCorrectionAsync(basisId, correctionId, c, tx, info, ct);
		return new ReceiptCorrectionBasis(basisId, invoice, await RequireLinkedReceiptAsync(basisId, invoice, c, tx, info, ct));
	}

	private static async Task RequireNoOtherReceiptCorrectionAsync(string basisId, string correctionId,
		DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct)
	{
		// The correction's own id is passed along with the basis id, so the check can tell this
		// correction apart from others.
		if (await HasFinalCorrectionAsync(basisId, correctionId, c, tx, info, ct))
			throw new ApiException(422, "receipt_invoice_correction_exists",
				"Faktura do paragonu ma już aktywną korektę. Kolejna korekta od tej samej kwoty mogłaby ponownie rozliczyć tę sprzedaż.")
			{ IsValidation = true };
	}

	/// <summary>
	/// The invoice is read again and compared with the basis snapshot, then its receipt is checked
	/// again. Any validation failure from either step becomes receipt_invoice_correction_exists,
	/// while other exceptions pass through unchanged.
	/// </summary>
	private static async Task RequireUnchangedReceiptCorrectionBasisAsync(ReceiptCorrectionBasis basis,
		DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct)
	{
		Dictionary<string, string> current;
		try
		{
			current = await ReadRecord(c, tx, info.Database, "dk_faktury", basis.Id, true, ct);
		}
		catch (ApiException loadFailure) when (loadFailure.Code == "record_not_found")
		{
			throw LinkedReceiptInvoiceChanged("Nie znaleziono ujawnionej faktury do paragonu");
		}
		try
		{
			RequireLinkedReceiptInvoiceFields(basis.Invoice.GetValueOrDefault, current.GetValueOrDefault);
			// The id comes from the freshly read row, and "" stands in when it is absent.
			await RequireLinkedReceiptAsync(current.GetValueOrDefault("id") ?? "", current, c, tx, info, ct);
		}
		catch (ApiException failure) when (failure.IsValidation)
		{
			throw new ApiException(422, "receipt_invoice_correction_exists",
				"Stan powiązanego paragonu lub preliczonej faktury zmienił się przed wystawieniem korekty. Kolejna korekta od tej samej kwoty może powtórzyć rozliczenie sprzedaży.")
			{ IsValidation = true };
		}
	}

	private static async Task RequireReceiptWithoutInvoiceForReturnAsync(string id,
		IReadOnlyDictionary<string, string> receipt, DbConnection connection,
		DbTransaction transaction, ConnectionInfo info, CancellationToken ct)
	{
		// Null, "", "0" and a link to this same id all pass. Any other value means the receipt
		// belongs to an invoice.
		if (receipt.GetValueOrDefault("id_paragon_fkt") is not ("" or "0") and { } associated
			&& associated != id)
			throw new ApiException(422, "receipt_return_invoice_link",
				"Paragon jest powiązany z fakturą. Rozlicz zwrot na powiązanej fakturze.")
			{ IsValidation = true };
		string table = DatabaseSession.Identifier(info.Database) + ".`dk_faktury`";
		// FOR UPDATE locks any active non-receipt sale invoice that points at this receipt, and
		// finding one fails the return the same way as a direct link.
		await using var duplicate = DatabaseSession.Command(connection, transaction,
			$"SELECT id FROM {table} WHERE id_paragon_fkt=@receipt AND id_dt=0 AND id_dl<>4\n"
			+ "    AND COALESCE(row_status,0)>=0 LIMIT 1 FOR UPDATE");
		BusinessDb.AddWithValue(duplicate.Parameters, "@receipt", id);
		if (await duplicate.ExecuteScalarAsync(ct) is not null)
			throw new ApiException(422, "receipt_return_invoice_link",
				"Paragon jest powiązany z fakturą. Rozlicz zwrot na powiązanej fakturze.")
			{ IsValidation = true };
	}

	private static ApiException ReceiptInvoiceUnavailable()
		=> new(422, "receipt_invoice_scope",
			"Faktura wymaga zapisanego krajowego paragonu w PLN bez zwrotu, z pozycjami i zgodnymi powiązaniami magazynu oraz kasy.")
		{ IsValidation = true };

	/// <summary>
	/// Linking takes two calls. Without a reply, the method checks access and throws
	/// NativeFormSelection. With a reply, an answer of "0" means nothing was chosen and returns
	/// false. Unlinking returns false when no link is stored. True means both rows were written.
	/// </summary>
	private async Task<bool> ChangeReceiptLinkAsync(FormSessions.Lease lease,
		IReadOnlyDictionary<string, string> invoice, bool link, NativeSelectionSessions.Reply? reply,
		DbConnection connection, DbTransaction transaction, ConnectionInfo info,
		LicenseStatus license, CancellationToken ct)
	{
		FormSessionScope scope = lease.Scope;
		string? id = scope.RecordId;
		// A scope without a branch is treated as branch "0" in every branch comparison below.
		string branch = scope.BranchId ?? "0";
		if (invoice is null || !OrdinarySale(invoice, "0") || invoice.GetValueOrDefault("id_oddzial") != branch
			|| invoice.GetValueOrDefault("waluta_kod") != "PLN")
			throw ReceiptLinkFailure("Zapisz zwykłą fakturę sprzedaży w PLN w bieżącym oddziale.");
		if (!PascalPermissionScope.Check(2, "dk_faktury", id))
			throw ReadOnlyFormFailure();
		string? linked = invoice.GetValueOrDefault("id_paragon_fkt");
		string receiptId;
		if (link)
		{
			if (!Empty(linked))
				throw ReceiptLinkFailure("Faktura ma już powiązany paragon.");
			if (!RalroRen.Web.Navigation.SourceListRow.ValidPhysical(branch) && branch != "0")
				throw ReadOnlyFormFailure();
			// The receipt list is limited to receipts of this branch. The branch was checked above
			// before it is inlined into the Where text.
			NativeSourceSelection selection = new("dk_faktury", "list_dk_faktury_sprzedaz", "Wybierz paragon", "",
				new PascalHostCallSite("dk_faktury", "powiazZparagonem", 0, 0))
			{
				OriginModule = scope.Module,
				ListModule = scope.Module,
				Where = "id_dl=4 AND id_dt=0 AND id_oddzial=" + branch
			};
			SelectionDefinition target = SelectionTarget(selection, license, 0, false);
			// The selection carries the target's fingerprint and page, and is marked tabbed when
			// the target has more than one tab.
			selection = selection with { TargetFingerprint = target.Fingerprint, PageName = target.PageName, Tabbed = target.Tabs.Count > 1 };
			RequirePhysicalSelectionIdentity(target, "dk_faktury", false);
			if (reply is null)
			{
				await RequireSelectionAccess(connection, transaction, info, target, ct);
				throw new NativeFormSelection(selection);
			}
			receiptId = reply.Answer(selection);
			if (receiptId == "0") return false;
			// The chosen id must be a row of the same selection target, not just any id from the
			// reply.
			await RequireSelectionRow(connection, transaction, info, target, receiptId, ct);
		}
		else
		{
			if (Empty(linked)) return false;
			if (!RalroRen.Web.Navigation.SourceListRow.ValidPhysical(linked))
				throw ReceiptLinkFailure("Zapisane powiązanie jest nieprawidłowe.");
			receiptId = linked!;
		}
		// An invoice can never link to itself, and write permission is needed on the receipt as
		// well as the invoice.
		if (id == receiptId || !PascalPermissionScope.Check(2, "dk_faktury", receiptId))
			throw ReadOnlyFormFailure();
		await RequireTransactionalTable(connection, transaction, info.Database, "dk_faktury", ct);
		Dictionary<string, string> receipt = await ReadRecord(connection, transaction, info.Database, "dk_faktury", receiptId, true, ct);
		// The receipt must be a same-branch PLN sale of type "4" with no link of its own and no
		// return date, where any of the listed zero-date forms counts as none. Linking needs
		// paragon_zwrot empty, while unlinking needs it to be "1".
		if (!OrdinarySale(receipt, "4") || receipt.GetValueOrDefault("id_oddzial") != branch
			|| receipt.GetValueOrDefault("waluta_kod") != "PLN"
			|| !Empty(receipt.GetValueOrDefault("id_paragon_fkt"))
			|| receipt.GetValueOrDefault("p_zwrot_data") is not (null or "" or "0000-00-00" or "0000-00-00 00:00:00"
				or "1900-12-30" or "1900-12-30 00:00:00")
			|| (link ? !Empty(receipt.GetValueOrDefault("paragon_zwrot")) : receipt.GetValueOrDefault("paragon_zwrot") != "1"))
			throw ReceiptLinkFailure("Paragon musi należeć do bieżącego oddziału. Zwrot oraz faktura wystawiona z paragonu wymagają osobnej operacji.");
		string table = DatabaseSession.Identifier(info.Database) + ".`dk_faktury`";
		// The row lock and this check stop a second active sale document from referring to the
		// same receipt, excluding the invoice itself.
		await using (DbCommand duplicate = DatabaseSession.Command(connection, transaction,
			"SELECT id FROM " + table + " WHERE id_paragon_fkt=@receipt AND id<>@id\n"
			+ "    AND id_dt=0 AND id_dl<>4 AND COALESCE(row_status,0)>=0 LIMIT 1 FOR UPDATE"))
		{
			BusinessDb.AddWithValue(duplicate.Parameters, "@receipt", receiptId);
			BusinessDb.AddWithValue(duplicate.Parameters, "@id", id);
			if (await duplicate.ExecuteScalarAsync(ct) is not null)
				throw ReceiptLinkFailure("Do tego paragonu odwołuje się już inny dokument.");
		}
		// The amount check runs only when linking; unlinking skips it.
		if (link)
			await PrepareReceiptLinkAsync(connection, transaction, info, table, id, receiptId, ct);
		// The user is resolved before any write, so a missing administration user fails with
		// nothing changed.
		ApplicationIdentity user = database.AdministrationUser ?? throw ReadOnlyFormFailure();
		long? audit = await LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, false, ct);
		// Linking receipt 55 writes id_paragon_fkt=55 on the invoice and paragon_zwrot=1 on the
		// receipt. Unlinking writes "0" to both.
		string invoiceLink = link ? receiptId : "0";
		string receiptMarker = link ? "1" : "0";
		await UpdateReceiptLinkFieldAsync(connection, transaction, table, id, "id_paragon_fkt", invoiceLink, ct);
		await UpdateReceiptLinkFieldAsync(connection, transaction, table, receiptId, "paragon_zwrot", receiptMarker, ct);
		// Both rows are recorded against the same audit capture taken before the two writes.
		await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, audit, user, branch,
			"dk_faktury", id, lease.Plan.Form.Variant, false, true, ct);
		await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, audit, user, branch,
			"dk_faktury", receiptId, lease.Plan.Form.Variant, false, true, ct);
		// Each saved row is checked against the snapshot read before, so any change beyond the one
		// written field fails the transaction.
		await PublishReceiptLinkChangeAsync(connection, transaction, info, id, invoice, "id_paragon_fkt", invoiceLink, ct);
		await PublishReceiptLinkChangeAsync(connection, transaction, info, receiptId, receipt, "paragon_zwrot", receiptMarker, ct);
		return true;
	}

	// The receipt-link steps of ChangeReceiptLinkAsync run through the ReceiptLinkUpdate and
	// ReceiptLinkWrite closures: amounts must match before linking, each field write must hit one
	// row, and the saved row must differ from the one read before only in the written field.
	private static Task PrepareReceiptLinkAsync(DbConnection connection, DbTransaction transaction,
		ConnectionInfo info, string table, string id, string receiptId, CancellationToken ct)
		=> new ReceiptLinkUpdate { id = id, receiptId = receiptId, table = table,
			link = new() { info = info, connection = connection, transaction = transaction, ct = ct } }.EnsureMatchingAmounts();

	/// <summary>
	/// Only the table and the connection reach this update; the link is built without connection
	/// info.
	/// </summary>
	private static Task UpdateReceiptLinkFieldAsync(DbConnection connection, DbTransaction transaction,
		string table, string key, string field, string value, CancellationToken ct)
		=> new ReceiptLinkUpdate { table = table,
			link = new() { connection = connection, transaction = transaction, ct = ct } }.UpdateField(key, field, value);

	private static Task PublishReceiptLinkChangeAsync(DbConnection connection, DbTransaction transaction,
		ConnectionInfo info, string key, IReadOnlyDictionary<string, string> before, string field, string value,
		CancellationToken ct)
		=> new ReceiptLinkWrite { info = info, connection = connection, transaction = transaction, ct = ct }
			.VerifySavedLink(key, before, field, value);
}
