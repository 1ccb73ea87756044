using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms
{
    /// <summary>
    /// The customer facts shown beside the script: landline/mobile, address,
    /// city, "client since", status, yearly turnover and purchases.
    /// </summary>
    internal sealed record CallCenterCustomer(
        string Landline,
        string Mobile,
        string Address,
        string City,
        string Since,
        string Status,
        IReadOnlyList<CallCenterTurnover> Turnover,
        IReadOnlyList<CallCenterPurchase> Purchases);

    /// <summary>
    /// One open editor session's ask.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record CallCenterEditorRequest(
        string SessionId,
        string Ticket,
        string? Step = null,
        CallCenterStepEdit? Edit = null,
        bool Preview = false,
        string? TreeVersion = null,
        string? DeleteVersion = null);

    /// <summary>
    /// A step's editables: its place in the reading order (<c>Parent</c>,
    /// <c>Order</c> among its siblings), its title and its text.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    internal sealed record CallCenterStepEdit(
        string? Version,
        string? Parent,
        int Order,
        string? Title,
        string? Question,
        string? Notes);

    /// <summary>
    /// One step in reading order: <c>Parent</c> the step above and
    /// <c>Order</c> its place among the siblings.
    /// </summary>
    internal sealed record CallCenterStep(
        string Id,
        string Parent,
        int Order,
        string Title);

    /// <summary>One step's Question and Notes.</summary>
    internal sealed record CallCenterStepText(
        string? Version,
        string? Question,
        string? Notes);
}
