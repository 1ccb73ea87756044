/*
 * Builds and runs one read for an assistant question over a navigation list, either as a page of
 * rows or as counts and gross totals. Each requested field is resolved against the list's schema,
 * and the filters from the selection become WHERE predicates paired with named parameters. The
 * result is a SELECT over the caller's FROM text, which is run through the supplied open delegate.
 * The rows come back as a RowPreview with values normalised to text-friendly forms. QuoteValue
 * refuses the whole question with an Invalid error as soon as a required column is missing, so no
 * partial query is ever sent.
 */
using System.Data.Common;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Rag;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Builds one parameterised read over an assistant selection: a page of rows, or counts and
    /// gross totals when a metric is set. Every user value reaches SQL only as a parameter, and
    /// only resolved column expressions are spliced into the text.
    /// </summary>
    /// <summary>
    /// A resolved column expression for the assistant's SQL. With a label the column is required:
    /// a list that does not expose it refuses the question, naming the field. Without a label the
    /// value is read as text, for text functions such as TRIM, LOWER or LEFT.
    /// </summary>
    private static string QuoteValue(string? expression, string? label = null) =>
        expression is null
            ? throw AssistantRecordRead.Invalid("Wybrana lista nie udostępnia pola: " + (label ?? "wartość") + ".")
            : label is null ? $"CAST({expression} AS CHAR)" : expression;

    /// <summary>
    /// Assembles the SQL text and parameters in one pass, then reads at most selection.Limit rows,
    /// or 100 when a metric is set. One extra row is probed to report whether more rows follow.
    /// </summary>
    private static async Task<RowPreview> ReadAssistantSelectionAsync(
        DbConnection connection,
        DbTransaction? transaction,
        AssistantRecordRead.Selection selection,
        NavigationItem definition,
        string from,
        string listPredicate,
        IEnumerable<NavigationParameter> listParameters,
        Forms.SourceSqlBoundCommand? nativeQuery,
        IReadOnlyDictionary<string, UtilityColumn> schema,
        IReadOnlyDictionary<string, string>? projected,
        IReadOnlyList<string>? sourceNames,
        IReadOnlySet<string> denied,
        IReadOnlyDictionary<string, string> unavailable,
        string ownerColumn,
        Func<DbCommand, CancellationToken, Task<MySqlReadLease>> open,
        CancellationToken ct)
    {
        var source = selection.Source;
        var table = definition.Table;
        // Resolves a field name to an output expression for this table, or null when the schema
        // does not expose it; every column lookup below goes through this.
        string? Expression(string? name) => NavigationColumnIdentity.ResolveOutput(table, schema.Keys, name);
        string? expression(string? name) => Expression(name);
        // The owner column is required, so a list without it is refused before anything else is
        // built.
        string id = QuoteValue(expression(ownerColumn), "ID");
        // Legacy tables store add_time as an integer epoch.
        string? date = expression(selection.Date);
        // An integer date column other than add_time becomes null here. A later From, To or month
        // grouping is then refused through QuoteValue. NULLIF maps an epoch of 0 to NULL, so it is
        // not read as the epoch start.
        if (date is not null && schema.TryGetValue(selection.Date!, out var dateColumn) && IntegerType(dateColumn.Type))
            date = selection.Date is "add_time"
                ? $"TIMESTAMPADD(SECOND, NULLIF({date},0), '1970-01-01')"
                : null;
        string? number = expression(source.Number);
        string? subject = expression(source.Subject);
        // Subtitle, mechanic and branch apply only to particular selection kinds; for
        // module_source the branch is never read.
        string? subtitle = selection.Kind is "korespondencja" ? expression("temat") : null;
        string? registration = expression(source.Registration);
        string? gross = source.Gross is null ? null : expression(
            RalroRen.Web.Navigation.NavigationColumnIdentity.Output(definition.Table, source.Gross));
        string? mechanic = selection.Kind is "zlecenie_warsztatowe" ? expression("mechanik") : null;
        string? branch = selection.Kind is "module_source" ? null : expression("id_oddzial");
        var contactPrefix = selection.ContactPrefix;
        string? contactName = contactPrefix is null ? null : expression(contactPrefix + "nazwa");
        string? contactFirst = contactPrefix is null ? null : expression(contactPrefix + "imie");
        string? contactLast = contactPrefix is null ? null : expression(contactPrefix + "nazwisko");
        // When a projection is given, fields it does not list are dropped, and so are fields the
        // schema cannot resolve. Only pairs with a real expression remain.
        var readFields = source.Fields
            .Select(field => projected is not null && !projected.ContainsKey(field.Name)
                ? (field, (string?)null)
                : (field, expression(NavigationColumnIdentity.Output(table, field.Name))))
            .Where(item => item.Item2 is not null)
            .ToArray();
        var contactParts = new[] { contactName, contactFirst, contactLast }.OfType<string>().ToArray();
        // CONCAT_WS skips NULLs, and NULLIF(TRIM(...),'') turns blank parts into NULL. A blank
        // first name therefore leaves no stray space, as in "Kowalski" rather than " Kowalski".
        string? customer = contactParts.Length == 0 ? null : $"CONCAT_WS(' ',{string.Join(',', contactParts.Select(value => $"NULLIF(TRIM({QuoteValue(value)}),'')"))})";
        // An integer owner column without a raw native projection can be tested numerically.
        // Otherwise the text must be a positive integer with no leading zero: "12" passes, while
        // "0", "012" and "-3" fail.
        var ownerIsIntegral = definition.SourceProjection?.NativeIdentity?.RawProjection is null && schema.TryGetValue(ownerColumn, out var ownerColumnInfo) && IntegerType(ownerColumnInfo.Type);
        string owner = ownerIsIntegral ? $"{id}>0" : $"CAST({id} AS CHAR) REGEXP '^[1-9][0-9]*$'";
        var predicates = new List<string> { owner };
        if (listPredicate.Length > 0) predicates.Add($"({listPredicate})");
        // Rows with a negative status or a deletion time are excluded only when those columns
        // exist in this list.
        if (expression("row_status") is { } rowStatus) predicates.Add($"COALESCE({rowStatus},0)>=0");
        if (expression("deleted_time") is { } deletedTime) predicates.Add($"{deletedTime} IS NULL");
        var parameters = new Dictionary<string, object?>();
        // Keeps each predicate and its parameter value together, so no predicate can reference a
        // parameter that was never added.
        void AddPredicate(string predicate, string name, object? value)
        {
            predicates.Add(predicate);
            parameters[name] = value;
        }
        if (selection.From is { } fromDate)
            AddPredicate($"{QuoteValue(date!, "data")}>=@assistantFrom", "@assistantFrom", fromDate.ToDateTime(TimeOnly.MinValue));
        // The upper bound is exclusive at midnight after the To day, so rows from any time on that
        // day are included.
        if (selection.To is { } to)
            AddPredicate($"{QuoteValue(date!, "data")}<@assistantTo", "@assistantTo", to.AddDays(1).ToDateTime(TimeOnly.MinValue));
        if (selection.BranchId is { } branchId)
            AddPredicate($"{QuoteValue(branch!, "oddział")}=@assistantBranch", "@assistantBranch", branchId);
        if (selection.WarehouseId is { } warehouseId)
            AddPredicate($"{QuoteValue(expression("idm")!, "magazyn")}=@assistantWarehouse", "@assistantWarehouse", warehouseId);
        if (selection.RecordId is { } recordId)
            AddPredicate($"{id}=@assistantId", "@assistantId", recordId);
        if (selection.Number is { } selectedNumber)
            AddPredicate($"TRIM({QuoteValue(QuoteValue(number!, "numer"))})=@assistantNumber", "@assistantNumber", selectedNumber);
        if (selection.Registration is { } selectedRegistration)
        {
            // Spaces and hyphens are removed and letters upper-cased, as in "ab 12-3" becoming
            // "AB123". The column side gets the same REPLACE and UPPER treatment so both sides
            // match.
            var compact = selectedRegistration.Replace(" ", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal).ToUpperInvariant();
            if (compact.Length < 2 || !compact.All(char.IsAsciiLetterOrDigit))
                throw AssistantRecordRead.Invalid("Podaj pełny numer rejestracyjny.");
            AddPredicate($"UPPER(REPLACE(REPLACE({QuoteValue(QuoteValue(registration!, "numer rejestracyjny"))},' ',''),'-',''))=@assistantRegistration", "@assistantRegistration", compact);
        }
        if (selection.Customer is { } selectedCustomer)
            AddPredicate($"LOCATE(LOWER(@assistantCustomer), LOWER({QuoteValue(customer!, "klient")}))>0", "@assistantCustomer", selectedCustomer);
        if (selection.Mechanic is { } selectedMechanic)
            AddPredicate($"LOCATE(LOWER(@assistantMechanic), LOWER({QuoteValue(QuoteValue(mechanic!, "mechanik główny"))}))>0", "@assistantMechanic", selectedMechanic);
        if (selection.Query is { } query)
        {
            // The free-text query is matched case-insensitively as a substring of any searchable
            // column. Distinct removes repeated expressions, and the single @assistantQuery
            // parameter is reused in every OR term.
            string?[] candidates = [
                number, subject, subtitle, registration, customer, mechanic,
                ..readFields.Where(item => item.Item1.Searchable).Select(item => item.Item2)];
            var fields = candidates.OfType<string>().Distinct().ToArray();
            if (fields.Length == 0) throw AssistantRecordRead.Invalid("Lista nie udostępnia pól wyszukiwania.");
            var terms = fields.Select(value => $"LOCATE(LOWER(@assistantQuery), LOWER({QuoteValue(value)}))>0");
            AddPredicate($"({string.Join(" OR ", terms)})", "@assistantQuery", query);
        }
        var where = $" WHERE {string.Join(" AND ", predicates)}";
        var limit = selection.Limit;
        string outer;
        if (selection.Metric is { } metric)
        {
            var groups = new Dictionary<string, string>();
            // Only "month" and "branch" add a grouping; any other GroupBy value yields one
            // ungrouped total.
            if (selection.GroupBy == "month") groups["month"] = $"DATE_FORMAT({QuoteValue(date!, "data")}, '%Y-%m')";
            if (selection.GroupBy == "branch") groups["branchId"] = QuoteValue(branch!, "oddział");
            var selected = new List<string> { $"{id} AS `id`" };
            // For gross metrics, currency is always grouped, so sums and averages never mix
            // currencies. Blank currency collapses to NULL.
            if (metric != "count")
            {
                groups["currency"] = $"NULLIF(TRIM({QuoteValue(QuoteValue(expression(source.Currency)!, "waluta"))}),'')";
                selected.Add($"{QuoteValue(gross!, "wartość brutto")} AS `gross`");
            }
            selected.AddRange(groups.Select(group => $"{group.Value} AS {QuoteIdentifier(group.Key)}"));
            var groupColumns = string.Join(',', groups.Keys.Select(QuoteIdentifier));
            var aggregate = metric switch
            {
                "gross_sum" => ",COUNT(`gross`) AS `valuedRecords`,ROUND(SUM(`gross`),2) AS `grossSum`",
                "gross_average" => ",COUNT(`gross`) AS `valuedRecords`,ROUND(AVG(`gross`),2) AS `grossAverage`",
                _ => ""
            };
            var grouped = groups.Select(group => $"{group.Value} AS {QuoteIdentifier(group.Key)}");
            // A count runs directly over the FROM. Gross metrics first take SELECT DISTINCT over
            // id, gross and the group values, so a record repeated by joins is counted and summed
            // once. COUNT(`gross`) then reports how many records had a value.
            outer = metric == "count"
                ? $"SELECT {string.Join(',', grouped.Append($"COUNT(DISTINCT {id}) AS `count`"))} FROM {from}{where}"
                : $"SELECT {groupColumns},COUNT(DISTINCT `id`) AS `count`{aggregate} FROM " +
                  $"(SELECT DISTINCT {string.Join(',', selected)} FROM {from}{where}) AS `assistant_records`";
            outer += groups.Count == 0 ? "" : $" GROUP BY {groupColumns} ORDER BY {groupColumns}";
            // Aggregated results are capped at 100 groups regardless of the requested limit.
            limit = 100;
        }
        else
        {
            var columns = new Dictionary<string, string?>
            {
                ["id"]=id,["date"]=date,["number"]=number,
                ["subject"]=subject is not null && subtitle is not null
                    ? $"COALESCE(NULLIF(TRIM({QuoteValue(subject)}),''), {QuoteValue(subtitle)})" : subject ?? subtitle,["customer"]=customer,
                ["registration"]=registration,["status"]=expression(source.Status),
                ["branchId"]=branch,["mechanic"]=mechanic
            };
            if (selection.IncludeGross)
            {
                columns["gross"] = QuoteValue(gross!, "wartość brutto");
                columns["currency"] = QuoteValue(expression(source.Currency)!, "waluta");
            }
            // Searchable fields, and every field of a module_source, are cut to 200 characters;
            // other fields are returned as they are.
            foreach (var (field, value) in readFields) columns[field.Name] = field.Searchable || selection.Kind == "module_source" ? $"LEFT({QuoteValue(value!)}, 200)" : value;
            var select = columns.Where(column => column.Value is not null).Select(column =>
                $"{(column.Key is "subject" or "customer" or "mechanic" or "currency" or "number" or "status" or "registration" ? $"LEFT({QuoteValue(column.Value!)}, 200)" : column.Value)} AS {QuoteIdentifier(column.Key)}");
            // DISTINCT is added only for native queries or invoice lists.
            var distinct = nativeQuery is null && definition.InvoiceList is null ? "" : "DISTINCT ";
            // The newest rows come first when a date exists, and id descending keeps paging order
            // stable between OFFSET pages.
            outer = $"SELECT {distinct}{string.Join(',', select)} FROM {from}{where} ORDER BY " + (date is null ? "" : "`date` DESC,") + "`id` DESC";
        }
        await using var command = CreateCommand(connection, transaction, $"{outer} LIMIT @assistantLimit OFFSET @assistantOffset");
        // The timeout is capped at 15 seconds, and an unset or zero timeout also becomes 15.
        command.CommandTimeout = Math.Min(15, command.CommandTimeout > 0 ? command.CommandTimeout : 15);
        // List parameters go in first, then native query parameters, then the assistant's own. A
        // null list value is sent as DBNull.
        foreach (var item in listParameters) BusinessDb.AddWithValue(command.Parameters, item.Name, item.Value ?? DBNull.Value);
        if (nativeQuery is not null) foreach (var item in nativeQuery.Parameters) BusinessDb.AddWithValue(command.Parameters, item.Name, item.Value);
        foreach (var item in parameters) BusinessDb.AddWithValue(command.Parameters, item.Key, item.Value);
        // Requesting one row more than the limit lets the read below detect a further page without
        // a second query.
        BusinessDb.AddWithValue(command.Parameters, "@assistantLimit", limit + 1);
        BusinessDb.AddWithValue(command.Parameters, "@assistantOffset", selection.Offset);
        await using var lease = await open(command, ct).ConfigureAwait(false);
        var reader = lease.Reader;
        string[] columnNames = [.. Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)];
        var rows = new List<IReadOnlyList<object?>>(limit);
        static object?[] ReadRow(DbDataReader reader, int fieldCount)
        {
            var values = new object?[fieldCount];
            for (var index = 0; index < fieldCount; index++)
                values[index] = reader.IsDBNull(index) ? null : reader.GetValue(index) switch
                {
                    DateTime value => value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                    MySqlConnector.MySqlDateTime value when value.IsValidDateTime => value.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                    MySqlConnector.MySqlDateTime => null,
                    byte[] => SqlTextValue.Read(reader, index),
                    var value => value
                };
            return values;
        }
        // The loop stops at the limit, so the probe row requested through limit + 1 is never added
        // to the preview.
        while (rows.Count < limit && await reader.ReadAsync(ct).ConfigureAwait(false))
            rows.Add(ReadRow(reader, columnNames.Length));
        var preview = new RowPreview(
            definition.Table,
            columnNames,
            rows,
            limit,
            selection.Offset,
            rows.Count == limit && await reader.ReadAsync(ct).ConfigureAwait(false));
        return preview;
    }
}
