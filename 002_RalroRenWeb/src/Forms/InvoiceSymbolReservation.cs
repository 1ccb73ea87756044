/*
 * Immutable record grouping an invoice number, series, counter and symbol id, compared by value.
 */
namespace RalroRen.Web.Forms;

public sealed record InvoiceSymbolReservation(string Number, string Series, int Counter, long SymbolId);
