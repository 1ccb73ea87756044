/*
 * Nested helpers of NavigationListActionService. ListLambdas holds small named predicates,
 * selectors and projections over XML elements, key/value pairs, list rows, fields and update
 * plans. ListActionClosure keeps the state of a list action in public fields, such as the
 * definition, request, scope, buffers, input flow, pending approvals and Allegro offers. Its
 * methods recheck that the list source still matches the confirmed definition, build print
 * commands, authorize scripts, read list files and validate offer numbers. Publish uses the
 * publication that ReserveBuffers stored and otherwise commits the staged buffers directly.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    private sealed partial class ListLambdas
    {
        /// <summary>
        /// A missing name attribute casts to null, which never equals the literal, so such elements
        /// are skipped.
        /// </summary>
        public bool IsSendSmsField(XElement t){return (string?)t.Attribute("name")=="dk_send_sms";}
        public string PairValue(KeyValuePair<string,string> p){return p.Value;}
        public string PairKey(KeyValuePair<string,string>  p){return p.Key;}
        /// <summary>
        /// Exact ordinal match on just these two keys; other clipboard entries are not matched.
        /// </summary>
        public bool IsClipboardKey(KeyValuePair<string,string> p){return p.Key is "clipboard:Text" or "clipboard:Revision";}
        /// <summary>
        /// A missing action attribute becomes an empty string, so StartsWith returns false instead
        /// of throwing; the case-insensitive match also accepts "OnPrint…".
        /// </summary>
        public bool IsPrintAction(XElement e){return ((string?)e.Attribute("action")??"").StartsWith("onprint",StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Compares only the local name, so a namespaced onprint attribute matches too.
        /// </summary>
        public bool IsPrintAttribute(XAttribute attr){return attr.Name.LocalName.StartsWith("onprint",StringComparison.OrdinalIgnoreCase);}
        public string  RowPhysicalId(SourceListRow row){return row.PhysicalId;}
        public bool IsQuantityTotal(NavigationField f){return SourceListPrintTotals.Eligible(f)&&SourceListPrintTotals.Quantity(f);}
        public bool IsByReference(PascalParameterSignature p){return p.ByReference;}
        public string FieldCaption(NavigationField f)=>f.Caption;
        /// <summary>
        /// Pairs each field with its original position so that, after filtering with IsHtmlField,
        /// FieldIndex still returns the column index from before filtering.
        /// </summary>
        public (NavigationField Field,int Index) FieldWithIndex(NavigationField f,int index)=>(f,index);
        public bool IsHtmlField((NavigationField Field,int Index) value)=>value.Field.HtmlCode;
        public int FieldIndex((NavigationField Field,int Index) value)=>value.Index;
        public bool IsInvalidGroup(string g){return !SourceGroups.ValidId(g);}
        public string GroupIdParameter(string a,int i){return"@id"+i.ToString();}
        public bool IsNotEmpty(string s){return s.Length>0;}
        /// <summary>
        /// Same position-based naming as GroupIdParameter, applied to row ids.
        /// </summary>
        public string RowIdParameter(string a,int i){return"@id"+i.ToString();}
        /// <summary>
        /// Valid only if the id parses with NumberStyles.None (no sign, spaces or separators), is
        /// positive and formats back to exactly the same text: "42" passes, while "042", "+42", "0"
        /// and anything beyond long range fail.
        /// </summary>
        public bool IsInvalidRecordId(string id){return!long.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out var duplicate)||duplicate<=0||duplicate.ToString(CultureInfo.InvariantCulture)!=id;}
        public string FormKey(KeyValuePair<string,Dictionary<string,string>> pair){return pair.Key;}
        public string FormStoredVersion(KeyValuePair<string,Dictionary<string,string>> pair){return FormService.StoredVersion(pair.Value);}
        /// <summary>
        /// Strictly earlier than the current UTC time; an entry that expires exactly now is kept.
        /// </summary>
        public bool IsExpiredDelete(KeyValuePair<string,PendingDelete> pair){return pair.Value.Expires<DateTimeOffset.UtcNow;}
        /// <summary>
        /// Casts to long before adding the two int lengths so the sum cannot overflow; a null value
        /// counts as zero, e.g. key "ab" plus value "xyz" gives 5.
        /// </summary>
        public long EntrySize(KeyValuePair<string,string> pair){return(long)pair.Key.Length+(pair.Value?.Length??0);}
        public gk<AttachmentItem,string>FileWithFolder(AttachmentItem file){return new gk<AttachmentItem,string>(file,file.Folder);}
        public string PanelKey(KeyValuePair<string,NavigationPanelValue>pair){return pair.Key;}
        /// <summary>
        /// The with-expression plus ToArray gives the copy its own Selected array, so changing it
        /// leaves the stored value untouched; null stays null.
        /// </summary>
        public NavigationPanelValue CopyPanelValue(KeyValuePair<string,NavigationPanelValue>pair){return pair.Value with{Selected=pair.Value.Selected?.ToArray()};}
        public bool IsRelatedXmlUpdate(string sql){return SourceRelatedXmlUpdate.Read(sql)is not null;}
        public SourceListRow RowFromId(string id)=>new(id,id);
        public string UpdatedRowPhysicalId(SourceListRow row)=>row.PhysicalId;
        /// <summary>
        /// True when rows sharing a key map to more than one distinct native id, compared
        /// ordinally.
        /// </summary>
        public bool HasMixedNativeIds(IGrouping<string,SourceListRow>group){return group.Select(row=>row.NativeId).Distinct(StringComparer.Ordinal).Count()!=1;}
        public string PlanTable(SourceNativeXmlUpdate plan)=>plan.Table;
        public bool IsPersisted(FormField field)=>field.Persist;
        public string FieldName(FormField field)=>field.Name;
        public (string Source,SourceNativeXmlUpdate Plan) GuardedPlan(string sql)=>(sql,SourceNativeXmlUpdate.GuardedPhysical(sql));
        /// <summary>
        /// Upper-casing table and key with the invariant culture makes plans that differ only by
        /// letter case produce the same key.
        /// </summary>
        public (string Table,string Row,bool Physical)PlanKey(SourceNativeXmlUpdate plan)=>new(plan.Table.ToUpperInvariant(),plan.Key.ToUpperInvariant(),plan.Quoted);
        public string RowNativeId(SourceListRow row)=>row.NativeId;
        public string SelectedRowPhysicalId(SourceListRow row)=>row.PhysicalId;
        public string GroupedRowPhysicalId(SourceListRow row)=>row.PhysicalId;
    }
    private sealed partial class ListActionClosure
    {
        public void RequireConfirmedSource()
        {
            // approval must already be set; the current source must equal the approved definition
            // before the thread window is checked.
            if(!NavigationCatalog.SameSource(approval!.Definition,readCurrent()))throw InvalidConfirmation();
            owner.ocs.RequireCurrentSourceListWindow(definition,threadWindow);
        }
        public async System.Threading.Tasks.Task<List<SourceRecordPrintCommand>> PrintCommandsAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,FormSessionScope current,System.Threading.CancellationToken token)
        {
            // Runs the confirmation check before anything else, then makes sure the source has not
            // changed since the definition was captured.
            requireConfirmation?.Invoke();
            if(!NavigationCatalog.SameSource(definition,readCurrent()))throw new ApiException(409,"list_source_changed","Źródło listy zmieniło się. Otwórz opcję ponownie.");
            // License status is read once; commands are built one after another, one for each
            // selected id in request order, all on the same connection and transaction.
            var license=await owner.ocu.StatusAsync(token);var result=new List<SourceRecordPrintCommand>();foreach(var id in request.SelectedIds)result.Add(await owner.odb.InvoiceMenuPrintCommandAsync(definition.Variant,id,action.Handler,c,tx,info,license,token));return result;
        }
        public Task<string> ReferenceImportScope(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,FormSessionScope current,System.Threading.CancellationToken token)
        {requireConfirmation?.Invoke();return Task.FromResult(owner.ocs.ReferenceImportScope(info));}
        /// <summary>
        /// Requires three things: the action key still resolves in the current source, the source
        /// equals the captured definition, and the reference resolves to the same native entry.
        /// </summary>
        public bool IsReferenceCurrent(){var current=readCurrent();var still=SourceCellActions.Find(current,request.Key);return still is not null&&NavigationCatalog.SameSource(definition,current)&&nativeReference.Same(SourceReferenceListEntry.Resolve(current,still,owner.ocv));}
        /// <summary>
        /// Program access for the module and the definition's table is checked before the script is
        /// authorized; the callback passed in always answers true.
        /// </summary>
        public async System.Threading.Tasks.Task AuthorizeListScriptAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,System.Threading.CancellationToken token)
        {var config=owner.oct;var selection=owner.ocw;var license=await owner.ocu.StatusAsync(token);SourceFormProgramAccess.Require(config,selection,license,module,[definition.Table]);await owner.ocs.AuthorizedListScriptAsync(c,tx,info,definition,action,request.SelectedIds,request.Panels,scope,(_,_,_,_,_)=>Task.FromResult(true),token,false,false);}
        /// <summary>
        /// GetValueOrDefault yields null for a key the stored sources lack, so such a key counts as
        /// changed unless the pair's value is also null.
        /// </summary>
        public bool IsPreviewSourceChanged(KeyValuePair<string,string>pair){return previewEntry!.Owner.Sources.GetValueOrDefault(pair.Key)!=pair.Value;}
        public bool IsContinuationSourceChanged(KeyValuePair<string,string>pair){return continuation!.Sources.GetValueOrDefault(pair.Key)!=pair.Value;}
        public IReadOnlyList<object>AdaptPrintArguments(string unit,string routine,IReadOnlyList<object>args)
        {
            return NavigationPrintArguments.Adapt(definition.Table,request.SelectedIds,unit,routine,args);
        }
        public void AddAllegroOffer(string number){
            // Accepts 1 to 20 ASCII digits without a leading zero: "12345" passes, while "0123",
            // "12a" and "" throw 422.
            if(number.Length is < 1 or >20||number[0]=='0'||!number.All(char.IsAsciiDigit))throw new ApiException(422,"allegro_offer_number","Zaznaczony wiersz zawiera nieprawidłowy numer oferty Allegro.");
            // Add returns false for a repeated number, so duplicates never count toward the limit;
            // the ninth distinct number throws.
            if(allegroOffers.Add(number)&&allegroOffers.Count>8)throw new ApiException(422,"allegro_offer_limit","Wybierz do ośmiu różnych ofert do otwarcia.");
        }
        /// <summary>
        /// Empty string when no group state has been selected through SelectGroups.
        /// </summary>
        public string FormatSelectedGroups()=>selectedGroupState is null?"":SourceSelectedGroups.Format(selectedGroupState.Groups,selectedGroupIds);
        public bool ListFileExists(string path){return owner._listFiles.Exists(fileSession!,scope,path);}
        public byte[] ReadListFile(string path){return owner._listFiles.Read(fileSession!,scope,path);}
        public byte[] ReadListFileData(string path)=>owner._listFiles.Read(fileSession!,scope,path);
        public void Publish()
        {
            // Prefers the publication reserved by ReserveBuffers; without one it commits staged
            // buffers directly, and with neither nothing is committed.
            if(bufferPublication!=null)bufferPublication.Publish();else if(stagedBuffers!=null)owner.ocs.SourceBuffers.CommitFrom(stagedBuffers);
            // An issued flow token or a paused record publishes the flow and marks both flow and
            // files to be retained.
            if(issuedFlowToken!=null||pausedRecord!=null )
            {flow.Publish();retainFlow=true;retainFiles=true;}
        }
        public void SelectGroups(SourceGroupState state,IReadOnlyList<string> ids){selectedGroupState=state;selectedGroupIds=ids.ToArray();}
        public void SetCellColumns(NavigationItem resolved,IReadOnlySet<string> allowed){currentCellColumns=resolved;allowedCellColumns=allowed;}
        public IDisposable? ReserveBuffers()
        {
            // Without both a baseline and staged buffers nothing is reserved and null is returned.
            if (bufferBaseline is null || stagedBuffers is null)return null;
            // The assignment keeps the publication for Publish; an ArgumentException from the
            // reservation becomes a 422 error.
            try{return bufferPublication=owner.ocs.SourceBuffers.ReserveResult(bufferBaseline,stagedBuffers);}
            catch(ArgumentException ex){throw new ApiException(422,"list_buffer_capacity","Wynik okna przekracza limit buforów bieżącej sesji. Zmiany wycofano.",ex);}
        }

        /// <summary>
        /// Replaces any earlier authorizer; only the latest one is kept.
        /// </summary>
        public void SetAuthorizeFirst(Func<string,Task> authorize)=>authorizeFirst=authorize;
        /// <summary>
        /// Appends the number unchanged to the offer URL and registers it as an external document
        /// for the current scope.
        /// </summary>
        public SourceBrowserDocument OpenAllegroOffer(string number){return owner.oda.AddExternal("https://allegro.pl/oferta/"+number,scope);}
        /// <summary>
        /// owner starts as null! and must be assigned before any method that reaches owner's
        /// services is called.
        /// </summary>
        public NavigationListActionService owner=null!;public SourceReferenceListReply? referenceReply;
        public RalroRen.Web.Database.SourceThreadListWindow?threadWindow;
        public Action?requireConfirmation;public NavigationContextAction action=null!;public FormSessionScope scope=null!;

        public SourceReferenceListEntry nativeReference=null!;
        /// <summary>
        /// bufferBaseline and stagedBuffers must both be set for ReserveBuffers to reserve
        /// anything.
        /// </summary>
        public IReadOnlyList<RecordDialogReturn> dialogs=[];public SourceRuntimeBuffers? bufferBaseline,stagedBuffers;public Func<string>?selectedGroups;public Func<string,bool>?fileExists;

        /// <summary>
        /// approval is read by RequireConfirmedSource and continuation by
        /// IsContinuationSourceChanged; both are dereferenced with no null check.
        /// </summary>
        public PascalPreparedScript?prepared;public ScannerListEntry? scannerEntry;public ListPreviewEntry?previewEntry;public IReadOnlyDictionary<string,string>assignmentSources=null!;public Pending?approval,confirmed,continuation;public SourceListInputFlow flow=null!;public List<string>answers=null!;
        public SourceHttpEffects?httpEffects;public SourceMenuSchema schema=null!;public bool showAllegroOffers;public HashSet<string> allegroOffers=null!;public bool mailBlacklist;

        /// <summary>
        /// readCurrent is called on each check to get the live definition, which is then compared
        /// with the definition captured here.
        /// </summary>
        public Func<string,byte[]>?fileReader;public NavigationItem definition=null!;public Func<NavigationItem> readCurrent=null!;

        public NavigationItem? currentCellColumns;
        /// <summary>
        /// Assigned together by SetCellColumns and SelectGroups respectively.
        /// </summary>
        public IReadOnlySet<string>?allowedCellColumns;public Func<string,Task>? authorizeFirst;public SourceGroupState? selectedGroupState;public IReadOnlyList<string> selectedGroupIds=[];public NavigationContextRequest request=null!;
        /// <summary>
        /// fileSession must be set before ListFileExists, ReadListFile or ReadListFileData are
        /// called, as each dereferences it.
        /// </summary>
        public SourceRuntimeBuffers? openBuffers;public string? fileSession;public IReadOnlySet<string> files=null!;public Func<string,byte[]>?fileDataReader;
        public SourcePrintHost?print;
        public Pending? recordContinuation,pausedRecord;
        /// <summary>
        /// retainFlow and retainFiles are set to true only by Publish, when a flow token was issued
        /// or a record was paused.
        /// </summary>
        public string? issuedFlowToken;public string module=null!;public bool scannerTransport;public IReadOnlyList<SourceScannerCall> scanners=[];public SourceRuntimeBuffers.ResultPublication? bufferPublication;public bool retainFlow,retainFiles;
        public Func<KeyValuePair<string,string>,bool>?previewSourceChanged,continuationSourceChanged;public Func<string,string,IReadOnlyList<object>,IReadOnlyList<object>>?printArguments;public Action<string>?offerCheck;
    }
}
