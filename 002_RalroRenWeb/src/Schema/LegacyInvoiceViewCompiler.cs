/*
 * Turns a fixed set of invoice views read from an XML module file into checked SQL, then plans
 * their creation in a database. Load reads and parses the file and hands it to Compile. Compile
 * rebuilds each view's SELECT from its XML parts through the recursive Query, and keeps it only
 * when the whitespace-collapsed text hashes to the value pinned in Contracts. AddChanges checks
 * each view against its contract again. It then turns the view into a CREATE or CREATE OR REPLACE
 * statement, provided the objects the view depends on exist or were planned earlier in the same
 * pass. Any rule broken while compiling throws InvalidOperationException through Require.
 */
using System.Xml.Linq;

namespace RalroRen.Web.Schema;

public static class LegacyInvoiceViewCompiler
{
    public const string SourceFile = "view_wartosci.xml";

    /// <summary>
    /// Dependencies lists the tables and views that must exist before the view; an Optional
    /// contract may be absent from the source.
    /// </summary>
    private sealed record Contract(string Name, string Hash, string[] Dependencies, bool Optional = false);

    /// <summary>
    /// The order matters: each view appears after the views it depends on, so output that keeps
    /// this order can be created in sequence.
    /// </summary>
    private static readonly Contract[] Contracts =
    [
        new("view_dk_faktury_pr_korekty",
            "B7B0D84400DAAE1F676E3F92A4EACBE2DF33C6C8258132FDB93734862D69EAC3",
            ["dk_faktury", "dk_faktury_pr"]),
        new("view_dk_faktury_pr_kor_zal_przed",
            "746F04E3C459158FD878BB7701A6AD691D6712F2668D9482D39D33F580596AB6",
            ["dk_faktury", "dk_faktury_pr", "view_dk_faktury_pr_korekty"]),
        new("view_dk_faktury_pr_kor_zal",
            "6E0FE50A603230E60CDE2E38E5BD776B1C5ECCE09AEBE45DFF2BA8E9035D57F4",
            ["view_dk_faktury_pr_kor_zal_przed"]),
        new("view_dk_faktury_pr_kor_zal_gr_stawka",
            "D95738015122838FE4B6EE4868B60CFA1A11F3578AB5B24FF0A7B99F9E610C96",
            ["view_dk_faktury_pr_kor_zal"]),
        new("view_dk_faktury_pr_kor_zal_sum",
            "4798970744C996509ADD5CCF1722B2A148CE002D345FC7DEAE825D218847B4D0",
            ["view_dk_faktury_pr_kor_zal_gr_stawka"]),
        new("view_dk_faktury_pr_koncowe",
            "38EB603E5216987B81C52DA3E94E4B365F477A8FF9C16E98E1F80AA0799B5E34",
            ["dk_faktury", "view_dk_faktury_pr_kor_zal_sum"]),
        new("view_faktury_pr_s",
            "B152B2F25274AEC39B925419ED9C3258B18355B76BBB1191685CF14AC614D91C",
            ["dk_faktury", "dk_faktury_pr", "view_dk_faktury_pr_koncowe", "view_dk_faktury_pr_korekty"]),
        new("view_fak_vat_s_gr_stawka",
            "46F7E13E27E2C8450DF50B605E832C8676E9C5045C09CA53B95934BEC339E0F5",
            ["view_faktury_pr_s"], true),
        new("view_fak_vat_s",
            "B82EECC1970DD3DE9065EA20D27A0255C0E61FDE5249BC98A153D9E1F9C1351D",
            ["view_fak_vat_s_gr_stawka"], true)
    ];

