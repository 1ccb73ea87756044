/*
 * Turns the token list of one Pascal unit into a ParsedProgram holding the unit name, uses
 * imports, global variables and constants, raw type declarations and routines with parsed bodies.
 * The top-level loop walks declaration sections; routine headers seen in an interface section are
 * parsed and dropped, while implementation routines also get bodies. Each body is found by
 * counting begin/try/case against end, copied into its own token list ending in an End token, and
 * parsed by a second parser, so a body error becomes a routine diagnostic while the unit
 * continues. Other syntax errors throw a SyntaxFailure that ParseProgram records before it stops.
 * Statements and expressions use recursive descent with one shared nesting cap of 128, and binary
 * operators use precedence climbing over Priority.
 */
namespace RalroRen.Web.Pascal;

internal sealed class PascalParser(List<Token> tokens)
{
    private readonly List<Token> _tokens = tokens;
    /// <summary>
    /// Index of the next unread token; only Take and Match advance it.
    /// </summary>
    private int _position;
    /// <summary>
    /// Combined depth of ParseStatement and ParseExpression calls, so mixed nesting of statements
    /// and expressions counts against the same limit of 128.
    /// </summary>
    private int _nesting;
    /// <summary>
    /// Routine name put on diagnostics built by Failure; ParseHeader sets it and the unit loop
    /// clears it after each routine.
    /// </summary>
    private string? _routineName;
    /// <summary>
    /// Clamps to the last token, so lookahead past the end keeps seeing the final token;
    /// ParseRoutineBody appends an End-kind token to each body list so that this final token marks
    /// the end.
    /// </summary>
    private Token Current => _tokens[Math.Min(_position, _tokens.Count - 1)];
    private Token Take() => _tokens[_position++];
    /// <summary>
    /// Consumes the token only when it matches, so failed Match calls can be chained as
    /// alternatives without moving the position.
    /// </summary>
    private bool Match(string text) { if (!Current.Is(text)) return false; _position++; return true; }
    private Token Expect(string text) => Current.Is(text) ? Take() : throw Failure("syntax", "Oczekiwano elementu składni: " + text + ".");
    private Token Identifier() => Current.Kind == TokenKind.Identifier ? Take() : throw Failure("syntax", "Oczekiwano nazwy identyfikatora.");
    /// <summary>
    /// Only builds the exception; callers throw it. The position is that of the current token, the
    /// one that failed to match.
    /// </summary>
    private SyntaxFailure Failure(string code, string message) => new(new PascalDiagnostic(code, message, Current.Line, Current.Column, _routineName, null, Current.SourcePath));

