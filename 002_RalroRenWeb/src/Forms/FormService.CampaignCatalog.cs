/*
 * Serves the product part of a call-center campaign from the dk_magazyn table in the caller's
 * database, after license, table, read and permission checks. Each request takes one of three
 * paths: an open-product operation confirms the row exists and returns a command to open its form,
 * a set Product returns one product's full detail, and otherwise a searchable list is paged by id.
 * Every query skips rows whose row_status is negative, with a null status counted as zero.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;

namespace RalroRen.Web.Forms
{
	public sealed partial class FormService
	{
#pragma warning disable S4462
		async Task<CallCenterCampaignResult> LoadCampaignCatalogCoreAsync(
			LicenseStatus license, CallCenterCampaignRequest request,
			ConnectionInfo info, string title, DbConnection c, DbTransaction tx, CancellationToken ct
		) {
			SourceFormProgramAccess.Require(_configuration, _programs, license, "03_magazyn", new[] { StockLabelTable });
			await _database.RequireTableAllowedAsync(StockLabelTable, ct, true);
			_database.RequireTableReadAccess(StockLabelTable);
			// A missing Product is checked as "0", and a branch-limited read on the transaction is
			// refused with 403 on every path.
			if (!PascalPermissionScope.Check(6, StockLabelTable, request.Product ?? "0") || _database.IsBranchLimitedRead(tx))
				throw new ApiException(403, "campaign_products_scope", "Bieżące konto nie ma dostępu do indeksu produktów w tej rozmowie.");
			// The table is qualified with the connection's database name, so each query below
			// reads that database's catalog.
			var productsTable = DatabaseSession.Identifier(info.Database) + ".dk_magazyn";
			if (request.Operation == "open-product") {
				var product = request.Product!;
				// The row must exist before the form and scope checks run, so an unknown or
				// deleted id fails as a missing product.
				await using (var find = DatabaseSession.Command(c, tx, "SELECT id FROM " + productsTable + " WHERE id=@id AND COALESCE(row_status,0)>=0")) {
					BusinessDb.AddWithValue(find.Parameters, "@id", product);
					if (await find.ExecuteScalarAsync(ct) is null) throw MissingCampaignProduct();
					var form = _forms.Get("03_magazyn", "dk_magazyn:default");
					RequireProgramAccess(form, license);
					await _database.RequireFormScopeAsync(c, tx, info, form.Module, form.Key, product, null, ct);
					return new CallCenterCampaignResult(title, null, null, null, null, null, null, null, null, null, null, new FormOpenCommand(form.Module, form.Key, product, form.Caption));
				}
			}
		// Reached when the operation is not open-product; a set Product selects the detail path.
		var detailId = request.Product;
			if (detailId != null) {
			// The description is returned only up to 320000 bytes, but its byte length is always
			// read as the last column so an oversized text is reported, not shown as empty.
			await using (var select = DatabaseSession.Command(c, tx, "SELECT id,nazwa,symbol,typ,sztuk,jednostka,cena_netto,cena_brutto,producent,waga,gwarancja,\n    data_waznosci,ilosc_zamowie,CASE WHEN OCTET_LENGTH(opis)<=320000 THEN opis ELSE NULL END,OCTET_LENGTH(opis)\nFROM " + productsTable + " WHERE id=@id AND COALESCE(row_status,0)>=0")) {
				BusinessDb.AddWithValue(select.Parameters, "@id", detailId);
				await using var reader = await select.ExecuteReaderAsync(ct);
				string Text(int ordinal) => SqlTextValue.Value(reader.GetValue(ordinal), "wartość tekstowa SQL", "database_text_encoding");
				if (!await reader.ReadAsync(ct)) throw MissingCampaignProduct();
				var name = Text(1);
				var product = new CallCenterProduct(Text(0), name, Text(2));
				var expiry = Text(11);
				// Keeps only the first ten characters, the date part of a longer datetime string.
				if (expiry.Length > 10) expiry = expiry[..10];
				var rich = Text(13);
				// Either limit gives 422: more than 320000 bytes stored, or more than 80000
				// characters after decoding.
				if ((!reader.IsDBNull(14) && Convert.ToInt64(reader.GetValue(14)) > 320000) || rich.Length > 80000)
					throw new ApiException(422, "campaign_product_description_limit", "Opis produktu przekracza limit podglądu.");
				// Expiry values of "1900-12-30" or "0000-00-00" become empty.
				return new CallCenterCampaignResult(title, null, null, null, null, null, null, null, null, null,
					new CallCenterProductDetail(product, Text(3), Text(4), Text(5), Text(6), Text(7), Text(8), Text(9), Text(10),
						expiry is "" or "1900-12-30" or "0000-00-00" ? "" : expiry, Text(12), MailHtml.ForEditor(rich)), null);
			}
		}
			// Escapes "!" first so later escapes aren't doubled: "5%_!" becomes "5!%!_!!".
			var search = (request.Search ?? "").Trim().Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");
			// Keyset paging: rows after the given id in id order, with one extra row beyond the
			// page of 30 to tell whether more follow.
			await using (var command = DatabaseSession.Command(c, tx, "SELECT id,nazwa,symbol FROM " + productsTable + " WHERE COALESCE(row_status,0)>=0 AND id>@after" + (search.Length > 0 ? " AND (nazwa LIKE @search ESCAPE '!' OR symbol LIKE @search ESCAPE '!')" : "") + " ORDER BY id LIMIT " + (30 + 1))) {
				BusinessDb.AddWithValue(command.Parameters, "@after", request.After ?? "0");
				if (search.Length > 0) BusinessDb.AddWithValue(command.Parameters, "@search", "%" + search + "%");
				var products = new List<CallCenterProduct>();
				await using (var reader = await command.ExecuteReaderAsync(ct))
					while (await reader.ReadAsync(ct)) products.Add(new CallCenterProduct(
						SqlTextValue.Value(reader.GetValue(0), "wartość tekstowa SQL", "database_text_encoding"),
						SqlTextValue.Value(reader.GetValue(1), "wartość tekstowa SQL", "database_text_encoding"),
						SqlTextValue.Value(reader.GetValue(2), "wartość tekstowa SQL", "database_text_encoding")));
				// With 31 rows, nextId is the 30th row's id and the 31st is dropped; passing
				// nextId as After fetches the next page from there.
				var nextId = products.Count > 30 ? products[30 - 1].Id : null;
				if (nextId != null) products.RemoveAt(30);
				return new CallCenterCampaignResult(title, null, nextId, null, null, null, null, null, null, products, null, null);
			}
		}
#pragma warning restore S4462
	}
}
