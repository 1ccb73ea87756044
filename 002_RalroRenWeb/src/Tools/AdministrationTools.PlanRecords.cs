using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Tools;

public sealed partial class AdministrationTools
{
    private sealed partial record ForeignKeyColumn
    {
        /// <summary>
        /// One table of the warehouse relation as the catalog shows it: its engine and table type,
        /// and the type of its key column (empty when the column is missing).
        /// </summary>
        public required string Table { get; init; }
        public required string Engine { get; init; }
        public required string Type { get; init; }
        public required string ColumnType { get; init; }

        /// <summary>
        /// Hand-written deconstructor so the record can be unpacked positionally into four values,
        /// in the order table, engine, type, column type.
        /// </summary>
        public void Deconstruct(out string Table, out string Engine, out string Type, out string ColumnType)
        {
            Table = this.Table;
            Engine = this.Engine;
            Type = this.Type;
            ColumnType = this.ColumnType;
        }
    }

    /// <summary>
    /// The positional parameters form one member of a foreign key constraint.
    /// </summary>
    private sealed record ForeignKeyMember(
        string Name,
        string Table,
        string Column,
        string TargetSchema,
        string TargetTable,
        string TargetColumn,
        string DeleteRule,
        string UpdateRule);

    /// <summary>
    /// A plan handed to the administrator, remembered by fingerprint until ExpiresAt for the
    /// connection, user and login that asked for it; the flags say which apply path it takes.
    /// </summary>
    private sealed record IssuedPlan(
        string ConnectionId,
        string? IssuedSessionId,
        DateTimeOffset? LoggedInAt,
        DateTimeOffset ExpiresAt,
        SourceSchemaRebuild? Rebuild,
        bool WarehouseForeignKey,
        bool MaintenanceDefaults);

    /// <summary>
    /// What a maintenance-defaults plan was built from: the dictionary rows each target table held
    /// (ExistingRows, by target) and the module and table names the plan was authorized for.
    /// </summary>
    private sealed record DefaultsReview(
        AdministrationPlan Plan,
        SourceMaintenanceTableRebuild.DefaultsOption Source,
        ModuleSchemaSynchronization.DefaultsResetTarget[] Targets,
        string[][] ExistingRows,
        string[] AuthorizedTables);
}
