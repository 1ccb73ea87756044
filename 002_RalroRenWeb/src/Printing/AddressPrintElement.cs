using System.Text.Json.Serialization;

namespace RalroRen.Web.Printing;

/// <summary>
/// JSON shape of one element sent in an address-printout request.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AddressPrintElement(
    string Id,
    string Kind,
    string Source,
    decimal X,
    decimal Y,
    decimal Width,
    decimal Height,
    decimal FontSize = 10,
    string Text = "",
    bool Bold = false,
    bool Visible = true,
    string BarcodeFormat = "code39",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? FontFamily = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Italic = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Align = null);
