/*
 * Rewrites particular SQL statements from the hosted Pascal code so they run on a MySQL or MariaDB
 * server, and checks the session quoting mode before SQL containing a backslash runs. AdaptRead
 * and AdaptWrite act only when there is a signed-in identity and an active host call site. The
 * call site's unit and routine, with the table and form, decide which fixed statements may be
 * swapped. A statement is replaced only when its PascalDatabaseHost.ExactTokens list matches a
 * known shape token for token; otherwise it passes through unchanged. SourceSqlQuoting reads the
 * session sql_mode and throws when NO_BACKSLASH_ESCAPES is on, when the mode cannot be read, or
 * when the connection is neither ODBC nor MySqlConnection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;
using MySqlConnector;

namespace RalroRen.Web.Forms;

/// <summary>
/// Restores exact G5 result semantics for generic MySQL executors. Rules are complete purpose-bound
/// shapes.
/// </summary>
public static class SourceSqlCompatibility
{
    /// <summary>
    /// Pairs a statement shape with its replacement. Tokens is computed once per rule from
    /// Original, and G5RecordId inside Original marks where a positive record id must appear.
    /// </summary>
    private sealed record Rule(string Original, string Result)
    {
        internal readonly IReadOnlyList<string> Tokens = PascalDatabaseHost.ExactTokens(Original, true);
    }

    /// <summary>
    /// Apply compares tokens in this set ignoring case. Every other token, such as a table name, a
    /// column name or a literal, must match with exact case.
    /// </summary>
    private static readonly HashSet<string> CaseInsensitiveTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "LEFT", "JOIN", "ON", "AND", "WHERE", "GROUP", "BY", "ORDER", "ASC", "AS",
        "SUM", "COUNT", "AVG", "MAX", "MIN", "IFNULL", "DATE_ADD", "INTERVAL", "DAY", "NOW",
        "GROUP_CONCAT", "SEPARATOR", "DELETE", "IN", "IS", "NOT", "NULL", "DISTINCT"
    };
    /// <summary>
    /// Placeholder token in rule shapes. Apply accepts a positive integer at its position and
    /// writes the same digits back into the result.
    /// </summary>
    private const string Id = "G5RecordId";
    private const string Project =
        "SELECT dk_karta_pracy.imie, dk_karta_pracy.nazwisko, dk_karta_pracy.stanowisko, view_dk_groups_pr_src.nazwa_grupy, sum(dk_karta_pracy.czas) as czas, dk_karta_pracy.stawka, sum(ifnull(dk_karta_pracy.stawka,0)*ifnull(dk_karta_pracy.czas,0)) as wartosc FROM dk_karta_pracy LEFT JOIN view_dk_groups_pr_src ON view_dk_groups_pr_src.idr=dk_karta_pracy.ida AND view_dk_groups_pr_src.tabela='dk_akta_os' WHERE dk_karta_pracy.tabela='dk_projekty' AND dk_karta_pracy.idr=G5RecordId GROUP BY dk_karta_pracy.imie, dk_karta_pracy.nazwisko, dk_karta_pracy.stanowisko, dk_karta_pracy.stawka";
    private const string VehiclePrefix =
        "SELECT count(dk_rej_pojazdow.id) as ile, dk_rej_pojazdow.id as idpojazdu, min(dk_badania_tech.data_do) as data_do, max(dk_rej_pojazdow.nr_rej) as nr_rej, min(dk_rej_pojazdow.modyf_time) as modyf_time FROM dk_badania_tech LEFT JOIN dk_rej_pojazdow ON dk_rej_pojazdow.id=dk_badania_tech.idr WHERE 1=1 ";
    private const string VehicleSuffix =
        " AND dk_rej_pojazdow.id>0 AND dk_badania_tech.status=1 AND DATE_ADD(dk_badania_tech.data_do, INTERVAL -14 DAY)<NOW() GROUP BY dk_badania_tech.idr ORDER BY dk_badania_tech.data_do ASC";
    private const string Freight =
        "SELECT dk_zlecenia_przewozu.*, dk_rej_pojazdow.nr_rej, dk_rej_pojazdow.marka, dk_rej_pojazdow.model, zaladunek.trasa1 FROM dk_zlecenia_przewozu LEFT JOIN dk_rej_pojazdow ON dk_rej_pojazdow.id=dk_zlecenia_przewozu.id_rej_pojazdow LEFT JOIN (select idr, group_concat(z_miejscowosc separator ' -> ') as trasa1 FROM dk_zaladunek WHERE 1=1 GROUP BY idr ORDER BY data ASC) as zaladunek ON zaladunek.idr=dk_zlecenia_przewozu.id WHERE dk_zlecenia_przewozu.id=G5RecordId";
    private const string SerialRows =
        "SELECT view_dk_magazyn_pr2.idp FROM view_dk_magazyn_pr2 LEFT JOIN dk_seriale_list ON dk_seriale_list.id_produktu=view_dk_magazyn_pr2.idp AND dk_seriale_list.id_mag=view_dk_magazyn_pr2.idm WHERE ifnull(view_dk_magazyn_pr2.sztuk,0)=0 AND dk_seriale_list.id IS NOT NULL";
    private const string SerialDelete =
        "DELETE FROM dk_seriale_list WHERE id_produktu IN (SELECT view_dk_magazyn_pr2.idp FROM view_dk_magazyn_pr2 LEFT JOIN dk_seriale_list ON dk_seriale_list.id_produktu=view_dk_magazyn_pr2.idp AND dk_seriale_list.id_mag=view_dk_magazyn_pr2.idm WHERE ifnull(view_dk_magazyn_pr2.sztuk,0)=0 AND dk_seriale_list.id IS NOT NULL)";

    /// <summary>
    /// Builds four rules, one per wrapper from ProjectWrappers, each around the same inner
    /// work-card query. The replacement only appends view_dk_groups_pr_src.nazwa_grupy to the inner
    /// GROUP BY, so every non-aggregated selected column is then grouped.
    /// </summary>
    private static readonly Rule[] ProjectRules = ProjectWrappers().Select(wrapper => new Rule(
            wrapper.Replace("G5Project", "SELECT dk_karta_pracy.imie, dk_karta_pracy.nazwisko, dk_karta_pracy.stanowisko, view_dk_groups_pr_src.nazwa_grupy, sum(dk_karta_pracy.czas) as czas, dk_karta_pracy.stawka, sum(ifnull(dk_karta_pracy.stawka,0)*ifnull(dk_karta_pracy.czas,0)) as wartosc FROM dk_karta_pracy LEFT JOIN view_dk_groups_pr_src ON view_dk_groups_pr_src.idr=dk_karta_pracy.ida AND view_dk_groups_pr_src.tabela='dk_akta_os' WHERE dk_karta_pracy.tabela='dk_projekty' AND dk_karta_pracy.idr=G5RecordId GROUP BY dk_karta_pracy.imie, dk_karta_pracy.nazwisko, dk_karta_pracy.stanowisko, dk_karta_pracy.stawka", StringComparison.Ordinal),
            wrapper.Replace("G5Project", "SELECT dk_karta_pracy.imie, dk_karta_pracy.nazwisko, dk_karta_pracy.stanowisko, view_dk_groups_pr_src.nazwa_grupy, sum(dk_karta_pracy.czas) as czas, dk_karta_pracy.stawka, sum(ifnull(dk_karta_pracy.stawka,0)*ifnull(dk_karta_pracy.czas,0)) as wartosc FROM dk_karta_pracy LEFT JOIN view_dk_groups_pr_src ON view_dk_groups_pr_src.idr=dk_karta_pracy.ida AND view_dk_groups_pr_src.tabela='dk_akta_os' WHERE dk_karta_pracy.tabela='dk_projekty' AND dk_karta_pracy.idr=G5RecordId GROUP BY dk_karta_pracy.imie, dk_karta_pracy.nazwisko, dk_karta_pracy.stanowisko, dk_karta_pracy.stawka, view_dk_groups_pr_src.nazwa_grupy", StringComparison.Ordinal))).ToArray();
    /// <summary>
    /// Builds two rules: one with no record filter and one limited to
    /// dk_badania_tech.idr=G5RecordId. The rewrite wraps idpojazdu in max() and orders by
    /// min(data_do), so the selected and ordered values are aggregates over each
    /// dk_badania_tech.idr group.
    /// </summary>
    private static readonly Rule[] VehicleRules = new[] { "", "AND dk_badania_tech.idr=G5RecordId" }.Select(filter =>
    {
        var original = "SELECT count(dk_rej_pojazdow.id) as ile, dk_rej_pojazdow.id as idpojazdu, min(dk_badania_tech.data_do) as data_do, max(dk_rej_pojazdow.nr_rej) as nr_rej, min(dk_rej_pojazdow.modyf_time) as modyf_time FROM dk_badania_tech LEFT JOIN dk_rej_pojazdow ON dk_rej_pojazdow.id=dk_badania_tech.idr WHERE 1=1 " + filter + " AND dk_rej_pojazdow.id>0 AND dk_badania_tech.status=1 AND DATE_ADD(dk_badania_tech.data_do, INTERVAL -14 DAY)<NOW() GROUP BY dk_badania_tech.idr ORDER BY dk_badania_tech.data_do ASC";
        return new Rule(original, original.Replace("dk_rej_pojazdow.id as idpojazdu", "max(dk_rej_pojazdow.id) as idpojazdu", StringComparison.Ordinal)
            .Replace("ORDER BY dk_badania_tech.data_do ASC", "ORDER BY min(dk_badania_tech.data_do) ASC", StringComparison.Ordinal));
    }).ToArray();
    /// <summary>
    /// The rewrite drops the ORDER BY inside the derived table and moves the ordering into
    /// group_concat itself, by data and then id. The joined route text then has a defined order,
    /// with id breaking ties on equal dates.
    /// </summary>
    private static readonly Rule FreightRule = new(
        "SELECT dk_zlecenia_przewozu.*, dk_rej_pojazdow.nr_rej, dk_rej_pojazdow.marka, dk_rej_pojazdow.model, zaladunek.trasa1 FROM dk_zlecenia_przewozu LEFT JOIN dk_rej_pojazdow ON dk_rej_pojazdow.id=dk_zlecenia_przewozu.id_rej_pojazdow LEFT JOIN (select idr, group_concat(z_miejscowosc separator ' -> ') as trasa1 FROM dk_zaladunek WHERE 1=1 GROUP BY idr ORDER BY data ASC) as zaladunek ON zaladunek.idr=dk_zlecenia_przewozu.id WHERE dk_zlecenia_przewozu.id=G5RecordId",
        "SELECT dk_zlecenia_przewozu.*, dk_rej_pojazdow.nr_rej, dk_rej_pojazdow.marka, dk_rej_pojazdow.model, zaladunek.trasa1 FROM dk_zlecenia_przewozu LEFT JOIN dk_rej_pojazdow ON dk_rej_pojazdow.id=dk_zlecenia_przewozu.id_rej_pojazdow LEFT JOIN (select idr, group_concat(z_miejscowosc separator ' -> ') as trasa1 FROM dk_zaladunek WHERE 1=1 GROUP BY idr ORDER BY data ASC) as zaladunek ON zaladunek.idr=dk_zlecenia_przewozu.id WHERE dk_zlecenia_przewozu.id=G5RecordId"
            .Replace("group_concat(z_miejscowosc separator ' -> ')", "group_concat(z_miejscowosc ORDER BY data ASC, id ASC separator ' -> ')", StringComparison.Ordinal)
            .Replace("GROUP BY idr ORDER BY data ASC", "GROUP BY idr", StringComparison.Ordinal));
    /// <summary>
    /// The rewrite reads the product ids through a derived table named g5_serial_products, with
    /// DISTINCT. MySQL rejects a DELETE whose subquery selects directly from the table being
    /// deleted from, and the derived table avoids that.
    /// </summary>
    private static readonly Rule SerialRule = new(
        "DELETE FROM dk_seriale_list WHERE id_produktu IN (SELECT view_dk_magazyn_pr2.idp FROM view_dk_magazyn_pr2 LEFT JOIN dk_seriale_list ON dk_seriale_list.id_produktu=view_dk_magazyn_pr2.idp AND dk_seriale_list.id_mag=view_dk_magazyn_pr2.idm WHERE ifnull(view_dk_magazyn_pr2.sztuk,0)=0 AND dk_seriale_list.id IS NOT NULL)",
        "DELETE FROM dk_seriale_list WHERE id_produktu IN (SELECT idp FROM (" + "SELECT view_dk_magazyn_pr2.idp FROM view_dk_magazyn_pr2 LEFT JOIN dk_seriale_list ON dk_seriale_list.id_produktu=view_dk_magazyn_pr2.idp AND dk_seriale_list.id_mag=view_dk_magazyn_pr2.idm WHERE ifnull(view_dk_magazyn_pr2.sztuk,0)=0 AND dk_seriale_list.id IS NOT NULL".Replace("SELECT view_dk_magazyn_pr2.idp", "SELECT DISTINCT view_dk_magazyn_pr2.idp", StringComparison.Ordinal) + ") AS g5_serial_products)");

    /// <summary>
    /// Yields the bare G5Project placeholder, two summaries grouped by stanowisko and by
    /// nazwa_grupy, and a grand total. ProjectRules substitutes the inner query for the placeholder
    /// in each one, so this order is the order in which Apply tries them.
    /// </summary>
    private static IEnumerable<string> ProjectWrappers()
    {
        yield return "G5Project";
        foreach (var column in new[] { "stanowisko", "nazwa_grupy" })
            yield return $"SELECT {column}, avg(stawka) as 'Średnia stawka', sum(czas) as czas, sum(ifnull(stawka,0)*ifnull(czas,0)) as wartosc FROM (G5Project) as podsumowanie GROUP BY {column}";
        yield return "SELECT sum(czas) as 'Suma (czas)', sum(wartosc) as wartosc FROM (G5Project) as podsumowanie";
    }

    public static string AdaptRead(PascalExecutionContext context, string sql)
    {
        // Without a non-empty user id or a known call site, nothing is rewritten.
        if (context.LoginIdentity is not { UserId.Length: > 0 } || context.ActiveHostCallSite is not { } site)
            return sql;
        // During an advance-invoice save, GetUpdate's lookup of the fNaprawZaliczke2 stamp is
        // answered with the current server time instead of the stored date. This token match is
        // case-sensitive, unlike the other whole-statement comparisons in this class.
        if (AdvanceSave(context) && At(site, "functions_wspolne", "GetUpdate") &&
            PascalDatabaseHost.ExactTokens(sql, true).SequenceEqual(AdvanceStamp, StringComparer.Ordinal))
            return "SELECT NOW() AS data";
        IEnumerable<Rule> rules;
        // The table, form and call site choose one rule set; any other call site returns the SQL
        // untouched.
        if (context.TableName == "dk_projekty" && context.FormIdName == "default" &&
            At(site, "function_print", "SQLPrintTable"))
            rules = ProjectRules;
        else if (At(site, "functions_napraw", "fnc_sprawdz_naprawe"))
            rules = VehicleRules;
        else if (context.TableName == "dk_zlecenia_przewozu" && context.FormIdName == "default" &&
                 At(site, "dk_zlecenia_przewozu", "fonprint"))
            rules = [FreightRule];
        else
            return sql;
        return Apply(sql, rules);
    }

    /// <summary>
    /// Rebuilds the exact currency check for the current record and invoice currency and answers a
    /// match with a single PLN row. Every token is compared ignoring case, literals included. A
    /// null currency or a different call site leaves the SQL as it is.
    /// </summary>
    internal static string AdaptStockCorrectionRead(PascalExecutionContext context, string sql, string? invoiceCurrency)
    {
        if (invoiceCurrency is null || context.ActiveHostCallSite is not { } site ||
            !At(site, "functions_wspolne", "fnc_sprawdz_poprawnosc_waluty"))
            return sql;
        var original = "SELECT ifnull(dk_magazyn.waluta_kod,'PLN') as waluta_kod FROM dk_faktury_pr LEFT JOIN dk_magazyn ON dk_magazyn.id=dk_faktury_pr.id_produktu WHERE dk_faktury_pr.id_dokumentu=" + context.RecordId + " AND dk_faktury_pr.id_produktu<>0 AND dk_magazyn.waluta_kod<>'' AND dk_magazyn.waluta_kod<>'" + invoiceCurrency + "' AND (dk_magazyn.id IS NOT NULL) GROUP BY dk_magazyn.waluta_kod";
        return PascalDatabaseHost.ExactTokens(sql, true).SequenceEqual(PascalDatabaseHost.ExactTokens(original, true), StringComparer.OrdinalIgnoreCase)
            ? "SELECT 'PLN' AS waluta_kod" : sql;
    }

    /// <summary>
    /// Rewrites writes in three cases: the serial-list rebuild, the buyer update after an advance
    /// save, and the advance link repair. All other SQL passes through.
    /// </summary>
    public static string AdaptWrite(PascalExecutionContext context, string sql)
    {
        if (context.LoginIdentity is not { UserId.Length: > 0 } || context.ActiveHostCallSite is not { } site)
            return sql;
        // The serial rule applies whatever the table or form, and it is checked before the
        // advance-save test.
        if (At(site, "funkcje_seriale", "odbuduj_dk_seriale_list"))
            return Apply(sql, [SerialRule]);
        if (!AdvanceSave(context))
            return sql;
        // The order id comes from the saved write marker, or else from the draft's origin order.
        // When neither gives one, the buyer update is left alone.
        if (At(site, "dk_faktury", "fonsaveafter") && (InvoiceAdvanceDraft.SavedWriteOrder(context) ?? InvoiceAdvanceDraft.Read(context)?.Origin?.OrderId) is { } savedOrderId)
        {
            // Appending AND 1=0 makes the UPDATE's WHERE false. For order 15 the statement ends
            // with id=15 AND 1=0, so it still runs but changes no rows.
            if (PascalDatabaseHost.ExactTokens(sql, true).SequenceEqual(PascalDatabaseHost.ExactTokens(AdvanceOrderBuyer + savedOrderId, true), StringComparer.OrdinalIgnoreCase))
                return sql + " AND 1=0";
        }

        if (!At(site, "dk_faktury", "fNaprawZaliczke2"))
            return sql;
        // Only the two known link statements are accepted. Anything else aborts with a 422 error
        // instead of running an unexpected update.
        var tokens = PascalDatabaseHost.ExactTokens(sql, true);
        if (!tokens.SequenceEqual(AdvanceLinkFull, StringComparer.OrdinalIgnoreCase) &&
            !tokens.SequenceEqual(AdvanceLinkRecent, StringComparer.OrdinalIgnoreCase))
            throw new ApiException(422, "invoice_advance_link_source", "Źródłowa operacja powiązania zaliczki zmieniła się. Zmiany wycofano.");
        // The replacement limits the link to the current invoice. For example, RecordId 57 on the
        // purchase form gives ... AND id=57 AND id_dt=1. The 24-hour modyf_time window of the
        // recent form is dropped.
        return AdvanceLink + " AND id=" + context.RecordId + (context.FormIdName == "idzakupowa" ? " AND id_dt=1" : string.Empty);
    }

    /// <summary>
    /// True only for dk_faktury with a positive integer RecordId, and then either on the sales form
    /// when an advance draft, a final draft or a saved write marker exists, or on the purchase form
    /// when id_dt is "1". NumberStyles.None rejects signs and surrounding spaces, so " 12" and "-3"
    /// both fail.
    /// </summary>
    private static bool AdvanceSave(PascalExecutionContext context) =>
        context.TableName == "dk_faktury" &&
        ((context.FormIdName == "idsprzedazowa" &&
          (InvoiceAdvanceDraft.Exists(context) || InvoiceAdvanceDraft.SavedWriteOrder(context) is not null ||
           InvoiceFinalDraft.Exists(context) || InvoiceFinalDraft.SavedWrite(context))) ||
         (context.FormIdName == "idzakupowa" && context.Values.GetValueOrDefault("id_dt") == "1")) &&
        long.TryParse(context.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0;

    /// <summary>
    /// Base link statement. AdaptWrite accepts it alone or with the 24-hour suffix, and the version
    /// it returns is always narrowed to one record.
    /// </summary>
    private const string AdvanceLink =
        "UPDATE dk_faktury SET id_faktury_zal=id WHERE id_dl=6 AND ifnull(id_faktury_zal,0)=0";
    /// <summary>
    /// Prefix that AdaptWrite completes with the saved order id to recognise the buyer update it
    /// suppresses.
    /// </summary>
    private const string AdvanceOrderBuyer =
        "UPDATE dk_zamowienia SET a_id=(SELECT MAX(a_id) FROM dk_faktury WHERE dk_faktury.id_zamowienia=dk_zamowienia.id) WHERE id=";
    /// <summary>
    /// Token lists computed once for the statements that AdaptRead and AdaptWrite compare against.
    /// </summary>
    private static readonly IReadOnlyList<string> AdvanceLinkFull = PascalDatabaseHost.ExactTokens(AdvanceLink, true);
    private static readonly IReadOnlyList<string> AdvanceLinkRecent =
        PascalDatabaseHost.ExactTokens(AdvanceLink + " AND dk_faktury.modyf_time>(DATE_ADD(NOW(), INTERVAL -24*60 HOUR))", true);
    private static readonly IReadOnlyList<string> AdvanceStamp =
        PascalDatabaseHost.ExactTokens("SELECT data FROM dk_updates WHERE nazwa='fNaprawZaliczke2'", true);

    /// <summary>
    /// Both the unit and the routine are compared ignoring case.
    /// </summary>
    private static bool At(PascalHostCallSite site, string unit, string routine) =>
        site.UnitName.Equals(unit, StringComparison.OrdinalIgnoreCase) &&
        site.Routine.Equals(routine, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries the rules in order and returns the result of the first match, or the SQL unchanged
    /// when none matches.
    /// </summary>
    private static string Apply(string sql, IEnumerable<Rule> rules)
    {
        var tokens = PascalDatabaseHost.ExactTokens(sql, true);
        foreach (var rule in rules)
        {
            // A different token count rules a shape out before any token is compared.
            if (tokens.Count != rule.Tokens.Count) continue;
            string? recordId = null;
            var matches = true;
            for (var i = 0; i < tokens.Count && matches; i++)
            {
                var expected = rule.Tokens[i];
                // Each placeholder position must hold a positive integer, and every later
                // placeholder must repeat the same text. So 42 and 42 match, but 42 and 042 do
                // not, even though both parse to 42.
                if (expected == Id)
                {
                    matches = long.TryParse(tokens[i], NumberStyles.None, CultureInfo.InvariantCulture, out var id) &&
                              id > 0 && (recordId is null || recordId == tokens[i]);
                    recordId = tokens[i];
                }
                else
                    matches = tokens[i].Equals(expected, CaseInsensitiveTokens.Contains(expected) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            if (matches)
                return recordId is null ? rule.Result : rule.Result.Replace(Id, recordId, StringComparison.Ordinal);
        }
        return sql;
    }

}

/// <summary>
/// Guards SQL that contains a backslash: such SQL may run only when the session is known to treat
/// the backslash as an escape character.
/// </summary>
internal static class SourceSqlQuoting
{
    internal const string ModeCode = "source_sql_quoting_mode";
    /// <summary>
    /// A backslash anywhere in the text counts, including inside string literals.
    /// </summary>
    internal static bool Applies(string sql) => sql.Contains('\\');
    internal static void RequireCompatible(System.Data.Common.DbConnection connection,
        System.Data.Common.DbTransaction? transaction, CancellationToken ct, string sql)
    {
        ct.ThrowIfCancellationRequested();
        if (connection is System.Data.Odbc.OdbcConnection) return; // native G5 ODBC has its own driver semantics
        MySqlReadDiagnostics.RequireProvider();
        // Continues only when sql_mode was read and lacks NO_BACKSLASH_ESCAPES. A mode that is on,
        // a mode that cannot be read, or a provider other than MySqlConnection all fall through to
        // the failure below.
        if (connection is MySqlConnection table && ServerMode(table, transaction) == false) return;
        // The statement is recorded through ErrorSqlCapture.Plan before the exception is thrown,
        // and the server settings are left unchanged.
        ErrorSqlCapture.Plan("MariaDB/MySQL", sql, "Zapytanie niewykonane: niezgodny lub nieznany tryb cytowania sesji.");
        throw new PascalRuntimeException([new PascalDiagnostic(ModeCode, "Źródłowe zapytanie zawiera odwrotny ukośnik, ale sesja SQL używa NO_BACKSLASH_ESCAPES lub nie można potwierdzić trybu cytowania. Przerwano operację, aby zapytanie nie ominęło kontroli tabel. Ustawienia serwera nie zostały zmienione.")]);
    }

    /// <summary>
    /// Returns true when NO_BACKSLASH_ESCAPES is set, false when it is not, and null when the
    /// scalar is not a string. The query runs inside the caller's transaction when that transaction
    /// is a MySqlTransaction.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool? ServerMode(MySqlConnection connection, System.Data.Common.DbTransaction? transaction)
    {
        // The session's sql_mode tells whether NO_BACKSLASH_ESCAPES is on; no answer is unknown.
        using var command = new MySqlCommand("SELECT @@SESSION.sql_mode", connection, transaction as MySqlTransaction);
        // sql_mode is a comma-separated list, so STRICT_TRANS_TABLES,NO_BACKSLASH_ESCAPES yields
        // true and the caller throws. A mode without that entry yields false.
        return command.ExecuteScalar() is string mode
            ? mode.Split(',').Contains("NO_BACKSLASH_ESCAPES", StringComparer.OrdinalIgnoreCase) : null;
    }
}
