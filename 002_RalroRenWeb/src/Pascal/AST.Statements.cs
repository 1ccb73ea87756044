// ReSharper disable InconsistentNaming
namespace RalroRen.Web.Pascal;

internal enum EscapeMode
{
    None,
    Html
}

internal abstract partial record Statement
{
    /// <summary>
    /// Renders the fixed name "Statement" followed by the members that PrintMembers writes, so a
    /// record with member At prints as "Statement { At = ... }".
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("Statement");
        builder.Append(" { ");
        // PrintMembers returns true only when it appended something; the extra space keeps the
        // braces padded, and with no members the result is "Statement { }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }
}

internal sealed record Block(Token At, IReadOnlyList<Statement> Statements) : Statement(At);

internal sealed record Assignment(Token At, string Identifier, Expression Value) : Statement(At);

internal sealed record Invocation(Token At, Call Call) : Statement(At);

/// <summary>
/// Unlike Assignment, the target here is an expression rather than a bare identifier.
/// </summary>
internal sealed record TargetAssignment(Token At, Expression Target, Expression Value) : Statement(At);

internal sealed record ExpressionInvocation(Token At, Expression Expression) : Statement(At);

/// <summary>
/// Else is null when there is no else branch.
/// </summary>
internal sealed record Conditional(Token At, Expression Condition, Statement Then, Statement? Else) : Statement(At);

internal sealed record WhileStatement(Token At, Expression Condition, Statement Body) : Statement(At);

/// <summary>
/// Descending selects the counting direction between First and Last.
/// </summary>
internal sealed record ForStatement(
    Token At,
    string Identifier,
    Expression First,
    Expression Last,
    bool Descending,
    Statement Body)
    : Statement(At);
