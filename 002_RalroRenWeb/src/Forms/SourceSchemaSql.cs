/*
 * Recognizes a fixed set of MySQL schema statements issued by interpreted Pascal code and turns
 * them into structured results: varchar widen targets, column-type repair maps, rebuilt metadata
 * commands and timestamp-migration table names. Each recognizer first caps the SQL length. Several
 * also require the statement to come from a specific host call site (unit and routine) under a
 * logged-in module-lifecycle database host before any regex runs. Patterns are anchored and
 * case-insensitive, and a statement is accepted only when it both matches and hits an entry in the
 * static allow-lists, whose lookups ignore case either by lowercased keys or by an ignore-case
 * comparer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Forms;

internal static class SourceSchemaSql
{
    internal const string ConversionReview = "schema_column_conversion_review";
    internal const string ColumnAdd = "schema_column_add";
    /// <summary>
    /// Identifier pattern shared by the regexes: 1 to 64 ASCII letters, digits or underscores, so
    /// names with spaces, dots or other punctuation never match.
    /// </summary>
    private const string Name = "[A-Za-z0-9_]{1,64}";
    /// <summary>
    /// Every pattern is anchored with \A and \z, so the whole string must match; NonBacktracking
    /// keeps matching time linear in input length, and IgnoreCase lets keywords and names match in
    /// any letter case.
    /// </summary>
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;

    /// <summary>
    /// Maps a requested column type to a widen tag only when the (table, field) pair is listed for
    /// that type; e.g. ("DK_Raporty", "data_od", "DATETIME") yields "datetime", while the same pair
    /// with "text" yields null; dk_mailing.rawbody with longblob is the one pair tagged
    /// "mailing-body".
    /// </summary>
    internal static string? HistoricalColumnTarget(string table, string field, string target)
    {
        var key = (table.ToLowerInvariant(), field.ToLowerInvariant());
        return target.ToLowerInvariant() switch {
            "datetime" when DateWidenFields.Contains(key) => "datetime",
            "text" when TextWidenFields.Contains(key) => "text",
            "longtext" when LongTextWidenFields.Contains(key) => "longtext",
            "longblob" when key is ("dk_mailing", "rawbody") => "mailing-body",
            _ => null
        };
    }

    /// <summary>
    /// Matches only the exact lowercased type string, so "varchar(255)" hits for dk_permopt.nw_o
    /// but "varchar (255)" or any other width returns null.
    /// </summary>
    internal static SourceHistoricalVarcharWiden.Target? HistoricalVarcharTarget(string table, string field, string target) =>
        (table.ToLowerInvariant(), field.ToLowerInvariant(), target.ToLowerInvariant()) switch {
            ("dk_permopt", "nw_o", "varchar(255)") => SourceHistoricalVarcharWiden.PermissionOption,
            ("dk_updates", "tabela", "varchar(200)") => SourceHistoricalVarcharWiden.UpdateTable,
            _ => null
        };

    /// <summary>
    /// Recognizes varchar-widening ALTER statements sent while fopendatabase in unit databases1
    /// runs; checks go password, producer, PLU, then generic MODIFY, and the first match wins.
    /// </summary>
    internal static SourceHistoricalVarcharWiden.Target? HistoricalVarcharTarget(PascalExecutionContext context, string sql)
    {
        // Statements over 128 characters are rejected before any regex runs.
        if (sql.Length > 128 || !IsDatabaseOpen(context)) return null;
        if (PasswordType.IsMatch(sql)) return SourceHistoricalVarcharWiden.Password;
        if (HistoricalProducer.IsMatch(sql)) return SourceHistoricalVarcharWiden.Producer;
        var plu = HistoricalPlu.Match(sql);
        // The regex admits only the four tables keyed in PluTargets, and that dictionary ignores
        // case, so the indexer always finds the matched name.
        if (plu.Success) return PluTargets[plu.Groups["table"].Value];
        var modify = HistoricalModify.Match(sql);
        // A MODIFY carrying the Polish collation suffix gets no varchar target here; otherwise the
        // lowercased (table, field, type) must be in LateVarcharTargets, e.g. "ALTER TABLE
        // dk_magazyn MODIFY COLUMN plu VARCHAR(8);" gives the 8-wide PLU target.
        return modify is { Success: true } && !modify.Groups["polish"].Success && LateVarcharTargets.TryGetValue(ModifyKey(modify), out var target) ? target : null;
    }

    /// <summary>
    /// Produces a single-column repair from a MODIFY issued during fopendatabase, or else a
    /// multi-column repair when called from naprawStrukture2 in unit functions_napraw; the result
    /// maps column name to a lowercase type tag and ignores case.
    /// </summary>
    internal static bool TryHistoricalColumnRepair(PascalExecutionContext context, string sql, out string table, out IReadOnlyDictionary<string, string> columns)
    {
        table = "";
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        columns = values;
        if (sql.Length <= 192 && IsDatabaseOpen(context) && HistoricalModify.Match(sql) is { Success: true } modify)
        {
            var key = ModifyKey(modify);
            // With the Polish collation suffix only imie or nazwisko of dk_firmy as text qualify,
            // tagged "polish-text"; without it the key must be in LateColumnTargets and its type
            // becomes the tag, e.g. "ALTER TABLE dk_oferty MODIFY uwagi LONGTEXT" gives {uwagi:
            // longtext}.
            var type = modify.Groups["polish"].Success
                ? key is ("dk_firmy", "imie" or "nazwisko", "text") ? "polish-text" : null
                : LateColumnTargets.Contains(key) ? key.Item3 : null;
            // A MODIFY that matches but has no listed target returns false here without trying the
            // menu path.
            if (type is null) return false;
            table = key.Item1;
            values.Add(key.Item2, type);
            return true;
        }

        // Reached when the statement exceeds 192 characters, the call site is not fopendatabase,
        // or the MODIFY regex fails; this path checks the call site but not the login identity or
        // host type.
        return sql.Length <= 16384 &&
            context.ActiveHostCallSite is { } site &&
            site.UnitName.Equals("functions_napraw", StringComparison.OrdinalIgnoreCase) &&
            site.Routine.Equals("naprawStrukture2", StringComparison.OrdinalIgnoreCase) &&
            TryMenuColumnRepair(sql, out table, out columns);
    }

    /// <summary>
    /// Parses ALTER TABLE dk_... followed by comma-separated CHANGE clauses that each keep the
    /// column name and set TEXT or int(1); e.g. "ALTER TABLE dk_a CHANGE x x TEXT, CHANGE y y
    /// int(1)" yields {x: text, y: int(1)}, with the table kept in its original case.
    /// </summary>
    internal static bool TryMenuColumnRepair(string sql, out string table, out IReadOnlyDictionary<string, string> columns)
    {
        table = "";
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        columns = values;
        if (sql.Length > 16384 || HistoricalRepair.Match(sql) is not { Success: true } header) return false;
        // table is set before the clauses are validated, so on a false return it may still hold
        // the header's name; only the return value signals success.
        table = header.Groups["table"].Value;
        foreach (var part in header.Groups["changes"].Value.Split(','))
        {
            if (HistoricalChange.Match(part) is not { Success: true } change) return false;
            var column = change.Groups["column"].Value;
            // A clause that renames the column, or repeats a column already seen (ignoring case),
            // rejects the whole statement.
            if (!column.Equals(change.Groups["repeat"].Value, StringComparison.OrdinalIgnoreCase) ||
                !values.TryAdd(column, change.Groups["type"].Value.ToLowerInvariant()))
                return false;
        }

        return values.Count is > 0 and <= 128;
    }

    /// <summary>
    /// Accepts DESCRIBE t or SHOW INDEX|COLUMNS FROM t, with t bare or backtick-quoted, and
    /// rebuilds the command around PascalDatabaseHost.Identifier(t) instead of reusing the caller's
    /// table text.
    /// </summary>
    internal static bool TryMetadata(string sql, out string table, out string command)
    {
        table = command = "";
        if (sql.Length > 512 || Metadata.Match(sql) is not { Success: true } match) return false;
        var kind = match.Groups["kind"].Value.ToUpperInvariant();
        var filter = match.Groups["filter"].Value;
        // A WHERE filter survives only in whitelisted shapes: SHOW INDEX with one Column_name
        // equality, or SHOW COLUMNS with the aifc% field filter or the varchar/int/tinyint type
        // filter; DESCRIBE with any filter falls to the default arm and is rejected.
        if (filter.Length != 0 && (kind switch { "INDEX" => !IndexColumn.IsMatch(filter), "COLUMNS" => !ColumnFilter.IsMatch(filter), _ => true }))
            return false;
        table = match.Groups["table"].Value.Trim('`');
        // The filter is appended verbatim with its leading whitespace; e.g. "show index from
        // `dk_x` where Column_name='id'" gives table dk_x and command "SHOW INDEX FROM " +
        // Identifier("dk_x") + " where Column_name='id'".
        command = (kind.Length == 0 ? "DESCRIBE " : "SHOW " + kind + " FROM ") + PascalDatabaseHost.Identifier(table) + filter;
        return true;
    }

    /// <summary>
    /// Returns the lowercased table name when MigrujAddTime2DateTime in databases1 asks for the
    /// add_time data type of dk_oprogr or dk_rej_urzadzen, otherwise null.
    /// </summary>
    internal static string? TimestampMetadataTable(PascalExecutionContext context, string sql) => sql.Length <= 192 &&
        IsDatabaseRoutine(context, "MigrujAddTime2DateTime") &&
        HistoricalTimestampMetadata.Match(sql) is { Success: true } match
            ? match.Groups["table"].Value.ToLowerInvariant()
            : null;

    internal static bool IsHistoricalTimestampCall(PascalExecutionContext context, string table) =>
        SourceHistoricalTimestampMigration.IsTarget(table) && IsDatabaseRoutine(context, "MigrujAddTime2DateTime");

    internal static bool IsHistoricalReportType(PascalExecutionContext context, string sql) =>
        sql.Length <= 128 && IsDatabaseOpen(context) && HistoricalReport.IsMatch(sql);

    /// <summary>
    /// Reads N from a type written exactly as varchar(N), N from 1 to 99999, no spaces; e.g.
    /// "varchar(150)" gives 150, while "varchar(0)" or any trailing text gives 0.
    /// </summary>
    internal static int VarcharLength(string actualType) =>
        VarcharWidth.Match(actualType) is { Success: true } match && int.TryParse(match.Groups["width"].Value, out var width)
            ? width
            : 0;

    /// <summary>
    /// Lowercases all three groups so the tuple matches the lowercase keys of LateVarcharTargets
    /// and LateColumnTargets, which use default tuple equality.
    /// </summary>
    private static (string Table, string Field, string Type) ModifyKey(Match match) =>
        (match.Groups["table"].Value.ToLowerInvariant(), match.Groups["field"].Value.ToLowerInvariant(), match.Groups["type"].Value.ToLowerInvariant());

    private static bool IsDatabaseOpen(PascalExecutionContext context) => IsDatabaseRoutine(context, "fopendatabase");

    /// <summary>
    /// Call-site gate for the context-aware recognizers: requires a login identity, a
    /// ModuleLifecycleDatabaseHost, and an active host call in unit databases1 whose routine name
    /// matches, ignoring case.
    /// </summary>
    private static bool IsDatabaseRoutine(PascalExecutionContext context, string routine) =>
        context.LoginIdentity is not null &&
        context.Host is ModuleLifecycleDatabaseHost &&
        context.ActiveHostCallSite is { } site &&
        site.UnitName.Equals("databases1", StringComparison.OrdinalIgnoreCase) &&
        site.Routine.Equals(routine, StringComparison.OrdinalIgnoreCase);

    private static readonly Regex Metadata = new(@"\A\s*(?:DESCRIBE|SHOW\s+(?<kind>INDEX|COLUMNS)\s+FROM)\s+(?<table>" + Name + @"|`" + Name + @"\x60)(?<filter>\s+WHERE\s+[^\r\n]+)?\s*\z", Options);
    private static readonly Regex IndexColumn = new(@"\A\s+WHERE\s+Column_name\s*=\s*'" + Name + @"'\s*\z", Options);
    private static readonly Regex ColumnFilter = new(@"\A\s+WHERE\s+(?:field\s+LIKE\s+'aifc%'|1\s*=\s*1\s+AND\s*\(\s*type\s+LIKE\s+'varchar%'(?:\s+OR\s+type\s+LIKE\s+'int%'\s+OR\s+type\s+LIKE\s+'tinyint%')?\s*\))\s*\z", Options);
    private static readonly Regex PasswordType = new(@"\A\s*ALTER\s+TABLE\s+(?<table>dk_users)\s+MODIFY\s+(?<field>haslo)\s+varchar\s*\(\s*32\s*\)\s*\z", Options);
    private static readonly Regex HistoricalPlu = new(@"\A\s*ALTER\s+TABLE\s+(?<table>dk_magazyn|dk_dod_mag|dk_inwentaryzacja_pr|dk_faktury_pr)\s+MODIFY\s+plu\s+varchar\s*\(\s*6\s*\)\s*\z", Options);
    private static readonly Regex HistoricalReport = new(@"\A\s*ALTER\s+TABLE\s+dk_raporty\s+MODIFY\s+danexml\s+longtext\s*\z", Options);
    /// <summary>
    /// Width-6 PLU targets for exactly the tables HistoricalPlu admits; this list and that regex's
    /// alternation must stay in step or the indexer in HistoricalVarcharTarget throws.
    /// </summary>
    private static readonly Dictionary<string, SourceHistoricalVarcharWiden.Target> PluTargets = new[] { "dk_magazyn", "dk_dod_mag", "dk_inwentaryzacja_pr", "dk_faktury_pr" }
        .ToDictionary(table => table, table => new SourceHistoricalVarcharWiden.Target(table, "plu", 6, "schema_historical_plu", true), StringComparer.OrdinalIgnoreCase);
    private static readonly Regex VarcharWidth = new(@"\Avarchar\((?<width>[1-9][0-9]{0,4})\)\z", Options);
    private static readonly Regex HistoricalProducer = new(@"\A\s*ALTER\s+TABLE\s+dk_inwentaryzacja_pr\s+MODIFY\s+producent\s+varchar\s*\(\s*150\s*\)\s*\z", Options);
    private static readonly Regex HistoricalRepair = new(@"\A\s*ALTER\s+TABLE\s+(?<table>dk_" + Name + @")\s+(?<changes>.+)\z", Options);
    private static readonly Regex HistoricalChange = new(@"\A\s*CHANGE\s+(?<column>" + Name + @")\s+(?<repeat>" + Name + @")\s+(?<type>TEXT|int\(1\))\s*\z", Options);
    /// <summary>
    /// Matches one MODIFY with optional COLUMN keyword and trailing semicolon; varchar width is
    /// limited to three digits, and the optional polish group captures the utf8mb3 Polish collation
    /// suffix.
    /// </summary>
    private static readonly Regex HistoricalModify = new(@"\A\s*ALTER\s+TABLE\s+(?<table>dk_" + Name + @")\s+MODIFY\s+(?:COLUMN\s+)?(?<field>" + Name + @")\s+(?<type>text|longtext|datetime|varchar\([0-9]{1,3}\))(?<polish>\s+CHARACTER\s+SET\s+utf8mb3\s+COLLATE\s+utf8mb3_polish_ci)?\s*;?\s*\z", Options);
    private static readonly Regex HistoricalTimestampMetadata = new(@"\A\s*SELECT\s+DATA_TYPE\s+FROM\s+INFORMATION_SCHEMA\.COLUMNS\s+WHERE\s+table_name\s*=\s*'(?<table>dk_oprogr|dk_rej_urzadzen)'\s+AND\s+COLUMN_NAME\s*=\s*'add_time'\s*\z", Options);
    private static readonly Dictionary<(string, string, string), SourceHistoricalVarcharWiden.Target> LateVarcharTargets = new()
    {
        [("dk_magazyn", "plu", "varchar(8)")] = new("dk_magazyn", "plu", 8, "schema_historical_plu", true),
        [("dk_zamowienia_pr", "symbol", "varchar(80)")] = new("dk_zamowienia_pr", "symbol", 80, "schema_historical_order_symbol", true),
        [("dk_ksiega_pir", "lp", "varchar(50)")] = new("dk_ksiega_pir", "lp", 50, "schema_historical_ledger_number", true)
    };
    private static readonly HashSet<(string, string, string)> LateColumnTargets = new()
    {
        ("dk_koment_na_dok", "komentarz", "longtext"),
        ("dk_oferty", "uwagi", "longtext"),
        ("dk_produkcja", "data_start", "datetime"),
        ("dk_produkcja", "data_end", "datetime"),
        ("dk_ewid_przebieg", "trasa", "text"),
        ("dk_dokumenty_pr", "kod_kreskowy", "text"),
        ("dk_bilingi", "opis", "text"),
        ("dk_rej_pojazdow", "kat_pojazdu", "text"),
        ("dk_faktury", "a_ulica", "text"),
        ("dk_faktury", "forma_platnosci", "text"),
        ("dk_faktury_tmp", "forma_platnosci", "text")
    };
    private static readonly HashSet<(string, string)> DateWidenFields = new()
    {
        ("dk_raporty", "data_od"),
        ("dk_raporty", "data_do"),
        ("dk_historia", "unique_date"),
        ("dk_ks_koresp", "data_operacji"),
        ("dk_rej_pism", "data_operacji"),
        ("dk_ewid_paliwa", "data"),
        ("dk_dokumenty", "data_dokumentu"),
        ("dk_kasa", "data_dokumentu"),
        ("dk_zamowienia", "data_dokumentu"),
        ("dk_oferty", "data_wystawienia"),
        ("dk_faktury", "data_dokumentu"),
        ("dk_faktury", "data_sprzedazy"),
        ("dk_faktury", "next_cykl"),
        ("dk_produkcja", "data_dokumentu")
    };
    private static readonly HashSet<(string, string)> TextWidenFields = new()
    {
        ("dk_planner", "gid"),
        ("dk_magazyn", "gtu"),
        ("dk_zlecenia_wa", "pojemnosc"),
        ("dk_zamowienia", "zawartosc_kurier"),
        ("dk_serwis", "nazwa"),
        ("dk_ks_koresp", "przekazano"),
        ("dk_variables", "wartosc"),
        ("dk_faktury_pr", "pkwiu"),
        ("dk_dokumenty_pr", "pkwiu"),
        ("dk_oferty_pr", "pkwiu"),
        ("dk_zamowienia_pr", "pkwiu"),
        ("dk_eksport_jpk_vat7", "wariant"),
        ("dk_zlecenia_wa", "nr_rej"),
        ("dk_mails", "od_nazwa"),
        ("dk_mails", "do_nazwa"),
        ("dk_attachments", "nazwa"),
        ("dk_attachments", "adres"),
        ("dk_firmy", "obroty_firmy"),
        ("dk_faktury_pr", "plu"),
        ("dk_users", "pin")
    };
    private static readonly HashSet<(string, string)> LongTextWidenFields = new()
    {
        ("dk_ks_koresp", "tresc"),
        ("dk_rejestr_umow", "tresc"),
        ("dk_aneksy", "tresc"),
        ("dk_oferty_pr", "komentarz")
    };
}
