using System.Collections.Generic;

namespace RalroRen.Web.Pascal;

/// <summary>
///  repeat Statement until Expression.
/// </summary>
internal sealed record RepeatStatement(Token At, IReadOnlyList<Statement> Statements, Expression Until) : Statement(At);

/// <summary>
///  raise [expression]; — bare re-raise (Value = null) or a value to throw.
/// </summary>
internal sealed record RaiseStatement(Token At, Expression? Value) : Statement(At);

/// <summary>
///  try Body except-handler end.
/// </summary>
internal sealed record TryStatement(
    Token At,
    IReadOnlyList<Statement> Body,
    IReadOnlyList<Statement> Handler,
    bool Finally,
    IReadOnlyList<ExceptHandler>? TypedHandlers = null) : Statement(At);

/// <summary>
///  Typed except branch within a try statement:
///     on [Identifier:] [Type] do Body
/// </summary>
internal sealed record ExceptHandler(Token At, string? Identifier, string? ExceptionType, Statement Body);

/// <summary>
/// One case-label (value or range) within a CaseBranch.
/// </summary>
internal sealed record CaseLabel(Expression First, Expression? Last);

/// <summary>
/// One case-branch (labels: statement).
/// </summary>
internal sealed record CaseBranch(IReadOnlyList<CaseLabel> Labels, Statement Statement);

/// <summary>
/// case Value...of [else Statements] [end]
/// </summary>
internal sealed record CaseStatement(
    Token At,
    Expression Value,
    IReadOnlyList<CaseBranch> Branches,
    IReadOnlyList<Statement> Otherwise) : Statement(At);

/// <summary>
/// break; or continue;
/// </summary>
internal sealed record LoopControl(Token At, bool Break) : Statement(At);
