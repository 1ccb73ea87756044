/*
 * Builds two read-only views of the session's database: a preview of duplicate values in one or
 * two columns of the table behind a list, and the company and user contact details attached to an
 * error submission. The duplicate preview first checks the request against the plugin column
 * options, then runs a bounded size-and-length probe, and only then runs the grouping query. The
 * contact reader uses a local helper that checks the catalog and column schema before it queries a
 * single row by id, so a missing table or column yields empty strings, not an error.
 */
using System.Security.Cryptography;
using System.Data.Common;
using System.Text.Json;
using System.Threading.Channels;
using System.Globalization;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public async Task<DuplicatePreviewResult> PreviewDuplicatesAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, NavigationItem list, Licensing.LicenseStatus license, Pascal.PascalRuntime runtime, string scriptRoot, DuplicatePreviewRequest request, CancellationToken token)
    {
        // The fingerprint comparison below rejects a request made against an older column list
        // with 409, so the client must reopen the search before any SQL runs.
        var options = await ReadPluginColumnOptionsAsync(c, tx, info, list, license, runtime, scriptRoot, ColumnPlugin.Duplicates, token);
        if (request.Fingerprint != options.Fingerprint) throw new ApiException(409, "duplicates_changed", "Lista lub dostępne pola zmieniły się. Otwórz wyszukiwanie ponownie.");
        var second = request.Second ?? "";
        if (string.IsNullOrEmpty(request.First) || !options.First.Any(option => option.Name == request.First) || !options.Second.Any(option => option.Name == second) || second == request.First)
            throw new ApiException(422, "duplicates_fields", "Wybierz jedno lub dwa różne pola z bieżącej listy.") { IsValidation = true };
        var left = QuoteIdentifier(request.First); var right = second.Length == 0 ? (string?)null : QuoteIdentifier(second);
        var maxExpression = right == null ? left : left + "," + right; var qualified = Qualified(info.Database, options.Table);
        // Capping the subquery at 50001 rows lets COUNT(*) detect an oversized table without
        // scanning it all: a 60,000-row table yields 50,001, which exceeds 50,000 and raises the
        // limit error.
        var source = "(SELECT " + maxExpression + " FROM " + qualified + " LIMIT " + 50001 + ") d";
        await using (var scalar = Command(c, tx, "SELECT COUNT(*),MAX(CHAR_LENGTH(" + left + ")),"
            + (right == null ? "0" : "MAX(CHAR_LENGTH(" + right + "))") + " FROM " + source)) {
            await using var limits = await scalar.ExecuteReaderAsync(token);
            await limits.ReadAsync(token);
            if (limits.GetInt64(0) > 50000) throw new ApiException(422, "duplicates_limit", "Podgląd obsługuje do 50 000 rekordów w tabeli.");
            // MAX returns DBNull on an empty table, which is treated as 0; in single-field mode
            // the third column is the literal 0, so only the first field is checked.
            if (Convert.ToInt32(limits.GetValue(1) is DBNull ? 0 : limits.GetValue(1), CultureInfo.InvariantCulture) > 255 || Convert.ToInt32(limits.GetValue(2) is DBNull ? 0 : limits.GetValue(2), CultureInfo.InvariantCulture) > 255)
                throw new ApiException(422, "duplicates_value_limit", "Porównywane pola zawierają wartość dłuższą niż 255 znaków. Wybierz inne pola.");
        }
        // Both values are cast to CHAR so the reader can call GetString; with one field the second
        // column is NULL, which becomes a null Second in each group.
        var concat = "CAST(" + left + " AS CHAR)," + (right == null ? "NULL" : "CAST(" + right + " AS CHAR)");
        // Rows where any compared field is blank after trimming are excluded, so empty values
        // never form a duplicate group.
        var notEmpty = "TRIM(CAST(" + left + " AS CHAR))<>''" + (right == null ? "" : " AND TRIM(CAST(" + right + " AS CHAR))<>''");
        await using var command = Command(c, tx,
            "SELECT " + concat + ",MAX(id),COUNT(*) FROM " + qualified + " WHERE id>0 AND " + notEmpty
            + " GROUP BY " + maxExpression + " HAVING COUNT(*)>1 ORDER BY MAX(id) DESC LIMIT " + 201);
        var groups = new List<DuplicatePreviewGroup>();
        await using var reader = await command.ExecuteReaderAsync(token);
        // Reader columns are first value, second value, MAX(id) and group size, and groups arrive
        // newest first by their highest id.
        while (await reader.ReadAsync(token))
            groups.Add(new DuplicatePreviewGroup(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture) ?? "", reader.GetInt64(3)));
        return new DuplicatePreviewResult(groups.Take(200).ToArray(), groups.Count > 200);
    }

    /// <summary>
    /// Returns six empty strings when no application user is signed in, before touching the
    /// database.
    /// </summary>
    public async Task<ErrorSubmissionContact> ReadErrorSubmissionContactAsync(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, UiActor? actor, CancellationToken token)
    {
        var application = _applicationSession?.User;
        if (application == null) return new ErrorSubmissionContact("", "", "", "", "", "");
        var catalog = await ReadCatalogAsync(connection, transaction, info.Database, token);
        // Reads one row by id from a table and returns only columns that exist in its schema, or
        // an empty map if the table, columns or row are missing; dates are formatted as yyyy-MM-dd
        // HH:mm:ss and nulls as empty strings.
        async Task<Dictionary<string, string>> read(string table, string id, string[] allowed) {
            if (!catalog.Any(candidate => candidate.Name == table)) return new();
            var schema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, table, token);
            var columns = allowed.Where(name => schema.ContainsKey(name)
                || (table == "dk_company" && name == "nazwa")).ToArray();
            if (columns.Length == 0) return new();
            if (table == "dk_users") {
                columns = columns.Where(name => new[] { "login", "imie", "nazwisko", "email" }.Contains(name)).ToArray();
                if (columns.Length == 0) return new();
            }
            await using var command = Command(connection, transaction, "SELECT " + string.Join(',', columns.Select(QuoteIdentifier)) + " FROM "
                + QuoteIdentifier(info.Database) + "." + QuoteIdentifier(table) + " WHERE id=@id LIMIT 1");
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@id";
            parameter.Value = id;
            command.Parameters.Add(parameter);
            await using var reader = await command.ExecuteReaderAsync(token);
            if (!await reader.ReadAsync(token)) return new();
            return columns.Select((column, index) => new KeyValuePair<string, string>(column, reader.IsDBNull(index) ? "" : reader.GetValue(index) is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(reader.GetValue(index)) ?? ""))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }
        // Company details come from the row with id 1.
        var company = await read("dk_company", "1", ["nazwa", "imie", "nazwisko", "nip", "email"]);
        // User details are read only when no actor is given or the actor matches the current
        // snapshot, so another actor never receives the signed-in user's email.
        var self = actor == null || actor == UiActorSnapshot();
        var user = self ? await read("dk_users", application.Id, ["login", "imie", "nazwisko", "email"]) : new Dictionary<string, string>();
        var employee = string.Join(' ', new[] { Value(user, "imie"), Value(user, "nazwisko") }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (employee.Length == 0) employee = Value(user, "login");
        var business = Value(company, "nazwa"); if (string.IsNullOrWhiteSpace(business)) business = string.Join(' ', new[] { Value(company, "imie"), Value(company, "nazwisko") }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // The employee name falls back from first and last name to login, then to the application
        // user name when self, then to the actor's name; the last field is always empty.
        return new ErrorSubmissionContact(business, Value(company, "nip"), Value(company, "email"), employee.Length > 0 ? employee : self ? application.Name : actor?.Name ?? "", Value(user, "email"), "");

        // Missing keys read as empty strings, so absent columns never throw.
        static string Value(Dictionary<string, string> values, string key) => values.TryGetValue(key, out var value) ? value : "";
    }
}
