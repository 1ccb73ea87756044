/*
 * Serves paged, read-only previews of three utility lists (user messages, all messages, own
 * reports) and resolves the column metadata those previews and other callers rely on.
 * PreviewUtilityAsync validates its arguments, re-checks that the logged-in application user is a
 * current administrator, verifies the target table and its required columns, then builds a SELECT
 * from quoted server-side column names. Column metadata flows through ReadUtilityColumnsAsync,
 * which tries a per-transaction memo picked by UtilityColumnMemo, then a shared read schema, then
 * the server itself. The server path is a batched reader for MySqlConnector connections,
 * INFORMATION_SCHEMA for other non-ODBC connections, or a SQL Server catalog query over ODBC.
 * Small cart helpers for hashing, number parsing and quantity limits close the file.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// All argument checks run before any database work, so a bad kind, limit or offset fails with
    /// 400 without opening a read.
    /// </summary>
    public Task<RowPreview> PreviewUtilityAsync(string kind,int limit=50,int offset=0,CancellationToken ct=default)
    {
        if(kind is not("messages"or"messages-admin"or"reports"))throw new ApiException(400,"tools_kind_invalid","Nieznana lista narzędzi.");
        if(limit is<1 or>200)throw new ApiException(400,"invalid_limit","Liczba wierszy musi wynosić od 1 do 200.");
        if(offset is<0 or>5000)throw new ApiException(400,"invalid_offset","Przesunięcie musi wynosić od 0 do 5000.");
        return ReadAsync<RowPreview>(async(connection,transaction,info,token) =>
        {
            // The administrator check runs on every preview, against the live catalog, so a
            // session whose account has since lost its rights is refused before the data table is
            // touched.
            var application=_applicationSession??throw new ApiException(401,"tools_login_required","Zaloguj się jako użytkownik aplikacji, aby otworzyć tę listę.");var current=await ReadCatalogAsync(connection,transaction,info.Database,token);await RequireCurrentUtilityAdministratorAsync(connection,transaction,info.Database,current,application.User.Id,token);
            // Both message kinds read dk_messages and only "reports" reads dk_reports; the table
            // must also be a base table in the catalog, so a view with that name is rejected.
            var table=kind=="reports"?"dk_reports":"dk_messages";await RequireTableAllowedAsync(table,token,true);RequireUtilityTable(current,table);
            var schema=await ReadUtilityColumnsAsync(connection,transaction,info.Database,table,token);
            string Column(string name)=>QuoteIdentifier(schema[name].Name);
            string[]required=kind=="reports"?["id","add_id_users"]:["id","typ","id_n","id_o","st_n","st_o"];
            // Each required column must exist and have an integer type; otherwise the read stops
            // with the shared 422 error.
            foreach(var name in required)if(!schema.TryGetValue(name,out var column)||!IntegerType(column.Type))throw UtilitySchemaUnsupported();
            // The empty if-branch only inverts the test: the body column (opis or tresc) must
            // exist with a text type.
            string body=kind=="reports"?"opis":"tresc";if(schema.TryGetValue(body,out var bodyColumn)&&TextType(bodyColumn.Type)){}else throw UtilitySchemaUnsupported();
            string[]known=kind=="reports"?["id","add_id_users","add_time","opis","idr","tabela","autor","idname","idf","modyf_time"]:["id","id_n","id_o","tytul","temat","tresc","dt_p","dt_o","dt_n","priorytet","typ","st_n","st_o"];
            // Optional columns keep the fixed order of the known list, use the server's spelling,
            // and are dropped silently when absent.
            var selected=known.Where(schema.ContainsKey).Select(name=>schema[name].Name).ToArray();
            // "messages" keeps typ 0 rows where the user is in id_n with st_n below 5 or in id_o
            // with st_o below 5; "messages-admin" keeps every typ 0 row; "reports" keeps rows
            // whose add_id_users is the user.
            var where=kind=="messages"?$"{Column("typ")}=0 AND (({Column("id_n")}=@uid AND {Column("st_n")}<5) OR ({Column("id_o")}=@uid AND {Column("st_o")}<5))":kind=="messages-admin"?$"{Column("typ")}=0":$"{Column("add_id_users")}=@uid";
            var sql=$"SELECT {string.Join(",",selected.Select(QuoteIdentifier))} FROM {Qualified(info.Database,table)} WHERE {where} ORDER BY {Column("id")} DESC LIMIT @limit OFFSET @offset";
            await using var command=CreateCommand(connection,transaction,sql);
            // The admin filter has no @uid placeholder, so the parameter is bound only for the
            // other two kinds.
            if(kind!="messages-admin")BusinessDb.AddWithValue(command.Parameters,"@uid",application.User.Id);
            // One extra row is requested to detect a further page: with limit 50 the query asks
            // for 51, and if row 51 arrives the loop sets hasMore and discards it.
            BusinessDb.AddWithValue(command.Parameters,"@limit",limit+1);BusinessDb.AddWithValue(command.Parameters,"@offset",offset);
            await using var reader=await command.ExecuteReaderAsync(token);var columns=Enumerable.Range(0,reader.FieldCount).Select(reader.GetName).ToArray();
            var rows=new List<IReadOnlyList<object?>>(limit);bool hasMore=false;
            // The page-full check comes before any values are read, so the probe row never reaches
            // the result.
            while(await reader.ReadAsync(token)){if(rows.Count==limit){hasMore=true;break;}
                var values=new object?[reader.FieldCount];
                for(int i=0;i<values.Length;i++)
                {
                    // Nulls stay null, binary cells become a label with their byte length
                    // (GetBytes with a null buffer returns the length), decimals go through
                    // DecimalText, everything else through FormatCell.
                    if(reader.IsDBNull(i))values[i]=null;
                    else if(reader.GetFieldType(i)==typeof(byte[]))values[i]=$"[dane binarne: {reader.GetBytes(i,0,null,0,0).ToString(CultureInfo.InvariantCulture)} B]";
                    else if(reader.GetFieldType(i)==typeof(decimal))values[i]=BusinessDb.DecimalText(reader,i);
                    else values[i]=FormatCell(reader.GetValue(i));
                }
                rows.Add(values);
            }
            // Column headers come from the reader, so they carry the server's spelling rather than
            // the lowercase names used above.
            return new RowPreview(table,columns,rows,limit,offset,hasMore);
        },ct,false);
    }
    /// <summary>
    /// Any nonzero result from RequireCurrentApplicationUserAsync is refused with 403; after that,
    /// exactly one dk_users row must match the id with status 0 and not be hidden by visdel.
    /// </summary>
    async Task RequireCurrentUtilityAdministratorAsync(DbConnection connection,DbTransaction transaction,string database,IReadOnlyList<TableInfo> catalog,string id,CancellationToken ct)
    {
        if(await RequireCurrentApplicationUserAsync(connection,transaction,database,id,ct,false)!=0)throw new ApiException(403,"tools_admin_required","Ta operacja wymaga aktualnego konta Administratora.");
        RequireUtilityTable(catalog,"dk_users");
        var schema=await ReadUtilityColumnsAsync(connection,transaction,database,"dk_users",ct);
        if(!schema.TryGetValue("id",out var rowIdColumn)||!IntegerType(rowIdColumn.Type)||!schema.TryGetValue("status",out var statusColumn)||!IntegerType(statusColumn.Type))throw UtilitySchemaUnsupported();
        // The visibility filter is added only when a visdel column exists; a visdel value that is
        // null or at most 0 counts as visible.
        string hidden="";
        if(schema.TryGetValue("visdel",out var deleteColumn))
        {
            if(!IntegerType(deleteColumn.Type))throw UtilitySchemaUnsupported();
            var quoted=QuoteIdentifier(deleteColumn.Name);hidden=$" AND ({quoted}<=0 OR {quoted} IS NULL)";
        }
        // LIMIT 2 is enough to tell one matching row from duplicates without reading the whole
        // set.
        string sql=$"SELECT {QuoteIdentifier(rowIdColumn.Name)} FROM {Qualified(database,"dk_users")} WHERE {QuoteIdentifier(rowIdColumn.Name)}=@uid AND {QuoteIdentifier(statusColumn.Name)}=0{hidden} LIMIT 2";
        await using var command=CreateCommand(connection,transaction,sql);BusinessDb.AddWithValue(command.Parameters,"@uid",id);
        await using var reader=await command.ExecuteReaderAsync(ct);
        // Valid only when the first row's id, rendered by LoginText, equals the session id
        // ordinally and no second row follows.
        bool valid=await reader.ReadAsync(ct)&&string.Equals(LoginText(reader.GetValue(0)),id,StringComparison.Ordinal);if(valid&&await reader.ReadAsync(ct))valid=false;
        // Clearing the session means later previews fail with 401 at the login check until the
        // user signs in again.
        if(!valid){_applicationSession=null;throw new ApiException(403,"tools_admin_required","Ta lista wymaga aktualnego konta Administratora. Zaloguj się ponownie.");}
    }
    static void RequireUtilityTable(IReadOnlyList<TableInfo> catalog,string table)
    {
        // The table name is compared ordinally, so a catalog entry differing only in case does not
        // satisfy it.
        if(!catalog.Any(item=>item.Name==table&&item.Kind=="BASE TABLE"))throw UtilitySchemaUnsupported();
    }
    /// <summary>
    /// Returns the column cache tied to a transaction: the SchemaAuthorizationColumns entry first;
    /// else, for a transaction in ReadAuthorizations, its ReadPermissionColumns entry, created on
    /// demand; else, for permission tables, an existing ReadPermissionColumns entry; otherwise
    /// null, which disables caching. A null transaction always yields null.
    /// </summary>
    static Dictionary<(string Database,string Table),Dictionary<string,UtilityColumn>>? UtilityColumnMemo(DbTransaction? transaction,bool permissionTable=false)
    {
        if(transaction is null)return null;if(SchemaAuthorizationColumns.TryGetValue(transaction,out var cached))return cached;
        return ReadAuthorizations.TryGetValue(transaction,out _)?ReadPermissionColumns.GetOrCreateValue(transaction):permissionTable&&ReadPermissionColumns.TryGetValue(transaction,out cached)?cached:null;
    }
    static async Task<Dictionary<string,Dictionary<string,UtilityColumn>>?> PrimeSourceColumnsAsync(
        DbConnection connection,DbTransaction? transaction,string database,IReadOnlyList<string> tables,CancellationToken ct)
    {
        // Batch priming only applies to MySqlConnector connections inside a transaction registered
        // in ReadAuthorizations; otherwise the caller gets null.
        if(connection is not MySqlConnector.MySqlConnection||transaction is null||
           !ReadAuthorizations.TryGetValue(transaction,out _))return null;
        var memo=UtilityColumnMemo(transaction);
        using var batch=OperationTrace.Measure("database.source-column-batch");
        return await ReadMySqlUtilityColumnSetsAsync(connection,transaction,database,tables,ct,memo);
    }
    internal static async Task<IReadOnlyList<(string Name,string Key,string Type,string Extra)>?> ReadFormSchemaAsync(DbConnection connection,DbTransaction? transaction,string database,string table,CancellationToken ct,string? relatedTable=null)
    {
        // Outside that same condition the form schema is null; with a related table both tables
        // come from one batch, and a missing table yields an empty list.
        if(connection is not MySqlConnector.MySqlConnection||transaction is null||!ReadAuthorizations.TryGetValue(transaction,out _))return null;
        var columns=relatedTable is null?await ReadUtilityColumnsAsync(connection,transaction,database,table,ct):
            (await ReadMySqlUtilityColumnSetsAsync(connection,transaction,database,[table,relatedTable],ct,UtilityColumnMemo(transaction),false)).GetValueOrDefault(table)??new(StringComparer.OrdinalIgnoreCase);
        return columns.Values.Select(column=>(column.Name,column.Key,column.Type,column.Extra)).ToArray();
    }
    internal static async Task<Dictionary<string,Dictionary<string,string>>> ReadColumnTypesAsync(
        DbConnection connection,DbTransaction? transaction,string database,IReadOnlyList<string> tables,CancellationToken ct)
    {
        // Table keys are ordinal while column names within a table match case-insensitively; each
        // column maps to its full ColumnType.
        var columns=await ReadMySqlUtilityColumnSetsAsync(connection,transaction,database,tables,ct,UtilityColumnMemo(transaction),false);
        return columns.ToDictionary(table=>table.Key,table=>table.Value.Values.ToDictionary(
            column=>column.Name,column=>column.ColumnType,StringComparer.OrdinalIgnoreCase),StringComparer.Ordinal);
    }
    static async Task<Dictionary<string,UtilityColumn>> ReadUtilityColumnsAsync(DbConnection connection,DbTransaction? transaction,string database,string table,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // dk_users and dk_permopt may use an existing permission memo even in transactions without
        // read authorization.
        var memo=UtilityColumnMemo(transaction,table is "dk_users" or "dk_permopt");
        if(memo is not null&&memo.TryGetValue((database,table),out var cached))
        {using var hit=OperationTrace.Measure("database.columns-cache-hit");return new(cached,StringComparer.OrdinalIgnoreCase);}
        var schema=SharedReadSchema(connection,transaction,database);
        // The shared read schema is used only for tables ReadSchemaCache allows, and a hit is
        // copied into the memo so later lookups in the transaction stop at the first check.
        if(schema is not null&&ReadSchemaCache.CanCacheTable(table)&&
           schema.Columns.TryGetValue(table,out cached))
        {
            using(OperationTrace.Measure("database.read-schema-columns-hit"))
            {
                memo?[(database,table)]=cached;
                return new(cached,StringComparer.OrdinalIgnoreCase);
            }
        }
        using var timing=OperationTrace.Measure("database.columns."+table);
        if(connection is MySqlConnector.MySqlConnection)
        {
            // When dk_users is read and the memo lacks dk_permopt, both are fetched in one batch
            // so the next dk_permopt lookup hits the memo.
            var prime=table=="dk_users"&&memo is not null&&!memo.ContainsKey((database,"dk_permopt"));
            var columns=await ReadMySqlUtilityColumnSetsAsync(connection,transaction,database,prime?["dk_users","dk_permopt"]:[table],ct,memo);
            return columns.GetValueOrDefault(table)??new(StringComparer.OrdinalIgnoreCase);
        }
        // ODBC parameters are declared nvarchar(128), so a longer database or table name returns
        // no columns at all, which callers such as the preview treat as an unsupported schema.
        bool odbc=connection is OdbcConnection;if(odbc&&(database.Length>128||table.Length>128))return new(StringComparer.OrdinalIgnoreCase);
        // The BINARY comparisons force an exact, case-sensitive match on schema and table names
        // even under a case-insensitive collation.
        await using var command=odbc?connection.CreateCommand():CreateCommand(connection,transaction,"SELECT COLUMN_NAME,DATA_TYPE,IS_NULLABLE,COLUMN_KEY,EXTRA " +
            "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@database AND BINARY TABLE_SCHEMA=BINARY @database AND TABLE_NAME=@table " +
            "AND BINARY TABLE_NAME=BINARY @table ORDER BY ORDINAL_POSITION");
        if(odbc)
        {
            // SQL Server catalog query using positional parameters: type names are mapped to
            // MySQL-style names (nvarchar to varchar, bit to tinyint, datetime2 to datetime),
            // primary key columns get PRI, identity columns get auto_increment. It covers dbo
            // tables and views only, filters out certain computed columns tied to index names, and
            // matches database and object names as varbinary for an exact comparison.
            command.Transaction=transaction;command.CommandText=
                "DECLARE @db nvarchar(128)=?, @name nvarchar(128)=?;\n" +
                "DECLARE @id int=OBJECT_ID(N'dbo.'+QUOTENAME(@name));\n" +
                "SELECT COLUMN_NAME,DATA_TYPE,IS_NULLABLE,COLUMN_KEY,EXTRA FROM (SELECT DB_NAME() AS TABLE_SCHEMA,o.name AS TABLE_NAME,c.name AS COLUMN_NAME,\n" +
                    "   t.kind AS DATA_TYPE, CASE WHEN t.kind IN ('varchar','char') THEN t.kind+'('+CONVERT(varchar(10),\n" +
                    "     CASE WHEN ty.name IN ('nvarchar','nchar') THEN c.max_length/2 ELSE c.max_length END)+')'\n" +
                    "     WHEN t.kind='decimal' THEN 'decimal('+CONVERT(varchar(3),c.precision)+','+CONVERT(varchar(3),c.scale)+')'\n" +
                    "     WHEN ty.name='datetime2' AND c.scale=6 THEN 'datetime(6)'\n" +
                    "     ELSE t.kind END AS COLUMN_TYPE, c.column_id AS ORDINAL_POSITION,\n" +
                    "   CASE c.is_nullable WHEN 1 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE,\n" +
                    "   CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i JOIN sys.index_columns k ON k.object_id=i.object_id AND k.index_id=i.index_id\n" +
                    "       WHERE i.object_id=c.object_id AND i.is_primary_key=1 AND k.column_id=c.column_id AND k.key_ordinal>0)\n" +
                    "     THEN 'PRI' ELSE '' END AS COLUMN_KEY,\n" +
                    "   CASE WHEN c.is_identity=1 THEN 'auto_increment' WHEN c.is_computed=1 THEN 'GENERATED' ELSE '' END AS EXTRA,\n" +
                    "   OBJECT_DEFINITION(c.default_object_id) AS COLUMN_DEFAULT,\n" +
                    "   CASE WHEN ty.name IN ('nvarchar','nchar') AND c.max_length>0 THEN c.max_length/2 ELSE c.max_length END AS CHARACTER_MAXIMUM_LENGTH,\n" +
                    "   c.precision AS NUMERIC_PRECISION,c.scale AS NUMERIC_SCALE\n" +
                    " FROM sys.columns c JOIN sys.objects o ON o.object_id=c.object_id JOIN sys.types ty ON ty.user_type_id=c.system_type_id\n" +
                    " CROSS APPLY (SELECT CASE WHEN ty.name IN ('nvarchar','varchar') AND c.max_length=-1 THEN 'longtext'\n" +
                    "   WHEN ty.name='varbinary' AND c.max_length=-1 THEN 'longblob'\n" +
                    "   WHEN ty.name='float' AND c.precision=53 THEN 'double'\n" +
                    "   WHEN ty.name='nvarchar' THEN 'varchar' WHEN ty.name='nchar' THEN 'char' WHEN ty.name='ntext' THEN 'text'\n" +
                    "   WHEN ty.name='datetime2' THEN 'datetime' WHEN ty.name='bit' THEN 'tinyint' WHEN ty.name='numeric' THEN 'decimal'\n" +
                    "   WHEN ty.name='timestamp' THEN 'binary' ELSE ty.name END AS kind) t\n" +
                    " WHERE o.schema_id=SCHEMA_ID(N'dbo') AND o.type IN ('U','V') AND o.is_ms_shipped=0\n" +
                    "   AND (c.is_computed=0 OR LEFT(c.name,9)<>'__g5p191_' OR NOT EXISTS (\n" +
                    "        SELECT 1 FROM sys.indexes i JOIN sys.index_columns k ON k.object_id=i.object_id AND k.index_id=i.index_id\n" +
                    "        JOIN sys.columns b ON b.object_id=c.object_id AND c.name='__g5p191_'+i.name+'_'+b.name\n" +
                    "        WHERE i.object_id=c.object_id AND k.column_id=c.column_id AND k.key_ordinal>0)) AND c.object_id=@id) AS catalog\n" +
                "WHERE CONVERT(varbinary(256),DB_NAME())=CONVERT(varbinary(256),@db)\n" +
                "  AND CONVERT(varbinary(256),OBJECT_NAME(@id))=CONVERT(varbinary(256),@name)\n" +
                "ORDER BY ORDINAL_POSITION";
        }
        // ODBC ignores parameter names and binds by position, so @database must be added before
        // @table.
        var dbParameter=BusinessDb.AddWithValue(command.Parameters,"@database",database);var tableParameter=BusinessDb.AddWithValue(command.Parameters,"@table",table);
        // The size matches the nvarchar(128) declarations in the ODBC batch.
        if(odbc)dbParameter.Size=tableParameter.Size=128;
        await using var reader=await command.ExecuteReaderAsync(ct);
        var result=new Dictionary<string,UtilityColumn>(StringComparer.OrdinalIgnoreCase);
        while(await reader.ReadAsync(ct))
        {
            var name=reader.GetString(0);
            // The dictionary is case-insensitive, so two columns whose names differ only in case
            // would make Add throw.
            result.Add(name,new(name,reader.GetString(1),reader.GetString(2)=="YES",reader.GetString(3),reader.GetString(4)));
        }
        // Empty results are not memoized, so a table that is absent now is queried again on the
        // next lookup.
        if(memo is not null&&result.Count>0)memo[(database,table)]=new(result,StringComparer.OrdinalIgnoreCase);
        return result;
    }
    static ApiException UtilitySchemaUnsupported()=>new(422,"tools_schema_unsupported","Ta baza nie zawiera zgodnej tabeli lub wymaganych pól tej listy narzędzi. Odczyt został przerwany.");
    /// <summary>
    /// Uppercase hex SHA-256 of the value's UTF-8 JSON; values that serialize identically give the
    /// same 64-character digest.
    /// </summary>
    internal static string CartDigest(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// A comma is turned into a dot, so "1,5" parses as 1.5; null or unparseable text gives 0, and
    /// "1,234.5" becomes "1.234.5", which fails and also gives 0.
    /// </summary>
    static decimal CartNumber(string? value)=>decimal.TryParse(value?.Replace(',', '.'),NumberStyles.Any,CultureInfo.InvariantCulture,out var parsed)?parsed:0m;
    static void CartQuantity(decimal quantity)
    {
        // Accepts quantities above zero up to WarehousePluginMaximumPairs inclusive; the message
        // text is fixed and does not read that constant.
        if(quantity<=0m||quantity>WarehousePluginMaximumPairs)throw new ApiException(400,"cart_quantity","Ilość musi być większa od zera i nie przekraczać 1000000.");
    }
}
