/*
 * Builds the key/value context for opening a related form from a parent record. It checks the form
 * scope, merges the parent's context with the lease's values, confirms that an existing child
 * record belongs to that parent, and then picks a form variant. ShowOpenState's fields are the
 * method's inputs, and the method writes targetId (only on the edit-target path) and variant back
 * into them, so both are read after the call.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class ShowOpenState
    {
        public FormService service;

        public string module;

        public string key;

        public string parentId;

        public FormSessionScope scope;

        public FormSessions.Lease lease;

        public RelatedFormRequest request;

        public SourceTableEdit? editTarget;

        public LegacyFormShowTable source;

        public XmlForm parent;

        public LegacyParentLink link;

        public string relationId;

        public string? nativeParentId;

        public SourceFormVariant? selector;

        public string targetTable;

        public string targetId;

        public string variant;

        public async Task<Dictionary<string, string>> ResolveShowOpenContextAsync(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, CancellationToken token)
        {
            // The scope check runs first, so a failure throws before any context is read.
            await service._database.RequireFormScopeAsync(connection, transaction, info, module, key, parentId, scope, token);
            var context = await service.ReadRelatedParentAsync(lease, connection, transaction, info, false, token);
            // Lease values are copied last, so they overwrite parent context entries that have the
            // same key.
            foreach (var item in lease.Context.Values)
                context[item.Key] = item.Value;
            // A RecordId of "0" stands for a new record, so all child-ownership checks are
            // skipped.
            if (request.RecordId != "0")
            {
                if (editTarget is not null)
                {
                    // Only this branch assigns targetId; the variant query below depends on it.
                    targetId = await service._database.ResolveChildEditTargetAsync(connection, transaction, info, TableEditQuery(source), editTarget, parent.Table, parentId, request.RecordId, context, token, nativeParentId: nativeParentId);
                }
                else if (link.Query is { } joined)
                {
                    // The lease context is passed as a fresh dictionary built from its values.
                    await service._database.RequireJoinedChildAsync(connection, transaction, info, joined, parentId, request.RecordId, token, parent.Table, lease.Context.Values.ToDictionary(p => p.Key, p => p.Value), nativeParentId,
                        null, request.SourceRow?.NativeId);
                }
                else
                {
                    // Fallback check: the source's "where" attribute (empty when absent) is
                    // compiled against the child table's real column names, with relation values
                    // taken from the merged context.
                    var columns = await Columns(connection, transaction, info.Database, link.ChildTable, token);
                    var predicate = NavigationPredicate.Compile(source.QueryAttributes.GetValueOrDefault("where", ""), link.ChildTable,
                        columns.Select(column => column.Name).ToArray(), SourceContextRelation.Values(relationId, context));
                    await using var command = DatabaseSession.Command(connection, transaction, $"SELECT `id` FROM {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(link.ChildTable)} WHERE ({predicate.Sql}) AND `id`=@child LIMIT 1");
                    foreach (var value in predicate.Parameters)
                        BusinessDb.AddWithValue(command.Parameters, value.Name, value.Value);
                    BusinessDb.AddWithValue(command.Parameters, "@child", (object?)request.RecordId);
                    // No matching row means the child lies outside the parent's scope, which is
                    // answered with 404.
                    if (await command.ExecuteScalarAsync(token) is null)
                        throw new ApiException(404, "child_record_scope", "Rekord nie należy do wybranej tabeli tego dokumentu.");
                }
            }
            if (selector is { } policy)
            {
                var variantTrigger = null as string;
                if (request.RecordId != "0")
                {
                    // The target table must pass the allow-list check before its columns are read.
                    await service._database.RequireTableAllowedAsync(targetTable, token, true);
                    var parts = policy.Field.Split('.');
                    // A dotted selector qualifies the master or linked form table; keep this before key lookup.
                    var columns = await Columns(connection, transaction, info.Database, targetTable, token);
                    // && binds tighter than ||, so the field fails if it is qualified with another
                    // table, or if its last segment is not a column. For example, "orders.kind"
                    // against targetTable "orders" with a kind column passes.
                    if (parts.Length == 2 && parts[0] != targetTable || !columns.Any(column => column.Name == parts[^1])) throw new ApiException(422, "form_variant_field", "Pole wyboru formularza nie należy do powiązanego rekordu.");
                    await using var command = DatabaseSession.Command(connection, transaction, $"SELECT {DatabaseSession.Identifier(parts[^1])} FROM {DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(targetTable)} WHERE id=@child LIMIT 1");
                    BusinessDb.AddWithValue(command.Parameters, "@child", targetId);
                    var value = await command.ExecuteScalarAsync(token);
                    // Null and DBNull both become a null trigger; other values use invariant
                    // formatting, so 3 becomes "3".
                    variantTrigger = value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                // New records always reach Resolve with a null trigger and the flag set to true.
                variant = policy.Resolve(variantTrigger, request.RecordId == "0");
            }
            return context;
        }
    }
}
