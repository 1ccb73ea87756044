/*
 * Rewrites SQL that names table dk_sprzedaz_pr so each comparison of add_id_users with the session
 * user also demands idr be zero/NULL or the negated user id, optionally only for rows with
 * row_status 0. Table names come from tokens after FROM, JOIN, UPDATE or INTO; the raw text is
 * then scanned so the regex runs only outside quoted literals, which are copied unchanged.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Podstawia bezpośrednie zapytania do tabeli koszyka właścicielem z sesji.</summary>
public static class SourceCartQuery
{
    public static string Scope(string sql, string userId, bool activeLinesOnly = false)
    {
        // The user id must be a plain positive integer, with no sign or spaces, or the call fails
        // with 403.
        if (!long.TryParse(userId, NumberStyles.None, CultureInfo.InvariantCulture, out long user) || user <= 0)
            throw new ApiException(403, "cart_owner", "Brak właściciela koszyka.");
        var tokens = PascalDatabaseHost.Tokens(sql, true);
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < tokens.Count - 1; i++)
        {
            string keyword = tokens[i].ToUpperInvariant();
            if ((keyword == "FROM" || keyword == "JOIN" || keyword == "UPDATE" || keyword == "INTO") && tokens[i + 1] != "(")
                tables.Add(tokens[i + 1]);
        }
        // A query that does not name this table is returned as it is.
        if (!tables.Contains("dk_sprzedaz_pr")) return sql;

        // Only an equality with exactly this id matches; the trailing lookahead keeps 7 from
        // matching 71 or 7.5.
        string predicate = @"(?<![A-Za-z0-9_])(?:(?<qual>`?[A-Za-z_][A-Za-z0-9_]*`?)\s*\.\s*)?`?add_id_users`?\s*=\s*" + user.ToString(CultureInfo.InvariantCulture) + @"(?![0-9.A-Za-z_])";
        var output = new System.Text.StringBuilder();
        int start = 0;
        for (int i = 0; i <= sql.Length; i++)
        {
            if (i == sql.Length || sql[i] == '\'' || sql[i] == '"')
            {
                output.Append(Regex.Replace(sql[start..i], predicate, match =>
                {
                    string qualifier = match.Groups["qual"].Value.Trim('`');
                    if (qualifier.Length > 0 && !qualifier.Equals("dk_sprzedaz_pr", StringComparison.OrdinalIgnoreCase))
                        return match.Value;
                    // An unqualified column is rewritten only when exactly one table was found.
                    if (qualifier.Length == 0 && tables.Count != 1)
                        return match.Value;
                    string alias = qualifier.Length == 0 ? "" : "dk_sprzedaz_pr.";
                    string active = activeLinesOnly
                        ? " AND COALESCE(" + alias + "row_status,0)=0"
                        : "";
                    // For user 7, add_id_users=7 becomes (add_id_users=7 AND (IFNULL(idr,0)=0 OR
                    // idr=-7)).
                    return "(" + match.Value + " AND (IFNULL(" + alias + "idr,0)=0 OR " + alias + "idr=-" + user.ToString(CultureInfo.InvariantCulture) + ")" + active + ")";
                }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
                if (i == sql.Length) break;
                int quote = i;
                char delimiter = sql[i++];
                while (i < sql.Length)
                {
                    // A backslash skips the next character, and a doubled delimiter stays inside
                    // the literal.
                    if (sql[i] == '\\') i += 2;
                    else if (sql[i++] == delimiter)
                    {
                        if (i < sql.Length && sql[i] == delimiter) i++;
                        else break;
                    }
                }
                output.Append(sql[quote..i]);
                start = i;
                // Offsets the loop increment so scanning resumes right after the literal.
                i--;
            }
        }
        return output.ToString();
    }
}
