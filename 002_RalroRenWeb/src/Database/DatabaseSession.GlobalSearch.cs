/*
 * Runs one global-search phrase over the configured tables and returns the matching rows together
 * with a truncation flag. SearchGlobalCoreAsync packs its arguments into a GlobalSearchRun. The
 * run's SearchAsync first checks that the database and user still match the owner, then keeps only
 * readable tables and loads their column schemas. For each table it then builds one parameterized
 * SELECT from the columns that the schema shows to be searchable. Each result row is mapped to a
 * sales or purchase form through a kind column, and forms from hidden modules give no results. Two
 * small scopes turn Google Calendar term values into the column's type and read company text
 * fields from a reader.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Interface;
using RalroRen.Web.Navigation;
namespace RalroRen.Web.Database;
public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Searches the global-search tables for one phrase; a form whose module is hidden for this
    /// session is not searched.
    /// </summary>
    private Task<GlobalSearchBatch> SearchGlobalCoreAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        string owner, string query, Func<GlobalSearchTable, string, XmlForm> resolve, CancellationToken token,
        GlobalSearchRow? expected, GlobalSearchTable? only, string? selectedId, NavigationItem? origin) =>
        new GlobalSearchRun
        {
            session = this, owner = owner, query = query, resolve = resolve, expected = expected, only = only,
            selectedId = selectedId, origin = origin, moduleVisible = module => !_moduleAccess.HiddenModules.Contains(module)
        }.SearchAsync(c, tx!, info, token);

    private sealed partial class GlobalSearchRun
    {
        public DatabaseSession session;
        /// <summary>
        /// Built from the session's hidden-module list; a form whose module gets false here is
        /// dropped before its table is queried.
        /// </summary>
        public Func<string, bool> moduleVisible;
        public string owner;
        public string query;
        public Func<GlobalSearchTable, string, XmlForm> resolve;
        /// <summary>
        /// When set, the run re-checks one earlier hit: only its source table is queried, by its
        /// id, and a row is returned only if its form key and module still match.
        /// </summary>
        public GlobalSearchRow? expected;
        public GlobalSearchTable? only;
        public string? selectedId;
        public NavigationItem? origin;

        internal async Task<GlobalSearchBatch> SearchAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            ApplicationLoginResult login = session._applicationSession;
            // The owner string is taken when the search opens; if the thread scope for the current
            // connection and login differs, or nobody is logged in, the search fails with 409
            // instead of mixing results from another database or user.
            if (login == null || DatabaseStatus.ThreadScopeFor(info, login) != owner)
            {
                throw new ApiException(409, "global_search_owner", "Baza lub użytkownik zmienili się. Otwórz wyszukiwarkę ponownie.");
            }
            List<GlobalSearchRow> rows = new List<GlobalSearchRow>();
            bool truncated = false;
            List<GlobalSearchTable> allowed = new List<GlobalSearchTable>();
            // Candidate order of precedence: the expected row's source table, then the single
            // requested table, then every table in GlobalSearchTable.All.
            GlobalSearchTable[] candidates = ((expected != null) ? new GlobalSearchTable[1] { expected.Source } : ((only == null) ? GlobalSearchTable.All : new GlobalSearchTable[1] { only }));
            foreach (GlobalSearchTable candidate in candidates)
            {
                token.ThrowIfCancellationRequested();
                // Tables the user may not read are skipped silently when SearchTableDenied accepts
                // the exception; any other ApiException ends the whole search.
                try
                {
                    session.RequireTableReadAccess(candidate.Table);
                    await session.RequireTableAllowedAsync(candidate.Table, token, true);
                }
                catch (ApiException denied) when (SearchTableDenied(denied))
                {
                    continue;
                }
                allowed.Add(candidate);
            }
            Dictionary<string, Dictionary<string, UtilityColumn>> columns = await PrimeSourceColumnsAsync(c, tx, info.Database, allowed.Select((GlobalSearchTable target) => target.Table).ToArray(), token);
            foreach (GlobalSearchTable target in allowed)
            {
                Dictionary<string, UtilityColumn> schema = (columns != null)
                    ? columns.GetValueOrDefault(target.Table)
                    : await ReadUtilityColumnsAsync(c, tx, info.Database, target.Table, token);

                // Text, enum, binary, text/blob and integer columns count as searchable; names
                // missing from the schema never do, so configured names that are not real columns
                // are ignored.
                bool IsSearchable(string name)
                {
                    if (!schema.TryGetValue(name, out UtilityColumn column))
                    {
                        return false;
                    }
                    string type = column.Type;
                    return type == "char" || type == "varchar" || type == "enum" || type == "binary" || type == "varbinary"
                        || type.EndsWith("text", StringComparison.Ordinal)
                        || type.EndsWith("blob", StringComparison.Ordinal)
                        || IntegerType(type);
                }

                // Columns that are not searchable become an empty SQL literal so the select list
                // keeps its shape; others are converted to utf8mb4 and cut to 250 characters.
                string DetailColumn(string name)
                {
                    if (!IsSearchable(name))
                    {
                        return "''";
                    }
                    return "LEFT(CONVERT(" + Identifier(name) + " USING utf8mb4),250)";
                }

                // With MatchFormattedNumber the column text loses spaces, dashes, parentheses,
                // plus signs and dots, so "+48 (12) 345-67.89" is compared as "48123456789"; the
                // phrase itself is not stripped here. Without ExactMatch, LOCATE makes this a
                // substring test under utf8mb4_unicode_ci.
                string MatchCondition(string field)
                {
                    string text = "CONVERT(" + field + " USING utf8mb4) COLLATE utf8mb4_unicode_ci";
                    if (target.MatchFormattedNumber)
                    {
                        foreach (string item in new string[6] { " ", "-", "(", ")", "+", "." })
                        {
                            text = "REPLACE(" + text + ",'" + item + "','')";
                        }
                    }
                    if (!target.ExactMatch)
                    {
                        return "LOCATE(CONVERT(@phrase USING utf8mb4) COLLATE utf8mb4_unicode_ci," + text + ")>0";
                    }
                    return text + "=CONVERT(@phrase USING utf8mb4) COLLATE utf8mb4_unicode_ci";
                }

                // Tables without a schema or an integer id column are skipped, and so are all
                // tables when the session's read is limited by branch.
                if (schema == null || !schema.TryGetValue("id", out UtilityColumn idColumn) || !IntegerType(idColumn.Type) || session.IsBranchLimitedRead(tx))
                {
                    continue;
                }
                XmlForm sales = resolve(target, target.Variant);
                // Only dk_faktury with an id_dt column has a second, purchase form, resolved under
                // the variant "idzakupowa".
                XmlForm purchase = (target.Table == "dk_faktury" && schema.ContainsKey("id_dt")) ? resolve(target, "idzakupowa") : null;
                if (sales == null && purchase == null)
                {
                    continue;
                }
                // A form whose module moduleVisible rejects is dropped, so only the other invoice kind may
                // still be searched.
                if (sales != null && !moduleVisible(sales.Module))
                {
                    sales = null;
                }
                if (purchase != null && !moduleVisible(purchase.Module))
                {
                    purchase = null;
                }
                if (sales == null && purchase == null)
                {
                    continue;
                }
                List<string> searchColumns = target.Search.Split(' ').Where(IsSearchable)
                    .Select(Identifier).ToList();
                // CONCAT_WS drops NULLs and NULLIF turns blank parts into NULL, so imie " Jan "
                // with an empty nazwisko searches as "Jan" with no trailing space.
                if (target.SearchFullName && IsSearchable("imie") && IsSearchable("nazwisko"))
                {
                    searchColumns.Add("CONCAT_WS(' ',NULLIF(TRIM(imie),''),NULLIF(TRIM(nazwisko),''))");
                }
                if (searchColumns.Count == 0)
                {
                    continue;
                }
                string[] detailColumns = target.Detail.Split(' ').Where(IsSearchable).Select(DetailColumn).ToArray();
                // Select list order gives reader columns 1 title, 2 details joined by spaces, 3
                // add_time or NULL; column 0 is id and column 4 is the kind.
                string selectList = DetailColumn(target.Title) + "," + ((detailColumns.Length == 0) ? "''" : ("CONCAT_WS(' ',"
                       + string.Join(',', detailColumns) + ")")) + ","
                       + (schema.ContainsKey("add_time") ? "add_time" : "NULL");
                List<string> conditions = new List<string>
                {
                    "id>0",
                    "(" + string.Join(" OR ", searchColumns.Select(MatchCondition)) + ")"
                };
                // Soft-deleted rows are excluded; a negative row_status is always excluded, and
                // with ActiveOnly every nonzero status is excluded too.
                if (schema.ContainsKey("visdel"))
                {
                    conditions.Add("COALESCE(visdel,0)=0");
                }
                if (schema.ContainsKey("row_status"))
                {
                    conditions.Add(target.ActiveOnly ? "COALESCE(row_status,0)=0" : "COALESCE(row_status,0)>=0");
                }
                // The navigation origin compiles to extra SQL built against this table's column
                // names, the current user id and local time; its parameters are bound below.
                NavigationPredicatePlan n = ((origin == null) ? null : NavigationSourceParameters.Compile(origin, login.User.Id, DateTime.Now, schema.Keys.ToArray()));
                if (n != null && n.Sql.Length != 0)
                {
                    conditions.Add("(" + n.Sql + ")");
                }
                // id_dt of 0 or NULL marks a sales invoice and any other value a purchase invoice;
                // when one form was dropped, the query keeps only the other kind.
                bool hasInvoiceKinds = target.Table == "dk_faktury" && schema.ContainsKey("id_dt");
                if (hasInvoiceKinds && purchase == null)
                {
                    conditions.Add("COALESCE(id_dt,0)=0");
                }
                if (hasInvoiceKinds && sales == null)
                {
                    conditions.Add("COALESCE(id_dt,0)<>0");
                }
                // An expected row or selected id narrows the query to a single id.
                string p = expected?.Id ?? selectedId;
                if (p != null)
                {
                    conditions.Add("id=@id");
                }
                // Non-invoice tables return a constant 0 so that reader column 4 always exists and
                // maps every row to the sales form.
                string kindColumn = ((!hasInvoiceKinds) ? "0" : "CASE WHEN COALESCE(id_dt,0)=0 THEN 0 ELSE 1 END");
                // A re-check needs at most one match, so two rows are enough; a normal search
                // reads at most 21 rows per table, newest ids first.
                int limit = ((expected != null) ? 2 : 21);
                await using DbCommand command = Command(c, tx, $"SELECT id,{selectList},{kindColumn} FROM {Qualified(info.Database, target.Table)}" + " WHERE " + string.Join(" AND ", conditions) + $" ORDER BY id DESC LIMIT {limit}");
                BusinessDb.AddWithValue(command.Parameters, "@phrase", query);
                if (p != null)
                {
                    BusinessDb.AddWithValue(command.Parameters, "@id", p);
                }
                if (n != null)
                {
                    foreach (NavigationParameter parameter in n.Parameters)
                    {
                        // Null predicate values are bound as DBNull.
                        BusinessDb.AddWithValue(command.Parameters, parameter.Name, parameter.Value ?? DBNull.Value);
                    }
                }
                int count = 0;
                await using DbDataReader reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                {
                    // In a normal search, once GlobalSearchPerTable rows have been kept, the next
                    // row marks the batch truncated and stops this table. With a cap of 3, for
                    // example, count is 0, 1 and 2 for the kept rows and the fourth row sets
                    // truncated.
                    if (expected == null && count++ >= GlobalSearchPerTable)
                    {
                        truncated = true;
                        break;
                    }
                    // A kind of 0 selects the sales form and 1 the purchase form; a null form
                    // means that kind's module is hidden and the row is skipped.
                    XmlForm form = ((Convert.ToInt32(reader.GetValue(4), CultureInfo.InvariantCulture) == 0) ? sales : purchase);
                    if (form != null)
                    {
                        if (expected == null || (form.Key == expected.Form.Key && form.Module == expected.Form.Module))
                        {
                            string id = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
                            // add_time is shown only as a date, and it is empty when the column is
                            // missing or NULL.
                            string added = (reader.GetValue(3) is DateTime dateTime)
                                ? dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                : "";
                            rows.Add(new GlobalSearchRow(target, form, id, SqlTextValue.Value(reader.GetValue(1), "wartość tekstowa SQL", "database_text_encoding"), SqlTextValue.Value(reader.GetValue(2), "wartość tekstowa SQL", "database_text_encoding"), added));
                        }
                    }
                }
            }
            return new GlobalSearchBatch(rows, truncated);
        }
    }
    private sealed class GoogleCalendarScope
    {
        public string calendar;
        public Dictionary<string, UtilityColumn> schema;
        internal bool Skips(GoogleCalendarEvent e)
        {
            // An event from another calendar is always skipped; an event on this calendar is
            // skipped when its id has more runes than SchemaCommandTimeoutSeconds, counting
            // surrogate pairs once.
            if (!(e.CalendarId != calendar))
            {
                return e.Id.EnumerateRunes().Count() > SchemaCommandTimeoutSeconds;
            }
            return true;
        }
        /// <summary>
        /// Converts an event time to the value the target column can store. datetime and timestamp
        /// columns get the DateTime, bigint gets the Unix seconds, and int gets them only within
        /// the 32-bit range. For example, 4000000000 exceeds 2147483647 and falls to the 422 error,
        /// as does any other column type.
        /// </summary>
        internal object TermValue(string field, DateTime date, long unix)
        {
            object result;
            switch (schema[field].Type)
            {
                case "datetime":
                case "timestamp":
                    result = date;
                    break;
                case "int":
                    if (unix >= int.MinValue && unix <= int.MaxValue)
                    {
                        result = unix;
                        break;
                    }
                    goto default;
                case "bigint":
                    result = unix;
                    break;
                default:
                    throw new ApiException(422, "google_calendar_schema", "Pole terminu Google ma nieobsługiwany typ lub zakres: " + field + ".");
            }
            return result;
        }
    }
    private sealed class CompanyRowScope
    {
        public DbDataReader rows;
        /// <summary>
        /// Field index i reads reader column i+9, so index 0 is column 9; the field name only
        /// labels encoding errors.
        /// </summary>
        internal string Text(string field, int i)
        {
            return SqlTextValue.Value(rows.GetValue(i + 9), "dk_firmy." + field, "database_text_encoding");
        }
    }
    private sealed partial class GlobalInterfaceContext
    {
        public GlobalInterfaceRequest request;
        public DatabaseSession session;
    }
}
