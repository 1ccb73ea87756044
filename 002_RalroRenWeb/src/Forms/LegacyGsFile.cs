namespace RalroRen.Web.Forms;

using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using RalroRen.Web.Database;

/// <summary>
/// Reads a binary .gs accounting archive of fixed-size records into rows keyed
/// by column name. The first and last record of each file are skipped; vouchers
/// with a non-zero status are left out.
/// </summary>
sealed partial record LegacyGsFile(
    string Name,
    string Table,
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows)
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static readonly Encoding WindowsPolish = CodePagesEncodingProvider.Instance.GetEncoding(1250);

    /// <summary>Upper bound on data records per archive.</summary>
    private const int MaximumRecords = 25000;

    /// <summary>Mazovia bytes of the Polish uppercase letters.</summary>
    private const string MazoviaBytes = "\u008d\u008e\u008f\u0090\u0091\u0092\u0093\u0094\u0095";

    /// <summary>Polish letters of the Mazovia code page.</summary>
    private const string MazoviaLetters = "ĆŁĘŃĄÓŚŹŻąćęłóńśźż";

    /// <summary>Reads one .gs archive into rows keyed by column name.</summary>
    internal static LegacyGsFile Read(string name, ReadOnlySpan<byte> bytes,
        CancellationToken ct = default)
    {
        if (name.Length is < 1 or > 50 || name.Any(c =>
            !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
        {
            throw Invalid("Podaj nazwę pliku GS bez ścieżki.");
        }
        name = name.ToLowerInvariant();
        var (table, length) = name switch
        {
            _ when name.StartsWith("bazkontr", StringComparison.Ordinal)
                => ("gs_kontrahenci", 318),
            _ when name.StartsWith("kontafk", StringComparison.Ordinal)
                => ("gs_konta", 59),
            _ when (name.StartsWith("dow", StringComparison.Ordinal)
                    || name.StartsWith("dz", StringComparison.Ordinal))
                && name.EndsWith(".dta", StringComparison.Ordinal)
                => ("gs_dowody", 81),
            _ when name.StartsWith("ro", StringComparison.Ordinal)
                => ("gs_rozr", 68),
            _ when name.StartsWith("tr", StringComparison.Ordinal)
                => ("gs_typ_roz", 68),
            _ => throw Invalid("Nieznany rodzaj pliku GS: " + name + ".")
        };
        if (bytes.Length % length != 0 || bytes.Length / length is < 2 or > MaximumRecords + 2)
        {
            throw Invalid($"Plik GS {name} ma niepoprawny rozmiar. " +
                $"Oczekiwano pełnych rekordów po {length} bajtów.");
        }
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        for (var index = 1; index < bytes.Length / length - 1; index++)
        {
            ct.ThrowIfCancellationRequested();
            var record = new Record(bytes.Slice(index * length, length));
            var row = new Dictionary<string, object?> { ["plik"] = name };
            try
            {
                switch (table)
                {
                    case "gs_konta":
                        ReadAccount(ref record, row);
                        break;
                    case "gs_kontrahenci":
                        ReadContact(ref record, row);
                        break;
                    case "gs_dowody":
                        if (!ReadVoucher(ref record, row, name))
                        {
                            continue;
                        }
                        break;
                    default:
                        ReadSettlement(ref record, row);
                        break;
                }
            }
            catch (FormatException)
            {
                throw Invalid($"Plik GS {name}, rekord {index + 1}: niepoprawna długość pola lub kwota.");
            }
            rows.Add(row);
        }
        return new(name, table, rows);
    }

    private static void ReadAccount(ref Record record, Dictionary<string, object?> row)
    {
        row["status"] = record.Integer();
        row["symbk"] = record.Text(12, legacyKey: false).PadRight(12, '0');
        row["nazwak"] = record.Text(24, legacyKey: false);
        row["dniz"] = record.Text(2, legacyKey: false);
        row["nip"] = TaxId(record.Text(13, legacyKey: false));
    }

    private static void ReadContact(ref Record record, Dictionary<string, object?> row)
    {
        row["status"] = record.Integer();
        row["kodk"] = record.Text(5, legacyKey: false);
        row["regon"] = record.Text(9, legacyKey: false);
        row["nazwa"] = record.Text(40, legacyKey: false);
        row["nazwacd"] = record.Text(40, legacyKey: false);
        row["nip"] = TaxId(record.Text(24, legacyKey: false));
        row["ulica"] = record.Text(25, legacyKey: false);
        row["kodad"] = record.Text(6, legacyKey: false);
        row["miasto"] = record.Text(16, legacyKey: false);
        row["telef"] = record.Text(20, legacyKey: false);
        row["tfax"] = record.Text(15, legacyKey: false);
        row["fax"] = record.Text(13, legacyKey: false);
        row["nrkonta"] = record.Text(22, legacyKey: false).PadRight(12, '0');
        row["bank"] = record.Text(40, legacyKey: false);
        row["kfkn"] = record.Text(12, legacyKey: false);
        row["kfkz"] = record.Text(12, legacyKey: false);
    }

    /// <summary>Reads one voucher row; returns false for records with a non-zero status.</summary>
    private static bool ReadVoucher(ref Record record, Dictionary<string, object?> row,
        string name)
    {
        var custstatus = record.Integer();
        if (custstatus != 0)
        {
            return false;
        }
        var datePosition = record.Text(9, legacyKey: false);
        row["miesiac"] = Integer(Part(name, 4, 2));
        row["dowod"] = Part(datePosition, 0, 6);
        row["pozycja"] = Integer(Part(datePosition, 6, 3));
        row["data"] = Date(record.Text(6, legacyKey: false));
        row["kontown"] = record.Text(12, legacyKey: false).Trim().PadRight(12, '0');
        row["kontoma"] = record.Text(12, legacyKey: false).Trim().PadRight(12, '0');
        var amount = record.Text(12, legacyKey: false).Trim().Replace(',', '.');
        row["kwota"] = amount.Length is 0 ? 0m : decimal.Parse(amount,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant);
        row["custstatus"] = custstatus;
        var text = record.Text(20, true);
        row["nrfak"] = Part(text, 0, 8);
        row["tresc"] = text;
        row["terminzap"] = Date(Part(text, 14, 6));
        return true;
    }

    /// <summary>Reads one settlement or settlement-type row.</summary>
    private static void ReadSettlement(ref Record record, Dictionary<string, object?> row)
    {
        row["konto"] = record.Text(12, legacyKey: false);
        row["nrdok"] = record.Text(6, legacyKey: false);
        row["poz"] = record.Text(3, legacyKey: false);
        row["kwotawn"] = record.Real48().ToString("G15", Invariant);
        row["kwotama"] = record.Real48().ToString("G15", Invariant);
        row["trescop"] = record.Text(20, legacyKey: false);
        row["datawys"] = record.Text(8, legacyKey: false);
        row["wsk"] = record.Word();
    }

    /// <summary>Strips dashes and padding and keeps at most ten characters.</summary>
    private static string TaxId(string text) =>
        Part(text.Replace("-", "", StringComparison.Ordinal).Trim(), 0, 10);

    /// <summary>Returns a substring clipped to the text's bounds.</summary>
    private static string Part(string text, int start, int length) =>
        start < text.Length ? text.Substring(start, Math.Min(length, text.Length - start)) : "";

    /// <summary>Parses an integer, or zero when the text is not numeric.</summary>
    private static int Integer(string text) =>
        int.TryParse(text, NumberStyles.Integer, Invariant, out var value) ? value : 0;

    /// <summary>Parses a yyMMdd date in the 2000s, or 1 January 1970 when invalid.</summary>
    private static DateTime Date(string text) => DateTime.TryParseExact("20" + text,
        "yyyyMMdd", Invariant, DateTimeStyles.None, out var value) ? value : new DateTime(1970, 1, 1);

    /// <summary>Creates a validation error for a malformed archive.</summary>
    private static ApiException Invalid(string message) => new(StatusCodes.Status422UnprocessableEntity,
        "gs_file_format", message) { IsValidation = true };

    /// <summary>Forward-only cursor over one fixed-size record.</summary>
    private ref partial struct Record
    {
        private ReadOnlySpan<byte> _remaining;
        public Record(ReadOnlySpan<byte> bytes) => _remaining = bytes;

        /// <summary>Reads a little-endian 32-bit integer.</summary>
        internal int Integer() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

        /// <summary>Reads a little-endian 16-bit word.</summary>
        internal ushort Word() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

        /// <summary>Reads a Turbo Pascal 48-bit real.</summary>
        internal double Real48()
        {
            var data = Take(6);
            if (data[0] == 0)
            {
                return 0;
            }
            var mantissa = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1)) |
                (ulong)(data[5] & 0x7F) << 32;
            var value = Math.ScaleB(1 + mantissa / 549755813888.0, data[0] - 129);
            return (data[5] & 0x80) is 0 ? value : -value;
        }

        /// <summary>
        /// Reads a Turbo Pascal string[length]: a length byte and then length bytes, of which the
        /// first length-byte count hold the text. A length byte above the field's size is a
        /// FormatException. Text is Windows-1250; in a legacy key the Mazovia bytes of the Polish
        /// uppercase letters are read as those letters.
        /// </summary>
        internal string Text(int length, bool legacyKey)
        {
            var used = Take(1)[0];
            var field = Take(length);
            if (used > length) throw new FormatException("GS string field longer than its size.");
            var text = field[..used];
            if (!legacyKey) return WindowsPolish.GetString(text);
            var builder = new StringBuilder(text.Length);
            foreach (var b in text)
            {
                var index = MazoviaBytes.IndexOf((char)b);
                builder.Append(index >= 0 ? MazoviaLetters[index] : WindowsPolish.GetString([b]));
            }
            return builder.ToString();
        }

        /// <summary>Returns the next bytes and advances the cursor.</summary>
        private ReadOnlySpan<byte> Take(int count)
        {
            var result = _remaining[..count];
            _remaining = _remaining[count..];
            return result;
        }
    }
}
