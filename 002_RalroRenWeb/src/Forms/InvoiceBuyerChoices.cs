/*
 * Positional record grouping a session id, a field name, buyer choices and a has-more flag.
 */
using System.Collections.Generic;

namespace RalroRen.Web.Forms
{
    public sealed record InvoiceBuyerChoices(
        string SessionId,
        string Field,
        IReadOnlyList<InvoiceBuyerChoice> Choices,
        bool HasMore);
}
