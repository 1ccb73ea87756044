/*
 * Holds a prepared SQL backup: its source database, script text, table and view counts,
 * restorability and warnings.
 */
namespace RalroRen.Web.Database;

internal sealed record PreparedSqlBackup(
    string SourceDatabase,
    bool Restorable,
    string Sql,
    int Tables,
    int Views,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Set only through an object initializer, not the constructor, so it stays false unless one
    /// sets it.
    /// </summary>
    public bool IncludesAttachmentRows { get; init; }
}
