using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// The stock-document position action whose handler rebuilds the markup of the whole document
/// through Fnc_odbuduj_narzut2. It rewrites every position of the document, so its reference rows
/// are all the document's positions, not only the selected ones.
/// </summary>
internal sealed class SourceDocumentQuantity
{
    internal const string Routine = "Fnc_odbuduj_narzut2";

    /// <summary>
    /// True for the positions table of a stock document, linked by id_dokumentu, whose handler
    /// calls the markup rebuild.
    /// </summary>
    internal static bool Matches(PascalPreparedScript script, string handler, LegacyFormShowTable source) =>
        source.ParentLink is { ParentTable: "dk_dokumenty", ParentField: "id", ChildTable: "dk_dokumenty_pr", ChildField: "id_dokumentu" }
        && script.InspectNativeCalls(handler).Any(call => call.Name.Equals(Routine, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The host's native markup rebuild. No rule of the rebuild is given here, so the call is
    /// refused before anything is written, with the changes of the action rolled back.
    /// </summary>
    internal object Recalculate(NavigationPascalHost host, IReadOnlyList<object> args) =>
        throw new ApiException(422, "document_quantity_host", "Przebudowa narzutu dokumentu nie jest obsługiwana w tym oknie. Zmiany wycofano.");
}
