/*
 * Validates a TInsert value of the form "@SELECT ..." and returns the SELECT text without the '@'.
 * Read checks the value again after IsValue's quick test and caps its length. Balance checks the
 * parentheses and rejects '@' parameter tokens. Read then strips outer parentheses that wrap the
 * whole text and requires the first remaining token to be SELECT.
 */
namespace RalroRen.Web.Forms;

/// Wartość SQL przekazana już sparsowanemu wywołaniu FInsertRec z non-data controla.
internal sealed record PascalSqlValue(string Sql);

internal static class SourceInsertSubquery
{
    internal static bool IsValue(string value)
        => value.StartsWith('@') && value.Contains("SELECT", StringComparison.OrdinalIgnoreCase);

    internal static string Read(string value)
    {
        if (!IsValue(value) || value.Length > 200_001)
            throw PascalDatabaseHost.Failure("Wartość SQL TInsert wymaga pojedynczego SELECT po znaku @.");
        string text = value[1..].Trim();
        var tokens = PascalDatabaseHost.Tokens(text, true);
        Balance(tokens);
        // "@((SELECT a))" is stripped twice to "SELECT a". "@(SELECT 1) UNION (SELECT 2)" is not
        // stripped because depth reaches zero before the last token, so it then fails the SELECT
        // check.
        while (tokens.Count > 1 && tokens[0] == "(" && tokens[^1] == ")" && Enclosed(tokens))
        {
            text = text[1..^1].Trim();
            tokens = PascalDatabaseHost.Tokens(text, true);
        }
        if (tokens.Count == 0 || !tokens[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase))
            throw PascalDatabaseHost.Failure("Wartość SQL TInsert wymaga pojedynczego SELECT po znaku @.");
        return text;
    }

    private static void Balance(IReadOnlyList<string> tokens)
    {
        int depth = 0;
        foreach (string token in tokens)
        {
            // Nesting deeper than 64, or a ')' with no opening '(', fails immediately.
            if (token == "(" && ++depth > 64 || token == ")" && --depth < 0)
                throw PascalDatabaseHost.Failure("Niepoprawne lub zbyt głębokie nawiasy wartości SQL TInsert.");
            if (token.StartsWith('@'))
                throw PascalDatabaseHost.Failure("Wartość SQL TInsert nie przyjmuje niepowiązanych parametrów SQL.");
        }
        if (depth != 0) throw PascalDatabaseHost.Failure("Niepoprawne nawiasy wartości SQL TInsert.");
    }

    private static bool Enclosed(IReadOnlyList<string> tokens)
    {
        int depth = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i] == "(") depth++;
            else if (tokens[i] == ")") depth--;
            // The text is enclosed only if depth first returns to zero at the final token.
            if (depth <= 0 && i < tokens.Count - 1) return false;
        }
        return depth == 0;
    }
}
