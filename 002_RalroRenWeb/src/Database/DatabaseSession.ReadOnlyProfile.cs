/*
 * Decides whether a user can be given a read-only profile. It first checks the flag and supervisor
 * columns on the user's dk_users row, then reads that account's per-table rows from dk_permisions,
 * all inside the caller's connection and transaction. Any shape it cannot map ends in the
 * exception from ReadProfileUnsupported: missing columns, a missing or duplicated user, an
 * unparsable value, or a table lacking a required right. Per-table branch restrictions are
 * collected in a case-insensitive dictionary, which is returned only when some branch access is
 * lifted.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Returns null when neither the user's flag nor any table lifts the branch restriction.
    /// branchNavigation decides whether branch-wide access is accepted at all.
    /// </summary>
    private static async Task<ReadOnlyBranchAccess?> RequireReadOnlyProfileAsync(DbConnection c, DbTransaction tx, string db, string userId, CancellationToken ct, bool branchNavigation)
    {
        var users = await ReadUtilityColumnsAsync(c, tx, db, "dk_users", ct);
        // A branch table without the opc_odz column on users means branch rules exist that cannot
        // be read, so the profile is refused.
        if (!users.ContainsKey("opc_odz"))
        {
            var branches = await ReadUtilityColumnsAsync(c, tx, db, "dk_oddzialy", ct);
            if (branches.Count > 0) throw ReadProfileUnsupported();
        }
        var config = userId;
        var branch = false;
        var cache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Only columns that exist are selected. Their order matters, because id_opiekun_konf is
        // handled before opc_owr in the loop below.
        var columns = new[] { "opc_tsw", "opc_tsr", "opc_odz", "id_opiekun_konf", "opc_owr" }.Where(users.ContainsKey).ToArray();
        if (columns.Length > 0) await using (var command = CreateCommand(c, tx, $"SELECT {string.Join(',', columns.Select(column => QuoteIdentifier(users[column].Name)))} FROM {Qualified(db, "dk_users")} WHERE id=@uid LIMIT 2"))
        {
            command.Parameters.AddWithValue("@uid", userId);
            await using var row = await command.ExecuteReaderAsync(ct); if (!await row.ReadAsync(ct)) throw ReadProfileUnsupported();
            // Of the three flags, only opc_odz set to "1" is accepted, and only with
            // branchNavigation; it marks branch access. A positive id_opiekun_konf, e.g. "42",
            // replaces config so permissions are read for account 42. A positive opc_owr refuses
            // the profile, and empty or zero values are ignored.
            for (var i = 0; i < columns.Length; i++) { var value = LoginText(row.GetValue(i)); if (columns[i] is "opc_tsw" or "opc_tsr" or "opc_odz") { if (value == "1") { if (columns[i] != "opc_odz" || !branchNavigation) throw ReadProfileUnsupported(); branch = true; } } else if (value.Length > 0) { if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var auth)) throw ReadProfileUnsupported(); if (auth > 0) { if (columns[i] == "opc_owr") throw ReadProfileUnsupported(); config = auth.ToString(CultureInfo.InvariantCulture); } } }
            // LIMIT 2 lets a second row with the same id be caught and rejected.
            if (await row.ReadAsync(ct)) throw ReadProfileUnsupported();
        }
        if (config != userId)
        {
            await using var command = CreateCommand(c, tx, $"SELECT id FROM {Qualified(db, "dk_users")} WHERE id=@config LIMIT 2");
            command.Parameters.AddWithValue("@config", config);
            await using var reader = await command.ExecuteReaderAsync(ct);
            // The referenced account must exist exactly once, otherwise permissions would be read
            // for a missing or ambiguous id.
            if (!await reader.ReadAsync(ct) || await reader.ReadAsync(ct)) throw ReadProfileUnsupported();
        }
        var permissions = await ReadUtilityColumnsAsync(c, tx, db, "dk_permisions", ct);
        if (permissions.Count > 0)
        {
            var id = permissions.TryGetValue("idu", out var ownerColumn) ? ownerColumn : throw ReadProfileUnsupported();
            var required = new[] { "tabela", "zapisywanie", "modyfikowane", "usuwanie", "drukowanie", "eksportowanie", "czytanie", "widok" };
            // policy needs every required column, plus oddzial whenever podglad exists. Without
            // policy only idu is selected, and any permission row then refuses the profile.
            var policy = required.All(permissions.ContainsKey) && (!permissions.ContainsKey("podglad") || permissions.ContainsKey("oddzial"));
            // Without podglad, the literals '1' and '0' fill the last two positions, so each row
            // still yields ten values.
            var selection = policy ? $"{string.Join(',', required.Select(column => QuoteIdentifier(permissions[column].Name)))}{(permissions.ContainsKey("podglad") ? $",{QuoteIdentifier(permissions["podglad"].Name)},{QuoteIdentifier(permissions["oddzial"].Name)}" : ",'1','0'")}" : QuoteIdentifier(id.Name);
            var order = permissions.TryGetValue("id", out var ordinal) ? $" ORDER BY {QuoteIdentifier(ordinal.Name)}" : string.Empty;
            await using var command = CreateCommand(c, tx, $"SELECT {selection} FROM {Qualified(db, "dk_permisions")} WHERE {QuoteIdentifier(id.Name)}=@uid{order} LIMIT 10001"); command.Parameters.AddWithValue("@uid", config); await using var reader = await command.ExecuteReaderAsync(ct);
            // More than MaximumLoginChoices rows refuses the profile. Without an id ordering,
            // repeated rows for one table must agree on RestrictBranch; with ordering, the last
            // row overwrites the earlier ones.
            var rows = 0; while (await reader.ReadAsync(ct)) { if (!policy || ++rows > MaximumLoginChoices) throw ReadProfileUnsupported(); var table = LoginText(reader.GetValue(0)); if (!FormCatalog.ValidIdentifier(table)) throw ReadProfileUnsupported(); var valueReader = new LegacyTablePermission(table, Granted(reader.GetValue(1)), Granted(reader.GetValue(2)), Granted(reader.GetValue(3)), Granted(reader.GetValue(4)), Granted(reader.GetValue(5)), Granted(reader.GetValue(6)), Granted(reader.GetValue(7)), Granted(reader.GetValue(8)), Granted(reader.GetValue(9))); if (!valueReader.Read || !valueReader.View || !valueReader.PreviewOthers || (!valueReader.RestrictBranch && (!branchNavigation || !permissions.ContainsKey("podglad")))) throw ReadProfileUnsupported(); if (order.Length == 0 && cache.TryGetValue(table, out var seen) && seen != valueReader.RestrictBranch) throw ReadProfileUnsupported(); cache[table] = valueReader.RestrictBranch; }
        }
        // Example: branch false with every table restricted returns null, so no branch access
        // object is built.
        return branch || cache.Values.Contains(false) ? new ReadOnlyBranchAccess(branch, cache) : null;
    }

    /// <summary>A permission flag is granted by a non-zero number (1, '1') or true; NULL denies.</summary>
    private static bool Granted(object value) => value switch
    {
        bool flag => flag,
        null or DBNull => false,
        _ => decimal.TryParse(LoginText(value), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var number) && number != 0
    };
}
