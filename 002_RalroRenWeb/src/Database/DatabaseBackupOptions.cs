using RalroRen.Web.Rag;

namespace RalroRen.Web.Database;

/// <summary>
/// Shape of the database a backup would cover.
/// </summary>
public sealed record DatabaseBackupOptions(
    string ConnectionId,
    string? Database,
    bool Supported,
    string RestoreScope,
    IReadOnlyList<string> Warnings,
    DatabaseBackupLimits Limits)
{
    /// <summary>
    /// Empty by default, so serialized options always carry a list, never null.
    /// </summary>
    public IReadOnlyList<DatabaseBackupTable> Tables { get; init; } =
        Array.Empty<DatabaseBackupTable>();

    /// <summary>
    /// Both formats are offered unless an initializer narrows the list.
    /// </summary>
    public IReadOnlyList<string> Formats { get; init; } = ["sql", "xml"];

    /// <summary>
    /// Only tables whose names pass IsRagTable count, so other entries in RagTables add nothing;
    /// with none, the sum is zero.
    /// </summary>
    public IReadOnlyList<string> SqlDetails { get; init; } = Array.Empty<string>();

    /// <summary>Storage of the connection's RAG tables.</summary>
    public IReadOnlyList<RagStorageTable> RagTables { get; init; } =
        Array.Empty<RagStorageTable>();

    /// <summary>
    /// Size of the RAG tables among <see cref="RagTables"/>.
    /// </summary>
    public long RagBytes => RagTables
        .Where(t => DatabaseBackups.IsRagTable(t.Name))
        .Sum(t => t.DataBytes + t.IndexBytes);
}
