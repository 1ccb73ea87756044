/*
 * Reads a migration export, either one XML file or a ZIP archive of XML parts, into a
 * MigrationDocument of tables, column descriptions, row counts and warnings, and hands each row to
 * an optional callback instead of storing it. ReadAsync checks for a "PK" signature, wraps each
 * XML entry in EntryStream to count bytes and CRC, and passes every part to ReadXmlAsync.
 * ReadXmlAsync checks the header and calls ReadTableAsync, which calls ResolveTable and
 * ReadRowAsync, which in turn calls ReadValueAsync. All parts share one MigrationDocument: later
 * parts must match the protocol, database and column lists already stored. Each reader method
 * leaves the XmlReader on the node after the element it consumed.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace RalroRen.Web.Database;

/// <summary>
/// For a cell built by ReadRowAsync, Text is null whenever the cell is NULL or holds Bytes, so a
/// non-null cell carries exactly one of Text and Bytes.
/// </summary>
internal sealed record MigrationCell(string? Text, byte[]? Bytes, bool IsNull);

/// <summary>
/// Key joins schema and name with a NUL character, which Name rejects in both parts, so two
/// different pairs can never produce the same key.
/// </summary>
internal sealed class MigrationTable
{
    public MigrationTable(string name, string schema, IReadOnlyList<MigrationColumn> columns)
    {
        Name = name; Schema = schema; Key = schema + "\0" + name; Columns = columns;
    }
    public string Name { get; }
    public string Schema { get; }
    public string Key { get; }
    public IReadOnlyList<MigrationColumn> Columns { get; }
    /// <summary>
    /// Incremented once per row across every part that contains this table.
    /// </summary>
    public long Rows { get; set; }
    /// <summary>
    /// Overwritten by each part that contains the table, so the last part read wins.
    /// </summary>
    public bool WithoutRowId { get; set; }
}

/// <summary>
/// Database and Protocol stay empty until a part sets them; later parts are checked against the
/// stored values.
/// </summary>
internal sealed class MigrationDocument
{
    public string Database { get; set; } = "";
    public string Protocol { get; set; } = "";
    /// <summary>
    /// Keyed by MigrationTable.Key and compared ordinally, so names differing only in case are
    /// separate tables.
    /// </summary>
    public Dictionary<string, MigrationTable> Tables { get; } = new(StringComparer.Ordinal);
    public List<string> Warnings { get; } = new();
}

internal static class MigrationPackage
{
    /// <summary>
    /// 1 GiB caps the summed declared ZIP entry sizes and each entry's actual byte count; it also
    /// serves as the XmlReader's character limit.
    /// </summary>
    internal const long MaximumExpandedBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// 64 Mi characters per single field value, enforced in ReadValueAsync.
    /// </summary>
    private const int MaximumCellCharacters = 64 * 1024 * 1024;

    /// <summary>
    /// Every format error becomes an ApiException with status 422 and code migration_invalid.
    /// </summary>
    internal static ApiException Invalid(string message) =>
        new(422, "migration_invalid", message);

    /// <summary>
    /// Accepts 1 to 128 characters with no control characters and returns the name unchanged; a
    /// missing attribute passes null here and fails the IsNullOrEmpty test.
    /// </summary>
    internal static string Name(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 128 || name.Any(char.IsControl))
            throw Invalid("Nieprawidłowa nazwa tabeli lub pola w migracji.");
        return name;
    }

    /// <summary>
    /// Distinct keeps the first occurrence of each message in its original order.
    /// </summary>
    private static List<string> DistinctWarnings(List<string> warnings) =>
        warnings.Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Reads a migration: one XML file, or a ZIP archive (optionally with a password) whose XML
    /// entries are the parts of one migration, read in archive order. onRow sees every row.
    /// </summary>
    internal static async Task<MigrationDocument> ReadAsync(string file, string? password, CancellationToken ct,
        Func<MigrationTable, IReadOnlyList<MigrationCell>, CancellationToken, Task>? onRow = null)
    {
        var document = new MigrationDocument();
        await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        var signature = new byte[2];
        // ReadAtLeastAsync does not throw at end of stream here, so a file shorter than two bytes
        // is treated as XML.
        var zipped = await stream.ReadAtLeastAsync(signature, 2, false, ct) == 2 && signature[0] == 'P' && signature[1] == 'K';
        // Rewinds so that either reader sees the file from its first byte.
        stream.Position = 0;
        if (!zipped) await ReadXmlAsync(stream, document, ct, onRow);
        else
        {
            try
            {
                // The archive is opened with leaveOpen, so the FileStream is still closed by its
                // own await using; a null password means an unencrypted archive.
                using var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(stream, true) { Password = password };
                long expanded = 0, parts = 0;
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in zip)
                {
                    // Directories and entries not ending in .xml are skipped; they count toward
                    // neither the size total nor the part count.
                    if (!entry.IsFile || !entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                    // The declared sizes of all parts together stay within the 1 GiB cap.
                    if (entry.Size < 0 || (expanded += entry.Size) > MaximumExpandedBytes)
                        throw Invalid("Archiwum migracji przekracza dopuszczalny rozmiar.");
                    // EntryStream stops reading as soon as the inflated data outgrows the declared
                    // size, rather than trusting the header.
                    await using var part = new EntryStream(zip.GetInputStream(entry), entry.Size);
                    // The XML reader may finish before the entry's last byte, for example when
                    // trailing whitespace follows the root.
                    await ReadXmlAsync(part, document, ct, onRow);
                    // The rest of the entry is read too, so the size and checksum cover all of it.
                    await part.CopyToAsync(Stream.Null, ct);
                    // && binds tighter than ||, so the CRC is compared only when the entry records
                    // one, while the byte count is always compared.
                    if (part.Bytes != entry.Size || entry.HasCrc && part.Crc != entry.Crc)
                        throw Invalid("Część archiwum migracji jest uszkodzona.");
                    parts++;
                }
                // An archive with no XML entries at all is rejected rather than producing an empty
                // document.
                if (parts == 0) throw Invalid("Archiwum nie zawiera części migracji XML.");
            }
            catch (ICSharpCode.SharpZipLib.SharpZipBaseException)
            {
                // Library errors such as a wrong password or a corrupt archive are reported as one
                // 422 message.
                throw Invalid("Nie można odczytać archiwum migracji. Sprawdź hasło i plik.");
            }
        }
        // Legacy parts each add the same warnings, so with ten legacy parts each message is kept
        // only once.
        var warnings = DistinctWarnings(document.Warnings);
        document.Warnings.Clear();
        document.Warnings.AddRange(warnings);
        return document;
    }

    /// <summary>
    /// Read-only forward wrapper that counts bytes and updates a CRC-32 over exactly the bytes
    /// returned; Position reports the count, and seeking or writing is refused.
    /// </summary>
    private sealed class EntryStream(Stream inner, long size) : Stream
    {
        public long Bytes { get; private set; }
        /// <summary>
        /// CRC of the bytes read so far, compared with the entry's stored CRC after the entry is
        /// drained.
        /// </summary>
        public long Crc => _crc.Value;
        private readonly ICSharpCode.SharpZipLib.Checksum.Crc32 _crc = new();
        /// <summary>
        /// Called after every read, including the final zero-byte read, which changes nothing; the
        /// limit check comes before the CRC update.
        /// </summary>
        private void Count(byte[] buffer, int offset, int count)
        {
            Bytes += count;
            if (Bytes > size || Bytes > MaximumExpandedBytes)
                throw Invalid("Część archiwum przekracza deklarowany rozmiar.");
            _crc.Update(new ArraySegment<byte>(buffer, offset, count));
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = inner.Read(buffer, offset, count); Count(buffer, offset, n); return n;
        }
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            int n = await inner.ReadAsync(buffer, offset, count, ct); Count(buffer, offset, n); return n;
        }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => size; public override long Position { get => Bytes; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }
    private static async Task ReadXmlAsync(Stream stream, MigrationDocument document,
        CancellationToken ct, Func<MigrationTable, IReadOnlyList<MigrationCell>, CancellationToken, Task>? onRow)
    {
        // DTDs are prohibited and there is no resolver, so no entity expansion or external fetch
        // can occur; comments and processing instructions are skipped.
        using var xml = XmlReader.Create(stream, new XmlReaderSettings
        {
            Async = true,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumExpandedBytes,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        });
        // Skips the declaration and whitespace so the reader sits on the root element.
        await xml.MoveToContentAsync();
        // The root must be a non-namespaced export element with version exactly "3".
        if (xml.Name != "export" || xml.GetAttribute("version") != "3" || xml.NamespaceURI.Length > 0)
            throw Invalid("Oczekiwano migracji export version=3.");
        string protocol = xml.GetAttribute("protocol") ?? "";
        // Aliases are normalised before the cross-part comparison, so a part saying MSSQL-ADO
        // matches one saying MSSQL.
        if (protocol.Equals("MSSQL-ADO", StringComparison.OrdinalIgnoreCase)) protocol = "MSSQL";
        if (protocol.Equals("sqlite-uni", StringComparison.OrdinalIgnoreCase)) protocol = "SQLite";
        // The check applies only after an earlier part stored a non-empty value; the protocol
        // comparison ignores case, but the database comparison does not.
        if (document.Protocol.Length > 0 && !protocol.Equals(document.Protocol, StringComparison.OrdinalIgnoreCase))
            throw Invalid("Części migracji pochodzą z różnych silników.");
        string database = xml.GetAttribute("database") ?? "";
        if (document.Database.Length > 0 && database != document.Database)
            throw Invalid("Części migracji pochodzą z różnych baz.");
        document.Protocol = protocol;
        document.Database = database;
        string? format = xml.GetAttribute("migration_format");
        // No migration_format attribute means the legacy format; "1" means modern; any other value
        // is rejected.
        bool modern = format == "1";
        if (format != null && format != "1")
            throw Invalid("Nieobsługiwana wersja formatu migracji. Użyj pliku wyeksportowanego w obsługiwanym formacie.");
        string? expectedTables = xml.GetAttribute("tables");
        int tableCount = 0;
        // Moves from the root start tag onto its first child.
        await xml.ReadAsync();
        while (!xml.EOF)
        {
            ct.ThrowIfCancellationRequested();
            // ReadTableAsync leaves the reader past the table's end tag, so this branch does not
            // advance again.
            if (xml.NodeType == XmlNodeType.Element)
            {
                if (xml.Depth != 1 || xml.Name != "table" || xml.NamespaceURI.Length > 0)
                    throw Invalid("Nieznany element poza tabelą migracji.");
                await ReadTableAsync(xml, document, modern, ct, onRow);
                tableCount++;
            }
            else if (xml.NodeType is XmlNodeType.Text or XmlNodeType.CDATA
                     && !string.IsNullOrWhiteSpace(xml.Value))
                throw Invalid("Nieprawidłowy tekst poza tabelą.");
            else await xml.ReadAsync();
        }
        // In the modern format, the tables attribute must equal the number of tables in this part;
        // legacy parts only get a warning.
        if (modern && (!int.TryParse(expectedTables, out int expectedTableCount) || expectedTableCount != tableCount))
            throw Invalid("Liczba tabel w XML nie zgadza się z nagłówkiem.");
        if (!modern && (!int.TryParse(expectedTables, out int legacyCount) || legacyCount != tableCount))
            document.Warnings.Add("Dawny licznik tabel części XML jest niezgodny; użyto faktycznej zawartości migracji.");
        // Added for every legacy part and reduced to one copy by ReadAsync.
        if (!modern) document.Warnings.Add("Dawny format nie rozróżniał wszystkich wartości NULL i pustych pól. Zachowano zapisane wartości; nie odgaduje się brakujących danych.");
    }
    private static async Task ReadTableAsync(XmlReader xml, MigrationDocument document, bool modern,
        CancellationToken ct, Func<MigrationTable, IReadOnlyList<MigrationCell>, CancellationToken, Task>? onRow)
    {
        // Missing name or schema attributes surface as null; Name rejects a null name, and a
        // missing schema becomes empty.
        string name = Name(xml.GetAttribute("name")!);
        string schema = xml.GetAttribute("schema") ?? "";
        bool withoutRowId = xml.GetAttribute("without_rowid") == "true";
        if (schema.Length > 0) Name(schema);
        string key = schema + "\0" + name;
        // Modern migrations may not repeat a table, even across parts; legacy parts may, and their
        // rows are merged into one table by ResolveTable.
        if (modern && document.Tables.ContainsKey(key)) throw Invalid("Powtórzona tabela w nowej migracji.");
        var columns = new List<MigrationColumn>();
        MigrationTable? parsedTable = null;
        var columnIndices = new Dictionary<string, int>(StringComparer.Ordinal);
        // described allows only one describe element; inDescribe and inRows track which child
        // element the reader is inside.
        bool described = false, inDescribe = false, inRows = false;
        long rows = 0; string? expectedRows = null;
        // An empty table element cannot hold a describe element, so it is rejected immediately.
        if (xml.IsEmptyElement) throw Invalid("Tabela nie zawiera opisu struktury.");
        await xml.ReadAsync();
        while (xml.NodeType != XmlNodeType.EndElement || xml.Depth != 1)
        {
            ct.ThrowIfCancellationRequested();
            if (xml.EOF) throw Invalid("Niekompletna tabela XML.");
            if (xml.NodeType == XmlNodeType.Element)
            {
                if (xml.NamespaceURI.Length > 0) throw Invalid("Nieobsługiwana przestrzeń nazw XML.");
                if (xml.Depth == 2 && xml.Name == "describe" && !described)
                {
                    inDescribe = true; described = true;
                    // An empty describe element sets described but adds no columns, so the check
                    // after the loop rejects the table.
                    if (xml.IsEmptyElement) inDescribe = false; // empty <describe/> carries no columns
                }
                else if (xml.Depth == 3 && xml.Name == "field" && inDescribe)
                {
                    // A field description carries its data only in attributes.
                    if (!xml.IsEmptyElement) throw Invalid("Opis pola nie może zawierać wartości.");
                    string columnName = Name(xml.GetAttribute("name")!);
                    string type = xml.GetAttribute("type") ?? "";
                    if (type.Length > 4096 || type.Any(char.IsControl)) throw Invalid("Nieprawidłowy typ pola.");
                    string? primaryAttribute = xml.GetAttribute("primary_order");
                    // NumberStyles.None allows only digits, with no sign or whitespace, so "+3"
                    // and " 3" fail; the accepted range is 0 to 512.
                    if (primaryAttribute != null && (!int.TryParse(primaryAttribute,
                        System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
                        out int primaryOrder) || primaryOrder is < 0 or > 512))
                        throw Invalid("Nieprawidłowy klucz pola.");
                    // Duplicate names are detected ignoring case, but columnIndices is ordinal, so
                    // row fields must match the declared spelling exactly.
                    if (columns.Count >= 512 || columns.Any(c =>
                        c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                        throw Invalid("Powtórzona nazwa pola albo zbyt wiele kolumn.");
                    columnIndices.Add(columnName, columns.Count);
                    // Primary order defaults to 0 when absent; auto_increment needs exactly
                    // "true", and a column is nullable unless the attribute is exactly "false".
                    columns.Add(new MigrationColumn(columnName, type,
                        int.TryParse(primaryAttribute, out int p) ? p : 0,
                        primaryAttribute != null, xml.GetAttribute("auto_increment") == "true",
                        xml.GetAttribute("nullable") != "false"));
                    // Added once per part for each generated column; duplicates are removed later.
                    if (xml.GetAttribute("generated") == "true")
                        document.Warnings.Add($"Pole {name}.{columnName}: odtworzono wartość kolumny obliczanej, bez wyrażenia obliczenia.");
                }
                else if (xml.Depth == 2 && xml.Name == "rows" && described && !inDescribe && !inRows)
                {
                    if (columns.Count == 0) throw Invalid("Tabela nie ma kolumn.");
                    // The table is resolved before the first row so onRow always receives the
                    // shared table object.
                    parsedTable = ResolveTable(document, name, schema, columns);
                    parsedTable.WithoutRowId = withoutRowId;
                    expectedRows = xml.GetAttribute("count");
                    // An empty rows element means zero rows; the count attribute is still checked
                    // after the loop.
                    inRows = !xml.IsEmptyElement;
                }
                else if (xml.Depth == 3 && xml.Name == "row" && inRows && parsedTable is not null)
                {
                    // ReadRowAsync leaves the reader past the row end tag, so continue skips the
                    // ReadAsync at the bottom of the loop.
                    var values = await ReadRowAsync(xml, columns, columnIndices, document.Protocol, !modern, ct);
                    parsedTable.Rows++; rows++;
                    // Each row is awaited in document order before the next row is parsed; rows
                    // are not kept in the document.
                    if (onRow != null) await onRow(parsedTable, values, ct);
                    continue;
                }
                else throw Invalid("Nieprawidłowa struktura tabeli XML.");
            }
            else if (xml.NodeType == XmlNodeType.EndElement && xml.Depth == 2)
            {
                if (xml.Name == "describe") inDescribe = false;
                if (xml.Name == "rows") inRows = false;
            }
            else if (xml.NodeType is XmlNodeType.Text or XmlNodeType.CDATA
                     && !string.IsNullOrWhiteSpace(xml.Value))
                throw Invalid("Nieprawidłowy tekst w tabeli.");
            await xml.ReadAsync();
        }
        if (!described || columns.Count == 0) throw Invalid("Tabela nie ma kompletnego opisu struktury.");
        // A table with a describe element but no rows element is still registered with zero rows.
        parsedTable ??= ResolveTable(document, name, schema, columns);
        parsedTable.WithoutRowId = withoutRowId;
        // Compares with the rows counted in this part only; for example, count="100" with 99 rows
        // throws in modern files and only warns in legacy ones.
        if (modern && (!long.TryParse(expectedRows, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out long countedRows) || countedRows != rows))
            throw Invalid("Liczba wierszy tabeli nie zgadza się z nagłówkiem.");
        if (!modern && (!long.TryParse(expectedRows, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out long legacyRows) || legacyRows != rows))
            document.Warnings.Add("Dawny licznik wierszy części XML jest niezgodny; użyto faktycznie odczytanych wierszy.");
        // Steps past the table end tag, which the loop condition stopped on.
        await xml.ReadAsync();
    }
    /// <summary>
    /// Returns the table already stored under the same key if its column list is element-by-element
    /// equal; otherwise creates a table, allowing at most 10000 tables.
    /// </summary>
    private static MigrationTable ResolveTable(MigrationDocument document, string name, string schema,
        List<MigrationColumn> columns)
    {
        string key = schema + "\0" + name;
        if (document.Tables.TryGetValue(key, out var existing))
        {
            if (!existing.Columns.SequenceEqual(columns)) throw Invalid("Części tej samej tabeli mają różne opisy kolumn.");
            return existing;
        }
        if (document.Tables.Count >= 10000) throw Invalid("Zbyt wiele tabel w migracji.");
        // Columns are copied into an array, so the stored table does not share the caller's list.
        var create = new MigrationTable(name, schema, columns.ToArray());
        document.Tables.Add(key, create);
        return create;
    }
    private static async Task<IReadOnlyList<MigrationCell>> ReadRowAsync(XmlReader xml,
        List<MigrationColumn> columns, IReadOnlyDictionary<string, int> columnIndices,
        string protocol, bool legacy, CancellationToken ct)
    {
        // Indexed by declared column position, so cells come out in describe order whatever order
        // the fields appear in.
        var values = new MigrationCell?[columns.Count];
        int assigned = 0;
        // Every table has at least one column, so an empty row can never be complete.
        if (xml.IsEmptyElement) throw Invalid("Wiersz nie zawiera pól.");
        await xml.ReadAsync();
        while (xml.NodeType != XmlNodeType.EndElement || xml.Depth != 3)
        {
            ct.ThrowIfCancellationRequested();
            if (xml.EOF) throw Invalid("Niekompletny wiersz.");
            if (xml.NodeType == XmlNodeType.Element)
            {
                if (xml.Depth != 4 || xml.Name != "field" || xml.NamespaceURI.Length > 0)
                    throw Invalid("Nieznany element wiersza.");
                string name = Name(xml.GetAttribute("name")!);
                if (!columnIndices.TryGetValue(name, out int index))
                    throw Invalid("Wiersz zawiera nieznaną kolumnę.");
                var column = columns[index];
                if (values[index] != null) throw Invalid("Kolumna powtarza się w wierszu.");
                string? encoding = xml.GetAttribute("encoding");
                // Only the exact value "true" marks NULL; a NULL field must also have empty
                // content.
                bool isNull = xml.GetAttribute("null") == "true";
                string value = await ReadValueAsync(xml, ct);
                string? text = value; byte[]? bytes = null;
                if (isNull && text.Length != 0) throw Invalid("NULL zawiera jednocześnie dane.");
                // The eight-character prefix is stripped before decoding; the decoded bytes become
                // text when encoding is base64-utf8, or when no encoding is given and the column
                // is not binary.
                if (!isNull && text.StartsWith("%base64%", StringComparison.Ordinal))
                {
                    bytes = Convert.FromBase64String(text[8..]);
                    if (encoding == "base64-utf8" || (encoding == null && !MigrationTypes.IsBinary(column.Type, protocol)))
                    {
                        // The strict UTF-8 decoder throws on invalid sequences instead of
                        // substituting replacement characters.
                        text = new UTF8Encoding(false, true).GetString(bytes);
                        bytes = null;
                    }
                }
                else if (!isNull && legacy && text.StartsWith("%binary%", StringComparison.Ordinal))
                {
                    bytes = Convert.FromHexString(text[8..]);
                    if (!MigrationTypes.IsBinary(column.Type, protocol))
                    {
                        text = new UTF8Encoding(false, true).GetString(bytes);
                        bytes = null;
                    }
                }
                else if (!isNull && encoding != null)
                    throw Invalid("Kodowane pole nie zawiera znacznika base64.");
                // Plain text in a binary column is stored as its UTF-8 bytes; for example, "abc"
                // in a BLOB becomes bytes 61 62 63, while "%base64%YWJj" in a text column becomes
                // the text "abc".
                if (!isNull && bytes == null && MigrationTypes.IsBinary(column.Type, protocol) && encoding != "base64-utf8")
                    bytes = Encoding.UTF8.GetBytes(text);
                // Checked after decoding, so a field with encoding="hex" and a "%base64%" value is
                // still rejected here.
                if (encoding is not (null or "base64" or "base64-utf8")) throw Invalid("Nieobsługiwane kodowanie pola.");
                values[index] = new MigrationCell(isNull || bytes != null ? null : text, bytes, isNull);
                assigned++;
            }
            else if (xml.NodeType is XmlNodeType.Text or XmlNodeType.CDATA
                     && !string.IsNullOrWhiteSpace(xml.Value))
                throw Invalid("Tekst poza polem wiersza.");
            else await xml.ReadAsync();
        }
        // Together with the duplicate check, this proves each column was assigned exactly once,
        // which justifies the null-forgiving return below.
        if (assigned != columns.Count) throw Invalid("Wiersz nie zawiera kompletu kolumn.");
        await xml.ReadAsync();
        return values!;
    }
    /// <summary>
    /// Concatenates all text, CDATA and whitespace inside a field in 8192-character chunks and
    /// rejects any child element; it leaves the reader after the field end tag.
    /// </summary>
    private static async Task<string> ReadValueAsync(XmlReader xml, CancellationToken ct)
    {
        // An empty field element yields "", which is also what a NULL field must contain.
        if (xml.IsEmptyElement) { await xml.ReadAsync(); return ""; }
        int depth = xml.Depth; var builder = new StringBuilder(); var buffer = new char[8192];
        await xml.ReadAsync();
        while (xml.NodeType != XmlNodeType.EndElement || xml.Depth != depth)
        {
            ct.ThrowIfCancellationRequested();
            if (xml.NodeType is not (XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace
                or XmlNodeType.SignificantWhitespace))
                throw Invalid("Nieprawidłowa zawartość pola.");
            int count;
            // ReadValueChunkAsync returns 0 once the current node's value is used up, and then the
            // outer loop moves to the next node.
            while ((count = await xml.ReadValueChunkAsync(buffer, 0, buffer.Length)) > 0)
            {
                // Checked before appending, so a value reaching 67108864 characters exactly is
                // allowed; one more character gives status 413.
                if (builder.Length + count > MaximumCellCharacters)
                    throw new ApiException(413, "migration_cell_limit", "Jedno pole migracji przekracza limit 64 Mi znaków.");
                builder.Append(buffer, 0, count);
            }
            await xml.ReadAsync();
        }
        await xml.ReadAsync();
        return builder.ToString();
    }
}
