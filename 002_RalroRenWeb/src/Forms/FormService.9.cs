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
    private async Task<NavigationContextResult> IssueChildRecordDialogAsync(
        ChildSourcePending pending,IReadOnlyList<string> arguments,SourceRuntimeBuffers buffers,
        CancellationToken owner,CancellationToken ct)
    {
        // Dispose flows abandoned after their deadline or by their owner.
        foreach(string key in _childRecordDialogs.Where(pair=>pair.Value.Pending.Expires<DateTimeOffset.UtcNow || pair.Value.Owner.IsCancellationRequested).Select(pair=>pair.Key))
            if(_childRecordDialogs.TryRemove(key,out ChildRecordDialog? stale))
            {stale.Pending.Flow?.Dispose();RevokeListRecordDialog(key,stale.Command);}
        // At most 64 open child record dialogs in total and 8 per pending flow. Expired and
        // abandoned entries were removed just above, so only live ones count.
        if(_childRecordDialogs.Count>=64||pending.Dialogs.Count>=8)
            throw new ApiException(429,"child_context_dialog_limit","Zamknij wcześniejsze okna.");
        ListVirtualDialog dialog=await OpenListRecordDialogAsync(pending.Scope,arguments,buffers,ct,owner);
        // If the token is already registered, the freshly opened dialog is revoked before throwing
        // so it does not stay open without an entry.
        if(!_childRecordDialogs.TryAdd(dialog.Token,
            new ChildRecordDialog(pending,arguments.ToArray(),dialog.Command,owner)))
        {RevokeListRecordDialog(dialog.Token,dialog.Command);throw new ApiException(409,"child_context_expired","Nie udało się otworzyć okna.");}
        return new NavigationContextResult(false,false,[]){OpenRequested=dialog.Command,DialogToken=dialog.Token};
    }
    private async Task BindSpecializedChildCellsAsync(
        NavigationPascalHost host,FormSessions.Lease lease,LegacyFormShowTable source,ChildContextRequest request,
        NavigationContextAction action,DbConnection c,DbTransaction tx,ConnectionInfo info,LicenseStatus license,CancellationToken ct)
    {
        SourceDataModuleCalls scan=SourceDataModuleCalls.ChildContextOpen(action);
        foreach(string call in scan.Calls)
        {
            DataModuleBindings? bindings=host.DataModuleBindings(call);
            ChildLegacyRelatedPlan? catalog=ChildLegacyRelatedOpen.Plan(source,lease.Plan.Form.Table,bindings);
            // Report actions of TraningBonusPayRER on the Uczestnicy form use a keyed training
            // plan instead of the generic related plan.
            if(call.Equals("TraningBonusPayRER",StringComparison.OrdinalIgnoreCase)&&lease.Plan.Form.Table.Equals("Uczestnicy",StringComparison.OrdinalIgnoreCase)
               &&(action.Caption??"").Contains("Raport",StringComparison.OrdinalIgnoreCase))
                catalog=lease.Plan.Reads.KeyedTraining("dk_trainee_d_bon","dk_id")
                    ?.PositionPlan(DelphiCode.NormalizeSql(action.Caption+" "+action.Handler));
            string root=lease.Plan.Reads.SchemaTable??lease.Plan.Form.Table;
            string unique=lease.Plan.Reads.SchemaUniqueColumn??"id";
            RalroRen.Web.Navigation.SourceQueryExampleParser.ReadOrder parentOrder=SourceQueryExampleParser.ReadOrder.From(
                RalroRen.Web.Navigation.SourceQueryExampleParser.GenericQuery.Order(
                    lease.Plan.Reads.Parent,lease.Plan.Form.Table),bindings);
            SqlPlan? catalogPlan=null;
            // Without data module bindings a catalog query is built only when the host has IBT
            // bound. The visibility trigger is compiled when present, otherwise the plain
            // visibility filter is qualified against the schema table.
            if(bindings==null)
            {
                if(host.IsBound("IBT"))
                {
                    DelphiTrigger generic=DelphiTrigger.Compile(lease.Plan.Form.Table,action.Visibility);
                    SqlPlan preVisibility=generic.Triggers.Count==0
                        ?RalroRen.Web.Navigation.SourceQueryExampleParser.QueryFor(lease.Plan.Form.Table,
                            RalroRen.Web.Navigation.UiRelationPaths.QualifyFilterTables(action.Visibility,root,lease.Plan.Aliases),
                            parentOrder.Expression,unique)
                        :BoundFormTrigger(host,action.Visibility,lease.Plan.Form.Table,true);
                    catalogPlan=ChildSpecializedPlan.CatalogQuery(
                        lease.Plan.Form.Table,preVisibility.With,preVisibility.Where,preVisibility.Parameters,
                        lease.Plan.Reads,unique);
                    catalog=new ChildLegacyRelatedPlan(catalogPlan.With,catalogPlan.Sql,catalogPlan.Parameters);
                }
            }
            if(catalog!=null)
            {
                // The training id is bound only when exactly one row is selected. With several
                // rows or none it stays null.
                string? trainingId=request.SelectedIds.Count==1?request.SelectedIds[0]:null;
                // IBT is reset before each call, so a flag left by a previous call does not leak
                // into this one.
                host.ResetBool("IBT",call,bindings?.Boolean("IBT",false)??false);
                using DbCommand ci=BusinessDb.Command(catalog.Sql,c,tx,30);
                foreach(KeyValuePair<string,object?> p in catalog.Parameters)
                    if(p.Key=="@tid")ci.Parameters.Add(BusinessDb.TypedParameter(ci,p.Key,trainingId,host.RawInfo(call,"dk_tid")));
                    else BusinessDb.AddWithValue(ci.Parameters,p.Key,p.Value);
                using DbDataReader ri=await ci.ExecuteReaderAsync(ct);
                // No row, or an empty normalised key, means the record is not found and no values
                // are written.
                string key=(await ri.ReadAsync(ct))?SourceUnsavedChildren.Normalize(StoredValue(ri,0)):"";
                bool found=key.Length>0;
                if(found)
                {
                    host.WriteString("IBT",call,"IDV",key);
                    host.WriteString("IBT",call,"AWEWE",StoredValue(ri,1));
                    bool guardedVisibility=call.Equals("TraningBonusPayRER",StringComparison.OrdinalIgnoreCase)&&lease.Plan.Form.Table.Equals("dk_u_szkolenia",StringComparison.OrdinalIgnoreCase);
                    await host.DispatchAsync(call,"OnFilterRecord",true,ct);
                    // When the script's last adapter decision was a trigger, selection or join,
                    // the script's own w_filtrze result decides visibility. Otherwise the catalog
                    // WHERE is matched against the request values, except for the guarded
                    // TraningBonusPayRER case.
                    if(host.LastAdapterDecision(call)?.Operation=="trigger"||host.LastAdapterDecision(call)?.Operation=="selection"||host.LastAdapterDecision(call)?.Operation=="join")
                        found=host.Read("IBT",call,"w_filtrze").Boolean;
                    else if(!guardedVisibility&&catalogPlan!=null)
                        found=SourceRecordVisibility.MatchesAll(request.Values,
                            new SqlPlan("",lease.Plan.Form.Table,catalogPlan.Where,catalogPlan.Parameters),
                            null,info.Backend,StoredValue);
                }
                if(found)
                foreach(KeyValuePair<string,string?> b in scan.InitialValues(catalog.RelatedTable,String.IsNullOrEmpty(trainingId)))
                    host.WriteString("IBT",call,b.Key.Replace("\0",""),b.Key.Contains("\0")?
                        source.FirstField(lease.Plan.Form.Table,lease.Plan.Reads,unique,bindings,call)?.Single?.InitialValue
                        :b.Value);
            }
        }
    }

    private static async Task<Dictionary<string,Dictionary<string,string?>>> ReadDocumentQuantityRows(
        DbConnection c,DbTransaction tx,string parent,CancellationToken ct)
    {
        Dictionary<string,Dictionary<string,string?>> result=new();
        long characters=0;
        await using DbCommand command=BusinessDb.Command(
            "SELECT * FROM dk_dokumenty_pr WHERE id_dokumentu=@parent ORDER BY id LIMIT 1001 FOR UPDATE",c,tx);
        BusinessDb.AddWithValue(command.Parameters,"@parent",parent);
        await using DbDataReader reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))
        {
            // The query asks for 1001 rows so that reading a 1001st row proves the document has
            // more than 1000 positions. Throwing here aborts the caller's transaction, so no
            // position is updated partially.
            if(result.Count>=1000)
                throw new ApiException(422,"document_quantity_limit","Operacja obsługuje do 1000 pozycji dokumentu. Zmiany wycofano.");
            Dictionary<string,string?> row=new(StringComparer.OrdinalIgnoreCase);
            for(int i=0;i<reader.FieldCount;i++)
            {
                row[reader.GetName(i)]=StoredValue(reader,i);
                characters+=row[reader.GetName(i)]?.Length??0;
            }
            // The character total accumulates across all rows read so far, not per row. The check
            // runs after each full row, so one row may push the total past 16,000,000 before the
            // operation is refused.
            if(characters>16_000_000)
                throw new ApiException(422,"document_quantity_limit","Dane dokumentu przekraczają limit bezpiecznej operacji. Zmiany wycofano.");
            string id=row["id"]??"";
            // The id must be a canonical positive decimal. Round-tripping through long rejects
            // forms like "007", "+7" or "0", and TryAdd rejects a duplicate id, so each key maps
            // to exactly one row.
            if(!long.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out long identity)
               ||identity<=0||identity.ToString(CultureInfo.InvariantCulture)!=id||!result.TryAdd(id,row))
                throw new ApiException(422,"document_quantity_identity",
                    "Pozycja dokumentu ma niepoprawny identyfikator. Zmiany wycofano.");
        }
        return result;
    }

    /// <summary>
    /// Fingerprint of the grid source: an upper-case hex SHA-256 of its identity, a '|' and its XML
    /// without formatting. A reply to a dialog is refused when this differs from the value stored
    /// when the dialog opened.
    /// </summary>
    private static string ChildTrainingXml(LegacyFormShowTable source)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            source.SourceIdentity+"|"+source.Source.ToString(System.Xml.Linq.SaveOptions.DisableFormatting))));

    private async Task<NavigationContextResult> ChildContextSegmentAsync(
        string module,string key,string parentId,ChildContextRequest request,CancellationToken ct,
        SourceReferenceChildReply? referenceReply=null)
    {
        ValidateId(parentId,true);
        // A null selection, more than 200 ids, duplicates under ordinal comparison, or any id that
        // is not an SQL integer is refused. An empty selection passes here and is checked later,
        // once toolbar and "$init/" actions are known.
        if(request.SelectedIds==null||request.SelectedIds.Count>200||
            request.SelectedIds.Distinct(StringComparer.Ordinal).Count()!=request.SelectedIds.Count||
            request.SelectedIds.Any(id=>!SourceListRow.ValidPhysical(id)))
            throw new ApiException(400,"child_selection_invalid","Zaznacz od 1 do 200 rekordów tej tabeli.");
        SourceListCellReferences.ValidateFirstPage(request.FirstCellPage);
        // The selection and cell pages are copied, so a later comparison against a pending dialog
        // sees the values as they were validated.
        request=request with{SelectedIds=request.SelectedIds.ToArray(),
            CellPages=SourceListCellReferences.Copy(request.SelectedIds,request.CellPages)};
        LicenseStatus license=await RequireLicense(ct)??throw new ApiException(403,"license_required","Nie można potwierdzić licencji.");
        DatabaseStatus status=await database.GetStatusAsync(ct);
        FormSessionScope scope=FormSessionScope.From(status,module,key,parentId);
        using FormSessions.Lease lease=await _sessions.AcquireAsync(request.SessionId,scope,ct);
        RequireProgramAccess(lease.Plan.Form,license);
        LegacyFormShowTable source=ChildMenuSource(lease,request.SourceIdentity,true,false);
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
        if(request.SelectionToken!=null||request.SelectedId!=null||request.SelectedTab!=0)
            throw new ApiException(400,"child_relation_selection","Ta opcja nie przyjmuje wyniku wyboru powiązania.");
        // Only toolbar actions and "$init/" keys may run with no selected row.
        if(request.SelectedIds.Count==0&&!action.Toolbar&&!request.Key.StartsWith("$init/",StringComparison.Ordinal))
            throw new ApiException(400,"child_selection_invalid","Zaznacz od 1 do 200 rekordów tej tabeli.");
        if(request.PreviewEntry==null&&SourceReservationDocument.Action(module,source,action))
            return await OpenReservationDocumentAsync(lease,source,action,request,license,ct);
        if(request.PreviewEntry==null&&referenceReply==null&&SourceInvoiceProductRows.List(module,source)
           &&SourceInvoiceProductRows.Change(action) is (string effect,int product))
            return await UpdateInvoiceProductsAsync(lease,source,action,request,license,(effect,product),ct);
        if(request.SourceRow!=null||request.SourceRows!=null)
            throw new ApiException(400,"child_selection_invalid","Ta akcja nie przyjmuje klucza wiersza widoku.");
        if(request.PreviewEntry==null&&referenceReply==null&&CartGroupAction(scope,source,action)
           &&SourceChildMenuActions.Script(source) is string catalogUnit
           &&pascalRuntime.WithHostCapabilities(NavigationPascalHost.Capabilities).Prepare(
               catalog.ResolveScript(module,catalogUnit),[action.Handler]) is var prepared
           &&prepared.DescribeHookSearch(action.Handler).Status=="missing-in-uses")
            return await GroupCartAsync(lease,source,action,request,prepared,ct);
        if(request.PreviewEntry==null&&IsSmsContactAction(module,source,action))
            return await OpenSmsContactAsync(lease,source,action,request,license,ct);
        // Preview entries write data, so they are refused on a read-only licence or form before
        // any handler runs.
        if(request.PreviewEntry!=null&&(license.ReadOnly||IsReadOnlyForm(lease.Context)))
            throw ReadOnlyFormFailure();
        if(action.Kind=="labels"&&request.PreviewEntry==null)
            return await ChildLabelsAsync(lease,source,action,request,license,ct);
        if(InvoiceChildService.IsPurchaseCorrection(lease.Context)&&InvoiceChildService.PurchaseCorrectionTable(source))
        {
            // On purchase corrections the position table accepts no preview entry, SQL update or
            // receipt action; everything else opens read-only.
            if(request.PreviewEntry!=null||action.Kind=="xml-update"||SourcePurchaseReceipt.Matches(scope,source,action))
                throw PurchaseCorrectionPositionFailure();
            return await ChildReadOnlyContextAsync(lease,source,request,scope,action,ct,referenceReply);
        }
        if(action.Kind=="xml-update"&&request.PreviewEntry==null)
            return await ChildXmlUpdateAsync(lease,source,action,request,scope,ct);
        // A parent id of "0" is an unsaved draft. Scanner and receipt actions may still run on it,
        // while other dependent tables fall back to read-only unless the source is independent.
        if(parentId=="0"&&!license.ReadOnly&&!IsReadOnlyForm(lease.Context)&&referenceReply==null
           &&await TryOpenDraftChildScannerAsync(lease,source,request,action,ct) is {} scanner)
            return scanner;
        if(parentId=="0"&&request.PreviewEntry==null&&!license.ReadOnly&&!IsReadOnlyForm(lease.Context)
           &&SourcePurchaseReceipt.Matches(scope,source,action))
            return await RunChildContextAsync(request,lease,source,scope,referenceReply,ct);
        if(parentId=="0"&&!SourceUnsavedChildren.Independent(source)
            ||(IsReadOnlyForm(lease.Context)||license.ReadOnly)
               && !RalroRen.Web.Navigation.SourceTrainingContact.Matches(module,"dk_u_szkolenia",action))
            return await ChildReadOnlyContextAsync(lease,source,request,scope,action,ct,referenceReply);
        if(!SourceChildTrainingActions.Matches(module,lease.Plan.Form.Table,source)
            ||!SourceChildTrainingActions.Supports(action)&&!RalroRen.Web.Navigation.SourceTrainingContact.Matches(module,"dk_u_szkolenia",action))
            return await RunChildContextAsync(request,lease,source,scope,referenceReply,ct);
        if(RalroRen.Web.Navigation.SourceTrainingContact.Matches(module,"dk_u_szkolenia",action)&&action.Visible)
            return await ChildTrainingContactAsync(lease,source,action,request,scope,ct);
        // The licence is checked before the form, so a read-only licence reports the licence
        // failure first.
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
        if(SourceChildTrainingActions.RebuildFinance(action)&&request.PreviewEntry==null&&referenceReply==null)
        {
            if(pascalRuntime.WithHostCapabilities(NavigationPascalHost.Capabilities).Prepare(
               catalog.ResolveScript(module,"uczestnicy_list.pas"),[action.Handler]).DescribeHookSearch(action.Handler).Status=="missing-in-uses")
                return await RebuildTrainingFinanceAsync(lease,source,request,license,ct);
            return await RunChildContextAsync(request,lease,source,scope,null,ct);
        }
        string xml=ChildTrainingXml(source);
        if(request.DialogToken is {} token)
        {
            // A dialog reply must come from the same live dialog, session, scope, source, action
            // key, ordered selection and cell pages as the request that opened it. Otherwise it is
            // treated as expired.
            if(!_childTrainingPending.TryGetValue(token,out pending)||!IsListVirtualDialogAlive(token,scope)||pending.Session!=lease.Id
               ||pending.Scope!=scope||pending.Source!=source.SourceIdentity||pending.Key!=request.Key
               ||!pending.Ids.SequenceEqual(request.SelectedIds)||!SourceListCellReferences.Same(pending.CellPages,request.CellPages))
                throw new ApiException(409,"child_context_expired","Okno nie odpowiada tej tabeli, rodzicowi lub zaznaczeniu.");
            // A separate code is used when the dialog still matches but the parent version or
            // source XML has moved on, so the client can tell a stale window from a changed
            // record.
            if(pending.Xml!=xml||pending.ParentVersion!=lease.Version)
                throw new ApiException(409,"child_context_changed","Rodzic lub źródło tabeli zmieniło się. Otwórz opcję ponownie.");
        }
        IReadOnlyDictionary<string,string?>? hashes=null,before=null;
        string? target=null;
        try
        {
        return await database.MutateAsync(configuration,async(c,tx,info,ct)=>
            {
                ConnectionInfo session=pending==null?info:pending.ConnectionInfo;
                IReadOnlyDictionary<string,string?>? values=pending?.Values;
                NavigationContextResult result=pending==null
                    ?await OpenContextAsync(lease,source,action,
                        request with{ConnectionInfo=session},license,c,tx,session,ct,referenceReply)
                    :await FinishContextAsync(lease,action,new LegacyContextResult(false,[],null,"context"),c,tx,session,ct:ct);
                if(result.TransactionNeeded)
                {
                    result=await FinishContextAsync(lease,action,await SaveContextAsync(
                        lease,source,action,pending?.TrainingSnapshot??request.TrainingSnapshot,values,c,tx,session,ct),c,tx,session,ct:ct);
                    if(result.HasChanges)
                        Training.PublishSaved(action.Target??action.ListModule??module,
                            action.ListTable??lease.Record.GetValueOrDefault("id_dokumentu"));
                }
                // A first request returns its result directly. A reply to a pending dialog must
                // also prove that the training fingerprint and row hashes are unchanged, otherwise
                // the whole transaction is rolled back with 409.
                if(pending is null)return result;
                if(result.Input!=null
                    ||!String.Equals(After(c,tx,session,action,ct)??"",ChildXmlUpdateScripts.TrainingFingerprint(before??ChildXmlUpdateScripts.Empty),StringComparison.Ordinal)
                    ||hashes!=null&&!HashesMatch(HashRows(result.Buffers,after=>result.VirtualAfterUpdate==true&&String.Equals(after.Document,target,StringComparison.OrdinalIgnoreCase)),hashes))
                    throw new ApiException(409,
                    "child_context_changed","Źródłowa tabela zmieniła się. Otwórz opcję ponownie.");
                return result;
            },true,ct)
        ;}
        catch(NavigationOpenRequired ask)when(ask.Virtual&&request.DialogToken==null&&ask.Table==target&&before!=null&&hashes!=null)
        {
            // Dead dialogs are purged before the 64-entry limit is checked, so closed windows do
            // not count against it.
            foreach(string stale in _childTrainingPending.Where(p=>!IsListVirtualDialogAlive(p.Key,p.Value.Scope)).Select(p=>p.Key).ToArray())
                _childTrainingPending.TryRemove(stale,out _);
            if(_childTrainingPending.Count>=64)throw new ApiException(429,"child_context_limit","Zamknij wcześniejsze okna tej tabeli.");
            ListVirtualDialog dialog=await OpenListVirtualDialogAsync(scope,ask.Table,ct);
            _childTrainingPending[dialog.Token]=new ChildTrainingPending(lease.Id,scope,source.SourceIdentity,request.Key,
                request.SelectedIds.ToArray(),lease.Version,xml,hashes,
                RalroRen.Web.Navigation.NavigationListActionService.TrainingFingerprint(before)){CellPages=request.CellPages};
            return new NavigationContextResult(false,false,[]){DialogToken=dialog.Token,OpenRequested=dialog.Command};
        }
    }

    private async Task<NavigationContextResult> ChildTrainingContactAsync(
        FormSessions.Lease lease,LegacyFormShowTable source,NavigationContextAction action,ChildContextRequest request,
        FormSessionScope scope,CancellationToken ct)
    {
        // A contact opens for exactly one participant and takes no values or dialog reply.
        if(request.SelectedIds.Count!=1)
            throw new ApiException(400,"training_contact_selection","Zaznacz dokładnie jednego uczestnika, aby otworzyć jego kontakt.");
        if(request.DialogToken!=null||request.Values is {Count:>0})
            throw new ApiException(400,"training_contact_request","Odczyt kontaktu nie przyjmuje wartości ani zwrotu innego okna.");
        // Refused while another modal flow of this lease is still pending.
        _modalFlows.RequireIdle(lease.Id);
        return await database.QueryAsync(async(c,tx,_,ct)=>
        {
            NavigationPascalHost host=pascalRuntime.WithHostCapabilities(NavigationPascalHost.Capabilities);
            host.WriteString("Form1","QFUd","TDBGridEh","","LinkTable",lease.Plan.Form.Table);
            Dictionary<string,string> indexes=new(StringComparer.Ordinal);
            long cells=0;
            foreach(NavigationGridColumn column in source.Grid.Columns)
                if(SqlKeysetPager.PhysicalColumn(lease.Plan.Reads,column.Name) is {} physical)
                {
                    indexes[column.Name]=physical;
                    // The cell counter is compared against half the page material limit. Since the
                    // counter is not increased here, only the column setup returning null can fail
                    // this check.
                    if(host.SetupGridIndex(column.Name,1,physical,lease.Plan.Form.Table,column.Width,column.Title)
                           .SetupGridIndex(column.Name,2,column.Name,SqlKeysetPager.LogicalField(lease.Plan.Form.Table,column.Name),
                               column.Width,column.Title)
                       ==null||cells>=SourceListCellReferences.MaximumPageMaterial/2)
                        throw new ApiException(409,"source_grid_column_invalid",
                            "Źródło nie udostępnia jednoznacznej kolumny "+ column.Name+
                            " albo odczyt przekroczył współczesny limit strony.");
                }
            Dictionary<string,string> physicalIndexes=source.PhysicalIndexes(lease.Plan.Reads,indexes);
            SourceColumnWidthPlan widthPlan=source.SourceWidthPlan(lease.Plan.Reads,physicalIndexes);
            widthPlan.Populate(host,"Form1","QFUd");
            ChildSpecializedPlan plan=ChildSpecializedPlan.Compile(lease.Plan,lease.Context,action,
                host,"Form1","QFUd","Table",physicalIndexes,lease.Current,request.Values,request.ConnectionInfo.Backend);
            // The contact plan must not need bound parameters. A plan that does is refused as
            // read-only.
            if(plan.Rows.Parameters.Count!=0||plan.Values.Parameters.Count!=0)
                throw ReadOnlyFormFailure();
            using(DbCommand command=BusinessDb.Command(plan.Rows.Sql,c,tx,30))
            {
                BusinessDb.AddWithValue(command.Parameters,"@document_id",lease.Record.GetValueOrDefault(lease.Plan.Form.RequiredKey!,"0"));
                await using(DbDataReader reader=await command.ExecuteReaderAsync(ct))
                {
                    // The parent row must exist and its second column must be null; otherwise the
                    // contact is treated as read-only.
                    if(!await reader.ReadAsync(ct)||!await reader.IsDBNullAsync(1,ct))
                        throw ReadOnlyFormFailure();
                }
            }
            NavigationBuffers? inputs=null;
            try
            {
                inputs=plan.Inputs.Accepts(request.ConnectionInfo.Backend)
                    ?await childContactInputs.FillAsync(c,tx,request.ConnectionInfo.Backend,plan.Inputs,
                        plan.Inputs.Query.Parameters.Keys,"",1,plan.Inputs.Column=="dk_trainee_d_kon"?2:0,"",ct)
                    :throw ReadOnlyFormFailure();
                // Exactly one input row is expected. When it carries DVDZ, only the value "-1"
                // lets the preview open.
                if(inputs.Count!=1||inputs[0].TryGetValue("DVDZ","0",out object? visible)&&
                    !String.Equals(Convert.ToString(visible,CultureInfo.InvariantCulture),"-1",StringComparison.Ordinal))
                    throw ReadOnlyFormFailure();
                return await OpenSpecializedPreviewAsync(lease,action,plan.View,plan.Values,
                    plan.Values.Query.Parameters.Keys,"",request.ConnectionInfo,request.ViewHandle,request.DialogToken,ct);
            }
            finally{if(inputs!=null)await inputs.DisposeAsync();}
        },ct);
    }

    private async Task<NavigationContextResult> ChildXmlUpdateAsync(
        FormSessions.Lease lease,LegacyFormShowTable source,NavigationContextAction action,ChildContextRequest request,
        FormSessionScope scope,CancellationToken ct)
    {
        using var diagnostic=XmlDiagnosticContext.Bind(action.XmlSource);
        // A record id of "0" is an unsaved document, and SQL updates need a saved one.
        if(scope.RecordId=="0"||IsReadOnlyForm(lease.Context))
            throw ReadOnlyFormFailure();
        if(!action.Supported||!action.Visible||!SourceChildMenuActions.SupportsXmlUpdate(source)
           || !SourceChildXmlUpdate.HasSelectedKey(source,action))
            throw new ApiException(422,"child_xml_update_unsupported",
                action.UnsupportedReason??"Polecenie SQL wymaga zapisanego dokumentu, uprawnienia do edycji i klucza zaznaczonej pozycji.");
        if(request.DialogToken!=null||request.InputToken!=null||request.Answer!=null)
            throw new ApiException(400,"child_xml_update_input","Ta akcja SQL nie przyjmuje odpowiedzi okna.");
        var statements=action.SqlStatements.Select(sql=>(sql,Native:SourceNativeXmlUpdate.ReadPhysical(sql))).ToArray();
        bool onlyHide=statements.All(statement=>statement.Native.GuardedHide);
        List<IReadOnlyDictionary<string,NavigationField>>? refreshedRows=null;
        InvoiceRowDraft? invoiceDraft=null;
        NavigationContextResult result=await database.MutateAsync(configuration,async(c,tx,info,ct)=>
        {
            // The stored VAT field is compared with the lease's copy, so an update against a
            // document changed elsewhere is refused inside the transaction.
            if((await ReadRecordFieldsAsync(c,tx,scope.ModuleArgument,scope.RecordId,true,ct))
               .GetValueOrDefault(SourceInvoiceProductRows.VatField,"0")!=SourceInvoiceProductRows.Vat(lease.Record))
                throw new ApiException(409,"current_record_changed","Tabela lub dokument zmieniła się. Otwórz opcję ponownie.");
            var affected=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            AddAffected scan=(label,count)=>affected[label]=(affected.TryGetValue(label,out int current)?current:0)+count;
            FormChildDataReplacement? replaceData=null;
            if(SourceChildDocumentQuantityAction.Matches(lease.Context,source,action))
            {
                // Module 161 negates the quantity factor and applies the document's marza as the
                // percent. Other modules use 0%; for example, marza 12.5 gives percent 12.5
                // formatted as "12.50".
                decimal factor=scope.ModuleArgument=="161"?-1:1,percent=0;
                if(scope.ModuleArgument=="161"
                    &&RalroRen.Web.Navigation.SourceListColumnFormatter.ParseDecimal(
                        lease.Record.GetValueOrDefault("marza"))is {} value)
                    percent=value;
                foreach(string productTable in new[]{"dk_dokumenty_por","dk_dokumenty_pr","dk_mag_souvenir"})
                {
                    Dictionary<string,Dictionary<string,string?>> rows=await ReadDocumentQuantityRows(c,tx,scope.RecordId,ct);
                    Dictionary<string,(string Difference,string NetGain,string GrossGain)> changes=new(StringComparer.Ordinal);
                    foreach(KeyValuePair<string,Dictionary<string,string?>> row in rows)
                    {
                        Dictionary<string,string?> before=row.Value;
                        Dictionary<string,string?> after=SourceChildDocumentQuantityAction.MarginRow(productTable,before,
                                RalroRen.Web.Navigation.SourceListColumnFormatter.Format(percent,2))
                            .Single().After;
                        // Only the first computed change per position id is kept.
                        if(!changes.ContainsKey(row.Key)
                            &&SourceChildDocumentQuantityAction.Changed(before,after,out string difference,out _,out string net,out string gross))
                            changes[row.Key]=(difference,net,gross);
                    }
                    foreach(Dictionary<string,string?> row in rows.Values)
                    {
                        string parent=Convert.ToString(row["id_dokumentu"],CultureInfo.InvariantCulture)??"";
                        // Rows whose parent differs from the current record, or that have no
                        // change, are skipped.
                        if(!String.Equals(parent,scope.RecordId,StringComparison.Ordinal)
                            ||!changes.TryGetValue(Convert.ToString(row["id"],CultureInfo.InvariantCulture)??"",out var change))continue;
                        await SourceChildDocumentQuantityAction.ApplyAsync(c,tx,productTable,row,change.Difference,change.NetGain,change.GrossGain,
                            scope.ModuleArgument=="161"?"dk_out_log":scope.ModuleArgument=="147"?"dk_retail_log":"dk_fv_log",lease.UserId,ct);
                        scan("zapis_rekordu",1);scan("tabele_podrzedne",1);scan("dziennik",1);
                    }
                }
            }
            else if(SourceChildXmlUpdate.CorrectionRows(source,action,scope.RecordId))
            {
                foreach(string sql in action.SqlStatements)
                {
                    scan("zapis_rekordu",await SourceChildXmlUpdate.CorrectionRowsAsync(c,tx,sql,scope.RecordId,ct));
                    scan("tabele_podrzedne",1);
                    scan("dziennik",1);
                }
            }
            else if(ChildSpecializedXmlContext.LegacyXmlUpdate(lease.Context,source))
            {
                pascalRuntime.WithHostCapabilities(NavigationPascalHost.Capabilities).LoadUnitFile(
                    catalog.ResolveScript(scope.ModuleArgument,SourceChildMenuActions.Script(source)??""));
                replaceData=await database.ReplaceFormRecordDataAsync(c,tx,new FormRecordDataReplacement(
                    lease.Plan.Form.Table,lease.Plan.Form.RequiredKey!,scope.RecordId,tx.IsolationLevel,
                    SourceRecordVisibility.SourceVisibilityTables(lease.Plan,request.ConnectionInfo.Backend),
                    StagingIdentities:[lease.Record.GetValueOrDefault("id_kontrahenta",
                        lease.Record.GetValueOrDefault("ID_KONTRAHENTA"))]),ct);
                FormLineService.RecordRowNumbers(lease.Context,replaceData,scan);
                scan("zapis_rekordu",1);
            }
            else foreach(string sql in action.SqlStatements)
            {
                (int count,string table)=await ExecuteResultAsync(c,tx,ResolvedSql(sql,request.ConnectionInfo.Backend,
                    SourceTemplateMacros.LegacyQueryMacros(await BindTableMacroAsync(lease.Plan,lease.Current,scope,
                        "select_xml2",lease.Record["id"],null,request.ConnectionInfo.Backend,ct))),[],NormalizeKeysetKey(request.Key),ct);
                scan(table,count);
            }
            string? changed=NativeChangedRowLabel();
            bool recalcRows=changed!=null;
            if(recalcRows)
            {
                // A changed label of "0" triggers row recalculation but is not listed as an
                // affected table.
                if(changed!="0")affected[changed]=1;
            }
            NavigationSummary summary=new(new LegacyResultCounts([.. affected.Select(p=>new LegacyAffectedTable(p.Key,p.Value))],
                    0,recalcRows?0:1,false,recalcRows,0),scope.ModuleArgument,scope.ModuleArgument,
                [lease.Plan.Form.Table+"\n"+scope.RecordId],action.Target,action.Caption,action.Caption,false,true,
                Flow:action.VirtualParentFlow);
            SourceChildActionResult native=new(action.Caption??action.Handler??"Akcja tabeli "+source.SourceIdentity,
                RalroRen.Web.Navigation.NavigationProcessImages.List("FORM-CHILD-XML-RESULT",summary,
                    lease.Context.Highlight(),lease.Context,source,scope),
                onlyHide?source.GridWithoutReferenceControlMutations():
                        (await SourceChildModuleListRefresh.RowsForScopeAsync(c,tx,lease.Plan,
                            scope.ModuleArgument,scope.RecordId,ct)
                            ??await SourceChildParentActionRefresh.RowsAfterFormMutationAsync(c,tx,lease.Plan,
                                source,action,scope.RecordId,ct)),
                [],
                false,true,PreserveListState:true,
                RequiresImmediateRefetch:!onlyHide,
                ApplyDeferredFilter:action.ApplyDeferredFilter,
                Flow:action.VirtualParentFlow,
                AffectedTables:[.. affected.Select(p=>new LegacyAffectedTable(p.Key,p.Value))]);
            // The data delta is applied only after a legacy replacement with a visible, flowing
            // result. It is skipped when an immediate refetch of the original invoice table will
            // reload the rows anyway.
            if(replaceData is not null
                &&native.Visible&&native.Source.Flow!=VirtualParentFlow.None
            &&(!native.Source.RequiresImmediateRefetch
               || !String.Equals(native.Source.Table,SourceInvoiceProductRows.OriginalTable,StringComparison.OrdinalIgnoreCase)))
                native=native with{Source=ApplyDataDelta(native.Source,replaceData)};
            if(native.Visible&&SourceInvoiceProductRows.Source(native.Source) is InvoiceProductRows loaded
               &&SourceInvoiceProductRows.Link(lease.Plan,await ReadRecordFieldsAsync(
               c,tx,scope.ModuleArgument,scope.RecordId,true,ct))is {} changedLink)
            {
                loaded=SourceInvoiceProductRows.Rebalance(loaded,lease.Plan.Form.Table,changedLink.CorrectedFromDocument,
                    changedLink.OriginalDocument,changedLink.OriginalTable,changedLink.RetailRune);
                // A draft is rebuilt only when rebalancing repaired identities and left no links.
                if(loaded.Links.Count==0&&loaded.IdentityHygieneRepaired)
                    invoiceDraft=InvoiceRowDraft.From(lease.Plan.Form.Table,InvoiceRowDraft.Parent.None)
                        .InitializeFromRows(SourceInvoiceProductRows.Rows(loaded,null,false));
                native=native with{Source=SourceInvoiceProductRows.WithDraftPresentation(
                    SourceInvoiceProductRows.WithMetadata(loaded,native.Source.SourceIdentity,native.Source.Handle,
                        native.Source.Signature,native.Source.CellPageSize,native.Source.Flow,native.Source.Target,
                        native.Source.Table,native.Source.Index,native.Source.AffectedTables,native.Source.Rows,
                        native.Source.RequiresImmediateRefetch,native.Source.ApplyDeferredFilter,native.Source.UserState,
                        native.Source.BeforeEdit))};
            }
            // These actions always force a full refetch and drop any partial row set.
            if(SourceChildMenuActions.SalesTargetedVisibility(scope.ModuleArgument,action))
                native=native with{Source=native.Source with{RequiresImmediateRefetch=true,RefetchRows=null}};
            if(SourceChildModuleListRefresh.RefreshesAfterModification(action)
                &&SourceChildMenuActions.ModifiedByUpdateSql(source,action,scope.ModuleArgument))
                native=native with{Source=native.Source with{RequiresImmediateRefetch=true,RefetchRows=null}};
            IReadOnlyList<string> results=affected.Select(p=>RalroRen.Web.Navigation.SourceListColumnFormatter.Format(p.Key)
                +" ("+p.Value+")").ToArray();
            native=native with{Result=SourceChildActionResult.Text(native.Title,native.Message,results,[],
                recalcRows,true,SourceProcess.XmlModified(action.Handler))};
            // With row recalculation the result waits for clear modal flows; purchase receipts
            // also notify the parent.
            if(recalcRows)
                native=_modalFlows.ApplyWhenClear(lease.Id,native,
                    PurchaseReceipts.NotifiesParentUpdate(scope,source,action)?PurchaseReceipts.ParentUpdate():null);
            return native;
        },true,ct);
        if(refreshedRows!=null)
            _invoiceDrafts.InitializeSaved(lease.Id,lease.Scope,refreshedRows,
                invoiceDraft!.AllowSavedAdd,invoiceDraft.AllowSavedRemove);
        return result;
    }
}
