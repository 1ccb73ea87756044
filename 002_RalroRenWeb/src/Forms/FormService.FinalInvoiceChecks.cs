/*
 * Checks, inside the caller's connection and transaction, that advance corrections, advance
 * invoices and final invoices still agree with their order. Final-invoice drafts are compared with
 * a fresh read of the order, its advances and a position hash. For a saved final invoice,
 * PrepareSavedFinalAsync locks the order row, recomputes the settlement balance through
 * ExpectedFinalBalanceAsync and RequireFinalBalanceAsync, and matches warehouse issues line by
 * line. SavedFinalFingerprintAsync then folds the saved rows into SHA-256 hex digests. Failures
 * are raised as ApiException, with 409 when the sources have changed and 422 when a rule is
 * broken.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
 /// <summary>
 /// Allows a correction only for an active, non-proforma, uncorrected source invoice that is the
 /// current first advance of a valid order. Every saved line must be of type "1", and no live
 /// correction may already point at this record.
 /// </summary>
 async Task RequireAdvanceCorrectionIssueAsync(FormSessionScope scope,IReadOnlyDictionary<string,string>source,DbConnection connection,DbTransaction transaction,ConnectionInfo info,LicenseStatus license,CancellationToken ct)
 {
  // A missing key is read as an empty string or null. So a missing proforma fails, because null is
  // not "0", while a missing id_korektyref or row_status passes.
  if(!SourceListRow.ValidPhysical(source.GetValueOrDefault("id_zamowienia")??"")||source.GetValueOrDefault("proforma")!="0"||source.GetValueOrDefault("id_korektyref") is not(null or""or"0")||source.GetValueOrDefault("row_status") is not(null or""or"0"))throw AdvanceOrderError("Korekta zaliczki wymaga aktywnej faktury źródłowej w grupie zamówienia.");
  var(origin,_,_,_,_)=await ReadAdvanceOrderAsync(source.GetValueOrDefault("id_zamowienia"),connection,transaction,info,scope,license,ct,true);
  // A FirstId of "0" means the order has no first advance. If id_faktury_zal is missing, the
  // lookup returns null, which never equals FirstId, so the check also fails.
  if(origin.FirstId=="0"||origin.FirstId!=source.GetValueOrDefault("id_faktury_zal"))throw AdvanceOrderError("Korekta zaliczki wymaga aktywnej faktury źródłowej w grupie zamówienia.");
  var rows=await InvoiceChildService.ReadSavedRowsAsync(connection,transaction,info,scope.RecordId,true,ct);
  // An empty line list is rejected on its own, because Any over zero rows would otherwise let it
  // through.
  if(rows.Count==0||rows.Any(row=>row.GetValueOrDefault("typ")!="1"))throw AdvanceOrderError("Korekta zaliczki wymaga pozycji typu usługa w fakturze źródłowej.");
  // COALESCE treats a null row_status as 0, so only rows with a negative status are ignored as
  // existing corrections.
  await using var existing=DatabaseSession.Command(connection,transaction,$"SELECT 1 FROM {DatabaseSession.Identifier(info.Database)}.`dk_faktury` WHERE id_korektyref=@basis AND COALESCE(row_status,0)>=0 LIMIT 1");
  BusinessDb.AddWithValue(existing.Parameters,"@basis",scope.RecordId);
  if(await existing.ExecuteScalarAsync(ct) is not null)throw new ApiException(422,"invoice_advance_correction_exists","Ta zaliczka ma już aktywną korektę. Otwórz ją z dokumentu źródłowego."){IsValidation=true};
 }
 /// <summary>
 /// Rereads the order, its position hash and its expected balance. The draft is refused with 409 if
 /// any of origin, remaining amount, position hash or calculation mode differs from what the draft
 /// captured.
 /// </summary>
 async Task RequireCurrentFinalDraftAsync(InvoiceFinalDraft draft,DbConnection connection,DbTransaction transaction,ConnectionInfo info,FormSessionScope scope,LicenseStatus license,CancellationToken ct)
 {
  var(current,_,_,order,_)=await ReadAdvanceOrderAsync(draft.Origin.OrderId,connection,transaction,info,scope,license,ct,true);
  var(_,hash)=await ReadFinalOrderPositionsAsync(draft.Origin.OrderId,connection,transaction,info,ct);
  decimal expected=await ExpectedFinalBalanceAsync(current,connection,transaction,info,ct);
  // A missing typ_obliczen_sprzedaz is compared as "0", which matches the default used for the
  // draft's Calculation.
  if(current!=draft.Origin||expected!=draft.Remaining||hash!=draft.OrderPositions||(order.GetValueOrDefault("typ_obliczen_sprzedaz")??"0")!=draft.Calculation)throw new ApiException(409,"invoice_final_order_changed","Zamówienie lub jego zaliczki zmieniły się. Otwórz nową fakturę końcową.");
 }
 /// <summary>
 /// Returns order gross minus the advances already invoiced against the first advance. The positive
 /// lines come from the order, or from the saved invoice when savedInvoiceId is given, and the
 /// advances are added as negated view values.
 /// </summary>
 static async Task<decimal> ExpectedFinalBalanceAsync(InvoiceAdvanceOrigin origin,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct,string?savedInvoiceId=null)
 {
  // The table name selects both the header table and its "_pr" line table, so a saved invoice
  // reads dk_faktury and dk_faktury_pr.
  var db=DatabaseSession.Identifier(info.Database);var table=savedInvoiceId is null?"dk_zamowienia":"dk_faktury";
  // Lines are grouped by VAT rate and calculation mode. In net mode (calculation=0), gross is
  // taken from the group's net sum. Example: net 100 + 50 − 100 at rate 0.23 gives 50 × 1.23 =
  // 61.50. Each line is first cast to two decimals.
  var sql=$@"SELECT CAST(SUM(gross_total) AS DECIMAL(17,2)) FROM (
    SELECT CASE WHEN calculation=0 THEN CAST(SUM(net*(1+rate)) AS DECIMAL(17,2))
           ELSE CAST(SUM(gross) AS DECIMAL(17,2)) END AS gross_total
    FROM (
        SELECT z.typ_obliczen_sprzedaz AS calculation, p.s_stawka_vat_dec AS rate,
            CAST(p.s_cena_netto*p.sztuk AS DECIMAL(17,2)) AS net,
            CAST(p.s_cena_brutto*p.sztuk AS DECIMAL(17,2)) AS gross
        FROM {db}.`{table}_pr` p JOIN {db}.`{table}` z ON z.id=p.id_dokumentu WHERE z.id=@lines
        UNION ALL
        SELECT a.typ_obliczen_sprzedaz, a.s_stawka_vat_dec, -a.s_wartosc_netto, -a.s_wartosc_brutto
        FROM {db}.`view_dk_faktury_pr_kor_zal_przed` a JOIN {db}.`dk_faktury` f ON f.id=a.id_dokumentu
        WHERE f.id_zamowienia=@order AND f.id_faktury_zal=@first AND f.id_dl=6
    ) AS settlement_lines GROUP BY rate,calculation
) AS settlement_groups";
  await using var command=DatabaseSession.Command(connection,transaction,sql);
  BusinessDb.AddWithValue(command.Parameters,"@order",origin.OrderId);BusinessDb.AddWithValue(command.Parameters,"@first",origin.FirstId);
  // @lines names the document whose positions form the positive side, while @order and @first
  // always select the advances.
  BusinessDb.AddWithValue(command.Parameters,"@lines",savedInvoiceId??origin.OrderId);
  // SUM over no rows yields DBNull rather than a decimal, so an order with no lines and no
  // advances fails here, just like a negative balance.
  return await command.ExecuteScalarAsync(ct) is decimal value&&value>=0?value:throw new ApiException(422,"invoice_final_balance","Nie można wyliczyć nieujemnego salda końcowego dla pozycji zamówienia i jego zaliczek.");
 }
 /// <summary>
 /// Requires the rounded gross total of the invoice's final-settlement view to equal the expected
 /// balance exactly. For a proforma, it also requires that the invoice is absent from the
 /// settlement-group view.
 /// </summary>
 static async Task RequireFinalBalanceAsync(decimal expected,bool proforma,string invoiceId,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
 {
  await using var command=DatabaseSession.Command(connection,transaction,$@"SELECT ROUND(SUM(s_wartosc_brutto),2) FROM {DatabaseSession.Identifier(info.Database)}.`view_dk_faktury_pr_koncowe` WHERE id_dokumentu=@id");
  BusinessDb.AddWithValue(command.Parameters,"@id",invoiceId);
  // A null sum fails the decimal pattern and is treated the same as a mismatch. The proforma case
  // gets its own error.
  if(await command.ExecuteScalarAsync(ct) is not decimal actual||actual!=expected)throw proforma?FinalProformaSourceError():new ApiException(422,"invoice_final_balance","Źródłowe rozliczenie faktury końcowej nie zgadza się z kwotą zamówienia pomniejszoną o zaliczki. Zmiany wycofano.");
  if(proforma)
  {
   await using var group=DatabaseSession.Command(connection,transaction,$@"SELECT 1 FROM {DatabaseSession.Identifier(info.Database)}.`view_dk_faktury_pr_kor_zal` WHERE id_dokumentu=@id LIMIT 1");
   BusinessDb.AddWithValue(group.Parameters,"@id",invoiceId);if(await group.ExecuteScalarAsync(ct) is not null)throw FinalProformaSourceError();
  }
 }
 /// <summary>
 /// Shared error for the proforma checks; it is marked IsValidation.
 /// </summary>
 static ApiException FinalProformaSourceError()=>new(422,"invoice_final_proforma_source","Widoki rozliczeń muszą obliczać saldo proformy końcowej osobno od grupy rozliczającej fakturę. Sprawdź view_dk_faktury_pr_koncowe i view_dk_faktury_pr_kor_zal w modules/04_faktury/view_wartosci.xml. Zmiany wycofano."){IsValidation=true};
 /// <summary>
 /// Fails if any invoice line of type 0, 2 or 9 (null counts as 0) has no product or warehouse. It
 /// also fails if the line's quantity differs from the sum issued for it on active id_dl=1
 /// documents whose id1 is that same warehouse.
 /// </summary>
 static async Task RequireFinalWarehouseAsync(string invoiceId,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
 {
  var db=DatabaseSession.Identifier(info.Database);
  // Quantities are compared at six decimals, and a line with no matching issue counts as issued 0
  // through COALESCE.
  await using var command=DatabaseSession.Command(connection,transaction,$@"SELECT 1 FROM {db}.`dk_faktury_pr` f
WHERE f.id_dokumentu=@invoice AND COALESCE(f.typ,0) IN (0,2,9)
  AND (COALESCE(f.id_produktu,0)<=0 OR COALESCE(f.id_magazynu,0)<=0 OR
       CAST(COALESCE(f.sztuk,0) AS DECIMAL(17,6))<>CAST(COALESCE((
           SELECT SUM(p.sztuk) FROM {db}.`dk_dokumenty_pr` p
           JOIN {db}.`dk_dokumenty` d ON d.id=p.id_dokumentu
           WHERE d.id_faktury=@invoice AND d.id_dl=1 AND COALESCE(d.row_status,0)=0
             AND p.id_faktury_pr=f.id AND p.id_produktu=f.id_produktu
             AND p.id_magazynu=f.id_magazynu AND d.id1=f.id_magazynu
       ),0) AS DECIMAL(17,6))) LIMIT 1");
  BusinessDb.AddWithValue(command.Parameters,"@invoice",invoiceId);
  if(await command.ExecuteScalarAsync(ct) is not null)throw new ApiException(422,"invoice_final_warehouse","Wydanie magazynowe nie obejmuje wszystkich pozycji końcowej faktury w ich magazynach i ilościach. Zmiany wycofano.");
 }
 /// <summary>
 /// Checks the order program's access and form scope, then re-validates the saved final invoice.
 /// The optional proforma and warehouse checks run next, and it returns the fingerprint of the
 /// saved invoice.
 /// </summary>
 async Task<SavedFinalFingerprint>PrepareSavedFinalAsync(InvoiceAdvanceOrigin origin,string invoiceId,bool warehouse,bool proforma,DbConnection connection,DbTransaction transaction,ConnectionInfo info,FormSessionScope scope,LicenseStatus license,CancellationToken ct)
 {
  SourceFormProgramAccess.Require(_configuration,_programs,license,"05_zamowienia",["dk_zamowienia"]);
  await _database.RequireFormScopeAsync(connection,transaction,info,"05_zamowienia","dk_zamowienia:default",origin.OrderId,null,ct);
  var db=DatabaseSession.Identifier(info.Database);
  // FOR UPDATE locks the order row for the rest of the transaction. The joined advance must be its
  // own first advance, with id_dl 6 and id_dt 0, in the same branch, for the same buyer, not a
  // proforma and active.
  await using var source=DatabaseSession.Command(connection,transaction,$@"SELECT z.id FROM {db}.`dk_zamowienia` z JOIN {db}.`dk_faktury` a ON a.id_zamowienia=z.id
WHERE z.id=@order AND z.id_oddzial=@branch AND a.id=@first AND a.id_faktury_zal=a.id AND a.id_dl=6
    AND a.id_dt=0 AND a.id_oddzial=@branch AND a.a_id=@buyer AND BINARY a.waluta_kod=@currency
    AND COALESCE(a.proforma,0)=0 AND COALESCE(a.row_status,0)=0 FOR UPDATE");
  // A missing branch is bound as "0". BINARY makes the currency comparison case- and byte-exact.
  BusinessDb.AddWithValue(source.Parameters,"@order",origin.OrderId);BusinessDb.AddWithValue(source.Parameters,"@branch",scope.BranchId??"0");BusinessDb.AddWithValue(source.Parameters,"@first",origin.FirstId);BusinessDb.AddWithValue(source.Parameters,"@buyer",origin.BuyerId);BusinessDb.AddWithValue(source.Parameters,"@currency",origin.Currency);
  if(await source.ExecuteScalarAsync(ct) is null)throw InvoiceFinalDraft.Invalid();
  // For a proforma, the expected balance comes from the saved invoice's own lines rather than the
  // order's lines.
  if(proforma){var expected=await ExpectedFinalBalanceAsync(origin,connection,transaction,info,ct,invoiceId);await RequireFinalBalanceAsync(expected,true,invoiceId,connection,transaction,info,ct);}
  if(warehouse){SourceFormProgramAccess.Require(_configuration,_programs,license,"03_magazyn",["dk_dokumenty","dk_dokumenty_pr","dk_dokumenty_prp"]);await RequireFinalWarehouseAsync(invoiceId,connection,transaction,info,ct);}
  return await SavedFinalFingerprintAsync(invoiceId,warehouse,connection,transaction,info,ct);
 }
 /// <summary>
 /// Builds two SHA-256 hex digests. The first covers invoice lines, computed values, and optionally
 /// cash and warehouse rows. The second, present only when warehouse is true, covers FIFO
 /// allocation rows.
 /// </summary>
 static async Task<SavedFinalFingerprint>SavedFinalFingerprintAsync(string invoiceId,bool warehouse,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct,bool final=true,bool cash=false,bool purchase=false,bool includeFifoAllocationId=true)
 {
  using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var invoice=DatabaseSession.Identifier(info.Database);
  // Column names are hashed before the values, so changing a query's columns changes the digest
  // even if the values stay the same. A DB null is hashed as the text "NULL".
  async Task Fold(string sql)
  {
   await using var command=DatabaseSession.Command(connection,transaction,sql);BusinessDb.AddWithValue(command.Parameters,"@id",invoiceId);
   await using var reader=await command.ExecuteReaderAsync(ct);for(int column=0;column<reader.FieldCount;column++)DatabaseSession.HashText(hash,reader.GetName(column));
   while(await reader.ReadAsync(ct))for(int column=0;column<reader.FieldCount;column++)DatabaseSession.HashText(hash,await reader.IsDBNullAsync(column,ct)?"NULL":reader.GetValue(column).ToString());
  }
  // Purchase invoices hash the k_ price columns, and all others hash the s_ price columns.
  var priceColumns=purchase?"k_cena_netto,k_cena_brutto,k_stawka_vat,k_stawka_vat_dec":"s_cena_netto,s_cena_brutto,stawka_vat,s_stawka_vat_dec";await Fold($"SELECT id,id_zam_pr,id_produktu,id_magazynu,nazwa,symbol,typ,jednostka,sztuk,{priceColumns} FROM {invoice}.`dk_faktury_pr` WHERE id_dokumentu=@id ORDER BY id");
  // The value view depends on the mode. purchase takes precedence over final, and the remaining
  // case uses the plain sales view.
  if(purchase)await Fold($"SELECT k_wartosc_netto,k_wartosc_vat,k_wartosc_brutto FROM {invoice}.`view_faktury_pr_k` WHERE id_dokumentu=@id ORDER BY idpr,k_stawka_vat");else if(final)await Fold($"SELECT s_wartosc_netto,s_wartosc_vat,s_wartosc_brutto FROM {invoice}.`view_dk_faktury_pr_koncowe` WHERE id_dokumentu=@id ORDER BY idpr,stawka_vat");else await Fold($"SELECT s_wartosc_netto,s_wartosc_vat,s_wartosc_brutto FROM {invoice}.`view_faktury_pr_s` WHERE id_dokumentu=@id ORDER BY idpr,stawka_vat");
  if(cash)await Fold($"SELECT id,id_faktury,nrdok,wartosc,data_dokumentu,row_status FROM {invoice}.`dk_kasa` WHERE id_faktury=@id ORDER BY id");
  if(warehouse)
  {
   await Fold($"SELECT id,id_dl,id1,nrdok,row_status,waluta_kod,waluta_kurs FROM {invoice}.`dk_dokumenty` WHERE id_faktury=@id ORDER BY id");
   await Fold($"SELECT p.id,p.id_dokumentu,p.id_faktury_pr,p.id_produktu,p.id_magazynu,p.sztuk,p.s_cena_netto,p.s_cena_brutto FROM {invoice}.`dk_dokumenty_pr` p JOIN {invoice}.`dk_dokumenty` d ON d.id=p.id_dokumentu WHERE d.id_faktury=@id ORDER BY p.id");
  }
  // GetHashAndReset both finishes the first digest and clears the hash. The allocation rows folded
  // next therefore affect only the second digest.
  string document=Convert.ToHexString(hash.GetHashAndReset());
  if(!warehouse)return new(document,null);
  // When the allocation id is left out, rows are ordered by idp2 and quantity instead. The digest
  // then depends on the allocation contents, not on allocation row ids.
  var idColumn=includeFifoAllocationId?"q.id,":"";var fifoOrder=includeFifoAllocationId?"q.id":"q.idp2,q.sztuk";await Fold($"SELECT p.id,p.k_cena_netto,{idColumn}q.idp2,q.sztuk FROM {invoice}.`dk_dokumenty_pr` p JOIN {invoice}.`dk_dokumenty` d ON d.id=p.id_dokumentu LEFT JOIN {invoice}.`dk_dokumenty_prp` q ON q.idp1=p.id WHERE d.id_faktury=@id ORDER BY p.id,{fifoOrder}");return new(document,Convert.ToHexString(hash.GetHashAndReset()));
 }
 /// <summary>
 /// Proformas and non-final invoices use the normal numbering source. A final invoice chooses its
 /// source as if the currency were PLN and gets a suffix built from the opc_postfix_fkoncowa
 /// option.
 /// </summary>
 static InvoiceSymbolSelection InvoiceNumberSource(FormLifecyclePlan plan,PascalExecutionContext context,InvoiceFinalDraft?final)
 {
  if(final is null||final.Proforma)return InvoiceNumbering.SelectSource(plan.SourceTable,context.Values);
  // The copy keeps the case-insensitive key lookup, and the PLN override applies only to the
  // lookup, not to context.Values.
  var proformaValues=new Dictionary<string,string>(context.Values,StringComparer.OrdinalIgnoreCase){["waluta_kod"]="PLN"};
  var selected=InvoiceNumbering.SelectSource(plan.SourceTable,proformaValues);
  var postfix=NativeDatabase(context).GetVariable("opc_postfix_fkoncowa","",true).ToUpperInvariant();
  // The upper-cased option may be at most 48 characters and contain no control characters. For
  // example, "kon" becomes the suffix "/KON", and an empty option gives no suffix.
  if(postfix.Length>48||postfix.Any(char.IsControl))throw InvoiceFinalDraft.Invalid();
  return selected with{Suffix=postfix.Length==0?"":"/"+postfix};
 }
 /// <summary>
 /// Rereads the order and refuses the advance if its origin or gross changed, or if the advance
 /// exceeds what remains unsettled. For example, a remaining amount of 300 rejects an advance of
 /// 350. Returns the order id.
 /// </summary>
 async Task<string>RequireLinkedAdvanceAsync(InvoiceAdvanceDraft draft,DbConnection connection,DbTransaction transaction,ConnectionInfo info,FormSessionScope scope,LicenseStatus license,CancellationToken ct)
 {
  var(origin,orderGross,remaining,_,_)=await ReadAdvanceOrderAsync(draft.Origin.OrderId,connection,transaction,info,scope,license,ct);
  if(origin!=draft.Origin||orderGross!=draft.OrderGross||draft.AdvanceGross>remaining)throw new ApiException(409,"invoice_advance_order_changed","Zamówienie lub rozliczenie zaliczek zmieniło się. Otwórz nową zaliczkę z zamówienia.");
  return origin.OrderId;
 }
}
