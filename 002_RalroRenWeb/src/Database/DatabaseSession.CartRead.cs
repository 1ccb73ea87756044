/*
 * Loads one user's draft cart lines from dk_sprzedaz_pr, optionally locking them, and returns a
 * snapshot with per-line digests, a digest over all lines and a gross total.
 */
using System.Buffers;
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.ExceptionServices;
using System.Collections.Immutable;
using ZXing;
using ZXing.Common;
using ZXing.PDF417.Internal;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Reads the caller's draft cart lines. The draft is keyed by the negated user id, so user is
    /// parsed as a long and must be numeric or parsing throws.
    /// </summary>
    /// <summary>Cart-line columns read when the table has them; id, sztuk and s_cena_brutto always exist.</summary>
    static readonly string[] CartFields=["id","id_produktu","nazwa","kodkreskowy","sztuk","s_cena_netto","s_cena_brutto","stawka_vat","rabat","s_wartosc_netto","s_wartosc_brutto"];
    internal async Task<CartSnapshot> ReadWorkspaceCart(DbConnection c,DbTransaction? tx,ConnectionInfo info,string user,bool locked,CancellationToken ct)
    {
        var schema=await WorkspaceSchema(c,tx,info,"dk_sprzedaz_pr",new[]{"id","idr","add_id_users","nazwa","sztuk","s_cena_brutto"},ct,locked);
        // Filtering keeps the CartFields order, so reader column i always matches fields[i] when
        // rows are read.
        var fields=CartFields.Where(schema.ContainsKey).ToArray();
        // A null row_status counts as 0, so only rows with a nonzero status are excluded.
        var rowStatus=schema.ContainsKey("row_status")?" AND COALESCE(row_status,0)=0":"";
        var uid=long.Parse(user,CultureInfo.InvariantCulture);
        // LIMIT 201 fetches one row past the 200-line cap so an overfull cart can be detected. FOR
        // UPDATE locks the read rows until the transaction ends.
        await using var cmd=Command(c,tx,$"SELECT {string.Join(',',fields.Select(Identifier))} FROM {Qualified(info.Database,"dk_sprzedaz_pr")} WHERE idr=@draft AND add_id_users=@uid{rowStatus} ORDER BY id LIMIT 201"+(locked?" FOR UPDATE":""));
        BusinessDb.AddWithValue(cmd.Parameters,"@draft",-uid);BusinessDb.AddWithValue(cmd.Parameters,"@uid",uid);
        var rows=new List<CartLine>();
        // NULL columns become empty strings. Each line keeps its own digest alongside its raw
        // values.
        await using(var reader=await cmd.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct)){var r=fields.Select((f,i)=>new KeyValuePair<string,string>(f,reader.IsDBNull(i)?"":Convert.ToString(reader.GetValue(i),CultureInfo.InvariantCulture)??"")).ToDictionary();rows.Add(new(long.Parse(r["id"],CultureInfo.InvariantCulture),CartDigest(r),r));}
        // This is reached only when the 201st row exists, so a cart of exactly 200 lines passes.
        if(rows.Count>200)throw new ApiException(422,"cart_limit","Koszyk zawiera ponad 200 pozycji. Otwórz oryginalną listę sprzedaży.");
        // Each line total is rounded to 2 places away from zero before summing. For example, 3 ×
        // 1.005 = 3.015 becomes 3.02.
        var digest=CartDigest(rows);return new(digest,rows,rows.Sum(row=>Math.Round(CartNumber(row.Values["sztuk"])*CartNumber(row.Values["s_cena_brutto"]),2,MidpointRounding.AwayFromZero)));
    }
}
