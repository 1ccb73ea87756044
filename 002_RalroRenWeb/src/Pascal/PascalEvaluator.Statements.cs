using System.Globalization;

namespace RalroRen.Web.Pascal;

internal sealed partial class PascalEvaluator
{
    /// <summary>
    /// Runs one statement. Exit, break and continue travel outward as a Flow value until the
    /// routine or the loop that owns them.
    /// </summary>
    private async ValueTask<Flow> RunCoreAsync(Statement statement, Frame frame)
    {
        // Step runs for every statement, blocks and empty statements included, before it executes.
        Step(statement.At, frame.Routine);
        switch (statement)
        {
            case Block block:
                return await RunBlockAsync(block.Statements, frame);
            case EmptyStatement:
                return Flow.Next;
            case ExitStatement:
                return Flow.Exit;
            case LoopControl control:
                // Break and continue only report upward; the owning loop acts on them.
                return control.Break ? Flow.Break : Flow.Continue;
            case Assignment assignment:
                Assign(assignment.Identifier, await EvaluateAsync(assignment.Value, frame), frame, assignment.At);
                return Flow.Next;
            case TargetAssignment assignment:
                await AssignTargetAsync(assignment.Target, await EvaluateAsync(assignment.Value, frame), frame);
                return Flow.Next;
            case Invocation invocation:
                await EvaluateCallAsync(invocation.Call, frame);
                return Flow.Next;
            case ExpressionInvocation invocation:
                await EvaluateAsync(invocation.Expression, frame);
                return Flow.Next;
            case Conditional conditional:
                if (Boolean(await EvaluateAsync(conditional.Condition, frame)))
                    return await RunAsync(conditional.Then, frame);
                return conditional.Else is null ? Flow.Next : await RunAsync(conditional.Else, frame);
            case WhileStatement loop:
                // A Continue from the body needs no handling: the condition is simply tested
                // again.
                while (Boolean(await EvaluateAsync(loop.Condition, frame)))
                {
                    var flow = await RunAsync(loop.Body, frame);
                    if (flow == Flow.Break) break;
                    if (flow == Flow.Exit) return Flow.Exit;
                }
                return Flow.Next;
            case RepeatStatement loop:
                while (true)
                {
                    // The body runs at least once. A Continue still reaches the Until test, as in
                    // Delphi.
                    var flow = await RunBlockAsync(loop.Statements, frame);
                    if (flow == Flow.Break) break;
                    if (flow == Flow.Exit) return Flow.Exit;
                    if (Boolean(await EvaluateAsync(loop.Until, frame))) break;
                }
                return Flow.Next;
            case ForStatement loop:
                return await RunForAsync(loop, frame);
            case CaseStatement selection:
                return await RunCaseAsync(selection, frame);
            case TryStatement guarded:
                return await RunTryAsync(guarded, frame);
            case RaiseStatement raise:
                throw await RaisedAsync(raise, frame);
            default:
                throw Error(statement.At, frame.Routine, "unsupported_statement", "Nieobsługiwana instrukcja Pascal.");
        }
    }

    /// <summary>
    /// The bounds are evaluated once, before the first pass, as in Delphi; the loop variable is
    /// assigned through the normal assignment rules on every pass.
    /// </summary>
    private async ValueTask<Flow> RunForAsync(ForStatement loop, Frame frame)
    {
        var first = LoopBound(await EvaluateAsync(loop.First, frame));
        var last = LoopBound(await EvaluateAsync(loop.Last, frame));
        // Both bounds are inclusive, and a range that is already past its end runs zero times.
        // After "for i := 1 to 3" the variable holds 3, because it is assigned only inside the
        // loop.
        for (var value = first; loop.Descending ? value >= last : value <= last; value += loop.Descending ? -1 : 1)
        {
            // The C# counter drives the loop, so writes to the loop variable in the body do not
            // change the number of passes.
            Assign(loop.Identifier, (decimal)value, frame, loop.At);
            var flow = await RunAsync(loop.Body, frame);
            if (flow == Flow.Break) break;
            if (flow == Flow.Exit) return Flow.Exit;
        }
        return Flow.Next;
    }

