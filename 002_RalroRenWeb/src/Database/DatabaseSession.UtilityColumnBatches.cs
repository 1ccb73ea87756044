/*
 * Loads column metadata for a list of MySQL tables. It checks a caller-supplied memo keyed by
 * database and table, then the shared read-schema cache, and queries INFORMATION_SCHEMA.COLUMNS in
 * batches only for the tables still missing. Query results are written back to the memo and,
 * within size limits, to the shared cache. Each returned map is a new case-insensitive copy, so
 * callers can change it without altering cached entries. Tables for which the query returns no
 * columns are absent from the result.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession:IAsyncDisposable {
      private static async Task<Dictionary<string, Dictionary<string, UtilityColumn>>> ReadUtilityColumnsForManyAsync(DbConnection connection, IReadOnlyList<string> tables, Dictionary<(string, string), Dictionary<string, UtilityColumn>>? memo, bool useSharedSchema, CancellationToken ct, DbTransaction? transaction = null, string? database = null)
      {
        ct.ThrowIfCancellationRequested();
        Dictionary<string, Dictionary<string, UtilityColumn>> result = new(StringComparer.Ordinal);
        // Duplicate names are dropped so that result.Add never sees the same key twice.
        string[] unique = tables.Distinct(StringComparer.Ordinal).ToArray();
        ReadSchemaCache? schema = SharedReadSchema(connection, transaction, database);
        foreach (string t in unique)
        {
          Dictionary<string,UtilityColumn>? cached = schema?.Columns.GetValueOrDefault(t);
          if (memo != null && memo.TryGetValue((database,t), out var memoized))
          {
            // When the shared schema may not be used, a memo entry that is the very instance held
            // in the shared cache is skipped, so the table is queried instead.
            if (useSharedSchema || !ReferenceEquals(memoized,cached))
            {
              result.Add(t,new(memoized,StringComparer.OrdinalIgnoreCase));
              continue;
            }
          }
          if (useSharedSchema && cached!=null && ReadSchemaCache.CanCacheTable(t))
          {
            using var traced=RalroRen.Web.Diagnostics.OperationTrace.Measure("database.showtable-columns-cache-hit");
            if(memo!=null)memo[(database,t)]=cached;
            result.Add(t,new(cached,StringComparer.OrdinalIgnoreCase));
          }
        }
        // For example, 130 uncached tables give three queries of 64, 64 and 2 names.
        foreach(string[] chunk in unique.Where(t=>!result.ContainsKey(t)).Chunk(64))
        {
          string[] names=chunk.Select((_,index)=>"@table"+index).ToArray();
          // The BINARY comparison makes each table match case-sensitive.
          string nameFilter=string.Join(" OR ",names.Select(p=>"(TABLE_NAME="+p+" AND BINARY TABLE_NAME=BINARY "+p+")"));
          using var traced=RalroRen.Web.Diagnostics.OperationTrace.Measure("database.columns-batch");
          await using DbCommand cmd=BusinessDb.Command("SELECT TABLE_NAME,COLUMN_NAME,DATA_TYPE,IS_NULLABLE,COLUMN_KEY,EXTRA,COLUMN_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@database AND BINARY TABLE_SCHEMA=BINARY @database AND ("+nameFilter+") ORDER BY TABLE_NAME,ORDINAL_POSITION",connection,transaction,CommandTimeoutSeconds);
          BusinessDb.AddWithValue(cmd.Parameters,"@database",database);
          for(int i=0;i<chunk.Length;i++)BusinessDb.AddWithValue(cmd.Parameters,names[i],chunk[i]);
          await using DbDataReader reader=await cmd.ExecuteReaderAsync(ct);
          // Rows arrive ordered by table and ordinal position, so each table's columns are added
          // in declaration order.
          while(await reader.ReadAsync(ct)){string t=reader.GetString(0);if(!result.TryGetValue(t,out var cols))result.Add(t,cols=new(StringComparer.OrdinalIgnoreCase));string name=reader.GetString(1);cols.Add(name,new(name,reader.GetString(2),reader.GetString(3)=="YES",reader.GetString(4),reader.GetString(5),reader.GetString(6)));}
          // Only tables with at most ShowTableHeightLimit columns are added to the shared cache,
          // and only while it holds fewer than 512 tables. A separate copy is stored there, so the
          // returned map stays independent.
          foreach(string t in chunk)if(result.TryGetValue(t,out var cols)){bool cache=useSharedSchema&&schema!=null&&schema.Columns.Count<512&&cols.Count<=ShowTableHeightLimit&&ReadSchemaCache.CanCacheTable(t);if(memo!=null||cache){var memoized=new Dictionary<string,UtilityColumn>(cols,StringComparer.OrdinalIgnoreCase);if(memo!=null)memo[(database,t)]=memoized;if(cache)schema!.Columns.TryAdd(t,memoized);}}
        }
        return result;
      }
}
