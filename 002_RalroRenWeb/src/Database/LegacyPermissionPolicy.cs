/*
 * Decides whether a numeric role may perform an operation on a table. It combines hard-coded role
 * and table rules with per-table permission rows. LegacyTablePermission maps each operation to one
 * flag. Allows runs fixed checks first, then consults only the rows whose table name matches
 * case-insensitively.
 */
namespace RalroRen.Web.Database;

public sealed record LegacyTablePermission(
    string Table,
    bool Add,
    bool Edit,
    bool Delete,
    bool Print,
    bool Export,
    bool Read,
    bool View,
    bool PreviewOthers = true,
    bool RestrictBranch = false)
{
    public bool Allows(LegacyPermissionOperation operation) =>
        operation switch
        {
            LegacyPermissionOperation.Add => Add,
            LegacyPermissionOperation.Edit => Edit,
            LegacyPermissionOperation.Delete => Delete,
            LegacyPermissionOperation.Print => Print,
            LegacyPermissionOperation.Export => Export,
            LegacyPermissionOperation.Read => Read,
            LegacyPermissionOperation.View => View,
            LegacyPermissionOperation.PreviewOthers => PreviewOthers,
            LegacyPermissionOperation.RestrictBranch => RestrictBranch,
            _ => false
        };
}

public static class LegacyPermissionPolicy
{
    public static bool Allows(
        int role,
        string table,
        LegacyPermissionOperation operation,
        bool mainTable,
        IEnumerable<LegacyTablePermission> rows,
        bool printForbidden = false,
        bool exportForbidden = false,
        bool allBranches = false)
    {
        if (role is < 0 or > 9)
        {
            return false;
        }
        if (role == 9
            && operation is LegacyPermissionOperation.Add or LegacyPermissionOperation.Edit
                or LegacyPermissionOperation.Delete or LegacyPermissionOperation.Print
                or LegacyPermissionOperation.Export)
        {
            return false;
        }
        if ((operation == LegacyPermissionOperation.Print && printForbidden)
            || (operation == LegacyPermissionOperation.Export && exportForbidden))
        {
            return false;
        }
        // Role 0 and any table not flagged as main pass once the role 9 and forbidden-flag checks
        // above are cleared.
        if (!mainTable || role == 0)
        {
            return true;
        }
        // Because && binds tighter than ||, the permissions table is refused for every operation.
        // The four other tables refuse everything except Print, View, PreviewOthers and
        // RestrictBranch, so Read is refused too.
        if (table.Equals("dk_permisions", StringComparison.OrdinalIgnoreCase)
            || table.ToLowerInvariant() is "dk_users" or "dk_dbconfigs" or "dk_oddzialy" or "dk_etaty"
                && operation != LegacyPermissionOperation.Print
                && operation is not (LegacyPermissionOperation.View or LegacyPermissionOperation.PreviewOthers
                    or LegacyPermissionOperation.RestrictBranch))
        {
            return false;
        }
        LegacyTablePermission[] rules = rows
            .Where(row => row.Table.Equals(table, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Role 6 needs only one matching row granting the operation. For example, rows with Edit
        // true and Edit false allow Edit here but deny it below.
        if (role == 6)
        {
            return rules.Any(row => row.Allows(operation));
        }
        if (operation == LegacyPermissionOperation.RestrictBranch)
        {
            // The last matching row decides; with no rows, the result is the inverse of
            // allBranches.
            return rules.Length > 0 ? rules[^1].RestrictBranch : !allBranches;
        }
        // All returns true on an empty set, so a table with no matching rows is allowed.
        return rules.All(row => row.Allows(operation));
    }
}
