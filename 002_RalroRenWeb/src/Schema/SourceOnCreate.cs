/*
 * Compile reads the XML's tables/table/oncreate/query elements for each selected table variant and
 * turns the plain attributes of each query element into one row of column values, with one group
 * per oncreate block. ExecuteAsync later replays those groups as INSERTs inside the caller's
 * transaction, and RepeatableGroups first narrows a plan to rows the executor can re-run without
 * duplicating data. Both Compile and ExecuteAsync enforce the same limits: 10,000 rows in total, 1
 * to 1,000 values per row, values up to 128,000 characters, valid identifiers, and the primary key
 * is never supplied. Group and row order matter, because the executor's #last_id# substitution
 * links consecutive rows of one source table.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Schema;

/// <summary>
/// Compiles source oncreate rows into checked groups without evaluating
/// metadata keywords as columns.
/// </summary>
public static class SourceOnCreate
{
    /// <summary>
    /// Attribute names that describe the query rather than a column, so they are skipped when
    /// values are collected. The match is case-sensitive, so an attribute spelled Name would be
    /// treated as a column.
    /// </summary>
    static readonly HashSet<string> Metadata = new(new[] { "query", "cid", "t_id", "h_id", "table", "type", "name" }, StringComparer.Ordinal);

    /// <summary>
    /// Groups with a unique_field keep every row, since the executor skips any row whose key value
    /// already exists. Other groups keep only their dk_symbols rows, which the executor checks by
    /// nazwa. Groups left empty are dropped. Example: a group without unique_field that holds a
    /// dk_symbols row and a dk_units row keeps only the dk_symbols row.
    /// </summary>
    public static IReadOnlyList<SourceOnCreateGroup> RepeatableGroups(IReadOnlyList<SourceOnCreateGroup> groups) =>
        groups.Select(group => group.UniqueField.Length > 0
                ? group
                : group with { Rows = group.Rows.Where(row => row.Table == "dk_symbols").ToArray() })
            .Where(group => group.Rows.Count > 0)
            .ToArray();

    public static IReadOnlyList<SourceOnCreateGroup> Compile(
        XDocument document,
        IReadOnlyCollection<SchemaTableVariant> selectedVariants)
    {
        var tables = document.Descendants("tables").Elements("table").ToArray();
        var groups = new List<SourceOnCreateGroup>();
        var totalRows = 0;
        // SourceOrder is the index of the table element in document order. A repeated index would
        // compile the same oncreate blocks twice.
        if (selectedVariants.Select(variant => variant.SourceOrder).Distinct().Count()
            != selectedVariants.Count)
        {
            throw Bad("Powtórzony wariant tabeli.");
        }
        // Sorting by SourceOrder makes group order follow the XML, which the executor's #last_id#
        // chaining depends on.
        foreach (var selected in selectedVariants.OrderBy(variant => variant.SourceOrder))
        {
            var sourceOrder = selected.SourceOrder;
            if (sourceOrder < 0 || sourceOrder >= tables.Length)
            {
                throw Bad("Nieprawidłowy wariant tabeli.");
            }
            var table = tables[sourceOrder];
            var name = table.Attribute("name")?.Value ?? "";
            var primaryKey = selected.Definition.PrimaryKey;
            // The case-insensitive name check ties the chosen physical definition to the XML table
            // found at that index.
            if (!name.Equals(selected.Definition.Name, StringComparison.OrdinalIgnoreCase))
            {
                throw Bad("Wariant fizyczny nie odpowiada XML.");
            }
            if (!FormCatalog.ValidIdentifier(name) || !FormCatalog.ValidIdentifier(primaryKey) || table.Attribute("maintable")?.Value == "virtual")
            {
                throw Bad("Nieobsługiwana tabela oncreate: " + name);
            }
            foreach (var block in table.Elements("oncreate"))
            {
                // Only name and unique_field attributes without a namespace, and only query
                // children, are accepted. Any other content would carry meaning this compiler does
                // not handle, so the block is refused.
                if (block.Attributes().Any(a => a.Name.NamespaceName.Length > 0
                        || a.Name.LocalName is not ("name" or "unique_field"))
                    || block.Elements().Any(e => e.Name != "query"))
                {
                    throw Bad("Nieobsługiwana struktura oncreate: " + name);
                }
                var unique = block.Attribute("unique_field")?.Value.Trim() ?? "";
                if (unique.Length > 0 && !FormCatalog.ValidIdentifier(unique))
                {
                    throw Bad("Nieprawidłowe unique_field: " + name);
                }
                var rows = new List<SourceOnCreateRow>();
                foreach (var query in block.Elements("query"))
                {
                    // totalRows counts across every table and block, so the 10,000 cap applies to
                    // the whole plan. A query must have no children or text, a type of add (a
                    // missing type counts as add) and no query text, so only literal attribute
                    // inserts pass.
                    if (++totalRows > 10000 || query.Elements().Any()
                        || !string.IsNullOrWhiteSpace(query.Value)
                        || (query.Attribute("type")?.Value ?? "add") != "add"
                        || !string.IsNullOrEmpty(query.Attribute("query")?.Value))
                    {
                        throw Bad("Oncreate wymaga literalnego type=add: " + name);
                    }
                    // Without a table attribute, the row targets the owning table.
                    var target = query.Attribute("table")?.Value ?? name;
                    if (!FormCatalog.ValidIdentifier(target))
                    {
                        throw Bad("Nieprawidłowy cel oncreate: " + name);
                    }
                    var values = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var attribute in query.Attributes())
                    {
                        var attributeName = attribute.Name.LocalName;
                        if (attribute.Name.NamespaceName.Length > 0)
                        {
                            throw Bad("Nieobsługiwany atrybut oncreate: " + name);
                        }
                        // Dropping the owner's primary key here means the key value is always left
                        // to the database.
                        if (Metadata.Contains(attributeName) || attributeName.Equals(primaryKey, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        var valueName = attributeName;
                        if (!FormCatalog.ValidIdentifier(valueName)
                            || attribute.Value.Length > 128_000 || !values.TryAdd(valueName, attribute.Value))
                        {
                            throw Bad("Nieprawidłowe pole oncreate: " + target + "." + attributeName);
                        }
                    }
                    if (values.Count == 0 || values.Count > 1000)
                    {
                        throw Bad("Oncreate nie ma obsługiwanych wartości: " + target);
                    }
                    // An unnamed row is named by its position in the block; for example, the third
                    // row becomes query2.
                    rows.Add(new(target, query.Attribute("name")?.Value ?? "query" + rows.Count, new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(values)));
                }
                // A block with no query elements produces no group.
                if (rows.Count > 0)
                {
                    groups.Add(new(name, primaryKey, unique, sourceOrder, rows.AsReadOnly()));
                }
            }
        }
        return groups.AsReadOnly();
    }

    /// <summary>
    /// Every compile failure becomes a 422 error with the code schema_seed_source.
    /// </summary>
    private static ApiException Bad(string message) => new(422, "schema_seed_source", message);
}

/// <summary>
/// Applies reviewed source oncreate rows within the same import transaction.
/// </summary>
public static class SourceOnCreateExecutor
{
    /// <summary>
    /// Runs the groups in order, inserts each row that the existence check allows, and returns the
    /// number of rows inserted. authorize receives the owner and target table of each row before
    /// that row is checked, and once more at the end with every table touched.
    /// </summary>
    public static async Task<int> ExecuteAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        IReadOnlyList<SourceOnCreateGroup> groups,
        Func<IReadOnlyCollection<string>, CancellationToken, Task> authorize,
        CancellationToken ct,
        bool exactUniqueKey = false)
    {
        // The seed must run in the caller's ReadCommitted transaction, on this connection and
        // against info.Database, so its inserts commit or roll back together with the import.
        if (!ReferenceEquals(transaction.Connection, connection)
            || transaction.IsolationLevel != IsolationLevel.ReadCommitted
            || connection.Database != info.Database)
        {
            throw new InvalidOperationException("Seed requires the caller's matching ReadCommitted transaction.");
        }
        ArgumentNullException.ThrowIfNull(authorize);
        // This repeats Compile's limits so that a plan not produced by Compile is held to the same
        // rules before any SQL runs.
        if (groups.Sum(group => group.Rows.Count) > 10000
            || groups.Any(group => group.SourceOrder < 0
            || !FormCatalog.ValidIdentifier(group.Owner)
            || !FormCatalog.ValidIdentifier(group.PrimaryKey)
            || (group.UniqueField.Length > 0
                && !FormCatalog.ValidIdentifier(group.UniqueField))
            || group.Rows.Any(row => !FormCatalog.ValidIdentifier(row.Table)
                || row.Values.Count is < 1 or > 1000
                || row.Values.Any(value => !FormCatalog.ValidIdentifier(value.Key)
                    || value.Key.Equals(group.PrimaryKey, StringComparison.OrdinalIgnoreCase)
                    || value.Value is null || value.Value.Length > 128_000))))
        {
            throw new ApiException(422, "schema_seed_source", "Nieprawidłowy przygotowany plan oncreate.");
        }
        if (groups.Count == 0)
        {
            return 0;
        }
        // Only tables named by some row may be written to, compared case-insensitively.
        var allowed = groups.SelectMany(group => group.Rows.Select(row => row.Table))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inserted = 0;
        var lastId = "";
        var lastOwner = "";
        var lastSourceOrder = -1;
        var context = new PascalExecutionContext(
            new Dictionary<string, string>(), "0", groups[0].Owner, "schema-oncreate");
        // The callback rejects any statement issued by the host unless it begins with an INSERT
        // into an allowed table, which limits the insert helper to those inserts.
        var database = new PascalDatabaseHost(
            connection, transaction, info, context, true, ct, null,
            sql =>
            {
                if (!allowed.Any(table => sql.StartsWith(
                    "INSERT INTO `" + table + "` (", StringComparison.Ordinal)))
                {
                    throw new ApiException(403, "schema_seed_statement",
                        "Inicjalizacja dopuszcza wyłącznie przygotowane INSERT.");
                }
            });
        foreach (var group in groups)
        {
            // lastId is cleared when the source table changes, so #last_id# refers only to an id
            // inserted for the same source table. Consecutive blocks of one table share the value.
            if (lastSourceOrder != group.SourceOrder
                || !lastOwner.Equals(group.Owner, StringComparison.OrdinalIgnoreCase))
            {
                lastId = "";
            }
            lastOwner = group.Owner;
            lastSourceOrder = group.SourceOrder;
            var create = false;
            var unique = group.UniqueField;
            foreach (var row in group.Rows)
            {
                ct.ThrowIfCancellationRequested();
                used.Add(group.Owner);
                used.Add(row.Table);
                await authorize([group.Owner, row.Table], ct);
                // dk_symbols rows are matched by nazwa, and this reassignment stays in effect for
                // the later rows of the same group.
                if (row.Table == "dk_symbols")
                {
                    unique = "nazwa";
                }
                PascalInsertObject? insert;
                // With a unique field, every row is counted. Without one, rows are counted until
                // one finds its target table empty; create then stays true and the remaining rows
                // are inserted without checks. Example: with rows A (table has data), B (table
                // empty) and C, A is skipped and B and C are inserted.
                if (unique.Length > 0 || !create)
                {
                    if (unique.Length > 0 && !FormCatalog.ValidIdentifier(unique))
                    {
                        throw new ApiException(422, "schema_seed_source", "Nieprawidłowe unique_field.");
                    }
                    // exactUniqueKey chooses = over LIKE. With LIKE, any % or _ in the value
                    // widens the match.
                    var predicate = unique.Length == 0 ? "" : " WHERE `" + unique + "`"
                        + (exactUniqueKey ? " = @unique" : " LIKE @unique");
                    await using var count = BusinessDb.Command(
                        "SELECT COUNT(`id`) FROM `" + row.Table + "`" + predicate, connection, transaction);
                    if (unique.Length > 0)
                    {
                        // If a row lacks the unique column, it is compared against the empty
                        // string. The value is trimmed before the comparison.
                        BusinessDb.AddWithValue(count.Parameters, "@unique",
                            row.Values.GetValueOrDefault(unique, "").Trim());
                    }
                    var exists = Convert.ToInt64(await count.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) != 0;
                    if (unique.Length > 0)
                    {
                        create = !exists;
                    }
                    else if (!exists)
                    {
                        create = true;
                    }
                }
                if (!create) continue;
                insert = new PascalInsertObject(database, row.Table, group.PrimaryKey);
                // add_time is added with an empty value and type whenever the target table has
                // that column.
                if ((bool)database.InvokeMember("FieldExists", "add_time", row.Table))
                {
                    insert.Add("add_time", "", "add_time", "", false, false);
                }
                foreach (var value in row.Values)
                {
                    // Each column's type is read from the live table. An empty type means the
                    // column does not exist, and the whole seed fails.
                    var type = (string)database.InvokeMember("FieldType", value.Key, row.Table);
                    if (type.Length == 0)
                    {
                        throw new ApiException(422, "schema_seed_column", "Brakuje pola oncreate: " + row.Table + "." + value.Key);
                    }
                    // The literal #last_id# is replaced by the id from the previous insert of the
                    // same source table, or by an empty string if there has been none yet.
                    insert.Add(value.Key, type, type, value.Value == "#last_id#" ? lastId : value.Value, false, false);
                }
                lastId = insert.Execute("0").ToString(CultureInfo.InvariantCulture);
                // A dk_company row must receive id 1. Any other id throws 409 after the insert has
                // already run, and undoing it is left to the caller's transaction.
                if (row.Table == "dk_company" && lastId != "1")
                {
                    throw new ApiException(409, "schema_seed_company_identity", "Inicjalizacja firmy wymaga źródłowego identyfikatora 1. Nie zatwierdzono wpisów inicjalizacji.");
                }
                inserted++;
            }
        }
        // The final check covers every table seen, including tables whose rows were all skipped.
        await authorize([.. used], ct);
        return inserted;
    }
}
