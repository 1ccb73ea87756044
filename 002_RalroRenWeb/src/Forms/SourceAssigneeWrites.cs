/*
 * Narrows SQL issued from a parent table's fafteradd routine so that updates of the dk_realizujacy
 * name columns touch only the rows of the record being added. Scope returns the statement
 * unchanged unless the active call site matches the parent table and routine and the owner parses
 * to a nonzero integer. A statement is recognised by comparing its ExactTokens sequence with that
 * of a known statement. Anything unrecognised passes through as given.
 */
using RalroRen.Web.Pascal;
using System.Globalization;

namespace RalroRen.Web.Forms;

internal static class SourceAssigneeWrites
{
    /// <summary>
    /// Each entry is a statement prefix, and Scope appends the expected filter to it before
    /// comparing.
    /// </summary>
    private static readonly string[] Updates =
    [
        "UPDATE dk_realizujacy SET up_imie=ifnull((select imie from dk_users where dk_users.id=dk_realizujacy.idu),''), up_nazwisko=ifnull((select nazwisko from dk_users where dk_users.id=dk_realizujacy.idu),'') where 1=1 AND dk_realizujacy.idu>0 AND ifnull(up_imie,'')=''",
        "UPDATE dk_realizujacy SET up_imie_nazwisko=concat(up_imie,' ',up_nazwisko) where 1=1 AND dk_realizujacy.idu>0 AND ifnull(up_imie_nazwisko,'')=''"
    ];
    private const string Common = " where 1=1 AND dk_realizujacy.idu>0 ";
    private const string Discriminator = " AND dk_realizujacy.tabela='dk_produkcja'";
    private const string AgreementUpdate = "UPDATE dk_realizujacy SET up_imie=(select imie from dk_users where dk_users.id=dk_realizujacy.idu), up_nazwisko=(select nazwisko from dk_users where dk_users.id=dk_realizujacy.idu) where idu>0 AND ifnull(up_imie,'')=''";

    internal static string Scope(PascalExecutionContext context, string parentTable, string owner, string sql)
    {
        var site = context.ActiveHostCallSite;
        if (site is null || !site.UnitName.Equals(parentTable, StringComparison.OrdinalIgnoreCase) ||
            !site.Routine.Equals("fafteradd", StringComparison.OrdinalIgnoreCase) ||
            !long.TryParse(owner, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var id) || id == 0)
            return sql;

        var tokens = PascalDatabaseHost.ExactTokens(sql, true);
        // For the agreement register, an exact AgreementUpdate gets a table and record filter;
        // owner "42" appends "AND dk_realizujacy.tabela='dk_rejestr_umow' AND
        // dk_realizujacy.idr=42".
        if (parentTable == "dk_rejestr_umow" && tokens.SequenceEqual(PascalDatabaseHost.ExactTokens(AgreementUpdate, true), StringComparer.Ordinal))
            return AgreementUpdate + " AND dk_realizujacy.tabela='dk_rejestr_umow' AND dk_realizujacy.idr=" +
                id.ToString(CultureInfo.InvariantCulture);
        if (parentTable != "dk_produkcja") return sql;
        // The incoming filter matches unassigned rows (idr<=0) or the owner's rows. The
        // replacement keeps only idr equal to the parsed id, so unassigned rows are no longer
        // updated.
        var scoped = Discriminator + " AND (dk_realizujacy.idr<=0 OR dk_realizujacy.idr=" + owner + ")";
        var replacement = Discriminator + " AND dk_realizujacy.idr=" + id.ToString(CultureInfo.InvariantCulture);
        foreach (var update in Updates)
            if (tokens.SequenceEqual(PascalDatabaseHost.ExactTokens(update + scoped, true), StringComparer.Ordinal))
                return update + replacement;
        return sql;
    }
}
