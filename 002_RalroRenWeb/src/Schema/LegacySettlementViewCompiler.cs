/*
 * Turns an XML module source into the SQL definition of a single settlement view, then plans how
 * to create or replace that view in the database. Load reads the file with size and link checks,
 * and Compile walks a fixed element tree. CompileBranch checks each branch's SQL text token by
 * token against the fixed Contracts table before building a SELECT. AddChanges checks those
 * definitions against Contracts again, looks at the existing tables and columns, and emits a
 * CREATE or CREATE OR REPLACE statement joining the active branches with UNION. Every structural
 * check throws InvalidOperationException through Require, and Load turns that into a reported
 * issue.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Modules;
namespace RalroRen.Web.Schema;
/// <summary>Compiles the legacy XML/MTL source of the read-only settlement view.</summary>
public static class LegacySettlementViewCompiler
{
    public const string ViewName = "view_rozlicz_fak";
    public const string SourceFile = "view_rozliczenia.xml";

    /// <summary>
    /// The expected SQL clauses for one union branch. Table is both the branch's iftableexists
    /// condition and the table whose presence turns the branch on. The three Join values are null
    /// together when the branch has no leftjoin. Columns lists, per table, every column the branch
    /// reads.
    /// </summary>
    private sealed record Contract(
        string Table,
        string Fields,
        string From,
        string Where,
        string GroupBy,
        string? JoinTable,
        string? JoinOn,
        string? JoinEquals,
        IReadOnlyDictionary<string, string[]> Columns);

    /// <summary>
    /// The order is significant: union branch 0 is checked against dk_kasa and branch 1 against
    /// dk_bilingi, both here and in AddChanges.
    /// </summary>
    private static readonly Contract[] Contracts =
    [
        new("dk_kasa",
            "id_faktury, cast(data_dokumentu as date) as data_dokumentu, case WHEN (ifnull(dk_kasa.id_typ,0)=0 OR dk_kasa.id_typ=2) THEN (sum(ifnull(wartosc,0))) else (sum(ifnull(wartosc,0))*(-1)) end as wartosc, max(ifnull(nrdok,'')) as nrdok, CASE WHEN id_typ=0 THEN 'kp' WHEN id_typ=1 THEN 'kw' WHEN id_typ=2 THEN 'bp' WHEN id_typ=3 THEN 'bw' END as typ_dok",
            "dk_kasa",
            "id_faktury>0 AND ifnull(dk_kasa.row_status,0)>=0",
            "id_faktury, id_typ, data_dokumentu",
            null,
            null,
            null,
            new Dictionary<string, string[]>
            {
                ["dk_kasa"] = ["id_faktury", "data_dokumentu", "id_typ", "wartosc", "nrdok", "row_status"]
            }),
        new("dk_bilingi",
            "dk_bilingi_pr.idr as id_faktury, cast(data_op as date) as data_dokumentu, sum(ifnull(dk_bilingi.kwota,0)) as wartosc, max(ifnull(dk_bilingi.transakcja_opis,'')) as nrdok, 'biling' as typ_dok",
            "dk_bilingi_pr",
            "dk_bilingi_pr.tabela='dk_faktury' AND dk_bilingi_pr.idr>0 AND ifnull(dk_bilingi.row_status,0)=0",
            "dk_bilingi_pr.idr, data_op",
            "dk_bilingi",
            "dk_bilingi.id",
            "dk_bilingi_pr.idb",
            new Dictionary<string, string[]>
            {
                ["dk_bilingi"] = ["id", "data_op", "kwota", "transakcja_opis", "row_status"],
                ["dk_bilingi_pr"] = ["idr", "idb", "tabela"]
            })
    ];

    public static IReadOnlyList<SchemaViewDefinition> Load(
        string moduleDirectory,
        List<SchemaIssue> issues,
        out byte[]? sourceBytes
    )
    {
        // Cleared first so callers still see null when an early check fails before the bytes are
        // read.
        sourceBytes = null;
        var path = Path.GetFullPath(Path.Combine(moduleDirectory, SourceFile));
        try
        {
            RequireDirectPath(path);
            // The companion .mtl path gets the same link check as the XML, even though only the
            // XML is read here.
            RequireDirectPath(Path.ChangeExtension(path, ".mtl"));
            if (!ModuleFiles.Exists(path))
            {
                throw new InvalidDataException(
                    "Brak źródłowego XML/MTL widoku rozliczeń."
                );
            }
            sourceBytes = ModuleXmlIncludes.Bytes(path);
            // Counted in bytes. The reader below separately limits the parsed document to the same
            // number of characters.
            if (sourceBytes.Length > 1000000)
            {
                throw new ModuleAssetLimitException(1000000);
            }
            using var raw = new MemoryStream(sourceBytes, writable: false);
            using var xml = XmlReader.Create(raw, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 1000000
            });
            return Compile(XDocument.Load(xml));
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException
                or XmlException or InvalidOperationException or InvalidDataException)
        {
            // Every failure, including a broken structure or SQL contract raised by Require as
            // InvalidOperationException, ends up as one error issue with an empty result rather
            // than an exception.
            issues.Add(new("error", "settlement_view_source", ViewName, null,
                "Nie można przygotować źródłowego widoku rozliczeń: " + exception.Message));
            return [];
        }
    }

    public static IReadOnlyList<SchemaViewDefinition> Compile(XDocument document)
    {
        // The root must be named exactly module with no namespace, because XName compares against
        // a namespace-less name.
        Require(document.Root?.Name == "module",
            "Wymagany jest źródłowy element module.");
        Attributes(document.Root!, "name", "caption", "version", "cid", "final");
        foreach (var viewGroup in document.Root!.Elements("views"))
        {
            Attributes(viewGroup, "name");
        }
        var root = document.Root;
        // Only view elements directly under a views element under the root are considered. Any
        // other view names there are ignored, but a duplicate of this name fails the check below.
        var views = root == null
            ? []
            : root.Elements("views").Elements("view").Where(view =>
                (string?)view.Attribute("name") == ViewName).ToArray();
        Require(views.Length == 1,
            "Wymagany jest dokładnie jeden view_rozlicz_fak w źródłowym XML.");
        var view = views[0];
        Attributes(view, "name");
        // The whole chain module/views/view/query/union must have exactly this shape, with no
        // sibling elements at any level.
        Require(view.Elements().Select(element => element.Name.LocalName).SequenceEqual(
        [
            "query"
        ]), "Nieobsługiwana struktura widoku.");
        var query = view.Element("query")!;
        Attributes(query, "name");
        Require(query.Elements().Select(element => element.Name.LocalName)
            .SequenceEqual(["union"]), "Widok wymaga źródłowego UNION.");
        var union = query.Element("union")!;
        Attributes(union, "name");
        var branches = union.Elements().ToArray();
        Require(branches.Length == 2 && branches.All(branch => branch.Name == "query"),
            "Wymagane są dwie źródłowe gałęzie rozliczeń.");
        return
        [
            new(ViewName,
                branches.Select((branch, index) => CompileBranch(branch, Contracts[index]))
                    .ToArray())
        ];
    }

    private static SchemaViewBranchDefinition CompileBranch(XElement branch, Contract contract)
    {
        Attributes(branch, "name", "iftableexists");
        Require((string?)branch.Attribute("iftableexists") == contract.Table,
            "Nieobsługiwany warunek gałęzi widoku.");
        // The child elements must appear in exactly this order. leftjoin is required when the
        // contract has a join and forbidden when it has none.
        var expectedElements = contract.JoinTable == null
            ? new[] { "fields", "from", "where", "groupby" }
            : new[] { "fields", "from", "leftjoin", "where", "groupby" };
        Require(branch.Elements().Select(element => element.Name.LocalName)
            .SequenceEqual(expectedElements),
            "Nieobsługiwane elementy zapytania rozliczeń.");
        foreach (var element in branch.Elements())
        {
            // No element may have children, so Value below is the plain clause text and not text
            // joined from nested nodes.
            Require(!element.Elements().Any(),
                "Wyrażenie SQL nie może zawierać zagnieżdżonych elementów.");
            if (element.Name == "leftjoin")
            {
                Attributes(element, "name", "table", "on", "equals");
            }
            else
            {
                Attributes(element, "name");
            }
        }
        var fields = branch.Element("fields")!.Value;
        var from = branch.Element("from")!.Value;
        var where = branch.Element("where")!.Value;
        var groupBy = branch.Element("groupby")!.Value;
        // The match is on tokens, so reformatting or letter case outside quoted literals is
        // accepted. For example, "ID_Faktury >0" matches "id_faktury>0", giving [id_faktury, >, 0]
        // on both sides.
        Require(
            Matches(fields, contract.Fields)
            && Matches(from, contract.From)
            && Matches(where, contract.Where)
            && Matches(groupBy, contract.GroupBy),
            "Wyrażenia SQL widoku odbiegają od obsługiwanego źródłowego kontraktu.");
        var legacyJoin = branch.Element("leftjoin");
        if (legacyJoin != null)
        {
            Require(
                (string?)legacyJoin.Attribute("table") == contract.JoinTable
                && (string?)legacyJoin.Attribute("on") == contract.JoinOn
                && (string?)legacyJoin.Attribute("equals") == contract.JoinEquals,
                "Nieobsługiwane powiązanie wyciągów bankowych.");
        }
        // The stored SQL keeps the source text with whitespace collapsed. The join clause is
        // rebuilt from the contract, which is the same as the attributes checked just above.
        var selectSql =
            "SELECT " + Compact(fields)
            + " FROM " + Compact(from)
            + (legacyJoin == null
                ? ""
                : $" LEFT JOIN {contract.JoinTable} ON {contract.JoinOn}={contract.JoinEquals}")
            + " WHERE " + Compact(where)
            + " GROUP BY " + Compact(groupBy);
        return new(contract.Table, selectSql);
    }

    public static void AddChanges(
        IReadOnlyList<SchemaViewDefinition> views,
        IReadOnlyDictionary<string, SchemaExistingTable> objects,
        List<SchemaChange> changes,
        List<SchemaIssue> issues,
        bool refreshExisting = false
    )
    {
        foreach (var view in views ?? [])
        {
            // Definitions are checked again against the contracts, so a view built elsewhere
            // cannot bring in other SQL. ExpectedSelect gives raw contract text, and the token
            // match ignores its spacing.
            if (view.Name != ViewName || view.Branches.Count != 2
                || view.Branches.Where((branch, index) =>
                    branch.ConditionTable != Contracts[index].Table
                    || !Matches(branch.SelectSql, ExpectedSelect(Contracts[index]))).Any())
            {
                issues.Add(new("error", "settlement_view_contract", view.Name, null,
                    "Definicja widoku wykracza poza zweryfikowany źródłowy kontrakt."));
                continue;
            }
            if (objects.TryGetValue(view.Name, out var existing))
            {
                // An existing non-view object is always an error. An existing view is left alone
                // with an info issue unless refreshExisting is set, and then it is replaced below.
                var isView = existing.Kind.Equals("VIEW", StringComparison.OrdinalIgnoreCase);
                if (!isView || !refreshExisting)
                {
                    issues.Add(new(
                        isView ? "info" : "error",
                        isView ? "settlement_view_existing" : "object_kind_conflict",
                        view.Name,
                        null,
                        isView
                            ? "Istniejący widok pozostawiono bez zmian; jego treść nie jest automatycznie uzgadniana."
                            : "Nazwa widoku jest zajęta przez tabelę lub inny obiekt."));
                    continue;
                }
            }
            var selectStatements = new List<string>();
            var blocked = false;
            foreach (var (branch, index) in view.Branches.Select(
                (branch, index) => (branch, index)))
            {
                // This is the runtime form of iftableexists: a branch whose condition table is
                // missing is left out quietly instead of failing.
                if (!objects.ContainsKey(branch.ConditionTable))
                {
                    continue;
                }
                foreach (var (tableName, requiredColumns) in Contracts[index].Columns)
                {
                    // A table that is missing entirely gives an empty set, so every column
                    // required from it is reported. For example, if dk_bilingi_pr is absent, then
                    // idr, idb and tabela each produce an issue.
                    var present = objects.TryGetValue(tableName, out var table)
                        ? table.Columns.Select(column => column.Name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase)
                        : new HashSet<string>();
                    foreach (var missingColumn in requiredColumns.Where(column => !present.Contains(column)))
                    {
                        issues.Add(new("error", "settlement_view_dependency",
                            tableName, missingColumn,
                            $"Aktywna źródłowa gałąź {branch.ConditionTable} wymaga pola {tableName}.{missingColumn}."));
                        // The loop goes on after a missing column, so one pass reports every
                        // missing column across all active branches before the view is skipped.
                        blocked = true;
                    }
                }
                selectStatements.Add(branch.SelectSql);
            }
            if (blocked)
            {
                continue;
            }
            // This happens when neither dk_kasa nor dk_bilingi_pr exists. If only dk_kasa exists,
            // the view is a single SELECT with no UNION.
            if (selectStatements.Count == 0)
            {
                issues.Add(new("error", "settlement_view_no_branch", view.Name, null,
                    "Żadna źródłowa gałąź rozliczeń nie ma tabel. Nie tworzono zastępczego pustego widoku."));
                continue;
            }
            // When control gets here with an existing object, that object is a view and
            // refreshExisting is true, so replacement is allowed.
            var replace = objects.ContainsKey(view.Name);
            changes.Add(new(replace ? "replace_view" : "create_view", view.Name, null,
                "CREATE " + (replace ? "OR REPLACE " : "")
                + $"VIEW `{ViewName}` AS " + string.Join(" UNION ", selectStatements)));
        }
    }

    /// <summary>
    /// Gives the contract's clauses in the same shape CompileBranch builds, so a compiled branch's
    /// SelectSql can be token-matched against it.
    /// </summary>
    private static string ExpectedSelect(Contract contract)
    {
        return "SELECT " + contract.Fields
            + " FROM " + contract.From
            + (contract.JoinTable == null
                ? ""
                : $" LEFT JOIN {contract.JoinTable} ON {contract.JoinOn}={contract.JoinEquals}")
            + " WHERE " + contract.Where
            + " GROUP BY " + contract.GroupBy;
    }

    private static string Compact(string value)
    {
        // Collapses runs of whitespace, including newlines, into single spaces. For example, "a,\n
        // b " becomes "a, b".
        return Regex.Replace(value.Trim(), @"\s+", " ");
    }

    private static bool Matches(string actual, string expected)
    {
        // An ordinal comparison of tokens that are already lowercased, which makes keywords and
        // identifiers case-insensitive while quoted literals keep their case.
        return Tokens(actual).SequenceEqual(Tokens(expected), StringComparer.Ordinal);
    }

    private static string[] Tokens(string sql)
    {
        var tokens = new List<string>();
        var position = 0;
        // The alternatives are tried in order: quoted literals (with '' as an escaped quote),
        // identifiers, integers, two-character comparison operators, then single punctuation.
        // "*(-1)" becomes [*, (, -, 1, )].
        foreach (Match match in Regex.Matches(sql,
            @"'(?:''|[^'])*'|[a-zA-Z_][a-zA-Z_0-9]*|\d+|>=|<=|<>|!=|[().,*=><+\-]",
            RegexOptions.CultureInvariant))
        {
            // Any non-whitespace gap between matches means a character the pattern does not cover,
            // such as ';' or a backtick, and that throws instead of being skipped.
            Require(sql[position..match.Index].All(char.IsWhiteSpace),
                "Nieobsługiwany token źródłowego SQL.");
            tokens.Add(match.Value.StartsWith('\'') ? match.Value : match.Value.ToLowerInvariant());
            position = match.Index + match.Length;
        }
        // The same check is applied after the last match, so text left over at the end is also
        // rejected.
        Require(sql[position..].All(char.IsWhiteSpace), "Nieobsługiwany token źródłowego SQL.");
        return tokens.ToArray();
    }

    private static void Attributes(XElement element, params string[] allowed)
    {
        // A whitelist of local attribute names. Listed attributes may be absent, but an unlisted
        // one, including one in a namespace with an allowed local name, fails.
        Require(element.Attributes().All(attribute =>
            allowed.Contains(attribute.Name.LocalName, StringComparer.Ordinal)),
            "Nieobsługiwany atrybut XML widoku.");
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private static void RequireDirectPath(string path)
    {
        // Walks from the full path up to the filesystem root, where GetDirectoryName returns null.
        // A link at any level, not only at the file itself, rejects the path.
        for (var current = path; current != null; current = Path.GetDirectoryName(current))
        {
            // Components that do not exist are skipped, so a missing .mtl file passes this check.
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "Ścieżka źródłowego widoku zawiera junction lub dowiązanie.");
            }
        }
    }
}
