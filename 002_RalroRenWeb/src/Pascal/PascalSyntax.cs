/*
 * Defines the source token record, with case-insensitive matching for identifiers and symbols, and
 * an exception that carries a PascalDiagnostic.
 */
namespace RalroRen.Web.Pascal;

internal sealed record Token(
	TokenKind Kind,
	string Text,
	int Line,
	int Column,
	string? SourcePath = null
)
{
	// Pascal keywords and symbols are case-insensitive.
	internal bool Is(string value) => (Kind is TokenKind.Identifier or TokenKind.Symbol) && Text.Equals(value, StringComparison.OrdinalIgnoreCase);
}

internal sealed class SyntaxFailure(PascalDiagnostic diagnostic) : Exception
{
	internal PascalDiagnostic Diagnostic { get; } = diagnostic;
}
