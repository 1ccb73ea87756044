/*
 * Reads query results from a database reader into a script table, and runs tax-number lookups over
 * the source HTTP channel. ReadTable walks the reader once. It skips the first offset rows, stops
 * at the limit and enforces caps on columns, rows and total size. It keeps a text form of each
 * cell and, separately, the raw bytes of binary columns. VatQuery builds a query from the member
 * name, its arguments and a series number. It then reads the query through the HTTP channel, using
 * and advancing the context's shared source HTTP position.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Pascal;
using RalroRen.Web.Database;
using RalroRen.Web.Mail;
using RalroRen.Web.Programs;
using RalroRen.Web.Support;
using RalroRen.Web.Licensing;
namespace RalroRen.Web.Forms;
public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>Reads a database cursor into a table object, honouring offset, limit and the size caps.</summary>
    private static async Task<PascalTableObject> ReadTable(DbDataReader reader, string sql, int offset, int limit,
        Action? onLimit, bool binaryOnly, CancellationToken cancellationToken)
    {
        if (reader.FieldCount > 1000) throw Failure("Zapytanie Pascal przekracza limit kolumn.");
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
        // Column flags are computed once from the reader's field types; integers later drive
        // integer-aware comparisons in the table, and numeric picks the default shown when the
        // result is empty.
        var integers = types.Select(type => type == typeof(byte) || type == typeof(short)
            || type == typeof(int) || type == typeof(long)).ToArray();
        var numeric = types.Select((type, index) => integers[index] || type == typeof(decimal)
            || type == typeof(double) || type == typeof(float)).ToArray();
        var rows = new List<string[]>();
        var binaryRows = new List<byte[][]>();
        var position = 0;
        long size = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // position counts every row read, including skipped ones, so with offset 2 the first
            // two rows are discarded and the third becomes the first kept row.
            if (position++ < offset) continue;
            // A limit of 0 means no limit. The check runs only after one more row has been read,
            // so onLimit fires only when rows exist beyond the limit: with limit 5 and exactly 5
            // rows, ReadAsync returns false first and onLimit is never called.
            if (limit > 0 && rows.Count == limit)
            {
                onLimit?.Invoke();
                break;
            }
            // The 10000-row cap holds even when limit is 0 or larger than 10000.
            if (rows.Count >= 10000) throw Failure("Zapytanie Pascal przekracza limit 10000 wierszy.");
            // NULL becomes an empty string; with binaryOnly, byte-array columns are also blanked
            // here so their data lives only in the binary arrays.
            var cells = Enumerable.Range(0, reader.FieldCount).Select(index =>
                reader.IsDBNull(index) || binaryOnly && types[index] == typeof(byte[])
                    ? ""
                    : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture) ?? "").ToArray();
            var binary = Enumerable.Range(0, reader.FieldCount).Select(index =>
                !reader.IsDBNull(index) && types[index] == typeof(byte[])
                    ? (byte[])reader.GetValue(index)
                    : null!).ToArray();
            // The size estimate is cumulative across rows and mixes string lengths in characters
            // with byte counts; crossing 16000000 aborts the whole read.
            size += cells.Sum(cell => (long)cell.Length) + binary.Sum(bytes => (long)(bytes?.Length ?? 0));
            if (size > 16000000L) throw Failure("Wynik zapytania Pascal przekracza limit pamięci.");
            rows.Add(cells);
            binaryRows.Add(binary);
        }
        // Numeric columns get "0" as their empty-result value and all others get "", which the
        // table returns when no rows were read.
        return new PascalTableObject(columns, rows, sql, binaryRows, true,
            numeric.Select(isNumeric => isNumeric ? "0" : "").ToArray(), integers);
    }

    /// <summary>Runs a tax-number lookup through the source HTTP channel.</summary>
    private async ValueTask<object?> VatQuery(string name, IReadOnlyList<object?> args)
    {
        // The series comes from the current program, otherwise the module licence, otherwise 0.
        var query = SourceVatQueries.Create(name, args, ProgramInfo.Program?.Series ?? _moduleLicense?.Series ?? 0, _sourceConfiguration);
        // The post-increment gives each lookup its own position in the source HTTP sequence.
        return await SourceVatQueries.Read(Http, HttpEffects, context.SourceHttpPosition++, query, cancellationToken);
    }
}
