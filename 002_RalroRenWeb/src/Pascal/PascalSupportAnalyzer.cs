/*
 * Walks a parsed Pascal program from a set of hook routines and collects diagnostics for anything
 * the C# runtime cannot run, while recording what the program needs from its host. Analyze first
 * copies each unit's diagnostics and checks global constant initializers. It then resolves each
 * hook and calls VisitRoutine, which checks declarations and descends through Statement and
 * Expression; ValidateCall follows calls into further source routines, so only routines reachable
 * from the hooks are walked. The walk shares _diagnostics, the _done and _visiting sets, and the
 * Requires* flags, VariableKeys and NativeCalls, which callers read after Analyze; none of this is
 * reset, so a second Analyze on one instance starts with the earlier results and visited routines.
 */
using System.Globalization;

namespace RalroRen.Web.Pascal;

internal sealed class PascalSupportAnalyzer
{
    private readonly ParsedProgram program;
    private readonly PascalRecordTypes _records;
    private readonly List<PascalDiagnostic> _diagnostics = [];
    /// <summary>
    /// Routines already entered, keyed "Unit.Routine" without regard to case, so each routine body
    /// is walked at most once however many call sites reach it.
    /// </summary>
    private readonly HashSet<string> _done = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Routines on the current call path; meeting one of these again means the call is recursive.
    /// </summary>
    private readonly HashSet<string> _visiting = new(StringComparer.OrdinalIgnoreCase);
    private readonly PascalHostCapabilities hostCapabilities;
    /// <summary>
    /// When true, diagnostics that the Defer* capability flags would otherwise suppress are still
    /// reported.
    /// </summary>
    private readonly bool includeDeferredDiagnostics;
    /// <summary>
    /// When false, conditions that PascalDesktopBranches.Condition folds to a constant let
    /// Statement skip the branch that cannot run.
    /// </summary>
    private readonly bool allBranches;
    public PascalSupportAnalyzer(ParsedProgram program, PascalHostCapabilities? hostCapabilities = null, bool includeDeferredDiagnostics = false, bool allBranches = false, PascalRecordTypes? recordTypes = null)
    {
        this.program = program;
        // May stay null; a null contract makes several constructs (nil, case, recursion) report
        // diagnostics that a host contract would allow.
        this.hostCapabilities = hostCapabilities;
        this.includeDeferredDiagnostics = includeDeferredDiagnostics;
        this.allBranches = allBranches;
        // A caller may pass a shared record type table; otherwise one is built from the same
        // program and capabilities.
        _records = recordTypes ?? new(this.program, hostCapabilities);
    }
    /// <summary>
    /// Set by RequireHostContext when LoginUserID or LoginUserOddzial is called through the
    /// evaluator path.
    /// </summary>
    internal bool RequiresLoginIdentity { get; private set; }
    internal bool RequiresVariables { get; private set; }
    internal bool RequiresFormContext { get; private set; }
    /// <summary>
    /// Literal keys passed to GetVariable; a non-literal or missing key sets
    /// RequiresDynamicVariables instead.
    /// </summary>
    internal HashSet<string> VariableKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal bool RequiresDynamicVariables { get; private set; }
    internal bool RequiresHost { get; private set; }
    /// <summary>
    /// One requirement per call site that resolves to native or host code, with literal arguments
    /// captured for the host to inspect.
    /// </summary>
    internal List<PascalHostRequirement> NativeCalls { get; } = [];
    /// <summary>
    /// Matched case-insensitively; includes void so callers can treat procedures' result type as
    /// primitive.
    /// </summary>
    private static readonly HashSet<string> PrimitiveTypes = new(StringComparer.OrdinalIgnoreCase) { "string", "smallint", "integer", "longint", "int64", "double", "real", "currency", "boolean", "char", "tdatetime", "tdate", "ttime", "variant", "void" };
    internal static bool IsPrimitiveType(string type) => PrimitiveTypes.Contains(type);
    internal List<PascalDiagnostic> Analyze(IEnumerable<string> hooks)
    {
        // Unit-level diagnostics are copied up front; duplicate_routine is dropped when native
        // routine lookup is enabled, because that lookup mode resolves repeated names itself.
        foreach (var unit in program.Graph.Units) _diagnostics.AddRange(unit.Diagnostics.Where(d => d.Code != "duplicate_routine" || hostCapabilities?.UseNativeRoutineLookup != true));
        // Global constants are checked even when no hook ever reads them.
        foreach (var unit in program.Graph.Units)
            foreach (var variable in unit.Globals.Values.Where(v => v.Initializer is not null))
            {
                // A synthetic owner routine gives constant diagnostics a routine name and unit;
                // its "$const_" prefix keeps it apart from real routine names.
                var owner = new Routine(variable.At, "$const_" + variable.Identifier, "variant", []) { Unit = unit };
                // Only closed expressions (see ClosedConstant) are accepted; a passing initializer
                // is still checked with an empty variable map, so its names resolve only to
                // globals.
                if (!ClosedConstant(variable.Initializer!, unit)) Add(variable.At, owner, "unsupported_constant_initializer", "Globalna stała obsługuje literały, operatory i odwołania do wcześniejszych stałych. Wywołania i efekty inicjalizacji jednostki wymagają osobnego adaptera.");
                else Expression(variable.Initializer!, owner, new(StringComparer.OrdinalIgnoreCase));
            }
        // A hook name that resolves to nothing produces no diagnostic here.
        foreach (var hook in hooks)
        {
            var routine = program.Graph.Routine(program, hook, out var ambiguous, hostCapabilities?.UseNativeRoutineLookup ?? false);
            // A bodiless routine's own diagnostics are copied unfiltered here; VisitRoutine later
            // copies a filtered subset, and the Distinct below removes the entries that end up
            // identical.
            if (ambiguous) _diagnostics.Add(new("symbol_collision", "Nazwa hooka jest niejednoznaczna między jednostkami Pascal.", 0, 0, hook, program.UnitName, null));
            else if (routine is not null) { if (routine.Body is null) _diagnostics.AddRange(routine.Diagnostics.Select(d => d with { UnitName = routine.Unit.UnitName })); VisitRoutine(routine); }
        }
        // Distinct collapses diagnostics that compare equal, such as the same problem reached from
        // two hooks or copied twice.
        return [.. _diagnostics.Distinct()];
    }
    private void VisitRoutine(Routine routine)
    {
        // Qualifying with the unit keeps same-named routines in different units apart.
        var key = routine.Unit.UnitName + "." + routine.Name;
        // The _visiting check must come before _done, because a routine on the current path is
        // already in _done and would otherwise return silently; recursion is only reported without
        // a host contract, and the routine is never re-walked either way.
        if (_visiting.Contains(key)) { if (hostCapabilities is null) Add(routine.At, routine, "unsupported_recursion", "Rekurencyjne wywołania skryptów wymagają jawnego kontraktu hosta."); return; }
        if (!_done.Add(key)) return;
        // _visiting.Count is the call-path length: with 64 routines on the path, the 65th is
        // reported and skipped, and because _done already holds it, it is never walked later from
        // a shallower path either.
        if (_visiting.Count >= 64) { Add(routine.At, routine, "call_depth", "Przekroczono limit 64 poziomów wywołań."); return; }
        // Everything above returns before this add, so the removal at the end always balances it.
        _visiting.Add(key);
        // Parser diagnostics are filtered: reference-parameter complaints are dropped under a host
        // contract, native defaults the runtime ignores are dropped, and all are dropped when host
        // calls are deferred; the rest are stamped with the unit name and fall back to the
        // routine's source path.
        _diagnostics.AddRange(routine.Diagnostics.Where(d => !(hostCapabilities is not null && d.Code == "unsupported_reference_parameter")
            && !PascalRuntime.IgnoredNativeDefault(hostCapabilities, d) && hostCapabilities?.DeferUnsupportedHostCalls != true)
            .Select(d => d with { UnitName = routine.Unit.UnitName, SourcePath = d.SourcePath ?? routine.At.SourcePath }));
        // void passes SupportedType, so procedures are not flagged here.
        if (!SupportedType(routine.ReturnType, routine)) Add(routine.At, routine, "unsupported_type", "Typ wyniku " + routine.ReturnType + " nie jest jeszcze obsługiwany.", routine.Name, valueType: routine.ReturnType);
        // Parameters go in first and locals second; a local with a parameter's name overwrites the
        // entry, so later lookups see the local.
        var variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        // seen spans both groups, while names is reset per group, which lets shadowing rules treat
        // parameter-versus-local repeats differently from repeats inside one group.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in new[] { routine.Parameters, routine.Locals })
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var variable in group)
            {
                // Under deferred host calls, a local whose unresolved array type is never used is
                // not reported, so unrelated declarations do not block the routine.
                if (!SupportedType(variable.Type, routine) || variable.Type.Equals("void", StringComparison.OrdinalIgnoreCase)) { if (!(hostCapabilities?.DeferUnsupportedHostCalls == true && group == routine.Locals && PascalLocalReferences.IsUnusedUnresolvedArray(routine, variable, _records))) Add(variable.At, routine, "unsupported_type", "Typ " + variable.Type + " nie jest jeszcze obsługiwany.", variable.Identifier, valueType: variable.Type); }
                var repeated = !seen.Add(variable.Identifier);
                // Reported cases: any variable named Result; a variable named like the routine
                // unless native shadowing is on; a repeat inside one group; and a local repeating
                // a parameter unless shadowing is on. With shadowing, parameter X plus local X
                // passes, but two locals X still fail.
                if (variable.Identifier.Equals("Result", StringComparison.OrdinalIgnoreCase) || (hostCapabilities?.UseNativeLocalParameterShadowing != true && variable.Identifier.Equals(routine.Name, StringComparison.OrdinalIgnoreCase)) || !names.Add(variable.Identifier) || (repeated && hostCapabilities?.UseNativeLocalParameterShadowing != true)) Add(variable.At, routine, "duplicate_variable", "Nazwa zmiennej koliduje z parametrem, zmienną lub wynikiem funkcji.");
                // Even with shadowing allowed, a local that hides a var/out parameter is reported,
                // since the parameter's result would not reach the caller through the local.
                if (hostCapabilities?.UseNativeLocalParameterShadowing == true && group == routine.Locals && routine.Parameters.Any(parameter => parameter.ByReference && parameter.Identifier.Equals(variable.Identifier, StringComparison.OrdinalIgnoreCase))) Add(variable.At, routine, "unsupported_native_shadow_reference", "Lokalne przesłonięcie parametru var/out wymaga osobnego adaptera kopiowania wyniku JVCL.");
                variables[variable.Identifier] = variable;
            }
        }
        // Local initializers are checked against the full map before the body, matching the order
        // they run in.
        foreach (var variable in routine.Locals.Where(v => v.Initializer is not null)) Expression(variable.Initializer!, routine, variables);
        if (routine.Body is not null) Statement(routine.Body, routine, variables);
        _visiting.Remove(key);
    }
    /// <summary>
    /// Accepts literals, names of globals that themselves have initializers (and are not
    /// ambiguous), and unary, binary, set and open-array combinations of these; calls, member
    /// access and every other form return false.
    /// </summary>
    private bool ClosedConstant(Expression expression, ParsedProgram unit) => expression switch
    {
        Literal => true,
        Name name => program.Graph.Global(unit, name.Identifier, out var ambiguous, hostCapabilities?.UseNativeGlobalLookup ?? false)?.Variable?.Initializer is not null && !ambiguous,
        Unary unary => ClosedConstant(unary.Operand, unit),
        Binary binary => ClosedConstant(binary.Left, unit) && ClosedConstant(binary.Right, unit),
        SetLiteral literal => literal.Elements.All(element => ClosedConstant(element.Value, unit)),
        OpenArrayLiteral literal => literal.Elements.All(element => ClosedConstant(element, unit)),
        _ => false
    };
    /// <summary>
    /// loops counts enclosing loops within this routine only, so break and continue can be checked
    /// without tracking labels.
    /// </summary>
    private void Statement(Statement statement, Routine routine, Dictionary<string, Variable> variables, int loops = 0)
    {
        switch (statement)
        {
            case Block block: foreach (var child in block.Statements) Statement(child, routine, variables, loops); break;
            // An assignment identifier is tried as a dotted host or record member, then as a
            // dotted record field that does not exist, and finally as a plain variable.
            case Assignment assignment:
                {
                    // HostMember returns non-null only for dotted names whose prefix type has the
                    // member in a record schema or in the host capabilities.
                    var host = HostMember(assignment.Identifier, routine, variables);
                    if (host is not null)
                    {
                        var dot = assignment.Identifier.IndexOf('.');
                        // If the prefix is a record variable, the record variable itself must be
                        // writable; otherwise the write goes to a host object and marks the host
                        // as required.
                        if (dot < 0 || _records.Schema(TypeOf(new Name(assignment.At, assignment.Identifier[..dot]), routine, variables)) is null) RequiresHost = true; else ValidateReference(new Name(assignment.At, assignment.Identifier[..dot]), routine, variables);
                        if (!host.Writable) Add(assignment.At, routine, "host_member_readonly", "Właściwość hosta jest tylko do odczytu.");
                        Expression(assignment.Value, routine, variables);
                        break;
                    }
                    // Reaching here with a dotted name means no member matched; if the prefix is a
                    // record, the field name must be missing from its schema.
                    var split = assignment.Identifier.IndexOf('.');
                    if (split > 0)
                    {
                        var schema = _records.Schema(TypeOf(new Name(assignment.At, assignment.Identifier[..split]), routine, variables));
                        if (schema is not null)
                        {
                            Add(assignment.At, routine, "record_field_missing", $"Rekord {schema.Name} nie ma pola {assignment.Identifier[(split + 1)..]}.", assignment.Identifier);
                            Expression(assignment.Value, routine, variables);
                            break;
                        }
                    }
                    // Plain targets must be declared variables, or the function's result name
                    // checked by IsResult.
                    var variable = FindVariable(assignment.Identifier, assignment.At, routine, variables);
                    if (variable is not null)
                    {
                        if (variable.ReadOnly) Add(assignment.At, routine, "constant_assignment", "Nie można zmieniać parametru const.");
                        CheckType(variable, routine);
                    }
                    else if (!IsResult(assignment.Identifier, routine)) Add(assignment.At, routine, "unknown_variable", "Zmienna " + assignment.Identifier + " nie jest zadeklarowana.");
                    // The assigned value is always checked, even after a target diagnostic, so
                    // problems in it are still reported.
                    Expression(assignment.Value, routine, variables); break;
                }
            // A procedure call used as a statement goes through the same checks as a call inside
            // an expression.
            case Invocation call: ValidateCall(call.Call, routine, variables); break;
            // Targets that are member or index expressions are checked for writability by
            // ValidateTarget rather than by name.
            case TargetAssignment assignment:
                ValidateTarget(assignment.Target, routine, variables);
                Expression(assignment.Value, routine, variables);
                break;
            case ExpressionInvocation invocation: Expression(invocation.Expression, routine, variables); break;
            case Conditional conditional:
                Expression(conditional.Condition, routine, variables);
                // When the condition folds to true, only Then is walked and Else contributes no
                // diagnostics or native calls; the condition itself was already checked above.
                var constant = allBranches ? null : PascalDesktopBranches.Condition(conditional.Condition, hostCapabilities);
                if (constant is true) Statement(conditional.Then, routine, variables, loops);
                else if (constant is false) { if (conditional.Else is not null) Statement(conditional.Else, routine, variables, loops); }
                else { Statement(conditional.Then, routine, variables, loops); if (conditional.Else is not null) Statement(conditional.Else, routine, variables, loops); }
                break;
            case WhileStatement loop:
                Expression(loop.Condition, routine, variables);
                // The loop depth rises only for the body, not the condition.
                Statement(loop.Body, routine, variables, loops + 1);
                break;
            case RaiseStatement raise: if (raise.Value is not null) Expression(raise.Value, routine, variables); break;
            case ForStatement loop:
                {
                    var variable = FindVariable(loop.Identifier, loop.At, routine, variables);
                    // && binds tighter than ||: the variable must exist, be writable, and be
                    // integer, longint or int64, or string when OLE variant operators are enabled;
                    // for example a real loop variable is always rejected.
                    if (variable is null || variable.ReadOnly || variable.Type.ToLowerInvariant() is not ("integer" or "longint" or "int64") && (hostCapabilities?.UseOleVariantOperators != true || !variable.Type.Equals("string", StringComparison.OrdinalIgnoreCase))) Add(loop.At, routine, "loop_variable", "Pętla for wymaga zadeklarowanej, zapisywalnej zmiennej całkowitej.");
                    Expression(loop.First, routine, variables); Expression(loop.Last, routine, variables); Statement(loop.Body, routine, variables, loops + 1); break;
                }
            case RepeatStatement repeat:
                // Until is checked once after the loop, outside the foreach; the body statements
                // count as inside a loop.
                foreach (var child in repeat.Statements) Statement(child, routine, variables, loops + 1); Expression(repeat.Until, routine, variables); break;
            case TryStatement scope:
                // The try body and an untyped except handler are walked at the same loop depth as
                // the try itself.
                foreach (var child in scope.Body.Concat(scope.Handler)) Statement(child, routine, variables, loops);
                if (scope.TypedHandlers is null) break;
                // Typed handlers are reported without the capability, but their bodies are still
                // walked below.
                if (hostCapabilities?.UseTypedExceptionHandlers != true) Add(scope.At, routine, "unsupported_statement", "Typowane handlery except wymagają jawnego profilu wyjątków Pascal.");
                foreach (var handler in scope.TypedHandlers)
                {
                    if (!handler.ExceptionType.Equals("Exception", StringComparison.OrdinalIgnoreCase)) Add(handler.At, routine, "unsupported_exception_type", "Obsługiwany jest tylko jawny bazowy typ Exception.");
                    // Each handler gets a copy of the variable map, so its exception binding is
                    // visible only inside that handler.
                    var variablesInHandler = new Dictionary<string, Variable>(variables, StringComparer.OrdinalIgnoreCase);
                    if (handler.Identifier is { } identifier)
                    {
                        // A binding cannot be dotted or reuse the function's result name.
                        if (identifier.Contains('.') || IsResult(identifier, routine)) Add(handler.At, routine, "exception_binding", "Niepoprawna nazwa lokalnego powiązania wyjątku.");
                        variablesInHandler[identifier] = new Variable(handler.At, identifier, "Exception", true, false);
                    }
                    Statement(handler.Body, routine, variablesInHandler, loops);
                }
                break;
            case CaseStatement choice:
                // Without a host contract the case statement is reported, but its parts are still
                // checked.
                if (hostCapabilities is null) Add(choice.At, routine, "unsupported_statement", "Instrukcja case wymaga jawnego kontraktu rozszerzonego silnika Pascal.");
                Expression(choice.Value, routine, variables);
                // Every label is checked, including the upper end of a range label.
                foreach (var branch in choice.Branches) { foreach (var label in branch.Labels) { Expression(label.First, routine, variables); if (label.Last is not null) Expression(label.Last, routine, variables); } Statement(branch.Statement, routine, variables, loops); }
                foreach (var child in choice.Otherwise) Statement(child, routine, variables, loops);
                break;
            // A break or continue with no enclosing loop in this routine is reported; loop depth
            // does not cross into called routines.
            case LoopControl control: if (loops == 0) Add(control.At, routine, "loop_control", "Instrukcja break/continue wymaga pętli w tej samej procedurze."); break;
        }
    }
    private void Expression(Expression expression, Routine routine, Dictionary<string, Variable> variables)
    {
        switch (expression)
        {
            // nil is only accepted with a host contract, because it stands for a host object
            // reference.
            case Literal { Value: PascalNil }: if (hostCapabilities is null) Add(expression.At, routine, "unsupported_object", "nil wymaga jawnego kontraktu obiektów hosta."); break;
            // Only string literals longer than 500000 characters trigger value_limit; other
            // literals need no check.
            case Literal { Value: string text } literal when text.Length > 500000: Add(literal.At, routine, "value_limit", "Przekroczono limit długości stałej tekstowej."); break;
            case OpenArrayLiteral values: foreach (var value in values.Elements) Expression(value, routine, variables); break;
            case SetLiteral set: foreach (var element in set.Elements) Expression(element.Value, routine, variables); break;
            // A bare name resolves in order: variable, host global, dotted host or record member,
            // result name; anything else is treated as a parameterless call, as Pascal allows
            // calling without parentheses.
            case Name name: var variable = FindVariable(name.Identifier, name.At, routine, variables); if (variable is not null) CheckType(variable, routine); else if (hostCapabilities?.GlobalType(name.Identifier) is not null) RequiresHost = true; else if (HostMember(name.Identifier, routine, variables) is not null) { var dot = name.Identifier.IndexOf('.'); if (dot < 0 || _records.Schema(TypeOf(new Name(name.At, name.Identifier[..dot]), routine, variables)) is null) RequiresHost = true; } else if (!IsResult(name.Identifier, routine)) ValidateCall(new(name.At, name.Identifier, []), routine, variables); break;
            case Call call: ValidateCall(call, routine, variables); break;
            case Unary unary: Expression(unary.Operand, routine, variables); break;
            case Binary binary: Expression(binary.Left, routine, variables); Expression(binary.Right, routine, variables); break;
            // A member read is validated as a property access with zero arguments, so the member
            // must be readable.
            case MemberAccess access:
                Expression(access.Target, routine, variables);
                ValidateMember(access.At, TypeOf(access.Target, routine, variables), access.Member, 0, false, routine);
                break;
            case MemberInvocation invocation:
                Expression(invocation.Target, routine, variables);
                foreach (var argument in invocation.Arguments) Expression(argument, routine, variables);
                var receiverType = TypeOf(invocation.Target, routine, variables);
                // Member invocations are always recorded, even ones ValidateMember then rejects;
                // the name is "ReceiverType.Member" and OwnerType is canonicalised when host
                // capabilities exist.
                NativeCalls.Add(new(receiverType + "." + invocation.Member, invocation.Arguments.Count, routine.Unit.UnitName, routine.Name, invocation.At.Line, invocation.At.Column)
                {
                    LiteralArguments = Array.AsReadOnly(invocation.Arguments.Select(LiteralArgument).ToArray()),
                    OwnerType = hostCapabilities?.CanonicalType(receiverType) ?? receiverType,
                    MemberName = invocation.Member,
                    SourcePath = invocation.At.SourcePath
                });
                ValidateMember(invocation.At, receiverType, invocation.Member, invocation.Arguments.Count, true, routine);
                break;
            case IndexAccess index:
                Expression(index.Target, routine, variables);
                foreach (var child in index.Indexes) Expression(child, routine, variables);
                // Pascal arrays need exactly one index per declared dimension; for example a
                // two-dimensional array read with one index reports argument_count.
                if (PascalArray.TryShape(TypeOf(index.Target, routine, variables), out var shape))
                {
                    if (index.Indexes.Count != shape.Bounds.Length) Add(index.At, routine, "argument_count", "Nieprawidłowa liczba indeksów tablicy Pascal.");
                }
                else if (hostCapabilities is not null && IsString(TypeOf(index.Target, routine, variables)))
                {
                    if (index.Indexes.Count != 1) Add(index.At, routine, "argument_count", "Indeks tekstu wymaga jednej pozycji.");
                }
                else if (hostCapabilities?.Object(TypeOf(index.Target, routine, variables))?.IndexReturnType is null) Add(index.At, routine, "unsupported_object", "Indeksowany obiekt nie ma jawnego adaptera hosta.");
                else RequiresHost = true;
                break;
        }
    }
    /// <summary>
    /// Renders literal arguments as text for NativeCalls: nil becomes "nil", booleans
    /// "true"/"false", numbers use invariant culture (3.5 gives "3.5"); non-literals give null so
    /// positions still match the argument list.
    /// </summary>
    private static string? LiteralArgument(Expression argument) => argument is Literal literal ? literal.Value switch
    {
        PascalNil => "nil",
        string value => value,
        bool value => value ? "true" : "false",
        IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
        _ => null
    } : null;
    /// <summary>
    /// Arguments are checked first, then the identifier is matched against the special cases in
    /// order; the first match returns, so the order decides which rule applies to a name.
    /// </summary>
    private void ValidateCall(Call call, Routine current, Dictionary<string, Variable> variables)
    {
        foreach (var argument in call.Arguments) Expression(argument, current, variables);
        if (call.Identifier.Equals("DecodeDate", StringComparison.OrdinalIgnoreCase) || call.Identifier.Equals("DecodeTime", StringComparison.OrdinalIgnoreCase))
        {
            // DecodeDate takes a date plus year, month and day outputs (4 arguments); DecodeTime
            // takes a time plus four outputs (5).
            var count = call.Identifier.Equals("DecodeDate", StringComparison.OrdinalIgnoreCase) ? 4 : 5;
            NativeCalls.Add(Requirement(call, current, variables));
            if (call.Arguments.Count != count) { Add(call.At, current, "argument_count", $"{call.Identifier} wymaga daty i zapisywalnych parametrów wyjściowych.", call.Identifier, count, count, call.Arguments.Count); return; }
            // Every argument after the first is an output and must be a writable reference.
            foreach (var argument in call.Arguments.Skip(1)) ValidateReference(argument, current, variables);
            return;
        }
        if (call.Identifier.Equals("CallFunction", StringComparison.OrdinalIgnoreCase))
        {
            NativeCalls.Add(Requirement(call, current, variables));
            if (call.Arguments.Count == 0) { Add(call.At, current, "argument_count", "CallFunction wymaga źródłowej referencji funkcji."); return; }
            // Only a string literal is accepted as the source reference; any computed value is
            // reported as dynamic.
            if (call.Arguments[0] is not Literal { Value: string })
                Add(call.At, current, "source_call_dynamic", "CallFunction wymaga jawnej stałej [plik.pas]%funkcja; dynamiczny kod wymaga osobnego adaptera.");
            return;
        }
        // A call named like a host object type is a cast and takes exactly one argument.
        if (hostCapabilities?.Object(call.Identifier) is not null)
        {
            RequiresHost = true;
            if (call.Arguments.Count != 1) Add(call.At, current, "argument_count", "Rzutowanie obiektu wymaga jednej referencji.");
            return;
        }
        if (PascalScalarCasts.IntegerAlias(hostCapabilities, program, current, call.Identifier))
        {
            RequiresHost = true;
            if (call.Arguments.Count != 1) Add(call.At, current, "argument_count", "Rzutowanie typu " + call.Identifier + " wymaga jednego argumentu.", call.Identifier, 1, 1, call.Arguments.Count);
            return;
        }
        var intrinsic = hostCapabilities?.Function(call.Identifier);
        // Host intrinsics are recorded when they take precedence or no source routine shares the
        // name; this step does not return, so later rules still check the call.
        if (intrinsic is not null && (intrinsic.NativeFirst || program.Graph.Routine(current.Unit, call.Identifier, out _, hostCapabilities?.UseNativeRoutineLookup ?? false) is null)) NativeCalls.Add(Requirement(call, current, variables));
        if ((call.Identifier.Equals("Delete", StringComparison.OrdinalIgnoreCase) || call.Identifier.Equals("Insert", StringComparison.OrdinalIgnoreCase)) && hostCapabilities?.SupportsFunction(call.Identifier, call.Arguments.Count) == true)
        {
            RequiresHost = true;
            // The string being changed is the first argument of Delete and the second of Insert,
            // so that one must be a writable string variable.
            var argument = call.Identifier.Equals("Insert", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            if (call.Arguments.Count != 3) { Add(call.At, current, "argument_count", $"{call.Identifier} wymaga trzech argumentów."); return; }
            ValidateReference(call.Arguments[argument], current, variables);
            if (call.Arguments[argument] is not Name || !IsString(TypeOf(call.Arguments[argument], current, variables))) Add(call.Arguments[argument].At, current, "reference_argument", $"{call.Identifier} wymaga zapisywalnej zmiennej typu string.");
            return;
        }
        if (call.Identifier.Equals("FreeAndNil", StringComparison.OrdinalIgnoreCase) && hostCapabilities?.SupportsFunction(call.Identifier, call.Arguments.Count) == true)
        {
            RequiresHost = true;
            if (call.Arguments.Count != 1) Add(call.At, current, "argument_count", "FreeAndNil wymaga jednej referencji do obiektu.");
            else ValidateReference(call.Arguments[0], current, variables);
            return;
        }
        // Native-first host functions are checked only by arity, and a source routine with the
        // same name is never visited.
        if (hostCapabilities?.Function(call.Identifier) is { NativeFirst: true })
        {
            RequiresHost = true;
            if (!hostCapabilities.SupportsFunction(call.Identifier, call.Arguments.Count)) Add(call.At, current, "argument_count", "Niepoprawna liczba argumentów funkcji hosta " + call.Identifier + ": " + call.Arguments.Count + ".", call.Identifier, hostCapabilities.Function(call.Identifier)!.MinimumArguments, hostCapabilities.Function(call.Identifier)!.MaximumArguments, call.Arguments.Count);
            return;
        }
        // Dotted calls on a host or record member are recorded and their arity checked against the
        // host's member-call rules.
        var member = HostMember(call.Identifier, current, variables);
        if (member is not null)
        {
            NativeCalls.Add(Requirement(call, current, variables));
            RequiresHost = true;
            if (hostCapabilities?.AcceptsMemberCall(member, call.Arguments.Count) != true) Add(call.At, current, "argument_count", "Niepoprawna sygnatura metody hosta.", call.Identifier, hostCapabilities?.IndexedCallType(member) is not null ? 1 : member.MinimumArguments, hostCapabilities?.IndexedCallType(member) is not null ? 1 : member.MaximumArguments, call.Arguments.Count);
            return;
        }
        // Evaluator built-ins that take precedence over source routines go straight to
        // RequireHostContext.
        if (PascalEvaluator.NativePrecedesSource(call.Identifier, call.Arguments.Count)) { RequireHostContext(call); return; }
        var routine = program.Graph.Routine(current.Unit, call.Identifier, out var ambiguous, hostCapabilities?.UseNativeRoutineLookup ?? false);
        if (ambiguous) Add(call.At, current, "symbol_collision", "Nazwa funkcji jest niejednoznaczna między jednostkami źródłowymi; wymagane jawne Unit.Function.");
        else if (routine is not null)
        {
            // An arity mismatch is reported unless source-call validation is deferred and deferred
            // diagnostics are off; var-parameter checks run only when the arity matches.
            if (call.Arguments.Count != routine.Parameters.Count && (hostCapabilities?.DeferSourceCallValidation != true || includeDeferredDiagnostics)) Add(call.At, current, "argument_count", "Niepoprawna liczba argumentów funkcji " + call.Identifier + ".", call.Identifier, routine.Parameters.Count, routine.Parameters.Count, call.Arguments.Count);
            else if (hostCapabilities is not null)
                for (var argument = 0; argument < routine.Parameters.Count; argument++)
                    if (routine.Parameters[argument].ByReference && argument < call.Arguments.Count && !PascalNativeReferences.Literal(hostCapabilities, routine.Parameters[argument].Type, call.Arguments[argument])) ValidateReference(call.Arguments[argument], current, variables, true);
            // The callee is visited even after an arity mismatch. Without a source routine, the
            // branches below try, in order, a supported host function, a host function with wrong
            // arity, a standard intrinsic with wrong arity, an unknown dotted qualifier, and an
            // evaluator rejection, before falling back to RequireHostContext.
            VisitRoutine(routine);
        }
        else if (hostCapabilities?.SupportsFunction(call.Identifier, call.Arguments.Count) == true) RequiresHost = true;
        else if (hostCapabilities?.Function(call.Identifier) is PascalHostFunctionSignature f) { RequiresHost = true; Add(call.At, current, "argument_count", "Niepoprawna liczba argumentów funkcji hosta.", call.Identifier, f.MinimumArguments, f.MaximumArguments, call.Arguments.Count); }
        else if (PascalNativeIntrinsics.Functions.TryGetValue(call.Identifier, out var native) && !PascalEvaluator.Accepts(call.Identifier, call.Arguments.Count)) Add(call.At, current, "argument_count", "Niepoprawna liczba argumentów funkcji standardowej " + call.Identifier + ".", call.Identifier, native.MinimumArguments, native.MaximumArguments, call.Arguments.Count);
        else if (call.Identifier.Contains('.') && !program.Graph.KnownQualifier(call.Identifier)) { NativeCalls.Add(Requirement(call, current, variables)); Add(call.At, current, "unsupported_object", "Obiekt hosta lub jego metoda nie są jeszcze podłączone do silnika C#.", call.Identifier); }
        else if (!PascalEvaluator.Accepts(call.Identifier, call.Arguments.Count)) { if (hostCapabilities?.Function(call.Identifier) is null) NativeCalls.Add(Requirement(call, current, variables)); Add(call.At, current, "unsupported_host_call", "Funkcja " + call.Identifier + " lub jej sygnatura nie jest jeszcze podłączona do silnika C#."); }
        else RequireHostContext(call);
    }
    private void RequireHostContext(Call call)
    {
        // Form-related calls are matched case-insensitively through a lowercase switch.
        if (call.Identifier.ToLowerInvariant() is "getvalue" or "setvalue" or "createbutton" or "getformid" or "getformidname") RequiresFormContext = true;
        if (call.Identifier.Equals("LoginUserID", StringComparison.OrdinalIgnoreCase) || call.Identifier.Equals("LoginUserOddzial", StringComparison.OrdinalIgnoreCase)) RequiresLoginIdentity = true;
        if (call.Identifier.Equals("GetVariable", StringComparison.OrdinalIgnoreCase))
        {
            RequiresVariables = true;
            // A literal first argument is recorded as a known key; anything else means keys are
            // only known at run time.
            if (call.Arguments.FirstOrDefault() is Literal { Value: string key }) VariableKeys.Add(key);
            else RequiresDynamicVariables = true;
        }
    }
    private PascalHostRequirement Requirement(Call call, Routine routine, Dictionary<string, Variable> variables)
    {
        string? owner = null, member = null;
        var dot = call.Identifier.IndexOf('.');
        // Owner resolution applies only to dotted names whose prefix is not a known source
        // qualifier; dot > 0 ignores a leading dot.
        if (dot > 0 && !program.Graph.KnownQualifier(call.Identifier))
        {
            var prefix = call.Identifier[..dot];
            // The prefix type is taken from a local, then a global, then a host global; for
            // example "Obj.Run" with local Obj of type TFoo gives the canonical TFoo as owner and
            // "Run" as member.
            owner = variables.GetValueOrDefault(prefix)?.Type ?? program.Graph.Global(routine.Unit, prefix, out _, hostCapabilities?.UseNativeGlobalLookup ?? false)?.Variable.Type ?? hostCapabilities?.GlobalType(prefix);
            if (owner is not null) { owner = hostCapabilities?.CanonicalType(owner) ?? owner; member = call.Identifier[(dot + 1)..]; }
        }
        return new(call.Identifier, call.Arguments.Count, routine.Unit.UnitName, routine.Name, call.At.Line, call.At.Column) { LiteralArguments = Array.AsReadOnly(call.Arguments.Select(LiteralArgument).ToArray()), OwnerType = owner, MemberName = member, SourcePath = call.At.SourcePath };
    }
    private Variable? FindVariable(string name, Token at, Routine routine, Dictionary<string, Variable> variables)
    {
        // Locals and parameters hide globals of the same name.
        if (variables.TryGetValue(name, out var local)) return local;
        // An ambiguous global is reported, and whatever the lookup returned is still passed on.
        var global = program.Graph.Global(routine.Unit, name, out var ambiguous, hostCapabilities?.UseNativeGlobalLookup ?? false);
        if (ambiguous) Add(at, routine, "symbol_collision", "Nazwa zmiennej jest niejednoznaczna między jednostkami źródłowymi; wymagane jawne Unit.Variable.");
        return global?.Variable;
    }
    /// <summary>
    /// Only non-void routines have a result name: Result, or the routine's own name, which under
    /// native shadowing counts only if the routine does not declare a variable with its own name.
    /// </summary>
    private bool IsResult(string name, Routine routine) => !routine.ReturnType.Equals("void", StringComparison.OrdinalIgnoreCase) && (name.Equals("Result", StringComparison.OrdinalIgnoreCase) || name.Equals(routine.Name, StringComparison.OrdinalIgnoreCase) && (hostCapabilities?.UseNativeLocalParameterShadowing != true || !routine.DeclaresOwnName));
    /// <summary>
    /// The resolved type must be supported, and void is rejected for variables even though
    /// SupportedType accepts it for return types.
    /// </summary>
    private void CheckType(Variable variable, Routine routine) { if (!_records.Supported(_records.Resolve(variable, routine)) || variable.Type.Equals("void", StringComparison.OrdinalIgnoreCase)) Add(variable.At, routine, "unsupported_type", "Typ " + variable.Type + " nie jest jeszcze obsługiwany.", variable.Identifier, valueType: variable.Type); }
    private bool SupportedType(string type, Routine routine) => type.Equals("void", StringComparison.OrdinalIgnoreCase) || _records.Supported(_records.Resolve(type, routine));
    /// <summary>
    /// Record members take precedence over host members of the same type and name.
    /// </summary>
    private PascalHostMemberSignature? Member(string type, string name) => _records.Member(type, name) ?? hostCapabilities?.Member(type, name);
    private PascalHostMemberSignature? HostMember(string name, Routine routine, Dictionary<string, Variable> variables)
    {
        var dot = name.IndexOf('.');
        // Only the first dot splits, so "a.b.c" looks up member "b.c" on the type of a; the
        // synthetic Name carries the routine's token, so lookup diagnostics point at the routine.
        return dot < 0 ? null : Member(TypeOf(new Name(routine.At, name[..dot]), routine, variables), name[(dot + 1)..]);
    }
    /// <summary>
    /// Infers a type name for validation; the empty string means unknown. Name cases follow the
    /// same order as Expression, and FindVariable calls inside can add symbol_collision
    /// diagnostics, which Distinct later merges.
    /// </summary>
    private string TypeOf(Expression expression, Routine routine, Dictionary<string, Variable> variables) => expression switch
    {
        Literal { Value: string } => "string",
        Literal { Value: bool } => "boolean",
        Literal { Value: PascalNil } => "nil",
        Literal => "currency",
        SetLiteral or OpenArrayLiteral => "variant",
        Name name when FindVariable(name.Identifier, name.At, routine, variables) is { } variable => _records.Resolve(variable, routine),
        Name name when IsResult(name.Identifier, routine) => _records.Resolve(routine.ReturnType, routine),
        Name name when hostCapabilities?.GlobalType(name.Identifier) is { } type => type,
        Name name when HostMember(name.Identifier, routine, variables) is { } member => member.ReturnType,
        Name name => CallType(name.Identifier, routine, variables),
        Call call => CallType(call.Identifier, routine, variables),
        MemberAccess access => Member(TypeOf(access.Target, routine, variables), access.Member)?.ReturnType ?? "",
        MemberInvocation invocation => hostCapabilities?.MemberCallType(Member(TypeOf(invocation.Target, routine, variables), invocation.Member)) ?? "",
        IndexAccess index when hostCapabilities is not null && IsString(TypeOf(index.Target, routine, variables)) => "char",
        IndexAccess index when PascalArray.TryShape(TypeOf(index.Target, routine, variables), out var shape) => shape.ElementType,
        IndexAccess index => hostCapabilities?.Object(TypeOf(index.Target, routine, variables))?.IndexReturnType ?? "",
        _ => ""
    };
    /// <summary>
    /// Returns the result type of a named call by fixed names first, then host casts and functions,
    /// host members and source routines; an unknown name with no host signature defaults to
    /// "string".
    /// </summary>
    private string CallType(string name, Routine routine, Dictionary<string, Variable> variables)
    {
        if (PascalEvaluator.IsDesktopIdentity(name)) return "boolean";
        if (name.Equals("Integer", StringComparison.OrdinalIgnoreCase)) return "integer";
        if (name.Equals("IncMonth", StringComparison.OrdinalIgnoreCase)) return "tdatetime";
        if (name.Equals("Exception.Create", StringComparison.OrdinalIgnoreCase)) return "Exception";
        if (name.Equals("RegExMatches", StringComparison.OrdinalIgnoreCase)) return "TStringList";
        if (name.Equals("RegExIsMatch", StringComparison.OrdinalIgnoreCase)) return "boolean";
        if (name.Equals("StringSimilarity", StringComparison.OrdinalIgnoreCase)) return "double";
        if (hostCapabilities?.Object(name) is not null) return hostCapabilities.CanonicalType(name);
        if (PascalScalarCasts.IntegerAlias(hostCapabilities, program, routine, name)) return "integer";
        if (hostCapabilities?.Function(name) is PascalHostFunctionSignature intrinsic && intrinsic.NativeFirst) return intrinsic.ReturnType;
        if (HostMember(name, routine, variables) is { } member) return hostCapabilities?.MemberCallType(member) ?? member.ReturnType;
        var source = program.Graph.Routine(routine.Unit, name, out _, hostCapabilities?.UseNativeRoutineLookup ?? false);
        // A source routine's return type is resolved in its own routine context, not the caller's.
        return source is null ? hostCapabilities?.Function(name)?.ReturnType ?? "string" : _records.Resolve(source.ReturnType, source);
    }
    /// <summary>
    /// Missing members give unsupported_object; a call with rejected arity, or a read of an
    /// unreadable property, gives argument_count, reporting 1 as the bounds for indexed call types.
    /// </summary>
    private void ValidateMember(Token at, string type, string name, int count, bool call, Routine routine)
    {
        var member = Member(type, name);
        if (member is null) { Add(at, routine, "unsupported_object", "Właściwość lub metoda nie ma jawnego adaptera hosta.", name, valueType: type); return; }
        if (call && hostCapabilities?.AcceptsMemberCall(member, count) != true || !call && !member.Readable) Add(at, routine, "argument_count", "Niepoprawna sygnatura właściwości lub metody hosta.", name, hostCapabilities?.IndexedCallType(member) is not null ? 1 : member.MinimumArguments, hostCapabilities?.IndexedCallType(member) is not null ? 1 : member.MaximumArguments, count, type);
        else if (_records.Schema(type) is null) RequiresHost = true;
    }
    private void ValidateTarget(Expression target, Routine routine, Dictionary<string, Variable> variables)
    {
        // A record field target requires the record variable to be writable, then continues on to
        // check the field itself.
        if (target is MemberAccess recordAccess && _records.Schema(TypeOf(recordAccess.Target, routine, variables)) is not null) ValidateReference(recordAccess.Target, routine, variables);
        // An array element target only needs a writable array variable.
        if (target is IndexAccess array && PascalArray.TryShape(TypeOf(array.Target, routine, variables), out _)) { ValidateReference(array.Target, routine, variables); return; }
        Expression(target, routine, variables);
        // With a host contract, writing a character of a string needs a writable string variable.
        if (target is IndexAccess textIndex && hostCapabilities is not null && IsString(TypeOf(textIndex.Target, routine, variables))) { ValidateReference(textIndex.Target, routine, variables); return; }
        var valid = target switch
        {
            MemberAccess access => Member(TypeOf(access.Target, routine, variables), access.Member)?.Writable == true,
            IndexAccess index => hostCapabilities?.Object(TypeOf(index.Target, routine, variables))?.IndexWritable == true,
            _ => false
        };
        // Writable host members and writable host indexers are accepted.
        if (valid) return;
        var isKnown = target switch
        {
            MemberAccess access => Member(TypeOf(access.Target, routine, variables), access.Member) is not null,
            IndexAccess index => hostCapabilities?.Object(TypeOf(index.Target, routine, variables)) is not null,
            _ => true
        };
        // A known but unwritable member or indexer reports host_member_readonly; an unknown one
        // reports unsupported_object.
        Add(target.At, routine, isKnown ? "host_member_readonly" : "unsupported_object", isKnown ? "Właściwość lub indeks nie jest zapisywalnym celem hosta." : "Cel przypisania nie ma jawnego adaptera hosta.");
    }
    /// <summary>
    /// Compares after canonicalising, so host aliases of string count as string.
    /// </summary>
    private bool IsString(string type) => (hostCapabilities?.CanonicalType(type) ?? type).Equals("string", StringComparison.OrdinalIgnoreCase);
    private void ValidateReference(Expression target, Routine routine, Dictionary<string, Variable> variables, bool sourceCall = false)
    {
        // Deferral applies only to arguments of source routine calls, not to intrinsic outputs
        // such as DecodeDate's.
        if (sourceCall && hostCapabilities?.DeferSourceCallValidation == true && !includeDeferredDiagnostics) return;
        if (target is Name name)
        {
            var split = name.Identifier.IndexOf('.');
            // A record field argument is accepted when the record variable itself is writable.
            if (split > 0 && _records.Schema(TypeOf(new Name(name.At, name.Identifier[..split]), routine, variables)) is not null) { ValidateReference(new Name(name.At, name.Identifier[..split]), routine, variables); return; }
            var variable = FindVariable(name.Identifier, name.At, routine, variables);
            if (variable is null || variable.ReadOnly)
            {
                // A missing or read-only variable is still accepted if it is the function result
                // or a writable host member.
                if (!IsResult(name.Identifier, routine) && HostMember(name.Identifier, routine, variables) is not { Writable: true })
                    Add(target.At, routine, "reference_argument", "Parametr var/out wymaga zapisywalnej zmiennej.");
            }
            return;
        }
        // Member and index arguments use the same writability rules as assignment targets.
        if (target is MemberAccess or IndexAccess) { ValidateTarget(target, routine, variables); return; }
        // Literals, calls and computed expressions can never be passed by reference.
        Add(target.At, routine, "reference_argument", "Parametr var/out wymaga zapisywalnej zmiennej.");
    }
    private void Add(Token at, Routine routine, string code, string message, string? subject = null, int? minimum = null, int? maximum = null, int? actual = null, string? valueType = null) => AddDiagnostic(at, routine, code, message, subject, minimum, maximum, actual, valueType);
    private void AddDiagnostic(Token at, Routine routine, string code, string message, string? subject = null, int? minimum = null, int? maximum = null, int? actual = null, string? valueType = null)
    {
        // With host calls deferred and deferred diagnostics off, these codes are dropped at this
        // single exit, which covers every diagnostic produced through Add.
        if (!includeDeferredDiagnostics && (hostCapabilities?.DeferUnsupportedHostCalls ?? false) && code is "unsupported_host_call" or "unsupported_object" or "unsupported_type" or "unknown_variable" or "duplicate_variable" or "unsupported_native_shadow_reference") return;
        // When no subject is given, an identifier token's text becomes the subject.
        _diagnostics.Add(new(code, message, at.Line, at.Column, routine.Name, routine.Unit.UnitName, at.SourcePath) { Subject = subject ?? (at.Kind == TokenKind.Identifier ? at.Text : null), ValueType = valueType, MinimumArguments = minimum, MaximumArguments = maximum, ActualArguments = actual });
    }
}
