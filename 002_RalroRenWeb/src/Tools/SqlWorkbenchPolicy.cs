/*
 * Scans one SQL text with MySQL-style lexing rules to decide whether the workbench may run it and
 * how to classify it. A single character pass skips whitespace, comments and quoted literals. It
 * rejects executable comments, placeholders, a second statement, and unclosed quotes, comments or
 * parentheses, and it records each bare word with its parenthesis depth. The word list then yields
 * the statement verb (looking past WITH), marks read-only statements, DDL and file-writing reads,
 * and rejects server-level DDL targets. Every rejection is a 400 ApiException with its own code.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Tools;

internal static class SqlWorkbenchPolicy
{
    internal static SqlWorkbenchStatement Inspect(string sql, string sqlMode = "")
    {
        // The 64 KiB limit counts UTF-16 characters, not bytes.
        if (string.IsNullOrWhiteSpace(sql) || sql.Length > 65536 || sql.Contains('\0'))
        {
            throw new ApiException(400, "sql_text_invalid",
                "Wpisz jedno zapytanie SQL (maksymalnie 64 KiB).", null);
        }

        // The mode is the server's comma-separated SQL mode; with the empty default, backslashes
        // escape and double quotes delimit strings.
        var backslashEscapes = !sqlMode.Split(',').Contains("NO_BACKSLASH_ESCAPES", StringComparer.OrdinalIgnoreCase);
        var ansiQuotes = sqlMode.Split(',').Contains("ANSI_QUOTES", StringComparer.OrdinalIgnoreCase);
        var tokens = new List<(string T, int D)>();
        var depth = 0;
        var terminated = false;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c)) continue;
            // Following MySQL, "--" starts a comment only when whitespace follows it; the inner
            // loop stops on the newline, which the outer loop then skips.
            if (c == '#' || (c == '-' && i + 2 < sql.Length && sql[i + 1] == '-' && char.IsWhiteSpace(sql[i + 2])))
            {
                while (++i < sql.Length && sql[i] != '\n')
                {
                }

                continue;
            }

            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                if (i + 2 < sql.Length
                    && (sql[i + 2] == '!' || ((sql[i + 2] == 'M' || sql[i + 2] == 'm') && i + 3 < sql.Length && sql[i + 3] == '!')))
                {
                    throw new ApiException(400, "sql_executable_comment",
                        "Komentarze wykonujące SQL nie są obsługiwane w edytorze. Wpisz polecenie jawnie.", null);
                }

                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) throw Invalid();
                i = end + 1;
                continue;
            }

            // Only whitespace and comments may follow a ';', so "SELECT 1; -- done" passes and
            // "SELECT 1; SELECT 2" fails.
            if (terminated) throw new ApiException(400, "sql_multiple_statements",
                "Wykonuj jedno zapytanie naraz. Możesz zaznaczyć fragment w edytorze.", null);
            if (c == '@' && i + 1 < sql.Length && sql[i + 1] == '@')
            {
                // System variables such as @@autocommit are allowed; the second '@' is skipped and
                // the name is read as an ordinary word.
                i++;
                continue;
            }

            if (c == '?' || c == '@') throw new ApiException(400, "sql_parameter_required",
                "Zastąp parametry @nazwa lub ? konkretnymi wartościami SQL. Edytor nie przechowuje zmiennych sesyjnych użytkownika.", null);
            if (c == '\'' || c == '"' || c == '`')
            {
                var quote = c;
                var closed = false;
                // Backticks never take backslash escapes, and under ANSI_QUOTES neither do double
                // quotes, since both then quote identifiers.
                var escapable = backslashEscapes && quote != '`' && (!ansiQuotes || quote != '"');
                while (++i < sql.Length)
                {
                    if (escapable && sql[i] == '\\')
                    {
                        i++;
                        continue;
                    }

                    if (sql[i] != quote) continue;
                    // A doubled quote, as in 'it''s', is an escaped quote inside the literal.
                    if (i + 1 < sql.Length && sql[i + 1] == quote)
                    {
                        i++;
                        continue;
                    }

                    closed = true;
                    break;
                }

                if (!closed) throw Invalid();
            }
            else if (c == ';') terminated = true;
            else if (c == '(') depth++;
            else if (c == ')') { if (--depth < 0) throw Invalid(); }
            else if (char.IsAsciiLetter(c) || c == '_')
            {
                var word = new System.Text.StringBuilder();
                word.Append(c);
                while (i + 1 < sql.Length && (char.IsAsciiLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_')) word.Append(sql[++i]);
                // Words inside quotes or comments never reach here, so keywords there cannot
                // change the classification.
                tokens.Add((word.ToString().ToUpperInvariant(), depth));
            }
        }
        // Text consisting only of comments yields no words and is rejected.
        if (depth != 0 || tokens.Count == 0) throw Invalid();
        var first = tokens[0].T;
        // Only a verb at depth zero counts, so "WITH c AS (SELECT 1) DELETE FROM t" is a DELETE;
        // without one, the verb becomes "" and is rejected below.
        if (first == "WITH") first = tokens.Skip(1).FirstOrDefault(w => w.D == 0 && (w.T == "SELECT" || w.T == "INSERT" || w.T == "UPDATE" || w.T == "DELETE")).T ?? "";
        var readOnly = first is "SELECT" or "SHOW" or "EXPLAIN" or "DESCRIBE" or "DESC";
        // INTO OUTFILE or DUMPFILE at depth zero writes server files, so such a read is not
        // treated as safe.
        var safeRead = readOnly && !tokens.Any(w => w.D == 0 && w.T is "OUTFILE" or "DUMPFILE");
        var ddl = first is "CREATE" or "ALTER" or "DROP" or "TRUNCATE" or "RENAME";
        if (!readOnly && !ddl && first is not ("INSERT" or "UPDATE" or "DELETE" or "REPLACE"))
        {
            throw new ApiException(400, "sql_operation_unsupported",
                "Edytor obsługuje SELECT, SHOW, EXPLAIN, DESCRIBE oraz jawne operacje INSERT, UPDATE, DELETE, REPLACE i DDL. Polecenia sesji, użytkowników i skrypty wielopoleceniowe nie są obsługiwane.", null);
        }

        // Modifier words are skipped, so "DROP DATABASE IF EXISTS x" gives DATABASE and "CREATE OR
        // REPLACE VIEW v" gives VIEW; the result is only checked for DDL.
        var target = tokens.Skip(1).Where(w => w.D == 0).Select(w => w.T)
            .FirstOrDefault(w => w is not ("OR" or "REPLACE" or "TEMPORARY" or "IF" or "NOT" or "EXISTS"));
        if (ddl && target is "USER" or "ROLE" or "SERVER" or "DATABASE" or "SCHEMA" or "TABLESPACE")
            throw new ApiException(400, "sql_server_operation",
                "Edytor służy do obiektów otwartej bazy. Zarządzanie serwerem i kontami wykonaj narzędziem serwera.", null);
        return new SqlWorkbenchStatement(first, safeRead, ddl);
    }

    private static ApiException Invalid() => new(400, "sql_text_invalid",
        "Niepoprawnie domknięte cudzysłowy, komentarz lub nawiasy SQL.", null);
}
