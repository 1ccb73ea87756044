/*
 * Runs the Pascal script host's database reads and writes on the form's MariaDB/MySQL connection,
 * passing each SQL text through a chain of rewrites and calling Check again after any rewrite that
 * changes it. Reads go through QueryCoreRead, which either answers metadata probes itself or
 * rewrites, executes and materialises rows through ReadPascalTableAsync. Writes go through
 * ExecuteCore or WriteParametersCore, which validate, call RequireWrite, notify ObserveWrite and
 * then execute. Each statement these methods run is built by Command, which checks that the
 * connection still matches the form's database and counts operations against a per-context limit.
 * Column maps, table presence, transactional-engine results and variables are cached on the
 * instance, and writes clear the table-presence cache.
 */
using System.Data.Common;
using System.Buffers;
using System.Globalization;
using System.Text;
using System.IO.Compression;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Schema;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>
    /// Builds a PascalTableObject from a read query. Each rewrite below is followed by Check only
    /// when it changed the text, so every variant that reaches the database has been validated. The
    /// order is fixed: cart scope, draft remap, dialect, compatibility, stock correction,
    /// PrestaShop batch, PrestaShop product scope, production label, KSeF position.
    /// </summary>
    private PascalTableObject QueryCoreRead(string sql,int limit,int offset,
        (string Name,object? Value)[] parameters,bool binaryOnly)
    {
        // The optional readTransform transform runs before any validation, so what it produces is still
        // subject to the size, limit and Check rules below.
        sql=readTransform?.Invoke(sql)??sql;
        // OwnedQuerySource can replace the SQL and supply its own parameters, which are appended
        // after the caller's.
        if(OwnedQuerySource is not null)
        {
            var owned=OwnedQuerySource(sql);
            sql=owned.Sql;
            if(owned.Parameters.Count>0)
            {
                // Caller parameters keep their positions and owned ones follow. With 2 caller and
                // 1 owned parameter, the merged array has 3 entries and the owned one is at index
                // 2.
                var merged=new(string,object?)[parameters.Length+owned.Parameters.Count];
                int n=0;
                foreach(var p in parameters)merged[n++]=p;
                foreach(var p in owned.Parameters)merged[n++]=p;
                parameters=merged;
            }
        }
        // Rejects empty text, text longer than 200000 characters and any text containing a NUL
        // character before it is parsed further.
        if(sql.Length>200_000||sql.Length==0||sql.Contains('\0'))
            throw Failure("Niepoprawne zapytanie Pascal.");
        // Accepted ranges are limit 0..10000 and offset 0..100000, both inclusive.
        if(limit<0||limit>10_000||offset<0||offset>100_000)
            throw Failure("Limit zapytania Pascal przekracza obsługiwany zakres.");
        // Metadata probes never run the script's SQL. The table or column name is looked up in
        // information_schema with bound parameters, and only for tables that ModuleSqlAccess
        // allows. At most one table_name row is returned: one when a name was found and offset is
        // 0, otherwise none, so offset 1 always gives an empty result.
        if(SourceMetadataProbe.TryParse(sql,info.Database,out var probe))
        {
            string name="";
            if(ModuleSqlAccess.Allows(probe.Table)
                && ParameterScalarCore(
                    $"SELECT table_name FROM information_schema.{(probe.Column is null?"tables":"columns")} WHERE table_schema=@db AND table_name=@table{(probe.Column is null?"":" AND column_name=@column")} LIMIT 1","",
                    probe.Column is null
                        ?[("@db",info.Database),("@table",probe.Table)]
                        :[("@db",info.Database),("@table",probe.Table),("@column",probe.Column)])is string found
                &&found.Length>0)name=found;
            return new(["table_name"],name.Length>0&&offset==0?[[name]]:[],sql,null,true,[""],null);
        }
        // Set only when ScopePrestaProductRead rewrote the query; the row count is then checked
        // after reading.
        bool prestaProductQuery=false;
        // Timestamp metadata in migration mode is answered from the cached column map. The SELECT
        // with WHERE 1=0 returns no rows and only confirms that the table passes Check. The type
        // is cut at the first '(' or space, so "int(11) unsigned" becomes "int".
        if(OpenDatabaseMigrationEnabled
            &&SourceSchemaSql.TimestampMetadataTable(context,sql) is string metadataTable)
        {
            Check($"SELECT * FROM {Identifier(metadataTable)} WHERE 1=0",false);
            return new(["DATA_TYPE"],ColumnsCore(metadataTable).GetValueOrDefault("add_time")
                is {} type&&offset==0?[[type.Split(['(',' '],2)[0]]]:[],sql,null,true,[""],null);
        }
        // For a recognised metadata query, the table is checked for readability and the SQL is
        // replaced by the columns query that TryMetadata produced, which then skips the rewrite
        // chain.
        if(SourceSchemaSql.TryMetadata(sql,out var table,out var columns))
        {
            Check($"SELECT * FROM {Identifier(table)} WHERE 1=0",false);
            sql=columns;
        }
        else
        {
            if(UserCartScope)
                sql=SourceCartQuery.Scope(sql,context.LoginIdentity.UserId,ActiveCartLinesOnly);
            sql=RemapContextDraftSql(sql);
            Check(sql,false);
            var dialect=PascalSqlDialect.Adapt(sql);
            if(dialect!=sql)
            {
                sql=dialect;
                Check(sql,false);
            }
            var adapted=SourceSqlCompatibility.AdaptRead(context,sql);
            if(adapted!=sql)
            {
                sql=adapted;
                Check(sql,false);
            }
            adapted=SourceSqlCompatibility.AdaptStockCorrectionRead(context,sql,
                StockCorrectionInvoiceCurrency);
            if(adapted!=sql)
            {
                sql=adapted;
                Check(sql,false);
            }
            adapted=AdaptPrestaBatchRead(sql);
            if(adapted!=sql)
            {
                sql=adapted;
                Check(sql,false);
            }
            // ScopePrestaProductRead may change the SQL, the parameters and the limit together. It
            // returns true when it did so.
            if(prestaProductQuery=ScopePrestaProductRead(ref sql,ref parameters,ref limit))
                Check(sql,false);
            if(OrderProductionLabelQuery.Matches(context,sql))
            {
                // The production label rewrite receives the current column map of dk_produkcja,
                // read through ColumnsCore and cached per table.
                sql=OrderProductionLabelQuery.Adapt(sql,Columns("dk_produkcja"));
                Check(sql,false);
            }
            if(InvoiceKsefPositionQuery.Matches(context,sql))
            {
                sql=InvoiceKsefPositionQuery.Adapt(context,sql,
                    Columns("dk_faktury_pr"),Columns("dk_faktury"));
                Check(sql,false);
            }
        }
        using var command=Command(sql);
        // Parameters are bound by name after all rewrites, so a rewrite must keep the parameter
        // names it references.
        foreach(var (name,value) in parameters)BusinessDb.AddWithValue(command.Parameters,name,value);
        // The sync-over-async calls block the calling thread. cancellationToken is checked again between rows
        // while reading.
        using var lease=MySqlReadLease.OpenAsync(command,cancellationToken,"MariaDB/MySQL").GetAwaiter().GetResult();
        var result=ReadPascalTableAsync(lease.Reader,sql,limit,offset,binaryOnly,cancellationToken)
            .GetAwaiter().GetResult();
        // A scoped PrestaShop product read must resolve to one link. Two or more rows are rejected
        // with 422 instead of returning the first row.
        if(prestaProductQuery&&result.RowCount>1)
            throw new ApiException(422,"source_extdb_presta_duplicate",
                "Produkt i wariant PrestaShop mają kilka powiązań w tym sklepie.");
        return result;
    }
    /// <summary>
    /// Reads column names from the reader, then discards offset rows. If the reader runs out during
    /// that step, the loop stops and the result is empty. It then reads rows until limit is reached
    /// or the reader ends.
    /// </summary>
    internal static async Task<PascalTableObject> ReadPascalTableAsync(DbDataReader reader,string sql,
        int limit,int offset,bool binaryOnly,CancellationToken cancellationToken,Action? onLimit=null)
    {
        var columns=Enumerable.Range(0,reader.FieldCount).Select(reader.GetName).ToArray();
        for(int i=0;i<offset;i++)if(!await reader.ReadAsync(cancellationToken))break;
        // Preallocates at most 2048 slots, so a limit of 10000 does not reserve space for rows
        // that may never arrive.
        var rows=new List<string[]>(limit==0?0:Math.Min(limit,2048));
        while(rows.Count<limit&&await reader.ReadAsync(cancellationToken))
        {
            var row=new string[columns.Length];
            for(int c=0;c<columns.Length;c++)
            {
                if(binaryOnly&&reader.GetFieldType(c)!=typeof(byte[]))
                    row[c]="<binary>";
                else row[c]=Text(reader.GetValue(c));
            }
            rows.Add(row);
            cancellationToken.ThrowIfCancellationRequested();
        }
        // onLimit fires whenever the row count equals limit, without probing for a further row. It
        // therefore also fires when exactly limit rows exist, and for limit 0, where no row is
        // read and 0 equals 0.
        if(rows.Count==limit)onLimit?.Invoke();
        return new(columns,rows,sql);
    }
    /// <summary>
    /// Only column 0 consults the PrestaShop order and customer lookups first. Otherwise it reads a
    /// single row through Query(sql,1,0) and returns defaultValue when there is no row.
    /// </summary>
    public string Scalar(string sql,string defaultValue="",int column=0)
    {
        if(column==0&&(FindPrestaOrder(sql)??FindPrestaCustomer(sql)) is {} found)
            return found;
        sql=AdaptPrestaCheckpointQuery(sql);
        var rows=Query(sql,1,0);
        return rows.End?defaultValue:rows.Cell(column);
    }
    public long Execute(string sql)
    {
        return DatabaseOperation(()=>ExecuteCore(sql));
    }
    internal Func<string,string>? WriteTransform{get;set;}
    internal bool KsefGatewayWrite{get;init;}
    /// <summary>
    /// relation must lie in -2147483647..-1000001 inclusive. For example -1000000 and -2147483648
    /// are rejected and -1000001 is accepted. The field id is refused, as is any identifier that
    /// FormCatalog rejects.
    /// </summary>
    internal void BindPrivateListDraft(string table,string field,long relation)
    {
        if(!FormCatalog.ValidIdentifier(table)||!FormCatalog.ValidIdentifier(field)
            ||field=="id"||relation>=-1_000_000||relation<-2147483647)
            throw SourceFormDraft.Failure("Niepoprawny zakres SQL prywatnej tabeli.");
        _privateListDraft=(table,field,relation);
    }
    /// <summary>
    /// A bound private list draft takes priority and returns immediately. Without one, SQL is
    /// remapped only when the context has a DraftRelationId.
    /// </summary>
    private string RemapContextDraftSql(string sql)
    {
        var user=context.LoginIdentity?.UserId;
        if(_privateListDraft is {} list)
            return RemapDraftSql(sql,user,list.Value,list.Table,list.Field);
        if(context.DraftRelationId is not {} relation)return sql;
        if(context.HostValues.GetValueOrDefault("form-draft:tables") is {} bindings)
        {
            LoadTypedDraftBindings(bindings);
            // Typed bindings apply only to a new record ("0") of their owner table with the same
            // relation. Each binding is applied only when the SQL mentions its field, compared
            // case-insensitively as a substring.
            if(context.RecordId=="0"
                &&context.TableName.Equals(_typedDraftOwner,StringComparison.OrdinalIgnoreCase)
                &&relation==_typedDraftRelation)
            foreach(var (scope,field) in _typedDraftSqlBindings!)
            {
                var content=sql;
                if(content.Contains(field,StringComparison.OrdinalIgnoreCase))
                    sql=RemapDraftSql(sql,user,relation,scope,field);
            }
        }
        // The document draft remap always runs last, on the table named by document-draft:table or
        // dk_faktury_pr when that is absent, keyed by id_dokumentu.
        return RemapDraftSql(sql,user,relation,
            context.HostValues.GetValueOrDefault("document-draft:table","dk_faktury_pr"),
            "id_dokumentu");
    }
    internal Action<DbConnection,DbTransaction?,ConnectionInfo,CancellationToken,string,
        IReadOnlyList<(string Name,object? Value)>>? WriteObserver{get;set;}
    internal SourceOperationEffects Effects{get;private set;}=new();
    /// <summary>
    /// Marks Effects as written before calling the observer, so the mark stays even if the observer
    /// throws.
    /// </summary>
    private void ObserveWrite(string sql,IReadOnlyList<(string Name,object? Value)> parameters)
    {
        // The observer sees the final SQL before it executes.
        Effects.MarkWrite();
        WriteObserver?.Invoke(connection,transaction,info,cancellationToken,sql,parameters);
    }
    internal Func<bool>? StagePaymentDefaultsDelete{get;set;}
    internal Action? LegacyDocumentCleanupDeferred{get;set;}
    internal bool AllowWriteBatches{get;set;}
    internal bool MenuInputCancelled{get;set;}
    /// <summary>
    /// Write path. The early exits come first: cancelled menu input, mail moves, the deferred
    /// cleanup and the historical schema checks. Cart scoping and validation follow, then
    /// RequireWrite, the staged delete, the observer and finally execution.
    /// </summary>
    private long ExecuteCore(string sql)
    {
        if(MenuInputCancelled&&SourceMenuInputCancelled.UsedAsSql(sql))
            throw new SourceMenuInputCancelled();
        // A statement handled by TryMoveBlacklistedMail is not executed here; its count is
        // returned instead.
        if(TryMoveBlacklistedMail(sql,out var moved))
            return moved;
        // WriteTransform runs after the mail and menu checks but before every rule below, so its
        // output is what gets matched and validated.
        sql=WriteTransform?.Invoke(sql)??sql;
        // The truncate is deferred only outside writeValidator/setupAuthorization, and only when it comes from that exact
        // unit and routine. In every other context it takes the normal path.
        if(LegacyDocumentCleanupDeferred is {} cleanup&&writeValidator is null&&setupAuthorization is null
            &&sql.Trim().Equals("truncate table dk_dok_xml",StringComparison.OrdinalIgnoreCase)
            &&context.ActiveHostCallSite is {} call
            &&call.UnitName.Equals("funkcje4",StringComparison.OrdinalIgnoreCase)
            &&call.Routine.Equals("fNaprawLogi",StringComparison.OrdinalIgnoreCase))
        {
            RequireWrite();
            cleanup();
            return 0;
        }
        // Historical varchar widening is only verified, never executed. It returns 0 when the live
        // column type already satisfies the target, and otherwise aborts with a column conversion
        // review.
        if(writeValidator is null&&setupAuthorization is null
            &&SourceSchemaSql.HistoricalVarcharTarget(context,sql) is {} widen)
        {
            if(!widen.IsSatisfied(ReadHistoricalColumnType(
                widen.Table,widen.Column)))throw ColumnConversionReview(widen.Table,widen.Column);
            return 0;
        }
        // Historical report type statements require migration mode, and dk_raporty.danexml must
        // already read back as longtext. The statement itself is not run.
        if(writeValidator is null&&setupAuthorization is null
            &&SourceSchemaSql.IsHistoricalReportType(context,sql))
        {
            if(!OpenDatabaseMigrationEnabled)throw new PascalRuntimeException(
                [new("schema_column_conversion_scope",
                    "Weryfikacja historycznej konwersji kolumny wymaga autoryzowanego otwierania bazy.")],
                null);
            if(ReadHistoricalColumnType("dk_raporty","danexml")!="longtext")
                throw ColumnConversionReview("dk_raporty","danexml");
            return 0;
        }
        // Cart scoping is applied to each split statement, and the statements are rejoined with
        // ';' before further processing.
        if(UserCartScope)
            sql=string.Join(';',PascalSqlWriteBatch.Split(sql).Select(s=>
                SourceCartQuery.Scope(s,context.LoginIdentity.UserId,
                    ActiveCartLinesOnly)));
        // When batches are disallowed under writeValidator, or setupAuthorization is present, the whole text is treated as a
        // single statement. Otherwise statements are split and validated one by one.
        if(writeValidator is not null&&!AllowWriteBatches||setupAuthorization is not null)
        {
            sql=RemapContextDraftSql(sql);
            Check(sql,true);
            var writeDialect=PascalSqlDialect.Adapt(sql);
            if(writeDialect!=sql)
            {
                sql=writeDialect;
                Check(sql,true);
            }
        }
        else
        {
            var statements=PascalSqlWriteBatch.Split(sql);
            var commands=new List<string>(statements.Count);
            foreach(var statement in statements)
            {
                var transactional=PascalSqlCommandCompatibility.Transactional(statement);
                var localized=RemapContextDraftSql(transactional);
                // User variable assignments bypass Check and are recorded for Command. Up to 64
                // distinct names are allowed, and reusing a known name is accepted even at 64.
                // With 64 stored, a new name throws and an existing one passes.
                if(PascalSqlCommandCompatibility.UserVariable(localized) is {} variable)
                {
                    RequireWrite();
                    if(_sqlUserVariables.Count>=64
                        &&!_sqlUserVariables.Contains(variable))
                        throw Failure("Operacja przekracza limit 64 zmiennych SQL.");
                    _sqlUserVariables.Add(variable);
                    commands.Add(localized);
                    continue;
                }
                // A statement whose first token is SELECT is checked as a read; anything else is
                // checked as a write. AdaptWrite runs only for writes, and its changed output is
                // checked again as a write.
                var read=Tokens(localized,true).FirstOrDefault()
                    ?.Equals("SELECT",StringComparison.OrdinalIgnoreCase)??false;
                Check(localized,!read);
                var dialect=PascalSqlDialect.Adapt(localized);
                if(dialect!=localized)Check(dialect,!read);
                var adapted=read?dialect:SourceSqlCompatibility.AdaptWrite(context,dialect);
                if(adapted!=dialect)
                {
                    dialect=adapted;
                    Check(dialect,true);
                }
                commands.Add(dialect);
            }
            sql=string.Join(';',commands);
        }
        // RequireWrite runs before the staged delete, so even a delete that is only staged needs
        // write permission.
        RequireWrite();
        // When the staging callback accepts the exact delete of dk_forma_platnosci, nothing is
        // executed and 0 is returned.
        if(StagePaymentDefaultsDelete is {} stage
            &&sql.Trim().Equals("delete from dk_forma_platnosci",StringComparison.OrdinalIgnoreCase)
            &&stage())
            return 0;
        // The observer receives the final joined text with an empty parameter list.
        ObserveWrite(sql,[]);
        using var command=Command(sql);
        try{return command.ExecuteNonQueryAsync(cancellationToken).GetAwaiter().GetResult();}
        finally{_tablePresence.Clear();InvalidateUserNames();}
    }
    /// <summary>
    /// Each command first checks cancellation, then verifies that the connection is still on the
    /// form's database and that any transaction belongs to that connection.
    /// </summary>
    private DbCommand Command(string sql)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if(!connection.Database.Equals(info.Database,StringComparison.Ordinal)
            ||(transaction is not null&&transaction.Connection!=connection))
            throw Failure("Połączenie lub transakcja skryptu nie odpowiada bieżącej bazie formularza.");
        // The operation cap depends on context: 32000 for a KSeF batch or gateway write, 12000 for
        // press import, 6000 in migration mode and 2000 otherwise. _operations is incremented
        // before the comparison, so in the default mode the 2001st command fails.
        var limit=context.KsefBatch||KsefGatewayWrite?32_000:
            (context.PressImport?12_000:OpenDatabaseMigrationEnabled?6_000:2_000);
        if(++_operations>limit)
            throw Failure("Operacja Pascal przekroczyła limit zapytań ("+
                limit.ToString(CultureInfo.InvariantCulture)+").");
        if(SourceSqlQuoting.Applies(sql))
            SourceSqlQuoting.RequireCompatible(connection,transaction,cancellationToken,sql);
        var command=DatabaseSession.Command(connection,transaction,sql);
        // User variables are allowed for this one command only when every @name in it is a
        // variable the script declared; MySqlConnector keeps that switch off its public surface.
        if(command is MySqlCommand mySql)
            CommandUserVariables?.SetValue(mySql,PascalSqlCommandCompatibility.OnlyDeclaredVariables(
                sql,_sqlUserVariables));
        return command;
    }
    private static readonly System.Reflection.PropertyInfo? CommandUserVariables=typeof(MySqlCommand).GetProperty(
        "AllowUserVariables",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
    internal string ParameterScalar(string sql,string defaultValue,
        params (string Name,object? Value)[] parameters)
    {
        return DatabaseOperation(()=>ParameterScalarCore(sql,defaultValue,parameters));
    }
    /// <summary>
    /// Prepares a SELECT for use as a value inside an insert, without executing it. The text passes
    /// the read rewrites with a Check after each change and comes back wrapped in parenthesised
    /// derived tables. ApiException is rethrown as PascalRuntimeException with the same code and
    /// message.
    /// </summary>
    internal string InsertValueSql(string select)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if(ImageImport is not null)
                throw Failure("Wartość SQL TInsert w profilu importu plików wymaga osobnego adaptera wartości.");
            select=readTransform?.Invoke(select)??select;
            if(UserCartScope)
                select=SourceCartQuery.Scope(select,context.LoginIdentity.UserId,
                    ActiveCartLinesOnly);
            select=RemapContextDraftSql(select);
            select=SourceInsertSubquery.Read("@"+select);
            Check(select,false);
            var dialect=PascalSqlDialect.Adapt(select);
            if(dialect!=select)Check(dialect,false);
            var adapted=SourceSqlCompatibility.AdaptRead(context,dialect);
            if(adapted!=dialect)
            {
                dialect=adapted;
                Check(dialect,false);
            }
            if(OrderProductionLabelQuery.Matches(context,dialect))
            {
                dialect=OrderProductionLabelQuery.Adapt(
                    dialect,Columns("dk_produkcja"));
                Check(dialect,false);
            }
            if(InvoiceKsefPositionQuery.Matches(context,dialect))
            {
                dialect=InvoiceKsefPositionQuery.Adapt(
                    context,dialect,Columns("dk_faktury_pr"),Columns("dk_faktury"));
                Check(dialect,false);
            }
            return "(SELECT * FROM (SELECT * FROM ("+dialect+
                ") AS __pascal_source LIMIT 18446744073709551615) AS __pascal_value)";
        }
        catch(ApiException e){throw new PascalRuntimeException([new(e.Code,e.Message)],e);}
    }
    /// <summary>
    /// Returns the first column of the first row as text, or defaultValue when there is no row. The
    /// SQL goes straight to Command with no Check and no rewrite.
    /// </summary>
    private string ParameterScalarCore(string sql,string defaultValue,
        (string Name,object? Value)[] parameters)
    {
        using var command=Command(sql);
        foreach(var (name,value) in parameters)BusinessDb.AddWithValue(command.Parameters,name,value);
        using var reader=command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
        return reader.ReadAsync(cancellationToken).GetAwaiter().GetResult()?Text(reader.GetValue(0)):defaultValue;
    }
    internal long WriteParameters(string sql,params (string Name,object? Value)[] parameters)
    {
        return DatabaseOperation(()=>WriteParametersCore(sql,parameters));
    }
    internal long WriteExpressionParameters(string sql,
        params (string Name,object? Value)[] parameters)
    {
        // Sets checkResult, so the statement is run through a reader and RequireCompleteAsync
        // instead of ExecuteNonQuery.
        return DatabaseOperation(()=>WriteParametersCore(sql,parameters,true));
    }
    /// <summary>
    /// Validates before and after the dialect rewrite, then calls RequireWrite and ObserveWrite
    /// before execution. The return value is the inserted id from BusinessDb.InsertedId, not the
    /// number of affected rows.
    /// </summary>
    private long WriteParametersCore(string sql,(string Name,object? Value)[] parameters,
        bool checkResult=false)
    {
        sql=RemapContextDraftSql(sql);
        ValidateWrite(sql);
        var dialect=PascalSqlDialect.Adapt(sql);
        if(dialect!=sql)
        {
            sql=dialect;
            ValidateWrite(sql);
        }
        RequireWrite();
        ObserveWrite(sql,parameters);
        using var command=Command(sql);
        foreach(var (name,value) in parameters)BusinessDb.AddWithValue(command.Parameters,name,value);
        try
        {
            if(checkResult)
            {
                using var reader=command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
                MySqlReadDiagnostics.RequireCompleteAsync(reader,command,cancellationToken).GetAwaiter().GetResult();
            }
            else command.ExecuteNonQueryAsync(cancellationToken).GetAwaiter().GetResult();
            return BusinessDb.InsertedId(command);
        }
        finally{_tablePresence.Clear();}
    }
    /// <summary>
    /// A table that ModuleSqlAccess rejects reports false without any query. A shared existence
    /// cache is used when available. Otherwise the answer is cached locally, holding at most 256
    /// entries; tables beyond that are queried on every call.
    /// </summary>
    public bool TableExists(string table)
    {
        return DatabaseOperation(()=>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if(!ModuleSqlAccess.Allows(table))return false;
            if(!connection.Database.Equals(info.Database,StringComparison.Ordinal)
                ||(transaction is not null&&transaction.Connection!=connection))
                throw Failure("Połączenie lub transakcja skryptu nie odpowiada bieżącej bazie formularza.");
            if(SourceExistenceCache.For(info,connection,transaction) is {} cache)
                return cache.Read(connection,transaction,info.Database,cancellationToken).Tables.Contains(table);
            if(_tablePresence.TryGetValue(table,out var present))
                return present;
            present=ParameterScalarCore(
                "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=@db AND table_name=@table",
                "0",[("@db",info.Database),("@table",table)])
                !="0";
            if(_tablePresence.Count<256)_tablePresence[table]=present;
            return present;
        });
    }
    internal Dictionary<string,string> Columns(string table)
    {
        return DatabaseOperation(()=>ColumnsCore(table));
    }
    /// <summary>
    /// Returns true only when the current type equals the trimmed requested type, compared
    /// case-insensitively. In every other case it throws a column conversion review, so it never
    /// returns false.
    /// </summary>
    private bool VerifyColumnType(string table,string field,string requestedType)
    {
        return DatabaseOperation(()=>
        {
            if(!FormCatalog.ValidIdentifier(table)||!FormCatalog.ValidIdentifier(field))
                throw Failure("ChangeColumnType wymaga nazwy tabeli i kolumny z bieżącej bazy.");
            ModuleSqlAccess.Primary?.Invoke(table);
            if(ColumnsCore(table).GetValueOrDefault(field) is {} currentType
                &&currentType.Equals(requestedType.Trim(),StringComparison.OrdinalIgnoreCase))
                return true;
            throw ColumnConversionReview(table,field);
        });
    }
    /// <summary>
    /// Touches the table through Command with LIMIT 0 and requires a transactional engine. It then
    /// drops the cached column map so the type is read fresh. The type comes back lowercased, or as
    /// "" when the column is absent.
    /// </summary>
    private string ReadHistoricalColumnType(string table,string field)
    {
        RequireWrite();
        ModuleSqlAccess.Primary?.Invoke(table);
        using(var command=Command("SELECT 1 FROM "+Identifier(table)+" LIMIT 0"))
            command.ExecuteNonQueryAsync(cancellationToken).GetAwaiter().GetResult();
        TransactionalTable(table);
        _columns.Remove(table);
        return ColumnsCore(table).GetValueOrDefault(field,"").ToLowerInvariant();
    }
    private static PascalRuntimeException ColumnConversionReview(string table,string field)=>new(
        [new("schema_column_conversion_review",
            $"Kolumna {table}.{field} wymaga odrębnej migracji typu. Przerwano bieżący segment skryptu.")
        {Subject=table+"."+field}],null);
    /// <summary>
    /// Identifier validates the table name before any lookup. The column map, from name to
    /// column_type such as "varchar(255)", is cached per table with case-insensitive keys. The
    /// writes here clear only _tablePresence; ReadHistoricalColumnType removes an entry before
    /// re-reading it.
    /// </summary>
    private Dictionary<string,string> ColumnsCore(string table)
    {
        Identifier(table);
        if(_columns.TryGetValue(table,out var existing))return existing;
        using var command=Command(
            "SELECT column_name,column_type FROM information_schema.columns "+
            "WHERE table_schema=@db AND table_name=@table ORDER BY ordinal_position");
        BusinessDb.AddWithValue(command.Parameters,"@db",info.Database);
        BusinessDb.AddWithValue(command.Parameters,"@table",table);
        using var reader=command.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
        var fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        while(reader.ReadAsync(cancellationToken).GetAwaiter().GetResult())
            fields[reader.GetString(0)]=reader.GetString(1);
        _columns[table]=fields;
        return fields;
    }
    /// <summary>
    /// A table is remembered only after its engine passes BusinessDb.IsTransactionalTable, so a
    /// failure is not cached and is queried again on the next call.
    /// </summary>
    internal void TransactionalTable(string table)
    {
        RequireWrite();
        Identifier(table);
        if(_transactional.Contains(table))return;
        var engine=ParameterScalar(
            "SELECT engine FROM information_schema.tables WHERE table_schema=@db AND table_name=@table","",
            ("@db",info.Database),("@table",table));
        if(!BusinessDb.IsTransactionalTable(engine))
            throw Failure("Tabela "+table+" wymaga silnika InnoDB dla zapisu skryptowego.");
        _transactional.Add(table);
    }
    /// <summary>
    /// Source order is the transaction variable cache, then _setupVariables, then context.Variables
    /// when no read-key filter exists or the filter lists name, and otherwise a reload. When the
    /// transaction cache yields a different dictionary instance, it is stored and pushed into the
    /// context.
    /// </summary>
    internal string GetVariable(string name,string fallback,bool normalize=true)
    {
        if(transaction is not null
            &&SourceVariableCache.TryGet(info,transaction,out var cache))
        {
            var variables=cache.Read(transaction,ReadVariableRows,false);
            if(!ReferenceEquals(_setupVariables,variables))
            {
                _setupVariables=variables;
                context.RefreshDatabaseVariables(variables);
            }
            return Resolve(variables);
        }
        if(_setupVariables is not null)return Resolve(_setupVariables);
        if(context.Variables is not null
            &&(context.VariablesReadKeys is null||context.VariablesReadKeys.Contains(name)))
            return Resolve(context.Variables);
        ReloadVariables();return Resolve(_setupVariables!);

        // A missing name yields fallback unchanged. A present value is normalised only when
        // normalize is true.
        string Resolve(IReadOnlyDictionary<string,string> stored)=>stored.TryGetValue(name,out var value)
            ?(normalize?NormalizeVariable(value,fallback):value):fallback;
    }
    /// <summary>
    /// Works only inside a current DatabaseSession transaction that has a variable cache; otherwise
    /// it throws InvalidOperationException.
    /// </summary>
    internal string ReadCachedVariableOption(string name,string fallback)
    {
        if(transaction is null||!SourceVariableCache.TryGet(info,transaction,out var cache))
            throw new InvalidOperationException("Variable options require the current DatabaseSession operation.");
        return cache.Read(transaction,ReadVariableRows,false).TryGetValue(name,out var value)
            ?NormalizeVariable(value,fallback):fallback;
    }
    /// <summary>
    /// Prefix checks are ordinal and case-sensitive. "tak…" becomes "true" and "nie…" becomes
    /// "false", while "Tak" stays unchanged. An empty value yields fallback.
    /// </summary>
    public static string NormalizeVariable(string value,string fallback)=>value.StartsWith("tak",StringComparison.Ordinal)
        ?"true":(value.StartsWith("nie",StringComparison.Ordinal)?"false":(value.Length==0?fallback:value));
    /// <summary>
    /// Uses dk_faktury_pr and id_dokumentu as the draft table and key.
    /// </summary>
    public static string RemapDraftSql(string sql,string? userId,long? draftRelationId)=>
        RemapDraftSql(sql,userId,draftRelationId,"dk_faktury_pr","id_dokumentu");
}
