/*
 * Narrows a Gantt source query to the rows the signed-in user may see. AuthorizedGantt bundles the
 * gantt origin, login identity, license, navigation permissions, column schema and execution
 * state. RestrictRows reads two user options, turns each one that is set into a SQL condition with
 * bound parameters, and appends the result to the query through SourceReadTableQuery.AddWhere.
 */
using System.Linq;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    private sealed record AuthorizedGantt(
        SourceGanttOrigin Origin,
        ApplicationLoginResult Identity,
        int Role,
        LicenseStatus License,
        NavigationPermissionContext Permissions,
        Dictionary<string, UtilityColumn> Schema,
        PascalExecutionContext State)
    {
        /// <summary>
        /// Returns a new bound command instead of changing the input: the parameters are copied,
        /// extended and paired with the rewritten SQL. Branch and ownership conditions are joined
        /// with AND, so when both options are on, a row must pass both.
        /// </summary>
        internal SourceSqlBoundCommand RestrictRows(SourceSqlBoundCommand query)
        {
            SourceGanttDefinition definition = Origin.Definition;
            string reference = GanttTableReference(query.Sql, definition.Table);
            // Qualifies each field with the reference that GanttTableReference finds for the gantt
            // table in the query SQL.
            string Column(string field) => Identifier(reference) + "." + Identifier(field);
            var clauses = new List<string>();
            var parameters = query.Parameters.ToList();
            if (Permissions.UserOptions?.GetValueOrDefault("opc_odz") == "1")
            {
                // Throws rather than dropping the branch condition when the table has no branch
                // column.
                if (!Schema.ContainsKey("id_oddzial"))
                    throw SourceGanttDefinition.Bad("Ograniczenie oddziału wymaga pola " + definition.Table +
                                                    ".id_oddzial.");
                // Rows with branch 0 stay visible to every branch, and a user without a branch
                // binds "0", so that user sees only those rows.
                clauses.Add("(" + Column("id_oddzial") + "=@ganttBranch OR " + Column("id_oddzial") + "=0)");
                parameters.Add(new("@ganttBranch", Identity.Branch?.Id ?? "0"));
            }
            if (Permissions.UserOptions?.GetValueOrDefault("opc_tsr") == "1")
            {
                // The ownership alternatives are ORed, so a row passes if any one of them matches
                // the current user.
                var owner = new List<string>();
                if (Schema.ContainsKey("id_opiekun")) owner.Add(Column("id_opiekun") + "=@ganttCurrentUser");
                if (Schema.ContainsKey("add_id_users"))
                    // Without a caretaker, the author owns the record.
                    owner.Add("(" + Column("add_id_users") + "=@ganttCurrentUser" +
                              (Schema.ContainsKey("id_opiekun")
                                  ? " AND (" + Column("id_opiekun") + "=0 OR " + Column("id_opiekun") + " IS NULL)"
                                  : "") + ")");
                // Executor matching applies only to the GooglePlanner table, and only when that
                // table has a wykonawcy column.
                if (definition.Table.Equals(GooglePlanner, StringComparison.OrdinalIgnoreCase) &&
                    Schema.TryGetValue("wykonawcy", out UtilityColumn? executors))
                {
                    string type = executors.Type.ToLowerInvariant();
                    bool numeric = type is "int" or "integer" or "bigint" or "mediumint" or "smallint"
                        or "tinyint";
                    if (numeric) owner.Add(Column("wykonawcy") + "=@ganttCurrentUser");
                    else
                    {
                        // Text executor lists are matched as semicolon-delimited values. For
                        // example, user 7 binds "%;7;%", which matches ";3;7;12;" but not ";17;".
                        owner.Add("CAST(" + Column("wykonawcy") + " AS CHAR) LIKE @ganttExecutors");
                        parameters.Add(new("@ganttExecutors", $"%;{Identity.User.Id};%"));
                    }
                }
                // With no owner, author or executor column, the restriction cannot be expressed,
                // so it throws instead of returning unrestricted rows.
                if (owner.Count == 0)
                    throw SourceGanttDefinition.Bad("Ograniczenie własnych rekordów wymaga mapowania opiekuna/autora tabeli " +
                                                    definition.Table + ".");
                // Bound once, and shared by every owner alternative above.
                parameters.Add(new("@ganttCurrentUser", Identity.User.Id));
                clauses.Add("(" + string.Join(" OR ", owner) + ")");
            }
            return new(SourceReadTableQuery.AddWhere(query.Sql, string.Join(" AND ", clauses)), parameters);
        }
    }
}
