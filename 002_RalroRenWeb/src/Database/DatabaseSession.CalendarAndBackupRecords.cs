/*
 * Holds private helper types for DatabaseSession: a schema read cache tied to one connection,
 * revision and expiry time; records linking a backup task to the connection, login, user and
 * branch that own it; a profile matched against the current connection; and the authorized context
 * of a calendar. AuthorizedCalendar checks calendar field references against its loaded Schema. It
 * derives date storage from each column's SQL type and narrows bound SQL commands to the user's
 * branch. Every rejected definition is raised through SourceCalendarDefinition.Bad.
 */
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed class ReadSchemaCache(ConnectionInfo connection, long revision,
        DateTimeOffset expires)
    {
        internal const int MaximumTables = 512;

        internal ConnectionInfo Connection { get; } = connection;
        internal long Revision { get; } = revision;
        internal DateTimeOffset Expires { get; } = expires;
        /// <summary>
        /// Keys here and in the two maps below are compared ordinally, so names that differ only in
        /// case are separate entries.
        /// </summary>
        internal Dictionary<string, IReadOnlyList<TableInfo>> Catalogs { get; } =
            new(StringComparer.Ordinal);

        internal Dictionary<string, Dictionary<string, UtilityColumn>> Columns { get; } =
            new(StringComparer.Ordinal);

        internal Dictionary<string, IReadOnlyList<string>> PrimaryKeys { get; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Returns false for the six listed dk_ tables, matched case-insensitively, so "DK_USERS"
        /// is excluded as well; every other table name is cacheable.
        /// </summary>
        internal static bool CanCacheTable(string table)
        {
            return !table.Equals("dk_users", StringComparison.OrdinalIgnoreCase) &&
                   !table.Equals("dk_permopt", StringComparison.OrdinalIgnoreCase) &&
                   !table.Equals("dk_permisions", StringComparison.OrdinalIgnoreCase) &&
                   !table.Equals("dk_oddzialy", StringComparison.OrdinalIgnoreCase) &&
                   !table.Equals("dk_configs", StringComparison.OrdinalIgnoreCase) &&
                   !table.Equals("dk_variables", StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed record BackupOwner(DateTimeOffset Connection, DateTimeOffset Login,
        string User, string Branch);

    /// <summary>
    /// Pairs the owner snapshot with the Task running the backup, so the work can be traced to the
    /// login and branch that started it.
    /// </summary>
    private sealed record BackupWork(BackupOwner Owner, Task Task);
    private sealed record BioSysProfile(string DatabaseHost, int DatabasePort, string Database,
        string Username, string Reader, string Serial, string SdkDirectory)
    {
        /// <summary>
        /// The host is compared case-insensitively, but the database and user names use ordinal,
        /// case-sensitive string equality; Reader, Serial and SdkDirectory play no part in the
        /// match.
        /// </summary>
        internal bool Matches(ConnectionInfo connection)
        {
            return DatabaseHost.Equals(connection.Host, StringComparison.OrdinalIgnoreCase) &&
                DatabasePort == connection.Port && Database == connection.Database &&
                Username == connection.Username;
        }
    }
    private sealed partial record AuthorizedCalendar(
        SourceCalendarOrigin Origin,
        ApplicationLoginResult Identity,
        int Role,
        RalroRen.Web.Licensing.LicenseStatus License,
        RalroRen.Web.Navigation.NavigationPermissionContext
            Permissions,
        Dictionary<string, UtilityColumn> Schema,
        SourceReadTableQuery Query,
        SourceReadTableQuery Resources,
        RalroRen.Web.Pascal.PascalExecutionContext State)
    {
        /// <summary>
        /// Accepts either "field" or "table.field" and returns the bare column name. For calendar
        /// table "kal", "KAL.start" returns "start", while "other.start" throws. Only a two-segment
        /// reference has its table checked; otherwise the last segment is taken as the field.
        /// </summary>
        internal string Physical(string reference)
        {
            string table = Origin.Calendar.Table;
            string[] segments = reference.Split('.');
            if (segments.Length == 2 && !segments[0].Equals(table,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw SourceCalendarDefinition.Bad(
                    "Pole kalendarza musi należeć do tabeli " +
                    table + ": " + reference + ".");
            }
            string field = segments[^1];
            if (!Schema.ContainsKey(field))
            {
                throw SourceCalendarDefinition.Bad("Brak pola kalendarza " +
                    table + "." + field + ".");
            }
            return field;
        }

        internal SourceCalendarDateStorage Storage(string reference)
        {
            string field = Physical(reference);
            string type = Schema[field].Type;
            // Maps the column type case-insensitively: "BIGINT" gives Unix and "timestamp" gives
            // DateTime. Any type not listed, such as tinyint or varchar, throws.
            SourceCalendarDateStorage physical = type.ToLowerInvariant() switch
            {
                "datetime" or "timestamp" or "date" =>
                    SourceCalendarDateStorage.DateTime,
                "smallint" or "mediumint" or "bigint" or "int" =>
                    SourceCalendarDateStorage.Unix,
                _ => throw SourceCalendarDefinition.Bad(
                    $"Nieobsługiwany typ daty kalendarza {reference} ({type}).")
            };
            // A date_type declared in the calendar must agree with the physical column; when none
            // is declared, the physical storage is used as is.
            if (Origin.Calendar.DeclaredDateStorage is
                { } declared && declared != physical)
            {
                string configured = declared ==
                    SourceCalendarDateStorage.Unix ? "int" : "datetime";
                throw SourceCalendarDefinition.Bad(
                    $"date_type=\"{configured}\" nie pasuje do fizycznego pola " +
                    $"{Origin.Calendar.Table}.{field} ({type}).");
            }
            return physical;
        }

        internal SourceSqlBoundCommand RestrictBranch(SourceSqlBoundCommand command)
        {
            // Restriction applies only when the user option opc_odz is exactly "1"; missing
            // options leave the command unchanged.
            if (Permissions.UserOptions?.GetValueOrDefault("opc_odz") != "1")
            {
                return command;
            }
            if (Origin.Calendar.BranchField.Length == 0)
            {
                throw SourceCalendarDefinition.Bad(
                    "Ograniczenie oddziału wymaga mapowania IDOddzial w kalendarzu.");
            }
            string field = Physical(Origin.Calendar.BranchField);
            string column = Identifier(Origin.Calendar.Table) + "." +
                Identifier(field);
            // Keeps rows of the user's branch or branch 0. With branch id "3", rows with 3 or 0
            // pass; with no branch, only rows with 0 pass. The original parameters are kept, and
            // @calendarBranch is appended.
            return new SourceSqlBoundCommand(
                SourceReadTableQuery.AddWhere(command.Sql,
                    "(" + column + "=@calendarBranch OR " + column + "=0)"),
                command.Parameters.Concat(new[]
                {
                    ValueTuple.Create("@calendarBranch",
                        (object)(Identity.Branch?.Id ?? "0"))
                }).ToArray());
        }
    }
}
