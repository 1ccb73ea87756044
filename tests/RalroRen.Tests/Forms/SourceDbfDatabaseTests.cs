using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// A form script reading an approved local dBASE III file through TDatabase.GetTable: values come
// back as text in the file's code page, deleted records are skipped and only approved tables and
// whole, consistent files are read.
public sealed class SourceDbfDatabaseTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("dbf-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Record layout: 10 + 5 + 8 + 8 + 1 bytes of fields, plus one leading delete flag per record.
    /// </summary>
    private static readonly (string Name, char Type, byte Length, byte Decimals)[] Fields =
        [("NAZWA", 'C', 10, 0), ("ILOSC", 'N', 5, 0), ("CENA", 'N', 8, 2), ("DATA", 'D', 8, 0), ("AKTYWNY", 'L', 1, 0)];

    /// <summary>
    /// A flag of ' ' keeps the record and '*' marks it deleted. Text is left-aligned and numbers
    /// right-aligned, as dBASE stores them. Padding counts characters, which matches bytes because
    /// code page 1250 uses one byte for each letter used here.
    /// </summary>
    private static string Record(string name, string quantity, string price, string date, string active, char flag = ' ') =>
        flag + name.PadRight(10) + quantity.PadLeft(5) + price.PadLeft(8) + date.PadRight(8) + active.PadRight(1);

    // A dBASE III table in code page 1250 (marker 0xC8).
    private void WriteTable(string table, params string[] records)
    {
        // Code page 1250 is only available on .NET after this provider is registered. Registering
        // it twice is harmless.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = Encoding.GetEncoding(1250);
        // 1 + 32 = 33 bytes for each record.
        var recordLength = 1 + Fields.Sum(f => f.Length);
        // 32-byte file header, 32 bytes for each of the 5 fields, and one 0x0D terminator: 193
        // bytes.
        var headerLength = 32 + 32 * Fields.Length + 1;
        using var file = new MemoryStream();
        var header = new byte[32];
        header[0] = 0x03;
        // Record count at offset 4, header length at 8 and record length at 10. The reader checks
        // these against the file's real size.
        BitConverter.TryWriteBytes(header.AsSpan(4), (uint)records.Length);
        BitConverter.TryWriteBytes(header.AsSpan(8), (ushort)headerLength);
        BitConverter.TryWriteBytes(header.AsSpan(10), (ushort)recordLength);
        header[29] = 0xC8;
        file.Write(header);
        foreach (var field in Fields)
        {
            // Name in bytes 0..10, type at 11, length at 16 and decimals at 17.
            var descriptor = new byte[32];
            Encoding.ASCII.GetBytes(field.Name).CopyTo(descriptor, 0);
            descriptor[11] = (byte)field.Type;
            descriptor[16] = field.Length;
            descriptor[17] = field.Decimals;
            file.Write(descriptor);
        }
        file.WriteByte(0x0D);
        foreach (var record in records)
            file.Write(encoding.GetBytes(record));
        // 0x1A closes the data. Any byte after it makes the size inconsistent with the header.
        file.WriteByte(0x1A);
        File.WriteAllBytes(Path.Combine(_root, table + ".dbf"), file.ToArray());
    }

    /// <summary>
    /// Only "towary" is approved, matched ignoring case.
    /// </summary>
    private SourceDbfDatabase Open() => new(_root, new HashSet<string>(["towary"], StringComparer.OrdinalIgnoreCase), null, default);

    /// <summary>
    /// Walks the result with End and Next and reads every column as text through Cell.
    /// </summary>
    private static List<string[]> Rows(object? table)
    {
        var result = Assert.IsType<PascalTableObject>(table);
        var rows = new List<string[]>();
        for (; !result.End; result.InvokeMember("Next"))
            rows.Add(Enumerable.Range(0, result.Columns.Count).Select(result.Cell).ToArray());
        return rows;
    }

    [Fact]
    public void GetTableReadsTheLiveRecordsAsTextAndPagesOverThem()
    {
        // The records cover a normal row, a deleted one, an all-zero date with logical "N", and
        // empty numbers with a logical "?".
        WriteTable("towary",
            Record("Młotek", "3", "12.50", "20240131", "T"),
            Record("Usunięty", "1", "1.00", "20240101", "F", '*'),
            Record("Śruba", "100", "0.05", "00000000", "N"),
            Record("Klej", "", "", "", "?"));
        var database = Open();

        // Lower-case keywords and extra spaces in the query are accepted.
        Assert.Equal(["NAZWA", "ILOSC", "CENA", "DATA", "AKTYWNY"],
            Assert.IsType<PascalTableObject>(database.InvokeMember("GetTable", ["select *  from towary"])).Columns);
        Assert.Equal(
            [["Młotek", "3", "12.50", "2024-01-31", "True"], ["Śruba", "100", "0.05", "", "False"], ["Klej", "", "", "", ""]],
            Rows(database.InvokeMember("GetTable", ["SELECT * FROM towary"])));
        // GetTable(query, skip, take): the deleted record counts for neither.
        Assert.Equal([["Śruba", "100", "0.05", "", "False"]], Rows(database.InvokeMember("GetTable", ["SELECT * FROM towary", 1, 1])));
        // A take of 0 after a skip reads every row past the skip.
        Assert.Equal(["Śruba", "Klej"], Rows(database.InvokeMember("GetTable", ["SELECT * FROM towary", 1, 0])).Select(row => row[0]));
        // GetTable(query, n) is the first n rows.
        Assert.Equal(["Młotek"], Rows(database.InvokeMember("GetTable", ["SELECT * FROM towary", 1])).Select(row => row[0]));
    }

    [Fact]
    public void OnlyApprovedTablesAndConsistentFilesAreRead()
    {
        // cennik is a valid file but not approved. towary is approved but has one stray byte
        // appended.
        WriteTable("cennik", Record("Młotek", "3", "12.50", "20240131", "T"));
        WriteTable("towary", Record("Młotek", "3", "12.50", "20240131", "T"));
        File.AppendAllText(Path.Combine(_root, "towary.dbf"), "x");
        var database = Open();

        Assert.Equal(403, Assert.Throws<ApiException>(() => database.InvokeMember("GetTable", ["SELECT * FROM cennik"])).StatusCode);
        // Only "SELECT *" is accepted. The query is checked before the file, since towary is the
        // broken file yet answers source_dbf_query.
        Assert.Equal("source_dbf_query", Assert.Throws<ApiException>(() => database.InvokeMember("GetTable", ["SELECT nazwa FROM towary"])).Code);
        Assert.Equal("source_dbf_file", Assert.Throws<ApiException>(() => database.InvokeMember("GetTable", ["SELECT * FROM towary"])).Code);

        // After Free the database reports itself disconnected and refuses further reads.
        database.InvokeMember("Free", []);
        Assert.False((bool)database.GetMember("Connected")!);
        Assert.Equal("source_extdb_closed", Assert.Throws<ApiException>(() => database.InvokeMember("GetTable", ["SELECT * FROM towary"])).Code);
    }
}
