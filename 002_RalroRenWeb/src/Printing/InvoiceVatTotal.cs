namespace RalroRen.Web.Printing
{
    /// <summary>Jedna pozycja tabeli sum VAT faktury: stawka, netto, VAT i brutto.</summary>
    public sealed record InvoiceVatTotal(string Rate, decimal Net, decimal Vat, decimal Gross);
}
