/*
 * Interprets parsed Pascal routines against a host-capability profile. InvokeAsync builds a Frame
 * holding Result, parameter values, var-parameter references and locals, then runs the body
 * through RunAsync. EvaluateAsync dispatches on each expression kind, and EvaluateBinaryAsync
 * walks operator trees with explicit stacks. Names resolve through the frame, then program globals
 * in context.Globals, then host members and globals; Assign and AssignTargetAsync write along the
 * same order. Host work passes through HostEffect or the async host paths, which publish the
 * active call site and stamp errors with a source position. CallSourceAsync saves, swaps and
 * restores the shared counters, exception stack and global state.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Pascal;

internal sealed partial class PascalEvaluator
{
    /// <summary>
    /// CallSourceAsync reassigns program while a routine from another source runs and restores it
    /// afterwards, so program is not fixed for the evaluator's lifetime; context is shared with the
    /// host and holds the globals, cancellation, deadline and observer hooks.
    /// </summary>
    private ParsedProgram program; private PascalExecutionContext context;
    /// <summary>
    /// A null capabilities value means no host profile: every check of the form capabilities?.X ==
    /// true then reads as false, so the optional native behaviours stay off. sourceOwner supplies
    /// record types and CallFunction bindings, and CallSourceAsync swaps it together with program.
    /// </summary>
    private PascalHostCapabilities? capabilities; private PascalPreparedScript? sourceOwner;
    /// <summary>
    /// standaloneRecords is built lazily by Records only when there is no sourceOwner.
    /// allocatedCells counts every value cell that Default creates, and Default rejects the
    /// allocation that would push it past 262,144.
    /// </summary>
    private PascalRecordTypes? standaloneRecords; private long allocatedCells;
    /// <summary>
    /// instructions is incremented by Step and compared against instructionLimit, which is fixed in
    /// the constructor.
    /// </summary>
    private readonly int instructionLimit; private int instructions;
    /// <summary>
    /// depth counts nested InvokeAsync calls; InvokeAsync rejects the call that would take it past
    /// 64 and decrements it in its finally block.
    /// </summary>
    private int developerToasts; private int depth;
    /// <summary>
    /// Holds the exceptions whose handlers are currently running, innermost on top.
    /// RunExceptionHandlerAsync pushes and pops it, and CallSourceAsync empties it for the nested
    /// program and then restores it in the original order.
    /// </summary>
    private readonly Stack<Exception> exceptions = new();
    /// <summary>
    /// initializingGlobals makes a re-entrant InitializeConstantsAsync return at once. That happens
    /// when a constant initializer calls a routine, because InvokeAsync starts by calling
    /// InitializeConstantsAsync. globalsInitialized becomes true only after every initializer has
    /// succeeded.
    /// </summary>
    private bool initializingGlobals; private bool globalsInitialized;
    /// <summary>
    /// Maximum string length in characters. CheckValue rejects anything longer, so a string of
    /// exactly 500,000 characters still passes; ReplaceAll estimates its result against the same
    /// bound before allocating.
    /// </summary>
    private const int StringLimit = 500_000;
    /// <summary>
    /// runResources collects host results that implement IPascalRunResource, for
    /// ReleaseRunResourcesAsync. externalSourceDepth counts nested CallFunction source calls, which
    /// CallSourceAsync caps at 16.
    /// </summary>
    private List<IPascalRunResource>? runResources; private int externalSourceDepth;

    /// <summary>
    /// The closure captures the value parameter itself, so a write through the returned Reference
    /// changes what later reads return, even though no Pascal variable stands behind it. This lets
    /// a plain value be passed where InvokeAsync expects a var/out argument.
    /// </summary>
    internal static object BackgroundTemporary(object value) =>
        new Reference(() => value, assigned => value = assigned);

    public PascalEvaluator(
        ParsedProgram program, PascalExecutionContext context,
        PascalHostCapabilities? hostCapabilities = null,
        PascalPreparedScript? sourceOwner = null)
    {
        this.program = program; this.context = context;
        // Batch contexts get a fixed budget. If PressImport or KsefBatch is set, the limit is
        // 4,000,000 and the host value is ignored. Otherwise it is the host's InstructionLimit, or
        // 100,000 when there are no capabilities or the host gives no value.
        capabilities = hostCapabilities; instructionLimit = context.PressImport || context.KsefBatch
            ? 4_000_000 : hostCapabilities?.InstructionLimit ?? 100_000;
        this.sourceOwner = sourceOwner;
    }

    /// <summary>
    /// Record type lookup follows the current sourceOwner, so it changes when CallSourceAsync swaps
    /// owners. Without an owner, the table is built once from the program and the capabilities on
    /// first use and then reused.
    /// </summary>
    private PascalRecordTypes Records =>
        sourceOwner?.RecordTypes ?? (standaloneRecords ??= new PascalRecordTypes(program, capabilities));

    /// <summary>
    /// Record and source-declared members take precedence; the host capability table is asked only
    /// when Records knows no such member. The result is null when neither source has the member.
    /// </summary>
    private PascalHostMemberSignature? Member(string type, string name) =>
        Records.Member(type, name) ?? capabilities?.Member(type, name);

    /// <summary>
    /// The comparison lowercases the name with the invariant culture first, so any letter casing of
    /// the three listed spellings matches.
    /// </summary>
    internal static bool IsDesktopIdentity(string name) =>
        HostName(name) is "meteorytdesktop" or "ifmeteorytdesktop" or "ifmeteorytdekstop";

    internal static bool Accepts(string name, int count) =>
        PascalNativeIntrinsics.Accepts(HostName(name), count);

    /// <summary>
    /// fstrtodt never lets the native intrinsic win, so a source definition of it is used. For
    /// every other name, the native version wins whenever the intrinsic accepts that argument
    /// count.
    /// </summary>
    internal static bool NativePrecedesSource(string name, int count) =>
        !name.Equals("fstrtodt", StringComparison.OrdinalIgnoreCase) && Accepts(name, count);

    internal async ValueTask<object?> InvokeAsync(
        Routine routine, IReadOnlyList<object?> arguments)
    {
        // Runs global initializers before the first routine body. After they have succeeded, and
        // during initialization itself, this returns immediately.
        await InitializeConstantsAsync();
        var adapter = context.SourceArgumentAdapter;
        // The adapter may rewrite the argument list for a given unit and routine before binding.
        // The binding loop below indexes the list by parameter position, so the list must still
        // hold at least one entry per parameter. A shorter list raises an out-of-range
        // ArgumentException, which the catch below reports as execution_type.
        if (adapter != null) arguments = adapter(routine.Unit.UnitName, routine.Name, arguments);
        // The increment happens before the test, and the finally block decrements even when this
        // throw fires, so a failed call leaves depth unchanged. Sixty-four nested calls run; the
        // sixty-fifth fails with call_depth.
        if (++depth > 64) throw Error(routine.At, routine, "call_depth",
            "Przekroczono limit poziomów wywołań.");
        // The timing scope is disposed on every exit, but Complete is called only after the body
        // has finished normally, so failed calls are measured as incomplete.
        using var timing = OperationTrace.MeasurePascalRoutine(
            routine.Unit.UnitName, routine.Name, routine.At.Line);
        // The timestamp is read only when an observer is attached. The finally block reports the
        // elapsed milliseconds and whether the body completed, including for calls that throw.
        var observer = context.RoutineObserver; var started = observer is null ? 0L : Stopwatch.GetTimestamp();
        var completed = false;
        try
        {
            if (routine.Body is null || routine.Diagnostics.Count > 0)
            {
                // Parser diagnostics are filtered before they decide anything. With capabilities
                // present, unsupported_reference_parameter entries are dropped, and so is anything
                // that PascalRuntime.IgnoredNativeDefault accepts. A routine that has a body and
                // whose diagnostics were all filtered out still runs.
                var routineIssues = routine.Diagnostics.Where(d =>
                    (capabilities is null ||
                        d.Code != "unsupported_reference_parameter") &&
                    !PascalRuntime.IgnoredNativeDefault(capabilities, d)).ToArray();
                // Remaining diagnostics are rethrown with this routine's unit name stamped on. A
                // routine that has no body and no remaining diagnostics gets a synthesized
                // unsupported_statement diagnostic at its declaration.
                if (routine.Body is null || routineIssues.Length > 0)
                    throw new PascalRuntimeException(routineIssues.Length != 0
                        ? routineIssues.Select(d => d with { UnitName = routine.Unit.UnitName }).ToArray()
                        : new[] { new PascalDiagnostic(
                            "unsupported_statement",
                            "Procedura nie ma obsługiwanego bloku wykonania.",
                            routine.At.Line, routine.At.Column,
                            routine.Name, routine.Unit.UnitName, null) }, null);
            }
            var localParameterShadowing = capabilities?.UseNativeLocalParameterShadowing ?? false;
            // In native shadowing mode a local may reuse a parameter's name. Shadowing a var/out
            // parameter is still refused, because the local copy's result would never reach the
            // caller's variable. Any other clash is reported as duplicate_variable.
            var declarationCheck = routine.CheckDeclarations(localParameterShadowing);
            var conflictingLocal = declarationCheck.Conflict;
            if (conflictingLocal != null)
                throw declarationCheck.ReferenceShadowing
                    ? Error(conflictingLocal.At, routine, "unsupported_native_shadow_reference",
                        "Lokalne przesłonięcie parametru var/out wymaga osobnego adaptera kopiowania wyniku JVCL.")
                    : Error(conflictingLocal.At, routine, "duplicate_variable",
                        "Nazwa zmiennej koliduje z inną zmienną lub wynikiem funkcji Pascal.");
            // The routine's own name becomes an ordinary variable only in shadowing mode, and only
            // when the routine declares a variable with that name. Otherwise Frame.ResultName
            // redirects that name to Result.
            var frame = new Frame(routine, localParameterShadowing && routine.DeclaresOwnName);
            // Result is initialized from the declared return type before parameters are bound. A
            // void return type yields the empty string through Default.
            frame.Values["Result"] = DefaultFor(routine.ReturnType, routine, null, routine.At, "Result");
            for (var index = 0; index < routine.Parameters.Count; index++)
            {
                var argument = arguments[index];
                // For var/out parameters the caller must pass a Reference. It is stored so that
                // Assign can write back to the caller, and its current value is read so it can be
                // type-checked and cached like any other parameter.
                if (routine.Parameters[index].ByReference)
                {
                    if (argument is not Reference reference)
                        throw Error(routine.At, routine, "reference_argument",
                            "Parametr var/out wymaga referencji do zmiennej Pascal.");
                    frame.References[routine.Parameters[index].Identifier] = reference;
                    argument = reference.Read();
                }
                // ParameterValue converts by-value arguments and copies records and static arrays,
                // but keeps the caller's object for by-reference records and arrays, so changes to
                // their fields or elements reach the caller directly.
                var value = ParameterValue(argument, routine.Parameters[index], routine);
                CheckValue(value, routine.At, routine);
                frame.ParameterValues[routine.Parameters[index].Identifier] = value;
            }
            foreach (var local in routine.Locals)
            {
                // In deferred host mode, an unused array local whose type cannot be resolved is
                // skipped rather than failing the call. It then has no entry in Values, and any
                // lookup of it falls through to the later resolution steps.
                if (capabilities?.DeferUnsupportedHostCalls == true &&
                    PascalLocalReferences.IsUnusedUnresolvedArray(
                        routine, local, Records))
                    continue;
                // Locals are initialized in declaration order inside the new frame, so an
                // initializer can read parameters and any local declared before it.
                var value = local.Initializer is null
                    ? DefaultFor(local.Type, routine, null, local.At, local.Identifier)
                    : await EvaluateAsync(local.Initializer, frame);
                CheckValue(value, local.At, routine);
                frame.Values[local.Identifier] = value;
            }
            // The Flow returned by the body is ignored. Exit, and any Break or Continue that
            // escapes a loop, simply ends the routine.
            await RunAsync(routine.Body!, frame);
            completed = true;
            timing?.Complete();
            // Values is case-insensitive, so assignments made under any casing of Result, or of
            // the routine's own name redirected by ResultName, land in this entry.
            return frame.Values["Result"];
        }
        catch (PascalRuntimeException) { throw; }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException
            or DivideByZeroException or ArgumentException)
        { throw Error(routine.At, routine, "execution_type", "Niepoprawna wartość lub operacja w skrypcie Pascal.", ex); }
        finally
        {
            // Runs on every exit, so recursion that fails deep down still unwinds depth one level
            // per frame.
            depth--;
            if (observer != null) try { observer(new(
                routine.Unit.UnitName, routine.Name, routine.At.Line,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds, completed));
                } catch { /* Diagnostyka sceny nie może zmienić wyniku programu. */ }
        }
    }

    /// <summary>
    /// Before each statement, the method checks that enough thread stack remains for the recursive
    /// interpreter. It maps the same .NET exception types as InvokeAsync, but to the statement's
    /// own position, so the innermost failing statement is the one reported.
    /// </summary>
    private async ValueTask<Flow> RunAsync(Statement statement, Frame frame)
    {
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
            throw Error(statement.At, frame.Routine, "execution_stack",
                "Przekroczono bezpieczny stos wykonywania skryptu Pascal.");
        try { return await RunCoreAsync(statement, frame); }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException
            or DivideByZeroException or ArgumentException)
        { throw Error(statement.At, frame.Routine, "execution_type", "Niepoprawna wartość lub operacja w skrypcie Pascal.", ex); }
    }

    /// <summary>
    /// Statements run in order. The first one that returns Exit, Break or Continue stops the block,
    /// and that value goes to the caller so the enclosing loop or routine can act on it. An empty
    /// list yields Next.
    /// </summary>
    private async ValueTask<Flow> RunBlockAsync(IReadOnlyList<Statement> statements, Frame frame)
    {
        foreach (var item in statements) if (await RunAsync(item, frame) is var flow && flow != Flow.Next) return flow;
        return Flow.Next;
    }

    /// <summary>
    /// Guards the stack the same way RunAsync does and attributes conversion failures to the
    /// expression's position. The comparison flag matters only to index reads, which then use a
    /// comparison-specific read when the host object offers one.
    /// </summary>
    private async ValueTask<object?> EvaluateAsync(Expression expression, Frame frame, bool comparison = false)
    {
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
            throw Error(expression.At, frame.Routine, "execution_stack",
                "Przekroczono bezpieczny stos wykonywania wyrażenia Pascal.");
        try { return await EvaluateCoreAsync(expression, frame, comparison); }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException
            or DivideByZeroException or ArgumentException)
        { throw Error(expression.At, frame.Routine, "execution_type", "Niepoprawna wartość lub operacja w skrypcie Pascal.", ex); }
    }

    private async ValueTask<object?> EvaluateCoreAsync(
        Expression expression, Frame frame, bool comparison)
    {
        // Each node evaluated through here costs one instruction and passes the cancellation and
        // deadline checks, so deep expressions consume the budget in proportion to their size.
        Step(expression.At, frame.Routine);
        // Arm order matters. The OLE variant not applies only when the profile enables variant
        // operators and the process runs on Windows; otherwise not requires a bool. Every other
        // unary operator is numeric: "-" negates and anything else, such as "+", multiplies by
        // one, so both return a decimal.
        var result = expression switch
        {
            Literal literal => literal.Value,
            SetLiteral s => await EvaluateSetAsync(s, frame),
            OpenArrayLiteral open => new PascalOpenArray((await EvaluateArgumentsAsync(open.Elements, frame)).AsReadOnly()),
            Name name => await ResolveAsync(name, frame),
            Call call => await EvaluateCallAsync(call, frame),
            MemberAccess member => ReadMember(
                HostObject(await EvaluateAsync(member.Target, frame), member.At, frame),
                member.Member, member.At, frame),
            MemberInvocation call => await EvaluateMemberCallAsync(call, frame),
            IndexAccess index => await EvaluateIndexAsync(index, frame, comparison),
            Unary { Operator: "not" } unary
                when capabilities is { UseOleVariantOperators: true } &&
                    OperatingSystem.IsWindows() =>
                PascalOleVariants.Not(await EvaluateAsync(unary.Operand, frame)),
            Unary { Operator: "not" } unary => !Boolean(await EvaluateAsync(unary.Operand, frame)),
            Unary unary => Number(await EvaluateAsync(unary.Operand, frame)) * (unary.Operator == "-" ? -1 : 1),
            Binary binary => await EvaluateBinaryAsync(binary, frame),
            _ => throw Error(expression.At, frame.Routine, "unsupported_expression", "Nieobsługiwane wyrażenie Pascal."),
        };
        // Every node's result is length-checked, so an oversized string fails at the
        // sub-expression that produced it rather than when it is stored.
        CheckValue(result, expression.At, frame.Routine);
        return result;
    }

    /// <summary>
    /// Only strings are limited; other values and null pass through. The error uses the given token
    /// and routine, so callers choose whether it points at an expression, a local or an
    /// initializer.
    /// </summary>
    private static void CheckValue(object? value, Token at, Routine routine)
    {
        if (value is string s && s.Length > StringLimit)
            throw Error(at, routine, "value_limit", "Przekroczono limit długości wartości tekstowej.");
    }

    private static string ReplaceAll(string source, string pattern, string replacement, Token at, Routine routine)
    {
        // Matching is ordinal and ignores case. An empty pattern returns the source unchanged,
        // because string.Replace rejects an empty search value.
        if (pattern.Length == 0) return source;
        // When the replacement is not longer than the pattern, the result cannot be longer than
        // the source, so the size is not estimated.
        if (replacement.Length > pattern.Length)
        {
            // Bound the total transform before possibly allocating its result;
            // moderate inputs with many matches must not copy hundreds of MB.
            long estimated = source.Length;
            // The scan resumes after each match, just as Replace finds non-overlapping matches.
            // Example: source "aaaa", pattern "aa", replacement "xyz" matches at 0 and 2, so the
            // estimate is 4 + 2 × (3 − 2) = 6.
            for (var index = 0; ; index += pattern.Length)
            {
                index = source.IndexOf(pattern, index, StringComparison.OrdinalIgnoreCase);
                if (index < 0) break;
                estimated += replacement.Length - pattern.Length;
                // The error is raised as soon as the running estimate passes the limit, without
                // scanning the rest of the source.
                if (estimated > StringLimit)
                    throw Error(at, routine, "value_limit",
                        "Przekroczono limit długości wartości tekstowej.");
            }
        }
        return source.Replace(pattern, replacement, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Binary trees are evaluated without recursing on operator children, so a long chain such as
    /// a+b+c+… does not deepen the stack. pending holds work items and values holds operand
    /// results. An item with Combine false means expand or evaluate an expression; Combine true
    /// means apply the operator to the top two values, unless its Comparison flag marks it as an
    /// and/or gate.
    /// </summary>
    private async ValueTask<object?> EvaluateBinaryAsync(Binary binary, Frame outer)
    {
        var pending = new Stack<(Expression Expression, bool Combine, bool Comparison)>();
        var values = new Stack<object?>();
        // The root's instruction step was already taken in EvaluateCoreAsync, which is why only
        // nested binaries call Step below.
        pending.Push((binary, false, false));
        while (pending.TryPop(out var node))
        {
            if (node.Combine)
            {
                var right = (Binary)node.Expression;
                // A gate marker for "and"/"or" sees only the left value; when it already decides
                // the result, the right operand is never evaluated.
                if (node.Comparison)
                {
                    // The gate compares the left value with the value that would decide the
                    // result: true decides "or", false decides "and". A decided value stays on the
                    // stack as the result. Example: false and X leaves false and never evaluates
                    // X. A non-bool left value falls through, and the full operator then rejects
                    // it.
                    if (values.Peek() is bool decided && decided == (right.Operator == "or")) continue;
                    pending.Push((right, true, false));
                    pending.Push((right.Right, false, false));
                    continue;
                }
                // The right value is popped first because the right operand was evaluated last.
                var rightValue = values.Pop();
                var leftValue = values.Pop();
                try
                {
                    var value = EvaluateBinaryValue(right, leftValue, rightValue, outer);
                    // Only nested results are length-checked here; the root's result is checked by
                    // EvaluateCoreAsync after this method returns.
                    if (right != binary) CheckValue(value, right.At, outer.Routine);
                    values.Push(value);
                }
                catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException
                    or DivideByZeroException or ArgumentException)
                { throw Error(right.At, outer.Routine, "execution_type", "Niepoprawna wartość lub operacja w skrypcie Pascal.", ex); }
                continue;
            }
            if (node.Expression is Binary child)
            {
                if (child != binary) Step(child.At, outer.Routine);
                var variant = capabilities?.UseOleVariantOperators == true;
                // In OLE variant mode, the operands of a relational operator are evaluated with
                // the comparison flag, which leaf index reads use to return comparison values.
                var comparison = variant && child.Operator is "=" or "<>" or ">" or "<" or ">=" or "<=";
                // Short-circuiting applies only outside OLE variant mode. In that mode, and/or are
                // bitwise variant operations, so both operands are always evaluated.
                if (!variant && child.Operator is "and" or "or")
                {
                    pending.Push((child, true, true));
                    pending.Push((child.Left, false, false));
                    continue;
                }
                // Items are pushed as combine, right, left, so the left operand is popped and
                // evaluated first and operands keep their left-to-right order.
                pending.Push((child, true, false));
                // Delphi gives OleVariant expressions the OLE dispatch path.
                pending.Push((child.Right, false, comparison));
                pending.Push((child.Left, false, comparison));
                continue;
            }
            // Only non-binary expressions arrive here, because binary ones were expanded above;
            // they go through the full EvaluateAsync path.
            values.Push(await EvaluateAsync(node.Expression, outer, node.Comparison));
        }
        // Once every item has been processed, exactly one value remains: the result of the root
        // operator.
        return values.Pop();
    }

    private object? EvaluateBinaryValue(Binary binary, object? left, object? right, Frame outer)
    {
        // An integer cell becomes a number when the other side is numeric and text otherwise. Left
        // is converted before right, so with two cells the left sees a cell, becomes text, and
        // then the right sees a string and also becomes text: two cells add or compare as strings.
        if (left is PascalIntegerCell cell)
            left = NumericScalar(right) ? cell.Number : cell.Text;
        if (right is PascalIntegerCell rightCell)
            right = NumericScalar(left) ? rightCell.Number : rightCell.Text;

        // A whole record has no operator meaning; the message points the script author at record
        // fields instead.
        if (left is PascalRecord || right is PascalRecord)
            throw Error(binary.At, outer.Routine, "record_operator",
                "Operator " + binary.Operator + " wymaga pola rekordu, zamiast całego rekordu.");
        // With a set on the left, the right operand is turned into a bit mask. Example: [1,3] +
        // [2] gives 0b1010 | 0b0100 = 0b1110. A set appearing only on the right falls through to
        // the general rules, where Number reads its bits.
        if (left is PascalSet leftSet)
        {
            var mask = SetMask(right); return binary.Operator switch
            {
                "+" => new PascalSet(leftSet.Bits | mask),
                "-" => new PascalSet(leftSet.Bits & ~mask),
                "=" => leftSet.Bits == mask,
                "<>" => leftSet.Bits != mask,
                _ => throw Error(binary.At, outer.Routine, "unsupported_set_operator", "Zbiór Pascal obsługuje sumę, różnicę oraz porównanie masek.")
            };
        }
        // Without oleaut32 (off Windows) the variant operators are the evaluator's own, below, but
        // for two variant rules: numeric text added to a number is a number, and a date moved by a
        // number of days stays a date.
        if (capabilities?.UseOleVariantOperators == true && !OperatingSystem.IsWindows() && binary.Operator is "+" or "-")
        {
            // Numeric text plus a number gives a number: '2' + 3 returns 5, parsed with the
            // invariant culture.
            if (binary.Operator == "+" && (left is string && NumericScalar(right) || right is string && NumericScalar(left)))
                return Number(left) + Number(right);
            // Exactly one DateTime operand moves the date by whole or fractional days in OLE
            // automation units, so an operand of OA value 45000 plus 1 yields the DateTime at
            // 45001. Two dates, or none, fall through to the general rules.
            if (left is DateTime ^ right is DateTime)
                return DateTime.FromOADate((double)(binary.Operator == "+" ? Number(left) + Number(right) : Number(left) - Number(right)));
        }
        // On Windows the variant operators follow OLE semantics. Comparisons involving nil or a
        // host object skip this path and use the general Compare.
        if (capabilities?.UseOleVariantOperators == true && OperatingSystem.IsWindows())
        {
            if (binary.Operator is "+" or "-" or "*" or "/" or "div" or "mod")
                return PascalOleVariants.Arithmetic(binary.Operator, left, right);
            if (binary.Operator is "and" or "or" or "xor")
                return PascalOleVariants.Bitwise(binary.Operator, left, right);
            if (binary.Operator is "=" or "<>" or ">" or "<" or ">=" or "<=" &&
                left is not PascalNil and not IPascalHostObject &&
                right is not PascalNil and not IPascalHostObject)
            {
                // Left is rewritten first, and the rewritten left is then the other side when
                // right is rewritten, so the two special cases see each other's converted values.
                left = NativeComparisonValue(binary.Left, left, right, outer);
                right = NativeComparisonValue(binary.Right, right, left, outer);
                var order = PascalOleVariants.Compare(left, right);
                return binary.Operator switch
                {
                    "=" => order == 0, "<>" => order != 0, ">" => order > 0,
                    "<" => order < 0, ">=" => order >= 0, _ => order <= 0
                };
            }
        }
        // Fallback rules: "+" concatenates when either side is a string. div divides and truncates
        // toward zero (-7 div 2 → -3). mod keeps the dividend's sign (-7 mod 2 → -1). and/or/xor
        // need bools on both sides and do not short-circuit here, because gating already happened.
        return binary.Operator switch
        {
            "+" => left is string || right is string ? Text(left) + Text(right) : Number(left) + Number(right),
            "-" => Number(left) - Number(right),
            "*" => Number(left) * Number(right),
            "/" => Number(left) / Number(right),
            "div" => decimal.Truncate(Number(left) / Number(right)),
            "mod" => Number(left) % Number(right),
            "and" => Boolean(left) & Boolean(right),
            "or" => Boolean(left) | Boolean(right),
            "xor" => Boolean(left) ^ Boolean(right),
            "=" => Compare(left, right) == 0,
            "<>" => Compare(left, right) != 0,
            ">" => Compare(left, right) > 0,
            "<" => Compare(left, right) < 0,
            ">=" => Compare(left, right) >= 0,
            "<=" => Compare(left, right) <= 0,
            _ => throw Error(binary.At, outer.Routine, "unsupported_operator", "Nieobsługiwany operator Pascal.")
        };
    }

    /// <summary>
    /// Adjusts comparison operands for two named routines only. In AktualizujDokumentPZKorekta of
    /// functions_magazyny, a numeric TYP_DOK of 0 or 1 compared with the text "0" or "1" becomes
    /// that text. Everything else goes on to ProgramIdComparisonValue.
    /// </summary>
    private object NativeComparisonValue(
        Expression expression, object value, object other, Frame frame)
    {
        if (other is "0" or "1" && NumericScalar(value) &&
            expression is Name typDok && typDok.Identifier.Equals(
                "TYP_DOK", StringComparison.OrdinalIgnoreCase) &&
            frame.Routine.Name.Equals(
                "AktualizujDokumentPZKorekta",
                StringComparison.OrdinalIgnoreCase) &&
            frame.Routine.Unit.UnitName.Equals("functions_magazyny",
                StringComparison.OrdinalIgnoreCase) &&
            Number(value) is 0m or 1m)
            return Number(value) == 1 ? "1" : "0";
        // The second case applies in the sync_status routine of extdb_scripts with four
        // parameters, where sync_status is a parameter. Its text value "0", "1" or "2", compared
        // with a number 0 to 2, becomes a number.
        if (value is string text && text is "0" or "1" or "2" &&
            expression is Name syncStatus && syncStatus.Identifier.Equals(
                "sync_status", StringComparison.OrdinalIgnoreCase) &&
            frame.Routine.Name.Equals(
                "sync_status", StringComparison.OrdinalIgnoreCase) &&
            frame.Routine.Unit.UnitName.Equals(
                "extdb_scripts", StringComparison.OrdinalIgnoreCase) &&
            frame.Routine.Parameters.Count == 4 &&
            frame.ParameterValues.ContainsKey(syncStatus.Identifier) && NumericScalar(other) &&
            Number(other) is 0m or 1m or 2m)
            return (decimal)(text[0] - '0');
        return ProgramIdComparisonValue(expression, value, other, frame);
    }

    /// <summary>
    /// Text compared with a number is turned into an int only when it comes from GetIDProgram,
    /// written either as a call with no arguments or as a bare name not bound to anything else. The
    /// host must also declare GetIDProgram as native-first with a string return type.
    /// NumberStyles.None accepts digits only: "42" becomes 42, while "-1" or " 42" stays text.
    /// </summary>
    private object ProgramIdComparisonValue(
        Expression expression, object value, object other, Frame frame)
    {
        if (value is not string text || !NumericScalar(other)) return value;
        if (expression is Call { Arguments.Count: 0 } call &&
            call.Identifier.Equals("GetIDProgram", StringComparison.OrdinalIgnoreCase) ||
            expression is Name name && name.Identifier.Equals(
                "GetIDProgram", StringComparison.OrdinalIgnoreCase) &&
            !frame.Values.ContainsKey(frame.ResultName("GetIDProgram")) &&
            !frame.References.ContainsKey("GetIDProgram") &&
            !frame.ParameterValues.ContainsKey("GetIDProgram") &&
            !frame.Exceptions.ContainsKey("GetIDProgram") &&
            capabilities?.GlobalType("GetIDProgram") is null &&
            program.Graph.Global(frame.Routine.Unit, "GetIDProgram",
                out _, capabilities?.UseNativeGlobalLookup ?? false) is null)
            if (capabilities?.Function("GetIDProgram") is {
                NativeFirst: true, ReturnType: "string" } && int.TryParse(text,
                    NumberStyles.None, CultureInfo.InvariantCulture, out var programId))
                return programId;
        return value;
    }

    /// <summary>
    /// Only the primitive numeric types count. Strings, bools, DateTime, sets and integer cells are
    /// not numeric scalars here.
    /// </summary>
    private static bool NumericScalar(object? value) => value is
        decimal or int or long or double or float or short or sbyte or byte or
        ushort or uint or ulong;

    /// <summary>
    /// Lookup order is: exception bindings, then Values (locals and Result, with the routine's name
    /// mapped by ResultName), var references, parameter values, program globals, dotted host
    /// members, host globals, and finally a call. References are checked before ParameterValues, so
    /// var parameters read the caller's current value.
    /// </summary>
    private async ValueTask<object?> ResolveAsync(Name name, Frame frame)
    {
        if (frame.Exceptions.TryGetValue(name.Identifier, out var exception)) return exception;
        if (frame.Values.TryGetValue(frame.ResultName(name.Identifier), out var value)) return value;
        if (frame.References.TryGetValue(name.Identifier, out var reference)) return reference.Read();
        if (frame.ParameterValues.TryGetValue(name.Identifier, out value)) return value;
        var global = program.Graph.Global(frame.Routine.Unit, name.Identifier,
            out var ambiguous, capabilities?.UseNativeGlobalLookup ?? false);
        if (ambiguous) throw Error(name.At, frame.Routine, "symbol_collision", "Nazwa zmiennej jest niejednoznaczna.");
        if (global is not null)
        {
            // Preserve Pascal initialization order across files in the graph.
            var key = global.Key;
            // A missing key whose declaration has an initializer was read before
            // InitializeConstantsAsync reached it, which is reported as an initialization-order
            // error. A plain variable gets its default created and stored on first read, so later
            // reads and writes share that value.
            if (!context.Globals.TryGetValue(key, out value))
            {
                if (global.Variable.Initializer is not null)
                    throw Error(name.At, frame.Routine, "constant_initialization_order",
                        "Stała jest odczytywana przed zakończeniem jej inicjalizacji.");
                context.Globals[key] = value = DefaultFor(
                    global.Variable.Type, null, global.Unit,
                    global.Variable.At, global.Variable.Identifier);
            }
            return value;
        }
        // Dotted names such as obj.Prop are read as host or record members.
        if (TryHostTarget(name.Identifier, name.At, frame, out var globalTarget, out var globalMember))
            return ReadMember(globalTarget!, globalMember, name.At, frame);
        if (capabilities?.GlobalType(name.Identifier) is not null)
            return HostEffect<object?>(() => context.Host!.GetGlobal(name.Identifier), name.At, frame.Routine);
        // A name found nowhere else is called as a function without arguments, since Pascal allows
        // omitting empty parentheses.
        return await EvaluateCallAsync(new Call(name.At, name.Identifier, []), frame);
    }

    /// <summary>
    /// Builds a 32-bit set. Mask elements OR in their whole value, and named elements set one bit
    /// each. Example: [0, 3] gives 1 | 8 = 9.
    /// </summary>
    private async ValueTask<object?> EvaluateSetAsync(SetLiteral set, Frame frame)
    {
        var bits = 0;
        foreach (var element in set.Elements)
        {
            var value = await EvaluateAsync(element.Value, frame);
            if (element.NumericMask) bits |= SetMask(value);
            else
            {
                // The type test comes before Number, so strings and floating-point values are
                // rejected rather than parsed or rounded.
                if (value is not (decimal or sbyte or byte or short or ushort or int or
                        uint or long or ulong))
                    throw Error(element.Value.At, frame.Routine,
                        "set_ordinal_range",
                        "Nazwany element zbioru wymaga całkowitej pozycji bitu 0–31.");
                var ordinal = Number(value);
                if (ordinal < 0 || ordinal > 31 || ordinal != decimal.Truncate(ordinal))
                    throw Error(element.Value.At, frame.Routine,
                        "set_ordinal_range",
                        "Nazwany element zbioru wymaga całkowitej pozycji bitu 0–31.");
                bits |= 1 << (int)ordinal;
            }
        }
        return new PascalSet(bits);
    }

    /// <summary>
    /// Accepts a set, or an integral number between int.MinValue and uint.MaxValue, keeping its low
    /// 32 bits. Example: 4294967295 becomes -1, with all bits set. Fractions and values outside
    /// that range throw InvalidCastException, which callers report as execution_type.
    /// </summary>
    private static int SetMask(object? value)
    {
        if (value is PascalSet set) return set.Bits;
        if (value is not (decimal or sbyte or byte or short or ushort or int or uint or long or ulong))
            throw new InvalidCastException();
        var number = Number(value);
        if (number < int.MinValue || number > uint.MaxValue || number != decimal.Truncate(number))
            throw new InvalidCastException();
        return unchecked((int)(long)number);
    }

    /// <summary>
    /// Evaluates global initializers in the graph's order, each in a fresh frame of its initializer
    /// routine, and skips keys already present in context.Globals. If one fails, globalsInitialized
    /// stays false; the next InvokeAsync retries, and keys stored before the failure are skipped.
    /// </summary>
    private async ValueTask InitializeConstantsAsync()
    {
        if (globalsInitialized || initializingGlobals) return;
        initializingGlobals = true;
        try
        {
            foreach (var (key, initializer, expression) in
                program.Graph.GlobalInitializers)
            {
                if (context.Globals.ContainsKey(key)) continue;
                var value = await EvaluateAsync(expression, new Frame(initializer));
                CheckValue(value, initializer.At, initializer);
                context.Globals[key] = value;
            }
            globalsInitialized = true;
        }
        finally { initializingGlobals = false; }
    }

    /// <summary>
    /// Assignment order: exception bindings are read-only, and dotted names write host or record
    /// members. Otherwise the name, mapped through ResultName, goes to Result, then a local, then a
    /// parameter, then a program global. Each is converted to its declared type, and an undeclared
    /// name fails. Only the host-member path uses sourceAt; the other errors point at the routine's
    /// declaration.
    /// </summary>
    private void Assign(string identifier, object? value, Frame frame, Token? sourceAt = null)
    {
        if (frame.Exceptions.ContainsKey(identifier))
            throw Error(frame.Routine.At, frame.Routine, "constant_assignment",
                "Lokalne powiązanie wyjątku jest tylko do odczytu.");
        var at = sourceAt ?? frame.Routine.At;

        if (TryHostTarget(identifier, at, frame, out var target, out var member))
        {
            // A record field can be written only when the variable before the first dot is
            // writable; a record passed as const rejects field assignment.
            if (target is PascalRecord && !IsWritableReference(new Name(at,
                identifier[..identifier.IndexOf('.')]), frame))
                throw Error(at, frame.Routine, "reference_argument",
                    "Nie można zmienić pola rekordu przekazanego jako const.");
            WriteMember(target!, member, value, at, frame);
            return;
        }
        var destinationName = frame.ResultName(identifier);
        var local = frame.Routine.Locals.FirstOrDefault(
            v => v.Identifier.Equals(destinationName, StringComparison.OrdinalIgnoreCase));
        var parameter = frame.Routine.Parameters.FirstOrDefault(
            v => v.Identifier.Equals(destinationName, StringComparison.OrdinalIgnoreCase));
        // Result is checked first, so a local or parameter declared under that name never receives
        // the assignment.
        if (destinationName.Equals("Result", StringComparison.OrdinalIgnoreCase))
            frame.Values[destinationName] = ConvertTo(
                value, frame.Routine.ReturnType, frame.Routine.At, frame.Routine,
                nativeAssignment: true);
        else if (local is not null)
            frame.Values[destinationName] = ConvertTo(
                value, local.Type, frame.Routine.At, frame.Routine, nativeAssignment: true);
        else if (parameter is not null)
        {
            value = ConvertTo(value, parameter.Type, frame.Routine.At, frame.Routine, nativeAssignment: true);
            // A var/out parameter is written through to the caller. The cached copy is updated as
            // well, so code reading ParameterValues sees the new value.
            if (frame.References.TryGetValue(destinationName, out var reference))
                reference.Write(value);
            frame.ParameterValues[destinationName] = value;
        }
        else
        {
            // A global receives the value converted to its resolved type; an ambiguous name fails
            // instead of picking one of the matches.
            var global = program.Graph.Global(frame.Routine.Unit, destinationName,
                out var ambiguous, capabilities?.UseNativeGlobalLookup ?? false);
            if (ambiguous) throw Error(frame.Routine.At, frame.Routine, "symbol_collision", "Nazwa zmiennej jest niejednoznaczna.");
            if (global is not null)
                context.Globals[global.Key] = ConvertTo(
                    value, Records.Resolve(global.Variable.Type, null, global.Unit),
                    frame.Routine.At, frame.Routine, nativeAssignment: true);
            else throw Error(frame.Routine.At, frame.Routine, "unknown_variable",
                "Niezadeklarowana zmienna Pascal.");
        }
    }

    /// <summary>
    /// Decides which failures a script handler may catch: the listed .NET conversion and argument
    /// exceptions, and runtime exceptions whose diagnostics are all execution_type or source_raise,
    /// plus source_table_field when typed handlers are enabled. Limit, timeout, stack and
    /// unsupported-feature errors are not caught.
    /// </summary>
    private bool CanHandle(Exception error) =>
        error is InvalidCastException or FormatException or OverflowException
            or DivideByZeroException or ArgumentException ||
        error is PascalRuntimeException ex &&
            ex.Diagnostics.All(d => d.Code is "execution_type" or "source_raise" ||
                (capabilities?.UseTypedExceptionHandlers == true &&
                    d.Code == "source_table_field"));

    private async ValueTask<Flow> RunExceptionHandlerAsync(
        ExceptHandler handler, Exception error, Frame frame)
    {
        // The error stays on the handler stack while the handler body runs and is popped however
        // the body ends.
        exceptions.Push(error);
        try
        {
            var name = handler.Identifier;
            if (name is null) return await RunAsync(handler.Body, frame);
            // A named handler binds the exception under its identifier. Any outer binding with the
            // same name is saved and restored afterwards, so nested handlers that reuse a name do
            // not disturb each other.
            var hadPrevious = frame.Exceptions.TryGetValue(name, out var previous);
            var binding = new PascalExceptionObject(error);
            frame.Exceptions[name] = binding;
            try { return await RunAsync(handler.Body, frame); }
            finally
            {
                // Release runs before the binding is removed, even when the handler body throws.
                binding.Release();
                if (hadPrevious) frame.Exceptions[name] = previous!;
                else frame.Exceptions.Remove(name);
            }
        }
        finally { exceptions.Pop(); }
    }

    /// <summary>
    /// Only an integral decimal is accepted. The cast to int throws OverflowException beyond the
    /// 32-bit range, and any other type throws InvalidCastException; both are reported as
    /// execution_type by the callers.
    /// </summary>
    private static long LoopBound(object? value)
    {
        if (value is decimal decimalValue && decimalValue == decimal.Truncate(decimalValue))
            return (int)decimalValue;
        throw new InvalidCastException();
    }

    /// <summary>
    /// Builds the unsupported_host_call error for an unresolved function. The message depends on
    /// the source search status. For the two search failures it names up to six checked sources and
    /// adds an ellipsis when there are more: eight sources list six followed by ", …". HostFunction
    /// is set only when the host knows the name.
    /// </summary>
    private PascalRuntimeException MissingFunction(string name, int arguments, Token at, Routine routine)
    {
        var search = sourceOwner?.DescribeSourceSearch(routine.Unit, name);
        var host = capabilities?.Function(name);
        var message = search?.Status switch
        {
            "missing-in-uses" => "Nie znaleziono funkcji " + name +
                " w załadowanym grafie uses ani w aktywnym kontrakcie hosta EXE.",
            "incomplete-uses" => "Nie można rozstrzygnąć funkcji " + name +
                ": graf uses zawiera błędy źródeł lub importów. Brak adaptera nie został potwierdzony.",
            _ => "Funkcja " + name + " nie ma adaptera w bieżącej operacji."
        };
        if (search?.Status is "missing-in-uses" or "incomplete-uses")
            message += " Sprawdzono " + search.SourceCount.ToString() + " źródeł: " +
                string.Join(", ", search.CheckedSources.Take(6)) +
                (search.CheckedSources.Count > 6 ? ", …" : "") + ".";
        return new PascalRuntimeException([new PascalDiagnostic("unsupported_host_call", message,
            at.Line, at.Column, routine.Name, routine.Unit.UnitName, at.SourcePath)
        {
            Subject = name,
            ActualArguments = arguments,
            SourceSearch = search,
            HostFunction = host is null ? null : name
        }], null);
    }

    /// <summary>
    /// For a dotted identifier a.b.c, takes the type of a from parameters, locals, globals or host
    /// globals. It then walks each intermediate readable member's return type and returns the type
    /// owning the final member, or null if any step fails. Without capabilities, or without a dot,
    /// it returns null.
    /// </summary>
    private string? HostMemberType(string identifier, Frame frame)
    {
        var parts = identifier.Split('.');
        if (parts.Length < 2 || capabilities is null) return null;
        var variable = frame.Routine.Parameters.Concat(frame.Routine.Locals).FirstOrDefault(
                value => value.Identifier.Equals(parts[0], StringComparison.OrdinalIgnoreCase))
            ?? program.Graph.Global(frame.Routine.Unit, parts[0], out _,
                capabilities.UseNativeGlobalLookup)?.Variable;
        var type = variable is null
            ? capabilities.GlobalType(parts[0])
            : Records.Resolve(variable, frame.Routine);
        for (var index = 1; index < parts.Length - 1 && type != null; index++)
            type = Member(type, parts[index]) is { Readable: true } member ? member.ReturnType : null;
        return type != null && Member(type, parts[^1]) is not null ? type : null;
    }

    /// <summary>
    /// The member target, the array and the index values are evaluated once, when the reference is
    /// created; only the final slot is read or written lazily. A name reference re-resolves on
    /// every read, blocking on ResolveAsync because Reference.Read is synchronous.
    /// </summary>
    private async ValueTask<Reference> GetReferenceAsync(Expression expression, Frame frame)
    {
        if (expression is Name name)
            return new Reference(() => ResolveAsync(name, frame).GetAwaiter().GetResult(),
                value => Assign(name.Identifier, value, frame));
        if (expression is MemberAccess member)
        {
            var target = HostObject(await EvaluateAsync(member.Target, frame), member.At, frame);
            return new Reference(() => ReadMember(target, member.Member, member.At, frame),
                value => WriteMember(target, member.Member, value, member.At, frame));
        }
        if (expression is IndexAccess index)
        {
            var indexed = await EvaluateAsync(index.Target, frame);
            var arguments = await EvaluateArgumentsAsync(index.Indexes, frame);
            // Writes to a Pascal array are converted to the element type, while host index writes
            // pass the value unchanged.
            if (indexed is PascalArray array)
                return new Reference(() => array.Read(arguments),
                    value => array.Write(arguments,
                        ConvertTo(value, array.Type.ElementType, index.At, frame.Routine)));
            var indexTarget = HostObject(indexed, index.At, frame);
            return new Reference(() => ReadIndex(indexTarget, arguments, index.At, frame),
                value => HostEffect(() => indexTarget.SetIndex(arguments, value), index.At, frame.Routine));
        }
        throw Error(expression.At, frame.Routine, "reference_argument",
            "Parametr var/out wymaga referencji do zmiennej Pascal.");
    }

    /// <summary>
    /// Decides whether an expression can be written or passed as var. Exception bindings are never
    /// writable, and Result is writable unless the routine returns void. A declared variable is
    /// writable unless it is read-only. For members, the member must be writable and, when its
    /// owner is a record, the owner must be writable too, checked recursively.
    /// </summary>
    private bool IsWritableReference(Expression expression, Frame frame)
    {
        switch (expression)
        {
            case Name name:
            {
                if (frame.Exceptions.ContainsKey(name.Identifier)) return false;
                var identifier = frame.ResultName(name.Identifier);
                if (identifier.Equals("Result", StringComparison.OrdinalIgnoreCase))
                    return !frame.Routine.ReturnType.Equals("void", StringComparison.OrdinalIgnoreCase);
                var variable = frame.Routine.Locals.FirstOrDefault(
                        item => item.Identifier.Equals(identifier, StringComparison.OrdinalIgnoreCase))
                    ?? frame.Routine.Parameters.FirstOrDefault(
                        item => item.Identifier.Equals(identifier, StringComparison.OrdinalIgnoreCase))
                    ?? program.Graph.Global(frame.Routine.Unit, name.Identifier, out _,
                        capabilities?.UseNativeGlobalLookup ?? false)?.Variable;
                if (variable != null) return !variable.ReadOnly;
                var dot = name.Identifier.LastIndexOf('.');
                if (dot <= 0) return false;
                var owner = new Name(name.At, name.Identifier[..dot]);
                var writable = Member(ReferenceType(owner, frame), name.Identifier[(dot + 1)..])?.Writable ?? false;
                return Records.Schema(ReferenceType(owner, frame)) != null
                    ? writable && IsWritableReference(owner, frame)
                    : writable;
            }
            case MemberAccess member:
                return (Member(ReferenceType(member.Target, frame), member.Member)?.Writable ?? false) &&
                    (Records.Schema(ReferenceType(member.Target, frame)) == null ||
                        IsWritableReference(member.Target, frame));
            // Strings and Pascal arrays inherit writability from the expression they index. Other
            // host types answer with their IndexWritable flag, and unknown types are not writable.
            case IndexAccess index:
            {
                var type = capabilities?.CanonicalType(ReferenceType(index.Target, frame))
                    ?? ReferenceType(index.Target, frame);
                if (!type.Equals("string", StringComparison.OrdinalIgnoreCase) &&
                    !PascalArray.TryShape(type, out _))
                    return capabilities?.Object(type)?.IndexWritable ?? false;
                return IsWritableReference(index.Target, frame);
            }
            default: return false;
        }
    }

    /// <summary>
    /// Infers a static type name without evaluating anything and returns an empty string when it
    /// cannot. For calls it tries the host function's return type, then a host member method's
    /// type, then the return type of the source routine.
    /// </summary>
    private string ReferenceType(Expression expression, Frame frame)
    {
        switch (expression)
        {
            case Name name: return ReferenceNameType(name, frame);
            case MemberAccess member:
                return Member(ReferenceType(member.Target, frame), member.Member)?.ReturnType ?? "";
            case MemberInvocation invocation:
                return capabilities?.MemberCallType(
                    Member(ReferenceType(invocation.Target, frame), invocation.Member)) ?? "";
            case IndexAccess index:
                return PascalArray.TryShape(ReferenceType(index.Target, frame), out var shape)
                    ? shape.ElementType : "";
            case Call call:
            {
                var type = capabilities?.Function(call.Identifier)?.ReturnType;
                if (type == null)
                {
                    var owner = HostMemberType(call.Identifier, frame);
                    type = owner != null
                        ? capabilities?.MemberCallType(Member(owner,
                            call.Identifier[(call.Identifier.LastIndexOf('.') + 1)..]))
                        : null;
                }
                return type ?? program.Graph.Routine(frame.Routine.Unit, call.Identifier, out _,
                    capabilities?.UseNativeRoutineLookup ?? false)?.ReturnType ?? "";
            }
            default: return "";
        }
    }

    /// <summary>
    /// After the Result check, locals are matched by their raw name, then parameters, then globals,
    /// then host globals. A dotted name recurses on the part before the last dot and takes the
    /// member's return type.
    /// </summary>
    private string ReferenceNameType(Name name, Frame frame)
    {
        if (frame.ResultName(name.Identifier).Equals("Result", StringComparison.OrdinalIgnoreCase))
            return Records.Resolve(frame.Routine.ReturnType, frame.Routine, null);
        var variable = frame.Routine.Locals.FirstOrDefault(
                item => item.Identifier.Equals(name.Identifier, StringComparison.OrdinalIgnoreCase))
            ?? frame.Routine.Parameters.FirstOrDefault(
                item => item.Identifier.Equals(name.Identifier, StringComparison.OrdinalIgnoreCase))
            ?? program.Graph.Global(frame.Routine.Unit, name.Identifier, out _,
                capabilities?.UseNativeGlobalLookup ?? false)?.Variable;
        if (variable != null) return Records.Resolve(variable, frame.Routine);
        var hostType = capabilities?.GlobalType(name.Identifier);
        if (hostType != null) return hostType;
        var dot = name.Identifier.LastIndexOf('.');
        if (dot <= 0) return "";
        return Member(ReferenceNameType(new Name(name.At, name.Identifier[..dot]), frame),
            name.Identifier[(dot + 1)..])?.ReturnType ?? "";
    }

    /// <summary>
    /// Disposes tracked resources in reverse order of acquisition, so the most recently obtained
    /// resource is released first.
    /// </summary>
    internal async ValueTask ReleaseRunResourcesAsync()
    {
        if (runResources == null) return;
        for (var index = runResources.Count - 1; index >= 0; index--)
            await runResources[index].DisposeAsync();
    }

    /// <summary>
    /// Returns the value unchanged, so it can wrap any host result inline.
    /// </summary>
    private object? TrackRunResource(object? value)
    {
        if (value is IPascalRunResource resource)
            (runResources ??= new List<IPascalRunResource>()).Add(resource);
        return value;
    }

    /// <summary>
    /// Calls a host function only if the profile supports it with this argument count and a host is
    /// attached. An AsyncInvoke delegate takes precedence, then the host's own async path, and
    /// otherwise a synchronous call. The active call site is published for the duration of the call
    /// and restored afterwards.
    /// </summary>
    private async ValueTask<object?> InvokeHostAsync(
        string name, IReadOnlyList<object?> arguments, Token at, Frame frame)
    {
        using var coverage = PascalHostCoverage.Begin(context.Host, name);
        using var timing = OperationTrace.MeasurePascalHostCall(name, null);
        if (capabilities?.SupportsFunction(name, arguments.Count) != true || context.Host == null)
            throw Error(at, frame.Routine, "unsupported_host_call",
                "Funkcja " + name + " nie ma adaptera w bieżącej operacji.");
        if (context.AsyncInvoke != null || context.Host is IPascalAsyncHost)
        {
            var previousSite = context.ActiveHostCallSite;
            context.ActiveHostCallSite = new(frame.Routine.Unit.UnitName,
                frame.Routine.Name, at.Line, at.Column) { SourcePath = at.SourcePath };
            try
            {
                object? value;
                if (context.AsyncInvoke != null)
                    value = await context.AsyncInvoke(name, arguments);
                else if (context.Host is IPascalAsyncHost asyncHost &&
                    asyncHost.TryInvokeAsync(name, arguments, out var pending))
                    value = await pending;
                else value = HostEffect<object?>(() => context.Host!.Invoke(name, arguments),
                    at, frame.Routine, name);
                var result = coverage.Success(TrackRunResource(value));
                timing?.Complete();
                return result;
            }
            catch (Exception cause) when (cause is IPascalSourceException source)
            {
                // Location and function name are filled only when missing, so the innermost call
                // site wins. The bare throw keeps the original stack.
                source.PascalLocation ??= new PascalDiagnostic(source.SourceErrorCode,
                    "Operacja hosta odmówiła wykonania.", at.Line, at.Column,
                    frame.Routine.Name, frame.Routine.Unit.UnitName, at.SourcePath);
                source.PascalFunction ??= name;
                throw;
            }
            catch (PascalRuntimeException ex)
            {
                // Host diagnostics without a position or owner take the script call site. Zero
                // lines and columns and null fields are replaced, and values the host already set
                // are kept.
                throw new PascalRuntimeException(ex.Diagnostics.Select(
                    diagnostic => diagnostic with
                    {
                        Line = diagnostic.Line == 0 ? at.Line : diagnostic.Line,
                        Column = diagnostic.Column == 0 ? at.Column : diagnostic.Column,
                        Routine = diagnostic.Routine ?? frame.Routine.Name,
                        UnitName = diagnostic.UnitName ?? frame.Routine.Unit.UnitName,
                        SourcePath = diagnostic.SourcePath ?? at.SourcePath,
                        HostFunction = diagnostic.HostFunction ?? name
                    }).ToArray(), ex.InnerException);
            }
            finally { context.ActiveHostCallSite = previousSite; }
        }
        // Without an async path, the call goes through HostEffect, which publishes the call site
        // and enriches errors the same way.
        var direct = coverage.Success(TrackRunResource(HostEffect<object?>(
            () => context.Host!.Invoke(name, arguments), at, frame.Routine, name)));
        timing?.Complete();
        return direct;
    }

    /// <summary>
    /// Arguments are evaluated strictly left to right and materialized before any call sees them.
    /// </summary>
    private async ValueTask<object?[]> EvaluateArgumentsAsync(IEnumerable<Expression> expressions, Frame frame)
    {
        var values = new List<object?>();
        foreach (var expression in expressions)
            values.Add(await EvaluateAsync(expression, frame));
        return values.ToArray();
    }

    /// <summary>
    /// Splits at the first dot: the head is looked up like a variable and the remainder, which may
    /// contain further dots, is the member. Returns false for undotted names or a head that
    /// resolves to null. A nil head throws, except when allowNilFree is set and the member is a
    /// zero-argument callable Free. A non-object head also throws.
    /// </summary>
    private bool TryHostTarget(string identifier, Token at, Frame frame,
        out IPascalHostObject? target, out string member, bool allowNilFree = false)
    {
        target = null;
        member = "";
        var dot = identifier.IndexOf('.');
        if (dot < 0) return false;
        var head = identifier[..dot];
        member = identifier[(dot + 1)..];
        object? value = null;
        if (frame.Exceptions.TryGetValue(head, out var exception)) value = exception;
        else if (frame.Values.TryGetValue(head, out var local)) value = local;
        else if (frame.References.TryGetValue(head, out var reference)) value = reference.Read();
        else if (frame.ParameterValues.TryGetValue(head, out var parameter)) value = parameter;
        else
        {
            var global = program.Graph.Global(frame.Routine.Unit, head, out _,
                capabilities?.UseNativeGlobalLookup ?? false);
            if (global != null)
            {
                // An uninitialized global gets its default stored here, matching ResolveAsync, so
                // later member reads see the same object.
                if (!context.Globals.TryGetValue(global.Key, out value))
                    context.Globals[global.Key] = value = DefaultFor(
                        global.Variable.Type, null, global.Unit,
                        global.Variable.At, global.Variable.Identifier);
            }
            else if (capabilities?.GlobalType(head) != null)
                value = HostEffect<object?>(() => context.Host!.GetGlobal(head), at, frame.Routine);
        }
        if (value is PascalNil)
        {
            if (allowNilFree && member.Equals("Free", StringComparison.OrdinalIgnoreCase) &&
                HostMemberType(identifier, frame) is { } type &&
                capabilities?.Member(type, member) is { Callable: true, MinimumArguments: 0, MaximumArguments: 0 })
                return true;
            throw Error(at, frame.Routine, "execution_type", "Obiekt Pascal nie został utworzony.");
        }
        if (value != null && value is not IPascalHostObject)
            throw Error(at, frame.Routine, "execution_type",
                "Wartość Pascal nie jest obiektem i nie udostępnia jego właściwości ani metod.");
        if (value is not IPascalHostObject host) return false;
        target = host;
        return true;
    }

    /// <summary>
    /// Requires a host object. Records are always accepted, while other objects need an adapter for
    /// their Pascal type in the current profile.
    /// </summary>
    private IPascalHostObject HostObject(object? value, Token at, Frame frame)
    {
        if (value is not IPascalHostObject host)
            throw Error(at, frame.Routine, "execution_type", "Wartość nie jest obiektem hosta Pascal.");
        if (host is not PascalRecord && capabilities?.Object(host.PascalType) is null)
            throw Error(at, frame.Routine, "unsupported_object",
                "Typ obiektu nie ma adaptera w bieżącej operacji Pascal.");
        return host;
    }

    private object? ReadMember(IPascalHostObject target, string member, Token at, Frame frame)
    {
        if (Member(target.PascalType, member) is not { Readable: true })
            throw Error(at, frame.Routine, "unsupported_object", "Właściwość nie ma adaptera odczytu.");
        return HostEffect<object?>(() => target.GetMember(member), at, frame.Routine);
    }

    /// <summary>
    /// Records are checked for the field first, to give a precise record_field_missing error.
    /// Record fields receive the value converted to their declared type, while host objects receive
    /// it unchanged.
    /// </summary>
    private void WriteMember(IPascalHostObject target, string member, object? value, Token at, Frame frame)
    {
        if (target is PascalRecord record && !record.Schema.Members.ContainsKey(member))
            throw Error(at, frame.Routine, "record_field_missing",
                "Rekord " + record.Schema.Name + " nie ma pola " + member + ".", subject: member);
        var signature = Member(target.PascalType, member);
        if (signature is null || !signature.Writable)
            throw Error(at, frame.Routine, "host_member_readonly", "Właściwość nie ma adaptera zapisu.");
        HostEffect(() => target.SetMember(member, target is PascalRecord
            ? ConvertTo(value, signature.ReturnType, at, frame.Routine, nativeAssignment: true)
            : value), at, frame.Routine);
    }

    /// <summary>
    /// Accepts a callable method or an indexed property. When the count is rejected, an indexed
    /// property reports bounds of exactly one argument and a method reports its own signature
    /// bounds.
    /// </summary>
    private PascalHostMemberSignature RequireMemberCall(
        string type, string member, int count, Token at, Frame frame)
    {
        var signature = capabilities?.Member(type, member);
        if (signature is null || !signature.Callable && capabilities?.IndexedCallType(signature) == null)
            throw Error(at, frame.Routine, "unsupported_host_call",
                $"Metoda {type}.{member} nie ma adaptera w bieżącej operacji.");
        if (capabilities?.AcceptsMemberCall(signature, count) != true)
        {
            var indexed = capabilities?.IndexedCallType(signature) != null;
            throw Error(at, frame.Routine, "argument_count",
                $"Metoda lub indeksowana właściwość {type}.{member} nie obsługuje {count} argumentów.",
                subject: type + "." + member,
                minimum: indexed ? 1 : signature.MinimumArguments,
                maximum: indexed ? 1 : signature.MaximumArguments,
                actual: count);
        }
        return signature;
    }

    private async ValueTask<object?> EvaluateMemberCallAsync(MemberInvocation call, Frame frame)
    {
        // The target and the member signature are checked before any argument is evaluated, so an
        // unsupported method fails without argument side effects.
        var target = HostObject(await EvaluateAsync(call.Target, frame), call.At, frame);
        RequireMemberCall(target.PascalType, call.Member, call.Arguments.Count, call.At, frame);
        return await CallMemberAsync(target, call.Member,
            await EvaluateArgumentsAsync(call.Arguments, frame), call.At, frame);
    }

    /// <summary>
    /// Re-checks the signature because it can also be reached without EvaluateMemberCallAsync.
    /// Async-capable objects may handle the call themselves, under a published call site; otherwise
    /// CallMember runs synchronously.
    /// </summary>
    private async ValueTask<object?> CallMemberAsync(
        IPascalHostObject target, string member, IReadOnlyList<object?> arguments,
        Token at, Frame frame)
    {
        using var timing = OperationTrace.MeasurePascalHostCall(member, target.PascalType);
        RequireMemberCall(target.PascalType, member, arguments.Count, at, frame);
        if (target is not IPascalAsyncHostObject asyncHost)
        {
            var value = CallMember(target, member, arguments, at, frame);
            timing?.Complete();
            return value;
        }
        var previousSite = context.ActiveHostCallSite;
        context.ActiveHostCallSite = new(frame.Routine.Unit.UnitName,
            frame.Routine.Name, at.Line, at.Column) { SourcePath = at.SourcePath };
        try
        {
            var result = asyncHost.TryInvokeMemberAsync(member, arguments, out var pending)
                ? await pending : CallMember(target, member, arguments, at, frame);
            timing?.Complete();
            return result;
        }
        catch (Exception cause) when (cause is IPascalSourceException source)
        {
            source.PascalLocation ??= new PascalDiagnostic(source.SourceErrorCode,
                "Operacja hosta odmówiła wykonania.", at.Line, at.Column,
                frame.Routine.Name, frame.Routine.Unit.UnitName, at.SourcePath);
            source.PascalFunction ??= target.PascalType + "." + member;
            throw;
        }
        catch (PascalRuntimeException ex)
        {
            throw new PascalRuntimeException(ex.Diagnostics.Select(
                diagnostic => diagnostic with
                {
                    Line = diagnostic.Line == 0 ? at.Line : diagnostic.Line,
                    Column = diagnostic.Column == 0 ? at.Column : diagnostic.Column,
                    Routine = diagnostic.Routine ?? frame.Routine.Name,
                    UnitName = diagnostic.UnitName ?? frame.Routine.Unit.UnitName,
                    SourcePath = diagnostic.SourcePath ?? at.SourcePath,
                    HostFunction = diagnostic.HostFunction ?? target.PascalType + "." + member
                }).ToArray(), ex.InnerException);
        }
        finally { context.ActiveHostCallSite = previousSite; }
    }

    private object? CallMember(
        IPascalHostObject target, string member, IReadOnlyList<object?> arguments,
        Token at, Frame frame)
    {
        var membership = RequireMemberCall(target.PascalType, member, arguments.Count, at, frame);
        // An indexed property is read as an object and then indexed with the call's arguments, so
        // obj.Items(2) reads Items and returns its element at index 2.
        if (capabilities?.IndexedCallType(membership) != null)
            return ReadIndex(HostObject(ReadMember(target, member, at, frame), at, frame), arguments, at, frame);
        if (membership?.Callable != true)
            throw Error(at, frame.Routine, "unsupported_host_call",
                $"Metoda {target.PascalType}.{member} nie ma adaptera w bieżącej operacji.");
        if (arguments.Count < membership.MinimumArguments ||
            arguments.Count > membership.MaximumArguments)
            throw Error(at, frame.Routine, "argument_count",
                $"Metoda {target.PascalType}.{member} nie obsługuje {arguments.Count} argumentów.",
                subject: target.PascalType + "." + member,
                minimum: membership.MinimumArguments, maximum: membership.MaximumArguments,
                actual: arguments.Count);
        // Gestures with web-host behavior are rejected before side effects.
        if (target is PascalStringList && member.Equals("SaveToFile", StringComparison.OrdinalIgnoreCase))
        {
            if (capabilities?.SupportsFunction("SaveTextToFile", 3) != true || context.Host == null)
                throw Error(at, frame.Routine, "unsupported_host_call", "Metoda TStringList.SaveToFile nie ma adaptera w bieżącej operacji.");
            var encoding = arguments.Count > 1 ? arguments[1] : "utf";
            var withoutBom = target is PascalStringList { ExportWriteBom: false } &&
                PascalEvaluator.Text(encoding).Trim().ToLowerInvariant() is
                    "utf" or "utf-8" or "utf8" or "utf-8-bom";
            if (withoutBom) encoding = "utf-8-no-bom";
            return HostEffect<object?>(() => context.Host!.Invoke("SaveTextToFile",
                new object?[] { target.GetMember("Text"), arguments[0], encoding }), at, frame.Routine, "TStringList.SaveToFile");
        }
        // LoadFromFile passes its arguments to the host's LoadString, stores the result in the
        // list's Text property and returns nil.
        if (target is PascalStringList && member.Equals("LoadFromFile", StringComparison.OrdinalIgnoreCase))
        {
            if (capabilities?.SupportsFunction("LoadString", 1) != true || context.Host == null)
                throw Error(at, frame.Routine, "unsupported_host_call",
                    "Wczytanie tekstu wymaga wybrania pliku w bieżącym formularzu.");
            return HostEffect(() => { target.SetMember("Text", context.Host!.Invoke(
                "LoadString", arguments)); return PascalNil.Instance; },
                at, frame.Routine, "TStringList.LoadFromFile");
        }
        return HostEffect<object?>(
            () => target.InvokeMember(member, arguments), at, frame.Routine,
            target.PascalType + "." + member);
    }

    /// <summary>
    /// The object's type must declare an index return type. Comparison reads use ReadForComparison
    /// when the object implements it, and a plain GetIndex otherwise.
    /// </summary>
    private object? ReadIndex(
        IPascalHostObject target, IReadOnlyList<object?> indexes, Token at, Frame frame,
        bool comparison = false)
    {
        if (capabilities?.Object(target.PascalType)?.IndexReturnType == null)
            throw Error(at, frame.Routine, "unsupported_object",
                "Obiekt nie ma adaptera indeksowania.");
        return HostEffect(() => comparison && target is IPascalComparisonIndex comparisonIndex
            ? comparisonIndex.ReadForComparison(indexes) : target.GetIndex(indexes),
            at, frame.Routine);
    }

    /// <summary>
    /// The target is evaluated before its indexes. Pascal arrays read directly, strings are indexed
    /// by character only when a host profile is present, and everything else needs a host index
    /// adapter.
    /// </summary>
    private async ValueTask<object?> EvaluateIndexAsync(
        IndexAccess index, Frame frame, bool comparison)
    {
        var target = await EvaluateAsync(index.Target, frame);
        var indexes = await EvaluateArgumentsAsync(index.Indexes, frame);
        if (target is PascalArray array) return array.Read(indexes);
        if (target is string text && capabilities != null)
            return text[StringPosition(text, indexes)].ToString();
        return ReadIndex(HostObject(target, index.At, frame), indexes, index.At, frame, comparison);
    }

    /// <summary>
    /// Pascal strings are 1-based: "abc"[1] maps to position 0, giving "a". Index 0 or 4 throws
    /// ArgumentOutOfRangeException, a non-integral index throws InvalidCastException and more than
    /// one index throws ArgumentException; all of these become execution_type.
    /// </summary>
    private static int StringPosition(string text, IReadOnlyList<object?> indexes)
    {
        if (indexes.Count != 1) throw new ArgumentException();
        var number = Number(indexes[0]);
        if (number != decimal.Truncate(number)) throw new InvalidCastException();
        var result = (int)number - 1;
        if (result is < 0 || result >= text.Length)
            throw new ArgumentOutOfRangeException();
        return result;
    }

    /// <summary>
    /// Dispatches on the kind of assignment target: a name, a member or an indexed slot.
    /// </summary>
    private async ValueTask AssignTargetAsync(Expression expression, object? value, Frame frame)
    {
        switch (expression)
        {
            case Name name: Assign(name.Identifier, value, frame, name.At); break;
            case MemberAccess member:
                var target = HostObject(await EvaluateAsync(member.Target, frame), member.At, frame);
                if (target is PascalRecord && !IsWritableReference(member.Target, frame))
                    throw Error(member.At, frame.Routine, "reference_argument",
                        "Nie można zmienić pola rekordu przekazanego jako const.");
                WriteMember(target, member.Member, value, member.At, frame); break;
            case IndexAccess index:
            {
                var indexed = await EvaluateAsync(index.Target, frame);
                if (indexed is PascalArray writableArray)
                {
                    var arrayIndexes = await EvaluateArgumentsAsync(index.Indexes, frame);
                    writableArray.Write(arrayIndexes, ConvertTo(value, writableArray.Type.ElementType, index.At, frame.Routine));
                    break;
                }
                // Strings are immutable, so the whole string is rebuilt and written back through a
                // reference to the target. Example: s := 'abc'; s[2] := 'x' stores 'axc'. The
                // value must be exactly one character.
                if (indexed is string text && capabilities != null)
                {
                    var position = StringPosition(text, await EvaluateArgumentsAsync(index.Indexes, frame));
                    var character = Text(value);
                    if (character.Length != 1) throw new InvalidCastException();
                    var reference = await GetReferenceAsync(index.Target, frame);
                    reference.Write(text[..position] + character + text[(position + 1)..]);
                    break;
                }
                var object_ = HostObject(indexed, index.At, frame);
                // Writability is checked before the index expressions are evaluated, so a
                // read-only object fails without their side effects.
                if (capabilities?.Object(object_.PascalType)?.IndexWritable != true)
                    throw Error(index.At, frame.Routine, "host_member_readonly", "Obiekt nie ma adaptera zapisu indeksu.");
                var indexes = await EvaluateArgumentsAsync(index.Indexes, frame);
                HostEffect(() => object_.SetIndex(indexes, value), index.At, frame.Routine);
                break;
            }
            default: throw Error(expression.At, frame.Routine, "unknown_variable", "Niepoprawny cel przypisania Pascal.");
        }
    }

    /// <summary>
    /// Publishes the current script position as the active call site while the action runs and
    /// restores the previous site afterwards, so nested host effects each see their own position.
    /// Failures are enriched like the async host paths.
    /// </summary>
    private T HostEffect<T>(
        Func<T> action, Token at, Routine routine, string? hostFunction = null)
    {
        var previousSite = context.ActiveHostCallSite;
        context.ActiveHostCallSite = new(routine.Unit.UnitName, routine.Name,
            at.Line, at.Column) { SourcePath = at.SourcePath };
        try { return action(); }
        catch (Exception cause) when (cause is IPascalSourceException)
        {
            var exception = (IPascalSourceException)cause;
            exception.PascalLocation ??= new PascalDiagnostic(
                exception.SourceErrorCode, "Operacja hosta odmówiła wykonania.",
                at.Line, at.Column, routine.Name, routine.Unit.UnitName, at.SourcePath);
            exception.PascalFunction ??= hostFunction;
            throw;
        }
        catch (PascalRuntimeException ex)
        {
            throw new PascalRuntimeException(ex.Diagnostics.Select(diagnostic => diagnostic with
            {
                Line = diagnostic.Line == 0 ? at.Line : diagnostic.Line,
                Column = diagnostic.Column == 0 ? at.Column : diagnostic.Column,
                Routine = diagnostic.Routine ?? routine.Name,
                UnitName = diagnostic.UnitName ?? routine.Unit.UnitName,
                SourcePath = diagnostic.SourcePath ?? at.SourcePath,
                HostFunction = diagnostic.HostFunction ?? hostFunction
            }).ToArray(), ex.InnerException);
        }
        finally { context.ActiveHostCallSite = previousSite; }
    }

    /// <summary>
    /// Adapts an action to the value-returning overload, discarding a placeholder result; no host
    /// function name is attached.
    /// </summary>
    private void HostEffect(Action action, Token at, Routine routine) =>
        HostEffect<string?>(() => { action(); return ""; }, at, routine);

    /// <summary>
    /// Checks, in order, cancellation, the UTC deadline and the instruction budget. The message
    /// formats the limit with spaces as group separators: 100000 becomes "100 000".
    /// </summary>
    private void Step(Token at, Routine routine)
    {
        context.Cancellation.ThrowIfCancellationRequested();
        if (context.ExecutionDeadline is { } deadline && DateTimeOffset.UtcNow >= deadline)
            throw Error(at, routine, "execution_timeout", "Przekroczono czas próby funkcji Pascal.");
        if (++instructions > instructionLimit)
            throw Error(at, routine, "instruction_limit",
                "Przekroczono limit " + instructionLimit.ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' ') + " instrukcji skryptu.");
    }

    /// <summary>
    /// Accepts integral boxed values, excluding ulong, and requires a whole number within 32 bits.
    /// The result stays a decimal. 3.5 and 2147483648 are both rejected with
    /// unsupported_native_cast.
    /// </summary>
    private static decimal IntegerCast(
        object? value, Token at, Routine routine, string name)
    {
        if (value is not (decimal or int or long or short or byte or uint or ushort or sbyte))
            throw Error(at, routine, "unsupported_native_cast",
                name + " obsługuje liczbową wartość całkowitą; reinterpretacja innych typów Variant wymaga osobnego adaptera.",
                subject: name);
        var number = Number(value);
        if (number != decimal.Truncate(number) || number < int.MinValue || number > int.MaxValue)
            throw Error(at, routine, "unsupported_native_cast",
                "Wartość nie jest już reprezentowalnym " + name + " (32 bity).", subject: name);
        return number;
    }

    /// <summary>
    /// Wraps a single diagnostic in a runtime exception. When no subject is given and the token is
    /// an identifier, the token's text becomes the subject.
    /// </summary>
    private static PascalRuntimeException Error(
        Token at, Routine routine, string code, string message,
        Exception? cause = null, string? subject = null,
        int? minimum = null, int? maximum = null, int? actual = null) =>
        new([new PascalDiagnostic(code, message, at.Line, at.Column,
            routine.Name, routine.Unit.UnitName, at.SourcePath)
        {
            Subject = subject ?? (at.Kind == TokenKind.Identifier ? at.Text : null),
            MinimumArguments = minimum,
            MaximumArguments = maximum,
            ActualArguments = actual
        }], cause);

    private static string HostName(string name) => name.ToLowerInvariant();

    /// <summary>
    /// Bools become lowercase "true"/"false", dates use PascalDates, and other formattable values
    /// use the invariant culture, so 1.5m gives "1.5". The DateTime arm must precede IFormattable.
    /// Null and unformattable values throw InvalidCastException.
    /// </summary>
    internal static string Text(object? value) => value switch
    {
        string text => text,
        bool boolean => boolean ? "true" : "false",
        DateTime dateTime => PascalDates.Text(dateTime),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => throw new InvalidCastException()
    };
    /// <summary>
    /// Converts to decimal. Sets give their bits, dates their OLE automation number, and strings
    /// parse with the invariant culture, so "1e3" gives 1000 while "1,5" throws FormatException. A
    /// double such as 1e30 is beyond decimal's range and throws OverflowException. Bools are not
    /// numbers.
    /// </summary>
    internal static decimal Number(object? value) => value switch
    {
        decimal number => number,
        PascalSet set => set.Bits,
        sbyte number => number,
        byte number => number,
        short number => number,
        ushort number => number,
        int number => number,
        uint number => number,
        long number => number,
        ulong number => number,
        float number => (decimal)number,
        double number => (decimal)number,
        DateTime date => (decimal)date.ToOADate(),
        string text => decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),
        _ => throw new InvalidCastException()
    };
    /// <summary>
    /// Only a real bool is accepted; numbers and text are not treated as truth values.
    /// </summary>
    private static bool Boolean(object? value) => value is bool result ? result : throw new InvalidCastException();

    /// <summary>
    /// Nil equals only nil. Host objects compare by identity, and distinct objects always order as
    /// 1, so only "=" and "&lt;&gt;" are meaningful for them. Strings compare ordinally and
    /// case-sensitively ("a" sorts after "B"). Mixed pairs compare numerically, parsing any string.
    /// </summary>
    private static int Compare(object? left, object? right) => left switch
    {
        PascalNil => right is PascalNil ? 0 : 1,
        IPascalHostObject => ReferenceEquals(left, right) ? 0 : 1,
        string a when right is string b => string.CompareOrdinal(a, b),
        bool a when right is bool b => a.CompareTo(b),
        _ => Number(left).CompareTo(Number(right))
    };

    /// <summary>
    /// Resolves the type name and rethrows any failure Records reports for it. Array declarations
    /// are validated with specific messages naming the variable, or "Result" when none is given,
    /// before Default builds the value.
    /// </summary>
    private object? DefaultFor(
        string type, Routine? routine = null, ParsedProgram? unit = null,
        Token? declaration = null, string? subject = null)
    {
        var resolved = Records.Resolve(type, routine, unit);
        if (Records.Failure(type, routine, unit) is { } typeIssue)
            throw new PascalRuntimeException([typeIssue], null);
        if (resolved.Equals("array", StringComparison.OrdinalIgnoreCase) ||
            resolved.StartsWith("array ", StringComparison.OrdinalIgnoreCase) ||
            resolved.StartsWith("array[", StringComparison.OrdinalIgnoreCase))
        {
            // A declaration that cannot be shaped gets the bounds message; a shaped array whose
            // element type has no supported definition gets the element-type message.
            var shaped = PascalArray.TryShape(resolved, out var arrayShape);
            if (!shaped || !Records.Supported(resolved))
            {
                var at = declaration ?? routine?.At;
                var message = !shaped
                    ? "Nie można utworzyć zmiennej „" + (subject ?? "Result") +
                        "”: nieobsługiwana deklaracja tablicy „" + type +
                        "”. Sprawdź granice i limit 65536 elementów."
                    : "Nie można utworzyć zmiennej „" + (subject ?? "Result") +
                        "”: typ elementu tablicy „" + arrayShape.ElementType +
                        "” nie ma obsługiwanej definicji wartości w bieżącym grafie uses i profilu EXE. " +
                        "Sprawdź deklarację typu lub wymagany adapter. Typ zmiennej: " + type + ".";
                throw new PascalRuntimeException([new PascalDiagnostic("unsupported_type",
                    message,
                    at?.Line ?? 0, at?.Column ?? 0,
                    routine?.Name ?? "global", unit?.UnitName ?? routine?.Unit.UnitName,
                    at?.SourcePath)
                {
                    Subject = subject ?? "Result",
                    ValueType = type
                }], null);
            }
        }
        return Default(resolved);
    }

    /// <summary>
    /// Creates a default value and counts one cell for it. Cancellation is checked when the count
    /// is a multiple of 1024. Records build each field through this method, so every field counts
    /// as a cell. The limit error is an ArgumentException, which callers report as execution_type.
    /// </summary>
    private object? Default(string type)
    {
        type = capabilities?.CanonicalType(type) ?? type;
        if ((allocatedCells & 1023) == 0)
            context.Cancellation.ThrowIfCancellationRequested();
        if (++allocatedCells > 262_144)
            throw new ArgumentException("Przekroczono limit 262144 komórek wartości Pascal.");
        if (Records.Schema(type) is { } schema)
            return new PascalRecord(schema, Default);
        if (PascalArray.TryShape(type, out var shape))
        {
            if (!Records.Supported(type))
                throw new ArgumentException("Nieobsługiwany typ elementu tablicy: " + shape.ElementType);
            // The array's full size is checked before allocation. Example: with 260,000 cells
            // used, 1,000 elements of weight 3 would reach 263,000 and are rejected.
            if (allocatedCells + shape.Length * Records.Weight(shape.ElementType) > 262_144)
                throw new ArgumentException("Tablica przekracza limit 262144 komórek wartości Pascal.");
            return new PascalArray(shape, Default);
        }
        // A declared Delphi class begins as an unassigned reference.
        if (capabilities?.Object(type) is not null)
            return PascalNil.Instance;
        if (capabilities?.DeferUnsupportedHostCalls == true &&
            type.ToLowerInvariant() is not ("string" or "integer" or "longint" or
                "int64" or "double" or "currency" or "char" or "boolean" or
                "variant" or "tdatetime" or "tdate" or "ttime" or "void" or
                "real" or "smallint"))
            return PascalNil.Instance;
        // Numeric types such as integer, double, real and currency all default to 0m, and Variant
        // defaults to nil.
        return type.ToLowerInvariant() switch
        {
            "string" or "char" or "void" => "",
            "boolean" => false,
            // Delphi Variant defaults to Null.
            "variant" => PascalNil.Instance,
            "tdatetime" or "tdate" or "ttime" => DateTime.FromOADate(0),
            _ => 0m
        };
    }

    private object? ConvertTo(
        object? value, string type, Token at, Routine? routine,
        bool nativeAssignment = false)
    {
        // Records must match the target type exactly and are copied by value. Arrays must match in
        // element type, dynamic flag and static bounds, and are copied unless the target is
        // dynamic and native variant parameters are on.
        type = Records.Resolve(type, routine, null);
        if (Records.Schema(type) is not null)
        {
            if (value is not PascalRecord record ||
                !record.PascalType.Equals(type, StringComparison.OrdinalIgnoreCase))
                throw new InvalidCastException("Niepasujący typ rekordu Pascal.");
            return PascalValueState.CopyValue(record);
        }
        if (PascalArray.TryShape(type, out var shape))
        {
            if (value is not PascalArray array || array.Type.ElementType != shape.ElementType ||
                array.Type.Dynamic != shape.Dynamic ||
                !shape.Dynamic && !((ReadOnlySpan<(int, int)>)array.Type.Bounds).SequenceEqual(
                    (ReadOnlySpan<(int, int)>)shape.Bounds))
                throw new InvalidCastException();
            return !shape.Dynamic || capabilities?.UseNativeVariantParameters != true
                ? array.Copy() : array;
        }
        if (capabilities?.Object(type) is not null)
        {
            // An object target accepts nil or the same canonical type. In native assignment mode,
            // with native object assignments enabled, it also accepts any object that has an
            // adapter, and any scalar unless the target is TObject.
            if (value is PascalNil || value is IPascalHostObject host &&
                (capabilities.CanonicalType(host.PascalType).Equals(type, StringComparison.OrdinalIgnoreCase) ||
                    nativeAssignment && capabilities.UseNativeObjectAssignments &&
                    capabilities.Object(host.PascalType) is not null))
                return value;
            if (nativeAssignment && capabilities.UseNativeObjectAssignments &&
                !type.Equals("TObject", StringComparison.OrdinalIgnoreCase) &&
                value is string or bool or sbyte or byte or short or ushort or int or uint or
                    long or ulong or float or double or decimal or DateTime)
                return value;
            throw new InvalidCastException();
        }
        // With native nil conversions, nil becomes the zero value of common primitive types; other
        // types fall through to the general switch below.
        if (value is PascalNil && capabilities?.UseNativeNilConversions == true)
        {
            switch (type.ToLowerInvariant())
            {
                case "string": return "";
                case "boolean": return false;
                case "smallint": case "integer": case "longint": case "currency": return 0m;
                case "double": case "real": return 0d;
                case "tdatetime": case "tdate": case "ttime": return DateTime.FromOADate(0);
            }
        }
        // Integer and longint truncate toward zero (2.7 → 2, -2.7 → -2), and values outside the
        // type's range throw OverflowException. Smallint rounds half to even (2.5 → 2, 3.5 → 4)
        // unless the OLE variant path applies. Int64 truncates, currency stays decimal, and char
        // requires exactly one character.
        return type.ToLowerInvariant() switch
        {
            "string" or "void" => Text(value),
            "char" => Text(value).Length == 1 ? Text(value) : throw new InvalidCastException(),
            "boolean" => capabilities?.UseOleVariantOperators == true && OperatingSystem.IsWindows()
                ? PascalOleVariants.Boolean(value) : Boolean(value),
            "integer" or "longint" => (decimal)(int)Number(value),
            "smallint" => capabilities?.UseOleVariantOperators == true && OperatingSystem.IsWindows()
                ? PascalOleVariants.SmallInt(value)
                : (decimal)(short)decimal.Round(Number(value), 0, MidpointRounding.ToEven),
            "int64" => (decimal)(long)Number(value),
            "double" or "real" => (double)Number(value),
            "currency" => Number(value),
            "variant" => value,
            "tdate" or "ttime" or "tdatetime" => PascalDates.Convert(value),
            _ => throw Error(at, routine!, "unsupported_type",
                "Typ " + type + " nie ma adaptera w bieżącej operacji Pascal.")
        };
    }

    /// <summary>
    /// Records are copied unless passed by reference. Arrays are copied unless passed by reference
    /// or when native variant parameters are on. Outside native variant mode, other values are
    /// converted to the declared type; in that mode they pass unchanged after a type-support check.
    /// </summary>
    private object? ParameterValue(object? value, Variable parameter, Routine routine)
    {
        var type = Records.Resolve(parameter.Type, routine, null);
        if (Records.Schema(type) is not null)
        {
            if (value is not PascalRecord record ||
                !record.PascalType.Equals(type, StringComparison.OrdinalIgnoreCase))
                throw new InvalidCastException("Niepasujący parametr typu record.");
            return parameter.ByReference ? record : PascalValueState.CopyValue(record);
        }
        if (PascalArray.TryShape(type, out var shape))
        {
            if (value is not PascalArray array ||
                !array.Type.ElementType.Equals(shape.ElementType, StringComparison.OrdinalIgnoreCase) ||
                array.Type.Dynamic != shape.Dynamic ||
                !shape.Dynamic && !((ReadOnlySpan<(int, int)>)array.Type.Bounds).SequenceEqual(
                    (ReadOnlySpan<(int, int)>)shape.Bounds))
                throw new InvalidCastException("Niepasujący parametr typu array.");
            return !parameter.ByReference && capabilities?.UseNativeVariantParameters != true
                ? array.Copy() : array;
        }
        if (capabilities?.UseNativeVariantParameters != true)
            return ConvertTo(value, parameter.Type, routine.At, routine);
        // Rejects types that are neither primitive, host-adapted nor array-shaped, and always
        // rejects void.
        if (!PascalSupportAnalyzer.IsPrimitiveType(type) && capabilities.Object(type) is null &&
                !PascalArray.TryShape(type, out _) ||
            type.Equals("void", StringComparison.OrdinalIgnoreCase))
            throw Error(parameter.At, routine, "unsupported_type",
                "Typ " + parameter.Type + " nie ma adaptera w bieżącej operacji Pascal.");
        return value;
    }

    /// <summary>
    /// The first argument must be a string literal naming a source target prepared by sourceOwner.
    /// The remaining arguments, at most four and converted to text, are passed to the bound hook
    /// routine, and its result returns as text, with nil as the empty string.
    /// </summary>
    private async ValueTask<object?> CallSourceAsync(Call call, Frame frame)
    {
        if (call.Arguments.Count == 0 || call.Arguments[0] is not Literal
                { Value: string source } || sourceOwner is null)
            throw Error(call.At, frame.Routine, "source_call_dynamic",
                "CallFunction wymaga przygotowanej stałej [plik.pas]%funkcja.");
        var bound = sourceOwner.SourceCall(source);
        var target = bound.Target;
        var reference = bound.Reference;
        // The counter is undone here because the finally block that normally decrements it has not
        // been entered yet.
        if (++externalSourceDepth > 16)
        {
            --externalSourceDepth;
            throw Error(call.At, frame.Routine, "source_call_depth",
                "Przekroczono limit zagnieżdżeń CallFunction.");
        }
        try
        {
            var values = await EvaluateArgumentsAsync(call.Arguments.Skip(1), frame);
            // Inline arguments from the binding replace call values at their positions, and marker
            // entries fill gaps before being removed. Example: values 'A','B','C' with one inline
            // 'X' become 'X','B','C'. Call values after the fourth are dropped.
            var inlineValues = values.Take(4).Select(Text).ToList();
            for (var index = 0; index < reference.InlineArguments.Length; index++)
            {
                while (inlineValues.Count <= index) inlineValues.Add("#$#");
                inlineValues[index] = reference.InlineArguments[index];
            }
            var arguments = inlineValues.Where(value => value is not "#$#").Cast<object?>().ToArray();
            var routine = target.SourceProgram.Graph.Routine(target.SourceProgram, reference.Hook, out var ambiguous,
                capabilities?.UseNativeRoutineLookup ?? false);
            // The hook routine must resolve unambiguously in the target program and take exactly
            // as many parameters as arguments remain; otherwise the error reports the expected and
            // actual counts.
            if (ambiguous || routine is null || routine.Parameters.Count != arguments.Length)
                throw Error(call.At, frame.Routine, "source_call_arguments",
                    "Sygnatura funkcji CallFunction nie odpowiada przekazanym argumentom.",
                    subject: reference.Hook, minimum: routine?.Parameters.Count,
                    maximum: routine?.Parameters.Count, actual: arguments.Length);
            // A var parameter gets a reference over a local copy, so the target routine's writes
            // never reach the caller.
            for (var index = 0; index < arguments.Length; index++)
                if (routine.Parameters[index].ByReference)
                {
                    var value = arguments[index];
                    arguments[index] = new Reference(() => value, updated => value = updated);
                }
            // The target runs with its own program, owner, globals, handler stack and
            // initialization flags, so its constants initialize afresh. The finally block restores
            // every saved item even when the call fails. The depth counter is not swapped, so
            // nested calls still count toward its limit.
            var previousProgram = program;
            var previousOwner = sourceOwner;
            var globals = context.Globals.ToArray();
            var savedExceptions = exceptions.ToArray();
            var initialized = globalsInitialized;
            var initializing = initializingGlobals;
            program = target.SourceProgram;
            sourceOwner = target;
            context.Globals.Clear();
            exceptions.Clear();
            globalsInitialized = false;
            initializingGlobals = false;
            try
            {
                var result = await InvokeAsync(routine, arguments);
                return result is PascalNil ? "" : Text(result);
            }
            finally
            {
                context.Globals.Clear();
                foreach (var item in globals) context.Globals[item.Key] = item.Value;
                exceptions.Clear();
                // ToArray lists the stack from the top down, so pushing the reversed array
                // rebuilds the original order.
                foreach (var item in savedExceptions.Reverse()) exceptions.Push(item);
                globalsInitialized = initialized;
                initializingGlobals = initializing;
                program = previousProgram;
                sourceOwner = previousOwner;
            }
        }
        finally { --externalSourceDepth; }
    }

    /// <summary>
    /// Per-invocation storage with four case-insensitive maps: locals and Result, parameter values,
    /// var/out references, and exception bindings made by named handlers.
    /// </summary>
    private sealed class Frame
    {
        private readonly bool routineNameIsVariable;

        public Frame(Routine routine, bool routineNameIsVariable = false)
        {
            this.routineNameIsVariable = routineNameIsVariable;
            Routine = routine;
        }

        internal Routine Routine { get; }

        internal Dictionary<string, object?> Values { get; } = new(
            StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, object?> ParameterValues { get; } = new(
            StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, Reference> References { get; } = new(
            StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, PascalExceptionObject> Exceptions { get; } = new(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps the routine's own name to Result unless that name is declared as a variable. In a
        /// function Total, both "Total" and "total" map to "Result".
        /// </summary>
        internal string ResultName(string name) =>
            routineNameIsVariable || !name.Equals(Routine.Name, StringComparison.OrdinalIgnoreCase)
                ? name : "Result";
    }

    /// <summary>
    /// A pair of closures standing for an assignable slot; var/out arguments and indexed writes
    /// read and write through it.
    /// </summary>
    private sealed record Reference(Func<object?> Read, Action<object?> Write);

    /// <summary>
    /// Statement outcome. Next continues with the following statement; RunBlockAsync stops a block
    /// on any other value and hands it to the enclosing loop or routine.
    /// </summary>
    private enum Flow
    {
        Next,
        Exit,
        Break,
        Continue
    }
}
