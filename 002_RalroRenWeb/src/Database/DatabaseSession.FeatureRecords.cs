/*
 * Reads whitelisted text columns of a single row, records fiscal sale reservations in a journal,
 * and turns a column schema into quoted column and ORDER BY fragments. It also filters legacy form
 * choices and option sources by license and permission conditions, removes uploaded media files,
 * and reads gallery cells. Table and column names used in SQL come from the catalog or schema and
 * are quoted, while row ids are passed as parameters.
 */
using System.Data.Common;
using RalroRen.Web.Attachments;
using RalroRen.Web.Devices;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;
public sealed partial class DatabaseSession:IAsyncDisposable
{
    /// <summary>
    /// Returns a case-insensitive column-to-text map, which is empty when the table is not in the
    /// catalog, lacks an id column, or none of the allowed names is a text column. For example,
    /// allowed ["title","price"] with a numeric price selects only title.
    /// </summary>
    public Task<Dictionary<string,string>> FeatureRecordAsync(string table,string id,string[] allowed,CancellationToken ct=default)=>QueryAsync(async(connection,transaction,info,token)=>
    {
        var catalog=await ReadCatalogAsync(connection,transaction,info.Database,token);var provider=this;
        Dictionary<string,string> empty=new(StringComparer.OrdinalIgnoreCase);
        if(!catalog.Any(t=>t.Name.Equals(table,StringComparison.OrdinalIgnoreCase)))return empty;
        // Runs only for tables found in the catalog, so an unknown table returns empty before this
        // check.
        await provider.RequireTableAllowedAsync(table,token,true);
        var schema=await ReadUtilityColumnsAsync(connection,transaction,info.Database,table,token);
        var fields=allowed.Where(name=>schema.TryGetValue(name,out var column)&&TextType(column.Type)).ToArray();
        if(!schema.ContainsKey("id")||fields.Length==0)return empty;
        await using var c=Command(connection,transaction,"SELECT "+string.Join(',',fields.Select(QuoteIdentifier))+" FROM "+Qualified(info.Database,table)+" WHERE id=@id LIMIT 1");
        BusinessDb.AddWithValue(c.Parameters,"@id",id);await using var r=await c.ExecuteReaderAsync(token);
        // NULL columns are left out of the map rather than stored as empty strings.
        if(await r.ReadAsync(token))for(var i=0;i<fields.Length;i++)if(!r.IsDBNull(i))empty[fields[i]]=Convert.ToString(r.GetValue(i))??"";
        return empty;
    },ct);
    /// <summary>
    /// Protocol novitus-xml gets its own error, and every other protocol gets a 409 carrying the
    /// marker.
    /// </summary>
    static ApiException FiscalPendingHold(DevicePreferenceValue settings, string marker, Exception? error = null) => settings.Protocol == "novitus-xml" ? FiscalSaleUnconfirmed(error) : new(409, "source_fiscal_unconfirmed", $"Nie potwierdzono fiskalizacji. Sprawdź wydruk lub kopię elektroniczną po numerze systemowym {marker}. Nie wystawiaj drugiego paragonu.", error);
    static async Task ReserveFiscalSaleAsync(DbConnection journal, long origin, string fingerprint, string marker, string printerKey, Action markReserved, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await using var insert = FiscalCommand(journal, null, "INSERT INTO dk_meteoryt_fiscal_sale (document_id,fingerprint,marker,printer_key) VALUES(@id,@fingerprint,@marker,@key)", ("@id", origin), ("@fingerprint", fingerprint), ("@marker", marker), ("@key", printerKey));
        // The caller is told of the reservation before the insert runs, so it counts as reserved
        // even if the insert then throws.
        markReserved();
        // Uses CancellationToken.None, so cancellation is honoured only by the check above and
        // never interrupts the insert.
        await insert.ExecuteNonQueryAsync(CancellationToken.None); FiscalDiagnosticLog.Record("journal", "reserved");
    }
    static bool ChoiceAllowed(LegacyFieldChoice choice, LicenseStatus currentLicense, NavigationPermissionContext currentPermissions) => NavigationConditions.Rejection(choice.Conditions, currentLicense, currentPermissions) == null;
    static bool OptionSourceAllowed(LegacyFieldOptionSource source, LicenseStatus currentLicense, NavigationPermissionContext currentPermissions) => NavigationConditions.Rejection(source.Conditions, currentLicense, currentPermissions) == null;
    /// <summary>
    /// Compares names exactly and case-sensitively.
    /// </summary>
    static bool CatalogHasTable(IEnumerable<TableInfo> catalog, string table) => catalog.Any(t => t.Name == table);
    static bool UnknownOrderColumn(Dictionary<string,UtilityColumn> schema, (string Field, bool Descending) order) => !schema.ContainsKey(order.Field);
    static string SchemaColumn(Dictionary<string,UtilityColumn> schema, string field) => QuoteIdentifier(schema[field].Name);
    /// <summary>
    /// Quotes the schema's stored column name, and indexing throws when the field is absent, which
    /// UnknownOrderColumn detects.
    /// </summary>
    static string SchemaOrder(Dictionary<string,UtilityColumn> schema, (string Field, bool Descending) order) => QuoteIdentifier(schema[order.Field].Name) + (order.Descending ? " DESC" : " ASC");
    static bool SameField(string field, string[] fields, int i) => field.Equals(fields[i], StringComparison.OrdinalIgnoreCase);
    async Task CleanupMediaUploadsAsync(AttachmentSettings settings,AttachmentFtp? ftp,List<string> uploaded)
    {
        // One 20-second budget covers all deletions together, not each file.
        using var cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(20));
        foreach(var path in uploaded)
        {
            try{await DeleteMediaUploaded(settings,ftp,path,cancellation.Token);}
            catch(Exception e){_errors?.RecordException(e,"gallery","upload-cleanup","attachment_orphan_file",null,null);}
        }
    }
    /// <summary>
    /// Columns 1 to 4 go through AttachmentTextValue with limit 8001 for column 3 and 241
    /// otherwise; others are labelled "dk_gallery.&lt;column&gt;".
    /// </summary>
    static string? Cell(DbDataReader r, int i) => i is >= 1 and <= 4 ? AttachmentTextValue(r,i,i==3?8001:241) : SqlTextValue.Value(r.GetValue(i), "dk_gallery." + r.GetName(i), "database_text_encoding");
    bool SearchModuleAccessible(string module)
    {
        // Only denials matching SearchTableDenied become false, and other exceptions propagate.
        try { CheckModuleName(module); return true; }
        catch(ApiException e) when(SearchTableDenied(e)) { return false; }
    }
}
