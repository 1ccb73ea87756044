/*
 * Copies selected rows of the form's main table inside the caller's transaction, each as an INSERT
 * … SELECT of that same row. Copy validates the request and runs beforeCopy. On its first call it
 * reads the column metadata once and caches the column list and the SELECT projection. It then
 * inserts the copy and reports the new id to Created and to the write policy. The cache, the used
 * ids and Created are shared across calls, so one instance serves one table and one selection.
 */
using System.Data.Common;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
namespace RalroRen.Web.Navigation;
/// <summary>Duplikuje zaznaczone rekordy głównej tabeli formularza przez INSERT … SELECT.</summary>
internal sealed class NavigationRecordCopies(DbConnection connection, DbTransaction transaction, ConnectionInfo info, Forms.XmlForm form, IReadOnlyList<string> selected, Forms.SourceSelectedRowsWritePolicy writes, Action beforeCopy, CancellationToken ct, bool renewTimestamps = false) {
    private readonly HashSet<string> _used = new(StringComparer.Ordinal);
    /// <summary>
    /// New ids in insertion order. Its count also caps one instance at 200 copies.
    /// </summary>
    internal readonly List<long> Created = [];
    private string[]? _columns;
    private string _projection = "";

    internal long Copy(string table, string id) {
        // Rejects a table other than form.Table, an id not in the selection, an id already copied
        // (the Add returns false) and a 201st copy, all with 422.
        if (table != form.Table || !selected.Contains(id, StringComparer.Ordinal) || !_used.Add(id) || Created.Count >= 200) throw new ApiException(422, "list_duplicate_scope", "Duplikuj może kopiować każdy zaznaczony rekord bieżącej tabeli tylko raz.");
        beforeCopy();
        if (_columns is null) {
            using DbCommand metadata = DatabaseSession.Command(connection, transaction, "SELECT COLUMN_NAME,EXTRA,COLUMN_KEY,GENERATION_EXPRESSION,DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE BINARY TABLE_SCHEMA=BINARY @db AND BINARY TABLE_NAME=BINARY @table ORDER BY ORDINAL_POSITION");
            BusinessDb.AddWithValue(metadata.Parameters, "@db", info.Database); BusinessDb.AddWithValue(metadata.Parameters, "@table", table);
            using DbDataReader fields = metadata.ExecuteReader(); List<string> names = [], projection = [], primary = []; bool autoId = false;
            while (fields.Read()) {
                // autoId is overwritten for each PRI column, so the check below also needs the
                // primary key to be exactly ["id"].
                string column = fields.GetString(0), extra = fields.GetString(1); if (fields.GetString(2) == "PRI") { primary.Add(column); autoId = column == "id" && extra.Contains("auto_increment", StringComparison.OrdinalIgnoreCase); }
                // id and generated columns (a non-empty GENERATION_EXPRESSION) are left out, so
                // the database assigns them in the copy.
                if (column == "id" || !fields.IsDBNull(3) && fields.GetString(3).Length > 0) continue; names.Add(column);
                // With renewTimestamps, add_time and modyf_time become NOW() for date or datetime,
                // and UNIX_TIMESTAMP() for any type containing "int" (e.g. bigint). Other types
                // copy the old value.
                string type = fields.GetString(4); projection.Add(renewTimestamps && column is "add_time" or "modyf_time" ? type is "date" or "datetime" ? "NOW()" : type.Contains("int", StringComparison.Ordinal) ? "UNIX_TIMESTAMP()" : DatabaseSession.Identifier(column) : DatabaseSession.Identifier(column));
            }
            // Throws unless id is the single AUTO_INCREMENT key and 1 to 512 ordinary columns
            // remain.
            if (!autoId || !primary.SequenceEqual(["id"]) || names.Count is 0 or > 512) throw new ApiException(422, "list_duplicate_identity", "Duplikuj wymaga pojedynczego klucza AUTO_INCREMENT id i zwykłych kolumn tabeli.");
            _columns = [.. names]; _projection = string.Join(',', projection);
        }
        string qualified = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table), list = string.Join(',', _columns.Select(DatabaseSession.Identifier));
        using DbCommand command = DatabaseSession.Command(connection, transaction, "INSERT INTO " + qualified + " (" + list + ") SELECT " + _projection + " FROM " + qualified + " WHERE id=@id");
        BusinessDb.AddWithValue(command.Parameters, "@id", id); ct.ThrowIfCancellationRequested();
        // A missing source row affects 0 rows and ends with 409 before any id is recorded.
        if (command.ExecuteNonQuery() != 1 || BusinessDb.InsertedId(command) <= 0) throw new ApiException(409, "list_duplicate_missing", "Nie znaleziono kopiowanego rekordu.");
        long created = BusinessDb.InsertedId(command);
        Created.Add(created); writes.AddCopy(created); return created;
    }
}
/// <summary>
/// Unknown JSON properties make deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationDeleteRequest(IReadOnlyList<string> SelectedIds, IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null, string? ConfirmationToken = null, bool Cancel = false);
/// <summary>
/// GoogleLinked is left out of the JSON when it is 0.
/// </summary>
public sealed record NavigationDeleteResult(bool Completed, int Count, string? ConfirmationToken, IReadOnlyList<Pascal.PascalMessage> Messages, IReadOnlyList<Forms.HookRun> Hooks) { public int Deleted { get; init; } public int Handled { get; init; } [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int GoogleLinked { get; init; } }
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationTrashRequest(string? ConfirmationToken = null, bool Cancel = false);
public sealed record NavigationTrashResult(int Count, string? ConfirmationToken = null);
