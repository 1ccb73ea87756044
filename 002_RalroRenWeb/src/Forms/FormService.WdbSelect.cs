using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// What one wdb:show_table selection wrote: the chosen key (replayed with a confirmation), the
    /// child list state, the draft rows materialized for the write, the parent values and every
    /// written row as it stands before the onafteradd scripts run.
    /// </summary>
    private sealed record WdbSelection(string? State, ChildListState? ChildList, IReadOnlyList<long> MaterializedIds,
        Dictionary<string, string> Parent, Dictionary<string, Dictionary<string, string>> Before);

    /// <summary>
    /// Writes the chosen rows of a wdb:show_table picker (SubmitChildEventAsync, FormService.ChildEventSubmit):
    /// add_record inserts one row per chosen key into the write table, update_record points the
    /// chosen rows at this parent. %selfid% is the owner (the draft's private relation for an
    /// unsaved parent), %clickid% the chosen key, %idu%/%idod% the user and branch, #now# the time
    /// and $:table.column: a column of the chosen list row. Without a choice nothing is written.
    /// </summary>
    private async Task<WdbSelection> SelectWdbChildAsync(FormSessions.Lease lease, LegacyFormShowTable source,
        SourceWdbTableSelect command, FormEventRequest request, PascalExecutionContext context,
        NativeSourceSelection selection, SelectionDefinition target, string? chosen, string storedOwnerId,
        bool junction, bool ownerRows, SourceFormDraft? draft, LicenseStatus license,
        NativeConfirmationSessions.Reply? confirmation, bool workCardInput, DbConnection c, DbTransaction? tx,
        ConnectionInfo info, CancellationToken ct)
    {
        var parent = context.Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var before = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        if (chosen is null or "0")
        {
            await RequireSelectionAccess(c, tx, info, target, ct);
            return new(chosen, null, [], parent, before);
        }
        await RequireSelectionRow(c, tx, info, target, chosen, ct);
        SourceFormProgramAccess.Require(_configuration, _programs, license, lease.Scope.Module, [target.Table, command.WriteTable]);
        await _database.RequireTableAllowedAsync(command.WriteTable, ct, true);
        // Joined keys ("j12_0_7:...") carry the owner row first; the row check above verified them.
        var keys = chosen.Split(';').Select(key => key.StartsWith('j') ? key[1..].Split('_', ':')[0] : key).ToArray();
        IReadOnlyList<long> materialized = [];
        var owner = storedOwnerId;
        if (draft is not null)
        {
            materialized = await MaterializeFormDraftAsync(draft, c, tx!, info, license, ct);
            owner = RowId(draft.RelationId);
        }
        var fields = command.Values.Values.Select(SourceWdbTableSelect.SelectedColumn).OfType<string>()
            .Select(field => field.TrimStart('@')).Distinct(StringComparer.Ordinal).ToArray();
        var listValues = await WdbSelectionValues(c, tx, info, target, keys, fields, lease.Scope, ct);
        var table = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(command.WriteTable);
        var watermark = await LegacyRecordAudit.CaptureAsync(c, tx!, info.Database, token: ct);
        foreach (var key in keys)
        {
            object? Value(string value) => value switch
            {
                "%selfid%" => owner,
                "%clickid%" => key,
                "%idu%" => lease.Scope.UserId,
                "%idod%" => lease.Scope.BranchId,
                "#now#" => DateTime.Now,
                _ when SourceWdbTableSelect.SelectedColumn(value) is { } field =>
                    listValues.GetValueOrDefault(key)?.GetValueOrDefault(field.TrimStart('@')),
                _ => value
            };
            var values = command.Values.Where(pair => command.Insert || !pair.Key.Equals("id", StringComparison.OrdinalIgnoreCase)).ToArray();
            await using var write = DatabaseSession.Command(c, tx, command.Insert
                ? $"INSERT INTO {table} ({string.Join(',', values.Select(pair => DatabaseSession.Identifier(pair.Key)))}) VALUES ({string.Join(',', values.Select((_, i) => "@v" + i))})"
                : $"UPDATE {table} SET {string.Join(',', values.Select((pair, i) => DatabaseSession.Identifier(pair.Key) + "=@v" + i))} WHERE id=@row");
            for (var i = 0; i < values.Length; i++)
                BusinessDb.AddWithValue(write.Parameters, "@v" + i, Value(values[i].Value) ?? DBNull.Value);
            BusinessDb.AddWithValue(write.Parameters, "@row", key);
            // An update must hit exactly the chosen row; a row deleted since the pick rolls back.
            if (await write.ExecuteNonQueryAsync(ct) != 1)
                throw new ApiException(409, "child_select_changed", "Wybrany rekord zmienił się. Odśwież listę.");
            var id = command.Insert ? write.InsertedId().ToString(CultureInfo.InvariantCulture) : key;
            await LegacyRecordAudit.RecordAsync(c, tx!, info.Database, watermark, _database.AdministrationUser,
                lease.Scope.BranchId, command.WriteTable, id, LegacyChildActions.Variant(source, null), command.Insert,
                !command.Insert, ct);
            var row = await ReadRecord(c, tx!, info.Database, command.WriteTable, id, false, ct)
                ?? throw new ApiException(409, "child_select_changed", "Wybrany rekord zmienił się. Odśwież listę.");
            before[id] = row.ToDictionary(pair => pair.Key, pair => pair.Value ?? "", StringComparer.OrdinalIgnoreCase);
        }
        if (draft is not null)
        {
            // The draft takes the written rows back, so the private relation leaves no rows behind.
            var captured = await CaptureFormDraftAsync(draft, c, tx!, info, ct, materialized);
            captured.Bind(context);
            materialized = captured.Tables.SelectMany(rows => rows.NativeIds ?? []).ToArray();
        }
        return new(chosen, null, materialized, parent, before);
    }
}
