/*
 * Loads a module's view XML, checks its identity, and compiles each enabled view element into a
 * CREATE OR REPLACE VIEW statement that is checked against a schema snapshot. Load refuses paths
 * that pass through reparse points, then reads the document, and Parse records the module name,
 * version and declared view names. Compile parses that document again, evaluates the table and
 * field existence conditions, builds SQL text from query elements through Query, Union and
 * RelationList, rewrites DATEDIFF, and for SQL Server also rewrites LENGTH and GROUP BY. It then
 * validates each SELECT with a small tokenizer and orders the views by dependency. Every check
 * goes through Require, which throws InvalidOperationException; the callers catch it and record it
 * as an error issue.
 */
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RalroRen.Web.Schema
{
    /// <summary>Compiles module view XML into a closed plan of generated CREATE VIEW operations.</summary>
    public static class ModuleViewSource
    {
        /// <summary>
        /// A plain identifier is a letter or underscore followed by up to 63 letters, digits or
        /// underscores, so at most 64 characters. For example "order_2" matches and "2order" does
        /// not. It is used for view names, aliases and backtick-quoted identifiers.
        /// </summary>
        private static readonly Regex Identifier = new("^[A-Za-z_][A-Za-z_0-9]{0,63}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Module names are 1 to 150 characters. They may start with a digit, and dots and hyphens
        /// are allowed only after the first character.
        /// </summary>
        private static readonly Regex SourceName = new("^[A-Za-z_0-9][A-Za-z_0-9.\\-]{0,149}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// These are the attribute names that gate an element. They are compared ordinally, so case
        /// matters. Enabled always admits them in addition to each element's own attribute list,
        /// and the presence of any of them anywhere in the document forces the column-shape hash.
        /// </summary>
        private static readonly HashSet<string> Conditions = new(StringComparer.Ordinal)
        { "iftableexists", "iftableexist", "iftablenotexist", "iftablenotexists", "iffieldexists" };
        /// <summary>
        /// In ValidateSelect, an unquoted identifier directly followed by "(" is accepted only if
        /// it is in this set, in Types, or in a fixed list of keywords. Every other call is
        /// rejected.
        /// </summary>
        private static readonly HashSet<string> Functions = new(StringComparer.OrdinalIgnoreCase)
        {
            "abs", "avg", "cast", "ceil", "ceiling", "coalesce", "concat", "concat_ws", "count", "curdate",
            "current_date", "current_time", "current_timestamp", "curtime", "date", "date_add", "date_sub",
            "date_format", "datediff", "day", "dayofmonth", "dayofweek", "dayofyear", "extract", "floor",
            "from_unixtime", "greatest", "group_concat", "hour", "if", "ifnull", "instr", "lcase",
            "least", "left", "length", "locate", "lower", "lpad", "ltrim", "max", "min", "minute", "mod",
            "month", "now", "nullif", "octet_length", "pow", "power", "quarter", "replace", "right", "round",
            "rpad", "rtrim", "second", "sign", "sqrt", "substr", "substring", "substring_index", "sum",
            "time", "timediff", "timestamp", "timestampadd", "timestampdiff", "trim", "truncate", "ucase",
            "unix_timestamp", "upper", "week", "weekday", "year", "yearweek"
        };
        /// <summary>
        /// These type names may be followed by "(", as in DECIMAL(10,2) inside a CAST or CHAR(10).
        /// </summary>
        private static readonly HashSet<string> Types = new(StringComparer.OrdinalIgnoreCase)
        { "char", "decimal", "numeric", "integer", "int", "signed", "unsigned", "double", "float", "date", "datetime", "time", "binary" };
        /// <summary>
        /// A word in this set is never taken as a table alias. So in "FROM t LEFT JOIN u", LEFT
        /// ends the relation instead of becoming an alias of t.
        /// </summary>
        private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "select", "from", "join", "left", "right", "inner", "outer", "cross", "on", "where", "group", "by", "having",
            "order", "limit", "offset", "union", "all", "asc", "desc", "distinct", "case", "when", "then", "else", "end",
            "as", "and", "or", "not", "in", "is", "null", "true", "false", "between", "like", "regexp", "rlike", "xor", "exists",
            "interval", "day", "month", "year", "hour", "minute", "second", "microsecond", "week", "quarter",
            "current_date", "current_time", "current_timestamp", "collate", "binary", "signed", "unsigned",
            "integer", "int", "decimal", "char", "date", "datetime", "double", "float", "time", "both", "leading", "trailing",
            "separator", "div", "mod"
        };
        /// <summary>
        /// An unquoted identifier in this set anywhere in the SQL rejects the view. A
        /// backtick-quoted one passes, so a column written as `set` is accepted.
        /// </summary>
        private static readonly HashSet<string> Forbidden = new(StringComparer.OrdinalIgnoreCase)
        {
            "insert", "update", "delete", "drop", "alter", "create", "rename", "grant", "revoke", "call", "do", "into",
            "outfile", "dumpfile", "load", "handler", "lock", "unlock", "for", "procedure", "execute", "prepare", "deallocate",
            "flush", "kill", "shutdown", "set", "use", "with", "returning"
        };
        /// <summary>
        /// This is the maximum source size. It is passed to the XML reader and compared against the
        /// verified source length in HasFingerprint.
        /// </summary>
        private const int SourceLimit = 2_000_000;
        /// <summary>
        /// This caps both each assembled query and any string given to Tokenize.
        /// </summary>
        private const int SqlLimit = 250_000;
        /// <summary>
        /// The listed I/O, XML, argument and Require failures do not propagate. They return a
        /// result with empty name, version and hash, no document, a single view_source error issue
        /// and no known views.
        /// </summary>
        public static LoadedModuleViewSource Load(string logicalXmlPath)
        {
            // The trace scope is disposed on every exit from the method, including the error
            // return.
            using var _ = Diagnostics.OperationTrace.Measure("schema.view-source");
            try
            {
                string path = Path.GetFullPath(logicalXmlPath);
                // Only a path with a .xml extension is accepted, compared without regard to case.
                Require(Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase), "Wymagana jest logiczna ścieżka XML widoków.");
                // Both the XML path and its sibling with the .mtl extension are checked, together
                // with every ancestor directory of each.
                DirectPath(path); DirectPath(Path.ChangeExtension(path, ".mtl"));
                // The hash reported by the reader becomes the SourceHash that Compile later passes
                // back into Parse.
                XDocument document = ModuleXmlIncludes.Read(path, out string hash, SourceLimit); return Parse(document, hash);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or InvalidOperationException or ArgumentException)
            { return new("", "", "", null, new[] { Issue("view_source", null, "Nie można odczytać źródłowych widoków: " + ex.Message) }, Array.Empty<string>()); }
        }
        /// <summary>
        /// This applies the same reparse-point checks as Load but catches nothing, so a Require
        /// failure there propagates as InvalidOperationException. It is true only when the verified
        /// source fits SourceLimit and its fingerprint equals the one given.
        /// </summary>
        internal static bool HasFingerprint(string path, string fingerprint)
        { DirectPath(path); DirectPath(Path.ChangeExtension(path, ".mtl")); var source = ModuleXmlIncludes.VerifyXml(path); return source.Length <= SourceLimit && source.Fingerprint == fingerprint; }
        /// <summary>
        /// Only the module identity and the view count are checked here. View bodies are validated
        /// in Compile, and problems are collected as issues instead of thrown.
        /// </summary>
        public static LoadedModuleViewSource Parse(XDocument document, string sourceHash = "")
        {
            // A missing root or missing attributes become empty strings, which then fail the
            // identity checks below.
            var issues = new List<SchemaIssue>(); var root = document.Root; string name = (string?)root?.Attribute("name") ?? "", version = (string?)root?.Attribute("version") ?? "";
            // The root must be named "module", and the version must be dotted digits of at most 64
            // characters. For example "1.10.3" passes, while "1.x" or "1." fail.
            if (root?.Name != "module" || !SourceName.IsMatch(name) || string.IsNullOrWhiteSpace(version) || version.Length > 64 || !Regex.IsMatch(version, @"^[0-9]+(?:\.[0-9]+)*$", RegexOptions.CultureInvariant)) issues.Add(Issue("view_source_identity", null, "Widoki wymagają elementu module z prawidłową nazwą i wersją pliku."));
            // Views are taken only from direct views/view children of the root. More than 1000
            // views gives an error issue, but the list is still returned.
            var views = root?.Elements("views").Elements("view").ToArray() ?? Array.Empty<XElement>(); if (views.Length > 1000) issues.Add(Issue("view_source_limit", null, "Plik zawiera zbyt wiele widoków."));
            // Invalid names are dropped silently here and reported later by Compile. Names that
            // differ only in case are collapsed into one entry.
            string[] known = views.Select(view => (string?)view.Attribute("name") ?? "").Where(ValidIdentifier).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); return new(name, version, sourceHash, document, issues, known);
        }
        /// <summary>
        /// This public form compiles every view in the document.
        /// </summary>
        public static ModuleViewPlan Compile(LoadedModuleViewSource source, SchemaSnapshot snapshot, bool refreshExisting = true) => Compile(source, snapshot, refreshExisting, null);
        /// <summary>
        /// When onlyView is set, only the view with that name is compiled, matched without regard
        /// to case, and its SELECT is exposed as TargetSelect. When refreshExisting is false, views
        /// already present in the snapshot produce no operation.
        /// </summary>
        internal static ModuleViewPlan Compile(LoadedModuleViewSource source, SchemaSnapshot snapshot, bool refreshExisting, string? onlyView)
        {
            // The objects map starts with the snapshot's objects and grows as views compile, so a
            // later view can select from an earlier one.
            var issues = source.Issues.ToList(); var changes = new List<CompiledView>(); var objects = new Dictionary<string, SchemaExistingTable>(StringComparer.OrdinalIgnoreCase);
            // A duplicate snapshot name is reported as an issue, and the first entry is kept.
            foreach (var table in snapshot.Tables) if (!objects.TryAdd(table.Name, table)) issues.Add(Issue("view_snapshot_duplicate", table.Name, "Powtórzona nazwa obiektu w schemacie."));
            // The installed set is captured before any view is added to objects. This way the
            // choice between create and replace reflects only the snapshot.
            var installed = objects.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase); var root = source.Document?.Root;
            // Any earlier error, from loading, parsing or snapshot duplicates, stops compilation
            // with no operations and the final flag set to false.
            if (root == null || issues.Any(issue => issue.Severity == "error")) return new([], issues, Array.Empty<string>(), false);
            // Because the document is held by reference, it is parsed again here. It must still
            // give no issues and the same name and version that were recorded when it was loaded.
            var revalidated = Parse(source.Document!, source.SourceHash);
            if (revalidated.Issues.Count != 0 || revalidated.Name != source.Name || revalidated.Version != source.Version) return new([], issues.Concat(revalidated.Issues).Append(Issue("view_source_identity", null, "Tożsamość XML widoków uległa zmianie.")).ToArray(), Array.Empty<string>(), false);
            // These are the view names this compile may create, only the target when onlyView is
            // set. They are passed to ValidateSelect both as part of the catalog and as
            // declaredViews.
            var viewNames = root.Elements("views").Elements("view").Where(view => onlyView == null || string.Equals((string?)view.Attribute("name"), onlyView, StringComparison.OrdinalIgnoreCase)).Select(view => (string?)view.Attribute("name") ?? "").Where(ValidIdentifier).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The catalog is every relation a SELECT may name: snapshot objects plus declared
            // views, including views that are disabled or not yet compiled. The defined set
            // detects duplicate view names.
            var catalog = objects.Keys.Concat(viewNames).ToHashSet(StringComparer.OrdinalIgnoreCase); var defined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // If the root's own conditions are false, the plan is empty but counts as
                // successful.
                if (!Enabled(root, objects, ["name", "version", "caption", "cid", "final"])) return new([], issues, Array.Empty<string>(), true);
                // For a single-view compile, only groups that contain the target view are entered.
                foreach (var group in root.Elements("views")) if (onlyView == null || group.Elements("view").Any(view => string.Equals((string?)view.Attribute("name"), onlyView, StringComparison.OrdinalIgnoreCase)))
                {
                    // A non-view child is rejected only in a full compile. The throw is caught by
                    // the outer handler as view_structure, which also ends processing of the
                    // remaining groups.
                    bool groupEnabled = Enabled(group, objects, ["name"]); Require(onlyView != null || group.Elements().All(element => element.Name == "view"), "Nieobsługiwany element w grupie widoków.");
                    foreach (var view in group.Elements("view").Where(view => onlyView == null || string.Equals((string?)view.Attribute("name"), onlyView, StringComparison.OrdinalIgnoreCase)))
                    {
                        string viewName = (string?)view.Attribute("name") ?? "";
                        try
                        {
                            // The name and duplicate checks run before the enabled check, so a
                            // disabled view still reserves its name.
                            Require(ValidIdentifier(viewName), "Nieprawidłowa nazwa widoku SQL."); Require(defined.Add(viewName), "Powtórzona nazwa widoku w pliku XML.");
                            bool viewEnabled = Enabled(view, objects, ["name", "caption", "cid", "idname", "_caption", "_iftableexists"]); if (!groupEnabled || !viewEnabled) continue;
                            // A view may contain only query and field children, with exactly one
                            // query.
                            Require(view.Elements().All(element => element.Name == "query" || element.Name == "field"), "Nieobsługiwany element definicji widoku."); Require(view.Elements("query").Count() == 1, "Widok wymaga dokładnie jednego zapytania query.");
                            // A name taken by a table or another non-view object is reported, and
                            // the view is skipped.
                            if (objects.TryGetValue(viewName, out var existing) && !existing.Kind.Equals("VIEW", StringComparison.OrdinalIgnoreCase)) { issues.Add(Issue("object_kind_conflict", viewName, "Nazwa widoku jest zajęta przez tabelę lub inny obiekt.")); continue; }
                            // Query returns null when the query is disabled or all of its UNION
                            // branches are disabled. The view is then skipped without an issue.
                            string? sql = Query(view.Element("query")!, objects, 0, snapshot.SqlServer); if (sql == null) continue;
                            // DATEDIFF is normalized first, so validation sees only the
                            // two-argument form. ValidateSelect returns the relations this view
                            // reads.
                            sql = MariaDbDateDiff(sql); var dependencies = ValidateSelect(sql, catalog, objects, viewNames, out bool projectsAllColumns);
                            // The text search is only a cheap pre-filter. SqlServerByteLengths
                            // rewrites just the exact LENGTH(table.column) pattern.
                            if (snapshot.SqlServer && sql.Contains("LENGTH", StringComparison.OrdinalIgnoreCase)) sql = SqlServerByteLengths(sql, objects);
                            changes.Add(new(viewName, sql, dependencies, projectsAllColumns));
                            // The new view is registered with no columns so that later views may
                            // depend on it. ValidateSelect skips column checks on it because it is
                            // a declared view.
                            if (!objects.ContainsKey(viewName)) objects[viewName] = new(viewName, "VIEW", Array.Empty<SchemaExistingColumn>(), Array.Empty<SchemaExistingIndex>());
                        }
                        catch (InvalidOperationException ex) { issues.Add(Issue("view_definition", viewName, ex.Message)); }
                    }
                }
            }
            catch (InvalidOperationException ex) { issues.Add(Issue("view_structure", null, ex.Message)); }
            // The active list holds the names of all compiled views and is returned even when the
            // plan fails. The defined set guarantees that ToDictionary never sees a duplicate
            // name.
            var active = changes.Select(view => view.Name).ToArray(); var byName = changes.ToDictionary(view => view.Name, StringComparer.OrdinalIgnoreCase);
            // Visit performs a depth-first topological sort. The visiting set holds the current
            // path, used for cycle detection, and visited holds the finished views.
            var ordered = new List<CompiledView>(); var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Dependencies are visited before the view itself, so each view is placed after the
            // views it selects from. For example, if A reads B and B reads table t, then Visit(A)
            // calls Visit(B), t is found in objects, B is added, and then A is added.
            void Visit(CompiledView view)
            {
                // Reaching a name that is still on the current path means a cycle. For example, A
                // to B to A throws when A is reached the second time.
                if (visited.Contains(view.Name)) return; Require(visiting.Add(view.Name), "Cykliczne zależności widoków: " + view.Name + ".");
                foreach (string dependency in view.Dependencies)
                    if (byName.TryGetValue(dependency, out var active)) Visit(active); else Require(objects.ContainsKey(dependency), "Brak lokalnej zależności widoku: " + dependency + ".");
                visiting.Remove(view.Name); visited.Add(view.Name); ordered.Add(view);
            }
            // The first cycle or missing dependency aborts the whole sort and yields a single
            // view_dependency issue.
            try { foreach (var view in changes) Visit(view); } catch (InvalidOperationException ex) { issues.Add(Issue("view_dependency", null, ex.Message)); }
            // Any error issue, including per-view definition errors, produces a plan with no
            // operations.
            bool success = !issues.Any(issue => issue.Severity == "error"); if (!success) return new([], issues, active, false);
            // The change kind records whether the view existed in the snapshot. The statement is
            // always CREATE OR REPLACE with the view name in backticks.
            var operations = ordered.Where(view => refreshExisting || !installed.Contains(view.Name)).Select(view => new SchemaChange(installed.Contains(view.Name) ? "replace_view" : "create_view", view.Name, null, "CREATE OR REPLACE VIEW `" + view.Name + "` AS " + view.Sql)).ToArray();
            // A shape hash is needed when some view uses a star projection, whose columns follow
            // the underlying tables, or when any element carries an existence condition.
            bool usesColumnShape = ordered.Any(view => view.ProjectsAllColumns) || root.DescendantsAndSelf().Attributes().Any(attribute => Conditions.Contains(attribute.Name.LocalName));
            // The JSON contains each ordered view's name and SQL. For star views only, it also
            // contains the sorted dependencies with their current column names and types, so
            // altering a starred table's columns changes the hash.
            string? shape = usesColumnShape ? SchemaSourceJournal.Hash(JsonSerializer.Serialize(ordered.Select(view => new { view.Name, view.Sql, Dependencies = view.Dependencies.Where(_ => view.ProjectsAllColumns).Order(StringComparer.Ordinal).Select(name => new { name, columns = objects.GetValueOrDefault(name)?.Columns.Select(column => new { column.Name, column.ColumnType }) }) }))) : null;
            // TargetSelect is set only for a single-view compile that produced exactly one view.
            return new(operations, issues, active, true) { TargetSelect = onlyView != null && ordered.Count == 1 ? ordered[0].Sql : null, EffectiveShape = shape };
        }
        /// <summary>
        /// LENGTH(table.column) becomes G5_UTF8_LENGTH for char, text, varchar and longtext
        /// columns, and OCTET_LENGTH for blob, longblob, binary and varbinary columns. Any other
        /// pattern or type is left unchanged.
        /// </summary>
        private static string SqlServerByteLengths(string sql, IReadOnlyDictionary<string, SchemaExistingTable> objects)
        {
            var tokens = Tokenize(sql); var result = new StringBuilder(sql);
            // The loop scans from the end so that earlier token offsets stay valid after a
            // replacement changes the text length. Starting at Count-6 keeps index+5 within range.
            for (int index = tokens.Count - 6; index >= 0; index--)
                if (tokens[index].Is("length") && tokens[index + 1].Value == "(" && tokens[index + 3].Value == "." && tokens[index + 5].Value == ")" && objects.TryGetValue(tokens[index + 2].Value, out var table))
                {
                    // The qualifier is looked up directly in objects, so an alias never matches. A
                    // compiled view has no columns, so its type is null and nothing is replaced.
                    string? type = table.Columns.FirstOrDefault(column => column.Name.Equals(tokens[index + 4].Value, StringComparison.OrdinalIgnoreCase))?.DataType;
                    string? replacement = type?.ToLowerInvariant() switch { "char" or "text" or "varchar" or "longtext" => "G5_UTF8_LENGTH", "blob" or "longblob" or "binary" or "varbinary" => "OCTET_LENGTH", _ => null };
                    // Only the function-name token is replaced; the parenthesized argument is
                    // kept.
                    if (replacement != null) result.Remove(tokens[index].Start, tokens[index].Length).Insert(tokens[index].Start, replacement);
                }
            return result.ToString();
        }
        /// <summary>
        /// This builds one SELECT from a query element and recurses through Union, raising depth on
        /// each step.
        /// </summary>
        private static string? Query(XElement query, IReadOnlyDictionary<string, SchemaExistingTable> objects, int depth, bool sqlServer)
        {
            // Query and Union each add one level of depth, and more than 16 levels is rejected.
            Require(depth <= 16, "Przekroczono limit zagnieżdżeń zapytania widoku."); if (!Enabled(query, objects, ["name"])) return null;
            // Children must be one of the listed clause names and have no namespace.
            var parts = query.Elements().ToArray(); Require(parts.All(part=>part.Name.LocalName is "field" or "where" or "limit" or "union" or "fields" or "having" or "from" or "leftjoin" or "groupby" or "orderby" or "union_all" && part.Name.Namespace == XNamespace.None), "Nieobsługiwany element zapytania widoku.");
            var unions = parts.Where(part=>part.Name.LocalName is "union" or "union_all").ToArray();
            // A UNION must be the query's only child, and the query becomes that union.
            if (unions.Length!=0) { Require(unions.Length == 1 && parts.Length == 1, "UNION nie może zawierać równoległych klauzul SQL."); return Union(unions[0], objects, depth + 1, sqlServer); }
            // Either exactly one fields element or one or more field elements is required,
            // together with exactly one from.
            var fields=query.Elements("fields").ToArray();var loose=query.Elements("field").ToArray(); Require((fields.Length==1&&loose.Length==0)||(fields.Length==0&&loose.Length!=0),"Widok wymaga fields albo listy field."); Require(query.Elements("from").Count()==1,"Widok wymaga pojedynczej klauzuli FROM.");
            // Plain clauses may carry only a name attribute and text, so condition attributes on
            // them are rejected. SELECT fields must be non-blank.
            foreach (var part in parts.Where(part => part.Name != "from" && part.Name != "leftjoin")) { Attributes(part, "name"); Require(!part.Elements().Any(), "Zagnieżdżone wyrażenie SQL."); if (part.Name.LocalName is "field" or "fields") Require(!string.IsNullOrWhiteSpace(part.Value), "Puste pole SELECT."); }
            var from=query.Element("from")!;Attributes(from,"name");string fromText;
            // A nested FROM must be a single union child with a valid "as" alias. It is rendered
            // as "(...) AS `alias`", and it is an error if all of its branches are disabled.
            if(from.HasElements){var child=from.Elements().ToArray();Require(child.Length==1&&child[0].Name.LocalName is "union" or "union_all","Nieobsługiwane zagnieżdżenie FROM.");string area=(string?)child[0].Attribute("as")??"";Require(ValidIdentifier(area),"Zagnieżdżony UNION w FROM wymaga lokalnego aliasu.");string? source=Union(child[0],objects,depth+1,sqlServer);Require(source!=null,"Brak aktywnej gałęzi zagnieżdżonego FROM.");fromText="("+source+") AS `"+area+"`";}
            else fromText=RelationList(from.Value);
            // Field texts are joined with ", " in document order.
            string sql="SELECT "+string.Join(", ",fields.Concat(loose).Select(field=>field.Value))+" FROM "+fromText;
            // Each leftjoin is rendered as LEFT JOIN table ON (on)=(equals), and any extra where
            // must start with AND or OR. For example, table="b" on="a.id" equals="b.a_id"
            // where="AND b.active=1" gives " LEFT JOIN `b` ON (a.id)=(b.a_id) AND b.active=1".
            foreach(var join in query.Elements("leftjoin")){Attributes(join,"name","table","on","equals","where");Require(!join.HasElements&&string.IsNullOrWhiteSpace(join.Value),"JOIN nie może zawierać dodatkowego SQL.");string table=RelationList((string?)join.Attribute("table")??"",true);string on=(string?)join.Attribute("on")??"";string equals=(string?)join.Attribute("equals")??"";string extra=(string?)join.Attribute("where")??"";Require(!string.IsNullOrWhiteSpace(on)&&!string.IsNullOrWhiteSpace(equals),"JOIN wymaga obu stron powiązania.");sql+=" LEFT JOIN "+table+" ON ("+on+")=("+equals+")";if(!string.IsNullOrWhiteSpace(extra)){Require(Regex.IsMatch(extra.Trim(),@"^(?:AND|OR)\b",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant),"Dodatkowy warunek JOIN wymaga źródłowego prefiksu AND/OR.");sql+=" "+extra;}}
            // Clauses are emitted in fixed SQL order whatever their XML order, each at most once,
            // and blank ones are skipped. LIMIT must be "n" or "n, m" with at most 9 digits each.
            // For SQL Server, the GROUP BY is widened by GroupWithUniqueJoins.
            foreach(var (name,oracleName) in new[]{("where"," WHERE "),("groupby"," GROUP BY "),("having"," HAVING "),("orderby"," ORDER BY "),("limit"," LIMIT ")}){Require(query.Elements(name).Count()<=1,"Powtórzona klauzula "+name+".");var element=query.Element(name);if(element!=null&&!string.IsNullOrWhiteSpace(element.Value)){if(name=="limit")Require(Regex.IsMatch(element.Value.Trim(),@"^[0-9]{1,9}(?:\s*,\s*[0-9]{1,9})?$",RegexOptions.CultureInvariant),"LIMIT musi być stałą liczbą całkowitą.");sql+=oracleName+(sqlServer&&name=="groupby"?GroupWithUniqueJoins(query,element.Value,objects):element.Value);}}
            // The size check is applied after assembly, so it covers joins and clauses.
            Require(sql.Length <= SqlLimit, "Zapytanie widoku przekracza limit rozmiaru."); return sql;
        }
        /// <summary>
        /// For a left join without an extra where, when one side of ON/EQUALS is a GROUP BY key,
        /// the other side must be a single-column unique index of the joined table. If so, that
        /// table's columns selected outside aggregates are appended to the GROUP BY.
        /// </summary>
        private static string GroupWithUniqueJoins(XElement query, string group, IReadOnlyDictionary<string, SchemaExistingTable> objects)
        {
            // Group keys are compared as trimmed text, so "a.id" and "`a`.`id`" count as different
            // keys.
            var groupKeys=group.Split(',').Select(key=>key.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);var added=new List<string>();
            foreach(var join in query.Elements("leftjoin"))
            {
                string name=(string?)join.Attribute("table")??"";
                // The filtered flag is true only when the join table is a known object and the
                // join has no extra where.
                bool filtered=objects.TryGetValue(name,out var table)&&string.IsNullOrWhiteSpace((string?)join.Attribute("where"));
                string? on=((string?)join.Attribute("on"))?.Trim();string? equals=((string?)join.Attribute("equals"))?.Trim();
                // The key is the side opposite the grouped one. For example, with group "a.id",
                // on="a.id" and equals="b.id", the key is "b.id".
                string? key=on!=null&&equals!=null&&groupKeys.Contains(on)?equals:equals!=null&&groupKeys.Contains(equals)?on:null;
                // The key must read exactly "table.column" using the join table's name, not an
                // alias. Here table is non-null because filtered implies the lookup succeeded.
                bool unique=filtered&&key!=null&&table!.Indexes.Any(index=>index.Unique&&index.Columns.Count==1&&string.Equals(key,name+"."+index.Columns[0],StringComparison.OrdinalIgnoreCase));
                if(!unique)continue;
                foreach(var parent in query.Elements().Where(e=>e.Name=="field"||e.Name=="fields"))
                {
                    // A field text that contains a subquery is left unchanged.
                    var tokens=Tokenize(parent.Value);if(tokens.Any(t=>t.Is("select")))continue;
                    for(int i=0;i+2<tokens.Count;i++)
                    {   // Columns inside aggregate calls need no group key.
                        bool aggregate=tokens[i+1].Value=="("&&tokens[i].Kind==TokenKind.Identifier&&!tokens[i].Quoted&&tokens[i].Value.ToUpperInvariant() is "SUM" or "COUNT" or "AVG" or "MIN" or "MAX" or "GROUP_CONCAT";
                        // Depth starts at 1 just after "(" and the scan stops past the matching
                        // ")". The final i-- lets the loop's i++ land on the token after it.
                        if(aggregate){int depth=1;i+=2;for(;i<tokens.Count&&depth!=0;i++){if(tokens[i].Value=="(")depth++;if(tokens[i].Value==")")depth--;}i--;continue;}
                        // Only references qualified by the join table's own name are considered.
                        if(tokens[i].Kind!=TokenKind.Identifier||!tokens[i].Value.Equals(name,StringComparison.OrdinalIgnoreCase)||tokens[i+1].Value!="."||tokens[i+2].Kind!=TokenKind.Identifier)continue;
                        // Each column is added once, through groupKeys.Add, in backtick form. For
                        // example, group "a.id" with field "b.title" yields "a.id, `b`.`title`".
                        string column=tokens[i+2].Value;if(ValidIdentifier(column)&&table!.Columns.Any(c=>c.Name.Equals(column,StringComparison.OrdinalIgnoreCase))&&groupKeys.Add(name+"."+column))added.Add("`"+name+"`.`"+column+"`");
                    }
                }
            }
            // If nothing was added, the original group text is returned unchanged.
            return added.Count==0?group:group+", "+string.Join(", ",added);
        }
        /// <summary>
        /// Enabled branch queries are joined with UNION or UNION ALL according to the element name.
        /// Disabled branches are dropped, and the result is null when none remain.
        /// </summary>
        private static string? Union(XElement union, IReadOnlyDictionary<string, SchemaExistingTable> objects, int depth, bool sqlServer)
        { Require(depth <= 16, "Przekroczono limit zagnieżdżeń UNION."); Attributes(union, "name", "as"); Require(union.Elements().Any() && union.Elements().All(element => element.Name == "query"), "UNION wymaga listy query."); var parts = union.Elements("query").Select(query => Query(query, objects, depth + 1, sqlServer)).Where(sql => sql != null).Cast<string>().ToArray(); return parts.Length == 0 ? null : string.Join(union.Name == "union_all" ? " UNION ALL " : " UNION ", parts); }
        /// <summary>
        /// All condition attributes are combined with AND, and an element without conditions is
        /// enabled. Table checks succeed when any listed alternative exists. Negative forms succeed
        /// only when their single named table is absent. iffieldexists succeeds when some table
        /// from the same element's iftableexist(s) has every listed field.
        /// </summary>
        private static bool Enabled(XElement element, IReadOnlyDictionary<string, SchemaExistingTable> objects, string[] attributes)
        {
            // The element's own allowed attributes plus every condition name are accepted, and
            // anything else throws.
            Attributes(element, attributes.Concat(Conditions).ToArray()); bool yes = true;
            foreach (var attribute in element.Attributes().Where(attribute => Conditions.Contains(attribute.Name.LocalName)))
            {
                if (attribute.Name.LocalName == "iffieldexists")
                {
                    var fields = NavigationConditions.TableAlternatives(attribute.Value); Require(fields != null, "Warunek pól wymaga poprawnych lokalnych nazw.");
                    // iffieldexists cannot stand alone; it takes its tables from iftableexist or
                    // iftableexists on the same element.
                    string[] names = element.Attributes().Where(a => a.Name.LocalName is "iftableexist" or "iftableexists").SelectMany(a => NavigationConditions.TableAlternatives(a.Value) ?? []).ToArray(); Require(names.Length != 0, "iffieldexists wymaga jednoznacznego kontekstu iftableexists.");
                    yes &= names.Any(table => objects.TryGetValue(table, out var definition) && fields!.All(field => definition.Columns.Any(column => column.Name.Equals(field, StringComparison.OrdinalIgnoreCase))));
                }
                else
                {
                    bool negative = attribute.Name.LocalName is "iftablenotexist" or "iftablenotexists";
                    // Negative conditions accept exactly one identifier, not a list of
                    // alternatives.
                    var names = negative ? (ValidIdentifier(attribute.Value) ? new[] { attribute.Value } : null) : NavigationConditions.TableAlternatives(attribute.Value);
                    // Existence is tested against objects, which also includes views compiled
                    // earlier in this run.
                    Require(names != null, "Warunek widoku wymaga poprawnych nazw lokalnych tabel."); bool exists = names!.Any(objects.ContainsKey); yes &= negative ? !exists : exists;
                }
            }
            return yes;
        }
        /// <summary>
        /// The expression is split on top-level commas into at most 32 relations, or exactly one
        /// when onlyOne is set for joins. A table with an optional alias is normalized to backtick
        /// form, and a parenthesized subquery with AS alias is kept verbatim. For example, "orders
        /// o, users AS u" becomes "`orders` AS `o`, `users` AS `u`".
        /// </summary>
        private static string RelationList(string expression, bool onlyOne = false)
        {
            var tokens = Tokenize(expression);
            List<string> parts = [];
            int start = 0, depth = 0;
            foreach (var token in tokens)
            {
                // More than 16 nested parentheses is rejected.
                if (token.Kind == TokenKind.Punctuation && token.Value == "(") Require(++depth <= 16, "Zbyt głębokie zagnieżdżenie FROM/JOIN.");
                if (token.Kind == TokenKind.Punctuation && token.Value == ")") Require(--depth >= 0, "Niezrównoważone nawiasy FROM/JOIN.");
                // Commas inside parentheses belong to a subquery and do not split the list.
                if (token.Kind == TokenKind.Punctuation && token.Value == "," && depth == 0) { parts.Add(expression[start..token.Start]); start = token.Start + token.Length; }
            }
            Require(depth == 0, "Niezrównoważone nawiasy FROM/JOIN."); parts.Add(expression[start..]); var relations = parts.ToArray();
            // An empty expression still yields one empty part, which the table-name check below
            // rejects.
            Require(relations.Length > 0 && relations.Length <= 32 && (!onlyOne || relations.Length == 1), "Nieobsługiwana lista relacji FROM/JOIN.");
            return string.Join(", ", relations.Select(relation =>
            {
                var segment = Tokenize(relation);
                if (segment.Count > 0 && segment[0].Value == "(")
                {
                    int parenthesis = 0, closing = -1;
                    for (int i = 0; i < segment.Count; i++) { if (segment[i].Kind == TokenKind.Punctuation && segment[i].Value == "(") parenthesis++; if (segment[i].Kind == TokenKind.Punctuation && segment[i].Value == ")") if (--parenthesis == 0) { closing = i; break; } }
                    // A subquery must begin "( SELECT" and end with its closing parenthesis
                    // followed by AS and a non-keyword alias. Its contents are checked later, when
                    // ValidateSelect runs on the whole SQL.
                    Require(segment.Count > 4 && segment[1].Is("select") && closing == segment.Count - 3 && segment[closing + 1].Is("as") && segment[closing + 2].Kind == TokenKind.Identifier && ValidIdentifier(segment[closing + 2].Value) && !Keywords.Contains(segment[closing + 2].Value), "Zagnieżdżony FROM/JOIN wymaga SELECT i jawnego lokalnego aliasu AS.");
                    return relation.Trim();
                }
                Require(segment.Count != 0 && segment[0].Kind == TokenKind.Identifier && ValidIdentifier(segment[0].Value), "FROM/JOIN wymaga lokalnej nazwy tabeli.");
                // One token means no alias, two tokens take a bare non-keyword alias, and three
                // tokens require AS alias. Anything else is rejected, such as "db . t" or extra
                // SQL.
                string? alias = segment.Count switch { 1 => null, 2 when segment[1].Kind == TokenKind.Identifier && !Keywords.Contains(segment[1].Value) => segment[1].Value, 3 when segment[1].Is("as") && segment[2].Kind == TokenKind.Identifier => segment[2].Value, _ => throw new InvalidOperationException("FROM/JOIN nie może zawierać SQL ani kwalifikatora zewnętrznej bazy.") };
                Require(alias == null || ValidIdentifier(alias), "Nieprawidłowy alias tabeli.");
                return "`" + segment[0].Value + "`" + (alias == null ? "" : " AS `" + alias + "`");
            }));
        }
        /// <summary>
        /// Dependencies are the relations named after FROM or JOIN. ProjectsAllColumns records
        /// whether a star projection appears.
        /// </summary>
        private sealed record CompiledView(string Name, string Sql, IReadOnlySet<string> Dependencies, bool ProjectsAllColumns);
        /// <summary>
        /// The tokens are scanned twice. The first pass enforces the allowed words and calls,
        /// tracks parentheses, and records tables and aliases; the second pass resolves every
        /// qualified reference. The method returns the referenced relations.
        /// </summary>
        private static IReadOnlySet<string> ValidateSelect(string sql, IReadOnlySet<string> known, IReadOnlyDictionary<string, SchemaExistingTable> objects, IReadOnlySet<string> declaredViews, out bool projectsAllColumns)
        {
            var tokens = Tokenize(sql); projectsAllColumns = false;
            // At most 40000 tokens are accepted, and the first token must be an unquoted SELECT.
            int depth = 0, count = tokens.Count; Require(count > 0 && count <= 40000 && tokens[0].Is("select"), "Wymagane jest ograniczone zapytanie SELECT.");
            // The aliases map sends each alias or table name to its tables. A derived-table alias
            // maps to "", which means its columns are unknown.
            var aliases = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase); var dependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void AddAlias(string alias, string table) { if (!aliases.TryGetValue(alias, out var set)) aliases[alias] = set = new(StringComparer.OrdinalIgnoreCase); set.Add(table); }
            // The table must be in the known catalog and must not be followed by "." as a schema
            // qualifier. It registers itself as an alias, plus any following alias with or without
            // AS.
            void AddTable(int index)
            {
                Require(index < tokens.Count && tokens[index].Kind == TokenKind.Identifier, "Nieobsługiwana relacja SQL."); string table = tokens[index].Value; Require(ValidIdentifier(table) && known.Contains(table), "Brak lokalnej relacji SQL: " + table + ".");
                Require(index + 1 >= tokens.Count || tokens[index + 1].Value != ".", "Zapytanie nie może wskazywać zewnętrznego schematu."); dependencies.Add(table); AddAlias(table, table); int next = index + 1;
                if (next < tokens.Count && tokens[next].Is("as")) next++;
                if (next < tokens.Count && tokens[next].Kind == TokenKind.Identifier && !Keywords.Contains(tokens[next].Value)) AddAlias(tokens[next].Value, table);
            }
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                // A star counts as a full projection only after ".", ",", SELECT, DISTINCT or ALL.
                // So COUNT(*), which follows "(", and a*b are not counted.
                if (token.Value == "*" && i > 0)
                {
                    var previous = tokens[i - 1];
                    projectsAllColumns |= previous.Value is "." or "," || previous.Is("select") || previous.Is("distinct") || previous.Is("all");
                }
                // More than 128 nested parentheses is rejected, and a closing parenthesis without
                // a matching opener throws immediately.
                if (token.Value == "(") Require(++depth <= 128, "Zbyt głębokie wyrażenie SQL."); if (token.Value == ")") Require(--depth >= 0, "Niezrównoważone nawiasy SQL.");
                if (token.Kind != TokenKind.Identifier) continue;
                Require(token.Quoted || !Forbidden.Contains(token.Value), "Nieobsługiwana instrukcja SQL: " + token.Value + ".");
                // A quoted identifier before "(" is always rejected, which blocks calls written as
                // `name`(...).
                if (i + 1 < tokens.Count && tokens[i + 1].Value == "(") Require(!token.Quoted && (Functions.Contains(token.Value) || Types.Contains(token.Value) || token.Is("in") || token.Is("exists") || token.Is("not") || token.Is("and") || token.Is("or") || token.Is("when") || token.Is("then") || token.Is("else") || token.Is("where") || token.Is("on") || token.Is("select") || token.Is("from") || token.Is("by") || token.Is("having") || token.Is("case") || token.Is("union") || token.Is("between") || token.Is("distinct")), "Nieobsługiwana funkcja SQL: " + token.Value + ".");
                // A FROM inside EXTRACT(... FROM ...) or TRIM(... FROM ...) is not a table clause.
                if ((token.Is("from") && !InsideExtractOrTrim(tokens, i)) || token.Is("join"))
                {
                    // For FROM followed by a subquery, the subquery's own FROM is handled when the
                    // scan reaches it.
                    if (i + 1 < tokens.Count && tokens[i + 1].Value == "(") continue;
                    // The relation list continues across commas until ")", ON, or a clause word
                    // such as WHERE, JOIN, LEFT, GROUP, HAVING, ORDER, LIMIT or UNION.
                    AddTable(i + 1); for (int j = i + 2; j < tokens.Count && tokens[j].Value != ")" && !tokens[j].Is("where") && !tokens[j].Is("join") && !tokens[j].Is("left") && !tokens[j].Is("group") && !tokens[j].Is("having") && !tokens[j].Is("order") && !tokens[j].Is("limit") && !tokens[j].Is("union") && !tokens[j].Is("on"); j++)
                        if (tokens[j].Value == ",") AddTable(j + 1);
                }
                // An alias following a closing parenthesis is registered with an empty table, so
                // references through it skip the column check.
                if (token.Is("as") && i > 0 && tokens[i - 1].Value == ")" && i + 1 < tokens.Count) AddAlias((tokens[i + 1].Value), "");
            }
            Require(depth == 0, "Niezrównoważone nawiasy SQL.");
            // Every identifier followed by "." must be a known alias. Three-part names and
            // qualified calls are rejected. A column is verified only when all tables behind the
            // alias are snapshot objects and not views declared in this file. For example, with o
            // mapped to orders, "o.total" requires orders to have a total column.
            for (int index = 0; index + 2 < tokens.Count; index++)
            {
                if (tokens[index].Kind == TokenKind.Identifier && tokens[index + 1].Value == ".")
                {
                    // A reference such as "x.y.z" is rejected as a schema-qualified name.
                    Require(index + 3 >= tokens.Count || tokens[index + 3].Value != ".", "Niedozwolony kwalifikator zewnętrznego schematu.");
                    Require(tokens[index + 2].Kind == TokenKind.Identifier || tokens[index + 2].Value == "*", "Nieprawidłowe odwołanie do pola SQL.");
                    Require(aliases.TryGetValue(tokens[index].Value, out var tables), "Nieznany lokalny alias SQL: " + tokens[index].Value + ".");
                    Require(index + 3 >= tokens.Count || tokens[index + 3].Value != "(", "Nie można wywoływać kwalifikowanych funkcji SQL.");
                    var referenceTables = tables!;
                    if (tokens[index + 2].Value != "*" && !referenceTables.Any(table => table.Length == 0 || !objects.ContainsKey(table) || declaredViews.Contains(table)))
                        Require(referenceTables.Any(table => objects[table].Columns.Any(column => column.Name.Equals(tokens[index + 2].Value, StringComparison.OrdinalIgnoreCase))), "Brak pola SQL: " + tokens[index].Value + "." + tokens[index + 2].Value + ".");
                }
            }
            return dependencies;
        }
        /// <summary>
        /// The method walks back to the innermost unclosed "(" before the index and reports whether
        /// EXTRACT or TRIM comes right before it. For example, it returns true for the FROM in
        /// "EXTRACT(YEAR FROM d)".
        /// </summary>
        private static bool InsideExtractOrTrim(List<Token> tokens, int index)
        {
            int depth = 0;
            for (int i = index - 1; i >= 0; i--)
            {
                if (tokens[i].Kind != TokenKind.Punctuation) continue;
                // Each ")" raises the depth so that already-closed groups are skipped. A "(" met
                // at depth 0 is the enclosing one.
                if (tokens[i].Value == ")") depth++;
                else if (tokens[i].Value == "(" && depth-- == 0) return i > 0 && (tokens[i - 1].Is("extract") || tokens[i - 1].Is("trim"));
            }
            // If there is no enclosing parenthesis, the FROM is top-level.
            return false;
        }
        /// <summary>
        /// Two-argument DATEDIFF calls are kept. A three-argument call with unit DAY becomes the
        /// two-argument form with its dates swapped, so "DATEDIFF(DAY, a, b)" becomes "DATEDIFF(b,
        /// a)". Text outside the rewritten calls is copied from the source offsets.
        /// </summary>
        private static string MariaDbDateDiff(string sql)
        {
            // Render copies a token range, splitting each DATEDIFF's arguments on top-level
            // commas. It renders every argument recursively, so nested DATEDIFF calls are
            // rewritten too, then resumes after the call's closing parenthesis.
            var tokens=Tokenize(sql);string Render(int first,int end){Require(first<end,"DATEDIFF wymaga niepustych argumentów.");int sourceStart=tokens[first].Start;int sourceEnd=tokens[end-1].Start+tokens[end-1].Length;var builder=new StringBuilder();for(int index=first;index<end;index++){if(!tokens[index].Is("datediff")||index+1>=end||tokens[index+1].Value!="("){continue;}int depth=0;int subjectStart=index+2;var arguments=new List<(int Start,int End)>();int closing=-1;for(int scan=subjectStart;scan<end;scan++){if(tokens[scan].Value=="(")depth++;else if(tokens[scan].Value==")"){if(depth==0){arguments.Add((subjectStart,scan));closing=scan;break;}depth--;}else if(depth==0&&tokens[scan].Value==","){arguments.Add((subjectStart,scan));subjectStart=scan+1;}}Require(closing>=0&&arguments.All(range=>range.Start<range.End),"Niepełne wyrażenie DATEDIFF.");Require(arguments.Count is 2 or 3,"DATEDIFF wymaga dwóch argumentów MariaDB albo trzech argumentów źródłowego DAY.");builder.Append(sql[sourceStart..tokens[index].Start]);if(arguments.Count==3){var unit=arguments[0];Require(unit.End==unit.Start+1&&tokens[unit.Start].Is("day"),"Trzyargumentowy DATEDIFF obsługuje wyłącznie jednostkę DAY.");builder.Append("DATEDIFF(").Append(Render(arguments[2].Start,arguments[2].End)).Append(", ").Append(Render(arguments[1].Start,arguments[1].End)).Append(')');}else{builder.Append("DATEDIFF(").Append(Render(arguments[0].Start,arguments[0].End)).Append(", ").Append(Render(arguments[1].Start,arguments[1].End)).Append(')');}sourceStart=tokens[closing].Start+tokens[closing].Length;index=closing;}builder.Append(sql[sourceStart..sourceEnd]);return builder.ToString();}
            // The token limit and parenthesis balance are checked before Render runs, so its
            // argument scan always finds a closing parenthesis for well-formed calls.
            Require(tokens.Count<=40000,"Wyrażenie SQL przekracza limit tokenów.");int depth=0;foreach(var token in tokens){if(token.Value=="(")Require(++depth<=128,"Zbyt głębokie wyrażenie SQL.");if(token.Value==")")Require(--depth>=0,"Niezrównoważone nawiasy SQL.");}Require(depth==0,"Niezrównoważone nawiasy SQL.");
            // Whitespace before the first token and after the last token is kept as it is.
            return tokens.Count == 0 ? sql : sql[..tokens[0].Start] + Render(0, tokens.Count) + sql[(tokens[^1].Start + tokens[^1].Length)..];
        }
        /// <summary>
        /// Is matches only unquoted identifiers, without regard to case. Start and Length locate
        /// the token in the source; for a quoted identifier, Value excludes the backticks but
        /// Length includes them.
        /// </summary>
        private sealed record Token(string Value, TokenKind Kind, bool Quoted = false, int Start = 0, int Length = 0) { public bool Is(string value) => Kind == TokenKind.Identifier && !Quoted && Value.Equals(value, StringComparison.OrdinalIgnoreCase); }
        private enum TokenKind { Identifier, Literal, Number, Punctuation }
        /// <summary>
        /// The accepted input is whitespace, single-quoted literals, backtick identifiers, ASCII
        /// identifiers, integers and decimals, and the listed operators. Anything else throws,
        /// including double quotes, semicolons, "@", "?" and "#".
        /// </summary>
        private static List<Token> Tokenize(string sql)
        {
            Require(sql.Length <= SqlLimit, "Wyrażenie SQL przekracza limit."); var tokens = new List<Token>(); int index = 0;
            while (index < sql.Length)
            {
                char c = sql[index]; if (char.IsWhiteSpace(c)) { index++; continue; }
                if (c == '\'') {
                    int start = index++;bool closed=false;
                    // Backslashes and NUL characters are rejected inside literals. A doubled quote
                    // stays inside the literal, so 'it''s' is one token.
                    while (index < sql.Length) { Require(sql[index] != '\\' && sql[index] != '\0', "Nieobsługiwana sekwencja w literale SQL."); if (sql[index++] == '\'') { if (index < sql.Length && sql[index] == '\'') index++; else { closed = true; break; } } }
                    Require(closed, "Niezamknięty literał SQL."); tokens.Add(new(sql[start..index],TokenKind.Literal,Start:start,Length:index-start)); continue;
                }
                // The quoted content must itself be a valid identifier, which rules out spaces,
                // dots and empty names.
                if (c == '`') { int close=sql.IndexOf('`',index+1);Require(close>index+1,"Nieprawidłowy cytowany identyfikator SQL.");string value=sql[(index+1)..close];Require(ValidIdentifier(value),"Niebezpieczny cytowany identyfikator SQL.");tokens.Add(new(value,TokenKind.Identifier,true,index,close-index+1));index=close+1;continue; }
                if (char.IsAsciiLetter(c) || c == '_') { int start = index++;while (index < sql.Length && (char.IsAsciiLetterOrDigit(sql[index]) || sql[index] == '_')) index++; tokens.Add(new(sql[start..index],TokenKind.Identifier,Start:start,Length:index-start)); continue; }
                // "1.5" is one number token. In "1." the dot becomes a separate punctuation token.
                if (char.IsAsciiDigit(c)) { int start = index++;while (index < sql.Length && char.IsAsciiDigit(sql[index])) index++; if (index + 1 < sql.Length && sql[index] == '.' && char.IsAsciiDigit(sql[index+1])) { index++; while (index < sql.Length && char.IsAsciiDigit(sql[index])) index++; } tokens.Add(new(sql[start..index],TokenKind.Number,Start:start,Length:index-start)); continue; }
                Require("().,*=<>!+-/%|&".Contains(c), "Nieobsługiwany znak lub parametr SQL."); string two = index + 1 < sql.Length ? sql.Substring(index, 2) : "";
                // Comment openers and closers are rejected anywhere outside literals.
                Require(two != "--" && two != "/*" && two != "*/", "Komentarze SQL są niedozwolone.");
                // Two-character operators are emitted as single tokens; any other character
                // becomes a one-character token.
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" || two == "&&") { tokens.Add(new(two,TokenKind.Punctuation,Start:index,Length:2)); index += 2; }
                else { tokens.Add(new(c.ToString(), TokenKind.Punctuation, Start: index, Length: 1)); index++; }
            }
            return tokens;
        }
        private static bool ValidIdentifier(string value) => Identifier.IsMatch(value);
        /// <summary>
        /// The element and all of its attributes must have no namespace, and attribute names are
        /// matched ordinally against the allowed list.
        /// </summary>
        private static void Attributes(XElement element, params string[] allowed) => Require(element.Name.Namespace == XNamespace.None && element.Attributes().All(attribute => attribute.Name.Namespace == XNamespace.None && allowed.Contains(attribute.Name.LocalName, StringComparer.Ordinal)), "Nieobsługiwany atrybut XML: " + element.Name.LocalName + ".");
        /// <summary>
        /// Every issue produced here has severity "error", which is what blocks a plan.
        /// </summary>
        private static SchemaIssue Issue(string code, string? view, string message) => new("error", code, view, null, message);
        /// <summary>
        /// Compile and Load catch this exception and turn it into issues.
        /// </summary>
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// The path and each of its ancestors are checked. Entries that do not exist pass, and
        /// existing ones must not carry the ReparsePoint attribute.
        /// </summary>
        private static void DirectPath(string path) { for (string? current = path; current != null; current = Path.GetDirectoryName(current)) Require(!File.Exists(current) && !Directory.Exists(current) || (File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "Ścieżka XML widoków zawiera dowiązanie lub junction."); }
    }
}