    /// <summary>
    /// Always returns the program object; a unit-level syntax failure is stored as a diagnostic and
    /// ends the loop, so declarations after that point are absent from the result.
    /// </summary>
    internal ParsedProgram ParseProgram()
    {
        var program = new ParsedProgram();
        try
        {
            Expect("unit"); program.UnitName = Identifier().Text; Expect(";");
            // While this flag is true, routine headers are read for syntax only and never stored.
            var unitInterfaceOnly = Match("interface");
            while (Current.Kind != TokenKind.End)
            {
                if (Match("interface")) { unitInterfaceOnly = true; continue; }
                if (Match("implementation")) { unitInterfaceOnly = false; continue; }
                if (Match("uses"))
                {
                    do
                    {
                        // An entry may be a plain unit name or a quoted path; for uses SysUtils,
                        // 'lib/x.pas'; two imports are added and only the second is flagged as
                        // text.
                        if (Current.Kind != TokenKind.Identifier && Current.Kind != TokenKind.Text) throw Failure("syntax_import", "Oczekiwano nazwy jednostki lub względnej ścieżki uses.");
                        var unit = Take(); program.Imports.Add(new SourceImport(unit, unit.Text, unit.Kind == TokenKind.Text));
                        if (Match("in")) throw Failure("unsupported_import_alias", "Składnia uses ... in nie jest jeszcze obsługiwana.");
                    } while (Match(","));
                    Expect(";"); continue;
                }
                if (Current.Is("function") || Current.Is("procedure"))
                {
                    var routine = ParseHeader(); routine.Unit = program;
                    // An interface header has no body to read, so the routine is discarded and its
                    // name cleared so later diagnostics are not attributed to it.
                    if (unitInterfaceOnly) { _routineName = null; continue; }
                    ParseRoutineBody(routine);
                    _routineName = null;
                    // A repeated routine name adds a diagnostic, and the later routine replaces
                    // the earlier one in the dictionary.
                    if (!program.Routines.TryAdd(routine.Name, routine))
                    { program.Diagnostics.Add(new PascalDiagnostic("duplicate_routine", "Powtórzona nazwa funkcji lub procedury.", routine.At.Line, routine.At.Column, routine.Name)); program.Routines[routine.Name] = routine; }
                    continue;
                }
                if (Match("var"))
                {
                    // The boundary check ends the section at any section keyword such as function,
                    // begin or end.
                    while (Current.Kind == TokenKind.Identifier && !DeclarationBoundary(Current))
                    {
                        var names = new List<Token> { Identifier() };
                        while (Match(",")) names.Add(Identifier());
                        // ReadVariableType throws on an initializer, so var X: Integer = 5; stops
                        // the whole unit parse.
                        Expect(":"); var type = ReadVariableType();
                        Expect(";");
                        // Globals shares its keys with constants, so a variable named like an
                        // earlier constant also counts as a duplicate; the first entry is kept.
                        foreach (var name in names)
                            if (!program.Globals.TryAdd(name.Text, new Variable(name, name.Text, type)))
                                program.Diagnostics.Add(new PascalDiagnostic("duplicate_variable", "Powtórzona nazwa zmiennej globalnej.", name.Line, name.Column));
                    }
                    continue;
                }
                if (Match("type")) { ReadTypeDeclarations(program.Types); continue; }
                // With no routine, constants are stored as variant globals with their parsed
                // initializer.
                if (Match("const")) { ReadConstants(null, program); continue; }
                if (Current.Is("initialization") || Current.Is("finalization") || Current.Is("begin"))
                    throw Failure("unsupported_initialization", "Kod inicjalizacji lub finalizacji jednostki wymaga adaptera; nie można go pominąć.");
                // The unit must end with end. as its last token; anything after the dot is an
                // error.
                if (Match("end")) { Expect("."); if (Current.Kind != TokenKind.End) throw Failure("syntax", "Nadmiarowy kod po zakończeniu jednostki."); return program; }
                throw Failure("unsupported_declaration", "Deklaracja jednostki nie jest jeszcze obsługiwana.");
            }
            // Reached only when the tokens run out before end. appears.
            throw Failure("syntax", "Brak zakończenia jednostki end.");
        }
        catch (SyntaxFailure failure) { program.Diagnostics.Add(failure.Diagnostic); }
        return program;
    }

    /// <summary>
    /// Stores each type as its raw token list, not a parsed form. Tokens are collected up to a
    /// semicolon at depth zero; record and object open a level that end closes. For TPoint = record
    /// X, Y: Integer; end; the semicolon after Integer is at record depth 1 and is kept, end drops
    /// the depth to 0, and the next semicolon ends the declaration.
    /// </summary>
    private void ReadTypeDeclarations(Dictionary<string, SourceTypeDeclaration> target)
    {
        while (Current.Kind == TokenKind.Identifier && !DeclarationBoundary(Current))
        {
            var name = Identifier(); Expect("=");
            var tokens = new List<Token>();
            var record = 0; var paren = 0; var bracket = 0;
            while (!(Current.Is(";") && record == 0 && paren == 0 && bracket == 0))
            {
                // These keywords can never appear inside a type, so meeting one means the
                // declaration was not closed.
                if (Current.Kind == TokenKind.End || Current.Is("implementation") || Current.Is("initialization") || Current.Is("finalization") || Current.Is("begin"))
                    throw Failure("syntax_type", "Niedomknięta lub nieobsługiwana deklaracja typu Pascal.");
                var token = Take();
                if (token.Is("record") || token.Is("object")) record++;
                else if (token.Is("end")) { if (record == 0) throw Failure("syntax_type", "Nadmiarowe zakończenie deklaracji typu."); record--; }
                else if (token.Is("(")) paren++; else if (token.Is(")")) paren--;
                else if (token.Is("[")) bracket++; else if (token.Is("]")) bracket--;
                // Guards against negative depth from a stray closer and caps combined depth at 128
                // and one declaration at 20000 tokens.
                if (record < 0 || paren < 0 || bracket < 0 || record + paren + bracket > 128 || tokens.Count >= 20000) throw Failure("syntax_type", "Niepoprawne zagnieżdżenie lub przekroczony limit deklaracji typu.");
                tokens.Add(token);
            }
            // Rejects T = ; with no type tokens.
            if (tokens.Count == 0) throw Failure("syntax_type", "Pusta deklaracja typu Pascal.");
            Expect(";");
            // Unlike duplicate variables, a duplicate type throws, which ends the unit parse even
            // when it comes from a routine's type section.
            if (!target.TryAdd(name.Text, new SourceTypeDeclaration(name, name.Text, tokens.AsReadOnly())))
                throw Failure("duplicate_type", "Powtórzona nazwa typu Pascal.");
        }
    }

