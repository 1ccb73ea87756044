/*
 * Implements the core helpers of the Pascal database host. Values are turned into invariant text
 * or integers, and database calls run inside a wrapper that turns errors into
 * PascalRuntimeException and records them. Recorded failures go to context.HostValues: a rollback
 * flag plus the first failure's code, SQL code, SQLSTATE, unit, routine and position under
 * "database:" keys, which SourceAbortFailure later reads back to build the abort diagnostic. The
 * rest soft-deletes rows, scans SQL for table and alias references, rewrites specific Presta
 * reads, and opens external and Access databases. _prestaProfile is set by a profile read and must
 * be set before a scoped product read.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>
    /// Arm order matters: DateTime is IFormattable, so it must match before the IFormattable arm to
    /// get PrestaOrderDateFormat. An invalid MySqlDateTime, such as a zero date, gives a fixed zero
    /// string instead of throwing. Numbers use the invariant culture, so 1.5 always gives "1.5".
    /// </summary>
    internal static string Text(object? value) => value switch
    {
        null or DBNull or PascalNil => "",
        DateTime date => date.ToString(PrestaOrderDateFormat, CultureInfo.InvariantCulture),
        MySqlDateTime sourceDateTime => sourceDateTime.IsValidDateTime
            ? sourceDateTime.GetDateTime().ToString(
                PrestaOrderDateFormat,
                CultureInfo.InvariantCulture)
            : "0000-00-00 00:00:00",
        bool boolean => boolean ? "1" : "0",
        byte[] bytes => Encoding.UTF8.GetString(bytes),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Parses the Text form, so any value that does not read as a whole number yields fallback. For
    /// example "12" gives 12, true gives "1" and so 1, "1.5" or null (empty text) give fallback.
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign.
    /// </summary>
    internal static int Integer(object? value, int fallback = 0)
    {
        return int.TryParse(
            Text(value),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Runs operation and records any failure through RememberSourceFailure before it leaves.
    /// Pascal errors keep their type, integrity ApiExceptions and MySQL errors are wrapped, and any
    /// other exception passes through unrecorded.
    /// </summary>
    internal T DatabaseOperation<T>(Func<T> operation)
    {
        try
        {
            return operation();
        }
        catch (PascalRuntimeException error)
        {
            // Only the first diagnostic is recorded; a truncation code is tagged with SQL code
            // 1260 so the abort message can report it.
            var diagnostic = error.Diagnostics.FirstOrDefault();
            RememberSourceFailure(
                diagnostic,
                diagnostic?.Code == "sql_result_truncated" ? 1260 : null);
            throw;
        }
        catch (RalroRen.Web.Database.ApiException error)
            when (MySqlReadDiagnostics.IsIntegrityFailure(error.Code))
        {
            // Only ApiException codes that MySqlReadDiagnostics classes as integrity failures
            // reach here; the original exception is kept as the inner exception.
            var diagnostic = new PascalDiagnostic(error.Code, error.Message);
            RememberSourceFailure(
                diagnostic,
                error.Code == "sql_result_truncated" ? 1260 : null);
            throw new PascalRuntimeException(
                diagnostic, error);
        }
        catch (MySqlConnector.MySqlException error)
        {
            // The MySQL error number and SQLSTATE are recorded together with a generic
            // host_database diagnostic.
            RememberSourceFailure(
                new PascalDiagnostic("host_database", "Błąd źródłowej operacji SQL."),
                error.Number,
                error.SqlState);
            // SQLSTATE is placed in the message only when it is exactly five ASCII letters or
            // digits; anything else reads "unknown".
            var sqlState = error.SqlState is { Length: 5 } && error.SqlState.All(char.IsAsciiLetterOrDigit)
                ? error.SqlState
                : "unknown";
            throw new PascalRuntimeException(
                new PascalDiagnostic(
                    "host_database",
                    "Błąd źródłowej operacji SQL: kod "
                    + error.Number.ToString(CultureInfo.InvariantCulture)
                    + ", SQLSTATE " + sqlState + "."),
                error);
        }
    }

    /// <summary>
    /// Returns rather than throws, so callers write "throw Failure(...)" and the compiler sees the
    /// branch end.
    /// </summary>
    internal static PascalRuntimeException Failure(string message)
    {
        return new PascalRuntimeException(new PascalDiagnostic(
            "host_database",
            message));
    }

    internal DateTime Now => context.LocalNow();

    /// <summary>
    /// Throws when no login identity is present; BranchId instead falls back to "0".
    /// </summary>
    internal string UserId => context.LoginIdentity?.UserId
        ?? throw Failure("Brakuje tożsamości użytkownika.");

    internal string BranchId => context.LoginIdentity?.BranchId ?? "0";

    /// <summary>
    /// Soft-deletes one row by setting row_status to -2. Arguments must be exactly a table
    /// identifier and an id. NumberStyles.None accepts digits only, so "42" passes while "-1", "+5"
    /// or " 42" are rejected, as is 0.
    /// </summary>
    private bool DeleteSourceRow(IReadOnlyList<object> args)
    {
        if (args.Count != 2 || !FormCatalog.ValidIdentifier(Text(args[0]))
            || !long.TryParse(Text(args[1]), NumberStyles.None, CultureInfo.InvariantCulture, out long recordId) || recordId <= 0)
        {
            throw Failure("DeleteRow wymaga nazwy tabeli i dodatniego identyfikatora rekordu.");
        }

        string table = Text(args[0]);
        // The id is rebuilt from the parsed long, so only digits reach the concatenated SQL.
        string id = recordId.ToString(CultureInfo.InvariantCulture);
        return DatabaseOperation(() =>
        {
            RequireWrite();
            // The row_status<>-2 guard makes a repeat delete affect zero rows, which then skips
            // the audit record below.
            string sql = "UPDATE " + Identifier(table) + " SET row_status=-2 WHERE id=" + id
                + " AND (row_status IS NULL OR row_status<>-2)";
            Check(sql, true);
            bool hasStatusColumn = ColumnsCore(table).TryGetValue("row_status", out string? statusType);
            // The base type is the text before the first '(' or space, so "int(11) unsigned" gives
            // "int" and is then refused by the unsigned check, while "tinyint(4)" passes. A signed
            // type is required because -2 is stored.
            string normalizedStatusType = statusType?.Split(['(', ' '])[0] ?? "";
            if (!hasStatusColumn || normalizedStatusType is not ("tinyint" or "smallint" or "mediumint" or "int" or "bigint")
                || statusType!.Contains("unsigned", StringComparison.OrdinalIgnoreCase))
            {
                throw Failure("DeleteRow wymaga pola row_status o całkowitym typie ze znakiem.");
            }
            PascalLoginIdentity identity = context.LoginIdentity
                ?? throw Failure("DeleteRow wymaga zalogowanego użytkownika.");
            // The before-delete audit capture runs before the update; a null result means no audit
            // entry is written afterwards.
            long? beforeDeleteId = LegacyRecordAudit.CaptureAsync(connection, transaction, info.Database, false, cancellationToken)
                .GetAwaiter().GetResult();
            // Counts as deleted only when ExecuteCore reports a non-zero affected-row count.
            bool updated = ExecuteCore(sql) != 0;
            if (updated && beforeDeleteId is not null)
            {
                // The audit identity pairs the user id with the login read from dk_users for that
                // id.
                ApplicationIdentity app = new(identity.UserId, ReadInfo("dk_users", "login", identity.UserId));
                LegacyRecordAudit.RecordAsync(
                    connection, transaction, info.Database, beforeDeleteId,
                    app, identity.BranchId, table, id, "",
                    false, true, cancellationToken, 3).GetAwaiter().GetResult();
            }
            // Returns true even when no row changed, such as an already deleted or missing id.
            return true;
        });
    }

    /// <summary>
    /// Finds a MySqlException either as the error itself or as its direct inner exception. The
    /// diagnostic code comes from an ApiException or from the first Pascal diagnostic, else
    /// schema_payment_reset.
    /// </summary>
    internal void RememberSchemaResetFailure(Exception error)
    {
        MySqlException? mysql = error as MySqlException
            ?? error.InnerException as MySqlException;
        string? original = error is ApiException api
            ? api.Code
            : error is PascalRuntimeException runtime
                ? runtime.Diagnostics.FirstOrDefault()?.Code
                : null;
        RememberSourceFailure(
            new PascalDiagnostic(original ?? "schema_payment_reset", "Nie przywrócono form płatności."),
            mysql?.Number,
            mysql?.SqlState);
    }

    private void RememberSourceFailure(
        PascalDiagnostic? diagnostic,
        int? sqlCode = null,
        string? sqlState = null)
    {
        // Outside a writable source transaction only incomplete-result guards
        // and quoting-mode refusals require a rollback.
        bool explicitTransactionBoundary = allowWrite && transaction is not null;
        // Example: a plain read error outside a writable transaction returns here without marking
        // rollback, but a GROUP_CONCAT incompleteness refusal still marks it.
        string? observedCode = diagnostic?.Code;
        if (!explicitTransactionBoundary
            && !SourceGroupConcatRead.RefusesIncompleteResult(observedCode)
            && observedCode != "source_sql_quoting_mode")
        {
            return;
        }

        // The rollback flag is set on every qualifying failure. The detail keys below are written
        // once, because the presence of the Code key marks that a first failure is already stored.
        context.HostValues["database:rollbackRequired"] = "true";
        if (context.HostValues.ContainsKey("database:firstFailure:Code"))
        {
            return;
        }

        // The active host call site fills in unit, routine, line and column when the diagnostic
        // lacks them.
        PascalHostCallSite? site = context.ActiveHostCallSite;
        // A code over 100 characters or with characters other than ASCII letters, digits or
        // underscore is stored as host_database.
        context.HostValues["database:firstFailure:Code"] =
            SafeName(diagnostic?.Code, 100) ?? "host_database";
        // Zero or negative SQL codes are not stored, so SourceAbortFailure reads them back as 0
        // and treats them as absent.
        if (sqlCode is > 0)
        {
            context.HostValues["database:firstFailure:SqlCode"] =
                sqlCode.Value.ToString(CultureInfo.InvariantCulture);
        }
        if (sqlState is { Length: 5 } && sqlState.All(char.IsAsciiLetterOrDigit))
        {
            context.HostValues["database:firstFailure:SqlState"] = sqlState;
        }
        string? unit = SafeName(diagnostic?.UnitName ?? site?.UnitName, 150);
        if (unit is not null)
        {
            context.HostValues["database:firstFailure:Unit"] = unit;
        }
        string? routine = SafeName(diagnostic?.Routine ?? site?.Routine, 100);
        if (routine is not null)
        {
            context.HostValues["database:firstFailure:Routine"] = routine;
        }
        // A column subject is kept only for the two schema codes, and only in table.column form.
        if (diagnostic is { Code: "schema_column_conversion_review" or "schema_column_add" }
            && SafeColumn(diagnostic.Subject) is { } subject)
        {
            context.HostValues["database:firstFailure:ColumnSubject"] = subject;
        }
        // Uses the diagnostic line when positive, otherwise the call-site line, otherwise 0; the
        // column below follows the same rule.
        context.HostValues["database:firstFailure:Line"] =
            (diagnostic?.Line > 0 ? diagnostic.Line : site?.Line ?? 0)
            .ToString(CultureInfo.InvariantCulture);
        context.HostValues["database:firstFailure:Column"] =
            (diagnostic?.Column > 0 ? diagnostic.Column : site?.Column ?? 0)
            .ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the exception that reports the first recorded source failure,
    /// keeping its original diagnostic or SQL error.
    /// </summary>
    public static PascalRuntimeException SourceAbortFailure(PascalExecutionContext context)
    {
        // A missing or invalid stored code falls back to source_transaction_rollback; missing
        // line, column or SQL code read as 0 through Integer.
        string code = SafeName(context.HostValues.GetValueOrDefault(
            "database:firstFailure:Code"), 100)
            ?? "source_transaction_rollback";
        int lineNumber = Integer(context.HostValues.GetValueOrDefault(
            "database:firstFailure:Line"));
        int columnNumber = Integer(context.HostValues.GetValueOrDefault(
            "database:firstFailure:Column"));
        int sqlCode = Integer(context.HostValues.GetValueOrDefault(
            "database:firstFailure:SqlCode"));
        string? sqlState = context.HostValues.GetValueOrDefault(
            "database:firstFailure:SqlState");
        // The stored SQLSTATE is checked again with the same five-character rule; an invalid one
        // becomes null and prints as "unknown".
        sqlState = sqlState is { Length: 5 } && sqlState.All(char.IsAsciiLetterOrDigit)
            ? sqlState
            : null;
        string? subject = code is "schema_column_conversion_review" or "schema_column_add"
            ? SafeColumn(context.HostValues.GetValueOrDefault(
                "database:firstFailure:ColumnSubject"))
            : null;
        // The first matching arm wins. schema_column_add with a subject gets the add message,
        // while schema_column_conversion_review with a subject falls to the second subject arm.
        // Only codes left over with a positive SQL code get the SQL message, for example code 1234
        // and SQLSTATE 23000 give "kod 1234, SQLSTATE 23000".
        string message = code switch
        {
            "sql_result_truncated" =>
                "Przerwano operację po obcięciu wyniku GROUP_CONCAT (ostrzeżenie 1260). Nie opublikowano niekompletnego wyniku.",
            "sql_warning_diagnostics_incomplete" =>
                "Przerwano operację, ponieważ nie można potwierdzić kompletności wyniku GROUP_CONCAT.",
            "source_sql_quoting_mode" =>
                "Przerwano operację: tryb cytowania sesji SQL nie jest zgodny ze źródłowym zapytaniem zawierającym odwrotny ukośnik (NO_BACKSLASH_ESCAPES).",
            "schema_column_add" when subject is not null =>
                "Nie dodano kolumny " + subject + ". Zapis bieżącego segmentu został wycofany.",
            _ when subject is not null =>
                "Kolumna " + subject + " wymaga odrębnej migracji typu. Zapis nie został zatwierdzony.",
            _ when code.StartsWith("child_afteradd_", StringComparison.Ordinal) =>
                "Funkcja onafteradd przechwyciła odmowę zapisu lub nieobsługiwanej operacji (" + code
                + "). Wycofano cały wybór; sprawdź wskazaną funkcję i zakres jej SQL.",
            _ when code.StartsWith("child_inline_", StringComparison.Ordinal) =>
                "Funkcja edycji komórki przechwyciła odmowę zapisu (" + code
                + "). Wycofano zmiany. Sprawdź zakres SQL wskazanej funkcji.",
            _ when sqlCode > 0 =>
                "Źródłowy zapis wymaga wycofania po błędzie SQL: kod "
                + sqlCode.ToString(CultureInfo.InvariantCulture)
                + ", SQLSTATE " + (sqlState ?? "unknown") + ".",
            _ => "Źródłowy skrypt wycofał operację lub przechwycił jej błąd. Zapis nie został zatwierdzony."
        };
        PascalDiagnostic diagnostic = new(
            code,
            message,
            lineNumber,
            columnNumber,
            SafeName(context.HostValues.GetValueOrDefault("database:firstFailure:Routine"), 100),
            SafeName(context.HostValues.GetValueOrDefault("database:firstFailure:Unit"), 150))
        {
            Subject = subject
        };
        // An inner PascalDatabaseAbortException carrying the SQL code and SQLSTATE is attached
        // only when a positive SQL code was stored.
        return new PascalRuntimeException(
            diagnostic,
            sqlCode > 0
                ? new PascalDatabaseAbortException(sqlCode, sqlState)
                : null);
    }

    private static string? SafeName(string? value, int maximum)
    {
        // Accepts only non-empty text within maximum that has only ASCII letters, digits and
        // underscore. For example "sql_result_truncated" passes, while "a-b" or "" give null.
        return value is { Length: > 0 }
            && value.Length <= maximum
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character == '_')
                ? value
                : null;
    }

    private static string? SafeColumn(string? value)
    {
        // Requires at most 129 characters and exactly one dot between two valid identifiers.
        // "dk_users.login" passes, while "login" or "a.b.c" give null.
        return value is { Length: <= 129 }
            && value.Split('.') is [{ } table, { } column]
            && FormCatalog.ValidIdentifier(table)
            && FormCatalog.ValidIdentifier(column)
            ? value
            : null;
    }

    /// <summary>
    /// Collects the tables and aliases referenced by a SQL statement and counts
    /// the references to the draft table.
    /// </summary>
    private static DraftReferences DraftSqlReferences(string sql, string draftTable)
    {
        IReadOnlyList<string> tokens = Tokens(sql, true);
        HashSet<string> tables = new(StringComparer.OrdinalIgnoreCase);
        // For DELETE ... USING only the tables after USING are referenced;
        // they are read as a SELECT.
        if (tokens.Count > 2 && tokens[0].Equals("DELETE", StringComparison.OrdinalIgnoreCase)
            && tokens[1].Equals("FROM", StringComparison.OrdinalIgnoreCase))
        {
            // depth ignores WHERE and USING inside parentheses. If a top-level WHERE comes before
            // USING, the tokens stay unchanged and the DELETE is scanned as written.
            int depth = 0;
            for (int index = 2; index < tokens.Count; index++)
            {
                if (tokens[index] == "(")
                {
                    depth++;
                }
                else if (tokens[index] == ")")
                {
                    depth--;
                }
                else if (depth == 0 && tokens[index].Equals("WHERE", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                else if (depth == 0 && tokens[index].Equals("USING", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "DELETE FROM a USING a JOIN b ON ..." becomes "SELECT 1 FROM a JOIN
                    // b ON ...", so the table after FROM in the DELETE is not counted from its
                    // position there.
                    tokens = new[] { "SELECT", "1", "FROM" }
                        .Concat(tokens.Skip(index + 1)).ToArray();
                    break;
                }
            }
        }

        // Alias values: true when the alias names the draft table, false for other tables and
        // subqueries, null when the alias is bound more than once.
        var aliases = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
        int ownReferences = 0;
        // First pass pairs each "(" index with its matching ")". An unmatched ")" is ignored and
        // an unmatched "(" gets no entry.
        var closing = new Dictionary<int, int>();
        var openings = new Stack<int>();
        for (int index = 0; index < tokens.Count; index++)
        {
            if (tokens[index] == "(")
            {
                openings.Push(index);
            }
            else if (tokens[index] == ")" && openings.TryPop(out int opening))
            {
                closing[opening] = index;
            }
        }

        int nesting = 0;
        // Holds nesting levels whose FROM list is still open, so a comma at that level starts
        // another table. Closing a parenthesis drops deeper levels, and clause keywords close the
        // current level.
        var pendingFromClauses = new HashSet<int>();
        for (int index = 0; index < tokens.Count; index++)
        {
            if (tokens[index] == "(")
            {
                nesting++;
                continue;
            }

            if (tokens[index] == ")")
            {
                nesting--;
                pendingFromClauses.RemoveWhere(level => level > nesting);
                continue;
            }

            string token = tokens[index].ToUpperInvariant();
            if (token == "FROM")
            {
                pendingFromClauses.Add(nesting);
                AddTableReferences(index + 1);
            }
            else if (token is "JOIN" or "STRAIGHT_JOIN" or "UPDATE" or "INTO")
            {
                // JOIN, STRAIGHT_JOIN, UPDATE and INTO each name one table directly after them,
                // without opening a comma list.
                AddTableReferences(index + 1);
            }
            else if (token is "WHERE" or "GROUP" or "ORDER" or "LIMIT" or "UNION"
                or "SET" or "HAVING")
            {
                pendingFromClauses.Remove(nesting);
            }
            else if (token == ","
                && pendingFromClauses.Contains(nesting))
            {
                // Example: in "FROM a, b WHERE" both a and b are added. A comma in the select list
                // before FROM is not pending, so it adds nothing.
                AddTableReferences(index + 1);
            }
        }
        return new DraftReferences(tables, aliases, ownReferences);

        void AddTableReferences(int start)
        {
            if (start >= tokens.Count)
            {
                return;
            }
            // A parenthesised source is scanned recursively from its inner tokens joined by
            // spaces. Its tables and own-reference count are merged, and an alias found both
            // inside and outside becomes null.
            if (tokens[start] == "(")
            {
                // A "(" with no matching ")" yields no reference.
                if (!closing.TryGetValue(start, out int end))
                {
                    return;
                }
                List<string> subquery = tokens.Skip(start + 1).Take(end - start - 1).ToList();
                if (subquery.Count > 0)
                {
                    var nested = DraftSqlReferences(string.Join(' ', subquery), draftTable);
                    tables.UnionWith(nested.Tables);
                    foreach (var entry in nested.Aliases)
                    {
                        if (!aliases.TryAdd(entry.Key, entry.Value))
                        {
                            aliases[entry.Key] = null;
                        }
                    }
                    ownReferences += nested.OwnReferences;
                }

                int next = end + 1;
                string? alias = null;
                // The alias after a subquery may follow AS. Without AS, listed keywords are not
                // taken as the alias. A subquery alias is recorded as not naming the draft table.
                bool explicitSubqueryAlias = next < tokens.Count
                    && tokens[next].Equals("AS", StringComparison.OrdinalIgnoreCase);
                if (explicitSubqueryAlias)
                {
                    next++;
                }
                if (next < tokens.Count
                    && FormCatalog.ValidIdentifier(tokens[next])
                    && (explicitSubqueryAlias
                        || tokens[next] is not ("JOIN" or "STRAIGHT_JOIN" or "ON" or "LEFT"
                            or "RIGHT" or "INNER" or "OUTER" or "CROSS" or "FULL" or "WHERE"
                            or "GROUP" or "ORDER" or "LIMIT" or "UNION" or "USING" or ",")))
                {
                    alias = tokens[next];
                }
                if (alias is not null && !aliases.TryAdd(alias, false))
                {
                    aliases[alias] = null;
                }
                return;
            }

            // A token that is not a valid identifier, or is a clause keyword, is not treated as a
            // table name.
            if (!FormCatalog.ValidIdentifier(tokens[start])
                || tokens[start] is "WHERE" or "GROUP" or "ORDER" or "LIMIT")
            {
                return;
            }
            string table = tokens[start];
            // Matching is case-insensitive and counts each occurrence. Example: with draftTable d,
            // "FROM d JOIN d x" gives two own references.
            bool ownedByDraft = table.Equals(draftTable, StringComparison.OrdinalIgnoreCase);
            tables.Add(table);
            if (ownedByDraft)
            {
                ownReferences++;
            }

            int current = start + 1;
            string? parsedAlias = null;
            bool explicitAlias = current < tokens.Count
                && tokens[current].Equals("AS", StringComparison.OrdinalIgnoreCase);
            if (explicitAlias)
            {
                current++;
            }
            // Without AS, only an identifier that is not a clause or join keyword is taken as the
            // alias; with AS, the next valid identifier is taken as it stands.
            if (current < tokens.Count
                && FormCatalog.ValidIdentifier(tokens[current])
                && (explicitAlias
                    || tokens[current] is not ("WHERE" or "GROUP" or "ORDER" or "LIMIT" or "JOIN"
                        or "STRAIGHT_JOIN" or "ON" or "LEFT" or "RIGHT" or "INNER" or "OUTER"
                        or "CROSS" or "FULL" or "UNION" or "USING" or "SET" or "SELECT")))
            {
                parsedAlias = tokens[current];
            }
            if (parsedAlias is not null && !aliases.TryAdd(parsedAlias, ownedByDraft))
            {
                // MySQL rejects duplicate aliases. Never preserve the first
                // binding and silently accept the duplicate.
                aliases[parsedAlias] = null;
            }
        }
    }
    private string AdaptPrestaBatchRead(string sql)
    {
        // Only applies in the sync_extdb Presta source, and only when the statement's exact tokens
        // match PrestaBatchRead case-insensitively; otherwise the SQL is returned unchanged.
        if (!IsPrestaSource("sync_extdb")
            || !ExactTokens(sql, true).SequenceEqual(PrestaBatchRead, StringComparer.OrdinalIgnoreCase))
        {
            return sql;
        }

        IReadOnlyDictionary<string, string> columns = ColumnsCore("dk_extdb");
        // status is preferred over active when both columns exist; with neither, a 422
        // ApiException is thrown.
        string? activeColumn = columns.ContainsKey("status") ? "status"
            : columns.ContainsKey("active") ? "active" : null;
        if (activeColumn is null)
        {
            throw new ApiException(422, "source_extdb_active_field",
                "Brakuje pola status lub active w konfiguracji integracji.");
        }
        // The deleted-row filter is added only when dk_extdb has a row_status column.
        string deleted = columns.ContainsKey("row_status") ? " AND COALESCE(row_status,0)=0" : "";
        return "SELECT id, ftyp FROM dk_extdb WHERE " + Identifier(activeColumn)
            + "=1" + deleted + " ORDER BY id";
    }

    private bool ScopePrestaProductRead(
        ref string sql, ref (string Name, object? Value)[] parameters, ref int limit)
    {
        // Returns true only when the SQL was rewritten. Every other path returns false with sql,
        // parameters and limit untouched.
        bool batch = IsPrestaSource("sync_products");
        bool profile = IsPrestaSource("import_presta");
        if (!batch && !profile)
        {
            return false;
        }
        IReadOnlyList<string> exact = ExactTokens(sql, true);
        // A profile read matches PrestaProfileRead in all tokens but the last. That last token, if
        // a positive digits-only number, becomes the stored profile; otherwise the profile is
        // cleared to null.
        if (exact.Count == PrestaProfileRead.Count
            && exact.Take(exact.Count - 1).SequenceEqual(
                PrestaProfileRead.Take(exact.Count - 1), StringComparer.OrdinalIgnoreCase))
        {
            _prestaProfile = long.TryParse(
                exact[^1], NumberStyles.None, CultureInfo.InvariantCulture, out long parsedProfile)
                && parsedProfile > 0 ? parsedProfile : null;
            return false;
        }
        // Only the numeric tokens at positions 7 and 11 are normalized to zero.
        if (!batch || exact.Count != PrestaProductRead.Count
            || !exact.Select((token, index) => index is 7 or 11
                && long.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture,
                    out _) ? "0" : token)
                .SequenceEqual(PrestaProductRead, StringComparer.Ordinal))
        {
            return false;
        }

        // The product read needs a profile from an earlier profile read in this host; without one
        // it fails with a 422 ApiException.
        long parsedExternalDatabase = _prestaProfile
            ?? throw new ApiException(422, "source_extdb_presta_profile",
                "Nie ustalono profilu sklepu dla powiązania produktu PrestaShop.");
        // Scopes the read to the stored profile through a parameter, not by concatenating the
        // value, and sets limit to 2.
        sql = sql.TrimEnd() + " AND extdb_id=@prestaProfile";
        parameters = [.. parameters, ("@prestaProfile", parsedExternalDatabase)];
        limit = 2;
        return true;
    }

    private ValueTask<object?> OpenSourceExternalDatabaseWithTimeoutAsync(
        IReadOnlyList<object?> args)
    {
        // When 00_system calls through functions_connect.DBConnect, a deferred callback takes
        // priority: it is invoked and PascalNil is returned without opening anything.
        if (SourceModule == "00_system"
            && context.ActiveHostCallSite is { } site
            && string.Equals(
                site.UnitName,
                "functions_connect",
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                site.Routine,
                "DBConnect",
                StringComparison.OrdinalIgnoreCase)
            && context.KsefGatewayProbeDeferred is { } deferred)
        {
            deferred();
            return ValueTask.FromResult<object?>(PascalNil.Instance);
        }
        // Same call site without a deferred callback: the prepared value, if any, is passed to the
        // open call.
        if (SourceModule == "00_system"
            && context.ActiveHostCallSite is { } directSite
            && string.Equals(
                directSite.UnitName,
                "functions_connect",
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                directSite.Routine,
                "DBConnect",
                StringComparison.OrdinalIgnoreCase)
            && context.KsefGatewayTestPrepared is { } prepared)
        {
            return OpenSourceExternalDatabaseAsync(
                SourceExternalDatabase.TimeoutConstructorRequest(args), prepared);
        }
        // Every other caller opens with the timeout request and no prepared value.
        return OpenSourceExternalDatabaseAsync(
            SourceExternalDatabase.TimeoutConstructorRequest(args), null);
    }

    private async ValueTask<object?> OpenSourceAccessAsync(string file, string sourcePath)
    {
        // Looks for the configured entry matching this module, owner host, port, database and
        // file; the file name is compared case-insensitively.
        IConfigurationSection? mapping = _sourceConfiguration?
            .GetSection("SourceAccessDatabases")
            .GetChildren()
            .FirstOrDefault(entry =>
                SourceModule is not null
                && entry["Module"] == SourceModule
                && entry["OwnerHost"] == info.Host
                && entry.GetValue<int>("OwnerPort") == info.Port
                && entry["OwnerDatabase"] == info.Database
                && string.Equals(entry["File"], file, StringComparison.OrdinalIgnoreCase));
        // Approved tables are the entry's Tables values that are valid identifiers. None found
        // refuses the open before the administrator check and before any attempt is counted.
        HashSet<string>? approved = mapping?.GetSection("Tables").GetChildren()
            .Select(entry => entry.Value)
            .OfType<string>()
            .Where(FormCatalog.ValidIdentifier)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (approved is null or { Count: <= 0 })
        {
            throw ExternalDatabaseNotApproved(false);
        }

        RequireExternalDatabaseAdministrator();
        CountExternalDatabaseAttempt();
        // The administrator check and attempt count come first, so a refused administrator is not
        // counted.
        var opened = await SourceAccessDatabase.OpenAsync(
            file, approved, cancellationToken, context.PressImport,
            context.PressImportRead);
        // The source path is remembered only when the call comes through the fDBconnect press
        // call.
        if (IsPressSourceCall("fDBconnect"))
        {
            _openedPressAccessPath = sourcePath;
        }
        return opened;
    }
}
