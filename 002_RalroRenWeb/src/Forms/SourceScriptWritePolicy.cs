/*
 * Checks each SQL statement a script will run against the primary database and requires permission
 * on every table it touches before recording it. The statement's leading verb picks the action
 * code used for the permission check. Validate is called once per statement. Across calls it
 * builds up a write flag, the set of written tables and the set of deleted tables, which callers
 * read afterwards.
 */
using System.Collections.Generic;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Validates and records tables written by one executable script.
/// </summary>
internal sealed class SourceScriptWritePolicy
{
    private PascalExecutionContext _context;
    private string _database;

    public SourceScriptWritePolicy(PascalExecutionContext context, string database)
    {
        _context = context;
        _database = database;
        Tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        DeletedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    internal bool HasWrites { get; private set; }
    internal HashSet<string> Tables { get; }
    internal HashSet<string> DeletedTables { get; }

    internal void Validate(string sql)
    {
        IReadOnlyList<string> tables = PascalDatabaseHost.ValidateStatement(
            sql,
            _database,
            true,
            RalroRen.Web.Database.ModuleSqlAccess.Primary);
        // The first whitespace-separated word is the verb: INSERT gives action 1, DELETE gives
        // action 3, and any other verb gives action 2.
        string verb = sql.TrimStart().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries)[0];
        int actionType = verb.Equals("INSERT", StringComparison.OrdinalIgnoreCase)
            ? 1
            : verb.Equals("DELETE", StringComparison.OrdinalIgnoreCase)
                ? 3
                : 2;
        foreach (string table in tables)
        {
            if (!RalroRen.Web.Database.PascalPermissionScope.Check(_context, actionType, table, "0"))
            {
                throw new RalroRen.Web.Database.ApiException(403, "source_action_write_forbidden",
                    "Brak prawa wykonania operacji skryptu w tabeli " + table + ".");
            }
        }

        // State changes only after every table passes its check, so a refused statement leaves the
        // flag and both sets unchanged.
        HasWrites = true;
        Tables.UnionWith(tables);
        if (actionType == 3)
        {
            DeletedTables.UnionWith(tables);
        }
    }
}