    private static bool DeclarationBoundary(Token token) => token.Is("function") || token.Is("procedure") || token.Is("implementation") || token.Is("interface") || token.Is("uses") || token.Is("var") || token.Is("type") || token.Is("const") || token.Is("initialization") || token.Is("finalization") || token.Is("begin") || token.Is("end");

    /// <summary>
    /// Returns the type as text. A single name ends at a semicolon, or for parameters also at ) or
    /// =. Otherwise only array forms or a name followed by [ are accepted; their tokens are joined
    /// with spaces, so string[20] gives "string [ 20 ]".
    /// </summary>
    private string ReadVariableType(bool parameter = false)
    {
        var first = QualifiedIdentifier();
        // && binds tighter than ||, so ) and = end the type only when parameter is true.
        if (Current.Is(";") || parameter && (Current.Is(")") || Current.Is("="))) return first.Text;
        if (!first.Is("array") && !Current.Is("["))
            throw Failure("unsupported_variable_declaration", "Inicjalizacja zmiennej lub deklaracja typu wymaga adaptera; nie można jej pominąć.");
        var parts = new List<string> { first.Text };
        var bracket = 0;
        // While inside brackets, a semicolon or ) does not end the type; at depth zero it does.
        while (!Current.Is(";") && (!parameter || !Current.Is(")")) || bracket != 0)
        {
            // An initializer or a section keyword inside the type means it was left unclosed or
            // carries a value, which is rejected.
            if (Current.Kind == TokenKind.End || DeclarationBoundary(Current) || Current.Is("=") || Current.Is(":=")) throw Failure("syntax_type", "Niepoprawna lub niedomknięta deklaracja typu zmiennej.");
            var token = Take();
            if (token.Is("[")) bracket++; else if (token.Is("]")) bracket--;
            if (bracket < 0 || bracket > 128 || parts.Count >= 512) throw Failure("syntax_type", "Niepoprawne zagnieżdżenie typu zmiennej.");
            parts.Add(token.Text);
        }
        // Dots are separate tokens and come out as " . " after the join; this turns "Unit . T"
        // back into "Unit.T".
        return string.Join(" ", parts).Replace(" . ", ".", StringComparison.Ordinal);
    }

    /// <summary>
    /// The value is parsed as an expression and also kept as its raw token range for routine
    /// constants. Routine constants go to Constants, where duplicates throw, and to Locals as
    /// variant variables; global constants go to Globals.
    /// </summary>
    private void ReadConstants(Routine? routine, ParsedProgram program)
    {
        while (Current.Kind == TokenKind.Identifier && !DeclarationBoundary(Current))
        {
            var name = Identifier(); Expect("=");
            var start = _position;
            var value = ParseExpression();
            // The range covers only the expression tokens; the closing semicolon is read
            // afterwards.
            var tokens = _tokens.GetRange(start, _position - start).AsReadOnly();
            Expect(";");
            var variable = new Variable(name, name.Text, "variant") { Initializer = value };
            if (routine is not null)
            {
                if (!routine.Constants.TryAdd(name.Text, new SourceConstantDeclaration(name, name.Text, tokens)))
                    throw Failure("duplicate_constant", "Powtórzona nazwa stałej Pascal.");
                routine.Locals.Add(variable);
            }
            else if (!program.Globals.TryAdd(name.Text, variable))
                throw Failure("duplicate_variable", "Powtórzona nazwa zmiennej lub stałej globalnej.");
        }
    }

