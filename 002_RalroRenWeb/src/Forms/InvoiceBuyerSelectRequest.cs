/*
 * Positional record grouping a session id, string-keyed form values and a buyer id.
 */
using System.Collections.Generic;

namespace RalroRen.Web.Forms
{
    public sealed record InvoiceBuyerSelectRequest(
        string SessionId,
        Dictionary<string, string> Values,
        string BuyerId);
}
