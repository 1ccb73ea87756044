/*
 * Holds two write-scope helpers. SourceNativeXmlTarget carries the table, column, form and rows of
 * a list's XML write target. Its DeclaredColumn picks the column that target uses, and its
 * RequirePermission rejects the operation with a 403 unless permission checks on every selected
 * row pass. PlannerRefreshWrites allows exactly two dk_planner UPDATE shapes, each tied to one
 * calling routine, and throws on any other SQL.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;
using G = System.Globalization;
using Rx = System.Text.RegularExpressions;

namespace RalroRen.Web.Navigation;

internal sealed record SourceNativeXmlTarget(string Table, string Column, RalroRen.Web.Forms.XmlForm Form, SourceListRow[] Rows)
{
    internal static string DeclaredColumn(NavigationItem list, string table)
    {
        // An explicit `frm` declaration takes precedence over the join-based write target.
        var identity = SourceNavigationFormIdentity.Read(list);
        if (identity.ExplicitTarget && identity.Table.Equals(table, StringComparison.OrdinalIgnoreCase))
        {
            return identity.Column;
        }
        // With no explicit target for this table, it uses the second item of the join-based
        // contract, and it yields null when no projection or native identity exists.
        var identityContract = list.SourceProjection?.NativeIdentity?.JoinedWriteTarget(list, table);
        return identityContract?.Item2;
    }
    internal static void RequirePermission(string table, IReadOnlyList<SourceListRow> rows)
    {
        // Duplicate physical ids are removed so each record is checked once; if any check fails,
        // the whole call fails with a 403.
        if (!RalroRen.Web.Database.PascalPermissionScope.CheckMany(2,
            table, rows.Select(row => row.PhysicalId).Distinct(StringComparer.Ordinal).ToArray()))
        {
            throw new RalroRen.Web.Database.ApiException(403, "list_xml_target_permission",
                "Brak prawa edycji wybranego rekordu w tabeli docelowej " + table + ". Transakcję wycofano.");
        }
    }
}

internal static class PlannerRefreshWrites
{
    /// <summary>
    /// Allows only the whole-table recalculation with "WHERE 1=1", ignoring case and spacing.
    /// </summary>
    private static readonly Rx.Regex Balance = new(
        @"^\s*UPDATE\s+dk_planner\s+SET\s+wartosc_pozostalo\s*=\s*wartosc_zadania\s*-\s*wartosc_finanse\s+WHERE\s+1\s*=\s*1\s*$",
        Rx.RegexOptions.IgnoreCase | Rx.RegexOptions.CultureInvariant);
    /// <summary>
    /// The id must have 1 to 19 digits with no leading zero; the TryParse below also rejects
    /// 19-digit values above long.MaxValue, such as 9999999999999999999.
    /// </summary>
    private static readonly Rx.Regex Parent = new(
        @"^\s*UPDATE\s+dk_planner\s+SET\s+zadanie_glowne\s*=\s*0\s+WHERE\s+id\s*=\s*([1-9][0-9]{0,18})\s*$",
        Rx.RegexOptions.IgnoreCase | Rx.RegexOptions.CultureInvariant);
    internal static void Validate(PascalExecutionContext context, string sql)
    {
        var call = context.ActiveHostCallSite;
        // Lower-casing allows case-insensitive tuple patterns; with no call site, the tuple is
        // (null, null), which matches neither case.
        var routine = (call?.UnitName.ToLowerInvariant(), call?.Routine.ToLowerInvariant());
        if (routine is ("functions_wspolne", "froznicawplat") && Balance.IsMatch(sql))
        {
            return;
        }
        if (routine is ("refresh", "buttonrefresh"))
        {
            var match = Parent.Match(sql);
            if (match.Success && long.TryParse(match.Groups[1].Value, G.NumberStyles.None, G.CultureInfo.InvariantCulture, out _))
            {
                return;
            }
        }
        // Any other SQL, or either pattern coming from the wrong routine, ends up here.
        throw new PascalRuntimeException([new PascalDiagnostic(
            "planner_refresh_write_scope",
            "Odświeżanie zadań nie ma adaptera dla tej zmiany. Transakcja została wycofana.")]);
    }
}