    private Routine ParseHeader()
    {
        // The routine name is set before the parameters so header errors already carry it.
        var keyword = Take(); var name = Identifier().Text; _routineName = name;
        var parameters = new List<Variable>();
        var diagnostics = new List<PascalDiagnostic>();
        // An empty pair () is accepted and leaves the list empty.
        if (Match("(") && !Match(")"))
        {
            do
            {
                // out is read like var, and both set the reference flag.
                var isConst = Match("const"); var isRef = Match("var") || Match("out");
                var names = new List<Token> { Identifier() };
                // For reference groups, a repeated var before a later name is skipped.
                while (Match(",")) { if (isRef) Match("var"); names.Add(Identifier()); }
                // A parameter with no type annotation gets the type variant.
                var type = Match(":") ? ReadVariableType(true) : "variant";
                // Reference parameters still join the list with the reference flag set; the
                // diagnostic only marks them unsupported.
                if (isRef) diagnostics.Add(new PascalDiagnostic("unsupported_reference_parameter", "Parametry przekazywane przez var/out nie są jeszcze obsługiwane.", names[0].Line, names[0].Column, name, null, names[0].SourcePath) with { Subject = names[0].Text, ValueType = type });
                // The default value is parsed to move past it and then discarded; only a
                // diagnostic records it.
                if (Match("=")) { ParseExpression(); diagnostics.Add(new PascalDiagnostic("unsupported_default_parameter", "Parametr z wartością domyślną wymaga ustalenia kontraktu JVCL; nie przyjęto semantyki Delphi.", names[0].Line, names[0].Column, name, null, names[0].SourcePath) with { Subject = names[0].Text, ValueType = type }); }
                // An untyped name must be followed directly by ; or ), so (a b) fails here.
                if (type == "variant" && !Current.Is(";") && !Current.Is(")")) throw Failure("syntax", "Oczekiwano typu parametru lub końca jego deklaracji.");
                foreach (var item in names) parameters.Add(new Variable(item, item.Text, type, isConst, isRef));
            } while (Match(";"));
            Expect(")");
        }
        // Procedures get "void"; a function with no : gets "variant".
        var returnType = keyword.Is("function") ? ExpectReturnType() : "void";
        Expect(";");
        var routine = new Routine(keyword, name, returnType, parameters);
        // Header diagnostics are collected before the routine exists and copied in here.
        routine.Diagnostics.AddRange(diagnostics);
        return routine;
    }

    private string ExpectReturnType()
    {
        if (!Match(":")) return "variant";
        return QualifiedIdentifier().Text;
    }

    private void ParseRoutineBody(Routine routine)
    {
        // forward and external routines have no body; tokens up to the next semicolon are skipped
        // and the routine keeps a null Body.
        if (Match("forward") || Match("external"))
        {
            while (Current.Kind != TokenKind.End && !Match(";")) Take();
            routine.Diagnostics.Add(new PascalDiagnostic("unsupported_external", "Procedury forward/external nie są jeszcze obsługiwane.", routine.At.Line, routine.At.Column, routine.Name));
            return;
        }
        // Local sections may repeat in any order until begin; a nested routine or other content
        // fails at the begin check below, and that failure ends the unit parse.
        while (Current.Is("var") || Current.Is("const") || Current.Is("type"))
        {
            if (Match("const")) { ReadConstants(routine, routine.Unit); continue; }
            if (Match("type")) { ReadTypeDeclarations(routine.Types); continue; }
            Expect("var");
            while (!Current.Is("begin") && Current.Kind != TokenKind.End)
            {
                if (DeclarationBoundary(Current)) break;
                var names = new List<Token> { Identifier() };
                while (Match(",")) names.Add(Identifier());
                Expect(":");
                var type = ReadVariableType();
                Expect(";");
                foreach (var name in names) routine.Locals.Add(new Variable(name, name.Text, type));
            }
        }
        // This failure is not caught here, so it ends the whole unit parse.
        if (!Current.Is("begin")) throw Failure("unsupported_declaration", "Obsługiwane są obecnie proste deklaracje lokalne var i blok begin/end.");
        var start = _position;
        // begin, try and case each close with end, so counting them finds the matching end; repeat
        // closes with until and is not counted. For begin try x; finally y; end; end; the depth
        // goes 1, 2, 1, 0 and the loop stops after the second end.
        var depth = 0;
        do
        {
            if (Current.Kind == TokenKind.End) throw Failure("syntax", "Niedomknięty blok funkcji lub procedury.");
            var token = Take();
            if (token.Is("begin") || token.Is("try") || token.Is("case")) depth++;
            else if (token.Is("end")) depth--;
        } while (depth > 0);
        var bodyTokens = _tokens.GetRange(start, _position - start);
        // The added End token takes the position of the token after the body, normally its
        // semicolon.
        bodyTokens.Add(new Token(TokenKind.End, "", Current.Line, Current.Column));
        Expect(";");
        try
        {
            // A separate parser has its own position and nesting counter and a null routine name,
            // so the routine name is added to its diagnostic by the with expression below.
            var body = new PascalParser(bodyTokens);
            routine.Body = body.ParseStatement();
            // Tokens left over after the first statement mean the body was more than one
            // begin..end block.
            if (body.Current.Kind != TokenKind.End) throw body.Failure("syntax", "Nadmiarowy kod w bloku funkcji.");
        }
        catch (SyntaxFailure failure) { routine.Diagnostics.Add(failure.Diagnostic with { Routine = routine.Name }); }
    }

