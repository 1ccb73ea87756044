/*
 * Validates SQL from delete hooks, builds the scoped DELETE for a child link, and holds state for
 * printing child lists. DeleteHookContext carries the connection, transaction and allowed-table
 * checks that ValidateHookSql applies to each hook statement. DeleteHookValidator reaches that
 * context through its RelatedDeleteStatementBuilder, and records on the builder that a hook ran.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed class DeleteHookContext
    {
        public CancellationToken token;
        public DbConnection c=null!;
        public DbTransaction? tx;
        public ConnectionInfo info=null!;
        public string? requiredUnlinkSql;
        public string table=null!;
        public AsyncMessageLoadHost host=null!;

        /// <summary>
        /// If requiredUnlinkSql is set, the hook SQL must equal it exactly. Each split statement
        /// must then name its target table, and that table must pass both the allowed-table check
        /// and the transactional-table check.
        /// </summary>
        internal void ValidateHookSql(string sql)
        {
            if(requiredUnlinkSql is not null&&sql!=requiredUnlinkSql)throw new PascalRuntimeException([new PascalDiagnostic("child_delete_xml_event","Hook usuwania powiązania wskazuje inną operację niż deklaracja XML.",0,0,null,null,null)],null);
            foreach(var statement in NavigationPascalHost.SplitStatements(sql)){
                // Captures the table right after the verb, with optional backticks, when a space
                // or parenthesis follows it: "INSERT INTO `log`(a)" gives "log". A SELECT or a
                // schema-qualified name does not match and is rejected with 422.
                var match=Regex.Match(statement,@"^\s*(?:UPDATE\s+|DELETE\s+FROM\s+|INSERT\s+INTO\s+)`?(?<table>[a-zA-Z0-9_]+)`?(?=\s|\()",RegexOptions.IgnoreCase);
                if(!match.Success)throw new ApiException(422,"child_hook_sql","Nieobsługiwana operacja SQL hooka usuwania.",null);
                var target=match.Groups["table"].Value;
                host.service.database.RequireTableAllowedAsync(target,token,true).GetAwaiter().GetResult();
                RequireTransactionalTable(c,tx,info.Database,target,token).GetAwaiter().GetResult();
                // Rejects an UPDATE that has a JOIN before SET, and "DELETE alias FROM ...". A
                // plain "DELETE FROM t" passes, because the word after DELETE is FROM, not another
                // FROM.
                if(Regex.IsMatch(statement,@"\b(?:UPDATE\s+\S+(?:\s+(?!SET\b)\S+)*?\s+JOIN|DELETE\s+\S+\s+FROM)\b",RegexOptions.IgnoreCase))throw new ApiException(422,"child_hook_sql","Wielotabelowa mutacja wymaga osobnego adaptera.",null);
            }
        }
    }

    private sealed class ColumnLookup
    {
        public IReadOnlyList<Column> columns=null!;

        internal bool HasColumn(string name)
            => columns.Any(column=>column.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
    }

    private sealed class RelatedDeleteStatementBuilder
    {
        public string tableName=null!;
        public string ownerColumn=null!;
        public string targetColumn=null!;
        public string targetTable=null!;
        public string nativeId=null!;
        public string ownerId=null!;
        public bool hookAttempted;
        public DeleteHookContext context2=null!;

        internal string BuildDeleteSql(string row,string owner,string target)
            => $"DELETE FROM {tableName} WHERE id={row} AND {ownerColumn}={owner} AND {targetColumn}={target} AND EXISTS (SELECT 1 FROM {targetTable} WHERE id={target})";
    }

    private sealed class DeleteHookValidator
    {
        public string scopedSql=null!;
        public RelatedDeleteStatementBuilder relation=null!;

        /// <summary>
        /// The incoming statement only decides whether the hook is accepted. On success, the caller
        /// gets scopedSql and never the statement itself.
        /// </summary>
        internal string ValidateDeleteHook(string statement)
        {
            if(!relation.context2.host.relatedDelete.MatchesPascalDelete(statement,relation.context2.table,relation.nativeId,relation.ownerId))throw new PascalRuntimeException([new PascalDiagnostic("child_delete_xml_event","Hook usuwania powiązania wskazuje inną operację niż deklaracja XML.",0,0,null,null,null)],null);
            relation.hookAttempted=true;
            return scopedSql;
        }
    }

    private sealed class ChildPrintState
    {
        public LegacyFormShowTable source=null!;
        public FormService service=null!;
        public string module=null!;
        public string key=null!;
        public string parentId=null!;
        public FormSessionScope scope=null!;
        public FormSessions.Lease lease=null!;
        public PrintJobStore jobs=null!;
        public SourceDocumentDraft draft=null!;
        public SourceFormDraft named=null!;
        public LicenseStatus license=null!;
        public ChildPrintRequest request=null!;
        public string? search;
        public Func<long,int,(long,long)> pageMapper=null!;

        internal NavigationField ResolveField(LegacyChildPhysicalColumn column)
        {
            // Matches by exact, case-sensitive name. A column with no matching field becomes a
            // nullable varchar field that uses its own name.
            var match=source.Columns.FirstOrDefault(field=>field.Name==column.Name);
            if(match is not null)return SourceChildListCells.Field(match,null);
            return new NavigationField(column.Name,column.Caption,"varchar",true,false,column.Name);
        }

        internal (long,long) MapNativeId(long logical,int index)
            => (logical,draft.NativeIds[index]);
    }
}
