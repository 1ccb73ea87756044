using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

/// <summary>
/// Writes the record trail in <c>dk_logs</c> beside each saved record, in the transaction of the
/// record write: type 2 for an added record, 1 for a changed one, 3 for a deleted one.
/// </summary>
public static class LegacyRecordAudit
{
    static readonly string[] Required = ["id", "typ", "tabela", "id_dotyczy", "dotyczy", "add_time", "add_id_users", "opis"];

    /// <summary>
    /// Reads the highest dk_logs id before a change. Every entry recorded with it lies above it, so
    /// one record is logged once per change. Without a usable dk_logs, allowMissing gives null (the
    /// change is then not logged); otherwise the change stops.
    /// </summary>
    public static async Task<long?> CaptureAsync(DbConnection connection, DbTransaction? transaction, string database,
        bool allowMissing = false, CancellationToken token = default)
    {
        var columns = await ColumnsAsync(connection, transaction, database, token);
        if (!Required.All(columns.Contains))
        {
            if (allowMissing) return null;
            throw new ApiException(422, "record_audit_schema",
                "Zapis wymaga tabeli dk_logs z polami dziennika zmian. Sprawdź synchronizację modułu 00_system.");
        }
        await using var maximum = DatabaseSession.Command(connection, transaction,
            $"SELECT IFNULL(MAX(id),0) FROM {DatabaseSession.Identifier(database)}.`dk_logs`");
        return Convert.ToInt64(await maximum.ExecuteScalarAsync(token), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Logs one record of a change captured by <see cref="CaptureAsync"/>. Nothing is written without
    /// a captured start, without a user, or when this record already has an entry of the same type
    /// above the start. The type is 2 for an added record and 1 otherwise unless given; an unchanged
    /// record is logged as saved without changes. Returns whether an entry was written.
    /// </summary>
    public static async Task<bool> RecordAsync(DbConnection connection, DbTransaction? transaction, string database,
        long? watermark, ApplicationIdentity? user, string? branchId, string table, string id, string variant = "default",
        bool added = false, bool changed = true, CancellationToken token = default, int? type = null,
        LegacyRecordAuditIds references = default)
    {
        if (watermark is null || user is null) return false;
        if (!Forms.FormCatalog.ValidIdentifier(table))
            throw new ApiException(422, "record_audit_scope", "Niepoprawna nazwa tabeli w dzienniku zmian.");
        var kind = type ?? (added ? 2 : 1);
        // Record ids that are not plain numbers are kept as text in dotyczy with id_dotyczy 0.
        var recordId = long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0;
        var logs = DatabaseSession.Identifier(database) + ".`dk_logs`";
        await using (var duplicate = DatabaseSession.Command(connection, transaction,
            $"SELECT id FROM {logs} WHERE id>@watermark AND tabela=@table AND id_dotyczy=@id AND dotyczy=@key AND typ=@typ LIMIT 1"))
        {
            BusinessDb.AddWithValue(duplicate.Parameters, "@watermark", watermark.Value);
            BusinessDb.AddWithValue(duplicate.Parameters, "@table", table);
            BusinessDb.AddWithValue(duplicate.Parameters, "@id", recordId);
            BusinessDb.AddWithValue(duplicate.Parameters, "@key", recordId > 0 ? "" : id);
            BusinessDb.AddWithValue(duplicate.Parameters, "@typ", kind);
            if (await duplicate.ExecuteScalarAsync(token) is not null) return false;
        }
        var columns = await ColumnsAsync(connection, transaction, database, token);
        var values = new Dictionary<string, object>
        {
            ["typ"] = kind, ["tabela"] = table, ["id_dotyczy"] = recordId, ["dotyczy"] = recordId > 0 ? "" : id,
            ["add_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["add_id_users"] = user.Id,
            ["opis"] = kind switch
            {
                2 => "Dodanie rekordu.",
                3 => "Usunięcie rekordu.",
                _ => changed ? "Modyfikacja rekordu." : "Zapis rekordu bez zmian."
            }
        };
        // Optional columns are written only when this dk_logs has them; the default variant is
        // stored as an empty idname.
        if (columns.Contains("id_users_nazwa")) values["id_users_nazwa"] = user.Name;
        if (columns.Contains("id_oddzial")) values["id_oddzial"] = branchId ?? "0";
        if (columns.Contains("idname")) values["idname"] = variant == "default" ? "" : variant;
        if (columns.Contains("id1") && references.Id1 != 0) values["id1"] = references.Id1;
        if (columns.Contains("id2") && references.Id2 != 0) values["id2"] = references.Id2;
        var names = values.Keys.ToArray();
        await using var insert = DatabaseSession.Command(connection, transaction,
            $"INSERT INTO {logs} ({string.Join(',', names.Select(DatabaseSession.Identifier))}) VALUES ({string.Join(',', names.Select((_, i) => "@v" + i))})");
        for (var i = 0; i < names.Length; i++) BusinessDb.AddWithValue(insert.Parameters, "@v" + i, values[names[i]]);
        await insert.ExecuteNonQueryAsync(token);
        return true;
    }

    static async Task<HashSet<string>> ColumnsAsync(DbConnection connection, DbTransaction? transaction, string database, CancellationToken token)
    {
        // Column names are compared ignoring case, as the catalog may report them in any case.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var schema = DatabaseSession.Command(connection, transaction,
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_logs'");
        BusinessDb.AddWithValue(schema.Parameters, "@db", database);
        await using var reader = await schema.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token)) columns.Add(reader.GetString(0));
        return columns;
    }
}