    private Statement ParseStatement()
    {
        // The finally block undoes the increment on every exit, thrown or not.
        if (++_nesting > 128) throw Failure("nesting_limit", "Przekroczono limit zagnieżdżenia składni Pascal.");
        try { return ParseStatementCore(); }
        finally { _nesting--; }
    }

    private Statement ParseStatementCore()
    {
        var at = Current;
        if (Match("begin"))
        {
            var values = new List<Statement>();
            while (!Current.Is("end"))
            {
                if (Current.Kind == TokenKind.End) throw Failure("syntax", "Niedomknięty blok begin/end.");
                if (Match(";")) continue;
                // A statement that consumes nothing, such as the EmptyStatement returned before
                // else, would otherwise loop forever; begin else end fails here.
                var before = _position;
                var statement = ParseStatement();
                if (_position == before) throw Failure("syntax", "Nieoczekiwany element w bloku begin/end.");
                values.Add(statement);
                // Only statements that end with an expression need a semicolon before the next
                // one; after a nested begin..end, case or try the next statement may follow
                // directly.
                if (!Match(";") && !Current.Is("end") && RequiresSeparator(statement)) throw Failure("syntax_semicolon", "Brak średnika przed wskazanym elementem w bloku begin/end.");
            }
            Expect("end"); return new Block(at, values);
        }
        if (Match("if"))
        {
            var condition = ParseExpression(); Expect("then");
            var whenTrue = ParseStatement();
            // The inner ParseStatement tries else first, so a dangling else binds to the innermost
            // if.
            var whenFalse = Match("else") ? ParseStatement() : null;
            return new Conditional(at, condition, whenTrue, whenFalse);
        }
        if (Match("exit"))
        {
            if (Current.Is("(")) throw Failure("unsupported_exit", "Obsługiwana jest obecnie instrukcja exit bez argumentów.");
            return new ExitStatement(at);
        }
        if (Match("while")) { var condition = ParseExpression(); Expect("do"); return new WhileStatement(at, condition, ParseStatement()); }
        if (Match("for"))
        {
            var name = Identifier().Text; Expect(":="); var start = ParseExpression();
            var down = Match("downto"); if (!down) Expect("to");
            var end = ParseExpression(); Expect("do");
            return new ForStatement(at, name, start, end, down, ParseStatement());
        }
        // Statements are read up to until, then the condition follows.
        if (Match("repeat")) { var values = ParseUntil("until"); Expect("until"); return new RepeatStatement(at, values, ParseExpression()); }
        if (Match("try"))
        {
            var values = ParseUntil("finally", "except");
            var finalizer = Match("finally"); if (!finalizer) Expect("except");
            // Typed handlers: on E: EConvertError do gives binding E and type EConvertError, while
            // on Exception do leaves the binding null.
            if (!finalizer && Current.Is("on"))
            {
                var handlers = new List<ExceptHandler>();
                while (Match("on"))
                {
                    var onAt = Current; var first = QualifiedIdentifier().Text;
                    string? binding = null; var type = first;
                    if (Match(":")) { binding = first; type = QualifiedIdentifier().Text; }
                    Expect("do");
                    handlers.Add(new ExceptHandler(onAt, binding, type, ParseStatement()));
                    if (!Match(";") && !Current.Is("end") && !Current.Is("else")) throw Failure("syntax", "Brak średnika między typowanymi handlerami except.");
                }
                var fallback = Match("else") ? (IReadOnlyList<Statement>)ParseUntil("end") : [];
                Expect("end");
                return new TryStatement(at, values, fallback, false, handlers);
            }
            // Plain finally or except blocks keep their statements as the handled list, with the
            // finalizer flag telling them apart.
            var handled = ParseUntil("end");
            Expect("end"); return new TryStatement(at, values, handled, finalizer);
        }
        if (Match("break")) return new LoopControl(at, true);
        if (Match("continue")) return new LoopControl(at, false);
        if (Match("case"))
        {
            var selector = ParseExpression(); Expect("of");
            var branches = new List<CaseBranch>();
            while (!Current.Is("else") && !Current.Is("end"))
            {
                if (Current.Kind == TokenKind.End) throw Failure("syntax", "Niedomknięta instrukcja case.");
                var labels = new List<CaseLabel>();
                // Each label may be a range a..b; a single value has a null upper bound.
                do { var first = ParseExpression(); labels.Add(new CaseLabel(first, Match("..") ? ParseExpression() : null)); }
                while (Match(","));
                Expect(":"); var statement = ParseStatement(); branches.Add(new CaseBranch(labels, statement));
                if (!Match(";") && !Current.Is("else") && !Current.Is("end") && RequiresSeparator(statement))
                    throw Failure("syntax", "Brak średnika w instrukcji case.");
            }
            var values = Match("else") ? ParseUntil("end") : [];
            Expect("end"); return new CaseStatement(at, selector, branches, values);
        }
        // Consumes nothing, which lets if x then else y and empty branches parse.
        if (Current.Is(";") || Current.Is("end") || Current.Is("else")) return new EmptyStatement(at);
        // raise with nothing before a terminator gives a null expression.
        if (Match("raise")) return new RaiseStatement(at, Current.Is(";") || Current.Is("end") || Current.Is("else") || Current.Is("until") ? null : ParseExpression());
        if (Current.Is("with"))
            throw Failure("unsupported_statement", "Instrukcja " + Current.Text + " nie jest jeszcze obsługiwana.");
        // Anything else must start with a possibly dotted name and becomes an assignment or a call
        // statement.
        var target = QualifiedIdentifier();
        Expression expression = Current.Is("(") ? ReadCall(target) : new Name(target, target.Text);
        expression = ReadPostfix(expression);
        if (Current.Is("=")) throw Failure("syntax_assignment", "Przypisanie Pascal wymaga := zamiast =.");
        // A plain or dotted name gives Assignment; an index or member target gives
        // TargetAssignment.
        if (Match(":=")) return expression is Name assigned ? new Assignment(at, assigned.Identifier, ParseExpression()) : new TargetAssignment(at, expression, ParseExpression());
        // Foo; with no dot stays a bare name; A.B; becomes a call with no arguments; A.B.C; ends
        // as a MemberAccess from ReadPostfix and becomes a member call with no arguments.
        if (expression is Name standalone && !standalone.Identifier.Contains('.')) return new ExpressionInvocation(at, standalone);
        if (expression is Name dynamicRoutine) return new Invocation(at, new Call(dynamicRoutine.At, dynamicRoutine.Identifier, []));
        if (expression is Call call) return new Invocation(at, call);
        if (expression is MemberAccess member) return new ExpressionInvocation(at, new MemberInvocation(member.At, member.Target, member.Member, []));
        return new ExpressionInvocation(at, expression);
    }

