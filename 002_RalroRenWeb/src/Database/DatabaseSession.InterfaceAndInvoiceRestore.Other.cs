using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using AngleSharp.Html.Parser;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.StaticFiles;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Interface;
using MySqlConnector;

namespace RalroRen.Web.Database;
// The other version's shared-interface context, save and read (web document settings, UI
// revisions) and its purchase-invoice XML restore: kept out of the build. This version saves the
// shared interface in DatabaseSession.SharedInterface.cs and restores invoice XML in
// DatabaseSession.InvoiceXmlRestore.
public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal async Task<T> WithInterfaceContextAsync<T>(IConfiguration configuration,
        Func<InterfaceContext, CancellationToken, Task<T>> operation, CancellationToken ct)
    {
        var (user, branchId, _) = await RequireSessionAsync(configuration, ct);
        var global = await ReadSharedInterfaceAsync(ct);
        return await operation(new(user, branchId, user.InterfaceProfile, global.Value, global.Revision), ct);
    }

    internal Task<SharedInterfaceValue> SaveSharedInterfaceAsync(IConfiguration configuration,
        GlobalInterfaceRequest request, CancellationToken ct) =>
        MutateAsync(configuration, async (c, tx, info, token) =>
        {
            await RequireWebAdministrationIdentityAsync(c, tx, info, true, token);
            var columns = await RequireInterfaceSchemaAsync(c, tx, info, token);
            var current = (await ReadSharedInterfaceAsync(c, tx, info, true, token)).Row;
            // The client must send the revision it saw; "missing" stands for no stored row, so two
            // publishers cannot overwrite each other unseen.
            if (request.ExpectedRevision != (current is null ? "missing" : UiRevision.Value(current.Json))) throw new ApiException(409, "interface_global_stale", "Wspólne ustawienia interfejsu zmieniły się. Nie opublikowano zmian.");
            var serialized = json.Serialize(request.Value);
            await WriteSharedInterfaceRowAsync(c, tx, info, columns, current, "DIDA_INTERFACE_GLOBAL", serialized, Convert.ToString(_applicationSession?.User.Id, CultureInfo.InvariantCulture) ?? "", token);
            // The in-memory settings are replaced only when the loading indicator and processing
            // message are unchanged from the current snapshot; otherwise only the database row
            // changes here.
            if (webDocumentSettings.LoadingIndicatorSnapshot() == request.Value.LoadingIndicator && webDocumentSettings.PublicProcessingMessageSnapshot() == request.Value.PublicProcessingMessage) webDocumentSettings.Replace(webDocumentSettings.Snapshot() with { GlobalInterface = request.Value });
            return new SharedInterfaceValue(null, request.Value, UiRevision.Value(serialized));
        }, true, ct, IsolationLevel.Serializable);

    private static async Task<(SharedInterfaceValue Value, SharedInterfaceRow? Row, SharedInterfaceRow? FirstSavedUserColumn)> ReadSharedInterfaceAsync(DbConnection connection,
        DbTransaction? tx, ConnectionInfo info, bool locked, CancellationToken ct)
    {
        // When several rows share the name, the lowest id wins; FOR UPDATE is added only on the
        // save path.
        await using var command = Command(connection, tx, "SELECT id,wartosc FROM " + Qualified(info.Database, "dk_configs") + " WHERE nazwa='DIDA_INTERFACE_GLOBAL' ORDER BY id" + (locked ? " FOR UPDATE" : ""));
        await using var reader = await command.ExecuteReaderAsync(ct);
        SharedInterfaceRow? row = await reader.ReadAsync(ct) ? new(reader.GetInt64(0), ReadString(reader, 1)) : null;
        // With no stored row, the built-in policy is returned under revision "missing", the same
        // token the save path expects.
        return new(row is null ? new SharedInterfaceValue(null, GlobalInterfacePolicy.Builtin, "missing") : SharedInterfaceValue.Read(row.Json), row, null);
    }
    internal static async Task<int> RestorePurchaseInvoiceXmlAsync(DbConnection connection,
        DbTransaction transaction, string schema, byte[] bytes, CancellationToken ct)
    {
        var tables = ReadInvoiceRestore(bytes);
        if (!tables.TryGetValue("dk_faktury", out var invoices) || invoices.Count > 50_000)
            throw new ApiException(422, "invoice_xml_import", "Plik nie zawiera tabeli dk_faktury lub przekracza 50 000 faktur.");
        HashSet<long> invoiceIds = [];
        foreach (var invoice in invoices)
        {
            var id = InvoiceRestoreId(invoice, "id");
            if (!invoiceIds.Add(id)) throw InvalidInvoiceRestore("Powtórzony identyfikator faktury.");
            // Only attribute groups 0, 1, 14 and 15 are accepted; a missing group field passes,
            // and any other value rejects the whole file.
            if (GetInvoiceValue(invoice, "dk_atrybut_id_atrybut_grupa") is string group
                && group != "0" && group != "1" && group != "14" && group != "15")
                throw InvalidInvoiceRestore("Niezsynchronizowane atrybuty faktury: grupa " + group + " w fakcie " + id + ".");
        }
        var lines = tables.GetValueOrDefault("dk_faktury_pr") ?? [];
        if (lines.Count > 500_000) throw new ApiException(422, "invoice_xml_limit", "Plik przekracza 500 000 wierszy faktur i pozycji.");
        // Lines are checked against invoices in the same file only, so a line pointing at an
        // invoice already in the database but absent from the file is rejected.
        foreach (var row in lines) if (ChildRelationNumber(row, "dk_faktury_id", "Pozycja musi być powiązana z fakturą.") is { } invoiceId && !invoiceIds.Contains(invoiceId)) throw InvalidInvoiceRestore("Pozycja wskazuje nieistniejącą fakturę.");
        return await FormService.RestoreTablesInTransactionAsync(connection, transaction, schema, "import-pliku-xml", false, tables, ct);
    }
}