    public static IReadOnlyList<SchemaViewDefinition> Load(string directory, List<SchemaIssue> issues, out byte[]? sourceBytes)
    {
        sourceBytes = null;
        try
        {
            var path = Path.GetFullPath(Path.Combine(directory, SourceFile));
            // The file, its .mtl sibling and every ancestor directory that exists must not be
            // reparse points; paths that do not exist pass.
            foreach (var item in new[] { path, Path.ChangeExtension(path, ".mtl") })
                for (var current = item; current is not null; current = Path.GetDirectoryName(current))
                    Require(!(File.Exists(current) || Directory.Exists(current)) || (File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "Ścieżka widoków faktur zawiera dowiązanie.");
            sourceBytes = Modules.ModuleXmlIncludes.Bytes(path);
            // The same limit is set on parsed characters below, and DTDs and external resolution
            // are turned off.
            if (sourceBytes.Length > 1_000_000) throw new Modules.ModuleAssetLimitException(1_000_000);
            using var stream = new MemoryStream(sourceBytes, false);
            using var reader = System.Xml.XmlReader.Create(stream, new()
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 1_000_000
            });
            return Compile(System.Xml.Linq.XDocument.Load(reader));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or InvalidOperationException)
        {
            issues.Add(new("error", "invoice_view_source", null, null, "Nie można przygotować źródłowych widoków faktur: " + ex.Message));
            return [];
        }
    }

    public static IReadOnlyList<SchemaViewDefinition> Compile(System.Xml.Linq.XDocument document)
    {
        Require(document.Root?.Name == "module", "Wymagany jest źródłowy element module.");
        var result = new List<SchemaViewDefinition>();
        foreach (var contract in Contracts)
        {
            // View elements whose names match no contract are ignored, and results follow
            // Contracts order, not document order.
            var definitions = document.Root!.Elements("views").Elements("view")
                .Where(view => (string?)view.Attribute("name") == contract.Name).ToArray();
            if (contract.Optional && definitions.Length == 0) continue;
            // A required view missing, or any view defined twice, stops the whole compile instead
            // of skipping that view.
            Require(definitions.Length == 1, "Brak lub powtórzona definicja " + contract.Name + ".");
            var view = definitions[0];
            Attributes(view, "name");
            Require(view.Elements().Count() == 1 && view.Element("query") is not null, "Nieobsługiwana struktura widoku.");
            var sql = Compact(Query(view.Element("query")!));
            // Any change to the SQL other than spacing alters the hash and rejects the file; this
            // includes changes inside string literals.
            Require(Hash(sql) == contract.Hash, "Zmienił się źródłowy kontrakt " + contract.Name + "; wymaga sprawdzenia zgodności.");
            // Each result has one branch tied to dk_faktury, which is the shape AddChanges
            // accepts.
            result.Add(new(contract.Name, [new("dk_faktury", sql)]));
        }
        return result;
    }

    /// <summary>
    /// Builds SQL from a query element: either a union of nested queries, which may themselves be
    /// unions, or one flat SELECT.
    /// </summary>
    private static string Query(System.Xml.Linq.XElement query)
    {
        Attributes(query, "name");
        var parts = query.Elements().ToArray();
        if (parts.Length == 1 && parts[0].Name == "union")
        {
            Attributes(parts[0], "name");
            Require(parts[0].Elements().Any() && parts[0].Elements().All(element => element.Name == "query"), "Nieobsługiwany UNION.");
            return string.Join(" UNION ", parts[0].Elements().Select(Query));
        }
        // Each part must be a text-only element, and only leftjoin may carry table, on and equals
        // attributes.
        Require(parts.All(part => part.Name.LocalName is "field" or "from" or "leftjoin" or "where" or "groupby"), "Nieobsługiwany element SQL.");
        foreach (var part in parts)
        {
            Require(!part.Elements().Any(), "Zagnieżdżone wyrażenie SQL.");
            if (part.Name == "leftjoin") Attributes(part, "name", "table", "on", "equals");
            else Attributes(part, "name");
        }
        Require(query.Elements("field").Any() && query.Elements("from").Count() == 1 && query.Elements("where").Count() <= 1 && query.Elements("groupby").Count() <= 1, "Niepełne zapytanie widoku.");
        // Fields keep document order and joins follow FROM in their own order, so fields a and b
        // over table t give SELECT a, b FROM t.
        var sql = "SELECT " + string.Join(", ", query.Elements("field").Select(field => field.Value)) + " FROM " + query.Element("from")!.Value;
        foreach (var join in query.Elements("leftjoin")) sql += $" LEFT JOIN {(string)join.Attribute("table")!} ON {(string)join.Attribute("on")!}={(string)join.Attribute("equals")!}";
        var where = query.Element("where");
        if (where is not null) sql += " WHERE " + where.Value;
        var group = query.Element("groupby");
        if (group is not null) sql += " GROUP BY " + group.Value;
        return sql;
    }

