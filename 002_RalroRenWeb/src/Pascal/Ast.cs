/*
 * Defines immutable expression records for the syntax tree, each keeping its starting Token, plus
 * value records for an open array's items and a set.
 */
namespace RalroRen.Web.Pascal;

internal sealed record MemberAccess(Token At, Expression Target, string Member) : Expression(At);

internal sealed record MemberInvocation(
    Token At,
    Expression Target,
    string Member,
    IReadOnlyList<Expression> Arguments) : Expression(At);

/// <summary>
/// Indexes is a list, so one node can hold several indices for a single target.
/// </summary>
internal sealed record IndexAccess(
    Token At,
    Expression Target,
    IReadOnlyList<Expression> Indexes) : Expression(At);

internal sealed record SetElement(Expression Value, bool NumericMask);

internal sealed record SetLiteral(Token At, IReadOnlyList<SetElement> Elements) : Expression(At);

internal sealed record OpenArrayLiteral(Token At, IReadOnlyList<Expression> Elements) : Expression(At);

internal sealed record PascalOpenArray(IReadOnlyList<object?> Values);

/// <summary>
/// The whole set lives in one int, so as a record two sets compare equal exactly when their Bits
/// match.
/// </summary>
internal sealed record PascalSet(int Bits);
