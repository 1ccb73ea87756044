/*
 * Recognises one legacy layout button: Matches returns true only when module, one of two keys and
 * every checked action field equal fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalroRen.Web.Forms;

/// <summary>
/// Desktop sale scanner button metadata.
/// </summary>
internal static class SourceSaleScanner
{
    /// <summary>
    /// Compared case-sensitively against action.Handler.
    /// </summary>
    internal const string Hook = "skanujkodean";

    internal static bool Matches(string? module, string? key, LegacyFormLayoutAction? action)
    {
        var parentMatches = module == "04_sprzedaz"
            && (key == "dk_sprzedaz:default" || key == "dk_sprzedaz:koszyk");
        // Null or hidden actions, or no non-null condition with ifcloud equal to true, give false.
        var actionMatches = parentMatches
            && action is not null
            && action.Kind == "xml-button-item"
            && action.Name == "btnxn3"
            && action.Handler == Hook
            && !action.Hidden
            && action.Attributes.GetValueOrDefault("$button") == "btnx1"
            && action.Conditions.Any(condition => condition is not null
                && condition.Attribute == "ifcloud"
                && condition.Value == "true");
        // actionMatches already requires parentMatches.
        return parentMatches && actionMatches;
    }
}