    /// <summary>
    /// Views are handled in the order given, so a view can depend on one planned earlier in the
    /// same call.
    /// </summary>
    public static void AddChanges(
        IReadOnlyList<SchemaViewDefinition> views,
        IReadOnlyDictionary<string, SchemaExistingTable> objects,
        List<SchemaChange> changes,
        List<SchemaIssue> issues,
        bool refreshExisting = false)
    {
        // Starts from every existing object name, ignoring case; names are added as views are
        // planned and removed when the name is held by a non-view.
        var available = objects.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var view in views ?? [])
        {
            var contract = Contracts.SingleOrDefault(item => item.Name == view.Name);
            // The same contract and hash check as Compile, so only views produced by Compile, or
            // views matching them exactly, pass.
            if (contract is null || view.Branches.Count != 1 || view.Branches[0].ConditionTable != "dk_faktury" ||
                Hash(Compact(view.Branches[0].SelectSql)) != contract.Hash)
            {
                issues.Add(new("error", "invoice_view_contract", view.Name, null, "Widok wykracza poza zweryfikowany kontrakt faktur.")); continue;
            }
            if (objects.TryGetValue(view.Name, out var existing))
            {
                var compatible = existing.Kind.Equals("VIEW", StringComparison.OrdinalIgnoreCase);
                // An existing view is kept unless refreshExisting is set; it stays in available,
                // so views depending on it can still be planned.
                if (!compatible || !refreshExisting)
                {
                    issues.Add(new(compatible ? "info" : "error", compatible ? "invoice_view_existing" : "object_kind_conflict", view.Name, null, compatible ? "Istniejący widok pozostawiono bez zmian." : "Nazwa widoku jest zajęta przez inny obiekt."));
                    if (compatible) continue;
                    // A name held by a non-view is removed, so any later view that needs it fails
                    // its dependency check.
                    available.Remove(view.Name);
                    continue;
                }
            }
            var missing = contract.Dependencies.Where(name => !available.Contains(name)).ToArray();
            if (missing.Length > 0) { issues.Add(new("error", "invoice_view_dependency", view.Name, null, "Brak zależności: " + string.Join(", ", missing))); continue; }
            var replace = objects.ContainsKey(view.Name);
            // An existing view being refreshed gets CREATE OR REPLACE; a new name gets plain
            // CREATE VIEW.
            changes.Add(new(replace ? "replace_view" : "create_view", view.Name, null, $"CREATE {(replace ? "OR REPLACE " : "")}VIEW `{view.Name}` AS " + view.Branches[0].SelectSql));
            available.Add(view.Name);
        }
    }
    /// <summary>
    /// Trims the text and turns each run of whitespace into one space, so line breaks and
    /// indentation do not change the hash.
    /// </summary>
    private static string Compact(string sql) => System.Text.RegularExpressions.Regex.Replace(sql.Trim(), "\\s+", " ");
    /// <summary>
    /// The SHA-256 digest of the UTF-8 text as uppercase hex, which is the form written in
    /// Contracts.
    /// </summary>
    private static string Hash(string sql) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sql)));
    /// <summary>
    /// Rejects any attribute outside the allowed names; a listed attribute may still be absent.
    /// </summary>
    private static void Attributes(System.Xml.Linq.XElement element, params string[] names) =>
        Require(element.Attributes().All(attribute => names.Contains(attribute.Name.LocalName, StringComparer.Ordinal)), "Nieobsługiwany atrybut widoku.");
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}
