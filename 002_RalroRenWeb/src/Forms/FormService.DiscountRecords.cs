/*
 * Declares value-compared immutable records, private to FormService, that carry discount payment,
 * compensation and issue data; a payment baseline wraps payment totals, which may hold an optional
 * compensation.
 */
using System.Security.Cryptography;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Records compare by value, so two compensations with the same digest and posted amount are
    /// equal.
    /// </summary>
    private sealed record DiscountCompensation(string Digest, decimal Posted);
    private sealed record CompensationGroup(string Currency, long Branch, long Buyer, bool Active, bool MarkedPaid);

    private sealed record CompensationMember(
        string Currency,
        long Branch,
        long Buyer,
        int Direction,
        bool Active);

    /// <summary>
    /// A null Compensation, Latest or ConversionRate stays distinct from a zero value.
    /// </summary>
    private sealed record DiscountPayments(
        string Digest,
        decimal Amount,
        DateOnly? Latest,
        decimal? ConversionRate,
        bool HasPaymentRows,
        DiscountCompensation? Compensation);

    /// <summary>
    /// Pairs payment totals with stored values, either of which may be null.
    /// </summary>
    private sealed record DiscountPaymentBaseline(
        DiscountPayments Payments,
        string Currency,
        decimal Gross,
        decimal? StoredAmount,
        DateOnly? PaidDate,
        bool StatusEdited);

    /// <summary>
    /// Only Number and Rate may be null.
    /// </summary>
    private sealed record DiscountIssue(
        long Document,
        long Line,
        long InvoiceLine,
        long Warehouse,
        long Product,
        decimal Quantity,
        string? Number,
        string Currency,
        decimal? Rate,
        long Branch,
        long Buyer);
}
