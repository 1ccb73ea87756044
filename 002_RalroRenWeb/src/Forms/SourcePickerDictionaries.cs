/*
 * Turns a form tab's field declarations into a query over one of two bundled SQLite dictionaries,
 * ICD-10 or procedures, and then reads rows from that file. Compile checks the query's attributes
 * and each declared column against a fixed allow-list for the chosen table, so no custom SQL ever
 * reaches the file. ReadAsync uses the compiled query and its columns to build a read-only SELECT.
 * It fetches either one selected id or a page of rows filtered by a case-insensitive search.
 * Failures in either step surface as ApiException with status 422.
 */
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Programs;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;

internal static class SourcePickerDictionaries
{
    internal const string Resource = "legacy-picker-dictionaries.sqlite";
    internal static SourceFieldPicker.Query Compile(XElement tab, XElement query, string reference)
    {
        // Only two references are accepted, compared case-insensitively, and each maps to its
        // table name.
        string table = reference.ToLowerInvariant() switch
        {
            "abindb#icd10" => "icd10",
            "abindb#baza_zabiegi" => "baza_zabiegi",
            _ => throw Unsupported("Odrębna baza może udostępnić wyłącznie dołączone słowniki ICD-10 i zabiegów."),
        };
        // Attributes are allowed if they start with "if" or are one of the six listed names. The
        // declared identity must also qualify to exactly "<table>.id".
        if (query.Attributes().Any(attribute => !attribute.Name.LocalName.StartsWith("if", StringComparison.Ordinal)
            && attribute.Name.LocalName is not ("table" or "name" or "width" or "height" or "fieldid" or "idfield"))
            || SourceQueryIdentity.Qualify(SourceQueryIdentity.Declared(query), table) != table + ".id")
            throw Unsupported("Zapytanie słownika musi wybierać rekord po id bez własnego SQL i złączeń.");
        string[] allowed = table == "icd10" ? ["id", "kod", "opis"] : ["id", "kod", "rodzaj", "punkty"];
        SourceFieldPicker.Column[] columns = tab.Elements("field").Select(field =>
        {
            string column = SourceQueryIdentity.Qualify(field.Attribute("name")?.Value ?? "", table);
            // Qualify may return null, so leaf is null too and the column is rejected.
            string? leaf = column?.Split('.').Last();
            // A column that qualifies to another table fails the equality check. Any leaf outside
            // the allow-list is rejected, as is any field with a sql attribute or child elements.
            if (leaf is null || column != table + "." + leaf || !allowed.Contains(leaf) || field.Attribute("sql") is not null || field.HasElements)
                throw Unsupported("Kolumna wyboru nie należy do dołączonego słownika „" + table + "”.");
            string? caption = field.Attribute("caption")?.Value;
            // A column is visible only when it has a caption and neither visible nor show is
            // "false". Without a caption, the leaf name becomes its label.
            return new SourceFieldPicker.Column(table, leaf, caption ?? leaf,
                caption is not null && field.Attribute("visible")?.Value != "false" && field.Attribute("show")?.Value != "false", field);
        }).Take(129).ToArray();
        // Take(129) stops enumeration early while still exposing a 129th declaration, so 129 or
        // more fields fail here, as do zero fields.
        if (columns.Length is > 128 or 0) throw Unsupported("Słownik wymaga od 1 do 128 deklaracji kolumn.");
        // The key column is "id". LocalDictionary marks the query for ReadAsync rather than the
        // main database.
        return new(table, "id", "", [], [], columns, query) { LocalDictionary = true };
    }
    internal static async Task<List<(string Value, string[] Cells)>> ReadAsync(IConfiguration configuration, SourceFieldPicker.Query query, SourceFieldPicker.Column[] columns,
        FormFieldPickerRequest request, CancellationToken ct)
    {
        string? root = ProgramCatalog.ResolveData(configuration);
        // The file is looked up under the data root in subfolder "29". A missing root, an
        // unresolved path or an absent file all end in the 422 error below.
        string? path = root is null ? null : ProgramCatalog.LocalPath(Path.Combine(root, "29", Resource));
        if (path is null || !File.Exists(path)) throw new ApiException(422, "field_picker_dictionary_missing", "Brakuje lokalnego pliku słowników ICD-10 i zabiegów.");
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 2 }.ToString());
        try
        {
            await connection.OpenAsync(ct);
            // contains_ci is registered on this connection before any command runs. A null cell
            // never matches.
            connection.CreateFunction<string?, string, bool>("contains_ci", (text, term) => text?.Contains(term, StringComparison.OrdinalIgnoreCase) == true, isDeterministic: true);
            await using SqliteCommand command = connection.CreateCommand();
            string description = query.Table == "icd10" ? "opis" : "rodzaj";
            // id is selected first, so reader index 0 is the id and indexes 1..n line up with
            // columns. Rows whose kod and description column (opis for icd10, rodzaj otherwise)
            // are both null or blank are dropped.
            string sql = "SELECT id," + string.Join(',', columns.Select(column => SourceFieldPicker.Q(column.Name))) + " FROM " + SourceFieldPicker.Q(query.Table)
                + " WHERE (NULLIF(TRIM(kod),'') IS NOT NULL OR NULLIF(TRIM(" + description + "),'') IS NOT NULL)";
            // A selected id takes priority over any search. A search that is empty after trimming
            // adds no filter.
            if (request.SelectedId is { } selected) { sql += " AND id=@id"; command.Parameters.AddWithValue("@id", selected); }
            else if (request.Search.Trim() is { Length: > 0 } term)
            {
                int[] indexes = SourceFieldPicker.SearchColumns(columns, query.Table);
                // With no searchable columns, "1=0" returns no rows. @term is bound only when the
                // SQL refers to it.
                sql += indexes.Length == 0 ? " AND 1=0" : " AND (" + string.Join(" OR ", indexes.Select(index => "contains_ci(" + SourceFieldPicker.Q(columns[index].Name) + ",@term)")) + ")";
                if (indexes.Length != 0) command.Parameters.AddWithValue("@term", term);
            }
            command.CommandText = sql + " ORDER BY id DESC LIMIT @limit OFFSET @offset";
            // A selected id fetches at most 2 rows from offset 0. Otherwise up to 51 rows are read
            // from the request's offset, newest id first.
            command.Parameters.AddWithValue("@limit", request.SelectedId is null ? 51 : 2);
            command.Parameters.AddWithValue("@offset", request.SelectedId is null ? request.Offset : 0);
            List<(string, string[])> rows = [];
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
            // The id is written with invariant culture. Null cells stay null, and other values go
            // through SqlTextValue.Value.
            while (await reader.ReadAsync(ct)) rows.Add((reader.GetInt64(0).ToString(CultureInfo.InvariantCulture),
                Enumerable.Range(1, columns.Length).Select(index => reader.IsDBNull(index) ? null : SqlTextValue.Value(reader.GetValue(index), "wartość tekstowa SQL", "database_text_encoding")).ToArray()));
            return rows;
        }
        catch (SqliteException exception) { throw new ApiException(422, "field_picker_dictionary_read", "Nie można odczytać lokalnego słownika „" + query.Table + "”.", exception); }
    }
    static ApiException Unsupported(string message) => new(422, "field_picker_dictionary_source", message);
}
