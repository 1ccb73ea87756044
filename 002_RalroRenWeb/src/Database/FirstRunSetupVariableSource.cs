/*
 * Reads the Pascal variables module and checks that the CEIDG print-update option is declared
 * exactly once, unconditionally, with four fixed literal arguments, then returns that option as a
 * setup variable. Load builds the file path from the catalog's script root and passes the bytes to
 * Validate. Validate rejects the source on size, encoding, syntax, parser diagnostics, routine
 * shape and declaration checks, each time through Rejected. The private walkers gather calls from
 * statement and expression trees, and Unconditional keeps only the calls reached before a
 * statement that may stop or loop.
 */
using System.Text;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using Binary = RalroRen.Web.Pascal.Binary;

namespace RalroRen.Web.Database;

public static class FirstRunSetupVariableSource
{
    /// <summary>
    /// Used only in error messages and as the lexer's file name; the file itself is read from the
    /// script root.
    /// </summary>
    private const string SourcePath = "modules/modules/functions_variables.pas";
    /// <summary>
    /// Must equal the third createVariable argument exactly, trailing space included, because the
    /// comparison is ordinal.
    /// </summary>
    private const string Description = "Aktualizuj firmy z CEIDG podczas wydruku |true|false ";

    public static SetupSourceVariable Load(FormCatalog catalog)
    {
        // With no script root there is no file to read, so the default "source unavailable" reason
        // is used.
        if (string.IsNullOrWhiteSpace(catalog.ScriptRoot))
        {
            throw Rejected();
        }

        // The same 1,000,000-byte limit is checked again in Validate, so bytes passed to Validate
        // directly are held to it too.
        return Validate(ModuleFiles.ReadBytes(Path.Combine(catalog.ScriptRoot, "modules", "functions_variables.pas"), 1_000_000));
    }

