using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
namespace RalroRen.Web.Database;

/// <summary>
/// Consumes the defined SQL v1 envelope and rewrites only supported schema references.
/// The parser treats body data as quoted/binary material; DEFINER attributes are removed only in object preamble.
/// </summary>
internal static class SqlBackupPreflight
{
    private const int MaximumTokens = 2_000_000;
    private const string SandboxMarker = "/*M!999999\\- enable the sandbox mode */";
    private enum Kind { Word, Identifier, String, Symbol }
    private readonly record struct Token(Kind Kind, int Start, int Length);
    private readonly record struct Edit(int Start, int Length, string Replacement);
    private sealed class UnsupportedSql(string message) : Exception(message);

    internal static PreparedSqlBackup Prepare(string input, string target)
    {
        // A leading byte-order mark would otherwise make the exact header comparison fail.
        if (input.StartsWith('\uFEFF')) input = input[1..];
        // The first line must equal the format header exactly, ignoring a trailing carriage
        // return; any other file is refused as a format error, not as unsupported content.
        var firstLine = input.IndexOf('\n'); if (firstLine < 0 || input[..firstLine].TrimEnd('\r') != "-- AsystentG5 SQL backup v1") throw BadFormat();
        var secondLine = input.IndexOf('\n', firstLine + 1); if (secondLine < 0) throw BadFormat();
        var metadata = input[(firstLine + 1)..secondLine].TrimEnd('\r'); if (!metadata.StartsWith("-- G5-Metadata: ", StringComparison.Ordinal)) throw BadFormat();
        // Header JSON uses web defaults (camelCase, case-insensitive names); a depth limit of 4
        // keeps the small metadata object from being deeply nested, and malformed JSON becomes the
        // same format error.
        DatabaseBackups.BackupHeader? decoded; try { decoded = JsonSerializer.Deserialize<DatabaseBackups.BackupHeader>(metadata["-- G5-Metadata: ".Length..], new JsonSerializerOptions(JsonSerializerDefaults.Web) { MaxDepth = 4 }); } catch (JsonException) { throw BadFormat(); }
        // The source name must be 1 to 64 characters with no control characters, and a missing
        // creation time is treated as an unreadable header.
        if (decoded is null || decoded.SourceDatabase is not { Length: > 0 and <= 64 } source || decoded.SourceDatabase.Any(char.IsControl) || decoded.CreatedAt == default) throw BadFormat();
        // The sandbox marker is accepted only directly after the metadata line and is cut off
        // before lexing, so it never becomes a statement.
        var sql = input[(secondLine + 1)..].StartsWith(SandboxMarker, StringComparison.Ordinal) ? input[(secondLine + 1 + SandboxMarker.Length)..] : input[(secondLine + 1)..];
        try
        {
            // Only the two known attachment policies are accepted; from here on every refusal is
            // returned as a readable result instead of an exception.
            if (decoded.AttachmentPolicy is not ("excluded" or "included")) throw new UnsupportedSql("Kopia używa nierozpoznanej reguły zapisu danych załączników.");
            var includesAttachmentData = decoded.AttachmentPolicy == "included";
            var tokens = Lex(sql);
            var edits = new List<Edit>();
            var tables = new HashSet<string>(StringComparer.Ordinal);
            var views = new HashSet<string>(StringComparer.Ordinal);
            var statementStart = 0;
            // The loop runs one step past the last token so that a final statement without a
            // trailing semicolon is still validated.
            for (var i = 0; i <= tokens.Count; i++)
            {
                if (i < tokens.Count && !Symbol(sql, tokens[i], ';')) continue;
                // Consecutive semicolons give empty ranges, which are skipped rather than
                // validated.
                if (i > statementStart) ValidateStatement(sql, tokens, statementStart, i, decoded, target, edits, tables, views);
                statementStart = i + 1;
            }
            // A file with no table or view definitions is refused even if every statement passed.
            if (tables.Count == 0 && views.Count == 0) throw new UnsupportedSql("Kopia nie zawiera obsługiwanej struktury tabel ani widoków.");
            // Every identifier that names the source database and is followed by a dot is pointed
            // at the target, so references inside view bodies are rewritten too, not only the
            // object names checked by ValidateStatement.
            for (var i = 0; i + 1 < tokens.Count; i++)
                if (IsIdentifier(tokens[i]) && Symbol(sql, tokens[i + 1], '.') && IdentifierText(sql, tokens[i]) == decoded.SourceDatabase) edits.Add(new Edit(tokens[i].Start, tokens[i].Length, DatabaseSession.Identifier(target)));
            // Edits are applied in one left-to-right pass; sorting by start then length lets a
            // zero-length insertion come before a replacement at the same position.
            var ordered = edits.OrderBy(e => e.Start).ThenBy(e => e.Length).ToArray();
            var output = new StringBuilder(sql.Length + 256);
            var cursor = 0;
            foreach (var edit in ordered)
            {
                // Overlapping edits cannot be applied unambiguously, so the whole backup is
                // refused rather than producing mixed output.
                if (edit.Start < cursor) throw new UnsupportedSql("Nie można jednoznacznie przekształcić definicji SQL.");
                output.Append(sql, cursor, edit.Start - cursor); output.Append(edit.Replacement); cursor = edit.Start + edit.Length;
            }
            output.Append(sql, cursor, sql.Length - cursor);
            // A name defined both as a table and as a view is counted only as a view.
            tables.ExceptWith(views);
            var notices = new List<string> { "Odtwarzanie obsługuje tabele InnoDB i widoki. Definery widoków są usuwane, a widoki działają jako SQL SECURITY INVOKER." };
            // For a backup without attachment data, the extra notice explains that dk_attachments
            // arrives with structure only.
            if (!includesAttachmentData && tables.Any(name => name.Equals("dk_attachments", StringComparison.OrdinalIgnoreCase))) notices.Add("Starsza kopia zawiera tylko strukturę tabeli dk_attachments. W pliku nie ma jej rekordów ani danych binarnych.");
            return new PreparedSqlBackup(decoded.SourceDatabase, true, output.ToString(), tables.Count, views.Count, notices) { IncludesAttachmentRows = includesAttachmentData };
        }
        catch (UnsupportedSql ex) { return new PreparedSqlBackup(decoded.SourceDatabase, false, null, 0, 0, [ex.Message]); }
    }
    private static ApiException BadFormat() => new(422, "backup_format_unsupported", "Wybierz kopię SQL utworzoną przez Meteoryt Desktop (format SQL v1). Standardowe pliki SQL wymagają osobnego, zgodnego narzędzia odtwarzania.");
    private static bool IsIdentifier(Token token) => token.Kind is Kind.Identifier or Kind.Word;
    /// <summary>
    /// Normalizes each statement to its tokens; comments between tokens are dropped, so text inside
    /// executable comments is kept but their markers are not.
    /// </summary>
    internal static IEnumerable<string> Statements(string sql)
    {
        // Split only at top-level semicolons; gaps between tokens that are not plain whitespace become a single space.
        var tokens = Lex(sql);
        var start = 0;
        for (var i = 0; i <= tokens.Count; i++)
        {
            if (i < tokens.Count && !Symbol(sql, tokens[i], ';')) continue;
            if (i > start) { var text = new StringBuilder(); for (var j = start; j < i; j++) { if (j > start) { var gap = tokens[j - 1]; text.Append(sql.AsSpan(gap.Start + gap.Length, tokens[j].Start - gap.Start - gap.Length) is var gapText && gapText.IsWhiteSpace() ? gapText : " ".AsSpan()); } text.Append(sql, tokens[j].Start, tokens[j].Length); } yield return text.ToString(); }
            start = i + 1;
        }
    }
    /// <summary>
    /// Only a counter at parenthesis depth zero is removed, so a column option with the same word
    /// inside the column list stays, and only the first match is removed.
    /// </summary>
    internal static string TableSchemaIdentity(string sql)
    {
        // Drops the top-level AUTO_INCREMENT counter so that otherwise identical DDL compares equal.
        var tokens = Lex(sql); var depth = 0;
        for (var i = 0; i < tokens.Count; i++)
        {
            if (Symbol(sql, tokens[i], '(')) depth++;
            else if (Symbol(sql, tokens[i], ')')) depth--;
            else if (depth == 0 && Word(sql, tokens[i], "AUTO_INCREMENT") && i + 2 < tokens.Count && Symbol(sql, tokens[i + 1], '=') && tokens[i + 2].Kind == Kind.Word && sql.AsSpan(tokens[i + 2].Start, tokens[i + 2].Length).IndexOfAnyExceptInRange('0', '9') < 0)
                return sql.Remove(tokens[i].Start, tokens[i + 2].Start + tokens[i + 2].Length - tokens[i].Start);
        }
        return sql;
    }
    private static bool Word(string source, Token token, string expected) => token.Kind == Kind.Word && token.Length == expected.Length && source.AsSpan(token.Start, token.Length).Equals(expected, StringComparison.OrdinalIgnoreCase);
    private static bool Symbol(string source, Token token, char expected) => token.Kind is Kind.Symbol && token.Length == 1 && source[token.Start] == expected;
    /// <summary>
    /// Backquoted names lose their outer quotes and doubled backquotes become one; plain words are
    /// returned as written.
    /// </summary>
    private static string IdentifierText(string source, Token token) => token.Kind == Kind.Identifier ? source.Substring(token.Start + 1, token.Length - 2).Replace("``", "`", StringComparison.Ordinal) : source.Substring(token.Start, token.Length);
    private static List<Token> Lex(string source)
    {
        var result = new List<Token>();
        // Scans the range begin to end so that the body of an executable comment is lexed as if it
        // were ordinary SQL.
        void Scan(int begin, int end, int recursion)
        {
            // Limits recursion depth for nested executable comments.
            if (recursion > 4) throw new UnsupportedSql("Zagnieżdżone komentarze SQL nie są obsługiwane.");
            // Conditional comment bodies are scanned recursively.
            var index = begin;
            while (index < end)
            {
                if (char.IsWhiteSpace(source[index])) { index++; continue; }
                if (source[index] == '\0') throw new UnsupportedSql("Nieprawidłowe znaki w pliku SQL.");
                // A double dash starts a comment only when followed by whitespace or the end of
                // the range, so an expression such as 1--1 stays code.
                if (source[index] == '#' || (source[index] == '-' && index + 1 < end && source[index + 1] == '-' && (index + 2 == end || char.IsWhiteSpace(source[index + 2])))) { var next = source.IndexOf('\n', index); index = next < 0 || next >= end ? end : next + 1; continue; }
                if (source[index] == '/' && index + 1 < end && source[index + 1] == '*')
                {
                    var close = source.IndexOf("*/", index + 2, StringComparison.Ordinal); if (close < 0 || close >= end) throw new UnsupportedSql("Niedomknięty komentarz SQL.");
                    // Plain comments are skipped, but bodies starting with ! or M! run on the
                    // server, so their version digits are skipped and the rest is validated like
                    // other SQL.
                    var contentStart = index + 2; if (contentStart < close && source[contentStart] == '!') contentStart++; else if (contentStart + 1 < close && source[contentStart] == 'M' && source[contentStart + 1] == '!') contentStart += 2; else { index = close + 2; continue; }
                    while (contentStart < close && char.IsDigit(source[contentStart])) contentStart++; Scan(contentStart, close, recursion + 1); index = close + 2; continue;
                }
                var start = index; var quote = source[index++];
                var isQuoted = quote is '\'' or '"' or '`';
                if (isQuoted)
                {
                    var kind = quote == '`' ? Kind.Identifier : Kind.String; var closed = false;
                    while (index < end)
                    {
                        // A doubled quote character is an escaped quote and keeps the token open.
                        if (source[index] == quote) { index++; if (index < end && source[index] == quote) { index++; continue; } closed = true; break; }
                        // A backslash escapes the next character in string literals but not in
                        // backquoted identifiers, matching the default quoting mode that SET
                        // statements are required to keep.
                        if (source[index] == '\\' && quote != '`') { if (index + 1 >= end) throw new UnsupportedSql("Niedomknięta wartość tekstowa SQL."); index += 2; } else index++;
                    }
                    if (!closed) throw new UnsupportedSql("Niedomknięta wartość lub identyfikator SQL.");
                    // The token limit bounds memory for very large files; the same check guards
                    // unquoted tokens below.
                    if (result.Count == MaximumTokens) throw new UnsupportedSql("Plik SQL przekracza obsługiwany limit analizy: 2 000 000 elementów SQL. Użyj narzędzia odtwarzania serwera bazy danych.");
                    result.Add(new Token(kind, start, index - start)); continue;
                }
                // Words include digits, $ and @, so numbers and user or system variable names such
                // as @@GLOBAL form single tokens; any other character becomes a one-character
                // symbol.
                if (char.IsLetterOrDigit(quote) || quote is '_' or '$' or '@') { while (index < end && (char.IsLetterOrDigit(source[index]) || source[index] is '_' or '$' or '@')) index++; }
                if (result.Count == MaximumTokens) throw new UnsupportedSql("Plik SQL przekracza obsługiwany limit analizy: 2 000 000 elementów SQL. Użyj narzędzia odtwarzania serwera bazy danych.");
                var tokenKind = char.IsLetterOrDigit(quote) || quote is '_' or '$' or '@' ? Kind.Word : Kind.Symbol;
                result.Add(new Token(tokenKind, start, index - start));
            }
        }
        Scan(0, source.Length, 0);
        return result;
    }
    /// <summary>
    /// Rejects anything outside the supported statement kinds and records the edits that point
    /// tables at the target and make views run with the caller's rights.
    /// </summary>
    private static void ValidateStatement(string sql, List<Token> tokens, int start, int end, DatabaseBackups.BackupHeader header, string target, List<Edit> edits, HashSet<string> tables, HashSet<string> views)
    {
        var source = header.SourceDatabase;
        // The stack holds one entry per open parenthesis, the word before it or null, so its count
        // is the current nesting depth.
        var expressionKeywords = new Stack<string>();
        var fromClauses = new List<FromClause>();
        for (var i = start; i < end; i++)
        {
            // A subquery in parentheses satisfies a pending table slot, so the following words are
            // not read as a table name.
            if (Symbol(sql, tokens[i], '(') && i + 1 < end && Word(sql, tokens[i + 1], "SELECT")) foreach (var clause in fromClauses.Where(c => c.ExpectsTable && c.GroupDepth == expressionKeywords.Count)) clause.ExpectsTable = false;
            // A non-subquery parenthesis inside a FROM list, such as a grouped join, moves that
            // clause one level deeper.
            if (Symbol(sql, tokens[i], '(') && !(i + 1 < end && Word(sql, tokens[i + 1], "SELECT"))) foreach (var clause in fromClauses.Where(c => c.ExpectsTable && c.GroupDepth == expressionKeywords.Count)) clause.GroupDepth++;
            if (Symbol(sql, tokens[i], '(')) expressionKeywords.Push(i > start && tokens[i - 1].Kind == Kind.Word ? IdentifierText(sql, tokens[i - 1]).ToUpperInvariant() : null);
            if (Symbol(sql, tokens[i], ')'))
            {
                if (expressionKeywords.Count == 0) throw new UnsupportedSql("Niezgodne nawiasy SQL.");
                // Closing a parenthesis ends any FROM clause opened inside it.
                fromClauses.RemoveAll(clause => clause.QueryDepth == expressionKeywords.Count);
                foreach (var clause in fromClauses.Where(c => c.GroupDepth == expressionKeywords.Count && c.GroupDepth > c.QueryDepth)) { clause.GroupDepth--; clause.ExpectsTable = false; }
                expressionKeywords.Pop();
            }
            // FROM inside EXTRACT, TRIM or SUBSTRING is function syntax, not a table list.
            var opensFrom = Word(sql, tokens[i], "FROM") && (!expressionKeywords.TryPeek(out var functionName) || functionName is not ("EXTRACT" or "TRIM" or "SUBSTRING"));
            var opensJoin = Word(sql, tokens[i], "JOIN");
            if (opensFrom || opensJoin)
            {
                var existingClause = fromClauses.LastOrDefault(c => c.GroupDepth == expressionKeywords.Count); if (existingClause is null) fromClauses.Add(new FromClause(expressionKeywords.Count)); else existingClause.ExpectsTable = true;
            }
            if (Symbol(sql, tokens[i], ',')) foreach (var clause in fromClauses.Where(c => c.GroupDepth == expressionKeywords.Count)) clause.ExpectsTable = true;
            if (Word(sql, tokens[i], "WHERE") || Word(sql, tokens[i], "GROUP") || Word(sql, tokens[i], "HAVING") || Word(sql, tokens[i], "ORDER") || Word(sql, tokens[i], "LIMIT") || Word(sql, tokens[i], "UNION") || Word(sql, tokens[i], "WINDOW")) fromClauses.RemoveAll(c => c.GroupDepth == expressionKeywords.Count);
            // The identifier that fills a table slot is checked by ObjectName, which refuses
            // references to databases other than source or target.
            if (!opensFrom && !opensJoin && IsIdentifier(tokens[i])) foreach (var clause in fromClauses.Where(c => c.ExpectsTable && c.GroupDepth == expressionKeywords.Count)) { ObjectName(sql, tokens, i, end, source, target); clause.ExpectsTable = false; }
            if (Word(sql, tokens[i], "REFERENCES") && i + 1 < end) ObjectName(sql, tokens, i + 1, end, source, target);
            if (Symbol(sql, tokens[i], '\\')) throw new UnsupportedSql("Polecenia klienta MariaDB nie są dozwolone w odtwarzanym SQL.");
            if ((Word(sql, tokens[i], "LOAD_FILE") || Word(sql, tokens[i], "SYS_EXEC") || Word(sql, tokens[i], "SYS_EVAL"))) throw new UnsupportedSql("Funkcje korzystające z plików lub systemu nie są dozwolone w odtwarzanym SQL.");
            if (Word(sql, tokens[i], "ENGINE") && i + 2 < end && Symbol(sql, tokens[i + 1], '=') && !Word(sql, tokens[i + 2], "INNODB")) throw new UnsupportedSql("Odtwarzanie SQL w aplikacji obsługuje wyłącznie tabele InnoDB. Ten plik wymaga narzędzia serwera bazy danych.");
            if ((Word(sql, tokens[i], "DATA") || Word(sql, tokens[i], "INDEX")) && i + 1 < end && Word(sql, tokens[i + 1], "DIRECTORY")) throw new UnsupportedSql("Zewnętrzne katalogi danych nie są obsługiwane.");
        }
        if (expressionKeywords.Count != 0) throw new UnsupportedSql("Niezgodne nawiasy SQL.");
        var first = tokens[start];
        // A bare COMMIT is allowed so that transaction-wrapped dumps pass.
        if (Word(sql, first, "COMMIT") && end - start == 1) return;
        if (Word(sql, first, "CREATE"))
        {
            var objectIndex = -1;
            for (var i = start + 1; i < end; i++)
            {
                // Routines, triggers and events are refused even when the word appears before
                // TABLE or VIEW in the preamble.
                if (Word(sql, tokens[i], "TRIGGER") || Word(sql, tokens[i], "PROCEDURE") || Word(sql, tokens[i], "FUNCTION") || Word(sql, tokens[i], "EVENT")) throw new UnsupportedSql("Kopia zawiera triggery, procedury, funkcje lub zdarzenia. Pełny SQL można zapisać, lecz odtwarzanie tych obiektów nie jest jeszcze obsługiwane.");
                if (Word(sql, tokens[i], "TABLE") || Word(sql, tokens[i], "VIEW")) { objectIndex = i; break; }
                if (Word(sql, tokens[i], "DATABASE") || Word(sql, tokens[i], "USER") || Word(sql, tokens[i], "SERVER") || Word(sql, tokens[i], "ROLE")) throw new UnsupportedSql("Kopia zawiera nieobsługiwane polecenie CREATE.");
            }
            if (objectIndex < 0) throw new UnsupportedSql("Nieobsługiwane polecenie CREATE w kopii.");
            var name = ObjectName(sql, tokens, objectIndex + 1, end, source, target);
            if (Word(sql, tokens[objectIndex], "VIEW"))
            {
                views.Add(name);
                var hasSecurity = false;
                for (var i = start + 1; i < objectIndex; i++)
                {
                    if (Word(sql, tokens[i], "DEFINER") && i + 1 < objectIndex && Symbol(sql, tokens[i + 1], '='))
                    {
                        // DEFINER must be followed by a value; a symbol there means a form the
                        // remover cannot bound.
                        var value = i + 2; if (value >= objectIndex || tokens[value].Kind is Kind.Symbol) throw new UnsupportedSql("Nieobsługiwany format DEFINER.");
                        // Covers CURRENT_USER() and user@host forms, so the removed span ends at
                        // the last token of the value.
                        if (Word(sql, tokens[value], "CURRENT_USER") && value + 2 < objectIndex && Symbol(sql, tokens[value + 1], '(') && Symbol(sql, tokens[value + 2], ')')) value += 2;
                        else if (value + 2 < objectIndex && Word(sql, tokens[value + 1], "@") && tokens[value + 2].Kind is not Kind.Symbol) value += 2;
                        edits.Add(new Edit(tokens[i].Start, tokens[value].Start + tokens[value].Length - tokens[i].Start, "")); i = value;
                    }
                    else if (Word(sql, tokens[i], "SQL") && i + 2 < objectIndex && Word(sql, tokens[i + 1], "SECURITY"))
                    {
                        if (!Word(sql, tokens[i + 2], "DEFINER") && !Word(sql, tokens[i + 2], "INVOKER")) throw new UnsupportedSql("Nieobsługiwany format SQL SECURITY.");
                        // Any existing SQL SECURITY value is replaced with INVOKER.
                        edits.Add(new Edit(tokens[i + 2].Start, tokens[i + 2].Length, "INVOKER")); hasSecurity = true; i += 2;
                    }
                }
                // Without an explicit clause, INVOKER is inserted right before VIEW.
                if (!hasSecurity) edits.Add(new Edit(tokens[objectIndex].Start, 0, "SQL SECURITY INVOKER "));
            }
            else tables.Add(name);
            return;
        }
        if (Word(sql, first, "INSERT"))
        {
            var inside = start + 1; if (inside >= end || !Word(sql, tokens[inside], "INTO")) throw new UnsupportedSql("Nieobsługiwane polecenie INSERT.");
            var table = ObjectName(sql, tokens, inside + 1, end, source, target);
            // Rows for dk_attachments contradict a header that declares attachment data excluded.
            if (header.AttachmentPolicy == "excluded" && table.Equals("dk_attachments", StringComparison.OrdinalIgnoreCase)) throw new UnsupportedSql("Kopia deklaruje brak danych załączników, ale zawiera wiersze tabeli dk_attachments.");
            var values = -1; for (var i = inside + 1; i < end; i++) if (Word(sql, tokens[i], "VALUES")) { values = i; break; }
            if (values < 0) throw new UnsupportedSql("Odtwarzanie obsługuje wyłącznie INSERT z wartościami zapisanymi w kopii.");
            // After VALUES only literals, signs, separators and literal prefixes are allowed, so
            // no function call or subquery can run.
            for (var i = values + 1; i < end; i++)
            {
                var token = tokens[i]; if (token.Kind is Kind.String) continue;
                if (token.Kind == Kind.Symbol && "(),.+-".Contains(sql[token.Start])) continue;
                if (token.Kind == Kind.Word && (char.IsDigit(sql[token.Start]) || Word(sql, token, "NULL") || Word(sql, token, "DEFAULT") || Word(sql, token, "TRUE") || Word(sql, token, "FALSE") || Word(sql, token, "X") || Word(sql, token, "_BINARY") || Word(sql, token, "_UTF8MB4") || Word(sql, token, "_UTF8"))) continue;
                throw new UnsupportedSql("Wyrażenia wykonywalne w wartościach INSERT nie są obsługiwane.");
            }
            return;
        }
        if (Word(sql, first, "SET"))
        {
            for (var i = start + 1; i < end; i++)
            {
                // Parentheses are refused so that no function call or subquery can run inside a
                // SET statement.
                if (Word(sql, tokens[i], "GLOBAL") || Word(sql, tokens[i], "@@GLOBAL") || Word(sql, tokens[i], "PERSIST") || Word(sql, tokens[i], "PASSWORD") || Symbol(sql, tokens[i], '(') || Symbol(sql, tokens[i], ')')) throw new UnsupportedSql("Nieobsługiwane globalne lub wykonywalne polecenie SET.");
                // Quoting modes that would change how the lexer reads backslashes or double quotes
                // are refused, because the lexer assumes the default rules.
                if (tokens[i].Kind == Kind.String) { var literal = sql.AsSpan(tokens[i].Start, tokens[i].Length); if (literal.Contains("NO_BACKSLASH_ESCAPES".AsSpan(), StringComparison.OrdinalIgnoreCase) || literal.Contains("ANSI_QUOTES".AsSpan(), StringComparison.OrdinalIgnoreCase)) throw new UnsupportedSql("Tryb cytowania SQL tej kopii nie jest obsługiwany."); }
            }
            return;
        }
        // DROP and ALTER are allowed only on tables or views, and only if their name stays in the
        // source or target database.
        if (Word(sql, first, "DROP") && start + 1 < end && (Word(sql, tokens[start + 1], "TABLE") || Word(sql, tokens[start + 1], "VIEW"))) { ObjectName(sql, tokens, start + 2, end, source, target); return; }
        if (Word(sql, first, "ALTER") && start + 1 < end && Word(sql, tokens[start + 1], "TABLE")) { ObjectName(sql, tokens, start + 2, end, source, target); return; }
        if ((Word(sql, first, "LOCK") || Word(sql, first, "UNLOCK")) && start + 1 < end && Word(sql, tokens[start + 1], "TABLES")) return;
        throw new UnsupportedSql("Kopia zawiera polecenie spoza obsługiwanego formatu tabel i widoków (w tym USE, DELIMITER, procedury lub zdarzenia).");
    }
    private static string ObjectName(string sql, List<Token> tokens, int index, int end, string source, string target)
    {
        while (index < end && (Word(sql, tokens[index], "IF") || Word(sql, tokens[index], "NOT") || Word(sql, tokens[index], "EXISTS"))) index++;
        if (index >= end || !IsIdentifier(tokens[index])) throw new UnsupportedSql("Brak jednoznacznej nazwy obiektu SQL.");
        var name = IdentifierText(sql, tokens[index]);
        if (index + 2 < end && Symbol(sql, tokens[index + 1], '.'))
        {
            // A qualified name may name only the source or the target database; the returned name
            // never contains the database part.
            if (name != source && name != target) throw new UnsupportedSql("Polecenie odwołuje się do innej bazy danych.");
            if (!IsIdentifier(tokens[index + 2])) throw new UnsupportedSql("Nieprawidłowa kwalifikowana nazwa obiektu.");
            name = IdentifierText(sql, tokens[index + 2]);
        }
        return name;
    }
    private sealed class FromClause(int depth) { public int QueryDepth { get; } = depth; public int GroupDepth { get; set; } = depth; public bool ExpectsTable { get; set; } = true; }
}
