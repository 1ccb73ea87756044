/*
 * Turns Pascal source text into a flat token list ending with an End token, tracking line and
 * column for every token. Whitespace, byte order marks, line comments and both brace and
 * paren-star comments are skipped. A compiler directive inside a comment is accepted only as an
 * include, whose tokens come from the caller's callback and are spliced in place. Lexical errors
 * throw a SyntaxFailure whose diagnostic carries an error code, the position and the source path,
 * and the token count is capped at 100000.
 */
using System.Globalization;
using System.Text;

namespace RalroRen.Web.Pascal;

/// <summary>Tworzy tokenisowaną reprezentację źródła bez wykonywania kodu.</summary>
internal static class PascalLexer
{
    /// <summary>
    /// Line numbering starts at firstLine. Without an include callback, every directive is
    /// rejected.
    /// </summary>
    internal static List<Token> Read(string source, string? sourcePath = null, Func<string, Token, IReadOnlyList<Token>>? include = null, int firstLine = 1)
    {
        List<Token> tokens = [];
        int position = 0, line = firstLine, column = 1;
        while (position < source.Length)
        {
            // This runs only before each token is read, so an include that adds many tokens at
            // once is caught by the final check after the loop.
            if (tokens.Count >= 100000)
                throw Diag("source_limit", "Skrypt przekracza limit liczby tokenów.", line, column);
            char c = At();
            if (char.IsWhiteSpace(c) || c == '\uFEFF') { Advance(); continue; }
            // The newline itself is left for the whitespace branch on the next pass.
            if (c == '/' && At(1) == '/') { while (position < source.Length && At() != '\n') Advance(); continue; }
            if (c == '{' || (c == '(' && At(1) == '*'))
            {
                bool brace = c == '{';
                int startLine = line, startColumn = column;
                // Skips the opener: one character for a brace, two for paren-star.
                Advance(); if (!brace) Advance();
                bool directive = At() == '$';
                int bodyStart = position;
                while (position < source.Length && !(brace ? At() == '}' : At() == '*' && At(1) == ')')) Advance();
                // Reaching the end of the source means the comment is unclosed, so the error
                // points at the opener.
                if (position == source.Length) throw Diag("syntax_comment", "Niedomknięty komentarz Pascal.", startLine, startColumn);
                if (directive)
                {
                    string text = source[bodyStart..position].Trim();
                    int space = text.IndexOfAny([' ', '\t', '\r', '\n']);
                    string name = space < 0 ? text : text[..space];
                    // Because && binds tighter than ||, this throws when there is no callback or
                    // when the name, compared with its dollar sign, is neither $include nor $i.
                    if (include is null || !name.Equals("$include", StringComparison.OrdinalIgnoreCase) && !name.Equals("$i", StringComparison.OrdinalIgnoreCase))
                        throw Diag("unsupported_directive", "Dyrektywa kompilatora nie jest obsługiwana: " + name, startLine, startColumn);
                    string fileName = space < 0 ? "" : text[(space + 1)..].Trim();
                    // For example, {$I 'lib.pas'} yields the name "$I" and, after the matching
                    // quotes are stripped, the file name lib.pas.
                    if (fileName.Length >= 2 && fileName[0] is '\'' or '"' && fileName[^1] == fileName[0]) fileName = fileName[1..^1];
                    foreach (Token token in include(fileName, new Token(TokenKind.Symbol, name, startLine, startColumn, sourcePath)))
                        tokens.Add(token.SourcePath is null && sourcePath is not null ? token with { SourcePath = sourcePath } : token);
                }
                Advance(); if (!brace) Advance(); continue;
            }

            int l = line, k = column, start = position;
            if (char.IsLetter(c) || c == '_')
            {
                while (char.IsLetterOrDigit(At()) || At() == '_') Advance();
                tokens.Add(new Token(TokenKind.Identifier, source[start..position], l, k, sourcePath));
            }
            else if (char.IsDigit(c) || c == '$')
            {
                // A hexadecimal constant keeps its raw text, for example "$FF". A lone "$" is an
                // error.
                if (c == '$')
                {
                    Advance();
                    while (Uri.IsHexDigit(At())) Advance();
                    if (position == start + 1) throw Diag("syntax_number", "Niepoprawna stała szesnastkowa.", l, k);
                }
                else
                {
                    while (char.IsDigit(At())) Advance();
                    // A fraction is taken only when a digit follows the dot, so "1..5" lexes as 1,
                    // "..", 5.
                    if (At() == '.' && char.IsDigit(At(1))) { Advance(); while (char.IsDigit(At())) Advance(); }
                    if (At() is 'E' or 'e')
                    {
                        Advance();
                        if (At() is '+' or '-') Advance();
                        // An exponent needs at least one digit, so "1e+" fails.
                        if (!char.IsDigit(At())) throw Diag("syntax_number", "Niepoprawny wykładnik stałej liczbowej.", l, k);
                        while (char.IsDigit(At())) Advance();
                    }
                }
                tokens.Add(new Token(TokenKind.Number, source[start..position], l, k, sourcePath));
            }
            else if (c == '\'')
            {
                Advance(); StringBuilder text = new();
                bool closed = false;
                while (position < source.Length)
                {
                    // A doubled quote inside a string yields one quote, so 'it''s' becomes it's.
                    if (At() == '\'') { Advance(); if (At() == '\'') { text.Append('\''); Advance(); continue; } closed = true; break; }
                    if (At() is '\n' or '\r') throw Diag("syntax_string", "Stała tekstowa nie może przechodzić do następnej linii.", l, k);
                    text.Append(At()); Advance();
                }
                if (!closed) throw Diag("syntax_string", "Niedomknięta stała tekstowa.", l, k);
                tokens.Add(new Token(TokenKind.Text, text.ToString(), l, k, sourcePath));
            }
            else if (c == '#')
            {
                Advance();
                bool hex = At() == '$';
                if (hex) Advance();
                int digits = position;
                while (hex ? Uri.IsHexDigit(At()) : char.IsDigit(At())) Advance();
                // For example, #65 and #$41 both yield "A". A failed parse, including overflow, or
                // a code outside 0..65535 is rejected.
                if (digits == position || !int.TryParse(source[digits..position], hex ? NumberStyles.HexNumber : NumberStyles.None, CultureInfo.InvariantCulture, out int code) || code is < 0 or > 65535)
                    throw Diag("syntax_character", "Niepoprawna stała znakowa.", l, k);
                tokens.Add(new Token(TokenKind.Text, ((char)code).ToString(), l, k, sourcePath));
            }
            else
            {
                Advance();
                // Only ":=", "<=", "<>", ">=" and ".." are two-character symbols. Any other
                // character, even an unknown one, becomes a one-character symbol.
                bool two = c == ':' && At() == '=' || c == '<' && At() is '=' or '>' || c == '>' && At() == '=' || c == '.' && At() == '.';
                if (two) Advance();
                tokens.Add(new Token(TokenKind.Symbol, source[start..position], l, k, sourcePath));
            }
        }
        tokens.Add(new(TokenKind.End, "", line, column, sourcePath));
        // Adding the End token can push the count just over the limit.
        if (tokens.Count > 100000) throw Diag("source_limit", "Skrypt przekracza limit liczby tokenów.", line, column);
        return tokens;
        // Returns '\0' past the end, which stops every scanning loop.
        char At(int offset = 0) => position + offset < source.Length ? source[position + offset] : '\0';
        // A newline resets the column, while a carriage return counts as an ordinary column.
        void Advance() { if (source[position] == '\n') { line++; column = 1; } else column++; position++; }
        SyntaxFailure Diag(string code, string message, int atLine, int atColumn) => new(new PascalDiagnostic(code, message, atLine, atColumn, null, null, sourcePath));
    }
}
