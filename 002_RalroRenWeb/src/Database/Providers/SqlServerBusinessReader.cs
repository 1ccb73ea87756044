/*
 * Wraps another DbDataReader so that decimal columns are read as text and become System.Decimal
 * only when nothing is lost; otherwise the original text is returned. Indexers, GetValues and the
 * numeric getters all go through GetValue, so this rule applies to each of them. Row movement,
 * metadata, string, date, binary and disposal calls go straight to the wrapped reader, and closing
 * or disposing the wrapper closes or disposes it too.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;

namespace RalroRen.Web.Database.Providers;

internal sealed class SqlServerBusinessReader(DbDataReader source) : DbDataReader
{
    public override int FieldCount => source.FieldCount;
    public override int Depth => source.Depth;
    public override int RecordsAffected => source.RecordsAffected;
    public override bool HasRows => source.HasRows;
    public override bool IsClosed => source.IsClosed;
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override object GetValue(int ordinal)
    {
        if (source.GetFieldType(ordinal) != typeof(decimal)) return source.GetValue(ordinal);
        string? text = ReadDecimalText(ordinal);
        if (text is null) return DBNull.Value;
        // Text of up to 28 characters is taken as exactly parsed. Longer text is parsed again as
        // SqlDecimal and compared with the result. For example, a 32-character value with more
        // significant digits than System.Decimal holds parses with rounding, compares unequal, and
        // its text is returned instead.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) &&
            (text.Length <= 28 || new SqlDecimal(value).CompareTo(SqlDecimal.Parse(text)) == 0)) return value;
        return text;
    }

    private string? ReadDecimalText(int ordinal)
    {
        // A decimal column is fetched through GetString. An InvalidCastException counts as null
        // only when IsDBNull confirms it; any other cast failure propagates to the caller.
        try { return source.GetString(ordinal); }
        catch (InvalidCastException) when (source.IsDBNull(ordinal)) { return null; }
    }

    public override int GetValues(object[] values)
    {
        // Fills only as many slots as both the array and the row allow and returns that count; any
        // extra array slots are left as they were.
        int count = Math.Min(values.Length, FieldCount);
        for (int i = 0; i < count; i++) values[i] = GetValue(i);
        return count;
    }

    public override string GetDataTypeName(int ordinal) => source.GetDataTypeName(ordinal);
    public override Type GetFieldType(int ordinal) => source.GetFieldType(ordinal);
    public override string GetName(int ordinal) => source.GetName(ordinal);
    public override int GetOrdinal(string name) => source.GetOrdinal(name);
    /// <summary>
    /// For decimal columns, nullness comes from the same text read that GetValue uses, so the two
    /// always agree.
    /// </summary>
    public override bool IsDBNull(int ordinal) => source.GetFieldType(ordinal) != typeof(decimal) ? source.IsDBNull(ordinal) : ReadDecimalText(ordinal) is null;
    /// <summary>
    /// Each conversion starts from GetValue's result, so a decimal column returned as text is
    /// parsed from that text under the invariant culture.
    /// </summary>
    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override decimal GetDecimal(int ordinal)
    {
        object value = GetValue(ordinal);
        // A string from a decimal column means the value did not fit System.Decimal and is
        // reported as an OverflowException. A string from any other column type goes to
        // Convert.ToDecimal instead.
        return value switch { decimal decimalValue => decimalValue,
            string when source.GetFieldType(ordinal) == typeof(decimal) => throw new OverflowException("SQL decimal exceeds System.Decimal precision."),
            _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture) };
    }
    public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override char GetChar(int ordinal) => source.GetChar(ordinal);
    /// <summary>
    /// This is not intercepted, so for a decimal column it returns the source's full text even
    /// where GetDecimal would throw.
    /// </summary>
    public override string GetString(int ordinal) => source.GetString(ordinal);
    public override DateTime GetDateTime(int ordinal) => source.GetDateTime(ordinal);
    public override Guid GetGuid(int ordinal) => source.GetGuid(ordinal);
    public override long GetBytes(int ordinal, long offset, byte[]? buffer, int index, int count) => source.GetBytes(ordinal, offset, buffer, index, count);
    public override long GetChars(int ordinal, long offset, char[]? buffer, int index, int count) => source.GetChars(ordinal, offset, buffer, index, count);
    public override Stream GetStream(int ordinal) => source.GetStream(ordinal);
    public override DataTable? GetSchemaTable() => source.GetSchemaTable();
    public override System.Collections.IEnumerator GetEnumerator() => ((System.Collections.IEnumerable)source).GetEnumerator();

    public override bool Read() => source.Read();
    public override bool NextResult() => source.NextResult();
    public override Task<bool> ReadAsync(CancellationToken ct) => source.ReadAsync(ct);
    public override Task<bool> NextResultAsync(CancellationToken ct) => source.NextResultAsync(ct);
    public override void Close() => source.Close();
    protected override void Dispose(bool disposing) { if (disposing) source.Dispose(); }
    public override ValueTask DisposeAsync() => source.DisposeAsync();
}
