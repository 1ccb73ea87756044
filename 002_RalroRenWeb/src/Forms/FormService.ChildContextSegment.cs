/*
 * Runs context-menu actions chosen on rows of a form's child table and reads document position
 * rows under row locks. ChildContextSegmentAsync checks the selection, takes a session lease for
 * the parent record and finds the chosen action in the source menu. It then tries dedicated
 * handlers in a fixed order, and otherwise falls back to the generic or read-only child path.
 * Flows that pause for a virtual list dialog keep their pending state in concurrent dictionaries
 * keyed by dialog token. When the answer arrives, that state is checked against the session,
 * scope, source, action key, selection, source hash and parent version.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Removes entries past their deadline or whose owner token was cancelled, disposing their flow
    /// and revoking their dialog. It then opens a list record dialog and registers it under its
    /// token, so the caller receives both the command to open and the token to send back.
    /// </summary>
    private async Task<NavigationContextResult> IssueChildRecordDialogAsync(
        ChildSourcePending pending,IReadOnlyList<string> arguments,SourceRuntimeBuffers buffers,
        CancellationToken owner,CancellationToken ct)
    {
        // Dispose flows abandoned after their deadline or by their owner.
        foreach(string key in _childRecordDialogs.Where(pair=>pair.Value.Pending.Expires<DateTimeOffset.UtcNow || pair.Value.Owner.IsCancellationRequested).Select(pair=>pair.Key))
            if(_childRecordDialogs.TryRemove(key,out ChildRecordDialog? stale))
            {stale.Pending.Flow?.Dispose();RevokeListRecordDialog(key,stale.Command);}
        // At most 64 open record dialogs in total and 8 per pending flow; over either limit the
        // user gets a 429 and must close earlier windows.
        if(_childRecordDialogs.Count>=64||pending.Dialogs.Count>=8)
            throw new ApiException(429,"child_context_dialog_limit","Zamknij wcześniejsze okna.");
        ListVirtualDialog dialog=await OpenListRecordDialogAsync(pending.Scope,arguments,buffers,ct,owner);
        // TryAdd fails if the token is already registered. The dialog just opened is then revoked
        // so it does not stay open without an entry.
        if(!_childRecordDialogs.TryAdd(dialog.Token,
            new ChildRecordDialog(pending,arguments.ToArray(),dialog.Command,owner)))
        {RevokeListRecordDialog(dialog.Token,dialog.Command);throw new ApiException(409,"child_context_expired","Nie udało się otworzyć okna.");}
        return new NavigationContextResult(false,false,[]){OpenRequested=dialog.Command,DialogToken=dialog.Token};
    }

    /// <summary>
    /// Returns the position rows of one parent document keyed by their id, each row a
    /// column-to-value map, inside the caller's transaction. FOR UPDATE locks the rows until that
    /// transaction ends. Any limit breach throws, and the message says the changes were rolled
    /// back.
    /// </summary>
    private static async Task<Dictionary<string,Dictionary<string,string?>>> ReadDocumentQuantityRows(
        DbConnection c,DbTransaction tx,string parent,CancellationToken ct,string table="dk_dokumenty_pr")
    {
        Dictionary<string,Dictionary<string,string?>> result=new();
        // Running total of value lengths across all rows read so far, not per row.
        long characters=0;
        // Asking for 1001 rows, one more than the cap, is what lets the loop notice a document
        // with more than 1000 positions.
        await using DbCommand command=BusinessDb.Command(
            "SELECT * FROM "+table+" WHERE id_dokumentu=@parent ORDER BY id LIMIT 1001 FOR UPDATE",c,tx);
        BusinessDb.AddWithValue(command.Parameters,"@parent",parent);
        await using DbDataReader reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))
        {
            // Reaching this line with 1000 rows already stored means the 1001st row exists, so the
            // whole read fails instead of returning a truncated list.
            if(result.Count>=1000)
                throw new ApiException(422,"document_quantity_limit","Operacja obsługuje do 1000 pozycji dokumentu. Zmiany wycofano.");
            // Column names are matched case-insensitively, so the lookup of "id" below works
            // whatever case the provider reports.
            Dictionary<string,string?> row=new(StringComparer.OrdinalIgnoreCase);
            for(int i=0;i<reader.FieldCount;i++)
            {
                row[reader.GetName(i)]=StoredValue(reader,i);
                characters+=row[reader.GetName(i)]?.Length??0;
            }
            // Checked after every row against the cumulative total, e.g. three rows of 6 million
            // characters fail on the third.
            if(characters>16_000_000)
                throw new ApiException(422,"document_quantity_limit","Dane dokumentu przekraczają limit bezpiecznej operacji. Zmiany wycofano.");
            string id=row["id"]??"";
            // The id must be a canonical positive decimal. NumberStyles.None rejects signs and
            // spaces; the round-trip comparison rejects "007", which parses to 7 but prints as
            // "7". TryAdd rejects duplicates, and a null id becomes "" and fails to parse.
            if(!long.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out long identity)
               ||identity<=0||identity.ToString(CultureInfo.InvariantCulture)!=id||!result.TryAdd(id,row))
                throw new ApiException(422,"document_quantity_identity",
                    "Pozycja dokumentu ma niepoprawny identyfikator. Zmiany wycofano.");
        }
        return result;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the source identity and its unformatted XML. It is stored with a
    /// pending training dialog and compared when the dialog answers, so any change to the source is
    /// detected.
    /// </summary>
    private static string ChildTrainingXml(LegacyFormShowTable source)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            source.SourceIdentity+"|"+source.Source.ToString(System.Xml.Linq.SaveOptions.DisableFormatting))));

    /// <summary>
    /// Dispatches a child-row action. The branches run in order and the first that matches handles
    /// the request, so moving a check changes which handler sees it. A non-null referenceReply or
    /// PreviewEntry marks a continuation and skips most dedicated handlers.
    /// </summary>
    private async Task<NavigationContextResult> ChildContextSegmentAsync(
        string module,string key,string parentId,ChildContextRequest request,CancellationToken ct,
        SourceReferenceChildReply? referenceReply=null)
    {
        ValidateId(parentId,true);
        // An empty list passes here: emptiness is checked further down, because toolbar actions
        // and "$init/" keys run without a selection.
        if(request.SelectedIds==null||request.SelectedIds.Count>200||
            request.SelectedIds.Distinct(StringComparer.Ordinal).Count()!=request.SelectedIds.Count||
            request.SelectedIds.Any(id=>!SourceListRow.ValidPhysical(id)))
            throw new ApiException(400,"child_selection_invalid","Zaznacz od 1 do 200 rekordów tej tabeli.");
        SourceListCellReferences.ValidateFirstPage(request.FirstCellPage);
        // The selection is replaced with a fresh array, and the cell pages are rebuilt for exactly
        // the selected ids.
        request=request with{SelectedIds=request.SelectedIds.ToArray(),
            CellPages=SourceListCellReferences.Copy(request.SelectedIds,request.CellPages)};
        LicenseStatus license=await RequireLicense(ct)??throw new ApiException(403,"license_required","Nie można potwierdzić licencji.");
        DatabaseStatus status=await database.GetStatusAsync(ct);
        // The scope ties the lease to database, module, key and parent id. The lease is released
        // when the method returns.
        FormSessionScope scope=FormSessionScope.From(status,module,key,parentId);
        using FormSessions.Lease lease=await _sessions.AcquireAsync(request.SessionId,scope,ct);
        RequireProgramAccess(lease.Plan.Form,license);
        LegacyFormShowTable source=ChildMenuSource(lease,request.SourceIdentity,true,false);
        // The key must match exactly; SingleOrDefault also throws if two actions share the key.
        NavigationContextAction action=ChildActions(lease,source)
            .SingleOrDefault(a=>String.Equals(a.Key,request.Key,StringComparison.Ordinal))
            ?? throw new ApiException(404,"child_context_missing","Nie znaleziono opcji w źródłowym menu tabeli.");
        if(request.PreviewEntry==null&&referenceReply==null)
        {
            SourceChildRelationAttach? relation=SourceChildRelationAttach.Match(module,lease.Plan.Form.Table,source,action);
            if(relation!=null)
                return await AttachChildRelationAsync(lease,source,action,request,license,relation,ct);
        }
        if(request.PreviewEntry==null&&referenceReply==null&&SourceCampaignRecipients.Matches(module,lease.Plan.Form.Table,source,action))
            return await AddCampaignRecipientsAsync(lease,source,action,request,license,ct);
        // Selection results are only consumed by the relation and campaign handlers above, so they
        // are refused for every later branch.
        if(request.SelectionToken!=null||request.SelectedId!=null||request.SelectedTab!=0)
            throw new ApiException(400,"child_relation_selection","Ta opcja nie przyjmuje wyniku wyboru powiązania.");
        // With no rows selected, only toolbar actions and keys starting with "$init/" may
        // continue.
        if(request.SelectedIds.Count==0&&!action.Toolbar&&!request.Key.StartsWith("$init/",StringComparison.Ordinal))
            throw new ApiException(400,"child_selection_invalid","Zaznacz od 1 do 200 rekordów tej tabeli.");
        if(request.PreviewEntry==null&&SourceReservationDocument.Action(module,source,action))
            return await OpenReservationDocumentAsync(lease,source,action,request,license,ct);
        if(request.PreviewEntry==null&&referenceReply==null&&SourceInvoiceProductRows.List(module,source)
           &&SourceInvoiceProductRows.Change(action) is (string effect,int product))
            return await UpdateInvoiceProductsAsync(lease,source,action,request,license,(effect,product),ct);
        // Source row keys are only accepted by the reservation and invoice-product handlers above.
        if(request.SourceRow!=null||request.SourceRows!=null)
            throw new ApiException(400,"child_selection_invalid","Ta akcja nie przyjmuje klucza wiersza widoku.");
        // Cart grouping is taken natively only when the script's hook search reports
        // "missing-in-uses"; the prepared script is passed on to GroupCartAsync.
        if(request.PreviewEntry==null&&referenceReply==null&&CartGroupAction(scope,source,action)
           &&SourceChildMenuActions.Script(source) is string catalogUnit
           &&pascalRuntime.WithHostCapabilities(NavigationPascalHost.Capabilities).Prepare(
               catalog.ResolveScript(module,catalogUnit),[action.Handler]) is var prepared
           &&prepared.DescribeHookSearch(action.Handler).Status=="missing-in-uses")
            return await GroupCartAsync(lease,source,action,request,prepared,ct);
        if(request.PreviewEntry==null&&IsSmsContactAction(module,source,action))
            return await OpenSmsContactAsync(lease,source,action,request,license,ct);
        // A preview entry writes values, so it is refused on a read-only license or form.
        if(request.PreviewEntry!=null&&(license.ReadOnly||IsReadOnlyForm(lease.Context)))
            throw ReadOnlyFormFailure();
        if(action.Kind=="labels"&&request.PreviewEntry==null)
            return await ChildLabelsAsync(lease,source,action,request,license,ct);
        // On purchase corrections the position table allows no preview, XML update or receipt
        // action; anything else opens read-only.
        if(InvoiceChildService.IsPurchaseCorrection(lease.Context)&&InvoiceChildService.PurchaseCorrectionTable(source))
        {
            if(request.PreviewEntry!=null||action.Kind=="xml-update"||SourcePurchaseReceipt.Matches(scope,source,action))
                throw PurchaseCorrectionPositionFailure();
            return await ChildReadOnlyContextAsync(lease,source,request,scope,action,ct,referenceReply);
        }
        if(action.Kind=="xml-update"&&request.PreviewEntry==null)
            return await ChildXmlUpdateAsync(lease,source,action,request,scope,ct);
        // Only for an unsaved parent ("0"); a null result from the scanner attempt falls through
        // to the next checks.
        if(parentId=="0"&&!license.ReadOnly&&!IsReadOnlyForm(lease.Context)&&referenceReply==null
           &&await TryOpenDraftChildScannerAsync(lease,source,request,action,ct) is {} scanner)
            return scanner;
        if(parentId=="0"&&request.PreviewEntry==null&&!license.ReadOnly&&!IsReadOnlyForm(lease.Context)
           &&SourcePurchaseReceipt.Matches(scope,source,action))
            return await RunChildContextAsync(request,lease,source,scope,referenceReply,ct);
        // && binds tighter than ||: this means either an unsaved parent whose source depends on
        // it, or a read-only form or license for any action other than the training contact.
        if(parentId=="0"&&!SourceUnsavedChildren.Independent(source)
            ||(IsReadOnlyForm(lease.Context)||license.ReadOnly)
               && !RalroRen.Web.Navigation.SourceTrainingContact.Matches(module,"dk_u_szkolenia",action))
            return await ChildReadOnlyContextAsync(lease,source,request,scope,action,ct,referenceReply);
        // Sources that are not the training participants table, and actions the training adapter
        // does not support (except the contact), use the generic child path.
        if(!SourceChildTrainingActions.Matches(module,lease.Plan.Form.Table,source)
            ||!SourceChildTrainingActions.Supports(action)&&!RalroRen.Web.Navigation.SourceTrainingContact.Matches(module,"dk_u_szkolenia",action))
            return await RunChildContextAsync(request,lease,source,scope,referenceReply,ct);
        // A contact action that is not visible does not return here and continues to the checks
        // below.
        if(RalroRen.Web.Navigation.SourceTrainingContact.Matches(module,"dk_u_szkolenia",action)&&action.Visible)
            return await ChildTrainingContactAsync(lease,source,action,request,scope,ct);
        if(license.ReadOnly)throw RalroRen.Web.Licensing.LicenseService.ReadOnlyFailure();
        if(IsReadOnlyForm(lease.Context))throw ReadOnlyFormFailure();
        ReceiveRelatedValues(lease,request.Values);
        if(!LegacyChildActions.Allows(source,"edit"))
            throw new ApiException(403,"child_action_disabled",
                "Źródłowy XML nie udostępnia tej akcji tabeli.");
        ChildTrainingPending? pending=null;
        if(!SourceChildTrainingActions.Supports(action)||!action.Visible)
            throw new ApiException(422,"child_context_unsupported",
                "Ta źródłowa opcja tabeli wymaga osobnego adaptera.");
        // Finance rebuild runs natively when the script lacks the hook; otherwise the script runs
        // through the generic path without a reference reply.
        if(SourceChildTrainingActions.RebuildFinance(action)&&request.PreviewEntry==null&&referenceReply==null)
        {
            if(pascalRuntime.WithHostCapabilities(NavigationPascalHost.Capabilities).Prepare(
               catalog.ResolveScript(module,"uczestnicy_list.pas"),[action.Handler]).DescribeHookSearch(action.Handler).Status=="missing-in-uses")
                return await RebuildTrainingFinanceAsync(lease,source,request,license,ct);
            return await RunChildContextAsync(request,lease,source,scope,null,ct);
        }
        string xml=ChildTrainingXml(source);
        // A dialog token means this request answers a dialog opened earlier. Any mismatch in
        // session, scope, source, key, selection or cell pages gives "expired"; a changed source
        // hash or parent version gives "changed".
        if(request.DialogToken is {} token)
        {
            if(!_childTrainingPending.TryGetValue(token,out pending)||!IsListVirtualDialogAlive(token,scope)||pending.Session!=lease.Id
               ||pending.Scope!=scope||pending.Source!=source.SourceIdentity||pending.Key!=request.Key
               ||!pending.Ids.SequenceEqual(request.SelectedIds)||!SourceListCellReferences.Same(pending.CellPages,request.CellPages))
                throw new ApiException(409,"child_context_expired","Okno nie odpowiada tej tabeli, rodzicowi lub zaznaczeniu.");
            if(pending.Xml!=xml||pending.ParentVersion!=lease.Version)
                throw new ApiException(409,"child_context_changed","Rodzic lub źródło tabeli zmieniło się. Otwórz opcję ponownie.");
        }
        // The participants' action runs in one transaction (TrainingParticipantsAction); the rows it read, the script
        // hashes and the dialog target stay on it for the dialog a script may ask for.
        TrainingParticipantsAction training=new(){call=new(){service=this,module=module,request=request,parentId=parentId},
            lease=lease,scope=scope,source=source,action=action,pending=pending};
        try
        {
            // If the script asks for a virtual dialog, NavigationOpenRequired escapes this call
            // and is handled by the catch below.
            return await database.MutateAsync(configuration,training.RunAsync,true,ct);
        }
        catch(NavigationOpenRequired ask)when(ask.Virtual&&request.DialogToken==null&&ask.Table==training.target&&training.before!=null&&training.hashes!=null)
        {
            foreach(string stale in _childTrainingPending.Where(p=>!IsListVirtualDialogAlive(p.Key,p.Value.Scope)).Select(p=>p.Key).ToArray())
                _childTrainingPending.TryRemove(stale,out _);
            if(_childTrainingPending.Count>=64)throw new ApiException(429,"child_context_limit","Zamknij wcześniejsze okna tej tabeli.");
            ListVirtualDialog dialog=await OpenListVirtualDialogAsync(scope,ask.Table,ct);
            // This entry holds what the answering request is compared against above, including a
            // fingerprint of the rows read before the dialog.
            _childTrainingPending[dialog.Token]=new ChildTrainingPending(lease.Id,scope,source.SourceIdentity,request.Key,
                request.SelectedIds.ToArray(),lease.Version,xml,training.hashes,
                RalroRen.Web.Navigation.NavigationListActionService.TrainingFingerprint(training.before)){CellPages=request.CellPages};
            return new NavigationContextResult(false,false,[]){DialogToken=dialog.Token,OpenRequested=dialog.Command};
        }
    }

    /// <summary>
    /// Opens the contact linked to one training participant. It refuses input values and dialog
    /// answers and needs no modal flow in progress. It checks that the handler is the script's
    /// handoff to the contact and that the participant still belongs to this parent before reading
    /// the link.
    /// </summary>
    private async Task<NavigationContextResult> ChildTrainingContactAsync(
        FormSessions.Lease lease,LegacyFormShowTable source,NavigationContextAction action,ChildContextRequest request,
        FormSessionScope scope,CancellationToken ct)
    {
        if(request.SelectedIds.Count!=1)
            throw new ApiException(400,"training_contact_selection","Zaznacz dokładnie jednego uczestnika, aby otworzyć jego kontakt.");
        if(request.DialogToken!=null||request.Values is {Count:>0})
            throw new ApiException(400,"training_contact_request","Odczyt kontaktu nie przyjmuje wartości ani zwrotu innego okna.");
        _modalFlows.RequireIdle(lease.Id);
        // The handler must be the source handoff to the participant's contact (uczestnicy_list's
        // otworzFirma delegating with dk_firmy, dk_u_szkolenia, a_id); the contact is then opened
        // here rather than by the script.
        SourceTrainingContact.RequireSource(pascalRuntime.WithHostCapabilities(NavigationPascalHost.Capabilities)
            .Prepare(catalog.ResolveScript(scope.Module,"uczestnicy_list.pas"),[action.Handler]),action.Handler);
        return await database.QueryAsync(async(c,tx,info,token)=>
        {
            LicenseStatus license=await RequireLicense(token)??throw new ApiException(403,"license_required","Nie można potwierdzić licencji.");
            string participant=request.SelectedIds[0];
            // The participant must still belong to this training before its contact link is read.
            Dictionary<string,string> parent=await ChildParentAsync(lease,source,c,tx,info,token);
            await RequireChildRowAsync(source,scope.RecordId,participant,parent,c,tx,info,token);
            string contact=await SourceTrainingContact.ContactId(c,tx,participant,token);
            // A participant without a valid contact id gets an info message instead of an error.
            if(!SourceListRow.ValidPhysical(contact))
                return new NavigationContextResult(true,false,[new PascalMessage("info","Uczestnik nie ma powiązanego kontaktu.")]);
            return new NavigationContextResult(true,false,[])
                {OpenRequested=await OpenTrainingContactAsync(scope,contact,c,tx,info,license,token)};
        },ct);
    }

    /// <summary>
    /// Runs the action's SQL statements on the selected rows of a saved, editable document in one
    /// mutation transaction. Afterwards it refreshes the saved invoice draft state when the update
    /// returned rows.
    /// </summary>
    private async Task<NavigationContextResult> ChildXmlUpdateAsync(
        FormSessions.Lease lease,LegacyFormShowTable source,NavigationContextAction action,ChildContextRequest request,
        FormSessionScope scope,CancellationToken ct)
    {
        // Binds the action's XML source for diagnostics raised inside this method.
        using var diagnostic=XmlDiagnosticContext.Bind(action.XmlSource);
        if(scope.RecordId=="0"||IsReadOnlyForm(lease.Context))
            throw ReadOnlyFormFailure();
        if(!action.Supported||!action.Visible||!SourceChildMenuActions.SupportsXmlUpdate(source)
           || !SourceChildXmlUpdate.HasSelectedKey(source,action))
            throw new ApiException(422,"child_xml_update_unsupported",
                action.UnsupportedReason??"Polecenie SQL wymaga zapisanego dokumentu, uprawnienia do edycji i klucza zaznaczonej pozycji.");
        if(request.DialogToken!=null||request.InputToken!=null||request.Answer!=null)
            throw new ApiException(400,"child_xml_update_input","Ta akcja SQL nie przyjmuje odpowiedzi okna.");
        // Each statement is paired with its parsed native form. _onlyHide below is true only when
        // every statement is a guarded hide, and also when there are no statements at all.
        var statements=action.SqlStatements.Select(sql=>(sql,Native:SourceNativeXmlUpdate.ReadPhysical(sql))).ToArray();
        // The statements run on the selected rows in one transaction (FormService.ChildXmlUpdate); any
        // failed check there rolls the whole update back.
        ChildXmlUpdateClosure update=new(){_this=this,_lease=lease,_source=source,_scope=scope,_request=request,
            _action=action,_statements=statements,_onlyHide=statements.All(statement=>statement.Native.GuardedHide),
            _permissions=database,_accountPermissions=configuration,_licenses=_programs};
        NavigationContextResult result=await database.MutateAsync(configuration,
            (c,tx,info,token)=>update.RegistryChildApplicationAsync(c,tx,info,token,null!),true,ct);
        // This runs after MutateAsync has returned. When refreshed rows were set, the invoice
        // draft captured in the transaction is expected to be set too.
        if(update._refreshedRows!=null)
            _invoiceDrafts.InitializeSaved(lease.Id,lease.Scope,update._refreshedRows,
                update._invoiceDraft!.AllowSavedAdd,update._invoiceDraft.AllowSavedRemove);
        return result;
    }
}
