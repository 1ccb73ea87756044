using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Columns;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Reads child rows of a parent record, first working out which columns of the linked table
    /// this user may see unless internal tables are shown or the link kind is handled without that
    /// check.
    /// </summary>
    internal async Task<SourceTableSummary?> ReadJoinedChildrenAsync(
        ConnectionInfo info,
        LegacyFormShowTable source,
        LegacyParentLink link,
        long parentId,
        string? nativeParentId,
        SourceJoinedRelation? join,
        string? filter,
        IReadOnlyList<string> exactFields,
        NavigationPermissionContext permissions,
        SourceChildSearch.Filter? advanced,
        string? module,
        string? formKey,
        LicenseStatus? license,
        CancellationToken ct,
        bool includeXml = false,
        IReadOnlyList<string>? selectedIds = null,
        SourceDocumentDraft? documentDraft = null,
        InvoiceDraftSnapshot? invoiceDraft = null,
        IReadOnlyDictionary<string, string>? parentValues = null,
        bool branchPreview = false
    )
    {
        await using var connection = await CreateConnectionAsync(info, ct);
        IReadOnlySet<string>? readColumns = null;
        IReadOnlySet<string> deniedShowOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (
            !info.ShowsInternalTables
            && link.Kind is not ("invoice_document" or "source_document_invoices" or "string_key_same_id")
        )
        {
            IReadOnlySet<TableInfo> database = await _gateway.ReadTablesAsync(connection, null, ct);
            // Full column metadata is read only when the link table is the source table itself and
            // exists as a base table; otherwise only names are read and every column has empty
            // attributes.
            bool something = _gateway.IdentifierComparer.Equals(link.Table, source.Table)
                && database.Any(table => table.Name == link.Table && table.Kind == "BASE TABLE");
            const string sql = """
            SELECT COLUMN_NAME%META
            FROM information_schema.COLUMNS
            WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME=@table
            """;
            await using DbCommand command = Command(
                connection,
                null,
                sql.Replace("%META", something ? ", COLUMN_COMMENT, IS_GENERATED" : "", StringComparison.Ordinal)
            );
            BusinessDb.AddWithValue(command.Parameters, "@table", link.Table);
            var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                string name = reader.GetString(0);
                Dictionary<string, string?> value = something
                    ? await ReadComputedMetadataAsync(
                        reader,
                        name,
                        2,
                        1,
                        Convert.ToString(reader.GetValue(2))?.Equals("ALWAYS", StringComparison.OrdinalIgnoreCase)
                            == true,
                        ct
                    )
                    : new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                AttributeMap attributes = AttributeMap.Parse(value.GetValueOrDefault(FormAttributeSource.Key));
                // A column is readable when its owner attribute names this source, or when cell
                // security does not deny it for the caller's moderator access.
                if (
                    string.Equals(
                        attributes.Get(RalroRen.Web.Authorization.SourceOwner.Key),
                        source.Id,
                        StringComparison.OrdinalIgnoreCase
                    )
                    || !SourceCellSecurity.Denied(attributes, permissions.ModeratorAccess)
                )
                {
                    owned.Add(name);
                }
                else
                {
                    // The denied set is rebuilt on each addition because it is held as a read-only
                    // set.
                    deniedShowOwners = new HashSet<string>(deniedShowOwners, StringComparer.OrdinalIgnoreCase) { name };
                }
            }

            readColumns = owned;
        }

        return await ReadJoinedChildrenAsync(
            connection,
            null,
            info,
            source,
            link,
            parentId,
            nativeParentId,
            join,
            filter,
            exactFields,
            readColumns,
            deniedShowOwners,
            permissions,
            advanced,
            includeXml,
            "z",
            ct,
            selectedIds,
            documentDraft,
            invoiceDraft,
            module,
            formKey,
            license,
            parentValues,
            branchPreview
        );
    }

    /// <summary>
    /// Builds the row source and parent predicate for the link kind, then reads the summary with
    /// all parameters combined; "1=0" yields no rows when a relation cannot be confirmed.
    /// </summary>
    private async Task<SourceTableSummary?> ReadJoinedChildrenAsync(
        DbConnection connection,
        DbTransaction? transaction,
        ConnectionInfo info,
        LegacyFormShowTable source,
        LegacyParentLink link,
        long parentId,
        string? nativeParentId,
        SourceJoinedRelation? join,
        string? filter,
        IReadOnlyList<string> exactFields,
        IReadOnlySet<string>? readColumns,
        IReadOnlySet<string> deniedShowOwners,
        NavigationPermissionContext permissions,
        SourceChildSearch.Filter? advanced,
        bool includeXml,
        string blockPrefix,
        CancellationToken ct,
        IReadOnlyList<string>? selectedIds = null,
        SourceDocumentDraft? documentDraft = null,
        InvoiceDraftSnapshot? invoiceDraft = null,
        string? module = null,
        string? formKey = null,
        LicenseStatus? license = null,
        IReadOnlyDictionary<string, string>? parentValues = null,
        bool branchPreview = false
    )
    {
        var query = join ?? new SourceJoinedRelation(link.Table);
        string predicate;
        string rowSource;
        switch (link.Kind)
        {
            case "invoice_document":
            {
                predicate = link.Table + ".`id_z` IS NOT NULL";
                rowSource = _gateway.Datasets.QuoteIdentifier(link.Table);
                // Only an invoice draft whose source id matches this source keeps the predicate; a
                // missing draft or other source gives no rows.
                if (!invoiceDraft?.SourceId.Equals(source.Id, StringComparison.Ordinal) != false)
                {
                    predicate = "1=0";
                }

                break;
            }
            case "source_document_invoices":
            {
                predicate = link.Table + ".`id_dokumentu` IS NOT NULL AND " + link.Table + ".`id_z` IS NOT NULL";
                rowSource = _gateway.Datasets.QuoteIdentifier(link.Table);
                await using DbCommand invoices = Command(
                    connection,
                    transaction,
                    """
                    SELECT source_table, source_id, source_name
                    FROM g5_orders_source
                    WHERE invoice_table=@table AND invoice_id=@id
                      AND (source_table=@source OR source_name=@source OR source_id=@source)
                    ORDER BY id LIMIT 2
                    """
                );
                BusinessDb.AddWithValue(invoices.Parameters, "@table", link.Table);
                BusinessDb.AddWithValue(invoices.Parameters, "@id", Invariant(parentId));
                BusinessDb.AddWithValue(invoices.Parameters, "@source", source.Table);
                var sourceRows = new List<(string Table, string Id)>();
                await using (DbDataReader reader = await invoices.ExecuteReaderAsync(ct))
                {
                    while (await reader.ReadAsync(ct))
                    {
                        sourceRows.Add(
                            (
                                Convert.ToString(reader.GetValue(0)) ?? "",
                                Convert.ToString(reader.GetValue(1)) ?? ""
                            )
                        );
                    }

                    // LIMIT 2 with a further read after the loop means more than one match, or
                    // none, is treated as ambiguous and yields no rows.
                    if (await reader.ReadAsync(ct) || sourceRows.Count == 0)
                    {
                        predicate = "1=0";
                    }
                    else
                    {
                        (string sourceTable, string sourceId) = sourceRows[0];
                        // The single mapping must point to an asset-backed table and its source id
                        // must equal the link's parent field.
                        if (
                            !SourceCatalog.AssetBacked(sourceTable)
                            || !sourceId.Equals(link.ParentField, StringComparison.Ordinal)
                        )
                        {
                            predicate = "1=0";
                        }
                    }
                }

                break;
            }
            case "string_key_same_id":
            {
                string parentSql = "CAST(" + link.Table + "." + Identifier(link.ParentField) + " AS CHAR CHARACTER SET UTF8MB4)";
                predicate = parentSql
                          + " = @parent";
                rowSource = _gateway.Datasets.QuoteIdentifier(link.Table);
                // A string-keyed link compares against the source's native id, looked up only when
                // the caller did not pass one.
                nativeParentId ??= await ReadSourceNativeIdAsync(
                    connection,
                    transaction,
                    source.Vendor,
                    source.Id,
                    source.Table,
                    parentId,
                    ct
                );
                break;
            }
            case "invoice_product":
            case "invoice_document_product":
            {
                string parentSql = link.Kind == "invoice_document_product"
                                            ? link.ParentField
                                            : link.Table + ".`id_z`";
                predicate = parentSql
                          + " = @parent";
                // Document products join the dokumenty header as d, so header columns are
                // available beside the product columns.
                rowSource = link.Kind == "invoice_document_product"
                                            ? "SELECT d.*, " + link.Table + ".* FROM " + _gateway.Datasets.QuoteIdentifier(link.Table) + " JOIN `dokumenty` d ON d.`id`="
                                              + link.Table + ".`id_dokumentu`"
                                            : _gateway.Datasets.QuoteIdentifier(link.Table);
                break;
            }
            case "source_document":
            {
                predicate = link.Table + ".`id_dokumentu`=@parent";
                rowSource = _gateway.Datasets.QuoteIdentifier(link.Table);
                await using DbCommand sourceDocument = Command(
                    connection,
                    transaction,
                    """
                    SELECT source_id
                    FROM g5_orders_source
                    WHERE invoice_table='dokumenty' AND invoice_id=@parent
                      AND (source_table=@table OR source_name=@table OR source_id=@parent OR CAST(source_id AS CHAR)=@parent)
                      AND CAST(source_id AS CHAR)=@parent
                    ORDER BY id LIMIT 2
                    """
                );
                BusinessDb.AddWithValue(sourceDocument.Parameters, "@parent", Invariant(parentId));
                BusinessDb.AddWithValue(sourceDocument.Parameters, "@table", link.Table);
                await using (DbDataReader reader = await sourceDocument.ExecuteReaderAsync(ct))
                {
                    int count = 0;
                    while (await reader.ReadAsync(ct))
                    {
                        count++;
                        if (
                            Convert.ToString(reader.GetValue(0)) is not { } sourceId
                            || !sourceId.Equals(link.ParentField, StringComparison.OrdinalIgnoreCase)
                        )
                        {
                            predicate = "1=0";
                            break;
                        }
                    }

                    // Exactly one matching mapping row is required; zero or several rows yield no
                    // rows.
                    if (count != 1)
                    {
                        predicate = "1=0";
                    }
                }

                break;
            }
            default:
            {
                // When the source vendor and gateway vendor compare identities the same way, the
                // parent column is wrapped in the identity expression on the query alias.
                string parentSql = BusinessDb.IdentityComparison(source.Vendor, _gateway.Vendor)
                                            ? BusinessDb.IdentityExpression(
                                                query.Alias
                                                    + "."
                                                    + Identifier(link.ParentField)
                                            )
                                            : link.Table + "." + Identifier(link.ParentField);
                predicate = parentSql
                          + " = @parent";
                rowSource = _gateway.Datasets.QuoteIdentifier(link.Table);
                break;
            }
        }

        // Draft header values become named parameters so draft-bound SQL can refer to them before
        // the draft is saved.
        List<(string Name, object? Value)> draftParameters =
        [
            ..documentDraft?.HeaderParameters.Select(p => ("@" + GWhere.SafeKey(p.Execute), p.Value as object)) ?? []
        ];
        if (invoiceDraft is not null)
        {
            if (invoiceDraft.Header is not null)
            {
                draftParameters.AddRange(
                    [
                        ("@nr_z_nr_z", invoiceDraft.Number),
                        ("@nr_z_paragon", invoiceDraft.Paragon),
                        ("@rabat_z_rabat_z", invoiceDraft.Discount1),
                        ("@rabat_z_rabat_2_z", invoiceDraft.Discount2),
                        ("@rabat_z_rabat_3_z", invoiceDraft.Discount3)
                    ]
                );
            }
        }

        SourceChildSearch.Filter searchFilter = advanced ?? SourceChildSearch.Filter.Empty;

        return await ReadTableSummaryAsync(
            connection,
            transaction,
            info,
            source,
            link,
            parentId,
            rowSource + query.Joins,
            predicate,
            query.Parameters.Select(p => (p.Item1, p.Item2))
                .Concat(draftParameters)
                .Concat(searchFilter.Parameters.Select(p => (p.Item1, p.Item2)))
                .Append(("@parent", (object?)(nativeParentId ?? parentId.ToString(CultureInfo.InvariantCulture))))
                .ToArray(),
            permissions,
            license,
            ct,
            selectedIds,
            documentDraft is not null
                || invoiceDraft is not null
                || SourceOperationalForms.UserCart(module, formKey),
            invoiceDraft is not null ? invoiceDraft.RelationId : documentDraft?.RelationId,
            invoiceDraft is not null || documentDraft is not null ? parentValues : null,
            nativeParentId,
            branchPreview
        );
    }
}
