/*
 * Widens one column of an InnoDB table to a target width, but only after `SHOW CREATE TABLE` shows
 * exactly one line defining that column in a form the code recognises. `ApplyAsync` holds a schema
 * migration lock for the whole run. Under the lock it checks the table engine, reads the session
 * `sql_mode` and parses the column's type and suffix. If the width is already enough, it returns
 * "current" without calling `authorize`. Otherwise it validates, authorises, runs `ALTER TABLE
 * MODIFY COLUMN` with the original suffix, and re-reads the definition to confirm the result.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Schema;

/// <summary>Poszerza pojedyncze potwierdzone pole historycznej tabeli InnoDB wyłącznie do sygnalizowanej szerokości.</summary>
internal static class SourceHistoricalVarcharWiden
{
    /// <summary>Wąskie pole producenta w szczegółowej inwentaryzacji.</summary>
    internal static readonly Target Producer = new("dk_inwentaryzacja_pr", "producent", 150, "schema_historical_producer");

    /// <summary>Pole hasła użytkownika; dopuszcza także kolumnę tekstową.</summary>
    internal static readonly Target Password = new("dk_users", "haslo", 32, "schema_historical_password", true);

    /// <summary>Pole opcji uprawnienia; dopuszcza także kolumnę tekstową.</summary>
    internal static readonly Target PermissionOption = new("dk_permopt", "nw_o", 255, "schema_historical_permission_option", true);

    /// <summary>Nazwa tabeli w rejestrze aktualizacji.</summary>
    internal static readonly Target UpdateTable = new("dk_updates", "tabela", 200, "schema_historical_update_table");

    /// <summary>Tabela i kolumna do poszerzenia, docelowa szerokość, kod diagnostyczny oraz dopuszczalność typu tekstowego.</summary>
    internal sealed record Target(string Table, string Column, int Width, string DiagnosticCode, bool AllowsText = false)
    {
        /// <summary>
        /// Per line, this matches the backticked column name, then `char(n)`, `varchar(n)` or a
        /// text type, then a tail that is empty or starts with a space, tab or comma. For example,
        /// `  `producent` varchar(100) DEFAULT NULL,` gives type `varchar(100)` and tail ` DEFAULT
        /// NULL,`. Multiline mode anchors each line, `\r?` allows CRLF, and NonBacktracking keeps
        /// matching linear on large definitions.
        /// </summary>
        internal Regex Definition { get; } = new(
            "^[ \\t]*`" + Regex.Escape(Column)
            + "`[ \\t]+(?<type>(?:var)?char\\([1-9][0-9]{0,4}\\)|(?:tiny|medium|long)?text)"
            + "(?<tail>(?:[ \\t,][^\\r\\n]*)?)\\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`, so with `AllowsText`, text, mediumtext and
        /// longtext always pass and tinytext passes only when Width ≤ 63. A `char(n)` column is
        /// measured as `varchar(n)`. For Password (32), `char(40)` passes because 40 ≥ 32.
        /// </summary>
        internal bool IsSatisfied(string type) => SourceSchemaSql.VarcharLength(type) >= Width
                                                  || (AllowsText && (type == "text" || type == "mediumtext" || type == "longtext"
                                                                     || type == "tinytext" && Width <= 63
                                                                     || type.StartsWith("char(", StringComparison.Ordinal)
                                                                        && SourceSchemaSql.VarcharLength("var" + type) >= Width));
    }

    internal static async Task<ModuleSchemaSynchronizationResult> ApplyAsync(
        DbConnection connection,
        Database.ConnectionInfo info,
        Target target,
        Func<CancellationToken, Task> authorize,
        CancellationToken ct)
    {
        // The lock is released only when the method returns, so the read, the DDL and the re-read
        // run under it.
        await using var gate = await SchemaMigrationLock.AcquireAsync(connection, info.Database, ct);
        bool escapes;
        await using (var engine = DatabaseSession.Command(
                         connection,
                         null,
                         "SELECT ENGINE,@@SESSION.sql_mode FROM INFORMATION_SCHEMA.TABLES\n"
                         + "WHERE TABLE_SCHEMA=@database AND TABLE_NAME=@table AND TABLE_TYPE='BASE TABLE'"))
        {
            BusinessDb.AddWithValue(engine.Parameters, "@database", info.Database);
            BusinessDb.AddWithValue(engine.Parameters, "@table", target.Table);
            await using var reader = await engine.ExecuteReaderAsync(ct);
            // A missing row covers an absent table and anything that is not a base table.
            if (!await reader.ReadAsync(ct) || !BusinessDb.IsTransactionalTable(reader.GetString(0)))
            {
                throw Invalid(target, "Poszerzenie pola wymaga bieżącej tabeli InnoDB.");
            }

            // Backslash counts as an escape inside literals unless `sql_mode` lists
            // `NO_BACKSLASH_ESCAPES`; `IsPlainSuffix` needs this to find where literals end.
            escapes = !reader.GetString(1).Split(',')
                .Contains("NO_BACKSLASH_ESCAPES", StringComparer.OrdinalIgnoreCase);
        }

        var qualified = $"{DatabaseSession.Identifier(info.Database)}.{DatabaseSession.Identifier(target.Table)}";
        var before = await ReadDefinitionAsync(connection, qualified, target, ct);
        // Returning here skips `authorize`, so no permission is needed when no change is made.
        if (target.IsSatisfied(before.Type))
        {
            return new ModuleSchemaSynchronizationResult("current", 0, []);
        }

        // The tail is copied verbatim into the DDL, so char or text types and any suffix with
        // separators, brackets or comments are refused here.
        if (SourceSchemaSql.VarcharLength(before.Type) == 0 || !IsPlainSuffix(before.Tail, escapes))
        {
            throw Invalid(target, "Typ lub właściwości kolumny wymagają odrębnej migracji.");
        }

        await authorize(ct);
        // `MODIFY` replaces the whole definition, so the old tail keeps NULL, DEFAULT, collation
        // and comment. A tail of ` DEFAULT NULL` with Width 150 yields `VARCHAR(150) DEFAULT
        // NULL`.
        await using (var alter = DatabaseSession.Command(
                         connection,
                         null, $"ALTER TABLE {qualified} MODIFY COLUMN "
                                    + $"{DatabaseSession.Identifier(target.Column)} VARCHAR("
                                    + $"{target.Width.ToString(CultureInfo.InvariantCulture)}){before.Tail}"))
        {
            await alter.ExecuteNonQueryAsync(ct);
        }

        var after = await ReadDefinitionAsync(connection, qualified, target, ct);
        // A changed tail means the server rewrote the attributes, which also fails the check.
        if (SourceSchemaSql.VarcharLength(after.Type) < target.Width || after.Tail != before.Tail)
        {
            throw Invalid(target, "Baza nie potwierdziła docelowej szerokości i właściwości pola po DDL.");
        }

        return new ModuleSchemaSynchronizationResult("updated", 1, []);
    }

    private static async Task<(string Type, string Tail)> ReadDefinitionAsync(
        DbConnection connection,
        string qualified,
        Target target,
        CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(connection, null, $"SHOW CREATE TABLE {qualified}");
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            throw Invalid(target, "Nie można odczytać definicji tabeli.");
        }

        // Column 1 of `SHOW CREATE TABLE` holds the CREATE statement text.
        var source = reader.GetString(1);
        // Limit długości odrzuca nadmiarowy tekst definicji przed dopasowaniem.
        if (source.Length > 2_000_000 || target.Definition.Matches(source) is not { Count: 1 } matches)
        {
            // Zero or several matching lines make the column ambiguous, so nothing is altered.
            throw Invalid(target, "Nie rozpoznano pojedynczej definicji kolumny tekstowej.");
        }

        var match = matches[0];
        var tail = match.Groups["tail"].Value.TrimEnd();
        // Przecinek kończący linię kolumny nie należy do jej definicji.
        if (tail.EndsWith(','))
        {
            // For example, ` DEFAULT NULL,` becomes ` DEFAULT NULL`; the leading space stays and
            // separates the type from the tail in the DDL.
            tail = tail[..^1].TrimEnd();
        }

        // Lowercasing lets `IsSatisfied` compare type names ordinally whatever case the server
        // reports.
        return (match.Groups["type"].Value.ToLowerInvariant(), tail);
    }

    /// <summary>Sprawdza, czy suffix definicji poza literałami nie zawiera separatorów, nawiasów ani komentarzy.</summary>
    internal static bool IsPlainSuffix(string tail, bool escapes)
    {
        // `'\0'` means the scan is outside any quoted literal.
        var quote = '\0';
        for (var i = 0; i < tail.Length; i++)
        {
            var value = tail[i];
            var next = i + 1 < tail.Length ? tail[i + 1] : '\0';
            if (quote != '\0')
            {
                // With escapes on, a backslash skips the next character inside `'` or `"`
                // literals, but not inside backtick identifiers.
                if (escapes && value == '\\' && quote != '`')
                {
                    i++;
                }
                else if (value == quote && next == quote)
                {
                    // A doubled quote character is an escaped quote and does not close the
                    // literal.
                    i++;
                }
                else if (value == quote)
                {
                    quote = '\0';
                }
                continue;
            }

            if (value is '\'' or '"' or '`')
            {
                quote = value;
            }
            else if (value is ';' or ',' or '(' or ')' or '#' or '\0'
                     || value == '-' && next == '-'
                     || value == '/' && next == '*')
            {
                // This rejects any of these characters outside a literal. For example, ` COMMENT
                // 'a,b'` passes, but ` DEFAULT 1 -- x` fails.
                return false;
            }
        }

        // A literal left open at the end fails the check.
        return quote == '\0';
    }

    private static ApiException Invalid(Target target, string detail)
    {
        // The error returns status 422 with the target's diagnostic code and names the table and
        // column.
        return new ApiException(422, target.DiagnosticCode, $"{detail} Tabela: {target.Table}. Pole: {target.Column}.");
    }
}
