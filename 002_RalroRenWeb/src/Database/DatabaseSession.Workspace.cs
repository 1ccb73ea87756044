/*
 * Holds the workspace cart operations: searching products, reading and adding cart lines, and
 * archiving those lines when an invoice or fiscal receipt is committed. Each public entry point
 * first checks the caller's scope token through WorkspaceIdentity, then calls WorkspaceSchema to
 * confirm the columns it needs before building SQL. Draft cart lines are dk_sprzedaz_pr rows whose
 * idr is the negated user id. Archiving inserts a dk_sprzedaz header and moves the listed lines
 * onto its id. Reads go through QueryAsync and writes through MutateAsync, while the internal
 * commit methods use the caller's connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Forms;
using MySqlConnector;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
	/// <summary>
	/// Returns at most 30 live products whose name or symbol contains the query, or whose barcode
	/// equals it exactly.
	/// </summary>
	public Task<IReadOnlyList<CartProduct>> WorkspaceProductsAsync(string scope, string query, CancellationToken ct)
	{
		// Input is checked before any database work, so an empty or over-long query never opens a
		// connection.
		if (string.IsNullOrWhiteSpace(query) || query.Length > 100) throw new ApiException(400, "cart_search", "Wpisz nazwę, symbol lub kod do 100 znaków.");
		return QueryAsync<IReadOnlyList<CartProduct>>(async (c, tx, info, token) =>
		{
			await WorkspaceIdentity(c,tx,info,scope,token);
			// Only the id column of the cart line table is required here, so search fails with 422
			// when the cart table is missing, even though it reads nothing from it.
			await WorkspaceSchema(c,tx,info,"dk_sprzedaz_pr",["id"],token);
			var columns = await WorkspaceSchema(c,tx,info,"dk_magazyn",["id","nazwa","symbol","kodykreskowe","jednostka","cena_brutto","stawka_vat"],token);
			// The soft-delete filter is added only when the table has a row_status column, and a
			// NULL status counts as live.
			var live = columns.ContainsKey("row_status")?" AND COALESCE(row_status,0)=0":"";
			// kodykreskowe stores several codes separated by semicolons. Swapping them for commas
			// lets FIND_IN_SET match one whole entry: "111;222" with @exact "222" gives position
			// 2, while "22" gives 0.
			var barcode = "FIND_IN_SET(@exact,REPLACE(kodykreskowe,';',','))>0";
			var codes = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_kodykreskowe", token);
			// The separate barcode table is searched only when it has both the code and product
			// columns, and it must pass the table allow-list like the other tables.
			if (codes.ContainsKey("kod") && codes.ContainsKey("id_produktu"))
			{
				await RequireTableAllowedAsync("dk_kodykreskowe",token,true);
				barcode += " OR EXISTS(SELECT 1 FROM " + Qualified(info.Database,"dk_kodykreskowe") + " k WHERE k.id_produktu=p.id AND k.kod=@exact" + (codes.ContainsKey("row_status")?" AND COALESCE(k.row_status,0)=0":"") + ")";
			}
			// Rows that match a barcode or the symbol exactly sort ahead of name-only matches, and
			// name then id keep the order stable between calls.
			await using var cmd=Command(c,tx,$"SELECT p.id,nazwa,symbol,kodykreskowe,jednostka,cena_brutto,stawka_vat FROM {Qualified(info.Database,"dk_magazyn")} p WHERE (nazwa LIKE @q ESCAPE '=' OR symbol LIKE @q ESCAPE '=' OR ({barcode})){live} ORDER BY CASE WHEN ({barcode}) OR symbol=@exact THEN 0 ELSE 1 END,nazwa,p.id LIMIT 30");
			// '=' is the LIKE escape character, so it is doubled first and the later escapes are
			// not escaped again. "10%_x" becomes "%10=%=_x%". @exact is the trimmed text without
			// wildcards.
			Providers.BusinessDb.AddWithValue(cmd.Parameters,"@q","%"+query.Trim().Replace("=","==").Replace("%","=%").Replace("_","=_")+"%"); Providers.BusinessDb.AddWithValue(cmd.Parameters,"@exact",query.Trim());
			var rows=new List<CartProduct>(); await using var r=await cmd.ExecuteReaderAsync(token); while(await r.ReadAsync(token)) rows.Add(new CartProduct(r.GetInt64(0),LoginText(r.GetValue(1)),LoginText(r.GetValue(2)),LoginText(r.GetValue(3)),LoginText(r.GetValue(4)),CartNumber(LoginText(r.GetValue(5))),LoginText(r.GetValue(6)))); return rows;
		},ct);
	}
	/// <summary>
	/// Reads the logged-in user's current cart once the scope token and the sales header table have
	/// been checked.
	/// </summary>
	public Task<CartSnapshot> WorkspaceCartAsync(string scope,CancellationToken ct) => QueryAsync(async (c,tx,info,token)=>
	{
		var identity=await WorkspaceIdentity(c,tx,info,scope,token);
		await WorkspaceSchema(c,tx,info,"dk_sprzedaz",["id"],token);
		return await ReadWorkspaceCart(c,tx,info,identity.Identity.User.Id,false,token);
	},ct);
	/// <summary>
	/// Only verifies the scope and the cart tables' required columns, then returns true or throws.
	/// </summary>
	public Task<bool> RequireWorkspaceCartAsync(string scope, CancellationToken ct) => QueryAsync<bool>(async (c, tx, info, token) => { await WorkspaceIdentity(c, tx, info, scope, token); await WorkspaceSchema(c, tx, info, "dk_sprzedaz", ["id"], token); await WorkspaceSchema(c, tx, info, "dk_sprzedaz_pr", ["id", "idr", "add_id_users"], token); return true; }, ct);
	public Task<long> WorkspaceCartAddAsync(IConfiguration cfg,CartAddRequest request,CancellationToken ct)
	{
		// The quantity is validated before the write transaction starts.
		CartQuantity(request.Quantity);
		return MutateAsync(cfg,async (c,tx,info,token)=>
		{
			var identity=await WorkspaceIdentity(c,tx,info,request.Scope,token);
			await WorkspaceSchema(c,tx,info,"dk_sprzedaz",["id"],token);
			var cart=await ReadWorkspaceCart(c,tx,info,identity.Identity.User.Id,true,token);
			// The limit is checked before the insert, so a cart with 199 lines can still take one
			// more and reach 200.
			if(cart.Lines.Count>=200) throw new ApiException(422,"cart_limit","Koszyk może zawierać najwyżej 200 pozycji.");
			var productSchema=await WorkspaceSchema(c,tx,info,"dk_magazyn",["id","nazwa","symbol","jednostka","typ","cena_brutto","cena_netto","stawka_vat"],token);
			// Optional columns are kept only when dk_magazyn has them, so the SELECT and the
			// copied values follow the actual schema.
			var fields=new[]{"id","nazwa","symbol","kodykreskowe","jednostka","typ","cena_brutto","cena_netto","stawka_vat","k_cena_netto","k_cena_brutto","k_stawka_vat"}.Where(productSchema.ContainsKey).ToArray();
			var live=productSchema.ContainsKey("row_status")?" AND COALESCE(row_status,0)=0":"";
			// FOR UPDATE locks the product row until commit. Columns are renamed to cart line
			// names (id to id_produktu, cena_brutto to s_cena_brutto), and DBNull becomes null.
			var values=new Dictionary<string,object?>(); await using var product=Command(c,tx,$"SELECT {string.Join(',',fields.Select(Identifier))} FROM {Qualified(info.Database,"dk_magazyn")} WHERE id=@id{live} FOR UPDATE");Providers.BusinessDb.AddWithValue(product.Parameters,"@id",request.Product);await using(var reader=await product.ExecuteReaderAsync(token)){if(!await reader.ReadAsync(token))throw new ApiException(404,"cart_product","Produkt jest niedostępny.");foreach(var f in fields)values[f switch{"id"=>"id_produktu","kodykreskowe"=>"kodkreskowy","cena_brutto"=>"s_cena_brutto","cena_netto"=>"s_cena_netto",_=>f}]=reader[f] is DBNull?null:reader[f];}
			// idr set to the negated user id marks the line as that user's draft. Values are price
			// × quantity rounded half away from zero: 2.345 × 1 gives 2.35. A missing price counts
			// as 0.
			values["idr"]=-long.Parse(identity.Identity.User.Id,CultureInfo.InvariantCulture);values["sztuk"]=request.Quantity;values["rabat"]=0;values["s_cena_netto_pr"]=values["s_cena_netto"];values["s_cena_brutto_pr"]=values["s_cena_brutto"];values["s_wartosc_netto"]=Math.Round(Convert.ToDecimal(values["s_cena_netto"]??0)*request.Quantity,2,MidpointRounding.AwayFromZero);values["s_wartosc_brutto"]=Math.Round(Convert.ToDecimal(values["s_cena_brutto"]??0)*request.Quantity,2,MidpointRounding.AwayFromZero);
			var schema=await WorkspaceSchema(c,tx,info,"dk_sprzedaz_pr",["id","idr","add_id_users","id_produktu","nazwa","sztuk","s_cena_brutto"],token,true);
			// Without a branch the line gets branch "0", the same default the receipt check
			// compares against.
			WorkspaceAudit(values,schema,identity.Identity.User.Id);if(schema.ContainsKey("id_oddzial"))values["id_oddzial"]=identity.Identity.Branch?.Id??"0";
			// Only keys that exist as columns are inserted, so copied product fields that the cart
			// table lacks are dropped. The new line id is returned.
			return await WorkspaceInsert(c,tx,info,"dk_sprzedaz_pr",values.Where(pair=>schema.ContainsKey(pair.Key)).ToDictionary(pair=>pair.Key,pair=>pair.Value),token);
		},true,ct,System.Data.IsolationLevel.Serializable);
	}
	/// <summary>
	/// Archives the cart behind an invoice. The version must match the snapshot the invoice was
	/// built from.
	/// </summary>
	internal async Task CommitWorkspaceCartAsync(DbConnection c,DbTransaction? tx,ConnectionInfo info,string scope,string version,long invoice,CancellationToken ct)
	{
		var identity=await WorkspaceIdentity(c,tx,info,scope,ct);var cart=await ReadWorkspaceCart(c,tx,info,identity.Identity.User.Id,true,ct);
		// An empty cart is treated the same as a changed one.
		if(cart.Lines.Count==0||cart.Version!=version)throw new ApiException(409,"cart_changed","Koszyk zmienił się po przygotowaniu faktury. Otwórz dokument ponownie z aktualnego koszyka.");
		// Only lines marked as this user's draft are moved. Legacy rows with idr 0 or NULL are
		// not.
		await ArchiveWorkspaceCartAsync(c,tx,info,identity.Identity.User.Id,invoice,cart.Lines.Select(line=>line.Id).ToArray(),false,ct);
	}

	/// <summary>
	/// Locks every open line of the user, including legacy rows with idr 0 or NULL. LIMIT 501
	/// detects more than 500 lines without reading the whole set.
	/// </summary>
	internal async Task<IReadOnlyList<long>> LockFiscalCartLinesAsync(DbConnection c,DbTransaction? tx,ConnectionInfo info,string user,CancellationToken ct)
	{
		await WorkspaceSchema(c,tx,info,"dk_sprzedaz_pr",["id","idr","add_id_users","row_status"],ct,true);
		var uid=long.Parse(user,CultureInfo.InvariantCulture);
		await using var command=Command(c,tx,$"SELECT id FROM {Qualified(info.Database,"dk_sprzedaz_pr")}\nWHERE add_id_users=@uid AND (idr=@draft OR idr=0 OR idr IS NULL) AND COALESCE(row_status,0)=0\nORDER BY id LIMIT 501 FOR UPDATE");
		Providers.BusinessDb.AddWithValue(command.Parameters,"@uid",uid);Providers.BusinessDb.AddWithValue(command.Parameters,"@draft",-uid);
		var ids=new List<long>();await using(var reader=await command.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct))ids.Add(reader.GetInt64(0));
		if(ids.Count>500)throw new ApiException(422,"cart_limit","Paragon fiskalny może zawierać do 500 pozycji.");
		return ids;
	}

	internal async Task SavePreparedCartReceiptAsync(DbConnection c,DbTransaction? tx,ConnectionInfo info,FormSessionScope scope,long receipt,IReadOnlyList<long> lines,Devices.DevicePreferenceValue settings,CancellationToken ct)
	{
		// SequenceEqual compares position by position, and the freshly locked ids come back
		// ordered by id. Any line added, removed or reordered since preparation rejects the
		// receipt.
		if(lines.Count==0||!lines.SequenceEqual(await LockFiscalCartLinesAsync(c,tx,info,scope.UserId,ct)))throw new ApiException(409,"cart_changed","Zawartość koszyka zmieniła się podczas przygotowania paragonu. Odśwież koszyk.");
		await RequireApplicationPrintAsync(c,tx,info,ct);
		// The prepared document must belong to this user and branch, carry the listed type codes
		// and not already be linked to a receipt. FOR UPDATE keeps it unchanged until commit.
		await using var check=Command(c,tx,"SELECT id FROM dk_faktury\nWHERE id=@id AND add_id_users=@uid AND COALESCE(id_oddzial,0)=@branch AND id_dl=4 AND id_dt=0\n    AND COALESCE(id_paragon_fkt,0)=0\nFOR UPDATE");
		Providers.BusinessDb.AddWithValue(check.Parameters,"@id",receipt);Providers.BusinessDb.AddWithValue(check.Parameters,"@uid",scope.UserId);Providers.BusinessDb.AddWithValue(check.Parameters,"@branch",scope.BranchId??"0");
		if(await check.ExecuteScalarAsync(ct)==null)throw new ApiException(409,"source_fiscal_scope","Przygotowany paragon nie należy do koszyka tego użytkownika i oddziału.");
		var sale=(await ReadFiscalSaleAsync(c,tx,receipt,receipt,ct)).Item1;ValidateFiscalSaleProtocol(settings,sale);
		// MySQL error 1146 means the table does not exist, so the pending-sale check is skipped
		// when its table is absent. Other errors still propagate.
		try{await RequireNoPendingFiscalSaleAsync(c,tx,FiscalPrinterKey(settings),ct);}catch(MySqlException error) when(error.Number==1146){}
		await ArchiveWorkspaceCartAsync(c,tx,info,scope.UserId,receipt,lines,true,ct);
	}

	/// <summary>
	/// Creates a sales header and moves the given lines onto it. Callers reject an empty list
	/// first, because the IN clause needs at least one id.
	/// </summary>
	private async Task ArchiveWorkspaceCartAsync(DbConnection c,DbTransaction? tx,ConnectionInfo info,string user,long invoice,IReadOnlyList<long> lines,bool includeLegacyRows,CancellationToken ct)
	{
		var schema=await WorkspaceSchema(c,tx,info,"dk_sprzedaz",["id","status","add_id_users"],ct,true);
		// The header is inserted first because its new id becomes the lines' idr.
		var values=new Dictionary<string,object?> { ["status"]=1 };WorkspaceAudit(values,schema,user);var cartId=await WorkspaceInsert(c,tx,info,"dk_sprzedaz",values,ct);
		// includeLegacyRows widens the owner filter to rows with idr 0 or NULL, matching what
		// LockFiscalCartLinesAsync locked.
		var uid=long.Parse(user,CultureInfo.InvariantCulture);var owner=includeLegacyRows?"(idr=@draft OR idr=0 OR idr IS NULL)":"idr=@draft";
		await using var move=Command(c,tx,$"UPDATE {Qualified(info.Database,"dk_sprzedaz_pr")} SET idr=@cart WHERE {owner} AND add_id_users=@uid");Providers.BusinessDb.AddWithValue(move.Parameters,"@cart",cartId);Providers.BusinessDb.AddWithValue(move.Parameters,"@draft",-uid);Providers.BusinessDb.AddWithValue(move.Parameters,"@uid",uid);
		// Ids are longs written in invariant form, so the list contains only digits and commas.
		move.CommandText+=" AND id IN ("+string.Join(',',lines.Select(id=>id.ToString(CultureInfo.InvariantCulture)))+")";
		// The affected row count must equal the number of lines. If any line was moved, deleted or
		// changed owner, the call throws and the caller's transaction does not commit.
		if(await move.ExecuteNonQueryAsync(ct)!=lines.Count)throw new ApiException(409,"cart_changed","Nie zatwierdzono zmienionego koszyka.");
		var invoices=await WorkspaceSchema(c,tx,info,"dk_faktury",["id"],ct);
		// The document is linked to the sales header only when dk_faktury has an id_dk_sprzedaz
		// column.
		if(invoices.ContainsKey("id_dk_sprzedaz")){await using var bind=Command(c,tx,"UPDATE "+Qualified(info.Database,"dk_faktury")+" SET id_dk_sprzedaz=@cart WHERE id=@invoice");Providers.BusinessDb.AddWithValue(bind.Parameters,"@cart",cartId);Providers.BusinessDb.AddWithValue(bind.Parameters,"@invoice",invoice);await bind.ExecuteNonQueryAsync(ct);}
	}
	/// <summary>
	/// The scope token is the hex SHA-256 of a JSON object built from the connection time and the
	/// login's user, login time and branch. Reconnecting, logging in again or switching branch
	/// produces a different token.
	/// </summary>
	private string WorkspaceScope(ConnectionInfo info)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new {ConnectedAt=info.ConnectedAt,User=_applicationSession?.User.Id,LoggedInAt=_applicationSession?.LoggedInAt,Branch=_applicationSession?.Branch?.Id}))));
	/// <summary>
	/// Needs an application login. Unless discover is set, the given scope must equal the current
	/// token. Returns the login together with the value from RequireBusinessReadIdentityAsync.
	/// </summary>
	private async Task<(ApplicationLoginResult Identity, int Rights)> WorkspaceIdentity(DbConnection c,DbTransaction? tx,ConnectionInfo info,string scope,CancellationToken ct,bool discover=false)
	{var identity=_applicationSession??throw new ApiException(401,"workspace_login","Zaloguj się do aplikacji.");if(!discover&&(string.IsNullOrEmpty(scope)||scope!=WorkspaceScope(info)))throw new ApiException(409,"workspace_changed","Sesja zmieniła się. Otwórz panel ponownie.");return (identity,await RequireBusinessReadIdentityAsync(c,tx,info.Database,identity.User.Id,ct));}
	/// <summary>
	/// Checks the allow-list and the required columns and returns all columns by name. For writes
	/// it also requires a transactional engine, so locks and rollback apply to the table.
	/// </summary>
	private async Task<Dictionary<string,UtilityColumn>> WorkspaceSchema(DbConnection c,DbTransaction? tx,ConnectionInfo info,string table,string[] fields,CancellationToken ct,bool write=false)
	{await RequireTableAllowedAsync(table,ct,true);var schema=await ReadUtilityColumnsAsync(c,tx,info.Database,table,ct);if(fields.Any(field=>!schema.ContainsKey(field)))throw new ApiException(422,"workspace_schema","Baza nie zawiera wymaganych pól funkcji: "+table+".");if(write){await using var engine=Command(c,tx,"SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table AND TABLE_TYPE='BASE TABLE'");Providers.BusinessDb.AddWithValue(engine.Parameters,"@db",info.Database);Providers.BusinessDb.AddWithValue(engine.Parameters,"@table",table);if(!Providers.BusinessDb.IsTransactionalTable(Convert.ToString(await engine.ExecuteScalarAsync(ct))))throw new ApiException(422,"workspace_engine","Zapis wymaga tabeli InnoDB: "+table+".");}return schema;}
	/// <summary>
	/// Lists up to 1000 users that are not deleted and have a status from 0 to 9. dk_messages is
	/// checked only for its id column.
	/// </summary>
	public Task<IReadOnlyList<WorkspacePerson>> WorkspacePeopleAsync(string scope,CancellationToken ct)=>QueryAsync<IReadOnlyList<WorkspacePerson>>(async (c,tx,info,token)=>
	{
		await WorkspaceIdentity(c,tx,info,scope,token);
		await WorkspaceSchema(c,tx,info,"dk_messages",["id"],token);
		var users=await WorkspaceSchema(c,tx,info,"dk_users",["id","imie","nazwisko","login","status","visdel"],token);
		await using var people=Command(c,tx,"SELECT id,imie,nazwisko,login FROM "+Qualified(info.Database,"dk_users")+" WHERE COALESCE(visdel,0)=0 AND status>=0 AND status<10 ORDER BY imie,nazwisko,id LIMIT 1000");
		await using var reader=await people.ExecuteReaderAsync(token);
		var result=new List<WorkspacePerson>();
		while(await reader.ReadAsync(token))
			result.Add(new WorkspacePerson(reader.GetInt64(0),PersonName(reader,1,2,3)));
		return result;
	},ct);

	/// <summary>
	/// Joins the first and last name. When both are empty after trimming, the login is used
	/// instead.
	/// </summary>
	private static string PersonName(DbDataReader reader,int first,int last,int login)
	{
		var display=(LoginText(reader.GetValue(first))+" "+LoginText(reader.GetValue(last))).Trim();
		return display.Length>0?display:LoginText(reader.GetValue(login));
	}
}
