/*
 * Records pair each source table with its target name, schema and columns, grouped under a
 * protocol with warnings.
 */
using System.Text.Json;
using MySqlConnector;

namespace RalroRen.Web.Database;

internal sealed record MigrationTargetTable(
    MigrationTable Source,
    string Name,
    string Schema,
    IReadOnlyList<MigrationTypes.Column> Columns
);

/// <summary>
/// Record equality compares Tables and Warnings by reference, not by content.
/// </summary>
internal sealed record MigrationPreparedRestore(
    string Protocol,
    Dictionary<string, MigrationTargetTable> Tables,
    List<string> Warnings
);
