/*
 * Translates a fixed subset of MySQL-style DDL into SQL Server T-SQL and refuses anything outside
 * it with a 422 ApiException. Compile handles CREATE TABLE, ALTER TABLE ADD COLUMN and CREATE
 * INDEX, and returns null for any other text. ChangeCommand turns view changes on ODBC connections
 * into CREATE or ALTER VIEW commands and leaves other changes' SQL as given. Every name and
 * definition must match an anchored regex, and results with several statements are wrapped in
 * Atomic.
 */
using RalroRen.Web.Diagnostics;
using System.Data.Common;
using System.Data.Odbc;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Database.Providers;

internal static class SqlServerSchemaDdl
{
    /// <summary>
    /// Each pattern must match the whole input. The one-second timeout turns runaway backtracking
    /// into a RegexMatchTimeoutException.
    /// </summary>
    private static Regex Pattern(string body) => new(@"\A" + body + @"\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline,
        TimeSpan.FromSeconds(1));
    private const string Name = @"(?:`[A-Za-z0-9_]{1,64}`|[A-Za-z_][A-Za-z0-9_]{0,63})";
    /// <summary>
    /// The ENGINE and CHARSET tail must appear exactly in this form. Singleline lets the greedy
    /// body span lines up to the last closing parenthesis before that tail.
    /// </summary>
    private static readonly Regex Create = Pattern($@"CREATE TABLE (?<name>{Name})\s*\((?<body>.+)\) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4(?: COLLATE=utf8mb4_(?:unicode_ci|bin))?(?: ROW_FORMAT=DYNAMIC)?");
    private static readonly Regex Add = Pattern($@"ALTER TABLE (?<name>{Name}) ADD COLUMN (?<body>.+)");
    private static readonly Regex Index = Pattern($@"CREATE INDEX (?<idx>{Name}) ON (?<name>{Name}) \((?<cols>.+)\)");
    private static readonly Regex Key = Pattern($@"KEY (?<idx>{Name})\s*\((?<cols>.+)\)");
    private static readonly Regex Primary = Pattern(@"PRIMARY KEY\s*\((?<cols>.+)\)");
    private static readonly Regex Identifier = Pattern(Name);
    /// <summary>
    /// Clauses are accepted only in this order: type and size, ascii charset, nullability,
    /// AUTO_INCREMENT, PRIMARY KEY, DEFAULT. The default may be a number, a quoted string with ''
    /// escapes and no backslashes, or CURRENT_TIMESTAMP.
    /// </summary>
    private static readonly Regex Field = Pattern($@"(?<name>{Name})\s+(?<type>[a-z]+)(?:\((?<size>[0-9]+(?:,[0-9]+)?)\))?(?<ascii> CHARACTER SET ascii COLLATE ascii_bin)?(?: (?<null>NOT NULL|NULL))?(?<identity> AUTO_INCREMENT)?(?<pk> PRIMARY KEY)?(?: DEFAULT (?<value>[-+]?[0-9]+(?:\.[0-9]+)?|'(?:[^'\\]|'')*'|CURRENT_TIMESTAMP))?");

    private static string Quote(string name) => "[" + name.Trim('`') + "]";
    private static ApiException Unsupported() => new(422, "mssql_schema_unsupported",
        "Ta definicja pola lub indeksu wymaga osobnej migracji SQL Server. Nie wykonano polecenia DDL.", null);
    internal static DbCommand ChangeCommand(DbConnection connection, Schema.SchemaChange change)
    {
        if (connection is not OdbcConnection
            || change.Kind is not ("create_view" or "replace_view"))
            return DatabaseSession.Command(connection, null, change.Sql);
        if (!Identifier.IsMatch(change.Table)) throw Unsupported();
        string prefix = (change.Sql.StartsWith("CREATE OR REPLACE VIEW ", StringComparison.Ordinal)
            ? "CREATE OR REPLACE VIEW " : "CREATE VIEW ") + "`" + change.Table + "` AS ";
        // The view text must begin with exactly this prefix, naming the same backquoted table;
        // otherwise the change is refused.
        if (!change.Sql.StartsWith(prefix, StringComparison.Ordinal)) throw Unsupported();
        var plan = SqlServerBusinessDialect.CompileView(change.Sql[prefix.Length..], connection.Database);
        // A compiled view that still needs parameters cannot be stored as view DDL, so it is
        // refused.
        if (plan.Parameters.Count != 0) throw Unsupported();
        DbCommand command = connection.CreateCommand();
        // ALTER is chosen by the change kind, not by the OR REPLACE wording, so replace_view
        // expects the view to exist already.
        command.CommandText = $"{(change.Kind == "replace_view" ? "ALTER" : "CREATE")} VIEW dbo.{Quote(change.Table)} AS {plan.Sql}";
        return command;
    }