    /// <summary>
    /// Same loop as the begin..end block, but the terminator is left unread for the caller to
    /// Expect.
    /// </summary>
    private IReadOnlyList<Statement> ParseUntil(params string[] terminators)
    {
        var values = new List<Statement>();
        while (!terminators.Any(Current.Is))
        {
            if (Current.Kind == TokenKind.End) throw Failure("syntax", "Niedomknięty blok instrukcji Pascal.");
            if (Match(";")) continue;
            var before = _position;
            var statement = ParseStatement();
            if (_position == before) throw Failure("syntax", "Nieoczekiwany element w bloku instrukcji Pascal.");
            values.Add(statement);
            if (!Match(";") && !terminators.Any(Current.Is) && RequiresSeparator(statement)) throw Failure("syntax_semicolon", "Brak średnika w bloku Pascal.");
        }
        return values;
    }

    /// <summary>
    /// For if, the separator rule follows whichever branch ends the statement: if a then begin end
    /// else x := 1 needs a semicolon because x := 1 comes last.
    /// </summary>
    private static bool RequiresSeparator(Statement statement) => statement switch
    {
        Assignment or TargetAssignment or Invocation or ExpressionInvocation => true,
        Conditional conditional => RequiresSeparator(conditional.Else ?? conditional.Then),
        WhileStatement loop => RequiresSeparator(loop.Body),
        ForStatement loop => RequiresSeparator(loop.Body),
        _ => false,
    };

