/*
 * Declares the immutable expression tree nodes (literals, names, calls, unary and binary
 * operations), each keeping the token at which it starts for positioning diagnostics.
 */
namespace RalroRen.Web.Pascal;

internal abstract record Expression(Token At);
internal sealed record  Literal(Token At, object Value) : Expression(At);
internal sealed record  Name(Token At, string Identifier) : Expression(At);
internal sealed record  Call(Token At, string Identifier, IReadOnlyList<Expression> Arguments) : Expression(At);
internal sealed record  Unary(Token At, string Operator, Expression Operand) : Expression(At);
internal sealed record  Binary(Token At, string Operator, Expression Left, Expression Right) : Expression(At);
