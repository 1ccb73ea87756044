/*
 * Serves one page of a form's source selection list for the record held by a session lease. It
 * first checks the form scope, rejects edits on a record whose version no longer matches the
 * lease, and validates the target table and its conditions. Projected targets go to
 * ReadProjectedSelection. Otherwise it builds a query from the id plus visible list fields, the
 * list's where predicate and an optional text search. Rows come back newest id first, in pages of
 * 50. Attachment delete versions are attached only when the list supports attachment deletion and
 * neither the form nor the license is read-only.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async Task<FormSelectionPage> SelectionPageAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, FormSelectionRequest request, Licensing.LicenseStatus? license, FormSessions.Lease lease, NativeSourceSelection selection, SelectionDefinition target, CancellationToken token)
    {
        var (module, key, id, scope) = (lease.Scope.Module, lease.Scope.FormKey, lease.Scope.RecordId, lease.Scope);
        await _database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
        // Record id "0" has no stored row to compare, so no baseline is read; for any other id the
        // stored version must equal the lease version, or the call fails with 409.
        var baseline = id == "0" ? null : await ReadRelatedParentAsync(lease, c, tx, info, false, token);
        if (id != "0" && (baseline == null || Version(baseline) != lease.Version))
            throw new ApiException(409, "record_changed", "Rekord zmienił się od otwarcia. Otwórz go ponownie.", null);
        await _database.RequireTableAllowedAsync(target.Table, token, true);
        await RequireSelectionConditions(c, tx, info, target, token);
        if (target.Projected)
        {
            var physical = selection.WdbOwnerKeys && !PhysicalSelectionIdentity(target);
            var page = await ReadProjectedSelection(c, tx, info, target, lease.Context, lease.Scope, request, token, false, selection.WdbRowKeys, physical);
            // A null license counts as writable, because only an explicit ReadOnly of true blocks
            // delete versions.
            return SourceSelectionAttachmentDelete.Supported(target.List, target.Query) && !IsReadOnlyForm(lease.Context) && license?.ReadOnly != true
                ? page with { AttachmentDeleteVersions = await _database.AttachmentDeleteVersionsAsync(c, tx, info, page.Rows.Select(row => row.Id).ToArray(), token) }
                : page;
        }

        var schema = await Columns(c, tx, info.Database, target.Table, token);
        // The id column is required because it supplies each row's key.
        if (!schema.Any(column => column.Name == "id")) throw SelectionUnsupported();
        // The id always stays at index 0, which the row loop relies on when it parses display[0].
        var columns = new List<(string Sql, string Caption, XElement? Field)>
            {
                ("id", "ID", null)
            };
        foreach (var field in target.List.Elements("field"))
        {
            // Fields that have a sql expression, any attribute starting with "if", or visible/show
            // set to "false" are skipped.
            if (field.Attribute("sql") != null || field.Attributes().Any(attr => attr.Name.LocalName.StartsWith("if", StringComparison.Ordinal)) || (string?)field.Attribute("visible") == "false" || (string?)field.Attribute("show") == "false") continue;
            var name = (string?)field.Attribute("name") ?? "";
            // A table-qualified name is reduced to its column, e.g. "orders.total" becomes "total"
            // for table "orders".
            if (name.StartsWith(target.Table + ".", StringComparison.Ordinal)) name = name[(target.Table.Length + 1)..];
            if (FormCatalog.ValidIdentifier(name) && schema.Any(column => column.Name == name) && columns.All(existing => existing.Sql != name)) columns.Add((name, (string?)field.Attribute("caption") ?? name, field));
            // Six entries means id plus at most five list fields.
            if (columns.Count == 6) break;
        }
        var searchFields = target.List.Elements("field").Select(field =>
        {
            var name = (string?)field.Attribute("name") ?? "";
            if (name.StartsWith(target.Table + ".", StringComparison.Ordinal)) name = name[(target.Table.Length + 1)..];
            return new SourceFieldPicker.Column(target.Table, name, name, true, field);
        })
            .Where(column => FormCatalog.ValidIdentifier(column.Name) && schema.Any(field => field.Name == column.Name)).ToArray();
        // The id column is always searchable, and duplicates differing only in case are removed.
        var searchable = SourceFieldPicker.SearchColumns(searchFields, target.Table).Select(index => searchFields[index].Name)
            .Concat(searchFields.Any(field => field.Name == "id") ? [] : ["id"]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var predicate = NavigationPredicate.Compile((string?)target.Query.Attribute("where") ?? "", target.Table, schema.Select(column => column.Name).ToArray());
        // "1=1" keeps the WHERE valid and lets the search clause be appended with AND.
        var condition = predicate.Sql.Length == 0 ? "1=1" : predicate.Sql;
        await using var cmd = BusinessDb.Command("", c, tx, 30);
        foreach (var parameter in predicate.Parameters) BusinessDb.AddWithValue(cmd.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
        if (request.Search.Trim().Length != 0)
        {
            // With no searchable columns, "1=0" makes any search return nothing. CAST to CHAR lets
            // numeric and date columns match LIKE.
            condition += searchable.Length == 0 ? " AND 1=0" : " AND (" + string.Join(" OR ", searchable.Select(field => "CAST(" + DatabaseSession.Identifier(field) + " AS CHAR) LIKE @search")) + ")";
            // The backslash is escaped first so the later escapes are not doubled, e.g. "5%_"
            // becomes "%5\%\_%".
            BusinessDb.AddWithValue(cmd.Parameters, "@search", "%" + request.Search.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
        }
        // Asking for 51 rows reveals whether a further page exists without a separate count query.
        cmd.CommandText = "SELECT " + string.Join(',', columns.Select(field => DatabaseSession.Identifier(field.Sql)))
            + " FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(target.Table)
            + " AS " + DatabaseSession.Identifier(target.Table) + " WHERE " + condition + " ORDER BY `id` DESC LIMIT 51 OFFSET @offset";
        BusinessDb.AddWithValue(cmd.Parameters, "@offset", request.Offset);
        var rows = new List<FormSelectionRow>();
        await using (var reader = await cmd.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token))
            {
                var display = new List<string?>();
                for (var index = 0; index < columns.Count; index++)
                {
                    // DateTime values use a fixed invariant format, and other values go through
                    // SqlTextValue.
                    display.Add(reader.IsDBNull(index) ? null : reader.GetValue(index) is DateTime value
                        ? value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        : SqlTextValue.Value(reader.GetValue(index), "pole " + columns[index].Sql + " w źródłowej liście wyboru", "database_text_encoding"));
                }
                // NumberStyles.None rejects signs and whitespace, so only ids that parse as
                // positive integers become rows; all other rows are dropped.
                if (long.TryParse(display[0], NumberStyles.None, CultureInfo.InvariantCulture, out var numericId) && numericId > 0)
                    rows.Add(new FormSelectionRow(numericId.ToString(CultureInfo.InvariantCulture), display));
            }
        // A 51st row only signals that another page exists, so it is removed before returning.
        var more = rows.Count > 50;
        if (more) rows.RemoveAt(rows.Count - 1);
        var deleteVersions = SourceSelectionAttachmentDelete.Supported(target.List, target.Query) && !IsReadOnlyForm(lease.Context) && license?.ReadOnly != true
            ? await _database.AttachmentDeleteVersionsAsync(c, tx, info, rows.Select(row => row.Id).ToArray(), token) : null;
        // ColumnFields can use schema.First safely because every column came from the schema check
        // above.
        return new FormSelectionPage(columns.Select(field => field.Caption).ToArray(), rows, request.Offset, more) {
            AttachmentDeleteVersions = deleteVersions,
            SearchEnabled = searchable.Length != 0,
            ColumnFields = columns.Select(field => FormSelectionColumn.FromSource(field.Sql, field.Field,
                searchable.Contains(field.Sql, StringComparer.OrdinalIgnoreCase), schema.First(column => column.Name == field.Sql).Type)).ToArray()
        }.WithSourceSize(target.Query);
    }
}
