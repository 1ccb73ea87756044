using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>Usuwa rekord wyłącznie istniejącego uczestnika Showtable i przetwarza jego hook DELETE.</summary>
    public async Task<object> DeleteChildAsync(string module, string key,string parentId,ChildDeleteRequest request,CancellationToken ct)
    {
        ValidateId(parentId);ValidateId(request.RecordId,false);
        // The delete must name the 64-character version of the row snapshot the client saw.
        if(request.Version is not { Length: 64 })
        {
            throw new ApiException(400,"child_version_required","Odśwież tabelę przed usunięciem rekordu.");
        }
        var license=await RequireLicense(ct);
        var status=await _database.GetStatusAsync(ct);var scope=FormSessionScope.From(status,module,key,parentId);
        using var lease=await _sessions.AcquireAsync(request.SessionId,scope,ct);
        ReceiveRelatedValues(lease,request.Values);
        RequireProgramAccess(lease.Plan.Form,license);
        if(IsReadOnlyForm(lease.Context))
        {
            throw ReadOnlyFormFailure();
        }
        var source=ChildSource(lease,request.SourceIdentity,"delete");
        var invoiceProducts=SourceInvoiceProductRows.List(module,source);
        // Invoice product lists require a valid source row matching the record, and every other
        // list must send none.
        if(invoiceProducts ? request.SourceRow is null || !SourceInvoiceProductRows.Valid(request.SourceRow,request.RecordId)
            : request.SourceRow is not null)
        {
            throw SourceInvoiceProductRows.Invalid();
        }
        if(source.Adapter is not ("source-records" or "source-context" or "source-query"))
        {
            throw new ApiException(422,"child_delete_unsupported","Ta tabela używa odrębnego mechanizmu szkicu lub zamknięć.");
        }
        var replacement=SourceChildDeleteCommand.Read(source);
        // XML delete events and ondelete attributes have no runner in this version, so they are
        // refused before anything is written instead of being skipped.
        if(source.Source?.Elements("events").Any(events=>events.Elements().Any())==true || source.Source?.Elements("event").Any()==true ||
            source.QueryAttributes.Keys.Any(name=>name.StartsWith("ondelete",StringComparison.Ordinal)))
        {
            throw new ApiException(422,"child_delete_xml_event","Źródłowe zdarzenie XML usuwania wymaga adaptera; usunięcie wycofano.");
        }
        var sourceSoftDelete=SourceShowTableRelation.SoftDelete(source.QueryAttributes);
        // The table's own script gets the fondelete hooks; a table without one script runs none.
        var deleteScript=SourceChildMenuActions.Script(source) is { } scriptPath
            ?_pascal.WithHostCapabilities(Navigation.NavigationPascalHost.Capabilities).Prepare(
                _catalog.ResolveScript(module,scriptPath),["fondeletebefore","fondelete","fondeleteafter"])
            :null;
        var hooks=new List<HookRun>();var parentContext=FormSessions.Clone(lease.Context);
        var messages=await _database.MutateAsync(_configuration,
            async(c,tx,info,token)=>
        {
            // The parent is read for update, which locks it for the transaction and also rechecks
            // the session's version.
            var parent=await ChildParentAsync(lease,source,c,tx!,info,token,true);
            var table=source.ParentLink.ChildTable;
            await RequireTransactionalTable(c,tx,info.Database,table,token);
            if(invoiceProducts)
            {
                await _database.RequireJoinedChildAsync(c,tx!,info,source.ParentLink.Query!,parentId,request.RecordId,token,
                    source.ParentLink.ParentTable,parent,invoicePosition:request.SourceRow!.NativeId);
            }
            else
            {
                await RequireChildRowAsync(source,parentId,request.RecordId,parent,c,tx!,info,token);
            }
            var before=await ReadRecord(c,tx,info.Database,table,request.RecordId,true,token)
                ?? throw new ApiException(404,"child_record_missing","Rekord został już usunięty przez inną sesję.");
            // The row must still be the one the client listed, under the same table definition.
            if(LegacyChildActions.Version(source,before)!=request.Version)
            {
                throw new ApiException(409,"record_changed","Rekord lub definicja tabeli zmieniły się od wczytania. Odśwież listę.");
            }
            var audit=await LegacyRecordAudit.CaptureAsync(c,tx,info.Database,false,token);
            AttachNativeHost(lease.Plan,parentContext,c,tx,info,parentId,token,license);
            var deleteContext=new PascalExecutionContext(new Dictionary<string,string>(),request.RecordId,table,"List")
            { LoginIdentity=new PascalLoginIdentity(scope.UserId,scope.BranchId) };
            // Script writes must each be a single-table statement on an allowed, transactional
            // table, so the rollback undoes them together with the delete.
            deleteContext.Host=new Navigation.NavigationPascalHost(deleteContext,c,tx!,info,[request.RecordId],true,token,null,sql=>
            {
                foreach(var statement in Navigation.NavigationPascalHost.SplitStatements(sql))
                {
                    var write=Regex.Match(statement,@"^\s*(?:UPDATE\s+|DELETE\s+FROM\s+|INSERT\s+INTO\s+)`?(?<table>[a-zA-Z0-9_]+)`?(?=\s|\()",RegexOptions.IgnoreCase);
                    if(!write.Success || Regex.IsMatch(statement,@"\b(?:UPDATE\s+\S+(?:\s+(?!SET\b)\S+)*?\s+JOIN|DELETE\s+\S+\s+FROM)\b",RegexOptions.IgnoreCase))
                    {
                        throw new ApiException(422,"child_delete_sql","Hook usuwania pozycji wymaga transakcyjnej operacji na jednej tabeli.");
                    }
                    _database.RequireTableAllowedAsync(write.Groups["table"].Value,token).GetAwaiter().GetResult();
                    RequireTransactionalTable(c,tx,info.Database,write.Groups["table"].Value,token).GetAwaiter().GetResult();
                }
            },_configuration,license,null,null,null,null,200){ Buffers=_database.SourceBuffers };
            var rowContent=SourceDeleteHookArguments.RowCsv(before);
            // The before hooks may refuse the delete; a "false" result rolls the transaction back.
            RunChildHooks(lease,parentContext,hooks,"fondeletebefore_"+source.Name);
            if(deleteScript!=null)
            {
                ChildHook(deleteScript,"fondeletebefore",deleteContext,hooks);
                ChildHook(deleteScript,"fondelete",deleteContext,hooks,request.RecordId,rowContent);
            }
            RunChildHooks(lease,parentContext,hooks,"fondelete_"+source.Name,request.RecordId,rowContent);
            // Hooks may have changed the parent or removed the row, so both are checked again
            // right before writing.
            RequireUnchangedRelatedParent(parentContext,lease.Context);
            var current=await ReadRecord(c,tx,info.Database,table,request.RecordId,true,token)
                ?? throw new ApiException(409,"record_missing","Pozycja usuwania już nie istnieje.");
            var values=replacement?.Bind(parentId,scope.UserId,scope.BranchId,DateTime.Now,parent,current);
            if(replacement!=null)
            {
                var columns=await Columns(c,tx,info.Database,table,token);
                // The ondel command may only name existing columns of this table, and never id.
                if(!replacement.Matches(source) || values!.Keys.Any(name=>string.Equals(name,"id",StringComparison.OrdinalIgnoreCase) ||
                    !columns.Any(column=>column.Name.Equals(name,StringComparison.OrdinalIgnoreCase))))
                {
                    throw new ApiException(422,"child_delete_command","Polecenie ondel wskazuje inną tabelę lub brakującą kolumnę. Nie wykonano zmian.");
                }
            }
            else if(sourceSoftDelete && !current.ContainsKey("row_status"))
            {
                throw new ApiException(422,"child_trash_schema","Tabela kosza wymaga pola row_status.");
            }
            // An ondel command updates the row, a soft-delete table marks it with the trash value
            // -2, and any other table deletes it.
            var target=$"{DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(table)}";
            await using(var command=DatabaseSession.Command(c,tx,values!=null
                ?$"UPDATE {target} SET {string.Join(',',values.Keys.Select((name,index)=>$"{DatabaseSession.Identifier(name)}=@d{index}"))} WHERE id=@id"
                :sourceSoftDelete?$"UPDATE {target} SET row_status=-2 WHERE id=@id":$"DELETE FROM {target} WHERE id=@id"))
            {
                var index=0;
                foreach(var value in values?.Values ?? Enumerable.Empty<string?>())
                {
                    BusinessDb.AddWithValue(command.Parameters,"@d"+index++,value);
                }
                BusinessDb.AddWithValue(command.Parameters,"@id",request.RecordId);
                await command.ExecuteNonQueryAsync(token);
            }
            if(deleteScript!=null)
            {
                ChildHook(deleteScript,"fondeleteafter",deleteContext,hooks,request.RecordId);
            }
            RequireUnchangedRelatedParent(parentContext,lease.Context);
            await LegacyRecordAudit.RecordAsync(c,tx,info.Database,audit,_database.AdministrationUser,scope.BranchId,table,
                request.RecordId,LegacyChildActions.Variant(source,null,false),false,true,token,values==null?3:null);
            // Cancellation is checked last, so a request cancelled during the hooks rolls back
            // before commit.
            token.ThrowIfCancellationRequested();
            return parentContext.Messages.Concat(deleteContext.Messages).ToArray();
        },true,ct,IsolationLevel.ReadCommitted);
        // Session changes from the hooks are committed only after the transaction succeeded.
        lease.Commit(parentContext);
        return new{deleted=true,recordId=request.RecordId,messages,hooks,hostValues=FormHostEffects.Project(parentContext,true)};
    }
}
