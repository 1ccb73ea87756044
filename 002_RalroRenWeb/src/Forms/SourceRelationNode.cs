using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Literal relation condition; the column flags are needed only while parsing target references.</summary>
internal sealed record SourceRelationNode(string Sql, bool Bound=false,bool Parent=false,bool Field=false,(string Table,string Field)? Reference=default,
    bool Id=false,string? TextParentParameter=null);
/// <summary>Whitelisted recursive predicate grammar; failures never leak the fragment.</summary>
internal sealed class SourceRelationPredicate
{
    /// <summary>Token stream consumed by the recursive-descent evaluator.</summary>
    private readonly List<string> tokens=new();
    private int index;
    /// <summary>Current descent level; deep expressions fail closed before recursion can grow unbounded.</summary>
    private int depth;
    /// <summary>All relationship tables, in alias order valid for the current analysis step.</summary>
    private readonly IReadOnlyList<string> tables;
    /// <summary>Table used for unqualified field names.</summary>
    private readonly string main;
    /// <summary>Bound values, each referenced once and never inlined in the returned SQL fragment.</summary>
    private readonly List<(string Name,object? Value)> parameters;
    /// <summary>Every catalog field the expression may read; query execution adds only these fields.</summary>
    private readonly List<(string Table,string Field)> refs;
    /// <summary>Ordered native token values reconstructed from current and saved parent UI state.</summary>
    private readonly List<SourceJoinedRelation.ContextParameter> contextual;
    /// <summary>Whether any context placeholder appeared in the expression.</summary>
    internal bool ParentSeen;
    /// <summary>Exact child table/field that must equal the parent target identifier.</summary>
    private readonly (string Table,string Field)? requiredScope;
    /// <summary>Detail views use anchored comparisons whose scope is established by the saved selection.</summary>
    private readonly bool exactParent;
    /// <summary>Source table of each inherited field name in a joined relation.</summary>
    private readonly IReadOnlyDictionary<string,string>? joinedFields;
    /// <summary>Inherited field names used without a table qualifier in the source relation.</summary>
    private readonly List<string>? unqualified;
    /// <summary>Legacy text parent variables also contain numeric identifiers; substitute the typed child path only there.</summary>
    private readonly bool adaptParentText;
    /// <summary>Equality predicates can be promoted to SQL joins; all other operators must filter inside the flat query.</summary>
    internal bool EqualityJoin=true;
    /// <summary>Equality comparisons between a parent identifier and a child field.</summary>
    internal List<SourceJoinedRelation.ParentComparison> ParentComparisons=new();
    /// <summary>Quote a catalog identifier.</summary>
    private static string Q(string name)=>DatabaseSession.Identifier(name);
    /// <summary>Fail closed without exposing the predicate text.</summary>
    private static ApiException Unsupported()=>new(422,"child_query_unsupported",
        "Nieobsługiwany warunek relacji SQL lub brak jednoznacznego powiązania z rodzicem.");
    /// <summary>Quoted context substitutions, case-insensitively.</summary>
    private static readonly Regex ContextToken=new(
        @"\$?:(?<name>[A-Za-z_][A-Za-z0-9_.]*):|%(?<identity>idu|idod)%",RegexOptions.IgnoreCase);
    /// <summary>Maximal-munch tokenizer for the complete whitelisted relation grammar.</summary>
    private static readonly Regex Token=new(
        @"\G\s*(?<token>\$?:[A-Za-z_][A-Za-z0-9_.]*:|%(?:idu|idod)%|'(?:[^']|'')*'|[+-]?[0-9]+(?:\.[0-9]+)?|`[a-zA-Z_][a-zA-Z0-9_]*`|[a-zA-Z_][a-zA-Z0-9_]*|<>|!=|>=|<=|[().,=<>])",
        RegexOptions.IgnoreCase);
    /// <summary>Tokenize immediately and reject incomplete input.</summary>
    internal SourceRelationPredicate(string text,IReadOnlyList<string> tables,string main,
        List<(string,object?)> parameters,List<(string,string)> refs,List<SourceJoinedRelation.ContextParameter> contextual,
        (string Table,string Field)? requiredScope=null,bool exactParent=false,
        IReadOnlyDictionary<string,string>? joinedFields=null,List<string>? unqualified=null,bool adaptParentText=false)
    {
        (this.tables,this.main,this.parameters,this.refs,this.contextual)=(tables,main,parameters,refs,contextual);
        this.requiredScope=requiredScope;
        this.exactParent=exactParent;
        this.joinedFields=joinedFields;
        this.unqualified=unqualified;
        this.adaptParentText=adaptParentText;
        // The replacement runs before the length check, so the limit applies to the text as it
        // will be tokenized.
        text=text.Replace("[[]]","<>",StringComparison.Ordinal);// Pascal escapes '<>' inside a quoted template.
        if(text.Length>8000 || text.Length==0)throw Unsupported();
        // Trailing whitespace is skipped by the bound rather than matched, so a blank tail never
        // produces a failed match.
        for(int at=0;at<text.TrimEnd().Length;)
        {
            // Every token pattern is anchored with \G at the position reached so far, so unknown
            // characters between tokens cannot be silently skipped.
            Match match=Token.Match(text,at);
            if(!match.Success)throw Unsupported();
            tokens.Add(match.Groups["token"].Value);
            // Each match starts at the previous match's end, so the loop always advances and stops
            // after at most 1000 tokens.
            at=match.Index+match.Length;
            if(tokens.Count>1000)throw Unsupported();
        }
    }
    /// <summary>Token predicates with exact ASCII keyword/symbol matching.</summary>
    private bool Is(string value)=>index<tokens.Count && tokens[index].Equals(value,StringComparison.OrdinalIgnoreCase);
    private bool Eat(string value)
    {
        if(!Is(value))return false;
        index++;
        return true;
    }
    /// <summary>Return the current raw token before advancing; required rather than accepting absent input.</summary>
    private string Take()
    {
        if(index>=tokens.Count)throw Unsupported();
        return tokens[index++];
    }
    /// <summary>Evaluate the whole grammar and require complete token consumption.</summary>
    internal SourceRelationNode Parse()
    {
        // A partial parse is rejected; stray trailing tokens would otherwise be dropped from the
        // SQL.
        SourceRelationNode node=Or();
        if(index!=tokens.Count)throw Unsupported();
        return node;
    }
    /// <summary>Parse a single comparable operand without recording ordinary bound columns.</summary>
    internal SourceRelationNode ValueOnly()
    {
        SourceRelationNode node=Value();
        if(index!=tokens.Count)throw Unsupported();
        return node;
    }
    /// <summary>Boolean disjunction used by source filters; every unsupported token fails the whole expression.</summary>
    private SourceRelationNode Or()
    {
        SourceRelationNode left=And();
        while(Eat("OR"))
        {
            // Any disjunction makes the predicate unsuitable for promotion to a join.
            EqualityJoin=false;
            SourceRelationNode right=And();
            // A disjunction is bound only when both branches are, because either side alone may
            // satisfy it.
            left=new("("+left.Sql+" OR "+right.Sql+")",left.Bound&&right.Bound);
        }
        return left;
    }
    /// <summary>Conjunction productions.</summary>
    private SourceRelationNode And()
    {
        SourceRelationNode left=Compare();
        while(Eat("AND"))
        {
            SourceRelationNode right=Compare();
            // A conjunction is bound when either side is, since that side's condition always
            // applies.
            left=new("("+left.Sql+" AND "+right.Sql+")",left.Bound||right.Bound);
        }
        return left;
    }
    /// <summary>Comparison between one parent expression and one ordinary child field. Child columns never become parameters.</summary>
    private SourceRelationNode Compare()
    {
        // A comparison is scoped only when the child operand is the plain required column, not a
        // cast or IFNULL wrapper, so the generated SQL text must equal the quoted reference.
        bool Scoped(SourceRelationNode owner,SourceRelationNode column)=>
            owner.Id && column.Reference is { } r && requiredScope is { } scope &&
            r.Table.Equals(scope.Table,StringComparison.OrdinalIgnoreCase) &&
            r.Field.Equals(scope.Field,StringComparison.OrdinalIgnoreCase) &&
            column.Sql==Q(r.Table)+"."+Q(r.Field);
        static bool Exact(SourceRelationNode owner,SourceRelationNode column)=>
            owner.Id && column.Reference is { } id &&
            column.Sql==Q(id.Table)+"."+Q(id.Field);
        if(Eat("NOT"))
        {
            // NOT and parentheses share the same depth counter as values, capping nesting at 32
            // levels.
            if(++depth>32)throw Unsupported();
            SourceRelationNode operand=Compare();depth--;
            EqualityJoin=false;
            return new("(NOT "+operand.Sql+")");
        }
        if(Eat("("))
        {
            if(++depth>32)throw Unsupported();
            SourceRelationNode nested=Or();
            if(!Eat(")"))throw Unsupported();
            // Depth is restored only on success; a failure throws and discards the parser.
            depth--;
            return nested;
        }
        SourceRelationNode left=Value();
        if(Eat("IS"))
        {
            bool notNull=Eat("NOT");
            if(!Eat("NULL"))throw Unsupported();
            return new("("+left.Sql+(notNull?" IS NOT NULL)":" IS NULL)"));
        }
        // NOT here can introduce only IN, BETWEEN or LIKE; a negation before any other operator is
        // rejected below.
        bool negation=Eat("NOT");
        if(Eat("IN"))
        {
            EqualityJoin=false;
            if(!Eat("("))throw Unsupported();
            List<SourceRelationNode> values=new(){Value()};
            while(Eat(","))
            {
                // An IN list holds at most 100 values.
                if(values.Count>=100)throw Unsupported();
                values.Add(Value());
            }
            if(!Eat(")"))throw Unsupported();
            return new("("+left.Sql+(negation?" NOT IN (":" IN (")+string.Join(',',values.Select(value=>value.Sql))+"))");
        }
        if(Eat("BETWEEN"))
        {
            EqualityJoin=false;
            SourceRelationNode lower=Value();
            if(!Eat("AND"))throw Unsupported();
            SourceRelationNode upper=Value();
            return new("("+left.Sql+(negation?" NOT BETWEEN ":" BETWEEN ")+lower.Sql+" AND "+upper.Sql+")");
        }
        bool like=Eat("LIKE");
        if(negation && !like)throw Unsupported();
        // Without LIKE, the operator is the next raw token and is checked against the whitelist on
        // the next line before being written into SQL.
        string operation=like?negation?"NOT LIKE":"LIKE":Take();
        if(operation is not ("<>" or "<=" or "!=" or ">=" or "<" or "=" or ">") && !like)throw Unsupported();
        SourceRelationNode right=Value();
        // Only equality that involves at least one column stays eligible for a join.
        if(operation!="=" || (!left.Field && !right.Field))EqualityJoin=false;
        // The parent link rule tightens by mode: with a required scope, only the exact child
        // column matches; in detail views, any plain column equal to an identifier matches;
        // otherwise equality or LIKE between a context value and any field matches.
        bool parentRelation=requiredScope is not null
            ? operation=="=" && (Scoped(left,right)||Scoped(right,left))
            : exactParent
                ? operation=="=" && (Exact(left,right)||Exact(right,left))
                : (operation=="=" || operation=="LIKE")
                    && ((left.Parent && right.Field) || (right.Parent && left.Field));
        // Record literal child comparisons independently of SQL binding rules;
        // the navigation layer decides whether it is a document filter or a
        // detail scope.
        if(operation=="=")
        {
            // Every equality between an identifier and a field is recorded, even when it does not
            // count as the parent relation.
            bool leftId=left.Id,rightId=right.Id;
            if(leftId && right.Field || rightId && left.Field)
            {
                SourceRelationNode owner=leftId?left:right;
                SourceRelationNode column=leftId?right:left;
                var reference=column.Reference??throw Unsupported();
                // The typed text parameter is used only for an unwrapped column compared with a
                // CHAR-cast identifier.
                string? text=Exact(owner,column)?owner.TextParentParameter:null;
                ParentComparisons.Add(new(reference.Table,reference.Field,text,column.Sql));
                // The cast wrapper is dropped so the column is compared with the original numeric
                // parameter.
                if(text is not null)return new("("+column.Sql+" = "+text+")",parentRelation);
            }
        }
        return new("("+left.Sql+" "+operation+" "+right.Sql+")",parentRelation);
    }
    /// <summary>Return one literal or optionally table-qualified identifier.</summary>
    private SourceRelationNode Value()
    {
        // The finally block restores depth on both return and throw, keeping the counter balanced
        // for sibling values.
        if(++depth>32)throw Unsupported();
        try{return CoreValue();}finally{depth--;}
    }
    /// <summary>Parse a value at a bounded depth.</summary>
    private SourceRelationNode CoreValue()
    {
        // NOW(), YEAR(field), legacy CAST(... AS INT), ifnull(parent.field,null)
        if(Eat("NOW"))
        {
            if(!Eat("(") || !Eat(")"))throw Unsupported();
            return new("NOW()");
        }
        if(Eat("YEAR"))
        {
            if(!Eat("("))throw Unsupported();
            SourceRelationNode operand=Value();
            if(!Eat(")"))throw Unsupported();
            return new("YEAR("+operand.Sql+")");
        }
        if(Eat("CAST"))
        {
            if(!Eat("("))throw Unsupported();
            SourceRelationNode operand=Value();
            if(!Eat("AS"))throw Unsupported();
            string type=Take().ToUpperInvariant();
            if(type is not ("INT"or"INTEGER"or"SIGNED"or"UNSIGNED"or"CHAR")||!Eat(")"))throw Unsupported();
            // Keep the typed parent parameter when a numeric identifier is cast to text.
            string? preserved=adaptParentText&&type=="CHAR"&&operand.Id &&
                contextual[^1].Numeric&&contextual[^1].Name==operand.Sql?operand.Sql:null;
            SourceRelationNode cast=operand with
            {Sql="CAST("+operand.Sql+" AS "+(type is "INT"or"INTEGER"?"SIGNED":type)+")",
             TextParentParameter=preserved};
            return cast;
        }
        if(Eat("ifnull"))
        {
            if(!Eat("("))throw Unsupported();
            SourceRelationNode first=Value();
            // IFNULL must wrap a column and fall back to a non-column value, so the result still
            // refers to one catalog field.
            if(!first.Field || !Eat(","))throw Unsupported();
            SourceRelationNode fallback=Value();
            if(fallback.Field||fallback.Parent||!Eat(")"))throw Unsupported();
            return new("IFNULL("+first.Sql+","+fallback.Sql+")",Field:true,Reference:first.Reference);
        }
        string text=Take();
        if(text.Equals("NULL",StringComparison.OrdinalIgnoreCase))return new("NULL");
        bool quoted=text.StartsWith('\'');
        // Quotes are removed and doubled quotes are unescaped only for quoted tokens; other tokens
        // are kept unchanged.
        string raw=quoted?text[1..^1].Replace("''","'",StringComparison.Ordinal):text;
        // A value holding native context placeholders is not an SQL literal;
        // the whole value becomes one context parameter and the flat join
        // produces the SQL comparison.
        MatchCollection contextTokens=ContextToken.Matches(raw);
        if(contextTokens.Count>0)
        {
            // Parameter names follow the list count: the first context value becomes @ctx0, the
            // next @ctx1.
            ParentSeen=true;string name="@ctx"+contextual.Count;
            // An unquoted placeholder is marked numeric; a quoted one is text.
            contextual.Add(new(name,raw,!text.StartsWith('\'')));
            string expression=name;
            // An identifier is a single placeholder filling the whole value, for example ':id:'
            // but not 'x:id:'.
            bool whole=contextTokens.Count==1 && contextTokens[0].Length==raw.Length;
            bool identifier=whole
                && contextTokens[0].Groups["name"].Value.ToLowerInvariant() is "id" or "relid" or "form.id";
            return new(expression,Parent:true,Id:identifier);
        }
        // Quoted strings and numbers always become parameters, so no literal text reaches the SQL.
        if(quoted || decimal.TryParse(text,System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,out _))
        {string name="@q"+parameters.Count;parameters.Add((name,SourceChildRelation.Literal(text)));return new(name);}
        text=text.Trim('`');
        if(!FormCatalog.ValidIdentifier(text))throw Unsupported();
        string table=main,field=text;
        // A qualifier must name one of the relation tables; otherwise the whole expression fails.
        if(Eat("."))
        {table=text;field=Take().Trim('`');}
        else if(joinedFields?.TryGetValue(field,out string? source)==true)
        {
            // An unqualified inherited field resolves to its joined source table.
            table=source;unqualified!.Add(field);
        }
        if(!tables.Contains(table)||!FormCatalog.ValidIdentifier(field))throw Unsupported();
        // Every accepted column is added to refs, which limits the fields a query may read.
        refs.Add((table,field));
        return new(Q(table)+"."+Q(field),Field:true,Reference:(table,field));
    }
}
