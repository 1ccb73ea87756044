/*
 * Immutable records hold the editor result, history deletions, basket lines and product details,
 * with JSON attributes shaping how System.Text.Json writes and reads them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

internal sealed record CallCenterEditorResult(
    string Title,
    IReadOnlyList<CallCenterStep> Steps,
    string Version,
    string Selected,
    CallCenterStepText Text)
{
    /// <summary>
    /// When PreviewHtml is null, serialization leaves the property out entirely instead of writing
    /// a null value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PreviewHtml { get; init; }
}

internal sealed record CallCenterHistoryDelete(string Token, string Title);

/// <summary>
/// Deserializing a basket line whose JSON carries any property besides Product and Quantity throws
/// a JsonException instead of silently ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record CallCenterBasketLine(string Product, decimal Quantity);

internal sealed record CallCenterProduct(string Id, string Name, string Symbol);

internal sealed record CallCenterProductDetail(
    CallCenterProduct Product,
    string Type,
    string Stock,
    string Unit,
    string Net,
    string Gross,
    string Producer,
    string Weight,
    string Warranty,
    string Expiry,
    string Ordered,
    string Html);
