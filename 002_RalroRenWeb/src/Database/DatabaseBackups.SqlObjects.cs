namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups
{
    /// <summary>One schema object of a SQL backup: TABLE, VIEW, SEQUENCE, PROCEDURE, FUNCTION,
    /// TRIGGER (with the table it fires on) or EVENT.</summary>
    private sealed record SqlObject(string Name, string Kind, string? Table = null);

    /// <summary>SHOW CREATE text of an object with the session settings it was created under.</summary>
    private sealed record SqlDefinition(SqlObject Object, string Sql, string SqlMode, string TimeZone, string Collation);

    /// <summary>A column as INFORMATION_SCHEMA gives it; generated columns are not dumped as data.</summary>
    private sealed record SqlColumn(string Name, string Type, string DataType, bool Generated);

    /// <summary>
    /// A SQL Server column with its T-SQL declaration. Computed columns and rowversion columns
    /// are filled by the server, so they are left out of INSERT statements.
    /// </summary>
    private sealed record SqlServerColumn(string Name, string Type, string Declaration, string? IdentityLast,
        string? IdentityIncrement, bool Computed)
    {
        internal bool Insertable => !Computed && Type != "timestamp";
    }

    /// <summary>A view read back from the scratch schema: its checked CREATE VIEW statement and
    /// the collation_connection it was created under.</summary>
    private sealed record RestoreView(string Name, string Definition, string Collation);

    /// <summary>Exact-case set of the selected tables; null selects every table.</summary>
    private static HashSet<string>? SelectedSet(IReadOnlyCollection<string>? tables) =>
        tables?.ToHashSet(StringComparer.Ordinal);
}
