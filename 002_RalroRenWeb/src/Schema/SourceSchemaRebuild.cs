/*
 * Describes a structure rebuild request and parses it from one or two loosely typed arguments. Any
 * shape other than a mode alone, or mode 0 with a table, raises a 422 validation error.
 */
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;

namespace RalroRen.Web.Schema;

internal sealed record SourceSchemaRebuild(
    SchemaRebuildMode Mode,
    string? Table,
    string? MissingColumn = null,
    string? BrokenView = null,
    string? MaintenanceSource = null,
    SourceHistoricalVarcharWiden.Target? HistoricalVarchar = null,
    IReadOnlyDictionary<string, string>? HistoricalColumns = null,
    SourceHistoricalColumnAdd.Column? HistoricalAddedColumn = null,
    bool HistoricalTimestamps = false)
{
    internal static SourceSchemaRebuild Parse(IReadOnlyList<object?> args)
    {
        // Invariant conversion means a string "1" or a boxed integer 1 both parse, while "1.0" or
        // 3 fail.
        if (args.Count is < 1 or > 2 || !int.TryParse(Convert.ToString(args[0], CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw) ||
            raw is < 0 or > 2)
            throw Invalid();

        if (args.Count == 1)
            return new SourceSchemaRebuild((SchemaRebuildMode)raw, null);

        var table = Convert.ToString(args[1], CultureInfo.InvariantCulture);
        // For example, (0, "orders") becomes a Tables-scoped rebuild, while a table given with
        // mode 1 or 2 is rejected.
        if (raw != 0 || !Forms.FormCatalog.ValidIdentifier(table))
            throw Invalid();
        return new SourceSchemaRebuild(SchemaRebuildMode.Tables, table);
    }

    private static ApiException Invalid()
        => new(422, "schema_rebuild_scope", "RebuildStructure wymaga trybu 0 (całość), 1 (tabele), 2 (widoki) lub trybu 0 i nazwy tabeli.") { IsValidation = true };
}
