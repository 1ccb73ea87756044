/*
 * Reads the change history of one record from dk_reports and pages it. ReadAsync first checks
 * through information_schema that the required columns exist, keeping each column's data type. It
 * then fetches up to 51 entries newest first, so that a 51st entry signals another page. Each date
 * is normalised to yyyy-MM-dd HH:mm:ss and the text columns are decoded through SqlTextValue.
 * Parse splits each description into field, new-value and old-value lines.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

// Odczytuje raport zmian rekordu z tabeli dk_reports.
public static class RecordChangeHistory
{
    // Rozbija opis zmiany na pole, nową i poprzednią wartość; puste wiersze pomija.
    public static IReadOnlyList<RecordChangeLine> Parse(string text)
    {
        var lines = new List<RecordChangeLine>();
        // In inline-modification reports, a trailing comma before the old-value tag is stripped
        // from the new value.
        var inline = text.Contains("(Modyfikacja inline)", StringComparison.Ordinal);
        // CRLF and lone CR are turned into LF first, so every line-ending style splits the same
        // way.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var colon = line.IndexOf(':');
            // Lines with no colon after the first character, or starting with "::" or "Zmieniono
            // ", become note lines with an empty field and "---" as the new value.
            if (colon <= 0 || line.StartsWith("::", StringComparison.Ordinal) ||
                line.StartsWith("Zmieniono ", StringComparison.Ordinal))
            {
                lines.Add(new RecordChangeLine("", "---", line.TrimStart(':').Trim()));
                continue;
            }
            // The field name keeps its colon, e.g. "Nazwa :" becomes "Nazwa:".
            var field = line[..colon].TrimEnd() + ":";
            var value = line[(colon + 1)..].Trim();
            var old = "";
            // The last tag is used and the value must end with ")". For example, "Nowa
            // (poprzednio: Stara)" gives value "Nowa" and old "Stara"; without the closing bracket
            // the whole text stays as the value.
            var tagStart = value.LastIndexOf("(poprzednio:", StringComparison.Ordinal);
            if (tagStart >= 0 && value.EndsWith(')'))
            {
                old = value[(tagStart + "(poprzednio:".Length)..^1].Trim();
                value = value[..tagStart].TrimEnd();
                if (inline && value.EndsWith(",", StringComparison.Ordinal)) value = value[..^1].TrimEnd();
            }
            // An empty new or old value is shown as "---".
            lines.Add(new RecordChangeLine(field, value.Length == 0 ? "---" : value, old.Length == 0 ? "---" : old));
        }
        return lines;
    }
    public static async Task<RecordChangePage> ReadAsync(
        DbConnection c,
        DbTransaction? tx,
        string database,
        string table,
        long id,
        int offset,
        CancellationToken ct)
    {
        // Maps column name to DATA_TYPE case-insensitively. The type later decides how modyf_time
        // is decoded and labels decoding errors.
        var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using (var schema = DatabaseSession.Command(c, tx,
            "SELECT COLUMN_NAME,DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_reports'"))
        {
            BusinessDb.AddWithValue(schema.Parameters, "@db", database);
            await using var r = await schema.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) columns[r.GetString(0)] = r.GetString(1);
        }
        // All six columns must exist before the report query runs.
        if (new[] { "id", "modyf_time", "autor", "opis", "tabela", "idr" }.Any(column => !columns.ContainsKey(column)))
            throw new ApiException(
                422,
                "record_report_schema",
                "Brakuje struktury raportu zmian dk_reports. Sprawdź odbudowę modułu 00_system.");
        // The schema name is passed through DatabaseSession.Identifier and the table name is
        // fixed; table, id and offset go in as parameters. LIMIT 51 fetches one row beyond the
        // page.
        await using var q = DatabaseSession.Command(c, tx,
            "SELECT id,modyf_time,autor,opis FROM " + DatabaseSession.Identifier(database) +
            ".`dk_reports` WHERE tabela=@table AND idr=@id ORDER BY modyf_time DESC,id DESC LIMIT 51 OFFSET @offset");
        BusinessDb.AddWithValue(q.Parameters, "@table", table); BusinessDb.AddWithValue(q.Parameters, "@id", id); BusinessDb.AddWithValue(q.Parameters, "@offset", offset);
        var entries = new List<RecordChangeEntry>();
        await using var rows = await q.ExecuteReaderAsync(ct);
        while (await rows.ReadAsync(ct))
        {
            var reportId = Convert.ToString(rows.GetValue(0), CultureInfo.InvariantCulture)!;
            var raw = rows.GetValue(1);
            var date = Text(raw, "modyf_time", columns["modyf_time"], reportId);
            // Integer columns and raw byte values are read as Unix seconds. The accepted range is
            // 0001-01-01 to 9999-12-31 UTC, the range DateTimeOffset supports, so 0 becomes
            // "1970-01-01 00:00:00". Out-of-range or non-numeric text stays as it is.
            if (columns["modyf_time"].Contains("int", StringComparison.OrdinalIgnoreCase) || raw is byte[])
            {
                if (long.TryParse(date, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unix) &&
                    unix is >= -62135596800L and <= 253402300799L)
                    date = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime
                        .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (raw is DateTime dateTime)
                date = dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            else if (raw is MySqlConnector.MySqlDateTime converted)
                date = converted.IsValidDateTime
                    ? converted.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : "0000-00-00 00:00:00";
            entries.Add(new RecordChangeEntry(
                reportId,
                date,
                Text(rows.GetValue(2), "autor", columns["autor"], reportId),
                Parse(Text(rows.GetValue(3), "opis", columns["opis"], reportId))));
        }
        // At most 50 entries are returned, and the more-data flag is true only when the 51st row
        // came back.
        return new RecordChangePage(entries.Take(50).ToArray(), offset, entries.Count > 50);
    }
    /// <summary>
    /// Builds the error context for a failed decode from the column, its physical type and the
    /// report id. The id is shown only if it is plain digits; otherwise "?" appears.
    /// </summary>
    private static string Text(object? value, string column, string physicalType, string reportId)
    {
        return SqlTextValue.Value(
            value,
            "dk_reports." + column + " (typ " + physicalType + "), wpis ID: " +
                (long.TryParse(reportId, NumberStyles.None, CultureInfo.InvariantCulture, out _) ? reportId : "?"),
            "record_report_encoding");
    }
}
