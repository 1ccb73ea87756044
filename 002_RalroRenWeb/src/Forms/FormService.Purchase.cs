/*
 * Holds the purchase-side form rules for FormService: building an execution context from submitted
 * values, version checks, checks before issuing a document from a proforma, and the rules that tie
 * a purchase advance (id_dt 1, id_dl 6) to one correction. Every database check runs on the
 * caller's connection and transaction, so a thrown ApiException leaves the caller to roll back.
 * The correction link is kept both ways: the basis header's id_korekty and each basis line's
 * id_korekty_prf point at the correction and its lines, and each correction line's id_korekty_pr
 * points back. Most failures are 422 validation errors; changed records give 409.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;
public sealed partial class FormService
{
    /// <summary>
    /// Normalization runs before the three validations so they see the normalized values. Nothing
    /// is written until all of them pass.
    /// </summary>
    private static PascalExecutionContext ProductContext(FormSessions.Lease lease,Dictionary<string,string> values)
    {
        FormLifecyclePlan.NormalizeSourceInput(lease.Plan.Form,values);
        ValidateRequest(lease.Plan.Form,values);
        ValidateNativePolicy(lease.Plan.Form,lease.Context,values);
        ValidateNativeInput(lease.Plan.Form,values);
        // Values are written into a clone, so the lease's own context is not altered by this
        // request. A null value is stored as an empty string.
        PascalExecutionContext context=FormSessions.Clone(lease.Context);
        FormLifecyclePlan.ApplyBulk(context,()=>{foreach(KeyValuePair<string,string> pair in values) context.Values[pair.Key]=pair.Value??"";});
        return context;
    }
    /// <summary>
    /// Record id "0" means a record that is not saved yet, so there is no version to compare.
    /// Otherwise a missing record or a version other than the lease's gives 409, and the user must
    /// reopen the item.
    /// </summary>
    private static async Task RequireProductRecordVersion(DbConnection c,DbTransaction tx,string databaseName,FormSessions.Lease lease,CancellationToken ct)
    {
        if(lease.Scope.RecordId=="0") return;
        Dictionary<string,string>? current=await ReadRecord(c,tx,databaseName,lease.Plan.Form.Table,lease.Scope.RecordId,true,ct);
        if(current==null||Version(current)!=lease.Version) throw new ApiException(409,"record_changed","Pozycja zmieniła się od otwarcia. Otwórz ją ponownie.");
    }
    /// <summary>
    /// Confirms that the proforma behind a draft is unchanged before a document is issued from it,
    /// and returns its saved rows. It checks the table and form scope, then version, branch and
    /// line digest against the snapshot in origin. Next it checks that no document was issued from
    /// it, then the permission needed for a paid proforma. Last comes the linked offer, and only
    /// when one is set.
    /// </summary>
    private async Task<IReadOnlyList<Dictionary<string,string>>> RequireProformaIssueAsync(SourceProformaIssue origin,FormSessionScope scope,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        await RequireTransactionalTable(connection,transaction,info.Database,"dk_faktury",ct);
        await _database.RequireFormScopeAsync(connection,transaction,info,scope.Module,scope.FormKey,
            origin.Id,null,ct);
        Dictionary<string,string>? source=await ReadRecord(connection,transaction,info.Database,"dk_faktury",origin.Id,true,ct);
        IReadOnlyList<Dictionary<string,string>> rows=await InvoiceChildService.ReadSavedRowsAsync(connection,transaction,info,origin.Id,true,ct);
        // ProformaLines joins each row's digest with ':', so adding, removing, reordering or
        // editing any row changes the string and fails the comparison.
        if(Version(source)!=origin.Version||source.GetValueOrDefault("id_oddzial")!=scope.BranchId||ProformaLines(rows)!=origin.Lines)
            throw new ApiException(409,"invoice_proforma_changed","Proforma lub jej pozycje zmieniły się od otwarcia szkicu. Otwórz go ponownie.");
        await RequireNoIssuedProformaAsync(origin.Id,connection,transaction,info,ct);
        // A proforma with a paid date can only be used if the permission check on it passes.
        // Otherwise the form is treated as read-only.
        if(origin.PaidDate!=null&&!PascalPermissionScope.Check(2,"dk_faktury",origin.Id))throw ReadOnlyFormFailure();
        // Offer "0" means the proforma has no offer, so there is nothing more to check.
        if(origin.Offer=="0")return rows;
        if(!SourceListRow.ValidPhysical(origin.Offer)||!PascalPermissionScope.Check(2,"dk_oferty",origin.Offer))throw ReadOnlyFormFailure();
        await _database.RequireFormScopeAsync(connection,transaction,info,"03_oferty","dk_oferty:wychodzaca",
            origin.Offer,null,ct);
        await RequireTransactionalTable(connection,transaction,info.Database,"dk_oferty",ct);
        Dictionary<string,string>? offer=await ReadRecord(connection,transaction,info.Database,"dk_oferty",origin.Offer,true,ct);
        // The offer must still be live (row_status empty or 0) and belong to the same branch as
        // the form scope.
        if(offer?.GetValueOrDefault("row_status") is not (null or "" or "0")||offer.GetValueOrDefault("id_oddzial")!=scope.BranchId)
            throw SourceProformaIssue.Changed();
        return rows;
    }
    /// <summary>
    /// Returns one entry per VAT code and decimal rate of a proforma, plus the proforma's total
    /// gross. It first reads the width of dk_zamowienia_pr.stawka_vat, because each code must fit
    /// that order column. For example, width 2 accepts "23" and rejects an empty code or "ZW23". It
    /// then groups the view rows, with net and gross each summed and rounded to 2 places.
    /// </summary>
    private static async Task<(IReadOnlyList<ProformaAdvanceRate> Rates,decimal Gross)> ReadProformaAdvanceRatesAsync(string id,IReadOnlyList<Dictionary<string,string>> rows,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        DbCommand schema=DatabaseSession.Command(connection,transaction,
            "SELECT CHARACTER_MAXIMUM_LENGTH FROM information_schema.columns\n"+
            "WHERE table_schema=@database AND table_name='dk_zamowienia_pr' AND column_name='stawka_vat'");
        await using(schema)
        {
            BusinessDb.AddWithValue(schema.Parameters,"@database",info.Database);
            // If the column does not exist the query returns no row, and Convert turns the null
            // into 0, which fails the width check below.
            int width=Convert.ToInt32(await schema.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture);
            if(width<=0||rows.Any(row=>{string value=row.GetValueOrDefault("stawka_vat")!;return value==null||value.Length<=0||value.Length>width;}))
                throw new ApiException(422,"invoice_proforma_order_vat","Kod VAT proformy nie mieści się w polu stawka_vat zamówienia. Sprawdź "+
                    "modules/05_zamowienia/inc/dk_zamowienia_pr.xml."){IsValidation=true};
            // Identifier is applied to the database name before it is placed in the SQL text,
            // while the document id goes in as the @id parameter.
            string db=DatabaseSession.Identifier(info.Database),rates=db+".`view_faktury_pr_s`";
            DbCommand command=DatabaseSession.Command(connection,transaction,
                $"SELECT stawka_vat,COALESCE(s_stawka_vat_dec,0),ROUND(SUM(s_wartosc_netto),2),ROUND(SUM(s_wartosc_brutto),2),\n"+
                $"    (SELECT CAST(SUM(total.s_wartosc_brutto) AS DECIMAL(17,2)) FROM {rates} total WHERE total.id_dokumentu=@id)\n"+
                $"FROM {rates} WHERE id_dokumentu=@id\n"+
                "GROUP BY stawka_vat,s_stawka_vat_dec ORDER BY stawka_vat,s_stawka_vat_dec");
            await using(command)
            {
                BusinessDb.AddWithValue(command.Parameters,"@id",id);
                List<ProformaAdvanceRate> result=[];
                decimal gross=0;
                await using DbDataReader reader=await command.ExecuteReaderAsync(ct);
                while(await reader.ReadAsync(ct))
                {
                    // A null code or sum means the proforma's lines no longer form a valid basis.
                    // Column 1 is coalesced to 0, so it is never null.
                    if(reader.IsDBNull(0)||reader.IsDBNull(2)||reader.IsDBNull(3)||reader.IsDBNull(4))throw SourceProformaIssue.Changed();
                    result.Add(new(SqlTextValue.Value(reader.GetValue(0),"wartość tekstowa SQL","database_text_encoding"),reader.GetDecimal(1),reader.GetDecimal(2),reader.GetDecimal(3)));
                    // The fifth column is a subquery over the whole document, so it has the same
                    // value on every row. The last row read leaves the document total in gross.
                    gross=reader.GetDecimal(4);
                }
                // There must be at least one rate, none with negative net or non-positive gross.
                // Codes must also be unique ignoring case: "23" paired with two different decimal
                // rates gives two groups with one code and is rejected.
                if(result.Count==0||result.Any(rate=>rate.Net<0||rate.Gross<=0)||
                    result.Select(rate=>rate.Code).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=result.Count)
                    throw SourceProformaIssue.Changed();
                return (result,gross);
            }
        }
    }
    private static string ProformaLines(IReadOnlyList<Dictionary<string,string>> rows)=>string.Join(':',rows.Select(InvoiceDraftRows.Digest));
    /// <summary>
    /// FOR UPDATE locks any matching invoice for the rest of the transaction. Any row with a
    /// non-negative row_status (null counts as 0) that points at the proforma through id_proformy
    /// counts as already issued.
    /// </summary>
    private static async Task RequireNoIssuedProformaAsync(string id,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        DbCommand command=DatabaseSession.Command(connection,transaction,
            "SELECT id FROM "+DatabaseSession.Identifier(info.Database)+".`dk_faktury` WHERE id_proformy=@id AND COALESCE(row_status,0)>=0 LIMIT 1 FOR UPDATE");
        await using(command)
        {
            BusinessDb.AddWithValue(command.Parameters,"@id",id);
            if(await command.ExecuteScalarAsync(ct)!=null)
                throw new ApiException(422,"invoice_proforma_already_issued","Do tej proformy wystawiono już dokument."){IsValidation=true};
        }
    }
    /// <summary>
    /// A basis is a purchase advance that is not itself a correction: its id_korektyref is missing,
    /// empty or "0".
    /// </summary>
    private static bool IsPurchaseAdvanceBasis(IReadOnlyDictionary<string,string>? row)=>row!=null
        &&row.GetValueOrDefault("id_dt")=="1"&&row.GetValueOrDefault("id_dl")=="6"
        &&row.GetValueOrDefault("id_korektyref") is null or ""or"0";
    /// <summary>
    /// Builds a SQL fragment that starts at FROM, so callers add their own SELECT list and extra
    /// AND conditions. It pairs a basis f with the invoice k its id_korekty points at. Both must be
    /// live purchase advances in f's own advance group, neither proforma nor final, with the same
    /// branch and null-safe equal a_id. k must carry a number while its id_korektyref is 0, and at
    /// least one of k's lines must be linked both ways with a line of f.
    /// </summary>
    internal static string DetachedPurchaseAdvanceCorrectionRows(string db)=>
        $@"FROM {db}.`dk_faktury` f JOIN {db}.`dk_faktury` k ON k.id=f.id_korekty AND k.id<>f.id
WHERE f.id_dt=1 AND f.id_dl=6 AND COALESCE(f.id_korektyref,0)=0 AND f.id_faktury_zal=f.id
    AND COALESCE(f.proforma,0)=0 AND COALESCE(f.koncowa,0)=0 AND COALESCE(f.row_status,0)=0
    AND k.id_dt=1 AND k.id_dl=6 AND COALESCE(k.id_korektyref,0)=0 AND k.id_faktury_zal=f.id
    AND COALESCE(k.proforma,0)=0 AND COALESCE(k.koncowa,0)=0 AND COALESCE(k.row_status,0)=0
    AND k.id_oddzial=f.id_oddzial AND k.a_id <=> f.a_id AND NULLIF(TRIM(k.nrdok),'') IS NOT NULL
    AND EXISTS (SELECT 1 FROM {db}.`dk_faktury_pr` p JOIN {db}.`dk_faktury_pr` b
        ON b.id=p.id_korekty_pr AND b.id_dokumentu=f.id AND b.id_korekty_prf=p.id
        WHERE p.id_dokumentu=k.id)";
    /// <summary>
    /// Returns the id of the first detached correction of basis other than correction, or null if
    /// there is none. A null correction is bound as "0", the value used here to mean no record.
    /// </summary>
    private static async Task<string?> ReadDetachedPurchaseAdvanceCorrectionAsync(string basis,string? correction,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        string db=DatabaseSession.Identifier(info.Database);
        DbCommand command=DatabaseSession.Command(connection,transaction,
            "SELECT k.id "+DetachedPurchaseAdvanceCorrectionRows(db)+" AND f.id=@basis AND k.id<>@correction LIMIT 1");
        await using(command)
        {
            BusinessDb.AddWithValue(command.Parameters,"@basis",basis);
            BusinessDb.AddWithValue(command.Parameters,"@correction",correction??"0");
            object? result=await command.ExecuteScalarAsync(ct);
            return result==null?null:Convert.ToString(result,CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Either an ordinary correction found by HasFinalCorrectionAsync or a detached one counts as a
    /// correction.
    /// </summary>
    private static async Task<bool> HasPurchaseAdvanceCorrectionAsync(string id,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)=>
        await HasFinalCorrectionAsync(id,null,connection,transaction,info,ct)
        ||await ReadDetachedPurchaseAdvanceCorrectionAsync(id,null,connection,transaction,info,ct)!=null;
    /// <summary>
    /// Once a basis advance has any correction, its amounts and positions may only change through
    /// that correction.
    /// </summary>
    private static async Task RequireMutablePurchaseAdvancePositionsAsync(string id,IReadOnlyDictionary<string,string>? row,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        if(IsPurchaseAdvanceBasis(row)&&await HasPurchaseAdvanceCorrectionAsync(id,connection,transaction,info,ct))
            throw CorrectedPurchaseAdvanceChanged();
    }
    private static ApiException CorrectedPurchaseAdvanceChanged()=>new(
        422,"invoice_purchase_advance_corrected",
        "Ta zaliczka zakupu ma aktywną korektę. Możesz zapisać uwagi, a kwoty, pozycje i dane rozliczenia zmieniaj na korekcie."){IsValidation=true};
    /// <summary>
    /// Points the basis header and each basis line at the correction and its lines. A basis line is
    /// matched to the correction line whose id_korekty_pr names it. Both UPDATE statements run as
    /// one command.
    /// </summary>
    private static async Task LinkPurchaseAdvanceCorrectionDraftAsync(string basis,string id,bool toZero,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        string schema=DatabaseSession.Identifier(info.Database);
        DbCommand update=DatabaseSession.Command(connection,transaction,
            $@"UPDATE {schema}.`dk_faktury` SET id_korekty=@id WHERE id=@basis;
UPDATE {schema}.`dk_faktury_pr` b JOIN {schema}.`dk_faktury_pr` p
    ON p.id_korekty_pr=b.id AND p.id_dokumentu=@id
    SET b.id_korekty_prf=p.id WHERE b.id_dokumentu=@basis");
        await using(update)
        {
            BusinessDb.AddWithValue(update.Parameters,"@id",id);
            BusinessDb.AddWithValue(update.Parameters,"@basis",basis);
            await update.ExecuteNonQueryAsync(ct);
        }
        // A correction to zero must also leave no non-zero quantity on its lines and a gross
        // balance of zero over basis plus correction.
        if(!toZero)return;
        // The result is the count of correction lines whose quantity is not null-safe equal to 0,
        // plus 1 if the summed gross of both documents, rounded to 2 places, is not 0. For
        // example, basis 100.00 plus correction -100.00 with all quantities 0 gives 0 + 0, which
        // passes.
        DbCommand valid=DatabaseSession.Command(connection,transaction,
            $@"SELECT (SELECT COUNT(*) FROM {schema}.`dk_faktury_pr` WHERE id_dokumentu=@id AND NOT (sztuk <=> 0))
    + IF(ROUND(SUM(k_wartosc_brutto),2)=0,0,1)
FROM {schema}.`view_faktury_pr_k` WHERE id_dokumentu IN (@id,@basis)");
        await using(valid)
        {
            BusinessDb.AddWithValue(valid.Parameters,"@id",id);
            BusinessDb.AddWithValue(valid.Parameters,"@basis",basis);
            if(Convert.ToInt32(await valid.ExecuteScalarAsync(ct),CultureInfo.InvariantCulture)!=0)
                throw new ApiException(422,"invoice_purchase_advance_zero_amount","Korekta do zera wymaga zerowych ilości i salda zero w rejestrze zakupu."){IsValidation=true};
        }
    }
    /// <summary>
    /// Enforces the profile of a standalone purchase advance. It must have the purchase type, must
    /// not be final or proforma, and must have no order, correction reference, stock option or
    /// offer. A saved record must be its own advance group (id_faktury_zal equal to its id). An
    /// unsaved one may leave the group empty or "0". A currency other than empty or PLN needs a
    /// valid code and a positive rate.
    /// </summary>
    private static void RequirePurchaseAdvanceHeader(Func<string,string> value,string id,bool saved)
    {
        bool Zero(string key) => value(key) is null or "" or "0";
        string currency=value("waluta_kod");
        if(value("id_dt")!="1"||value("id_dl")!="6"||!Zero("koncowa")||!Zero("proforma")||
           !Zero("id_zamowienia")||!Zero("id_korektyref")||!Zero(PurchaseStockOption)||!Zero("id_oferty")||
           (saved?value("id_faktury_zal")!=id:!Zero("id_faktury_zal")&&value("id_faktury_zal")!=id)||
           (currency is not (null or "" or "PLN")&&(!InvoiceDocumentPolicy.IsCurrencyCode(currency)||
            !InvoiceDocumentPolicy.PositiveRate(value("waluta_kurs")))))
            throw new ApiException(422,"invoice_purchase_advance_profile","Samodzielna zaliczka zakupu zachowuje typ zakupu, walutę i własną grupę. Powiązanie z zamówieniem, dokumentem końcowym, korektą lub magazynem wymaga odrębnego rozliczenia."){IsValidation=true};
    }
    /// <summary>
    /// Re-attaches a stored correction to its basis. The correction must carry a document number,
    /// and the basis must still point at this record. After the stored reference is restored, the
    /// saved state is checked again, so a restore that leaves a broken link fails.
    /// </summary>
    private async Task RestorePurchaseAdvanceCorrectionAsync(FormSessions.Lease lease,PurchaseAdvanceCorrectionBasis basis,IReadOnlyDictionary<string,string> correction,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        FormSessionScope scope=lease.Scope;
        string id=scope.RecordId;
        if(string.IsNullOrWhiteSpace(correction.GetValueOrDefault("nrdok"))||
           basis.Header.GetValueOrDefault("id_korekty")!=id)
            throw PurchaseAdvanceRestoreFailure();
        // The correction's id_korektyref is read as the basis id. This lets a detached correction,
        // whose stored reference is 0, pass the header rules before the reference is restored.
        RequirePurchaseAdvanceCorrectionHeader(basis,name=>name=="id_korektyref"?basis.Id:
            correction.GetValueOrDefault(name));
        await RestoreStoredCorrectionReferenceAsync(lease,basis.Id,basis.Header,correction,true,connection,
            transaction,info,ct);
        await RequireSavedPurchaseAdvanceCorrectionAsync(basis,id,connection,transaction,info,ct);
    }
    /// <summary>
    /// A correction header belongs to its basis advance: a purchase advance (id_dt 1, id_dl 6) of the
    /// basis's own group, branch and contractor that refers to the basis, is neither proforma nor
    /// final, and is live.
    /// </summary>
    private static void RequirePurchaseAdvanceCorrectionHeader(PurchaseAdvanceCorrectionBasis basis,Func<string,string?> value)
    {
        // A key counts as zero when its value is null, empty or "0".
        bool Zero(string key) => value(key) is null or "" or "0";
        // a_id values are compared with null read as an empty string, so two missing contractors
        // match.
        if(value("id_dt")!="1"||value("id_dl")!="6"||value("id_korektyref")!=basis.Id||value("id_faktury_zal")!=basis.Id||
           !Zero("proforma")||!Zero("koncowa")||!Zero("row_status")||
           value("id_oddzial")!=basis.Header.GetValueOrDefault("id_oddzial")||
           (value("a_id")??"")!=(basis.Header.GetValueOrDefault("a_id")??""))
            throw PurchaseAdvanceCorrectionInvalid();
    }
    /// <summary>
    /// The stored correction still meets the header rules, the basis points at it, each of its lines
    /// is linked both ways with a basis line, and the basis has no other correction.
    /// </summary>
    private static async Task RequireSavedPurchaseAdvanceCorrectionAsync(PurchaseAdvanceCorrectionBasis basis,string id,DbConnection connection,DbTransaction transaction,ConnectionInfo info,CancellationToken ct)
    {
        // The correction must still exist. It is re-read rather than taken from the request.
        var stored=await ReadRecord(connection,transaction,info.Database,"dk_faktury",id,true,ct)??throw PurchaseAdvanceCorrectionInvalid();
        RequirePurchaseAdvanceCorrectionHeader(basis,name=>stored.GetValueOrDefault(name));
        var current=await ReadRecord(connection,transaction,info.Database,"dk_faktury",basis.Id,true,ct);
        if(current?.GetValueOrDefault("id_korekty")!=id)throw PurchaseAdvanceCorrectionInvalid();
        string db=DatabaseSession.Identifier(info.Database);
        // The LEFT JOIN finds any correction line that has no basis line pointing back at it
        // through id_korekty_prf. Finding such a line makes the link invalid.
        DbCommand unlinked=DatabaseSession.Command(connection,transaction,
            $@"SELECT 1 FROM {db}.`dk_faktury_pr` p LEFT JOIN {db}.`dk_faktury_pr` b
    ON b.id=p.id_korekty_pr AND b.id_dokumentu=@basis AND b.id_korekty_prf=p.id
WHERE p.id_dokumentu=@id AND b.id IS NULL LIMIT 1");
        await using(unlinked)
        {
            BusinessDb.AddWithValue(unlinked.Parameters,"@id",id);
            BusinessDb.AddWithValue(unlinked.Parameters,"@basis",basis.Id);
            if(await unlinked.ExecuteScalarAsync(ct)!=null)throw PurchaseAdvanceCorrectionInvalid();
        }
        // Passing this correction's id excludes it, so only a second correction fails the check.
        await RequireSinglePurchaseAdvanceCorrectionAsync(basis.Id,id,connection,transaction,info,ct);
    }
    private static ApiException PurchaseAdvanceRestoreFailure()=>new(422,
        "invoice_purchase_advance_restore","Nie można potwierdzić pierwotnej podstawy korekty zaliczki zakupu. "+
        "Sprawdź grupę, nagłówki i powiązania pozycji. Zmiany wycofano."){IsValidation=true};
    /// <summary>
    /// Rejects a basis that already has a correction other than correction. An ordinary correction
    /// is checked first, then a detached one. The detached case names both ids, so the user can
    /// restore its link from the correction form.
    /// </summary>
    private static async Task RequireSinglePurchaseAdvanceCorrectionAsync(string basis,string? correction,DbConnection connection,DbTransaction transaction,
        ConnectionInfo info,CancellationToken ct)
    {
        if(await HasFinalCorrectionAsync(basis,correction,connection,transaction,info,ct))
            throw new ApiException(422,
                "invoice_purchase_advance_duplicate","Ta zaliczka zakupu ma już aktywną korektę. Sprawdź ją przed wystawieniem lub zapisaniem kolejnej."){IsValidation=true};
        if(await ReadDetachedPurchaseAdvanceCorrectionAsync(basis,correction,connection,transaction,info,ct)is string detached)
            throw new ApiException(422,
                "invoice_purchase_advance_duplicate",
                $"Zaliczka zakupu ID {basis} ma odpiętą korektę ID {detached}. Przywróć powiązanie w formularzu korekty przed wystawieniem kolejnej."){IsValidation=true};
    }
    /// <summary>
    /// Every message is given the suffix saying the changes were rolled back.
    /// </summary>
    private static ApiException PurchaseAdvanceCorrectionInvalid(string message=
        "Nie można jednoznacznie powiązać korekty z zapisaną zaliczką zakupu.")=>new(
            422,"invoice_purchase_advance_correction",message+" Zmiany wycofano."){IsValidation=true};
    /// <summary>
    /// For a purchase-line form (dk_faktury_pr:zakup) saved inside a purchase-invoice draft with a
    /// parent context, the private line hook runs instead of the form's fonsaveafter scripts. Every
    /// other form runs fonsaveafter.
    /// </summary>
    private static async Task RunAfterSaveWithPrivatePurchaseStockAsync(
        FormLifecyclePlan plan,PascalExecutionContext after,PascalExecutionContext? parent,SourceFormDraft? draft,
        List<HookRun> runs)
    {
        if(draft?.Module=="04_faktury"&&draft.FormKey=="dk_faktury:idzakupowa"&&
           plan.Form?.Module=="04_faktury"&&plan.Form.Key=="dk_faktury_pr:zakup"&&parent!=null)
        {
            await RunPrivatePurchaseLineAfterSaveAsync(plan,after,parent,runs);
            return;
        }
        await FormLifecyclePlan.RunAsync(plan.Scripts,"fonsaveafter",after,runs);
    }
}
