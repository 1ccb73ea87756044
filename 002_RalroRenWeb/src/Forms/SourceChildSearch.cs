/*
 * Builds search filters for child-table rows from a free-text phrase, per-column filters and
 * advanced rules. Each filter comes out both as a parameterised MySQL WHERE fragment and as an
 * in-memory predicate over rows of strings. Columns chooses the searchable columns and attaches
 * dependency columns. Plan turns the inputs into paired SQL and test clauses and combines them
 * through Joined. ApplyRead wraps an existing SELECT as the derived table `g5_child_search` and
 * moves its ORDER BY outside, while Memory runs the same plan against rows keyed by short column
 * name. When Active is false, every entry point returns a match-all filter instead of calling
 * Plan.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
namespace RalroRen.Web.Forms;
internal static class SourceChildSearch {
    /// <summary>
    /// Null becomes empty. Length is checked before trimming, so surrounding spaces count toward
    /// the 200-character limit. Control characters are rejected with a 400 error.
    /// </summary>
    internal static string Normalize(string value)=>value is null ? "" : value.Length>200|| value.Any(char.IsControl) ? throw new ApiException(400,"child_search_invalid","Fraza wyszukiwania może mieć do 200 znaków i nie może zawierać znaków sterujących.") : value.Trim();
    /// <summary>
    /// A field qualifies only if it is native, passes the searchable policy, has no image or
    /// attachment editor, is not a date-progress field and has a scalar SQL type.
    /// </summary>
    internal static bool Eligible(LegacyFormShowTableColumn field) => field.NativePresent
        && SourceColumnPolicy.Searchable(field.Attributes)
        && field.Editor is not "image" and not "b64image" and not "attachment"
        && SourceDateProgress.Parse(field) is null && Scalar(field.Type);
    /// <summary>
    /// The first loop yields every field that owner resolves. The second loop adds the non-native
    /// fields with their search dependencies. Plan keeps only the first column of each name, so
    /// yield order decides which entry survives.
    /// </summary>
    internal static IEnumerable<Column> Columns(LegacyFormShowTable source,Func<LegacyFormShowTableColumn,Column> owner,Func<string,string,Column> dependency) {
        foreach (var field in source.Columns) if (owner(field) is {} column) yield return column;
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string view=source.ParentLink?.ChildTable??"";
        // Removes the child view prefix, so with view "orders" the name "orders.total" becomes
        // "total".
        string Logical(string name)=>name.StartsWith(view+".",StringComparison.OrdinalIgnoreCase)?name[(view.Length+1)..]:name;
        // For one specific child view, a predefined column's logical name is put into seen first,
        // so a non-native field with that name is skipped below.
        foreach (var definition in view switch {"g5_3_adzialanie_nowe_spolki"=>new[]{new Column("spolka_nazwa",Quote(view)+"."+Quote("spolka_nazwa"),"varchar(255)")},_=>Array.Empty<Column>()}) seen.Add(Logical(definition.Name));
        foreach (var field in source.Columns) {
            var logical=Logical(field.Name);
            // Native fields were handled in the first loop, and a logical name already in seen is
            // not yielded twice.
            if (field.NativePresent || !seen.Add(logical)) continue;
            // Falls back to resolving the full field name through dependency when owner gives
            // nothing.
            var column=owner(field)??dependency(field.Name,field.Type); if (column is null) continue;
            // The dependency is resolved by logical name, and null results are dropped, so
            // SearchDependencies may end up empty.
            yield return column with {SearchDependencies=new[]{dependency(logical,column.Type)}.Where(item=>item is not null).ToArray()!};
        }
    }
    /// <summary>
    /// Only the leading type keyword matters, with a word boundary after it: "varchar(255)" and
    /// "int unsigned" match, "blob" does not.
    /// </summary>
    internal static bool Scalar(string type)=>Regex.IsMatch(type,@"\A(?:varchar|char|text|longtext|mediumtext|tinytext|date|datetime|timestamp|time|year|tinyint|smallint|mediumint|int|integer|bigint|decimal|numeric|float|double|real|currency|bit|boolean)\b",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a blob physical type passes only when the declared type
    /// is textual: physical "blob" with declared "varchar(100)" gives true.
    /// </summary>
    internal static bool TextScalar(string physical,string declared)=>Scalar(physical) || Regex.IsMatch(physical,@"\A(?:tinyblob|blob|mediumblob|longblob)\b",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)
        && Regex.IsMatch(declared,@"\A(?:varchar|char|text|longtext|mediumtext|tinytext)\b",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the wrapped outer query together with criteria compiled against the inner
    /// projection's own expressions. When search is inactive, the SQL is returned unchanged with a
    /// 1=1 filter.
    /// </summary>
    internal static ReadFilter ApplyRead(string sql,LegacyFormShowTable source,string search,string table,SourceChildSearchOptions? options=null) {
        if (!Active(search,options)) return new(sql,new("1=1",Array.Empty<(string,object)>()));
        // First throws if the top-level parts include no SELECT or no FROM.
        var top=SourceReadTableQuery.TopLevel(sql);
        var select=top.First(part=>part.Text=="SELECT");
        var from=top.First(part=>part.Text=="FROM");
        // `select.Position+6` skips the keyword SELECT. The projection is the text between SELECT
        // and FROM, with a leading DISTINCT removed so it is not read as part of the first item.
        var projection=sql[(select.Position+6)..from.Position].Trim();
        projection=Regex.Replace(projection, @"\ADISTINCT\s+", "", RegexOptions.IgnoreCase);
        // Maps each output label to the expression that produces it, for example label "x" to
        // "t.a" for "t.a AS x".
        var projectedLabels=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        bool projectedStar=false;
        foreach (var item in SourceReadTableQuery.SplitProjection(projection)) {
            var expression=item.Trim();
            // Once the projection has a star, ResolveOwner may accept names it cannot find among
            // the labels.
            if (expression=="*" || Regex.IsMatch(expression,@"\A`?[A-Za-z_][A-Za-z0-9_]*`?\.\*\z")) { projectedStar=true; continue; }
            var aliasMatch=Regex.Match(expression,@"\s+AS\s+(?:`(?<name>[A-Za-z_][A-Za-z0-9_.]*)`|(?<name>[A-Za-z_][A-Za-z0-9_]*))\s*\z",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            var directMatch=Regex.Match(expression,@"\A(?:`?[A-Za-z_][A-Za-z0-9_]*`?\.)?`?(?<name>[A-Za-z_][A-Za-z0-9_]*)`?\z");
            // With an alias, the expression before AS is stored. A bare column such as "`t`.`a`"
            // is stored under "a" as written. Other items without AS are not recorded.
            if (aliasMatch.Success) projectedLabels[aliasMatch.Groups["name"].Value]=expression[..aliasMatch.Index].Trim();
            else if (directMatch.Success) projectedLabels[directMatch.Groups["name"].Value]=expression;
        }
        // Tries, in order: an exact label, an expression matching exactly one label, a short name
        // matching exactly one label, and finally the short name itself under a star. For example,
        // "orders.total" with label total mapped to "`orders`.`total`" resolves to "total" through
        // the expression match.
        string? ResolveOwner(string name) {
            var clean=name.Replace("`","");
            if (projectedLabels.ContainsKey(clean)) return clean;
            string[] byLabel=[.. projectedLabels.Where(pair=>pair.Value.Equals(name,StringComparison.OrdinalIgnoreCase) || pair.Value.Replace("`","").Equals(clean,StringComparison.OrdinalIgnoreCase)).Select(pair=>pair.Key)];
            if (byLabel.Length==1) return byLabel[0];
            string shortName=clean.Split('.').Last();
            string[] byShortName=[.. projectedLabels.Keys.Where(key=>key.Split('.').Last().Equals(shortName,StringComparison.OrdinalIgnoreCase))];
            if (byShortName.Length==1) return byShortName[0];
            return projectedStar && FormCatalog.ValidIdentifier(shortName) ? shortName : null;
        }
        string Logical(string label) {
            if (!label.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase)) return label;
            return label[(table.Length+1)..];
        }
        // Refers to the label on the derived table and is used in the outer WHERE.
        Column? OuterColumn(string name,string type){
            var owner=ResolveOwner(name); if (owner is null) return null;
            return new Column(Logical(owner),"`g5_child_search`."+Quote(owner),type);
        }
        // Refers to the inner expression so the criteria can run inside the original query. A name
        // found only through the star fallback becomes `table`.`name`.
        Column? DefinedColumn(string name,string type){
            var owner=ResolveOwner(name); if (owner is null) return null;
            var label=projectedLabels.GetValueOrDefault(owner,Quote(table)+"."+Quote(owner));
            return new Column(Logical(owner),label,type);
        }
        // Each Compile runs its own Plan, so parameter numbering starts again from zero for both
        // filters.
        var predicate=Compile(search,Columns(source,field=>OuterColumn(field.Name,field.Type),OuterColumn),options);
        var readCriteria=Compile(search,Columns(source,field=>DefinedColumn(field.Name,field.Type),DefinedColumn),options);
        var order=top.LastOrDefault(part=>part.Text=="ORDER");
        var limit=top.LastOrDefault(part=>part.Text=="LIMIT");
        string outerOrder="";
        if (order.Text!=null) {
            int end=limit.Text==null?sql.Length:limit.Position;
            // `order.Position+5` skips the keyword ORDER, and the regex then removes BY. The ORDER
            // BY text runs up to the LIMIT, or to the end of the SQL when there is none.
            string[] parts=[.. SourceReadTableQuery.SplitProjection(Regex.Replace(sql[(order.Position+5)..end].Trim(),@"\ABY\s+","",RegexOptions.IgnoreCase))];
            for (int index=0;index<parts.Length;index++) {
                string item=parts[index];
                // The lazy value group leaves a trailing ASC or DESC to the direction group, so
                // "total DESC" splits into "total" and " DESC".
                var match=Regex.Match(item.Trim(),@"\A(?<value>.*?)(?<direction>\s+(?:ASC|DESC))?\z",RegexOptions.IgnoreCase);
                var direction=match.Groups["direction"].Value;
                string value=match.Groups["value"].Value;
                string translated;
                // A positive ordinal such as "2" is copied unchanged. Anything else must resolve
                // to a projected label.
                if (int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out var number) && number>0) translated=number.ToString(CultureInfo.InvariantCulture);
                else {
                    var owner=ResolveOwner(value);
                    if (owner is null) throw Bad("Nie można zachować źródłowego ORDER BY przy wyszukiwaniu. Dodaj sortowane wyrażenie do projekcji z jednoznacznym AS.");
                    translated="`g5_child_search`."+Quote(owner);
                }
                parts[index]=translated+direction;
            }
            outerOrder=" ORDER BY "+string.Join(',',parts);
        }
        // Without LIMIT, the inner ORDER BY is dropped because the outer query reapplies it. With
        // LIMIT, the inner SQL is kept whole so the same rows are limited.
        string inner=order.Text!=null&&limit.Text==null?sql[..order.Position].TrimEnd():sql;
        return new($"SELECT * FROM ({inner}) AS `g5_child_search` WHERE {predicate.Sql}{outerOrder}",readCriteria);
    }
    /// <summary>
    /// Allows letters, digits, underscores and dots, so "a.b" is quoted as the single identifier
    /// `a.b`. Any other name raises a 422 error.
    /// </summary>
    private static string Quote(string name) {
        if (!Regex.IsMatch(name,@"\A[A-Za-z_][A-Za-z0-9_.]*\z",RegexOptions.CultureInvariant)) throw new ApiException(422,"child_search_unsupported","Niepoprawna nazwa kolumny projekcji wyszukiwania.");
        return "`"+name+"`";
    }
    private static ApiException Bad(string text)=>new(422,"child_search_unsupported",text);
    /// <summary>
    /// Search counts as active when the normalized phrase is non-empty or any advanced rule or
    /// column filter is present. Normalize still throws on invalid input here.
    /// </summary>
    internal static bool Active(string search,SourceChildSearchOptions? options)=>Normalize(search).Length>0 || options?.Advanced?.Count>0 || options?.ColumnFilters?.Count>0;
    internal static Filter Compile(string search,IEnumerable<Column> columns,SourceChildSearchOptions? options=null) => Active(search,options)?Plan(search,columns,options).Filter:new("1=1",Array.Empty<(string,object)>());
    /// <summary>
    /// Columns have empty SQL and use the part after the last dot as their name, so the test reads
    /// rows keyed by short column name.
    /// </summary>
    internal static Func<IReadOnlyDictionary<string,string>,bool> Memory(LegacyFormShowTable source,string search,SourceChildSearchOptions? options=null)
        => Active(search,options)?Plan(search,Columns(source,field=>new Column(field.Name.Split('.').Last(),"",field.Type),(name,type)=>new Column(name,"",type)),options).Test:_=>true;
    
    /// <summary>
    /// Holds the SQL fragment and its equivalent row test together, so both filters are built from
    /// the same decisions.
    /// </summary>
    private sealed record Clause(string Sql,Func<IReadOnlyDictionary<string,string>,bool> Test);
    private static(Filter Filter,Func<IReadOnlyDictionary<string,string>,bool> Test) Plan(string search,IEnumerable<Column> source,SourceChildSearchOptions? supplied) {
        string text=Normalize(search);
        // Without options, the three leading flags are true and all lists are null.
        var options=supplied??new SourceChildSearchOptions(true,true,true,null,null,null);
        var columns=source.GroupBy(column=>column.Name,StringComparer.OrdinalIgnoreCase).Select(group=>group.First()).ToArray();
        var byName=columns.ToDictionary(column=>column.Name,StringComparer.OrdinalIgnoreCase);
        // More than 128 columns, fields or column filters, or more than 8 advanced rules, raises a
        // 422 error.
        if (columns.Length>128 || options.Fields?.Count>128 || options.Advanced?.Count>8 || options.ColumnFilters?.Count>128) throw Bad("Przekroczono limit pól lub warunków wyszukiwania.");
        if (options.Fields?.Any(name=>name is null||!byName.ContainsKey(name))==true) throw Bad("Wybrane pole wyszukiwania nie należy do dostępnej projekcji tabeli.");
        var parameters=new List<(string,object?)>();
        var regexes=new Dictionary<string,Regex>(StringComparer.Ordinal);
        // An equal value reuses its existing parameter, so the same pattern used twice binds once
        // as @g5_child_search0.
        string Literal(object? value){
            int existing=parameters.FindIndex(p=>Equals(p.Item2,value));
            if (existing>=0) return parameters[existing].Item1;
            string name="@g5_child_search"+parameters.Count;
            parameters.Add((name,value)); return name;
        }
        // Translates a LIKE pattern with '=' as the escape character into an anchored regex. %
        // matches any run of code points and _ matches exactly one, with a surrogate pair counted
        // as one. Results are cached per pattern and evaluated non-backtracking with a 100 ms
        // timeout.
        Regex Wildcard(string pattern){
            if (regexes.TryGetValue(pattern,out var existing)) return existing;
            StringBuilder result=new("\\A");
            for (int index=0;index<pattern.Length;index++) {
                char current=pattern[index];
                if (current=='=' && index+1<pattern.Length) result.Append(Regex.Escape(pattern[++index].ToString()));
                else if (current=='%') result.Append("(?:[\\uD800-\\uDBFF][\\uDC00-\\uDFFF]|[^\\uD800-\\uDBFF])*");
                else if (current=='_') result.Append("(?:[\\uD800-\\uDBFF][\\uDC00-\\uDFFF]|[^\\uD800-\\uDBFF])");
                else result.Append(Regex.Escape(current.ToString()));
            }
            result.Append("\\z");
            return regexes[pattern]=new(result.ToString(),RegexOptions.IgnoreCase|RegexOptions.CultureInvariant|RegexOptions.NonBacktracking,TimeSpan.FromMilliseconds(100));
        }
        Clause Pattern(Column column,string pattern,bool negative=false){
            Regex value=Wildcard(pattern);
            // In memory, a missing value never matches, not even for NOT LIKE, which mirrors SQL
            // where NULL NOT LIKE is not true.
            return new(TextFolded(column.Sql)+(negative?" NOT LIKE ":" LIKE ")+TextFolded(Literal(pattern))+" ESCAPE '='",
                row=>TextValue(row,column) is {} raw && negative != value.IsMatch(raw));
        }
        Clause Word(Column column,string word,bool inside) {
            // The column and each dependency are searched with the same word. They are combined
            // with OR, but with AND when the word starts with '!', so an exclusion must hold
            // everywhere.
            if (column.SearchDependencies.Count>0) return Joined(new[]{column with{SearchDependencies=Array.Empty<Column>()}}.Concat(column.SearchDependencies).Select(item=>Word(item,word,inside)),word.StartsWith('!'));
            // A leading "==" asks for exact case-insensitive equality with the rest of the word.
            if (word.StartsWith("==",StringComparison.Ordinal)) {
                return new($"{TextFolded(column.Sql)}={TextFolded(Literal(word[2..]))}",
                    row=>TextValue(row,column) is {} raw && raw.Equals(word[2..],StringComparison.OrdinalIgnoreCase));
            }
            bool negative=word.StartsWith('!');
            // "!=ab" excludes exactly "ab", "!ab" excludes anything containing it, and "=ab"
            // matches the prefix "ab%". A plain word becomes "%ab%" when inside is set and "ab%"
            // otherwise.
            string pattern=word.StartsWith("!=",StringComparison.Ordinal)?TextPattern(word[2..]):negative?"%"+TextPattern(word[1..])+"%":word.StartsWith('=')?TextPattern(word[1..])+"%":(inside?"%":"")+TextPattern(word)+"%";
            return Pattern(column,pattern,negative);
        }
        bool Selected(Column column)=>options.Fields is null || options.Fields.Contains(column.Name,StringComparer.OrdinalIgnoreCase);
        // With no selected columns, the word never matches. Exclusion words must hold in every
        // column, while other words need only one.
        Clause Everywhere(string word) {
            var chosen=columns.Where(Selected).ToArray();
            if (chosen.Length==0) return new("1=0",_=>false);
            bool excluded=word.StartsWith('!');
            // Inside-word matching uses the whole phrase length, so a one-character phrase matches
            // only at the start of a value.
            return Joined(chosen.Select(column=>Word(column,word,options.InsideWords && text.Length>1)),excluded);
        }
        var groups=new List<Clause>();
        // Splits on whitespace and keeps at most 64 words. AllWords chooses between requiring
        // every word and requiring any word.
        var words=(options.SplitWords?text.Split(default(char[]),StringSplitOptions.RemoveEmptyEntries):new[]{text}).Where(word=>word.Length>0).Take(64).ToArray();
        if (words.Length>0) groups.Add(Joined(words.Select(Everywhere),options.AllWords));
        foreach (var item in options.ColumnFilters??Array.Empty<SourceChildColumnSearch>()) {
            // An unknown field or a null field, filter or value raises a 422 error.
            if (item is null||item.Field is null ||item.Value is null || !byName.TryGetValue(item.Field,out var column)) throw Bad("Niepoprawne pole filtra kolumny.");
            var value=Normalize(item.Value);
            // Column filters always match inside values, and each one is ANDed with the other
            // groups.
            if (value.Length>0) groups.Add(Word(column,value,true));
        }
        var advanced=new List<List<Clause>>();
        foreach (var rule in options.Advanced??Array.Empty<SourceChildSearchRule>()) {
            if (rule is null||rule.Field is null||rule.Value is null||!byName.TryGetValue(rule.Field,out var column)||rule.Join is not("and"or"or")||rule.Operator is not("contains"or"notContains"or"eq"or"ne"or"ge"or"gt"or"le"or"lt"or"empty"or"notEmpty")) throw Bad("Niepoprawny warunek zaawansowany wyszukiwania.");
            var value=Normalize(rule.Value); bool blank=value.Length==0;
            // A blank value drops the rule, except for empty, notEmpty and ne, where blank means
            // "not empty".
            if (blank && rule.Operator is not("empty"or"notEmpty"or"ne")) continue;
            // The literal text '' stands for the empty string: eq '' means empty, and ne with ''
            // or a blank value means notEmpty.
            bool empty=rule.Operator=="empty"||(value=="''"&&rule.Operator=="eq"); bool notEmpty=rule.Operator=="notEmpty"||((value=="''"||value=="")&&rule.Operator=="ne");
            Clause clause;
            if (empty||notEmpty) {
                // Empty means NULL or an empty string after folding. In memory, a missing key
                // counts as empty.
                clause=new($"({column.Sql}{(empty?" IS NULL OR ":" IS NOT NULL AND ")}{TextFolded(column.Sql)}{(empty?"=''":"<>''")})",
                    row=>notEmpty ? !string.IsNullOrEmpty(TextValue(row,column)) : string.IsNullOrEmpty(TextValue(row,column)));
            }
            else if (rule.Operator is "contains" or "notContains") clause=Pattern(column,"%"+TextPattern(value)+"%",rule.Operator=="notContains");
            else {
                // The type is checked by substring, and numeric wins over date: "tinyint" is
                // numeric and "datetime" is date.
                bool numeric=Regex.IsMatch(column.Type,"int|decimal|double|float|number|quantity|price|currency|numeric|real",RegexOptions.IgnoreCase);
                bool date=!numeric && Regex.IsMatch(column.Type,"date|time",RegexOptions.IgnoreCase);
                object? Typed(string? value) {
                    if (value is null) return null;
                    if (numeric) {
                        // Whitespace is removed and a comma becomes a dot, so "1 234,5" parses as
                        // 1234.5. "1,234.5" becomes "1.234.5" and fails.
                        if (!decimal.TryParse(Regex.Replace(value,@"\s"," ").Replace(" ","").Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out var amount)) return null;
                        return amount;
                    }
                    if (date) {
                        // A timezone-less value is taken as UTC, and the result is converted to
                        // UTC.
                        if (!DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out var moment)) return null;
                        return moment.UtcDateTime;
                    }
                    return value;
                }
                var right=Typed(value);
                string comparison=rule.Operator switch {"eq"=>"=","ne"=>"<>","ge"=>">=","le"=>"<=","gt"=>">",_=>"<"};
                // A value that cannot be parsed yields 1=0. Numbers and dates compare raw columns
                // to typed parameters, while text compares folded forms.
                clause=right is null?new Clause("1=0",_=>false):new Clause((numeric||date?column.Sql:TextFolded(column.Sql))+comparison+(numeric||date?Literal(right):TextFolded(Literal(right))),row=>{
                    // A row value that cannot be parsed makes the rule fail rather than throw.
                    var left=Typed(TextValue(row,column)); if (left is null) return false;
                    int order=numeric?((decimal)left).CompareTo((decimal)right):date?((DateTime)left).CompareTo((DateTime)right):StringComparer.OrdinalIgnoreCase.Compare((string)left,(string)right);
                    return rule.Operator switch {"eq"=>order==0,"ne"=>order!=0,"ge"=>order>=0,"le"=>order<=0,"gt"=>order>0,_=>order<0};
                });
            }
            // "and" opens a new group and "or" joins the current one, with the first rule always
            // opening one. Rules A(and), B(or), C(and) give (A OR B) AND C.
            if (advanced.Count==0 || rule.Join=="and") advanced.Add(new());
            advanced[^1].Add(clause);
        }
        groups.AddRange(advanced.Select(group=>Joined(group,false)));
        // All groups are ANDed. With no groups, the result is 1=1 and the test always passes.
        var result=Joined(groups,true);
        return (new(result.Sql,parameters),result.Test);
    }
    /// <summary>
    /// Text is converted to utf8mb4 and lowercased, then compared under binary collation.
    /// </summary>
    internal static string TextFolded(string sql)=>"LOWER(CONVERT(("+sql+") USING utf8mb4)) COLLATE utf8mb4_bin";
    /// <summary>
    /// A missing column yields null, which fails every test except the empty check.
    /// </summary>
    internal static string? TextValue(IReadOnlyDictionary<string,string> row,Column column)=>row.GetValueOrDefault(column.Name);
    /// <summary>
    /// A backslash makes the next character literal, and escaped %, _ or = get '=' in front. A bare
    /// '=' is doubled, while unescaped % and _ stay wildcards. "a\%b=" becomes "a=%b==", and a
    /// trailing backslash is kept as is.
    /// </summary>
    internal static string TextPattern(string value) {
        var pattern=new StringBuilder();
        for (int index=0;index<value.Length;index++) {
            var current=value[index]; if (current=='\\' && index+1<value.Length){ current=value[++index]; if (current is '%'or'_'or'=') pattern.Append('='); pattern.Append(current); continue; }
            if (current=='=') pattern.Append('='); pattern.Append(current);
        }
        return pattern.ToString();
    }    
    private static Clause Joined(IEnumerable<Clause> values,bool all) {
        var clauses=values.ToArray();
        // An empty AND gives 1=1 and always passes. An empty OR gives 1=0 and never passes.
        return clauses.Length==0?new(all?"1=1":"1=0",_=>all):new("("+string.Join(all?" AND ":" OR ",clauses.Select(clause=>clause.Sql))+")",row=>all?clauses.All(clause=>clause.Test(row)):clauses.Any(clause=>clause.Test(row)));
    }
    internal sealed record Filter(string Sql,IReadOnlyList<(string Name,object? Value)> Parameters);
    internal sealed record ReadFilter(string Sql,Filter RawPredicate);
    internal sealed record Column(string Name,string Sql,string Type){
        /// <summary>
        /// Extra columns that Word searches together with this one. Word removes them from the copy
        /// it searches, so expansion happens only once.
        /// </summary>
        internal IReadOnlyList<Column> SearchDependencies{get;init;}=Array.Empty<Column>();
    }
}
