/*
 * Validates a bulk import of mapped rows into the child table of an open form document and, when
 * rows are supplied, runs it inside the caller's connection and transaction. The work starts by
 * checking the administration identity and then either the named draft or the parent record. Next
 * it checks the target table's shape and builds per-column defaults from the import declaration.
 * Without rows it returns only the mappable fields. With rows it materializes any invoice or named
 * draft, inserts each row under a write-restricted script host with before, per-row and after
 * hooks, then audits, re-checks draft and invoice scope and returns a summary.
 */
using System.Buffers.Binary;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using Microsoft.AspNetCore.Http;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ChildTableImport
    {
        // The import state: ChildImportAsync (FormService.ChildImport.cs) fills it and runs this import.
        internal FormService owner = null!;
        internal FormSessions.Lease lease = null!;
        internal LegacyFormShowTable source = null!;
        internal SourceTableImport import = null!;
        internal PascalExecutionContext context = null!;
        internal Licensing.LicenseStatus license = null!;
        internal FormSessionScope scope = null!;
        internal XmlForm childForm = null!;
        /// <summary>
        /// Null means a field-listing call: the method returns after building the mappable field
        /// set and inserts nothing.
        /// </summary>
        internal IReadOnlyList<Dictionary<string,string>>? rows;
        internal SourceFormDraft? namedDraft;
        internal SourceDocumentDraft? draftTable;
        internal InvoiceDraftSnapshot? invoiceDraft, savedInvoice;
        /// <summary>
        /// relationId is the value written into the relation column of every inserted row, and
        /// every declared relation default must equal it.
        /// </summary>
        internal string parentId = "", relationId = "", revision = "";
        internal string? invoiceKind;
        internal bool isDraft;
        /// <summary>
        /// Indexed by Hook as 0 (before), 1 (each row) and 2 (after), so an import with rows needs
        /// at least three entries.
        /// </summary>
        internal (string Name, FormPreparedScript? Script)[] hooks = [];
        /// <summary>
        /// Filled from invoice draft materialization as new row id to snapshot id; Add throws if a
        /// new id repeats.
        /// </summary>
        internal Dictionary<long,long> originalInvoiceIds = [];
        /// <summary>
        /// Filled after the inserts: the private invoice buffer rows and the saved invoice lines,
        /// both already checked against the fixed line rate.
        /// </summary>
        internal IReadOnlyList<Dictionary<string,string>>? capturedInvoiceRows, savedInvoiceRows;

        internal async Task<object> ValidateSourceTableImportAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken token)
        {
            // The identity check runs before anything is read or written, so an unauthorized
            // caller fails with no partial work.
            await owner.administration.RequireAdministrationIdentityAsync(connection,transaction,info,token,true);
            Dictionary<string,string> parent;
            if(namedDraft!=null)
            {
                // For a named draft there is no saved parent record, so the parent values start
                // empty and come only from the execution context below.
                await owner.RequireDraftSourceAsync(
                    lease,namedDraft,source,context,connection,transaction,info,license,token);
                parent=new(StringComparer.OrdinalIgnoreCase);
            }
            else
            {
            parent=await owner.ChildParentAsync(lease,source,connection,transaction,info,token,
                rows!=null&&!isDraft,null,invoiceDraft!=null);
            }
            // Context values are copied last, so they override any same-named value read from the
            // parent record.
            foreach(var pair in context.Values)parent[pair.Key]=pair.Value;
            // A draft table linked through its own relation field takes precedence over the saved
            // parent link column.
            string relation=draftTable?.RelationField??source.ParentLink.ChildField;
            IReadOnlyList<Column> columns=await Columns(connection,transaction,info.Database,import.Table,token,null);
            // Generated columns are dropped here, so an import field that names one fails later as
            // a missing column.
            var physical=columns.Where(column=>!column.Extra.Contains("GENERATED",StringComparison.OrdinalIgnoreCase))
                .ToDictionary(column=>column.Name,StringComparer.OrdinalIgnoreCase);
            // Needs a single-column auto-increment primary key named id, because each insert's new
            // id is read back from the command, plus a physical relation column.
            if(!physical.TryGetValue("id",out Column? primary)||primary.Key!="PRI"
                ||columns.Count(column=>column.Key=="PRI")!=1
                ||!primary.Extra.Contains("auto_increment",StringComparison.OrdinalIgnoreCase)
                ||!physical.ContainsKey(relation))
                throw import.Invalid("child_import_relation","Import wymaga fizycznego klucza id i kolumny powiązania "+relation+".");
            // Case-insensitive keys, so fields declared as Ilosc and ilosc count as a repeated
            // column.
            var defaults=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);
            // The time is read once, so every time-based default is identical across all rows of
            // the batch.
            DateTime now=context.LocalNow?.Invoke()??DateTime.Now;
            foreach(SourceTableImportField field in import.Fields)
            {
                // Key fields would mean updating existing records, which this insert-only path
                // cannot do, so they are rejected.
                if(field.Key)throw import.Invalid("import_support_key","Aktualizacja po kluczu importu wymaga mapowania istniejącego rekordu: "+field.Name+".");
                if(!FormCatalog.ValidIdentifier(field.Name)||field.Name=="id")throw import.Invalid("import_support_field","Niepoprawna nazwa kolumny importu: "+field.Name+".");
                if(!physical.TryGetValue(field.Name,out Column? column))throw import.Invalid("import_support_column_missing",
                    "Deklaracja supportimport wskazuje brakującą lub generowaną kolumnę "+import.Table+"."+field.Name+".");
                // A relation field with the value :id: takes the open document's relation id;
                // every other field gets its default from ChildImportDefault.
                object? value=field.Name.Equals(relation,StringComparison.OrdinalIgnoreCase)&&field.Value==":id:"
                    ? relationId : ChildImportDefault(import,field,column,context,scope,now);
                if(!defaults.TryAdd(field.Name,value))throw import.Invalid("import_support_field","Powtórzona kolumna importu: "+import.Table+"."+field.Name+".");
            }
            // Compared as invariant strings: a declared default of 5 with relationId "7" is
            // rejected, while a numeric 7 matches "7".
            if(defaults.TryGetValue(relation,out object? relationValue)
                &&Convert.ToString(relationValue,CultureInfo.InvariantCulture)!=relationId)
                throw import.Invalid("child_import_relation","Deklaracja importu wskazuje inne powiązanie niż otwarty dokument.");
            // Writing relationId unconditionally guarantees the relation column is filled even
            // when the declaration omits it.
            defaults[relation]=relationId;
            // Margin mode applies only to invoice kind "3" with either an invoice draft or a saved
            // invoice.
            bool margin=invoiceKind=="3"&&(invoiceDraft!=null||savedInvoice!=null);
            if(margin)
            {
                if(!physical.ContainsKey("stawka_vat")||!physical.ContainsKey("s_stawka_vat_dec")||!physical.ContainsKey("s_cena_brutto"))
                    throw import.Invalid("invoice_margin_vat","Import pozycji marży wymaga kolumn stawki i wartości VAT sprzedaży.");
                // TryAdd keeps any declared value, so the zero VAT rate and amount fill in only
                // where the declaration is silent.
                defaults.TryAdd("stawka_vat","0");defaults.TryAdd("s_stawka_vat_dec",0m);
            }
            // When the draft table links through its own field, the saved-document link column
            // must be 0 or absent, so rows stay unattached to any saved document.
            if(!relation.Equals(source.ParentLink.ChildField,StringComparison.OrdinalIgnoreCase))
            {string parentField=source.ParentLink.ChildField;
                if(defaults.TryGetValue(parentField,out var used)&&Convert.ToString(used,CultureInfo.InvariantCulture)!="0")
                    throw import.Invalid("child_import_relation","Import szkicu nie może wskazywać zapisanego dokumentu.");
                if(physical.ContainsKey(parentField))defaults.TryAdd(parentField,"0");}
            NavigationPermissionContext permissions=await owner.administration.GetNavigationPermissionContextAsync(connection,transaction,info,token,
                SourceChildListCells.Requirements(source),import.Table);
            // Only columns present natively and not computed through an sql attribute are
            // writable.
            HashSet<string> writableColumns=SourceChildListCells.Resolve(source,license,permissions).Columns
                .Where(column=>column.NativePresent&&!column.Attributes.ContainsKey("sql"))
                .Select(column=>SourceChildListCells.Name(source,column))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Field names are matched case-sensitively in the result, so a row key must spell the
            // field name exactly to pass the mapping check.
            Dictionary<string,FormField> fields=childForm.Fields
                .Where(field=>writableColumns.Contains(field.Name))
                .ToDictionary(field=>field.Name,StringComparer.Ordinal);
            if(fields.Count==0)throw import.Invalid("import_fields","Tabela nie udostępnia pól do mapowania importu.");
            if(rows==null)return new{Revision=revision,Table=import.Table,Fields=fields.Values.ToArray()};
            // Requiring a transactional table ensures a failure on any row rolls back every
            // earlier insert of the batch.
            await RequireTransactionalTable(connection,transaction,info.Database,import.Table,token);
            LegacyRestrictions restrictions=owner.legacyProgram?.Restrictions??LegacyRestrictions.ForConfiguration(owner.configuration,license.Product);
            // The audit point is captured only for saved documents; draft imports are not audited.
            long? audit=isDraft?null:await LegacyRecordAudit.CaptureAsync(connection,transaction,info.Database,false,token);
            // Maps each written row id to its prior record snapshot; null marks a row created by
            // this import, which the audit later records as new.
            Dictionary<string,Dictionary<string,string>?> inserted=new();
            IReadOnlyList<long>? namedFiles=null;
            if(invoiceDraft!=null)
            {
                // The draft limit counts existing snapshot rows plus the batch, e.g. 150 + 60 =
                // 210 is rejected, and the private relation must be empty before materializing.
                if(invoiceDraft.Rows.Count+rows.Count>200||(await InvoiceChildService.ReadDraftRowsAsync(
                    connection,transaction,info,invoiceDraft.RelationId,token)).Count>0)
                    throw import.Invalid("invoice_draft_limit","Prywatna relacja jest zajęta albo partia przekracza limit 200 pozycji szkicu.");
                // Snapshot rows become real rows; each resulting id is treated as inserted, so it
                // is ownership-checked and appears in the buffer comparison below.
                IReadOnlyDictionary<long,long> materialized=await InvoiceChildService.MaterializeSnapshotAsync(
                    connection,transaction,info,childForm,invoiceDraft,scope,token);
                foreach(KeyValuePair<long,long> map in materialized)
                {
                    originalInvoiceIds.Add(map.Value,map.Key);
                    inserted[RowId(map.Value)]=null;
                }
            }
            if(namedDraft!=null)
            {
                if(namedDraft.RowCount+rows.Count>200)throw import.Invalid("child_import_batch","Partia przekracza limit 200 pozycji szkicu.");
                namedFiles=await owner.MaterializeFormDraftAsync(namedDraft,connection,transaction,info,license,token);
                // A draft table with no row keys contributes no rows.
                foreach(long index in draftTable.RowKeys??Array.Empty<long>())
                    inserted[RowId(SourceDraftNativeId(namedDraft,draftTable,index,namedFiles))]=null;
            }
            // The returned callback becomes the write restriction of the native child database
            // host, limiting what hook scripts may write during the import.
            Action<string> writePolicy=await owner.PrepareChildCallbackAsync(license,info,token,lease,context,connection,transaction,
                    isDraft?relationId:null,inserted,namedDraft,source,parent,
                    true,false);
            IPascalHost parentHost=owner.AttachNativeHost(lease.Plan,context,connection,transaction,info,parentId,token,license);
            PascalDatabaseHost nativeChildren=NativeDatabase(context);
            nativeChildren.RestrictWrites(writePolicy);
            // During the import, scripts run against a combined host over the parent and the
            // restricted child database; the parent host is restored after the last hook.
            context.Host=new WdbAfterAddHost(parentHost,nativeChildren,false,false,null,"Import tabeli");
            var runs=new List<HookRun>();
            Hook(0);
            var identifiers=new List<string>();
            foreach(Dictionary<string,string> row in rows)
            {
                // One unmapped key rejects the whole batch, and the transaction discards earlier
                // inserts.
                if(row.Keys.Any(key=>!fields.ContainsKey(key)))throw import.Invalid("import_fields","Mapuj wyłącznie dostępne pola listy importu.");
                Dictionary<string,string> normalized=row.ToDictionary(pair=>pair.Key,pair=>pair.Value);
                ValidateNativeInput(childForm,normalized);
                ValidateFields(childForm,normalized.ToDictionary(pair=>pair.Key,pair=>pair.Value??"",StringComparer.Ordinal));
                foreach(FormField field in fields.Values)
                {
                    string value=normalized.GetValueOrDefault(field.Name)??"";
                    // The row number in the message is the count of rows already inserted plus
                    // one, e.g. the third row reports 3.
                    if(field.Required&&string.IsNullOrWhiteSpace(value)||
                        !SourceFieldRules.ExpressionValidationDisabled(owner.configuration)&&!SourceFieldRules.Valid(field.Rules.Validation,value))
                        throw import.Invalid("field_validation","Sprawdź poprawność pola "+field.Caption+" w wierszu "+(identifiers.Count+1)+".");
                }
                // Table limits are checked before every insert, so a limit reached mid-batch stops
                // the import at that row.
                await LegacyTableLimits.RequireInsertAsync(connection,transaction,info.Database,import.Table,restrictions,license,token,true);
                // Each row starts from a copy of the defaults, and its mapped values override
                // them.
                var values=new Dictionary<string,object?>(defaults,StringComparer.OrdinalIgnoreCase);
                foreach(KeyValuePair<string,string?> pair in normalized)values[pair.Key]=ConvertValue(fields[pair.Key],pair.Value??"");
                // In margin mode the sale gross price is copied from the net price whenever the
                // row supplies one.
                if(margin&&values.TryGetValue("s_cena_netto",out object? grossValue))
                    values["s_cena_brutto"]=grossValue;
                // Column names are escaped as identifiers and values are bound as @v0, @v1 and so
                // on, in key order.
                string[] columnNames=values.Keys.ToArray();
                await using DbCommand command=RalroRen.Web.Database.DatabaseSession.Command(connection,transaction,"INSERT INTO "+RalroRen.Web.Database.DatabaseSession.Identifier(info.Database)+"."
                    +RalroRen.Web.Database.DatabaseSession.Identifier(import.Table)+" ("+string.Join(',',columnNames.Select(RalroRen.Web.Database.DatabaseSession.Identifier))
                    +") VALUES ("+string.Join(',',columnNames.Select((string _,int index)=>$"@v{index}"))+")");
                for(int index=0;index<columnNames.Length;index++)
                    RalroRen.Web.Database.Providers.BusinessDb.AddWithValue(command.Parameters,$"@v{index}",values[columnNames[index]]);
                await command.ExecuteNonQueryAsync(token);
                string identifier=RalroRen.Web.Database.Providers.BusinessDb.InsertedId(command).ToString(CultureInfo.InvariantCulture);
                // Ownership is rechecked right after the insert, before the per-row hook runs.
                await CaptureAsync(identifier);
                // The per-row hook gets the row as column=value pairs each ending in a semicolon,
                // e.g. "ilosc=2;cena=10;".
                inserted[identifier]=null;identifiers.Add(identifier);Hook(1,string.Join(';',values.Select(pair=>pair.Key+"="+Convert.ToString(pair.Value,CultureInfo.InvariantCulture)))+";");
            }
            Hook(2);
            context.Host=parentHost;
            // Field validation runs against the parent host, after every hook has finished.
            lease.Plan.ValidateFields(context);
            foreach(KeyValuePair<string,Dictionary<string,string>?> saved in inserted)
            {
                // Membership is checked again for every row, materialized ones included, since
                // hooks may have changed rows.
                await CaptureAsync(saved.Key);
                if(isDraft)continue;
                Dictionary<string,string>? current=await ReadRecord(connection,transaction,info.Database,import.Table,saved.Key,false,token);
                // The row counts as created when it had no prior snapshot, and as changed when it
                // is new or its version differs from the stored record.
                await LegacyRecordAudit.RecordAsync(connection,transaction,info.Database,audit,owner.administration.AdministrationUser,scope.BranchId,import.Table,saved.Key,childForm.Variant,
                    saved.Value==null,saved.Value==null||Version(saved.Value)!=Version(current),token);
            }
            if(invoiceDraft!=null)
            {
                capturedInvoiceRows=await InvoiceChildService.ReadDraftRowsAsync(connection,transaction,info,invoiceDraft.RelationId,token);
                // The private buffer must hold exactly the written ids, e.g. materialized {11,12}
                // plus imported {13} must equal the buffer's ids.
                if(!inserted.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(capturedInvoiceRows.Select(row=>row["id"])))
                    throw import.Invalid("child_import_scope","W trakcie importu zmienił się zestaw pozycji prywatnego bufora.");
                if(margin)
                {
                    InvoiceDocumentPolicy.LineRatePolicy? rate=InvoiceDocumentPolicy.FixedLineRate(invoiceKind);
                    if(rate!=null)
                        foreach(Dictionary<string,string> line in capturedInvoiceRows)
                            InvoiceDocumentPolicy.RequireFixedRateLine(line,rate);
                }
            }
            if(namedDraft!=null)
            {
                SourceFormDraft capturedDraft=await owner.CaptureFormDraftAsync(namedDraft,connection,transaction,info,token,namedFiles);
                // The recaptured draft must grow by exactly the number of imported rows, e.g. 4
                // existing plus 3 imported must give 7.
                if(capturedDraft.RowCount!=namedDraft.RowCount+identifiers.Count)
                    throw import.Invalid("child_import_scope","W trakcie importu zmienił się zestaw pozycji prywatnego bufora.");
                // Binding the recaptured draft to the context lets the draft check see the
                // post-import state.
                capturedDraft.Bind(context);
                await owner.RequireFormDraftAsync(capturedDraft,lease.Plan,context,connection,transaction,info,license,token);
            }
            if(savedInvoice!=null)
            {
                // For a saved invoice the stored lines are reread after the import and each must
                // match the fixed line rate when the kind defines one.
                savedInvoiceRows=await InvoiceChildService.ReadSavedRowsAsync(
                    connection,transaction,info,parentId,false,token);
                InvoiceDocumentPolicy.LineRatePolicy? rate=InvoiceDocumentPolicy.FixedLineRate(invoiceKind);
                if(rate!=null)
                    foreach(Dictionary<string,string> line in savedInvoiceRows)
                        InvoiceDocumentPolicy.RequireFixedRateLine(line,rate);
            }
            // A fresh sequence value in the host values marks this import in the session state
            // that is validated next.
            context.HostValues[ChildImportSequence]=Guid.NewGuid().ToString("N");
            FormSessions.ValidateState(context);
            // Returns the number of inserted rows, script messages, hook runs, current values and
            // the projected host effects.
            return new{Imported=identifiers.Count,Draft=isDraft,Messages=context.Messages.ToArray(),Runs=runs,Values=context.Values.ToDictionary(pair=>pair.Key,pair=>pair.Value),Effects=FormHostEffects.Project(context,true)};
            // Runs one import hook (0 before, 1 per row with the row text, 2 after); a hook that no
            // script exposes is skipped.
            void Hook(int index,string? row=null)
            {
                // The per-row hook receives the row text as its single argument; the before and
                // after hooks receive none.
                if(hooks[index].Script is { } script)
                    ChildHook(script.Script,hooks[index].Name,context,runs,row is null?[]:[row]);
            }
            // Every written row must still belong to the open document's child table. Rows of a draft
            // table linked through its own relation field are bound by that field instead.
            Task CaptureAsync(string id)=>relation.Equals(source.ParentLink.ChildField,StringComparison.OrdinalIgnoreCase)
                ?owner.RequireChildRowAsync(source,parentId,id,parent,connection,transaction,info,token,relationId)
                :Task.CompletedTask;
        }
    }
}
