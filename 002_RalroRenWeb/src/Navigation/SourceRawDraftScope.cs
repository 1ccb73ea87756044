/*
 * Rejects a raw SELECT unless every leaf of its union has a WHERE clause that proves the rows are
 * limited to the given field's draft scope. For each leaf, the top-level WHERE text runs up to
 * GROUP, HAVING, ORDER or LIMIT. That text is rewritten from the owner alias to the table name. It
 * is then checked against every table the leaf binds, plus the target table.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal static class SourceRawDraftScope
{
    internal static void Require(string sql, string table, string field)
    {
        var unit = SourceRawSchemaUnion.LeafSql(sql, table);
        // Every leaf of a union must prove its own draft scope.
        foreach (var leaf in unit)
        {
            var words = SourceReadTableQuery.TopLevel(leaf);
            var where = words.FirstOrDefault(word => word.Text == "WHERE");
            if (where.Text is null) throw Bad(field);
            int end = words.FirstOrDefault(word =>
                word.Position > where.Position
                && word.Text is "GROUP" or "HAVING" or "ORDER" or "LIMIT").Position;
            // A Position of 0 comes from the default token and means no such clause follows, so
            // the condition runs to the end of the leaf.
            if (end == 0) end = leaf.Length;
            var owner = SourceRawOwnerAlias.Normalize(leaf, table);
            var condition = SourceRawOwnerAlias.Rewrite(
                leaf[(where.Position + "WHERE".Length)..end], owner.OriginalAlias, table, false);
            var tables = SourceRawOwnerAlias.BindingTables(leaf).Keys.Append(table).Distinct(
                StringComparer.OrdinalIgnoreCase).ToArray();
            if (!SourceJoinedRelation.ProvesDraftScope(table, field, condition, tables))
                throw Bad(field);
        }
    }

    private static ApiException Bad(string field) => new(
        422, "child_query_draft_scope",
        "SELECT bufora nie ogranicza każdej gałęzi do " + field + " bieżącego formularza. Mieszana lista zapisanych i roboczych rekordów wymaga osobnego adaptera; nie pominięto po cichu zapisanych wierszy.", null);
}
