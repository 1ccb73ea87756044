/*
 * Decides which VARCHAR columns of a new table to store as TEXT so the estimated InnoDB row fits.
 * Every column is sized twice: InlineBytes against a page budget and FullBytes against a
 * 65535-byte cap. Both rely on Varchar to parse lengths and Fixed for other types. ForCreate
 * returns the columns to use, or null after recording an error.
 */
namespace RalroRen.Web.Schema;

internal static class InnoDbRowStorage
{
    internal static IReadOnlyList<SchemaColumnDefinition>? ForCreate(SchemaTableDefinition table, SchemaSnapshot snapshot, List<SchemaIssue> issues)
    {
        if (!snapshot.MySqlOverflowStorage) return table.Columns;
        if (snapshot.InnoDbPageSize is not (4096 or 8192 or 16384 or 32768 or 65536))
        { issues.Add(new("error", "innodb_page_size", table.Name, null, "Nieobsługiwany rozmiar strony InnoDB; nie wygenerowano CREATE.")); return null; }
        var columns = table.Columns.ToArray();
        // A flat 128 bytes plus one byte per eight columns, rounded up: 10 columns give 128 + 2 =
        // 130.
        var overhead = 128L + (columns.Length + 7) / 8;
        // Half the page, capped at 32768, less 256: a 16384 page gives 7936, and 65536 gives the
        // same 16128 as 32768.
        var inlineBudget = Math.Min(snapshot.InnoDbPageSize, 32768) / 2 - 256;
        bool Fits() => overhead + columns.Sum(InlineBytes) <= inlineBudget && overhead + columns.Sum(FullBytes) <= 65535L;
        // Only VARCHAR columns with no key, index or default may convert; those saving the most
        // inline bytes go first, then the widest, then by name.
        foreach (var item in columns.Select((column, index) => (column, index))
            .Where(item => Varchar(item.column.SqlType) > 0 && !item.column.IsPrimaryKey && !item.column.CreateIndex && item.column.DefaultSql is null)
            .OrderByDescending(item => InlineBytes(item.column) - 42L)
            .ThenByDescending(item => FullBytes(item.column))
            .ThenBy(item => item.column.Name, StringComparer.Ordinal))
        {
            if (Fits()) break;
            // VARCHAR(50) is 202 inline and converts to save page space, while VARCHAR(100) is
            // already 42 inline and converts only while the full total is over 65535.
            if (InlineBytes(item.column) > 42L ||
                overhead + columns.Sum(FullBytes) > 65535L)
            {
                columns[item.index] = item.column with { SqlType = "TEXT", StorageCharacterLimit = Varchar(item.column.SqlType) };
            }
        }
        // When even converting every candidate does not fit, all conversions are dropped and the
        // original columns are kept with a warning.
        if (!Fits())
        {
            issues.Add(new("warning", "innodb_row_estimate", table.Name, null, "Szacunek szerokości wiersza jest wysoki. Zachowano oryginalne typy, indeksy i wartości domyślne; rzeczywisty limit sprawdzi serwer przy CREATE."));
            return table.Columns;
        }
        // A converted column keeps its limit only through a length CHECK, so without enforced
        // checks the table is refused.
        if (!snapshot.EnforcesCheckConstraints && columns.Any(column => column.SqlType == "TEXT" && column.StorageCharacterLimit.HasValue))
        { issues.Add(new("error", "innodb_check_required", table.Name, null, "Magazyn szerokiego wiersza wymaga serwera MySQL 8.0.16+ egzekwującego CHECK długości; nie osłabiono limitów pól.")); return null; }
        foreach (var column in columns.Where(column => column.SqlType == "TEXT" && column.StorageCharacterLimit.HasValue))
            issues.Add(new("info", "varchar_overflow_storage", table.Name, column.Name, $"Nowa tabela: VARCHAR({column.StorageCharacterLimit}) przechowywane jako TEXT z CHECK długości. Unicode i limit znaków zachowane."));
        return columns;
    }

    /// <summary>
    /// Length of a type written exactly as VARCHAR(n) with plain digits; anything else gives 0,
    /// which callers read as not a VARCHAR.
    /// </summary>
    private static int Varchar(string type)
    {
        const string prefix = "VARCHAR(";
        return type.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(type.AsSpan(prefix.Length, type.Length - prefix.Length - 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var length) ? length : 0;
    }

    private static int Fixed(string type) => type switch
    {
        "TINYINT" => 1,
        "SMALLINT" => 2,
        "INT" or "TIMESTAMP" => 4,
        "DATE" or "TIME" => 3,
        "DATETIME" or "BIGINT" or "DOUBLE" or "DECIMAL(17,6)" => 8,
        _ => 16
    };

    /// <summary>
    /// VARCHAR up to 63 characters counts 4 bytes per character plus 2, so VARCHAR(63) is 254;
    /// VARCHAR(64) and TEXT-like types count 42.
    /// </summary>
    internal static long InlineBytes(SchemaColumnDefinition column)
    {
        var length = Varchar(column.SqlType);
        if (length != 0) return length * 4 > 255 ? 42 : length * 4 + 2;
        return column.SqlType is "TEXT" or "LONGTEXT" or "LONGBLOB" ? 42 : Fixed(column.SqlType);
    }

    /// <summary>
    /// VARCHAR(n) counts 4n + 2 however long; TEXT-like types count 16 and unknown types 16.
    /// </summary>
    internal static long FullBytes(SchemaColumnDefinition column)
    {
        var length = Varchar(column.SqlType);
        if (length != 0) return length * 4L + 2L;
        return column.SqlType is "TEXT" or "LONGTEXT" or "LONGBLOB" ? 16 : Fixed(column.SqlType);
    }
}
