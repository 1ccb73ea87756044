/*
 * Recognizes two context-menu actions on the customer-order position table and adapts cost
 * calculations in Pascal scripts to schemas that lack the purchase-cost columns. SalesOnly decides
 * which schema variant applies. ReadSalesOnly and OmitAbsentPurchaseTotal then take effect only
 * inside the AktualizujWyniki routine of one unit, supplying zero for the missing rate and price
 * columns and skipping the two purchase totals.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Bounded ValvoNia menu actions over the real customer-order child schema.</summary>
internal static class SourceOrderPositionActions
{
    internal const string PositionScript = "zamowienia_produkty.pas";
    private const string Table = "dk_zamowienia_pr";
    /// <summary>
    /// These five columns must be either all present or all absent; SalesOnly rejects any mixture.
    /// </summary>
    private static readonly string[] PurchaseFields = ["k_stawka_vat", "k_cena_netto", "k_cena_brutto", "k_wartosc_netto", "k_wartosc_brutto"];

    internal static bool Matches(string module, LegacyFormShowTable source, NavigationContextAction action)
    {
        // Any other child-table shape, any non-null ReadQuery or any other script returns false
        // whatever the action is.
        if (module == "05_zamowienia_valvonia" && source.Name == "showtable2" && source.ParentLink is
            { ParentTable: "dk_zamowienia", ParentField: "id", ChildTable: Table, ChildField: "id_dokumentu", ReadQuery: null }
            && SourceChildMenuActions.Script(source) == "dk_zamowienia.pas")
            return action.Key == "menu1/mn1" && action.Handler.Equals("DuplikujPozycje", StringComparison.OrdinalIgnoreCase)
                || Partial(action);
        return false;
    }

    internal static bool Partial(NavigationContextAction action) =>
        action.Key == "menu1/mn2" && action.Handler.Equals("PozycjaCzesciowa", StringComparison.OrdinalIgnoreCase);

    internal static bool SalesOnly(IReadOnlyDictionary<string, string> row, ISet<string> fields)
    {
        // Returns true only when neither the row nor the field set has any purchase column. If the
        // row has none but the field set names one, the count of 0 is not 5, and a 422 is raised;
        // a row with 3 of the 5 columns also raises a 422.
        var present = PurchaseFields.Count(row.ContainsKey);
        if (present == 0 && !PurchaseFields.Any(fields.Contains))
            return true;
        if (present != PurchaseFields.Length)
            throw new ApiException(422, "valvonia_purchase_schema", "Realizacja częściowa wymaga spójnej konfiguracji pól kosztu zakupu w XML i bazie.");
        // With the full purchase schema, both totals are added to the caller's mutable field set.
        fields.Add("k_wartosc_netto");
        fields.Add("k_wartosc_brutto");
        return false;
    }

    internal static bool CostCalculation(PascalHostCallSite? site) =>
        site is not null && site.UnitName.Equals("dk_zamowieniaprodukty_valvonia", StringComparison.OrdinalIgnoreCase)
        && site.Routine.Equals("AktualizujWyniki", StringComparison.OrdinalIgnoreCase);

    internal static string ReadSalesOnly(string sql, PascalHostCallSite? site)
    {
        // Only the exact prefix followed by plain digits for a positive id matches, since
        // NumberStyles.None rejects signs and spaces. For example, "…WHERE id=42" is rewritten
        // with id=42, while "…WHERE id=42 AND x" fails to parse and is returned unchanged.
        if (CostCalculation(site) && sql.StartsWith("SELECT * FROM dk_zamowienia_pr WHERE id=", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(sql.AsSpan("SELECT * FROM dk_zamowienia_pr WHERE id=".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0)
            return "SELECT dk_zamowienia_pr.*,0 AS k_stawka_vat,0 AS k_cena_netto,0 AS k_cena_brutto "
                + "FROM dk_zamowienia_pr WHERE id=" + id.ToString(CultureInfo.InvariantCulture);
        return sql;
    }

    /// <summary>
    /// The table name and field names are compared case-insensitively, and the condition holds only
    /// within the cost-calculation routine.
    /// </summary>
    internal static bool OmitAbsentPurchaseTotal(string table, string field, PascalHostCallSite? site) =>
        table.Equals(Table, StringComparison.OrdinalIgnoreCase) && CostCalculation(site)
        && (field.Equals("k_wartosc_netto", StringComparison.OrdinalIgnoreCase) || field.Equals("k_wartosc_brutto", StringComparison.OrdinalIgnoreCase));
}
