/*
 * Checks and state holders for source-script work in the form service. SourceUpdateGuard vets each
 * UPDATE a source script issues: table permission, single-statement shape, allowed fields, row
 * count and size limits, and that every row hit belongs to the current document, draft or import
 * buffer, keeping each row's earliest values in before. Attachment calls on correspondence leave
 * that path for RequireCorrespondenceAttachmentWrite. SourceAssigneeScope chains the database
 * host's write transform for assignee rows and answers input boxes from a confirmation reply,
 * while SelectedRowOutputs and SourceSelectionSave hold selection-save state with small filters.
 * Callers fill the public fields before calling any method, since most start as null-forgiven
 * defaults.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
  private sealed class SourceUpdateGuard
{
public FormService service = default!;

public string code = default!;

public string eventName = default!;

public string table = default!;

public string relationField = default!;

public ConnectionInfo info = default!;

public CancellationToken ct;

public bool correspondenceAttachments;

public FormSessions.Lease? lease;

public PascalExecutionContext? draftContext;

public DbConnection? c;

public DbTransaction? tx;

/// <summary>
/// When null, any update that is not an attachment call fails through Missing.
/// </summary>
public HashSet<string>? allowed;

public string rollback = default!;

/// <summary>
/// When set, updates may touch only rows already in before whose relationField equals this value;
/// it also replaces the record id as the parent in the per-row check.
/// </summary>
public string? importDraftRelation;

/// <summary>
/// Row id to column values; only the first snapshot of a row is kept.
/// </summary>
public Dictionary<string,Dictionary<string,string>> before = default!;

public NavigationPredicatePlan? scopePredicate;

public SourceFormDraft? draft;

public LegacyFormShowTable source = default!;

public Dictionary<string,string> parent = default!;

internal void RequireSourceUpdate(string sql)
{
// Every table the statement names must pass the allow check before any other parsing.
foreach(string tableName in PascalDatabaseHost.ValidateStatement(sql,info.Database,true))
service._database.RequireTableAllowedAsync(tableName,ct,true).GetAwaiter().GetResult();
// An attachment call is checked by its own rule and then returns, skipping all UPDATE rules below.
if(correspondenceAttachments)
{Match attachment=CorrespondenceAttachmentWrite.Match(sql);
if(attachment.Success)
{service.RequireCorrespondenceAttachmentWrite(attachment,lease!.Scope.RecordId,draftContext??lease.Context,c!,tx!,info,ct);
return;
}
}
if(allowed is null)
throw Missing();
IReadOnlyList<(string Text,int Start)> words=SourceReadTableQuery.TopLevel(sql);
(string? Text,int Start) where=words.FirstOrDefault(word=>word.Text=="WHERE");
Match header=Regex.Match(sql,@"\A\s*UPDATE\s+`?(?<table>[A-Za-z_][A-Za-z0-9_]*)`?\s+SET\s+",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
// Rejects anything other than a single UPDATE of this table with a top-level WHERE and no LIMIT,
// ORDER or RETURNING; a semicolon left after trimming trailing ones means a second statement.
if(!header.Success||!header.Groups["table"].Value.Equals(table,StringComparison.OrdinalIgnoreCase)||where.Text is null||words.Any(word=>word.Text is "LIMIT" or "ORDER" or "RETURNING")||sql.TrimEnd().TrimEnd(';').Contains(';'))
throw new ApiException(422,code+"write",eventName+" może aktualizować tylko pola powiązanej tabeli "+table+" w bieżącym dokumencie. "+rollback);
// The header ends just after SET, so the slice up to WHERE holds only the assignment list.
int s=header.Length;string?[]assignments=SourceReadTableQuery.SplitProjection(sql[s..where.Start]).ToArray();
foreach(string item in assignments)
{Match target=Regex.Match(item,@"\A\s*`?(?<field>[A-Za-z_][A-Za-z0-9_]*)`?\s*=");
if(!target.Success||!allowed.Contains(target.Groups["field"].Value))
throw new ApiException(422,code+"field",eventName+" próbuje zmienić pole poza dozwolonymi polami XML tabeli "+table+": "+(target.Success?target.Groups["field"].Value:"niepoprawne przypisanie"));
}
// Adding 5 skips the word WHERE: for "UPDATE t SET a=1 WHERE id=3;" the predicate is "id=3".
string predicate=sql[(where.Start+5)..].Trim().TrimEnd(';');
Dictionary<string,Dictionary<string,string>> rows=new();
long cells=0;
// The same predicate selects and locks the rows the update will hit; LIMIT 201 is enough to tell
// the 200-row cap was passed without reading more.
using(DbCommand command=DatabaseSession.Command(c!,tx,"SELECT * FROM "+DatabaseSession.Identifier(info.Database)+"."+DatabaseSession.Identifier(table)+" WHERE ("+predicate+") LIMIT 201 FOR UPDATE"))
using(DbDataReader reader=command.ExecuteReader())
while(reader.Read())
{ct.ThrowIfCancellationRequested();
// The check runs before adding, so a 201st row throws.
if(rows.Count>=200)throw new ApiException(422,code+"limit",eventName+" obejmuje więcej niż 200 rekordów. "+rollback);
Dictionary<string,string>row=new(StringComparer.OrdinalIgnoreCase);
// The size cap counts characters of all cells across all rows, with nulls counting zero.
for(int column=0;column<reader.FieldCount;column++){string?text=StoredValue(reader,column);cells+=text?.Length??0;if(cells>4_000_000)throw new ApiException(422,code+"limit","Dane "+eventName+" przekraczają limit 4 MB. "+rollback);row[reader.GetName(column)]=text!;}
rows.Add(row["id"]??throw new ApiException(422,code+"identity","Brak fizycznego ID "+eventName+"."),row);
}
if(rows.Count==0)return;
// Import updates may not reach rows outside the private buffer or rows newly seen by this guard.
if(importDraftRelation is not null&&rows.Any(row=>!before.ContainsKey(row.Key)||row.Value.GetValueOrDefault(relationField)!=importDraftRelation))
throw new ApiException(422,"child_import_scope","Funkcja importu wskazuje pozycję spoza prywatnego bufora. Wycofano import.");
// The query returns an id only if some selected row fails the scope predicate; COALESCE makes a
// NULL result count as outside.
if(scopePredicate is not null)
{using DbCommand sameScope=DatabaseSession.Command(c!,tx,"SELECT id FROM "+DatabaseSession.Identifier(info.Database)+"."+DatabaseSession.Identifier(table)+" WHERE id IN ("+string.Join(',',rows.Keys.Select((_,i)=>"@child"+i))+") AND COALESCE(("+scopePredicate.Sql+"),0)=0 LIMIT 1");
// Ids bind in key order to @child0, @child1 and so on, matching the placeholders built above.
int n=0;foreach(string id in rows.Keys)sameScope.Parameters.AddWithValue("@child"+n++,id);
foreach(NavigationParameter parameter in scopePredicate.Parameters)sameScope.Parameters.AddWithValue(parameter.Name,parameter.Value);
if(sameScope.ExecuteScalar()is not null)throw new ApiException(422,code+"scope","Źródłowy "+eventName+" próbuje zmienić rekord innego dokumentu lub bufora. Tabela: "+table+". "+rollback+" Zawęź WHERE w funkcji źródłowej.");
}
else if(draft is not null&&source.ParentLink.DraftRead is not null)
service._database.RequireDraftReadChildrenAsync(c!,tx!,info,source,draftContext,draft.RelationId,rows.Keys.ToArray(),ct).GetAwaiter().GetResult();
else foreach(string id in rows.Keys)
{if(draft is not null)service.RequireSourceDraftRowAsync(source,id,draftContext,draft,c!,tx!,info,ct).GetAwaiter().GetResult();
else service.RequireChildRowAsync(source,importDraftRelation??lease!.Scope.RecordId,id,parent,c!,tx!,info,ct,SourceNavigationFormIdentity.ParentValue(lease!.Context)).GetAwaiter().GetResult();}
// TryAdd keeps the values from the first update that touched a row.
foreach(var row in rows)before.TryAdd(row.Key,row.Value);
}

// Without the child form's fields there is no allowed set to check an UPDATE against.
private ApiException Missing()=>new(422,code+"fields",eventName+" nie może zmieniać tabeli "+table+" bez definicji pól jej formularza. "+rollback);

/// <summary>
/// Same per-row test the import check above uses.
/// </summary>
internal bool IsOutsideImportDraft(KeyValuePair<string,Dictionary<string,string>> row)=>!before.ContainsKey(row.Key)||row.Value.GetValueOrDefault(relationField)!=importDraftRelation;
}
private sealed class SourceAssigneeScope
{
public string parentTable = default!;

public LegacyFormShowTable source = default!;

public SourceFormDraft? draft;

public FormSessions.Lease? lease;

public PascalExecutionContext? context;

public NativeConfirmationSessions.Reply? confirmation;

internal void ScopeAssigneeWrites(PascalExecutionContext callerContext,PascalDatabaseHost databaseHost)
{if(parentTable is not ("dk_produkcja" or "dk_rejestr_umow")||source.ParentLink is not { ChildTable:"dk_realizujacy",ChildField:"idr" }||!source.QueryAttributes.GetValueOrDefault("onafteradd","").Trim().Equals("%fafteradd",StringComparison.OrdinalIgnoreCase))return;
// With a draft the owner is the draft relation row; otherwise it comes from the lease's record and
// context.
string owner=draft is null?SourceNavigationFormIdentity.SourceId(lease!.Scope.RecordId,context):RowId(draft.RelationId);
Func<string,string>? transform=databaseHost.WriteTransform;
// Any earlier transform still runs first, and its output is then scoped.
databaseHost.WriteTransform=sql=>SourceAssigneeWrites.Scope(callerContext,parentTable,owner,transform?.Invoke(sql)??sql);
}
internal string AnswerInputBox(IReadOnlyList<object?>args)
{NativeSourceQuestion question=NativeSourceQuestion.ReadInputBox(args,context!.ActiveHostCallSite);string? answer=confirmation?.AnswerInput(question);
// With no answer available the question travels out in the exception.
if(answer is null)throw new NativeFormConfirmation(question);
return answer;
}
}
private sealed class SelectedRowOutputs
{
public IReadOnlyDictionary<string,string> outputs = default!;

public Dictionary<string,WdbSelectedRow> found = default!;

/// <summary>
/// Maps a field to its output column and quotes it; an unmapped field throws from the dictionary.
/// </summary>
internal string OutputIdentifier(string field)=>DatabaseSession.Identifier(outputs[field]);

internal bool IsNotFound(string key)=>!found.ContainsKey(key);

internal WdbSelectedRow FoundRow(string key)=>found[key];
}
private sealed class SourceSelectionSave
{
public SourceFormDraft? draft;

public FormService service = default!;

public FormSessions.Lease? lease;

public LegacyFormShowTable source = default!;

public PascalExecutionContext context = default!;

public LicenseStatus license = default!;

public FormEventRequest request = default!;

public SourceWdbTableSelect command = default!;

public SelectionDefinition target = default!;

public string? hookName;

public string? chosen;

public NativeSourceSelection? selection;

public bool ownerRows;

public NativeSelectionSessions.Reply? reply;

public WdbAfterAddPlan afterAdd = default!;

public bool workCardInput;

public string? storedOwnerId;

public string? adapterState;

public NativeConfirmationSessions.Reply? confirmation;

public bool junction;

public string? nativeParentId;

public List<HookRun>runs = default!;

public ChildListState? changedChildState;

public AfterAddParentSave? parentSave;

public Func<XmlForm,bool> allowsFormFilter = default!;

public Func<KeyValuePair<string,string>,bool> keepsValueFilter = default!;

/// <summary>
/// A form counts only if the licence lets the program use its module and table.
/// </summary>
internal bool AllowsForm(XmlForm form)=>service.ProgramAllows(form.Module,form.Table,license);

/// <summary>
/// An insert keeps every value; an update drops the id entry, matched case-insensitively.
/// </summary>
internal bool KeepsValue(KeyValuePair<string,string> pair)=>command.Insert||!pair.Key.Equals("id",StringComparison.OrdinalIgnoreCase);

/// <summary>
/// A draft save must wait until the parent save exists; without a draft there is nothing to wait
/// for.
/// </summary>
internal bool ParentSaveReady()=>draft is null||parentSave is not null;
}

    /// <summary>
    /// The correspondence after-add script may only call PrzypiszZalacznikiDoWiadomosci for the open
    /// message: a single call (optionally CALL or SELECT) whose first argument is the message's own
    /// id, on a message that still exists.
    /// </summary>
    private void RequireCorrespondenceAttachmentWrite(Match attachment, string recordId, PascalExecutionContext context,
        DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        // "$_" yields the whole input string, so sql is the full statement and the indexes below
        // slice it around the match.
        string sql = attachment.Result("$_");
        string rest = sql[(attachment.Index + attachment.Length)..];
        int close = rest.LastIndexOf(')');
        // The first argument is the text before the last closing parenthesis up to its first
        // comma, with quotes trimmed: for rest "'42', 7);" it is 42.
        string first = close < 0 ? "" : rest[..close].Split(',')[0].Trim().Trim('\'', '"');
        // Only an optional CALL or SELECT may precede the call, only whitespace or semicolons may
        // follow it, and the id must be a valid physical id of a dk_ks_koresp record that still
        // exists.
        if (sql[..attachment.Index].Trim().ToUpperInvariant() is not ("" or "CALL" or "SELECT")
            || close < 0 || rest[(close + 1)..].Trim().TrimEnd(';').Length != 0
            || first != recordId || !SourceListRow.ValidPhysical(recordId)
            || ReadRecord(c, tx, info.Database, "dk_ks_koresp", recordId, true, ct).GetAwaiter().GetResult() is null)
            throw new ApiException(422, "child_afteradd_attachments",
                "Skrypt może przypisać załączniki tylko do bieżącej wiadomości. Wycofano wybór.");
    }
}
