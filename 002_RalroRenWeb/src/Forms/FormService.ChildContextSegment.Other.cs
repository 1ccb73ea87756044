/*
 * Binds data-module state for a child grid action and runs an SQL update action on a child table
 * of a saved form record. BindSpecializedChildCellsAsync walks each data-module call of the
 * action. For each call it builds or picks a catalog query and reads one row. It writes the row's
 * key and values into the Pascal host under IBT. The script's filter result or the catalog WHERE
 * then decides whether initial values are written. ChildXmlUpdateAsync validates the request and
 * then, inside one MutateAsync callback, picks one update path, tallies the affected tables and
 * builds the action result with its refetch and invoice-row adjustments. Saved invoice rows read
 * inside that callback reach the invoice draft store only after it returns.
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

// Another version's child SQL update and data-module cell binding, moved whole from
// FormService.ChildContextSegment.cs: this version runs ChildXmlUpdateAsync over ChildXmlUpdateClosure
// (FormService.ChildXmlUpdate.cs) and binds child cells with ApplyChildSourceOptionsAsync
// (FormService.ChildSourceOptions.cs). It stays out of the build.
public sealed partial class FormService
{
    /// <summary>
    /// All database work here uses the caller's connection and transaction, so the catalog read
    /// sees the same state as the rest of the action. The method returns nothing, and its effect is
    /// the set of values written into the host.
    /// </summary>
    private async Task BindSpecializedChildCellsAsync(
        NavigationPascalHost host,FormSessions.Lease lease,LegacyFormShowTable source,ChildContextRequest request,
        NavigationContextAction action,DbConnection c,DbTransaction tx,ConnectionInfo info,LicenseStatus license,CancellationToken ct)
    {
        // The calls come from the action. The same scan object later supplies the initial values
        // written for a found record.
        SourceDataModuleCalls scan=SourceDataModuleCalls.ChildContextOpen(action);
        foreach(string call in scan.Calls)
        {
            // Bindings are null when the host has none for this call, and that null case is what
            // the IBT-only catalog branch below handles.
            DataModuleBindings? bindings=host.DataModuleBindings(call);
            // The generic related plan comes from the source, the form table and the bindings. It
            // may be null, and the branches below may replace it.
            ChildLegacyRelatedPlan? catalog=ChildLegacyRelatedOpen.Plan(source,lease.Plan.Form.Table,bindings);
            // Report actions of TraningBonusPayRER on the Uczestnicy form use a keyed training
            // plan instead of the generic related plan.
            if(call.Equals("TraningBonusPayRER",StringComparison.OrdinalIgnoreCase)&&lease.Plan.Form.Table.Equals("Uczestnicy",StringComparison.OrdinalIgnoreCase)
               &&(action.Caption??"").Contains("Raport",StringComparison.OrdinalIgnoreCase))
                catalog=lease.Plan.Reads.KeyedTraining("dk_trainee_d_bon","dk_id")
                    ?.PositionPlan(DelphiCode.NormalizeSql(action.Caption+" "+action.Handler));
            // The schema table and unique column fall back to the form table and "id" when the
            // reads do not name them. Both feed the qualified visibility filter and the catalog
            // query.
            string root=lease.Plan.Reads.SchemaTable??lease.Plan.Form.Table;
            string unique=lease.Plan.Reads.SchemaUniqueColumn??"id";
            // The parent ordering is resolved through the bindings and supplies the ORDER
            // expression of the plain visibility query.
            RalroRen.Web.Navigation.SourceQueryExampleParser.ReadOrder parentOrder=SourceQueryExampleParser.ReadOrder.From(
                RalroRen.Web.Navigation.SourceQueryExampleParser.GenericQuery.Order(
                    lease.Plan.Reads.Parent,lease.Plan.Form.Table),bindings);
            // catalogPlan stays null unless the IBT branch builds it. The later WHERE match
            // against request values runs only when it is set.
            SqlPlan? catalogPlan=null;
            // Without data module bindings a catalog query is built only when the host has IBT
            // bound. The visibility trigger is compiled when present, otherwise the plain
            // visibility filter is qualified against the schema table.
            if(bindings==null)
            {
                // When bindings are null and IBT is not bound, catalog keeps whatever the related
                // or training plan produced.
                if(host.IsBound("IBT"))
                {
                    DelphiTrigger generic=DelphiTrigger.Compile(lease.Plan.Form.Table,action.Visibility);
                    SqlPlan preVisibility=generic.Triggers.Count==0
                        ?RalroRen.Web.Navigation.SourceQueryExampleParser.QueryFor(lease.Plan.Form.Table,
                            RalroRen.Web.Navigation.UiRelationPaths.QualifyFilterTables(action.Visibility,root,lease.Plan.Aliases),
                            parentOrder.Expression,unique)
                        :BoundFormTrigger(host,action.Visibility,lease.Plan.Form.Table,true);
                    // CatalogQuery wraps the visibility plan's WITH, WHERE and parameters into the
                    // catalog select over the form table, keyed by the unique column.
                    catalogPlan=ChildSpecializedPlan.CatalogQuery(
                        lease.Plan.Form.Table,preVisibility.With,preVisibility.Where,preVisibility.Parameters,
                        lease.Plan.Reads,unique);
                    // For this call the catalog plan replaces any related or training plan, so the
                    // row read below comes from the visibility-filtered catalog.
                    catalog=new ChildLegacyRelatedPlan(catalogPlan.With,catalogPlan.Sql,catalogPlan.Parameters);
                }
            }
            // With no catalog plan the call is skipped, and nothing is written to the host for it.
            if(catalog!=null)
            {
                // The training id is bound only when exactly one row is selected. With several
                // rows or none it stays null.
                string? trainingId=request.SelectedIds.Count==1?request.SelectedIds[0]:null;
                // IBT is reset before each call, so a flag left by a previous call does not leak
                // into this one.
                host.ResetBool("IBT",call,bindings?.Boolean("IBT",false)??false);
                using DbCommand ci=BusinessDb.Command(catalog.Sql,c,tx,30);
                // Only @tid is bound as a typed parameter, using the host's raw info for dk_tid,
                // and it receives the training id. Every other parameter keeps the plan's value.
                // For example, two selected ids leave @tid bound to null.
                foreach(KeyValuePair<string,object?> p in catalog.Parameters)
                    if(p.Key=="@tid")ci.Parameters.Add(BusinessDb.TypedParameter(ci,p.Key,trainingId,host.RawInfo(call,"dk_tid")));
                    else BusinessDb.AddWithValue(ci.Parameters,p.Key,p.Value);
                using DbDataReader ri=await ci.ExecuteReaderAsync(ct);
                // No row, or an empty normalised key, means the record is not found and no values
                // are written.
                string key=(await ri.ReadAsync(ct))?SourceUnsavedChildren.Normalize(StoredValue(ri,0)):"";
                // At this point found only means a key was read. The visibility checks below may
                // still turn it false.
                bool found=key.Length>0;
                if(found)
                {
                    // The key and the row's second column are written under IDV and AWEWE before
                    // OnFilterRecord is dispatched, so they are already in the host when the
                    // handler runs.
                    host.WriteString("IBT",call,"IDV",key);
                    host.WriteString("IBT",call,"AWEWE",StoredValue(ri,1));
                    // guardedVisibility is true only for TraningBonusPayRER on the dk_u_szkolenia
                    // form. It suppresses the catalog WHERE match but not the script's own
                    // decision.
                    bool guardedVisibility=call.Equals("TraningBonusPayRER",StringComparison.OrdinalIgnoreCase)&&lease.Plan.Form.Table.Equals("dk_u_szkolenia",StringComparison.OrdinalIgnoreCase);
                    // LastAdapterDecision is read only after this dispatch. Any other operation,
                    // or no decision at all, falls through to the WHERE match.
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
                // Initial values are written only for a found, visible record. Which values the
                // scan yields depends on the related table and on whether the training id is
                // empty. A key that contains a NUL character has it removed and takes the first
                // field's initial value instead of the pair's own value.
                if(found)
                foreach(KeyValuePair<string,string?> b in scan.InitialValues(catalog.RelatedTable,String.IsNullOrEmpty(trainingId)))
                    host.WriteString("IBT",call,b.Key.Replace("\0",""),b.Key.Contains("\0")?
                        source.FirstField(lease.Plan.Form.Table,lease.Plan.Reads,unique,bindings,call)?.Single?.InitialValue
                        :b.Value);
            }
        }
    }

    /// <summary>
    /// All checks run before any write. Every write happens in the MutateAsync callback, and the
    /// method returns the result that callback builds. refreshedRows and invoiceDraft are captured
    /// by the callback and read once it completes.
    /// </summary>
    private async Task<NavigationContextResult> ChildXmlUpdateAsync(
        FormSessions.Lease lease,LegacyFormShowTable source,NavigationContextAction action,ChildContextRequest request,
        FormSessionScope scope,CancellationToken ct)
    {
        // The diagnostic context stays bound to the action's XML source for the whole method,
        // transaction included.
        using var diagnostic=XmlDiagnosticContext.Bind(action.XmlSource);
        // A record id of "0" is an unsaved document, and SQL updates need a saved one.
        if(scope.RecordId=="0"||IsReadOnlyForm(lease.Context))
            throw ReadOnlyFormFailure();
        // Failing any of these four conditions gives a 422 that carries the action's own
        // unsupported reason, or the default message when it has none.
        if(!action.Supported||!action.Visible||!SourceChildMenuActions.SupportsXmlUpdate(source)
           || !SourceChildXmlUpdate.HasSelectedKey(source,action))
            throw new ApiException(422,"child_xml_update_unsupported",
                action.UnsupportedReason??"Polecenie SQL wymaga zapisanego dokumentu, uprawnienia do edycji i klucza zaznaczonej pozycji.");
        // This action takes no dialog input, so any token or answer in the request is refused with
        // 400.
        if(request.DialogToken!=null||request.InputToken!=null||request.Answer!=null)
            throw new ApiException(400,"child_xml_update_input","Ta akcja SQL nie przyjmuje odpowiedzi okna.");
        var statements=action.SqlStatements.Select(sql=>(sql,Native:SourceNativeXmlUpdate.ReadPhysical(sql))).ToArray();
        // onlyHide is true when every statement is a guarded hide. It is also true for an empty
        // statement list, because All returns true on an empty sequence.
        bool onlyHide=statements.All(statement=>statement.Native.GuardedHide);
        // Both are set together, and only when rebalanced invoice rows need a fresh draft. A
        // non-null refreshedRows therefore implies a non-null invoiceDraft, which the later !
        // relies on.
        IReadOnlyList<Dictionary<string,string>>? refreshedRows=null;
        InvoiceRowDraft? invoiceDraft=null;
        NavigationContextResult result=await database.MutateAsync(configuration,async(c,tx,info,ct)=>
        {
            // The stored VAT field is compared with the lease's copy, so an update against a
            // document changed elsewhere is refused inside the transaction.
            if((await ReadRecordFieldsAsync(c,tx,scope.ModuleArgument,scope.RecordId,true,ct))
               .GetValueOrDefault(SourceInvoiceProductRows.VatField,"0")!=SourceInvoiceProductRows.Vat(lease.Record))
                throw new ApiException(409,"current_record_changed","Tabela lub dokument zmieniła się. Otwórz opcję ponownie.");
            var affected=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            // affected maps a label to a count, ignoring case. scan adds to the existing count
            // instead of overwriting it, so two scan("dziennik",1) calls leave 2.
            AddAffected scan=(label,count)=>affected[label]=(affected.TryGetValue(label,out int current)?current:0)+count;
            // Only the legacy replacement branch sets replaceData. Whether it is set later decides
            // if a data delta is applied.
            FormChildDataReplacement? replaceData=null;
            // Exactly one path runs: the document quantity margin, the correction rows, the legacy
            // script replacement, or each SQL statement executed directly.
            if(SourceChildDocumentQuantityAction.Matches(lease.Context,source,action))
            {
                // Module 161 negates the quantity factor and applies the document's marza as the
                // percent. Other modules use 0%; for example, marza 12.5 gives percent 12.5
                // formatted as "12.50".
                decimal factor=scope.ModuleArgument=="161"?-1:1,percent=0;
                // If ParseDecimal yields null, percent stays 0 even for module 161.
                if(scope.ModuleArgument=="161"
                    &&RalroRen.Web.Navigation.SourceListColumnFormatter.ParseDecimal(
                        lease.Record.GetValueOrDefault("marza"))is {} value)
                    percent=value;
                // The three position tables are handled in turn. Each is read with FOR UPDATE and
                // the 1000-position limit of ReadDocumentQuantityRows.
                foreach(string productTable in new[]{"dk_dokumenty_por","dk_dokumenty_pr","dk_mag_souvenir"})
                {
                    Dictionary<string,Dictionary<string,string?>> rows=await ReadDocumentQuantityRows(c,tx,scope.RecordId,ct,productTable);
                    Dictionary<string,(string Difference,string NetGain,string GrossGain)> changes=new(StringComparer.Ordinal);
                    foreach(KeyValuePair<string,Dictionary<string,string?>> row in rows)
                    {
                        Dictionary<string,string?> before=row.Value;
                        // MarginRow receives the percent formatted with two decimals. Single
                        // throws unless exactly one pair comes back.
                        Dictionary<string,string?> after=SourceChildDocumentQuantityAction.MarginRow(productTable,before,
                                RalroRen.Web.Navigation.SourceListColumnFormatter.Format(percent,2))
                            .Single().After;
                        // Only the first computed change per position id is kept.
                        if(!changes.ContainsKey(row.Key)
                            &&SourceChildDocumentQuantityAction.Changed(before,after,out string difference,out _,out string net,out string gross))
                            changes[row.Key]=(difference,net,gross);
                    }
                    // The second pass goes through the rows again, so each position with a
                    // computed change is written through ApplyAsync.
                    foreach(Dictionary<string,string?> row in rows.Values)
                    {
                        // id_dokumentu is compared with the record id as an ordinal string, so
                        // "12" and "012" count as different parents.
                        string parent=Convert.ToString(row["id_dokumentu"],CultureInfo.InvariantCulture)??"";
                        // Rows whose parent differs from the current record, or that have no
                        // change, are skipped.
                        if(!String.Equals(parent,scope.RecordId,StringComparison.Ordinal)
                            ||!changes.TryGetValue(Convert.ToString(row["id"],CultureInfo.InvariantCulture)??"",out var change))continue;
                        // The log table depends on the module: 161 writes dk_out_log, 147 writes
                        // dk_retail_log, and any other module writes dk_fv_log.
                        await SourceChildDocumentQuantityAction.ApplyAsync(c,tx,productTable,row,change.Difference,change.NetGain,change.GrossGain,
                            scope.ModuleArgument=="161"?"dk_out_log":scope.ModuleArgument=="147"?"dk_retail_log":"dk_fv_log",lease.UserId,ct);
                        // Each applied position adds one to each of the three labels, so three
                        // updated positions show 3 under each.
                        scan("zapis_rekordu",1);scan("tabele_podrzedne",1);scan("dziennik",1);
                    }
                }
            }
            else if(SourceChildXmlUpdate.CorrectionRows(source,action,scope.RecordId))
            {
                foreach(string sql in action.SqlStatements)
                {
                    // Each statement adds the row count returned for the correction, plus one
                    // child-table count and one log count.
                    scan("zapis_rekordu",await SourceChildXmlUpdate.CorrectionRowsAsync(c,tx,sql,scope.RecordId,ct));
                    scan("tabele_podrzedne",1);
                    scan("dziennik",1);
                }
            }
            else if(ChildSpecializedXmlContext.LegacyXmlUpdate(lease.Context,source))
            {
                // The source's script unit, resolved for this module, is loaded before the
                // replacement. A missing script name is resolved as an empty string.
                pascalRuntime.WithHostCapabilities(NavigationPascalHost.Capabilities).LoadUnitFile(
                    catalog.ResolveScript(scope.ModuleArgument,SourceChildMenuActions.Script(source)??""));
                // The replacement runs in the same transaction and at its isolation level, keyed
                // by the form's required key and the record id. Its staging identity is
                // id_kontrahenta, or ID_KONTRAHENTA when the first key is absent.
                replaceData=await database.ReplaceFormRecordDataAsync(c,tx,new FormRecordDataReplacement(
                    lease.Plan.Form.Table,lease.Plan.Form.RequiredKey!,scope.RecordId,tx.IsolationLevel,
                    SourceRecordVisibility.SourceVisibilityTables(lease.Plan,request.ConnectionInfo.Backend),
                    StagingIdentities:[lease.Record.GetValueOrDefault("id_kontrahenta",
                        lease.Record.GetValueOrDefault("ID_KONTRAHENTA"))]),ct);
                // Row numbers from the replacement are added to the tally through scan, followed
                // by one record write.
                FormLineService.RecordRowNumbers(lease.Context,replaceData,scan);
                scan("zapis_rekordu",1);
            }
            else foreach(string sql in action.SqlStatements)
            {
                (int count,string table)=await ExecuteResultAsync(c,tx,ResolvedSql(sql,request.ConnectionInfo.Backend,
                    SourceTemplateMacros.LegacyQueryMacros(await BindTableMacroAsync(lease.Plan,lease.Current,scope,
                        "select_xml2",lease.Record["id"],null,request.ConnectionInfo.Backend,ct))),[],NormalizeKeysetKey(request.Key),ct);
                // Each statement is first resolved for the backend with the select_xml2 table
                // macro bound to the current record's id. It then adds its count under the table
                // it reports.
                scan(table,count);
            }
            // A null label means no row recalculation. Any non-null label turns recalculation on.
            string? changed=NativeChangedRowLabel();
            bool recalcRows=changed!=null;
            if(recalcRows)
            {
                // A changed label of "0" triggers row recalculation but is not listed as an
                // affected table.
                if(changed!="0")affected[changed]=1;
            }
            // The affected list is built from the tally. The form table and the record id, joined
            // by a newline, form the single target.
            NavigationSummary summary=new(new LegacyResultCounts([.. affected.Select(p=>new LegacyAffectedTable(p.Key,p.Value))],
                    0,recalcRows?0:1,false,recalcRows,0),scope.ModuleArgument,scope.ModuleArgument,
                [lease.Plan.Form.Table+"\n"+scope.RecordId],action.Target,action.Caption,action.Caption,false,true,
                Flow:action.VirtualParentFlow);
            // The title falls back from caption to handler to a label made from the source
            // identity. Hide-only updates rebuild the grid without reference-control mutations.
            // Otherwise rows come from the module list refresh or, when that returns null, from
            // the refresh after a form mutation, and an immediate refetch is requested.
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
            // Rebalancing needs a visible result that carries invoice product rows and a link
            // found in the record fields. Those fields are read again inside the transaction,
            // after this action's writes.
            if(native.Visible&&SourceInvoiceProductRows.Source(native.Source) is InvoiceProductRows loaded
               &&SourceInvoiceProductRows.Link(lease.Plan,await ReadRecordFieldsAsync(
               c,tx,scope.ModuleArgument,scope.RecordId,true,ct))is {} changedLink)
            {
                loaded=SourceInvoiceProductRows.Rebalance(loaded,lease.Plan.Form.Table,changedLink.CorrectedFromDocument,
                    changedLink.OriginalDocument,changedLink.OriginalTable,changedLink.RetailRune);
                // A draft is rebuilt only when rebalancing repaired identities and left no links.
                if(loaded.Links.Count==0&&loaded.IdentityHygieneRepaired)
                {
                    // The draft starts with no parent and is filled from the rebalanced rows. The
                    // saved rows read next are what InitializeSaved receives once MutateAsync
                    // returns.
                    invoiceDraft=InvoiceRowDraft.From(lease.Plan.Form.Table,InvoiceRowDraft.Parent.None)
                        .InitializeFromRows(SourceInvoiceProductRows.Rows(loaded,null,false));
                    refreshedRows=await InvoiceChildService.ReadSavedRowsAsync(c,tx,info,scope.RecordId,true,ct);
                }
                // The rebalanced rows take over every presentation field of the current source, so
                // the refetch and deferred-filter flags set above carry over.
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
            // Actions whose update SQL marks them as modifying the source also force a full
            // refetch with no partial rows.
            if(SourceChildModuleListRefresh.RefreshesAfterModification(action)
                &&SourceChildMenuActions.ModifiedByUpdateSql(source,action,scope.ModuleArgument))
                native=native with{Source=native.Source with{RequiresImmediateRefetch=true,RefetchRows=null}};
            // Each label is formatted and followed by its count, so a tally of 3 under dziennik
            // gives the formatted label plus " (3)".
            IReadOnlyList<string> results=affected.Select(p=>RalroRen.Web.Navigation.SourceListColumnFormatter.Format(p.Key)
                +" ("+p.Value+")").ToArray();
            // The result text lists those lines. It also records whether rows are recalculated and
            // whether the handler counts as an XML modification.
            native=native with{Result=SourceChildActionResult.Text(native.Title,native.Message,results,[],
                recalcRows,true,SourceProcess.XmlModified(action.Handler))};
            // With row recalculation the result waits for clear modal flows; purchase receipts
            // also notify the parent.
            if(recalcRows)
                native=_modalFlows.ApplyWhenClear(lease.Id,native,
                    PurchaseReceipts.NotifiesParentUpdate(scope,source,action)?PurchaseReceipts.ParentUpdate():null);
            return native;
        },true,ct);
        // This runs only when MutateAsync returns without throwing, so a failed update leaves the
        // stored draft unchanged.
        if(refreshedRows!=null)
            _invoiceDrafts.InitializeSaved(lease.Id,lease.Scope,refreshedRows,
                invoiceDraft!.AllowSavedAdd,invoiceDraft.AllowSavedRemove);
        return result;
    }
}
