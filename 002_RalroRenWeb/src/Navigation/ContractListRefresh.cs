/*
 * Limits the SQL that the contract refresh may run when the active host call site is the refresh
 * unit's buttonrefresh routine. ResetMarker rewrites the LIKE-based delete of the reminder marker
 * into the exact delete. ValidateWrite rejects every write outside that call site, and inside it
 * admits only that delete or two fixed UPDATE shapes on dk_rejestr_umow. Read confines reads to
 * four tables.
 */
using System.Text.RegularExpressions;

namespace RalroRen.Web.Navigation;

internal static class ContractListRefresh
{
    private const RegexOptions Options=RegexOptions.CultureInvariant|RegexOptions.IgnoreCase|RegexOptions.NonBacktracking;
    private const string Marker="DELETE FROM dk_updates WHERE nazwa = 'cronPokazWygasajace'";
    private static readonly Regex LegacyMarker=new(@"\A\s*DELETE\s+FROM\s+dk_updates\s+WHERE\s+nazwa\s+LIKE\s+'%cronPokazWygasajace%'\s*\z",Options);
    /// <summary>
    /// NonBacktracking, set in Options, keeps matching time linear in the input. This matches, for
    /// example, "update dk_rejestr_umow set postep = -1.5e3 where id = 42". The id must start with
    /// 1-9 and have at most 19 digits, so 0 and 007 are refused.
    /// </summary>
    private static readonly Regex Progress=new(@"\A\s*UPDATE\s+dk_rejestr_umow\s+SET\s+postep\s*=\s*[+-]?[0-9]+(?:\.[0-9]+)?(?:e[+-]?[0-9]+)?\s+WHERE\s+id\s*=\s*[1-9][0-9]{0,18}\s*\z",Options);
    /// <summary>
    /// Each counter is 1-19 unsigned digits, and the three columns must appear in exactly this
    /// order.
    /// </summary>
    private static readonly Regex Counters=new(@"\A\s*UPDATE\s+dk_rejestr_umow\s+SET\s+ilosc_aneksow\s*=\s*[0-9]{1,19}\s*,\s*ilosc_zal\s*=\s*[0-9]{1,19}\s*,\s*ilosc_pozycji\s*=\s*[0-9]{1,19}\s+WHERE\s+id\s*=\s*[1-9][0-9]{0,18}\s*\z",Options);
    internal static string ResetMarker(Pascal.PascalExecutionContext context,string sql)=>IsRefresh(context)&&LegacyMarker.IsMatch(sql)?Marker:sql;
    /// <summary>
    /// Marker is compared ignoring case, so the output of ResetMarker is accepted.
    /// </summary>
    internal static void ValidateWrite(Pascal.PascalExecutionContext context,string sql){if(IsRefresh(context)&&(sql.Equals(Marker,StringComparison.OrdinalIgnoreCase)||Progress.IsMatch(sql)||Counters.IsMatch(sql)))return;throw new Pascal.PascalRuntimeException(new[]{new Pascal.PascalDiagnostic("contracts_refresh_write_scope","Przeliczenie umów może zapisać tylko postęp, liczniki i znacznik przypomnień.")});}
    /// <summary>
    /// The first reported table outside the four allowed names aborts with a diagnostic. Otherwise
    /// the SQL is returned unchanged.
    /// </summary>
    internal static string Read(string sql,string database){Forms.PascalDatabaseHost.ValidateReadTables(sql,database,table=>{if(table!="dk_rejestr_umow"&&table!="dk_aneksy"&&table!="dk_umowy_pr"&&table!="dk_attachments")throw new Pascal.PascalRuntimeException(new[]{new Pascal.PascalDiagnostic("contracts_refresh_read_scope","Przeliczenie umów odwołuje się do tabeli spoza swojego zakresu.")});},true);return sql;}
    private static bool IsRefresh(Pascal.PascalExecutionContext context)=>context.ActiveHostCallSite is {UnitName:var unit,Routine:var routine}&&unit.Equals("refresh",StringComparison.OrdinalIgnoreCase)&&routine.Equals("buttonrefresh",StringComparison.OrdinalIgnoreCase);
}
