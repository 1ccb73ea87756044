/*
 * Applies the session calendar's own-records restriction to a detail query before the view gets
 * rows. RestrictRows applies the branch restriction first. Then, only when the user option opc_tsr
 * is "1", it ORs together the owner, author and executor conditions for the calendar table and
 * appends them with bound parameters.
 */
using System.Linq;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    internal readonly record struct ExceptionOwner(
        ConnectionInfo Connection, ApplicationLoginResult Identity, int? Program);

    /// <summary>Owner restriction of the session calendar before the view receives detail rows.</summary>
    private sealed partial record AuthorizedCalendar
    {
        internal SourceSqlBoundCommand RestrictRows(SourceSqlBoundCommand command)
        {
            // The branch restriction comes before the option check, so the early return below
            // still keeps it.
            command = RestrictBranch(command);
            if (Permissions.UserOptions?.GetValueOrDefault("opc_tsr") != "1")
                return command;
            SourceCalendarDefinition source = Origin.Calendar;
            string Column(string field) => Identifier(source.Table) + "." + Identifier(Physical(field));
            // The owner field passes through Physical before quoting, and the owner comparison is
            // always the first alternative.
            string owner = Physical(source.FilterOwnerField);
            var parameters = command.Parameters.ToList();
            parameters.Add(new("@calendarCurrentUser", Identity.User.Id));
            string ownerColumn = Column(owner);
            var clauses = new List<string>();
            clauses.Add($"{ownerColumn}=@calendarCurrentUser");
            // Planner rows without an owner belong to their author; executors also see their rows.
            if (source.Kind == "planner")
            {
                if (Schema.ContainsKey("add_id_users"))
                    clauses.Add("(" + Column("add_id_users") + "=@calendarCurrentUser AND (" + ownerColumn
                                + "=0 OR " + ownerColumn + " IS NULL))");
                // The executor check runs only when a user field is configured and the part after
                // its last dot is a schema column.
                if (source.UserField.Length > 0 &&
                    Schema.ContainsKey(source.UserField.Split('.', StringSplitOptions.None).Last()))
                {
                    string executors = Physical(source.UserField);
                    string type = Schema[executors].Type.ToLowerInvariant();
                    bool numeric = type is "int" or "integer" or "bigint" or "smallint" or "tinyint" or "mediumint";
                    // Numeric columns are compared directly. Text columns must contain ";id;", as
                    // in the Gantt restriction.
                    if (numeric)
                        clauses.Add(Column(executors) + "=@calendarCurrentUser");
                    else
                    {
                        clauses.Add("CAST(" + Column(executors) + " AS CHAR) LIKE @calendarExecutor");
                        parameters.Add(new("@calendarExecutor", $"%;{Identity.User.Id};%"));
                    }
                }
            }
            // The alternatives are wrapped in parentheses so the OR stays grouped when combined
            // with other conditions.
            return new(SourceReadTableQuery.AddWhere(command.Sql, "(" + string.Join(" OR ", clauses) + ")"),
                parameters);
        }
    }
}
