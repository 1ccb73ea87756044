/*
 * Immutable records carry a sale's lines and buyer details to a fiscal device and report the
 * connected device's driver and VAT rates.
 */
using System.Collections.Generic;

namespace RalroRen.Web.Devices;

/// <summary>
/// VatLetter may be null, leaving a line with only its numeric Vat.
/// </summary>
internal sealed record FiscalSaleLine(string Name, string Unit, decimal Quantity, decimal Price, decimal Vat, char? VatLetter);

internal sealed record FiscalSale(
    bool Invoice, string Number, string TaxNumber, string Buyer, string BuyerAddress, string Payment,
    string PaymentType, string SaleDate, string PaymentDate, string Comment, decimal Total,
    IReadOnlyList<FiscalSaleLine> Lines);

public sealed record FiscalConnectionInfo(string Device, string Driver, IReadOnlyList<decimal> VatRates);
