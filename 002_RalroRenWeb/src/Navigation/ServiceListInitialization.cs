/*
 * Recognises the dk_rejestr_uslug list from module 03_rejestr_uslug when it has exactly one list
 * script, dk_rejestr_uslug_list.pas. Tables approves only three fixed UPDATE statements, and only
 * when they are issued from uslugi_lista.AktualizujPrzekroczenie in that table's context. For each
 * approved statement it returns the tables the statement touches. Null means the statement is not
 * recognised.
 */
using RalroRen.Web.Database;
using Microsoft.AspNetCore.Builder;
using System.Text.RegularExpressions;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal static class ServiceListInitialization
{
    /// <summary>
    /// The keys are whole statements with single spaces, compared without regard to case; the
    /// values list every table that the statement writes or reads.
    /// </summary>
    private static readonly Dictionary<string, string[]> Writes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UPDATE dk_rejestr_uslug SET przek_db_quota=round(((dk_rejestr_uslug.db_quota/dk_rejestr_uslug.limit_db_quota)*100)-100,2) WHERE dk_rejestr_uslug.db_quota>0"] = ["dk_rejestr_uslug"],
        ["UPDATE dk_rejestr_uslug SET idu=(select max(idf) from mt_serials_cloud where dk_rejestr_uslug.user_name=mt_serials_cloud.user_name ) WHERE idu IS NULL OR idu = 0"] = ["dk_rejestr_uslug", "mt_serials_cloud"],
        ["UPDATE dk_rejestr_uslug SET data_do=(select max(data_waznosci) from dk_faktury_pr LEFT JOIN dk_faktury ON dk_faktury.id=dk_faktury_pr.id_dokumentu where dk_rejestr_uslug.idu=dk_faktury.a_id AND (dk_faktury_pr.nazwa like '%hostin%' OR dk_faktury_pr.nazwa like '%mysql%' OR dk_faktury_pr.nazwa like '%chmura%' ) )"] = ["dk_rejestr_uslug", "dk_faktury_pr", "dk_faktury"],
    };
    internal static bool Matches(NavigationItem list) => list.Module == "03_rejestr_uslug"
        && list.Table == "dk_rejestr_uslug"
        && list.ListScripts.Count == 1
        && list.ListScripts[0] is { Module: "03_rejestr_uslug", File: "dk_rejestr_uslug_list.pas" };
    internal static IReadOnlyList<string>? Tables(PascalExecutionContext context, string sql)
    {
        if (context.TableName != "dk_rejestr_uslug") return null;
        if (context.ActiveHostCallSite is not { } call || !string.Equals(call.UnitName, "uslugi_lista", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(call.Routine, "AktualizujPrzekroczenie", StringComparison.OrdinalIgnoreCase)) return null;
        // Collapses whitespace, so a script's line breaks or double spaces still match a key;
        // apart from spacing and case, the text must match exactly.
        var compact = Regex.Replace(sql.Trim(), @"\s+", " ");
        return Writes.TryGetValue(compact, out var value) ? value : null;
    }
}
