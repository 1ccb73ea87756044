using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
    // The widened target and these participants form one attempt. This
    // fingerprint is intentionally not an authorization token; it binds a
    // buffered attempt to rows loaded earlier in the Pascal callback.
    internal static string TrainingFingerprint(Dictionary<string, Dictionary<string, string>> rows)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(rows))));
    internal static async Task<Dictionary<string, Dictionary<string, string>>> TrainingRows(DbConnection c, DbTransaction? tx, ConnectionInfo info, IReadOnlyList<string> ids, CancellationToken ct, string? trainingParent = null, bool finance = false)
    {
        // The finance read returns only id and value; otherwise trainer, diploma number and test
        // result are read, and this field list becomes each row's key set.
        string[] fields = finance ? ["id", "wartosc_finanse"] : ["id", "trener", "nrdyplomu", "wynik_testu"];
        var sql = "SELECT " + string.Join(',', fields.Select(DatabaseSession.Identifier)) + " FROM " + DatabaseSession.Identifier(info.Database)
            + ".`dk_u_szkolenia` WHERE id IN (" + string.Join(',', ids.Select((_, i) => "@id" + i)) + ")"
            + (trainingParent == null ? "" : " AND id_szkolenia=@trainingParent AND IFNULL(ucz_pro,0)=0")
            + " ORDER BY id FOR UPDATE";
        await using var command = DatabaseSession.Command(c, tx, sql);
        for (var i = 0; i < ids.Count; i++) BusinessDb.AddWithValue(command.Parameters, "@id" + i, ids[i]);
        if (trainingParent != null)
            BusinessDb.AddWithValue(command.Parameters, "@trainingParent", trainingParent);
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // NULL is stored as a null string, so the fingerprint tells a NULL apart from an empty
            // value.
            for (var i = 0; i < fields.Length; i++) row[fields[i]] = reader.IsDBNull(i) ? null! : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)!;
            // Duplicate ids in the input match one row, so the count check below fails instead of
            // accepting them.
            result.Add(row["id"], row);
        }
        // A missing row means it changed since selection (409), or, with a parent given, that it
        // is not a participant of that training or is marked ucz_pro (404).
        if (result.Count != ids.Count) throw trainingParent == null
            ? new ApiException(409, "list_dialog_records_changed", "Zaznaczone rekordy nie są już dostępne.")
            : new ApiException(404, "child_record_scope", "Rekord nie należy do uczestników tego szkolenia.");
        return result;
    }
}
