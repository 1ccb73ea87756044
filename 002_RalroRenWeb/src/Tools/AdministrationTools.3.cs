namespace RalroRen.Web.Tools;

public sealed partial class AdministrationTools
{
    private sealed partial record ForeignKeyColumn
    {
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
}
