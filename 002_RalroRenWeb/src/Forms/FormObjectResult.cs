/*
 * Immutable record bundling the optional results a form action can return; every positional member
 * defaults to null.
 */
namespace RalroRen.Web.Forms;

public sealed record FormObjectResult(
    IReadOnlyDictionary<string, string>? Values = null,
    FormOpenCommand? OpenRequested = null,
    Printing.SourcePrintDocument? PrintDocument = null,
    SourceBrowserDocument? Browser = null,
    Printing.AddressPrintDesign? Design = null,
    string? LayoutRevision = null,
    string? PopupGroup = null)
{
    /// <summary>
    /// Set through an object initializer; false otherwise.
    /// </summary>
    public bool PrintRequested { get; init; }
}