    internal static string? Compile(string sql)
    {
        Match match = Create.Match(sql);
        if (match.Success)
        {
            string table = "dbo." + Quote(match.Groups["name"].Value); List<string> parts = [], keys = [];
            // Each item from the split body is sorted into one of three kinds. An inline KEY
            // becomes a separate CREATE INDEX run after the table, PRIMARY KEY becomes a table
            // constraint, and anything else becomes a column. A null split is refused.
            foreach (string raw in Schema.XmlAdditiveDdl.Split(match.Groups["body"].Value) ?? throw Unsupported())
            { Match primary = Key.Match(raw); if (primary.Success) keys.Add($"CREATE INDEX {Quote(primary.Groups["idx"].Value)} ON {table}{IndexColumns(primary, parts)}"); else { Match p2 = Primary.Match(raw); if (p2.Success) parts.Add("PRIMARY KEY" + Columns(p2)); else parts.Add(Column(raw)); } }
            string create = $"CREATE TABLE {table} ({string.Join(", ", parts)})";
            // The indexes need the table to exist first, so any KEY items are sent together with
            // the table inside Atomic.
            return keys.Count == 0 ? create : $"{Atomic(create + "; " + string.Join("; ", keys))}";
        }
        match = Add.Match(sql);
        if (match.Success) return $"ALTER TABLE dbo.{Quote(match.Groups["name"].Value)} ADD {Column(match.Groups["body"].Value)}";
        match = Index.Match(sql);
        if (match.Success) { var add = new List<string>(); string table = "dbo." + Quote(match.Groups["name"].Value); string create = $"CREATE INDEX {Quote(match.Groups["idx"].Value)} ON {table}{IndexColumns(match, add)}"; return add.Count == 0 ? create : Atomic($"ALTER TABLE {table} ADD {string.Join(", ", add)}; {create}"); }
        return null;
    }
    /// <summary>
    /// Opens and commits a transaction only when none is active; inside a caller's transaction the
    /// statements join it. On error, only a transaction opened here is rolled back before the error
    /// is rethrown.
    /// </summary>
    private static string Atomic(string statements) => "DECLARE @own bit=CASE WHEN @@TRANCOUNT=0 THEN 1 ELSE 0 END; BEGIN TRY IF @own=1 BEGIN TRANSACTION; " + statements + "; IF @own=1 COMMIT; END TRY BEGIN CATCH IF @own=1 AND XACT_STATE()<>0 ROLLBACK; THROW; END CATCH";
    private static string IndexColumns(Match key, List<string> fields)
    {
        string cols = key.Groups["cols"].Value;
        // Only a single column with a (191) prefix is rewritten. For example, KEY `ix_title`
        // (`title`(191)) adds a computed column [__g5p191_ix_title_title] holding
        // LEFT([title],191) as nvarchar(191), and the index is built on that column.
        if (!cols.EndsWith("(191)", StringComparison.Ordinal)) return Columns(key);
        string source = cols[..^5].Trim();
        if (!Identifier.IsMatch(source)) throw Unsupported();
        string generated = ("__g5p191_" + key.Groups["idx"].Value.Trim('`') + "_" + source.Trim('`'));
        // SQL Server identifiers are at most 128 characters, so a longer generated name is
        // refused.
        if (generated.Length > 128) throw Unsupported();
        string quoted = Quote(generated);
        fields.Add($"{quoted} AS (CONVERT(nvarchar(191),LEFT({Quote(source)},191)))");
        return $" ({quoted})";
    }
    private static string Columns(Match key)
    {
        var cols = key.Groups["cols"].Value.Split(',').Select(s => s.Trim()).ToArray();
        return cols.Length == 0 || cols.Any(s => !Identifier.IsMatch(s)) ? throw Unsupported() : " (" + string.Join(", ", cols.Select(Quote)) + ")";
    }
    private static string Column(string text)
    {
        Match match = Field.Match(text);
        // Only a definition that fails to parse is logged before it is refused; an unmapped type
        // below is refused without logging.
        if (!match.Success) { ErrorSqlCapture.Plan("MSSQL", text, "Nierozpoznana definicja kolumny."); throw Unsupported(); }
        string sizeText = match.Groups["size"].Value, type = match.Groups["type"].Value.ToUpperInvariant();
        // Each type and size pair maps to one SQL Server type or is refused. For example, TINYINT
        // becomes smallint, which holds MySQL's signed range, and DATETIME(6) becomes
        // datetime2(6). VARCHAR(255) becomes nvarchar(255), and DECIMAL(17,6) is the only decimal
        // accepted.
        string mapped = (type, sizeText) switch { ("INT" or "SMALLINT" or "BIGINT" or "DATE", "") => type, ("TINYINT", "") => "smallint", ("DOUBLE", "") => "float(53)",
            ("DATETIME" or "TIMESTAMP", "" or "6") => "datetime2(" + (sizeText == "" ? "0" : sizeText) + ")", ("TIME", "") => "time(0)", ("LONGTEXT" or "TEXT", "") => "nvarchar(max)", ("LONGBLOB" or "BLOB", "") => "varbinary(max)",
            ("DECIMAL", "17,6") => "decimal(17,6)", ("CHAR" or "VARCHAR", _) when int.TryParse(sizeText, out int s) && s is > 0 and <= 4000 => (type == "CHAR" ? "nchar" : "nvarchar") + $"({sizeText})", _ => throw Unsupported() };
        string sqlType = mapped + (match.Groups["ascii"].Success ? " COLLATE Latin1_General_100_BIN2" : "");
        // A missing NULL clause yields NULL explicitly, except on identity or primary-key columns,
        // which get NOT NULL, and string defaults get the N prefix so they stay Unicode literals.
        string def = match.Groups["value"].Value; return Quote(match.Groups["name"].Value) + " " + sqlType + (match.Groups["identity"].Success ? " IDENTITY(1,1)" : "") + (match.Groups["null"].Value.Equals("NOT NULL", StringComparison.OrdinalIgnoreCase) || (!match.Groups["null"].Success && (match.Groups["identity"].Success || match.Groups["pk"].Success)) ? " NOT NULL" : " NULL") + (match.Groups["pk"].Success ? " PRIMARY KEY" : "") + (def.Length == 0 ? "" : " DEFAULT " + (def.StartsWith('\'') ? "N" : "") + def);
    }
}
