/*
 * Defines the JSON body for a label-printing request and the result sent back. The request holds
 * the selected ids, sizing and paging values and optional overrides. The result holds a cancel
 * flag, an optional document, messages and an optional design.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Deserialization throws on any JSON property without a matching parameter, so a misspelled field
/// fails loudly instead of silently taking its default.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationLabelsRequest(
    IReadOnlyList<string> SelectedIds,
    decimal Width = 68,
    decimal Height = 38,
    int Columns = 1,
    int Skip = 0,
    int Copies = 1,
    string Format = "sheet",
    IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null,
    AddressPrintLayout? Layout = null,
    bool Design = false,
    IReadOnlyList<SourceListRow>? SourceRows = null);

public sealed record NavigationLabelsResult(
    bool Cancelled,
    SourcePrintDocument? PrintDocument,
    IReadOnlyList<PascalMessage> Messages)
{
    /// <summary>
    /// This is init-only and outside the positional parameters, so it stays null unless the
    /// producer sets it in an initializer.
    /// </summary>
    public AddressPrintDesign? Design { get; init; }
}
