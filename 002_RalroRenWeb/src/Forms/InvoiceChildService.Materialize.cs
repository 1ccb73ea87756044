using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Forms;

/// <summary>
/// Writing an invoice's private line draft into its line table (dk_faktury_pr) inside the
/// caller's transaction, and reading the written lines back. Every value passes the line form's
/// storage rules and is bound as a parameter.
/// </summary>
public sealed partial class InvoiceChildService
{
    private const string LineTable = "dk_faktury_pr";

    /// <summary>
    /// The snapshot's lines as stored rows: a saved document applies its changes row by row, a new
    /// document (private relation) inserts every line under the draft relation. The result maps
    /// each draft row id to the id the row has in the table.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<long, long>> MaterializeSnapshotAsync(DbConnection c,
        DbTransaction tx, ConnectionInfo info, XmlForm childForm, InvoiceDraftSnapshot snapshot,
        FormSessionScope scope, CancellationToken ct, Func<InvoiceDraftRow, Task>? removeStored = null,
        Func<Task>? beforeInsert = null)
    {
        if (snapshot.ExistingDocument)
            return await ApplySavedSnapshotAsync(c, tx, info, childForm, snapshot, scope, ct, beforeInsert, removeStored);
        if (snapshot.RemovedRows.Count > 0 || snapshot.Rows.Count > 200
            || snapshot.RelationId is >= -1_000_000 or < -2_147_483_647)
            throw new ApiException(409, "invoice_draft_scope", "Pozycje nie odpowiadają otwartej fakturze.");
        var ids = new Dictionary<long, long>();
        foreach (var row in snapshot.Rows)
        {
            if (beforeInsert is not null) await beforeInsert();
            var values = new Dictionary<string, string>(row.Values, StringComparer.OrdinalIgnoreCase)
            {
                ["id_dokumentu"] = snapshot.RelationId.ToString(CultureInfo.InvariantCulture)
            };
            ids.Add(row.Id, await MaterializeAsync(c, tx, info, childForm, values, scope, ct));
        }
        return ids;
    }

    /// <summary>
    /// Inserts one line and returns its id.
    /// </summary>
    internal static async Task<long> MaterializeAsync(DbConnection c, DbTransaction tx, ConnectionInfo info,
        XmlForm childForm, IReadOnlyDictionary<string, string> values, FormSessionScope scope, CancellationToken ct)
    {
        var columns = LineValues(childForm, values);
        await FormService.RequireTransactionalTable(c, tx, info.Database, childForm.Table, ct);
        await using var command = DatabaseSession.Command(c, tx, "INSERT INTO " + DatabaseSession.Identifier(info.Database)
            + "." + DatabaseSession.Identifier(childForm.Table) + " (" + string.Join(',', columns.Select(column => DatabaseSession.Identifier(column.Name)))
            + ") VALUES (" + string.Join(',', columns.Select((_, index) => "@v" + index.ToString(CultureInfo.InvariantCulture))) + ")");
        for (var index = 0; index < columns.Count; index++)
            BusinessDb.AddWithValue(command.Parameters, "@v" + index.ToString(CultureInfo.InvariantCulture), columns[index].Value);
        await command.ExecuteNonQueryAsync(ct);
        var id = command.InsertedId();
        return id > 0 ? id : throw new ApiException(409, "invoice_rows_changed", "Nie zapisano pozycji dokumentu.");
    }

    /// <summary>
    /// Updates one stored line of the relation; a line that is gone or moved fails the save.
    /// </summary>
    internal static async Task UpdateMaterializedAsync(DbConnection c, DbTransaction tx, ConnectionInfo info,
        XmlForm childForm, IReadOnlyDictionary<string, string> values, FormSessionScope scope, long rowId,
        long relationId, CancellationToken ct)
    {
        var columns = LineValues(childForm, values).Where(column => column.Name != "id_dokumentu").ToArray();
        if (columns.Length == 0) return;
        await using var command = DatabaseSession.Command(c, tx, "UPDATE " + DatabaseSession.Identifier(info.Database)
            + "." + DatabaseSession.Identifier(childForm.Table) + " SET "
            + string.Join(',', columns.Select((column, index) => DatabaseSession.Identifier(column.Name) + "=@v" + index.ToString(CultureInfo.InvariantCulture)))
            + " WHERE id=@id AND id_dokumentu=@relation");
        for (var index = 0; index < columns.Length; index++)
            BusinessDb.AddWithValue(command.Parameters, "@v" + index.ToString(CultureInfo.InvariantCulture), columns[index].Value);
        BusinessDb.AddWithValue(command.Parameters, "@id", rowId);
        BusinessDb.AddWithValue(command.Parameters, "@relation", relationId);
        // MySQL counts only changed rows as affected, so the row's presence is checked apart.
        await command.ExecuteNonQueryAsync(ct);
        if (await ReadMaterializedAsync(c, tx, info, rowId, ct) is not { } stored
            || stored.GetValueOrDefault("id_dokumentu") != relationId.ToString(CultureInfo.InvariantCulture))
            throw new ApiException(409, "invoice_rows_changed", "Pozycje dokumentu zmieniły się od otwarcia. Otwórz fakturę ponownie przed zapisem.");
    }

    /// <summary>
    /// One written line as text values, or null when there is none with this id.
    /// </summary>
    internal static async Task<Dictionary<string, string>?> ReadMaterializedAsync(DbConnection c, DbTransaction? tx,
        ConnectionInfo info, long id, CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(c, tx, "SELECT * FROM " + DatabaseSession.Identifier(info.Database)
            + "." + DatabaseSession.Identifier(LineTable) + " WHERE id=@id");
        BusinessDb.AddWithValue(command.Parameters, "@id", id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;
        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < reader.FieldCount; index++) row[reader.GetName(index)] = SourceDraftStorage.Read(reader, index);
        return row;
    }

    /// <summary>
    /// The lines of one relation, a saved document or a private draft, in id order; at most 200.
    /// </summary>
    private static async Task<IReadOnlyList<Dictionary<string, string>>> ReadNativeRowsAsync(DbConnection c,
        DbTransaction? tx, ConnectionInfo info, long relationId, bool forUpdate, CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(c, tx, "SELECT * FROM " + DatabaseSession.Identifier(info.Database)
            + "." + DatabaseSession.Identifier(LineTable) + " WHERE id_dokumentu=@relation ORDER BY id LIMIT 201"
            + (forUpdate ? " FOR UPDATE" : ""));
        BusinessDb.AddWithValue(command.Parameters, "@relation", relationId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var budget = new SourceDraftCaptureBudget(LineTable, relationId, "sprzedaz", true);
        var rows = new List<Dictionary<string, string>>();
        while (await reader.ReadAsync(ct))
        {
            budget.StartRow();
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < reader.FieldCount; index++)
            {
                var value = SourceDraftStorage.Read(reader, index);
                budget.Field(reader.GetName(index), value);
                row[reader.GetName(index)] = value;
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// The saved columns of a line: the line form's persisted fields in their storage form, and
    /// the relation column; the id and anything the form does not declare stay out.
    /// </summary>
    private static List<(string Name, object? Value)> LineValues(XmlForm childForm, IReadOnlyDictionary<string, string> values)
    {
        if (!FormCatalog.ValidIdentifier(childForm.Table))
            throw new ApiException(422, "invoice_line_table", "Niepoprawna tabela pozycji dokumentu.");
        var columns = new List<(string Name, object? Value)>();
        foreach (var (name, value) in values)
        {
            if (name.Equals("id", StringComparison.OrdinalIgnoreCase) || !FormCatalog.ValidIdentifier(name)) continue;
            if (name.Equals("id_dokumentu", StringComparison.OrdinalIgnoreCase))
            {
                columns.Add(("id_dokumentu", long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var relation)
                    ? relation : throw new ApiException(409, "invoice_draft_scope", "Pozycje nie odpowiadają otwartej fakturze.")));
                continue;
            }
            var field = childForm.Fields.FirstOrDefault(field => field.Persist && field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (field is null || SourceBinaryFields.Blob(field.Type)) continue;
            columns.Add((field.Name, SourceFieldRules.Storage(field, value)));
        }
        return columns.Count > 0 ? columns : throw new ApiException(422, "invoice_line_values", "Pozycja dokumentu nie ma wartości do zapisu.");
    }
}
