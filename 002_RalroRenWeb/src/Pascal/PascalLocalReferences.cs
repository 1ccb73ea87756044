/*
 * Decides whether a routine's local array variable can be ignored. That holds when its declared
 * array type resolves to a shape the type system doesn't support, and nothing in the routine
 * refers to it. IsUnusedUnresolvedArray checks the declaration first. It then walks the body and
 * every local initializer with the Uses overloads, which recurse through statements and
 * expressions. Any statement or expression kind the walkers don't list counts as a use, so
 * unfamiliar syntax keeps the answer false.
 */
namespace RalroRen.Web.Pascal;

internal static class PascalLocalReferences
{
    internal static bool IsUnusedUnresolvedArray(Routine routine, Variable variable, PascalRecordTypes types)
    {
        // Variables with an initializer, routines without a body and non-array declared types all
        // return false early.
        if (variable.Initializer != null || routine.Body == null || !PascalArray.TryShape(variable.Type, out _))
            return false;
        var resolved = types.Resolve(variable, routine);
        return PascalArray.TryShape(resolved, out _) && !types.Supported(resolved) &&
            types.Failure(variable.Type, routine) == null &&
            !Uses(routine.Body, variable.Identifier) &&
            !routine.Locals.Any(local => Uses(local.Initializer, variable.Identifier));
    }

    /// <summary>
    /// Matching ignores case and also covers dotted paths. For the name "Grid", both "grid" and
    /// "Grid.Count" match, but "GridSize" does not, because the character after the prefix must be
    /// '.'.
    /// </summary>
    private static bool IsName(string candidate, string name) =>
        candidate.Equals(name, StringComparison.OrdinalIgnoreCase) ||
        (candidate.Length > name.Length && candidate[name.Length] == '.' &&
        candidate.StartsWith(name, StringComparison.OrdinalIgnoreCase));

    private static bool Uses(Statement statement, string name) => statement switch
    {
        Block block => block.Statements.Any(child => Uses(child, name)),
        Assignment assignment => IsName(assignment.Identifier, name) || Uses(assignment.Value, name),
        TargetAssignment assignment => Uses(assignment.Target, name) || Uses(assignment.Value, name),
        Invocation invocation => Uses(invocation.Call, name),
        ExpressionInvocation expression => Uses(expression.Expression, name),
        Conditional conditional => Uses(conditional.Condition, name) || Uses(conditional.Then, name) ||
            (conditional.Else != null && Uses(conditional.Else, name)),
        WhileStatement loop => Uses(loop.Condition, name) || Uses(loop.Body, name),
        ForStatement loop => IsName(loop.Identifier, name) || Uses(loop.First, name) ||
            Uses(loop.Last, name) || Uses(loop.Body, name),
        RepeatStatement loop => Uses(loop.Until, name) || loop.Statements.Any(child => Uses(child, name)),
        RaiseStatement raise => Uses(raise.Value, name),
        TryStatement t => t.Body.Any(child => Uses(child, name)) ||
            t.Handler.Any(child => Uses(child, name)) || (t.TypedHandlers?.Any(handler =>
                Uses(handler.Body, name)) ?? false),
        CaseStatement c => Uses(c.Value, name) || c.Otherwise.Any(child => Uses(child, name)) ||
            c.Branches.Any(branch => Uses(branch.Statement, name) || branch.Labels.Any(label =>
                Uses(label.First, name) || Uses(label.Last, name))),
        LoopControl or ExitStatement or EmptyStatement => false,
        _ => true
    };

    private static bool Uses(Expression? expression, string name) => expression switch
    {
        null or Literal => false,
        Name reference => IsName(reference.Identifier, name),
        Call call => IsName(call.Identifier, name) ||
            call.Arguments.Any(argument => Uses(argument, name)),
        Unary unary => Uses(unary.Operand, name),
        Binary binary => Uses(binary.Left, name) || Uses(binary.Right, name),
        MemberAccess member => Uses(member.Target, name),
        MemberInvocation call => Uses(call.Target, name) ||
            call.Arguments.Any(argument => Uses(argument, name)),
        IndexAccess index => Uses(index.Target, name) ||
            index.Indexes.Any(argument => Uses(argument, name)),
        SetLiteral set => set.Elements.Any(element => Uses(element.Value, name)),
        OpenArrayLiteral literal => literal.Elements.Any(element => Uses(element, name)),
        _ => true
    };
}
