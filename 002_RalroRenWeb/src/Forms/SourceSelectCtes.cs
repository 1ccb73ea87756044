/*
 * Parses a leading WITH clause from a token list into named, non-recursive CTE token ranges and
 * the index of the final SELECT. Parse moves one shared cursor through local helpers that read
 * identifiers, consume optional tokens or throw the same 422 error. A list that does not start
 * with WITH yields no definitions and a main SELECT at index 0.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Bundles acyclic source CTEs with the root SELECT for one query execution.</summary>
internal sealed record SourceSelectCtes(
    IReadOnlyList<SourceSelectCtes.Definition> Definitions,
    int MainSelect)
{
    internal static SourceSelectCtes Parse(IReadOnlyList<string> tokens, Func<string, string> identifier)
    {
        if (tokens.Count == 0 || !Matches(tokens[0], "WITH"))
        {
            return new SourceSelectCtes(Array.Empty<Definition>(), 0);
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<Definition>();
        int position = 1;
        string ReadName()
        {
            string? value = position < tokens.Count ? identifier(tokens[position]) : null;
            if (value is null)
            {
                throw Invalid();
            }

            position++;
            return value;
        }

        bool Take(string token)
        {
            if (position < tokens.Count && Matches(tokens[position], token))
            {
                position++;
                return true;
            }

            return false;
        }

        void Expect(string token)
        {
            if (!Take(token))
            {
                throw Invalid();
            }
        }

        string name;
        do
        {
            name = ReadName();
            // RECURSIVE read as a name and any repeated name are both rejected, so a WITH
            // RECURSIVE clause never parses.
            if (Matches(name, "RECURSIVE") || !names.Add(name))
            {
                throw Invalid();
            }

            if (Take("("))
            {
                do
                {
                    // Column names are only checked to be identifiers; they are then discarded.
                    ReadName();
                }
                while (Take(","));
                Expect(")");
            }

            Expect("AS");
            Expect("(");
            // Start is the index of the SELECT token. The scan stops just after the matching close
            // parenthesis, so End is that parenthesis's index. For WITH a AS ( SELECT x ) SELECT,
            // Start is 4, End is 6 and the main SELECT is at 7.
            int start = position;
            Expect("SELECT");
            int depth = 1;
            while (position < tokens.Count && depth > 0)
            {
                if (tokens[position] == "(")
                    depth++;
                if (tokens[position] == ")")
                    depth--;
                position++;
            }

            if (depth != 0)
                throw Invalid();

            result.Add(new Definition(name, start, position - 1));
        }
        while (Take(","));

        // The last definition must be followed directly by SELECT; reaching the end of the tokens
        // or any other token fails.
        if (position == tokens.Count || !Matches(tokens[position], "SELECT"))
        {
            throw Invalid();
        }

        return new SourceSelectCtes(result, position);
    }

    private static bool Matches(string token, string expected)
        => token.Equals(expected, StringComparison.OrdinalIgnoreCase);

    internal static ApiException Invalid()
        => new(422, "source_extdb_query_scope",
            "ExtDB obsługuje nierekurencyjne definicje WITH zawierające SELECT i zakończone zapytaniem SELECT.");

    internal sealed record Definition(string Name, int Start, int End);
}