    public static SetupSourceVariable Validate(ReadOnlySpan<byte> source)
    {
        if (source.Length > 1_000_000 || source.Length == 0)
        {
            throw Rejected("Pusty plik albo przekroczony limit 1 MB.");
        }

        ParsedProgram program;

        try
        {
            using var stream = new MemoryStream(source.ToArray());
            // The strict encoder throws DecoderFallbackException on invalid bytes, which is caught
            // below; BOM detection lets a byte-order mark choose another encoding.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
            program = new PascalParser(PascalLexer.Read(reader.ReadToEnd(), SourcePath, null, 1))
                .ParseProgram();
        }
        catch (DecoderFallbackException)
        {
            throw Rejected("Nieprawidłowe kodowanie; oczekiwano UTF-8 albo BOM.");
        }
        catch (SyntaxFailure failure)
        {
            throw Rejected(failure.Diagnostic.Message, failure.Diagnostic.Line, failure.Diagnostic.Column);
        }

        // Any parser diagnostic rejects the source, and only the first one is reported.
        var unparsed = program.Diagnostics.FirstOrDefault();
        if (unparsed is not null)
        {
            throw Rejected(unparsed.Message, unparsed.Line, unparsed.Column);
        }

        // A routine named createVariable in the unit would take over the calls being checked, so
        // its presence is rejected.
        if (!program.UnitName.Equals("functions_variables", StringComparison.OrdinalIgnoreCase) ||
            !program.Routines.TryGetValue("fcreateVariable", out var routine) ||
            routine.Body is not Block body || routine.Parameters.Count != 1 ||
            !routine.Parameters[0].Type.Equals("string", StringComparison.OrdinalIgnoreCase) ||
            routine.Parameters[0].ByReference || !routine.ReturnType.Equals("string", StringComparison.OrdinalIgnoreCase) ||
            program.Routines.ContainsKey("createVariable"))
        {
            throw Rejected("Brakuje jednoznacznej funkcji fcreateVariable(A: string): string albo przesłonięto createVariable.");
        }

        // This walks the whole body, including branches, loops and handlers, so conditional
        // declarations are counted here as well.
        var declarations = Calls(body)
            .Where(call => call.Identifier.Equals("createVariable", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A non-literal name could also produce the option at run time, so every createVariable
        // call must have a literal string first argument.
        if (declarations.Any(call => call.Arguments.Count == 0 || call.Arguments[0] is not Literal { Value: string }))
        {
            throw Rejected("Dynamiczna nazwa createVariable nie pozwala potwierdzić jednoznacznej opcji CEIDG.", routine.At.Line, routine.At.Column);
        }

        var optionDeclarations = declarations
            .Where(call => call.Arguments[0] is Literal { Value: string value } &&
                value == "aktualizuj_z_ceidg_wydruk")
            .ToArray();
        if (optionDeclarations.Length != 1)
        {
            throw Rejected("Opcja aktualizuj_z_ceidg_wydruk musi mieć jedną deklarację createVariable.", routine.At.Line, routine.At.Column);
        }

        var declaration = optionDeclarations[0];
        // This is a reference comparison, so it only matches calls from plain invocation
        // statements. A call nested in an argument, or rebuilt from a member invocation, never
        // matches.
        if (!Unconditional(body).Any(call => ReferenceEquals(call, declaration)))
        {
            throw Rejected("Deklaracja CEIDG jest warunkowa albo nie jest samodzielnym wywołaniem.", declaration.At.Line, declaration.At.Column);
        }

        var expected = new[] { "aktualizuj_z_ceidg_wydruk", "true", Description, "03_magazyn" };
        // Arguments are compared by position; for example "TRUE" in the second slot fails.
        if (declaration.Arguments.Count != 4 || !declaration.Arguments.Select((arg, index) =>
                arg is Literal { Value: string value } && value == expected[index]).All(ok => ok))
        {
            throw Rejected("Deklaracja CEIDG ma inne parametry. Wymagane są cztery literały: nazwa opcji, true, opis i moduł 03_magazyn.", declaration.At.Line, declaration.At.Column);
        }

        return new SetupSourceVariable("aktualizuj_z_ceidg_wydruk", "true", Description, "03_magazyn");
    }

    /// <summary>
    /// Yields calls from invocation statements in order and descends into nested blocks, but not
    /// into branches or loops. The check for a stopping statement runs after its call is yielded,
    /// so a call such as Halt is itself included before the walk ends.
    /// </summary>
    private static IEnumerable<Call> Unconditional(Block block)
    {
        foreach (var statement in block.Statements)
        {
            if (statement is Invocation invocation)
            {
                yield return invocation.Call;
            }
            else if (statement is Block nested)
            {
                foreach (var call in Unconditional(nested))
                {
                    yield return call;
                }
            }

            if (MayStop(statement))
            {
                break;
            }
        }
    }

    private static bool MayStop(Statement statement)
    {
        // Every loop counts as stopping even without an exit. Otherwise the statement's
        // expressions and its child statements are searched.
        return statement is ExitStatement or RaiseStatement or LoopControl or WhileStatement or ForStatement or RepeatStatement ||
            Expressions(statement).Any(MayStop) || Children(statement).Any(MayStop);
    }

    private static bool MayStop(Expression expression)
    {
        // A bare name, call or member invocation named Abort, Halt or ApplicationClose (any letter
        // case) counts as stopping anywhere in the expression tree.
        return expression is Name { Identifier: var name } && Terminates(name) ||
            expression is Call { Identifier: var call } && Terminates(call) ||
            expression is MemberInvocation { Member: var method } && Terminates(method) ||
            Children(expression).Any(MayStop);
    }

    private static bool Terminates(string name)
    {
        return name.Equals("Abort", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Halt", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("ApplicationClose", StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<Call> Calls(Statement statement) =>
        Expressions(statement).SelectMany(Calls).Concat(Children(statement).SelectMany(Calls));

    private static IEnumerable<Call> Calls(Expression expression)
    {
        if (expression is Call call)
        {
            yield return call;
        }
        else if (expression is MemberInvocation method)
        {
            // Turned into a new Call with the member name, so obj.createVariable('x') counts as a
            // declaration but never passes the reference check.
            yield return new Call(method.At, method.Member, method.Arguments);
        }

        // Recursing into arguments and operands also finds calls nested inside other calls.
        foreach (var item in Children(expression).SelectMany(Calls))
        {
            yield return item;
        }
    }

    private static IEnumerable<Expression> Expressions(Statement statement) => statement switch
    {
        Assignment a => [a.Value],
        TargetAssignment a => [a.Target, a.Value],
        Invocation i => [i.Call],
        ExpressionInvocation e => [e.Expression],
        Conditional c => [c.Condition],
        WhileStatement w => [w.Condition],
        ForStatement f => [f.First, f.Last],
        RepeatStatement r => [r.Until],
        RaiseStatement { Value: { } value } => [value],
        CaseStatement c => [c.Value, .. c.Branches.SelectMany(b =>
            b.Labels.SelectMany(l => l.Last is null ? new[] { l.First } : new[] { l.First, l.Last }))],
        _ => []
    };

    private static IEnumerable<Statement> Children(Statement statement) => statement switch
    {
        Block b => b.Statements,
        Conditional c => c.Else is null ? [c.Then] : [c.Then, c.Else],
        WhileStatement w => [w.Body],
        ForStatement f => [f.Body],
        RepeatStatement r => r.Statements,
        TryStatement t => t.Body.Concat(t.Handler).Concat(t.TypedHandlers?.Select(h => h.Body) ?? []),
        CaseStatement c => c.Branches.Select(b => b.Statement).Concat(c.Otherwise),
        _ => []
    };

    private static IEnumerable<Expression> Children(Expression expression) => expression switch
    {
        Call c => c.Arguments,
        Unary u => [u.Operand],
        Binary b => [b.Left, b.Right],
        MemberAccess m => [m.Target],
        MemberInvocation m => [m.Target, .. m.Arguments],
        IndexAccess i => [i.Target, .. i.Indexes],
        SetLiteral s => s.Elements.Select(e => e.Value),
        OpenArrayLiteral o => o.Elements,
        _ => []
    };

    /// <summary>
    /// Gives a 422 with a fixed code; ":line:column" is added only when line is above zero, for
    /// example ":12:5".
    /// </summary>
    private static ApiException Rejected(string reason = "Źródło jest niedostępne.", int line = 0, int column = 0) =>
        new(422, "invoice_setup_source",
            $"Nie można przygotować opcji CEIDG. {reason} Źródło: {SourcePath}{(line > 0 ? $":{line}:{column}" : "")}; funkcja fcreateVariable. Nie zmieniono ustawień.");
}