    private Expression ParseExpression(int minimumPriority = 1)
    {
        if (++_nesting > 128) throw Failure("nesting_limit", "Przekroczono limit zagnieżdżenia wyrażeń Pascal.");
        try { return ParseExpressionCore(minimumPriority); }
        finally { _nesting--; }
    }

    /// <summary>
    /// Precedence climbing: minimumPriority is the weakest binary operator this call may consume.
    /// </summary>
    private Expression ParseExpressionCore(int minimumPriority)
    {
        Expression left;
        var at = Current;
        // Operands of unary operators are parsed at priority 8, above any binary operator, so -a *
        // b gives (-a) * b and not a = b gives (not a) = b.
        if (Match("not") || Match("-") || Match("+")) left = new Unary(at, at.Text.ToLowerInvariant(), ParseExpression(8));
        else if (Match("(")) { left = ParseExpression(); Expect(")"); }
        else if (Current.Kind == TokenKind.Text)
        {
            // Adjacent text tokens are joined into one literal.
            var text = new System.Text.StringBuilder();
            while (Current.Kind == TokenKind.Text) text.Append(Take().Text);
            left = new Literal(at, text.ToString());
        }
        else if (Current.Kind == TokenKind.Number)
        {
            var token = Take(); object value;
            // Hex numbers are read as long and stored as decimal, so $FF becomes 255; all numeric
            // literals end up decimal.
            if (token.Text.StartsWith('$'))
            {
                if (!long.TryParse(token.Text[1..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex))
                    throw Failure("number_range", "Stała liczbowa przekracza obsługiwany zakres.");
                value = (decimal)hex;
            }
            else if (!decimal.TryParse(token.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var decimalValue)) throw Failure("number_range", "Stała liczbowa przekracza obsługiwany zakres.");
            else value = decimalValue;
            left = new Literal(at, value);
        }
        else if (Match("["))
        {
            var elements = new List<SetElement>();
            if (!Match("]"))
            {
                do {
                    // Elements are numeric masks or named bit positions, at most 256 per set.
                    if (elements.Count >= 256) throw Failure("set_limit", "Przekroczono limit elementów zbioru Pascal.");
                    if (Current.Kind == TokenKind.Number) {
                        // Priority 8 stops before any binary operator, so [1 + 2] reads mask 1 and
                        // then fails at + when ] is expected.
                        var mask = ParseExpression(8);
                        if (mask is not Literal { Value: decimal }) throw Failure("syntax_set", "Oczekiwano maski liczbowej zbioru Pascal.");
                        elements.Add(new SetElement(mask, true));
                    } else if (Current.Kind == TokenKind.Identifier) {
                        var item = QualifiedIdentifier();
                        elements.Add(new SetElement(Current.Is("(") ? ReadCall(item) : new Name(item, item.Text), false));
                    } else throw Failure("syntax_set", "Zbiór Pascal obsługuje maski liczbowe i nazwane pozycje bitów.");
                } while (Match(",")); Expect("]");
            }
            left = new SetLiteral(at, elements.AsReadOnly());
        }
        else if (Match("true") || Match("false")) left = new Literal(at, at.Is("true"));
        else if (Match("nil")) left = new Literal(at, PascalNil.Instance);
        else { var name = QualifiedIdentifier(); left = Current.Is("(") ? ReadCall(name) : new Name(name, name.Text); }
        left = ReadPostfix(left);
        var valueCount = 0;
        // Non-operators have priority 0 and end the loop. The right side is parsed one level
        // higher, which makes operators left-associative: a - b - c gives (a - b) - c, while in a
        // + b * c the right call takes b * c because 6 is at least 5.
        while ((Current.Kind == TokenKind.Identifier || Current.Kind == TokenKind.Symbol) && Priority(Current.Text) is var priority && priority >= minimumPriority)
        {
            if (++valueCount > 512) throw Failure("nesting_limit", "Przekroczono limit długości pojedynczego wyrażenia Pascal.");
            var op = Take();
            var right = ParseExpression(priority + 1);
            left = new Binary(op, op.Text.ToLowerInvariant(), left, right);
        }
        // in has priority 0 and stops the loop, so it is rejected here.
        if (Current.Is("in"))
            throw Failure("syntax_set_membership", "Operator „in” w wyrażeniu nie jest obsługiwany w dialekcie JVCL.");
        return left;
    }

    /// <summary>
    /// Joins at most one dot: A.B.C yields a token "A.B" at A's position and leaves .C for
    /// ReadPostfix.
    /// </summary>
    private Token QualifiedIdentifier()
    {
        var first = Identifier();
        if (!Match(".")) return first;
        return first with { Text = first.Text + "." + Identifier().Text };
    }

    /// <summary>
    /// Applies indexes and member accesses left to right, at most 64 per expression.
    /// </summary>
    private Expression ReadPostfix(Expression expression)
    {
        var count = 0;
        while (Current.Is("[") || Current.Is("."))
        {
            if (++count > 64) throw Failure("nesting_limit", "Przekroczono limit właściwości pojedynczego wyrażenia Pascal.");
            if (Match("["))
            {
                var at = Current; var indices = new List<Expression> { ParseExpression() };
                while (Match(",")) indices.Add(ParseExpression());
                Expect("]"); expression = new IndexAccess(at, expression, indices);
            }
            else
            {
                Expect("."); var member = Identifier();
                // A member followed by ( becomes a call on the object, reusing ReadCall only for
                // its argument list.
                expression = Current.Is("(") ? new MemberInvocation(member, expression, member.Text, ReadCall(member).Arguments)
                    : new MemberAccess(member, expression, member.Text);
            }
        }
        return expression;
    }

    private Call ReadCall(Token name)
    {
        var arguments = new List<Expression>();
        // Called with Current at (; () gives an empty argument list.
        if (Match("(") && !Match(")"))
        {
            do
            {
                arguments.Add(ReadArgument());
            } while (Match(","));
            Expect(")");
        }
        return new Call(name, name.Text, arguments);
    }

    /// <summary>
    /// An argument starting with [ becomes an open array, such as Format('%d', [x]), not the set
    /// literal ParseExpression would build; at most 256 values.
    /// </summary>
    private Expression ReadArgument()
    {
        if (!Current.Is("[")) return ParseExpression();
        var at = Take();
        var values = new List<Expression>();
        if (!Match("]"))
        {
            do
            {
                if (values.Count >= 256) throw Failure("open_array_limit", "Przekroczono limit elementów otwartej tablicy argumentów.");
                values.Add(ParseExpression());
            } while (Match(","));
            Expect("]");
        }
        return new OpenArrayLiteral(at, values.AsReadOnly());
    }

    /// <summary>
    /// Higher binds tighter and 0 means not an operator. Because = sits below and, a = b and c
    /// parses as a = (b and c), while a &lt; b + c parses as a &lt; (b + c).
    /// </summary>
    private static int Priority(string token) => token.ToLowerInvariant() switch
    {
        "div" or "mod" or "*" or "/" => 6, "and" => 5, "or" or "+" or "-" => 4,
        "xor" or "<>" or "<" or "=" or ">" => 3, "<=" or ">=" => 2, _ => 0,
    };
}