    /// <summary>
    /// The first branch with a matching label runs; a range label matches both of its ends.
    /// Without a match the else part runs.
    /// </summary>
    private async ValueTask<Flow> RunCaseAsync(CaseStatement selection, Frame frame)
    {
        var value = await EvaluateAsync(selection.Value, frame);
        foreach (var branch in selection.Branches)
            foreach (var label in branch.Labels)
            {
                // Labels are evaluated lazily and in order. A range's upper end is evaluated only
                // when the value reaches the lower end, so with 3 in "1..3" it matches.
                var first = await EvaluateAsync(label.First, frame);
                var matches = label.Last is null
                    ? Compare(value, first) == 0
                    : Compare(value, first) >= 0 && Compare(value, await EvaluateAsync(label.Last, frame)) <= 0;
                if (matches) return await RunAsync(branch.Statement, frame);
            }
        return await RunBlockAsync(selection.Otherwise, frame);
    }

    /// <summary>
    /// A finally part always runs and its own exit or loop control wins. An except part catches
    /// only the errors Pascal may handle (CanHandle); typed handlers are tried in order and the
    /// else part takes the rest, otherwise the error goes on.
    /// </summary>
    private async ValueTask<Flow> RunTryAsync(TryStatement guarded, Frame frame)
    {
        if (guarded.Finally)
        {
            Flow flow;
            // If the body throws, the finally part still runs, but its flow cannot stop the error;
            // it wins only over a normal completion.
            try { flow = await RunBlockAsync(guarded.Body, frame); }
            finally
            {
                // An error thrown here replaces any error from the body.
                var final = await RunBlockAsync(guarded.Handler, frame);
                if (final != Flow.Next) flow = final;
            }
            return flow;
        }
        try { return await RunBlockAsync(guarded.Body, frame); }
        catch (Exception error) when (CanHandle(error))
        {
            if (guarded.TypedHandlers is { } handlers)
            {
                var handler = handlers.FirstOrDefault(candidate => Handles(candidate, error));
                if (handler is not null) return await RunExceptionHandlerAsync(handler, error, frame);
                // With typed handlers, an unmatched error goes on unless an else part exists.
                if (guarded.Handler.Count == 0) throw;
            }
            // The stack lets a bare raise inside the handler rethrow this error; it is popped even
            // when the handler throws.
            exceptions.Push(error);
            try { return await RunBlockAsync(guarded.Handler, frame); }
            finally { exceptions.Pop(); }
        }
    }

