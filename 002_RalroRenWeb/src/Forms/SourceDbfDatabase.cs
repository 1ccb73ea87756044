/*
 * Reads dBASE III tables from one local directory and exposes them to Pascal scripts as a
 * read-only TDatabase host object. A script call such as GetTable goes through InvokeAsync, which
 * checks the query, the table allow-list and the paging range. It then opens the file and passes
 * the stream to ReadAsync. ReadAsync checks the header, ReadFields parses the field descriptors,
 * ResolveEncoding picks the text decoder, and ReadValue turns each field into a string. The only
 * shared state is the _closed flag: it starts false, DisposeAsync sets it, and after that every
 * member except Connected and Free throws.
 */
using System.Buffers.Binary;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Forms;

internal sealed partial class SourceDbfDatabase(
    string directory,
    IReadOnlySet<string> tables,
    int? codePage,
    CancellationToken ct) : RalroRen.Web.Pascal.IPascalHostObject, RalroRen.Web.Pascal.IPascalAsyncHostObject,
    RalroRen.Web.Pascal.IPascalRunResource, IAsyncDisposable
{
    /// <summary>
    /// Upper bound on rows returned by one GetTable call. When the caller sets no limit, reaching
    /// it is an error instead of silent truncation.
    /// </summary>
    private const int MaxPageRows = 10_000;
    private const int MaxFileRows = 1_000_000;
    /// <summary>
    /// Files larger than this are refused before any parsing, which also bounds the byte arrays
    /// ReadAsync allocates.
    /// </summary>
    private const int MaxFileBytes = 64 * 1024 * 1024;
    private const int DescriptorLength = 32;
    private const string InvalidFileCode = "source_dbf_file";
    private bool _closed;
    public string PascalType => "TDatabase";

    /// <summary>
    /// Expects exactly 11 Pascal constructor arguments. Index 4 must hold the directory and index 5
    /// may only be empty or "0". Indices 1–3 and 6–10 must be empty, and index 0 is not inspected.
    /// </summary>
    internal static string RequestDirectory(IReadOnlyList<object?> args)
    {
        if (args.Count != 11
            || Enumerable.Range(1, 10).Any(index =>
                (index is not 4)
                && (index is 5
                    ? PascalDatabaseHost.Text(args[index]) is not "" and not "0"
                    : PascalDatabaseHost.Text(args[index]).Length > 0)))
            throw Error(
                "source_dbf_arguments",
                "TDatabase.Create dla DBF wymaga lokalnego katalogu w piątym argumencie i pustych opcji połączenia.");
        return ValidateDirectory(PascalDatabaseHost.Text(args[4]));
    }

    /// <summary>
    /// Maps every argument, I/O or access failure from path validation to the same source_dbf_file
    /// error, so callers see one error code for any unusable directory.
    /// </summary>
    internal static string ValidateDirectory(string directory)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(RalroRen.Web.Database.RelationalReadSource
                .ValidateLocalDatabasePath(directory, "DBF", InvalidFileCode));
        }
        catch (ArgumentException)
        {
            throw InvalidFile();
        }
        catch (IOException)
        {
            throw InvalidFile();
        }
        catch (UnauthorizedAccessException)
        {
            throw InvalidFile();
        }
    }

    public object? GetMember(string name)
    {
        // Connected stays readable after DisposeAsync, so a script can test the state without
        // triggering the closed-connection error.
        if (name.Equals("Connected", StringComparison.OrdinalIgnoreCase))
            return !_closed;
        RequireOpen();
        return name.ToLowerInvariant() switch
        {
            "protocol" => "dbf",
            "database" => directory,
            "serverversion" => "dBASE III",
            _ => throw ReadOnly()
        };
    }

    /// <summary>
    /// Always reports success, because InvokeAsync is an async method. An unsupported name or a
    /// closed connection surfaces as a faulted ValueTask rather than a false return.
    /// </summary>
    public bool TryInvokeMemberAsync(string name, IReadOnlyList<object?> args,
        out ValueTask<object?> result)
    {
        result = InvokeAsync(name, args);
        return true;
    }
    /// <summary>
    /// The synchronous path blocks on the same async implementation, so both entry points share
    /// every check.
    /// </summary>
    public object? InvokeMember(string name, IReadOnlyList<object?> args) =>
        InvokeAsync(name, args).AsTask().GetAwaiter().GetResult();
    public void SetMember(string name, object? value) => throw ReadOnly();
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw ReadOnly();
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw ReadOnly();

    private async ValueTask<object?> InvokeAsync(string name, IReadOnlyList<object?> args)
    {
        if (name.Equals("Free", StringComparison.OrdinalIgnoreCase))
        {
            await DisposeAsync();
            return "";
        }
        RequireOpen();
        if (!name.Equals("GetTable", StringComparison.OrdinalIgnoreCase))
            throw ReadOnly();
        // The length cap is applied before the regex runs, so only short queries of the exact form
        // SELECT * FROM name are matched. For example, "select * from orders" yields table
        // "orders".
        var query = PascalDatabaseHost.Text(args[0]).Trim();
        var match = query.Length <= 100 ? SelectTable().Match(query) : Match.Empty;
        if (!match.Success)
            throw Error(
                "source_dbf_query", "DBF obsługuje SELECT * z jednej zatwierdzonej tabeli.");
        var table = match.Groups[1].Value;
        if (!tables.Contains(table))
            throw new RalroRen.Web.Database.ApiException(
                403, "source_dbf_table", "Tabela DBF nie jest zatwierdzona do odczytu.");
        // With two arguments the second one is the row limit. With three arguments they are skip
        // then take. For example, GetTable(q, 50) gives skip 0 and take 50, while GetTable(q, 100,
        // 50) skips 100 rows and takes 50. A take of 0 means no limit.
        var skip = args.Count > 1 ? PascalDatabaseHost.Integer(args[1], -1) : 0;
        var take = args.Count > 2 ? PascalDatabaseHost.Integer(args[2], -1) : 0;
        if (args.Count == 2)
        {
            take = skip;
            skip = 0;
        }
        if (skip is < 0 or > MaxFileRows || take is < 0 or > MaxPageRows)
            throw Error("source_dbf_limit",
                "Niepoprawny zakres odczytu DBF. Przesunięcie może wynosić do 1 000 000 "
                + "rekordów, a partia do 10 000 wierszy.");
        try
        {
            // Runs on every call, not only when the object is built: reading is refused unless the
            // directory's root is a fixed drive. The combined .dbf path is then validated again.
            if (new DriveInfo(Path.GetPathRoot(directory)!).DriveType != DriveType.Fixed)
                throw InvalidFile();
            var path = RalroRen.Web.Database.RelationalReadSource.ValidateLocalDatabasePath(
                    Path.Combine(directory, table + ".dbf"), "DBF", InvalidFileCode);
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
            return await ReadAsync(stream, query, skip, take);
        }
        catch (IOException)
        {
            throw InvalidFile();
        }
        catch (UnauthorizedAccessException)
        {
            throw InvalidFile();
        }
        catch (DecoderFallbackException)
        {
            throw Error(
                "source_dbf_encoding",
                "DBF zawiera bajty niezgodne z kodowaniem pliku. Sprawdź ustawienie CodePage.");
        }
    }

    private async Task<PascalTableObject> ReadAsync(
        FileStream stream, string query, int offset, int limit)
    {
        // 33 bytes is the smallest file able to hold the 32-byte header plus the descriptor
        // terminator.
        if (stream.Length is < 33 or > MaxFileBytes)
            throw InvalidFile();
        var header = new byte[DescriptorLength];
        await stream.ReadExactlyAsync(header, ct);
        if (header[0] != 0x03 || header[14] != 0 || header[15] != 0)
            throw Error("source_dbf_format",
                "Obsługiwany jest nieszyfrowany DBF dBASE III bez plików memo i przerwanej transakcji.");
        // Header layout used here: record count at byte 4, header length (start of the first
        // record) at byte 8, and record length at byte 10, all little-endian.
        var count = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        var recordOffset = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8));
        var recordLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10));
        var expected = recordOffset + (long)count * recordLength;
        // A header length of at least 65 means one or more 32-byte descriptors after the 32-byte
        // header, plus one terminator byte. For example, three fields give 32 + 96 + 1 = 129. The
        // file may hold one extra byte past the last record, which is checked later.
        if (recordOffset < 65 || (recordOffset - 33) % DescriptorLength != 0
            || recordLength < 2 || count > MaxFileRows
            || stream.Length < expected || stream.Length > expected + 1)
            throw InvalidFile();
        // Holds every descriptor and the trailing terminator. This is the slice ReadFields walks
        // in 32-byte steps.
        var descriptors = new byte[recordOffset - DescriptorLength];
        await stream.ReadExactlyAsync(descriptors, ct);
        var fields = ReadFields(descriptors, recordLength);
        var encoding = ResolveEncoding(codePage, header[29]);
        var record = new byte[recordLength];
        var rows = new List<string[]>();
        for (var index = 0; index < count; index++)
        {
            await stream.ReadExactlyAsync(record, ct);
            // Records flagged deleted are skipped and do not count toward the offset. Any record
            // flag other than a space or '*' is treated as corruption.
            if (record[0] == '*')
                continue;
            if (record[0] != ' ')
                throw InvalidFile();
            if (offset > 0)
                offset--;
            else if (limit <= 0 || rows.Count < limit)
            {
                // Only reachable when no limit was given, because a given limit is at most
                // MaxPageRows and stops adding first. Every record is still read to the end so the
                // trailer check below runs.
                if (rows.Count == MaxPageRows)
                    throw Error("source_dbf_limit",
                        "Odczyt DBF przekracza 10 000 wierszy. Podaj zakres odczytu.");
                rows.Add(fields.Select(field => ReadValue(field, record, encoding)).ToArray());
            }
        }
        // The optional extra byte allowed by the length check must be the 0x1A end-of-file marker.
        if (stream.Position < stream.Length && stream.ReadByte() != 0x1A)
            throw InvalidFile();
        // Builds per-column arrays: "0" for F and N fields and "" for others, plus a flag set only
        // for N fields with zero decimals.
        return new PascalTableObject(
            fields.Select(field => field.Name).ToArray(), rows, query, null, true,
            fields.Select(field => field.Type is 'F' or 'N' ? "0" : "").ToArray(),
            fields.Select(field => field.Type == 'N' && field.Decimals == 0).ToArray());
    }

    private static Field[] ReadFields(byte[] descriptors, int recordLength)
    {
        if (descriptors[^1] != 0x0D)
            throw InvalidFile();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fields = new List<Field>();
        // Starts at 1 because byte 0 of each record is the deletion flag.
        var position = 1;
        for (var offset = 0; offset < descriptors.Length - 1; offset += DescriptorLength)
        {
            var descriptor = descriptors.AsSpan(offset, DescriptorLength);
            // Field names come from the first 11 descriptor bytes, padded with NULs or spaces.
            // They must be valid identifiers and unique regardless of case.
            var name = Encoding.ASCII.GetString(descriptor[..11]).TrimEnd('\0', ' ');
            var type = (char)descriptor[11];
            var length = descriptor[16];
            var decimals = descriptor[17];
            if (!FormCatalog.ValidIdentifier(name) || !names.Add(name) || length == 0
                || decimals >= length || type == 'D' && length != 8 || type == 'L' && length != 1)
                throw InvalidFile();
            // Structural checks run first, so a malformed descriptor reports source_dbf_file even
            // when its type is also unsupported.
            if (type is not ('C' or 'D' or 'F' or 'L' or 'N'))
                throw Error("source_dbf_field",
                    "DBF zawiera nieobsługiwany typ pola. Obsługiwane są tekst, liczba, data i wartość logiczna.");
            fields.Add(new Field(name, type, position, length, decimals));
            position += length;
        }
        // The field lengths plus the flag byte must add up exactly to the header's record length.
        // Any gap or overlap rejects the file.
        return position == recordLength ? fields.ToArray() : throw InvalidFile();
    }

    private static string ReadValue(Field field, byte[] record, Encoding encoding)
    {
        var value = record.AsSpan(field.Offset, field.Length);
        // Only character fields use the resolved code page. All other field types are decoded as
        // ASCII and trimmed on both sides.
        if (field.Type == 'C')
            return encoding.GetString(value).TrimEnd(' ');
        var text = Encoding.ASCII.GetString(value).Trim();
        if (text.Length == 0)
            return "";
        // Numbers are normalized through decimal in the invariant culture, so "   -3.50" becomes
        // "-3.50". Text that fails to parse falls through to the final InvalidFile.
        if (field.Type is 'F' or 'N'
            && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return number.ToString(CultureInfo.InvariantCulture);
        // An all-zero date is treated as empty. Otherwise yyyyMMdd is rewritten as yyyy-MM-dd, and
        // an invalid date falls through to InvalidFile.
        if (field.Type == 'D')
        {
            if (text == "00000000")
                return "";
            if (DateOnly.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date))
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        if (field.Type == 'L')
            return text.ToUpperInvariant() switch { "T" or "Y" => "True", "F" or "N" => "False", "?" => "", _ => throw InvalidFile() };
        throw InvalidFile();
    }

    /// <summary>
    /// An explicitly configured code page takes precedence over header byte 29. An unmapped marker
    /// gives 0, which the allow-list below rejects.
    /// </summary>
    private static Encoding ResolveEncoding(int? codePage, int marker)
    {
        var value = codePage ?? marker switch
        {
            0x00 => 20127,
            0x01 => 437,
            0x02 => 850,
            0x03 or 0x57 => 1252,
            0x64 => 852,
            0xC8 => 1250,
            _ => 0
        };
        if (value is not (437 or 850 or 852 or 1250 or 1252 or 20127))
            throw Error("source_dbf_encoding",
                "Nieznane kodowanie DBF. Ustaw zatwierdzone CodePage w profilu katalogu.");
        // Registering the code-pages provider is needed on .NET for the legacy code pages.
        // Exception fallbacks make bad bytes throw instead of becoming replacement characters.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(value, EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback);
    }

    [GeneratedRegex(@"\ASELECT\s+\*\s+FROM\s+([a-z_][a-z_0-9]{0,63})\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SelectTable();

    private sealed record Field(string Name, char Type, int Offset, int Length, int Decimals);
    private void RequireOpen()
    {
        if (_closed)
            throw Error("source_extdb_closed", "Połączenie DBF jest zamknięte.");
    }
    private static RalroRen.Web.Database.ApiException InvalidFile() =>
        Error(InvalidFileCode,
            "Nie można odczytać lokalnego DBF lub plik ma niespójną strukturę.");
    private static RalroRen.Web.Database.ApiException ReadOnly() =>
        Error("source_extdb_read_only",
            "Adapter DBF udostępnia wyłącznie odczyt zatwierdzonych plików.");
    private static RalroRen.Web.Database.ApiException Error(string code, string message) =>
        new(422, code, message) { IsValidation = true };

    /// <summary>
    /// No file handle is held between calls, because each GetTable opens and disposes its own
    /// stream, so disposal only flips the flag.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _closed = true;
        return ValueTask.CompletedTask;
    }
}
