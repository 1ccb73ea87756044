/*
 * Describes how a child table is tied to its parent: a joined relation and a read-only query
 * relation, both built lazily from the table's attributes. A build failure is caught and kept as a
 * refusal message instead of being thrown. PhysicalCommands decides from a loaded source whether
 * menu commands can act on real rows.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourceChildQueryPlan {
    private readonly Lazy<LegacyParentLink?> _joined;
    private readonly Lazy<LegacyParentLink?> _read;
    /// <summary>
    /// The refusal properties are set only while Joined or ReadOnly is first evaluated, so reading
    /// them earlier returns null.
    /// </summary>
    internal string? JoinedRefusal { get; private set; }
    internal string? ReadRefusal { get; private set; }
    internal LegacyParentLink? Joined => _joined.Value;
    internal LegacyParentLink? ReadOnly => _read.Value;
    internal SourceChildQueryPlan(string parent, IReadOnlyDictionary<string, string> attributes,
        IReadOnlyList<LegacyFormShowTableColumn> columns) {
        _joined = new(() => {
            try {
                return SourceJoinedRelation.Create(parent, attributes);
            } catch (ApiException ex) { JoinedRefusal = ex.Message; }
            return null;
        });
        _read = new(() => {
            try {
                var query = SourceReadTableQuery.Create(attributes, columns);
                // The query is wrapped in a parent link with ReadQuery set, which keeps it out of
                // the ReadQuery-null adapters in PhysicalCommands.
                return new(parent, "id", query.Table, "", ":read:") { ReadQuery = query };
            } catch (Exception ex) when (ex is ApiException or PascalRuntimeException) { ReadRefusal = ex.Message; }
            return null;
        });
    }
    /// <summary>
    /// The ReadQuery-null check covers only the four listed adapters; "source-read" instead needs
    /// the query to confirm it reads physical rows.
    /// </summary>
    internal static bool PhysicalCommands(LegacyFormShowTable source)
        => source.ParentLink is not null && (source.ParentLink.ReadQuery is null &&
            source.Adapter is "source-records" or "source-context" or "source-query" or "invoice-lines" ||
            source.Adapter == "source-read" && SourceReadTableQuery.PhysicalRows(source));
}