    /// <summary>
    /// "on E: Exception" takes every error; another class name takes the errors of that .NET or
    /// raised class only.
    /// </summary>
    private static bool Handles(ExceptHandler handler, Exception error)
    {
        var type = handler.ExceptionType;
        if (type is null || type.Equals("Exception", StringComparison.OrdinalIgnoreCase)) return true;
        // A runtime wrapper is looked through, and only the exact short type name counts. "on
        // IOException" does not take a FileNotFoundException.
        var failure = error is PascalRuntimeException { InnerException: { } inner } ? inner : error;
        return failure.GetType().Name.Equals(type, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A bare raise throws the error of the enclosing handler again. "raise E" throws the bound
    /// error; any other value (Exception.Create('...') or a text) becomes a source_raise failure
    /// with that message.
    /// </summary>
    private async ValueTask<Exception> RaisedAsync(RaiseStatement raise, Frame frame)
    {
        // The innermost active handler's error is thrown again as the same object.
        if (raise.Value is null)
            return exceptions.Count > 0 ? exceptions.Peek()
                : Error(raise.At, frame.Routine, "source_raise", "Instrukcja raise bez aktywnego wyjątku.");
        var value = await EvaluateAsync(raise.Value, frame);
        // A bound exception variable rethrows its original failure unchanged.
        if (value is PascalExceptionObject bound) return bound.Failure;
        // A raised .NET exception becomes the inner error; a text becomes a PascalRaisedException
        // with that text as message.
        var message = value is Exception exception ? exception.Message : Text(value);
        return Error(raise.At, frame.Routine, "source_raise", message,
            value as Exception ?? new PascalRaisedException(message));
    }

    /// <summary>
    /// Resolves a call in the order the support analyzer checks it: methods of host objects,
    /// CallFunction, casts, native functions that go before source routines, source routines,
    /// then functions of the host.
    /// </summary>
    private async ValueTask<object?> EvaluateCallAsync(Call call, Frame frame)
    {
        var name = call.Identifier;
        var count = call.Arguments.Count;
        // A dotted name that is not a host target, such as Unit.Function or Exception.Create,
        // falls through to the lookups below.
        if (name.Contains('.') && TryHostTarget(name, call.At, frame, out var target, out var member, allowNilFree: true))
        {
            // Free on a nil reference does nothing.
            if (target is null) return PascalNil.Instance;
            return await CallMemberAsync(target, member, await EvaluateArgumentsAsync(call.Arguments, frame), call.At, frame);
        }
        if (name.Equals("CallFunction", StringComparison.OrdinalIgnoreCase))
            return await CallSourceAsync(call, frame);
        // A one-argument call named after a host object type is a typecast and returns its
        // argument unchanged.
        if (count == 1 && capabilities?.Object(name) is not null)
            return await EvaluateAsync(call.Arguments[0], frame);
        if (count == 1 && capabilities is not null && PascalScalarCasts.IntegerAlias(capabilities, program, frame.Routine, name))
            return IntegerCast(await EvaluateAsync(call.Arguments[0], frame), call.At, frame.Routine, name);
        // These run before source routines, so a source routine named SetLength with two arguments
        // is never reached.
        if (await TryReferenceIntrinsicAsync(call, frame) is { Handled: true } byReference)
            return byReference.Value;
        var hostFunction = capabilities?.Function(name);
        var routine = program.Graph.Routine(frame.Routine.Unit, name, out var ambiguous,
            capabilities?.UseNativeRoutineLookup ?? false);
        // When the native function goes first, source routines and the ambiguity error are
        // skipped.
        var hostFirst = hostFunction is { NativeFirst: true } || NativePrecedesSource(name, count);
        if (!hostFirst || routine is null && !ambiguous)
        {
            if (ambiguous)
                throw Error(call.At, frame.Routine, "symbol_collision",
                    "Nazwa funkcji jest niejednoznaczna między jednostkami źródłowymi; wymagane jawne Unit.Function.", subject: name);
            if (routine is not null) return await CallRoutineAsync(routine, call, frame);
        }
        // A host function shadows a native built-in of the same name and count.
        if (capabilities?.SupportsFunction(name, count) == true)
            return await InvokeHostAsync(name, await EvaluateArgumentsAsync(call.Arguments, frame), call.At, frame);
        if (Accepts(name, count))
            return await InvokeNativeAsync(name, await EvaluateArgumentsAsync(call.Arguments, frame), call.At, frame);
        throw MissingFunction(name, count, call.At, frame.Routine);
    }

    /// <summary>
    /// Value parameters get the evaluated argument, var/out parameters a reference to the
    /// caller's variable (or a private cell for a literal where the profile allows one).
    /// </summary>
    private async ValueTask<object?> CallRoutineAsync(Routine routine, Call call, Frame frame)
    {
        // There are no default parameters; the counts must match exactly.
        if (call.Arguments.Count != routine.Parameters.Count)
            throw Error(call.At, frame.Routine, "argument_count",
                "Niepoprawna liczba argumentów funkcji " + call.Identifier + ".", subject: call.Identifier,
                minimum: routine.Parameters.Count, maximum: routine.Parameters.Count, actual: call.Arguments.Count);
        var arguments = new object?[call.Arguments.Count];
        for (var index = 0; index < arguments.Length; index++)
        {
            var argument = call.Arguments[index];
            if (!routine.Parameters[index].ByReference)
                arguments[index] = await EvaluateAsync(argument, frame);
            else if (argument is Literal && capabilities is not null &&
                PascalNativeReferences.Literal(capabilities, routine.Parameters[index].Type, argument))
            {
                // The literal gets its own cell, so the routine's writes to it are lost when it
                // returns.
                var value = await EvaluateAsync(argument, frame);
                arguments[index] = new Reference(() => value, updated => value = updated);
            }
            else arguments[index] = await GetReferenceAsync(argument, frame);
        }
        return await InvokeAsync(routine, arguments);
    }

    /// <summary>
    /// The built-ins that write into their arguments: DecodeDate, DecodeTime, Delete, Insert,
    /// SetLength and FreeAndNil.
    /// </summary>
    private async ValueTask<(bool Handled, object? Value)> TryReferenceIntrinsicAsync(Call call, Frame frame)
    {
        var name = HostName(call.Identifier);
        var arguments = call.Arguments;
        switch (name)
        {
            case "decodedate" when arguments.Count == 4:
            case "decodetime" when arguments.Count == 5:
            {
                // DecodeDate writes year, month and day to arguments 2 to 4. DecodeTime writes
                // hour, minute, second and millisecond to arguments 2 to 5.
                var moment = PascalDates.Convert(PascalDates.NativeArgument(await EvaluateAsync(arguments[0], frame))!);
                decimal[] parts = name == "decodedate"
                    ? [moment.Year, moment.Month, moment.Day]
                    : [moment.Hour, moment.Minute, moment.Second, moment.Millisecond];
                for (var index = 0; index < parts.Length; index++)
                    (await GetReferenceAsync(arguments[index + 1], frame)).Write(parts[index]);
                return (true, "");
            }
            case "delete" when arguments.Count == 3 && capabilities?.SupportsFunction(call.Identifier, 3) != true:
            {
                var text = await GetReferenceAsync(arguments[0], frame);
                var value = Text(text.Read());
                // Delete is 1-based and clips the length, so Delete('abcdef', 2, 10) leaves "a". A
                // start outside the text or a length of 0 or less leaves it unchanged.
                var start = (int)Number(await EvaluateAsync(arguments[1], frame)) - 1;
                var length = (int)Number(await EvaluateAsync(arguments[2], frame));
                if (start >= 0 && start < value.Length && length > 0)
                    text.Write(value.Remove(start, Math.Min(length, value.Length - start)));
                return (true, "");
            }
            case "insert" when arguments.Count == 3 && capabilities?.SupportsFunction(call.Identifier, 3) != true:
            {
                var inserted = Text(await EvaluateAsync(arguments[0], frame));
                var text = await GetReferenceAsync(arguments[1], frame);
                var value = Text(text.Read());
                // The position is clamped: Insert('x', 'abc', 10) gives "abcx", and 0 or less
                // inserts at the front.
                var position = Math.Clamp((int)Number(await EvaluateAsync(arguments[2], frame)) - 1, 0, value.Length);
                text.Write(value.Insert(position, inserted));
                return (true, "");
            }
            case "setlength" when arguments.Count == 2:
            {
                var target = await GetReferenceAsync(arguments[0], frame);
                var length = (int)Number(await EvaluateAsync(arguments[1], frame));
                if (length < 0) throw new ArgumentException("SetLength wymaga nieujemnej długości.");
                if (target.Read() is PascalArray array) array.Resize(length, type => Default(type)!);
                else
                {
                    var value = Text(target.Read());
                    // Text is cut or padded with spaces: SetLength(s, 5) on 'ab' gives "ab   ".
                    target.Write(value.Length >= length ? value[..length] : value.PadRight(length));
                }
                return (true, "");
            }
            case "freeandnil" when arguments.Count == 1 && capabilities?.SupportsFunction(call.Identifier, 1) != true:
            {
                var target = await GetReferenceAsync(arguments[0], frame);
                // Free is called only when the capability declares it callable; the variable
                // becomes nil either way.
                if (target.Read() is IPascalHostObject host &&
                    capabilities?.Member(host.PascalType, "Free") is { Callable: true })
                    await CallMemberAsync(host, "Free", [], call.At, frame);
                target.Write(PascalNil.Instance);
                return (true, "");
            }
        }
        return (false, null);
    }

    /// <summary>
    /// The native functions that need no host are computed here; the rest (form values, messages,
    /// variables) are handed to the host of the run, which must be there.
    /// </summary>
    private async ValueTask<object?> InvokeNativeAsync(string name, object?[] args, Token at, Frame frame)
    {
        var key = HostName(name);
        if (key == "integer") return IntegerCast(args[0], at, frame.Routine, name);
        if (PascalLegacyScalars.Contains(key))
            return PascalLegacyScalars.Invoke(key, args!);
        if (NativeValue(key, args) is { } value) return value;
        if (context.Host is null)
            throw Error(at, frame.Routine, "unsupported_host_call",
                "Funkcja " + name + " wymaga hosta bieżącej operacji.", subject: name);
        return await ValueTask.FromResult(HostEffect<object?>(() => context.Host.Invoke(name, args), at, frame.Routine, name));
    }

    private static object? NativeValue(string name, IReadOnlyList<object?> args)
    {
        // A nil argument reads as empty text.
        string S(int index) => args[index] is PascalNil ? "" : Text(args[index]);
        decimal N(int index) => Number(args[index]);
        var invariant = CultureInfo.InvariantCulture;
        // Pos and LastDelimiter are ordinal and 1-based and give 0 when nothing is found. Round
        // uses banker's rounding (2.5 gives 2, 3.5 gives 4), IntToStr truncates (3.9 gives "3"),
        // and StrToFloatDef takes a comma as decimal point. Null means the name is not handled
        // here.
        return name switch
        {
            "length" or "strlen" => args[0] is PascalArray array ? array.Values.Count : (decimal)S(0).Length,
            "copy" => Copy(S(0), (int)N(1), (int)N(2)),
            "pos" => (decimal)(S(1).IndexOf(S(0), StringComparison.Ordinal) + 1),
            "lastdelimiter" => (decimal)(S(1).LastIndexOfAny(S(0).ToCharArray()) + 1),
            "trim" => S(0).Trim(),
            "lowercase" => S(0).ToLowerInvariant(),
            "uppercase" or "upcase" => S(0).ToUpperInvariant(),
            "quotedstr" => "'" + S(0).Replace("'", "''", StringComparison.Ordinal) + "'",
            "inttostr" => decimal.Truncate(N(0)).ToString(invariant),
            "floattostr" => N(0).ToString(invariant),
            "strtoint" => (decimal)PascalNumbers.StrToInt(S(0)),
            "strtointdef" => PascalNumbers.TryStrToInt(S(0), out var whole) ? whole : N(1),
            "strtofloatdef" => decimal.TryParse(S(0).Replace(',', '.'), NumberStyles.Float, invariant, out var real) ? real : N(1),
            "round" => Math.Round(N(0), MidpointRounding.ToEven),
            "trunc" => decimal.Truncate(N(0)),
            "floor" => Math.Floor(N(0)),
            "ceil" => Math.Ceiling(N(0)),
            "chr" => ((char)(int)N(0)).ToString(),
            "ord" => args[0] is bool flag ? (flag ? 1m : 0m) : S(0).Length > 0 ? S(0)[0] : 0m,
            "exception.create" => new PascalRaisedException(S(0)),
            "getguid" => "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}",
            "encodedate" => new DateTime((int)N(0), (int)N(1), (int)N(2)),
            "yearof" => (decimal)PascalDates.Convert(PascalDates.NativeArgument(args[0])!).Year,
            "monthof" => (decimal)PascalDates.Convert(PascalDates.NativeArgument(args[0])!).Month,
            "dayof" => (decimal)PascalDates.Convert(PascalDates.NativeArgument(args[0])!).Day,
            _ => null,
        };
    }

    /// <summary>
    /// Copy is 1-based and clamps its index and length, so Copy('abcdef', 3, 10) gives "cdef" and
    /// an index past the end gives "".
    /// </summary>
    private static string Copy(string text, int index, int length)
    {
        // An index of 0 or less counts as 1, so Copy('abc', 0, 2) gives "ab"; a negative length
        // gives "".
        var start = Math.Max(0, index - 1);
        return start < text.Length ? text.Substring(start, Math.Clamp(length, 0, text.Length - start)) : "";
    }
}
