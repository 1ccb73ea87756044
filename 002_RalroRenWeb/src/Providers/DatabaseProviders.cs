/*
 * Holds catalog queries that reshape Firebird and SQL Server system tables into shared columns
 * such as TABLE_NAME, COLUMN_KEY 'PRI', EXTRA 'auto_increment' and IS_NULLABLE 'YES'/'NO', plus a
 * permission enum and two delegate signatures. The SQL Server texts are parenthesized derived
 * tables. ColumnSource is left open, so Columns closes it and SingleTableColumns adds a filter
 * first.
 */
using System;using System.Collections.Generic;namespace RalroRen.Web.Database{

/// <summary>
/// Lists user relations only (system flag 0, no external file, relation type 0 or 1), puts an empty
/// string where a schema would go, and marks a relation 'VIEW' whenever it has view BLR.
/// </summary>
internal static class FirebirdCatalog
{internal const string Tables="SELECT TRIM(RDB$RELATION_NAME), CAST('' AS VARCHAR(1)), TRIM(RDB$RELATION_NAME),\n  CASE WHEN RDB$VIEW_BLR IS NULL THEN 'BASE TABLE' ELSE 'VIEW' END\nFROM RDB$RELATIONS\nWHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 AND RDB$EXTERNAL_FILE IS NULL AND COALESCE(RDB$RELATION_TYPE,0) IN (0,1)\nORDER BY RDB$RELATION_NAME";
/// <summary>
/// Integer codes 7, 8 and 16 with subtype 1 or 2 become decimal(precision,-scale), so precision 9
/// with scale -2 reads decimal(9,2); a null precision falls back to 18. The remaining columns give
/// the 1-based primary-key position or 0, a constant 0, a nullable flag (the column's NULL flag
/// taking precedence over the domain's) and a computed flag.
/// </summary>
internal const string Columns="SELECT TRIM(r.RDB$FIELD_NAME), CAST(\n  CASE\n    WHEN f.RDB$FIELD_TYPE IN (7,8,16) AND COALESCE(f.RDB$FIELD_SUB_TYPE,0) IN (1,2) THEN\n      'decimal(' || CAST(COALESCE(f.RDB$FIELD_PRECISION,18) AS VARCHAR(3)) || ',' || CAST(-f.RDB$FIELD_SCALE AS VARCHAR(3)) || ')'\n    WHEN f.RDB$FIELD_TYPE=7 THEN 'smallint'\n    WHEN f.RDB$FIELD_TYPE=8 THEN 'integer'\n    WHEN f.RDB$FIELD_TYPE=16 THEN 'bigint'\n    WHEN f.RDB$FIELD_TYPE=10 THEN 'float'\n    WHEN f.RDB$FIELD_TYPE IN (11,27) THEN 'double'\n    WHEN f.RDB$FIELD_TYPE=12 THEN 'date'\n    WHEN f.RDB$FIELD_TYPE=13 THEN 'time'\n    WHEN f.RDB$FIELD_TYPE=35 THEN 'timestamp'\n    WHEN f.RDB$FIELD_TYPE IN (14,37) THEN\n      (CASE WHEN f.RDB$FIELD_TYPE=14 THEN 'char(' ELSE 'varchar(' END)\n      || CAST(COALESCE(f.RDB$CHARACTER_LENGTH,f.RDB$FIELD_LENGTH) AS VARCHAR(6)) || ')'\n    WHEN f.RDB$FIELD_TYPE=261 AND f.RDB$FIELD_SUB_TYPE=1 THEN 'text'\n    WHEN f.RDB$FIELD_TYPE=261 THEN 'blob'\n    ELSE 'firebird_type_' || CAST(f.RDB$FIELD_TYPE AS VARCHAR(6))\n  END AS VARCHAR(64)),\n  COALESCE(pk.RDB$FIELD_POSITION+1,0), 0,\n  CASE WHEN COALESCE(r.RDB$NULL_FLAG,f.RDB$NULL_FLAG,0)=1 THEN 0 ELSE 1 END,\n  CASE WHEN f.RDB$COMPUTED_BLR IS NULL THEN 0 ELSE 1 END\nFROM RDB$RELATION_FIELDS r\nJOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE\nLEFT JOIN (SELECT c.RDB$RELATION_NAME, s.RDB$FIELD_NAME, s.RDB$FIELD_POSITION\n  FROM RDB$RELATION_CONSTRAINTS c\n  JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME=c.RDB$INDEX_NAME\n  WHERE c.RDB$CONSTRAINT_TYPE='PRIMARY KEY') pk\n  ON pk.RDB$RELATION_NAME=r.RDB$RELATION_NAME AND pk.RDB$FIELD_NAME=r.RDB$FIELD_NAME\nWHERE r.RDB$RELATION_NAME=@table\nORDER BY r.RDB$FIELD_POSITION";}
public enum LegacyPermissionOperation{Add,Edit,Delete,Print,Export,Read,View,PreviewOthers,RestrictBranch}
/// <summary>
/// Receives an open connection and its transaction, together with the planner source, the selection
/// and the login identity.
/// </summary>
internal delegate System.Threading.Tasks.Task<SourceResourcePlannerHookResult> ResourcePlannerAddCallback(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,ConnectionInfo info,RalroRen.Web.Navigation.SourceResourcePlannerDefinition source,SourceResourcePlannerSelection selection,RalroRen.Web.Pascal.PascalLoginIdentity identity,System.Threading.CancellationToken ct);
internal delegate System.Threading.Tasks.Task<string> SourceAutomaticBackupWriter(DbConnectionRequest? settings,ConnectionInfo info,System.Func<System.Threading.CancellationToken,System.Threading.Tasks.Task> authorize,System.Threading.CancellationToken ct);
namespace Providers{
/// <summary>
/// Covers only dbo user tables and views not shipped with the server. TABLE_SCHEMA carries the
/// database name, and ENGINE is 'SQL Server' for tables and NULL for views. No alias follows the
/// parentheses, so callers must supply one.
/// </summary>
static class SqlServerBusinessCatalog{internal const string Tables="(SELECT DB_NAME() AS TABLE_SCHEMA,o.name AS TABLE_NAME,\n   CASE o.type WHEN 'V' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE,\n   CASE o.type WHEN 'U' THEN 'SQL Server' END AS ENGINE\n FROM sys.objects o WHERE o.schema_id=SCHEMA_ID(N'dbo') AND o.type IN ('U','V') AND o.is_ms_shipped=0)";
/// <summary>
/// CROSS APPLY normalizes type names: (max) text and binary types become longtext and longblob,
/// float(53) becomes double, n-types drop the n, and bit becomes tinyint. max_length counts bytes,
/// so an nvarchar(50) of 100 bytes shows as varchar(50). Computed '__g5p191_'+index+'_'+column
/// index keys are hidden. The closing parentheses end only the inner condition.
/// </summary>
const string ColumnSource="(SELECT DB_NAME() AS TABLE_SCHEMA,o.name AS TABLE_NAME,c.name AS COLUMN_NAME,\n   t.kind AS DATA_TYPE, CASE WHEN t.kind IN ('varchar','char') THEN t.kind+'('+CONVERT(varchar(10),\n     CASE WHEN ty.name IN ('nvarchar','nchar') THEN c.max_length/2 ELSE c.max_length END)+')'\n     WHEN t.kind='decimal' THEN 'decimal('+CONVERT(varchar(3),c.precision)+','+CONVERT(varchar(3),c.scale)+')'\n     WHEN ty.name='datetime2' AND c.scale=6 THEN 'datetime(6)'\n     ELSE t.kind END AS COLUMN_TYPE, c.column_id AS ORDINAL_POSITION,\n   CASE c.is_nullable WHEN 1 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE,\n   CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i JOIN sys.index_columns k ON k.object_id=i.object_id AND k.index_id=i.index_id\n       WHERE i.object_id=c.object_id AND i.is_primary_key=1 AND k.column_id=c.column_id AND k.key_ordinal>0)\n     THEN 'PRI' ELSE '' END AS COLUMN_KEY,\n   CASE WHEN c.is_identity=1 THEN 'auto_increment' WHEN c.is_computed=1 THEN 'GENERATED' ELSE '' END AS EXTRA,\n   OBJECT_DEFINITION(c.default_object_id) AS COLUMN_DEFAULT,\n   CASE WHEN ty.name IN ('nvarchar','nchar') AND c.max_length>0 THEN c.max_length/2 ELSE c.max_length END AS CHARACTER_MAXIMUM_LENGTH,\n   c.precision AS NUMERIC_PRECISION,c.scale AS NUMERIC_SCALE\n FROM sys.columns c JOIN sys.objects o ON o.object_id=c.object_id JOIN sys.types ty ON ty.user_type_id=c.system_type_id\n CROSS APPLY (SELECT CASE WHEN ty.name IN ('nvarchar','varchar') AND c.max_length=-1 THEN 'longtext'\n   WHEN ty.name='varbinary' AND c.max_length=-1 THEN 'longblob'\n   WHEN ty.name='float' AND c.precision=53 THEN 'double'\n   WHEN ty.name='nvarchar' THEN 'varchar' WHEN ty.name='nchar' THEN 'char' WHEN ty.name='ntext' THEN 'text'\n   WHEN ty.name='datetime2' THEN 'datetime' WHEN ty.name='bit' THEN 'tinyint' WHEN ty.name='numeric' THEN 'decimal'\n   WHEN ty.name='timestamp' THEN 'binary' ELSE ty.name END AS kind) t\n WHERE o.schema_id=SCHEMA_ID(N'dbo') AND o.type IN ('U','V') AND o.is_ms_shipped=0\n   AND (c.is_computed=0 OR LEFT(c.name,9)<>'__g5p191_' OR NOT EXISTS (\n        SELECT 1 FROM sys.indexes i JOIN sys.index_columns k ON k.object_id=i.object_id AND k.index_id=i.index_id\n        JOIN sys.columns b ON b.object_id=c.object_id AND c.name='__g5p191_'+i.name+'_'+b.name\n        WHERE i.object_id=c.object_id AND k.column_id=c.column_id AND k.key_ordinal>0))";
/// <summary>
/// Closes the derived table without any extra filter.
/// </summary>
internal const string Columns=ColumnSource+")";
/// <summary>
/// The two positional parameters supply the database and table names. Comparing them as varbinary
/// makes the match byte-exact, so under a case-insensitive collation 'orders' still resolves
/// dbo.Orders through OBJECT_ID but returns no rows.
/// </summary>
internal const string SingleTableColumns="DECLARE @db nvarchar(128)=?, @name nvarchar(128)=?;\nDECLARE @id int=OBJECT_ID(N'dbo.'+QUOTENAME(@name));\nSELECT COLUMN_NAME,DATA_TYPE,IS_NULLABLE,COLUMN_KEY,EXTRA FROM "+ColumnSource+" AND c.object_id=@id) AS catalog\nWHERE CONVERT(varbinary(256),DB_NAME())=CONVERT(varbinary(256),@db)\n  AND CONVERT(varbinary(256),OBJECT_NAME(@id))=CONVERT(varbinary(256),@name)\nORDER BY ORDINAL_POSITION";
/// <summary>
/// Lists index key columns of dbo tables, not views, and names the primary key PRIMARY. NON_UNIQUE
/// is 1 minus is_unique, and included or hypothetical entries are left out. COALESCE reports helper
/// computed columns under their base column's name.
/// </summary>
internal const string Statistics="(SELECT DB_NAME() AS TABLE_SCHEMA,o.name AS TABLE_NAME,CASE WHEN i.is_primary_key=1 THEN 'PRIMARY' ELSE i.name END AS INDEX_NAME,\n   COALESCE(base.name,c.name) AS COLUMN_NAME,CONVERT(int,1-i.is_unique) AS NON_UNIQUE,CONVERT(int,k.key_ordinal) AS SEQ_IN_INDEX\n FROM sys.tables o JOIN sys.indexes i ON i.object_id=o.object_id\n JOIN sys.index_columns k ON k.object_id=i.object_id AND k.index_id=i.index_id\n JOIN sys.columns c ON c.object_id=k.object_id AND c.column_id=k.column_id\n LEFT JOIN sys.columns base ON c.is_computed=1 AND base.object_id=c.object_id\n     AND c.name='__g5p191_'+i.name+'_'+base.name\n WHERE o.schema_id=SCHEMA_ID(N'dbo') AND k.key_ordinal>0 AND i.is_hypothetical=0)";
/// <summary>
/// Lists key columns of every unique index, primary or not, with both schema columns holding the
/// database name.
/// </summary>
internal const string Keys="(SELECT DB_NAME() AS TABLE_SCHEMA, DB_NAME() AS CONSTRAINT_SCHEMA, t.name AS TABLE_NAME,\n        c.name AS COLUMN_NAME, CASE WHEN i.is_primary_key=1 THEN 'PRIMARY' ELSE i.name END AS CONSTRAINT_NAME,\n        CONVERT(int,k.key_ordinal) AS ORDINAL_POSITION\n FROM sys.tables t JOIN sys.indexes i ON i.object_id=t.object_id\n JOIN sys.index_columns k ON k.object_id=i.object_id AND k.index_id=i.index_id\n JOIN sys.columns c ON c.object_id=k.object_id AND c.column_id=k.column_id\n WHERE t.schema_id=SCHEMA_ID(N'dbo') AND i.is_unique=1 AND i.is_hypothetical=0 AND k.key_ordinal>0)";
}
}
}
