/*
 * Writes one export file, taking one of three paths: contact and SMS form definitions are handed
 * to the export helper, an xlsx definition streams a single table into a workbook, and any other
 * definition is rendered through a text template. The template path splits the template into
 * nested global, per-table, per-row and per-field parts. It fills {name} placeholders from one
 * shared dictionary that is updated as tables, rows and fields advance, then expands
 * {expression:...} arithmetic before writing. The returned count comes from the chosen writer or,
 * for templates, is the total of rows across all requested tables.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using RalroRen.Web.Forms;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable {
    public async Task<long> ExportAsync(DbConnection c, DbTransaction tx, ExportDefinition definition, ExportQuery request, string path, CancellationToken token) {
        // FileMode.CreateNew makes this throw if the file already exists, so an export never
        // overwrites an earlier file.
        await using FileStream output = new(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.Asynchronous);
        long rows = 0;
        if ( definition.ContactForm != null ) return await exports.WriteContactExportAsync(c, tx, info, request, output, Touch, token);
        if ( definition.SmsForm != null ) return await exports.WriteSmsExportAsync(c, tx, info, definition, request, pascal, output, Touch, token);
        if ( definition.Extension == "xlsx" ) {
            // Single throws unless exactly one table was requested, so the workbook path handles
            // one table per export.
            string table = request.Tables.Single();
            string[] fields = await exports.ExportColumns(c, tx, info, definition, request, table, token);
            await using DbCommand samples = Command(c, tx, $"SELECT {string.Join(',', fields.Select(QuoteIdentifier))} FROM {Qualified(info.Database, table)}");
            await using DbDataReader samplesReader = await samples.ExecuteReaderAsync(token);
            return await SourceExportWorkbook.WriteAsync(output, samplesReader, fields, Touch, token);
        }
        // Each Split yields the Before, Body and After text around a repeat marker. The three
        // splits nest, so the table part repeats inside the globals body, the row part inside the
        // table body and the field part inside the row body.
        SourceExportTemplate.Part globals = SourceExportTemplate.Split(definition.Template, "repeat_table");
        SourceExportTemplate.Part tables = SourceExportTemplate.Split(globals.Body, "repeat_rows");
        SourceExportTemplate.Part columnsTemplate = SourceExportTemplate.Split(tables.Body, "repeat_fields");
        DateTime now = DateTime.Now;
        // Fill and the expression expander share this dictionary. Per-table, per-row and per-field
        // keys are overwritten in place, so a placeholder always sees the current table, row or
        // field.
        Dictionary<string, string> values = new(StringComparer.Ordinal) {
            ["empty"] = "",
            ["nl"] = "\r\n",
            ["table_count"] = request.Tables.Count.ToString(CultureInfo.InvariantCulture),
            ["date"] = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["time"] = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            ["datetime"] = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["version"] = configuration["LegacyProgramVersion"] ?? UtilityTools.Version,
            ["program"] = ProductIdentity.Brand.Name,
            ["fullname"] = ProductIdentity.Brand.Name
        };
        // leaveOpen keeps the file stream alive because output is disposed by its own using
        // declaration. The encoder writes a UTF-8 byte order mark.
        await using StreamWriter writer = new(output, new UTF8Encoding(true), 65536, leaveOpen: true);
        await WriteExpandedAsync(Fill(globals.Before));
        foreach (string table in request.Tables) {
            string[] fields = await exports.ExportColumns(c, tx, info, definition, request, table, token);
            Dictionary<string, UtilityColumn> columnDetails = await ReadUtilityColumnsAsync(c, tx, info.Database, table, token);
            await using (DbCommand countCommand = Command(c, tx, $"SELECT COUNT(*) FROM {Qualified(info.Database, table)}")) {
                // A null scalar falls back to "0".
                values["row_count"] = System.Convert.ToString(await countCommand.ExecuteScalarAsync(token), CultureInfo.InvariantCulture) ?? "0";
            }
            values["table_name"] = Convert(table);
            values["table_desc"] = Convert(table);
            values["table_caption"] = Convert(table);
            // An optional {repeat_columns} block in the table header repeats once per exported
            // column name, before any rows are written.
            if (tables.Before.Contains("{repeat_columns}", StringComparison.Ordinal)) {
                SourceExportTemplate.Part blocks = SourceExportTemplate.Split(tables.Before, "repeat_columns");
                await WriteExpandedAsync(Fill(blocks.Before));
                foreach (string columnName in fields) { values["column_name"] = Convert(columnName); await WriteExpandedAsync(Fill(blocks.Body)); }
                await WriteExpandedAsync(Fill(blocks.After));
            } else await WriteExpandedAsync(Fill(tables.Before));
            await using DbCommand sample = Command(c, tx, $"SELECT {string.Join(',', fields.Select(QuoteIdentifier))} FROM {Qualified(info.Database, table)}");
            await using DbDataReader reader = await sample.ExecuteReaderAsync(token);
            long column = 0;
            while (await reader.ReadAsync(token)) {
                // lp is a 1-based row number that restarts for each table, while rows keeps
                // counting across all tables.
                values["lp"] = (++column).ToString(CultureInfo.InvariantCulture);
                await WriteExpandedAsync(Fill(columnsTemplate.Before));
                for ( int i = 0; i < fields.Length; i++ ) {
                    string value = SourceExportTemplate.Text(reader.GetValue(i));
                    values["field_name"] = Convert(fields[i]);
                    // This lookup throws if an exported field is missing from the column details
                    // read for the table.
                    values["field_type"] = Convert(columnDetails[fields[i]].Type);
                    values["field_value"] = Convert(value);
                    // Only an xml definition gets XML escaping; every other extension gets CSV
                    // escaping.
                    values["field_valuecode"] = definition.Extension == "xml" ? SourceExportTemplate.Xml(value) : SourceExportTemplate.Csv(value);
                    await WriteExpandedAsync(Fill(columnsTemplate.Body));
                }
                await WriteExpandedAsync(Fill(columnsTemplate.After));
                rows++;
            }
            await WriteExpandedAsync(Fill(tables.After));
        }
        await WriteExpandedAsync(Fill(globals.After));
        await writer.FlushAsync(token);
        Touch();
        return rows;

        async Task WriteExpandedAsync(string value, int depth = 0) {
            // Recursion stops after 32 levels, and any remaining text is then written as it is.
            if ( depth > 32 || value.IndexOf("{expression:", StringComparison.Ordinal) < 0 ) { await writer.WriteAsync(value); return; }
            // The offset 12 skips the length of "{expression:", and the closing brace is the first
            // one after it.
            int start = value.IndexOf("{expression:", StringComparison.Ordinal), end = value.IndexOf('}', start + 12);
            if ( start < 0 || end < 0 ) { await writer.WriteAsync(value); return; }
            string expression = value[(start + 12)..end];
            int op = expression.IndexOfAny(['+', '-']), plus = expression.IndexOf('+'), minus = expression.IndexOf('-');
            int quote = expression.IndexOf('\'', 1);
            // Text that does not match the expected shape is written unchanged, without expansion.
            if ( (op != 0 && (plus != 0 || minus != 1)) || quote <= 1 || expression.Length <= quote + 2 ) { await writer.WriteAsync(value); return; }
            // For example, "{expression:+row_count'5'}" gives the key "row_count" and the suffix
            // "5". With row_count at 120, the output is 125.
            string key = expression[1..quote], suffix = expression[(quote + 1)..].Trim('\'');
            if ( !values.TryGetValue(key, out string? left) ) { await writer.WriteAsync(value); return; }
            double l; double r; if ( expression[4] == '\'' || !double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out l) || !double.TryParse(suffix, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ) { await writer.WriteAsync(value); return; }
            bool date = key is "date" or "time" or "datetime";
            string part = value[..start];
            // For date keys, both numbers are taken as ticks and the suffix also serves as the
            // format string. Otherwise the plain sum or difference is written in invariant
            // culture.
            string result = date ? (plus == 0 ? new DateTime((long)(l + r), DateTimeKind.Unspecified) : new DateTime((long)l - (long)r)).ToString(suffix,CultureInfo.InvariantCulture) : (plus == 0 ? l + r : l - r).ToString(CultureInfo.InvariantCulture);
            // Only the prefix write depends on the condition. The result is always written, and
            // the rest of the text is expanded recursively to catch further expressions.
            if ( part.Contains('{') ) await WriteExpandedAsync(part, depth + 1);
            else await writer.WriteAsync(part); await writer.WriteAsync(result);
            await WriteExpandedAsync(value[(end + 1)..], depth + 1);
        }

        // Replaces each {key} with its value in dictionary order. Placeholders with no matching
        // key stay in the text.
        string Fill(string value) =>
            values.Aggregate(value, (current, pair) =>
                current.Replace($"{{{pair.Key}}}", pair.Value, StringComparison.Ordinal));
    }
}
