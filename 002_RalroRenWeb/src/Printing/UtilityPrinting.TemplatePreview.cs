using RalroRen.Web.Tools;

namespace RalroRen.Web.Printing;

public static partial class UtilityPrinting
{
    /// <summary>A sample invoice page, so the appearance can be seen before any invoice is printed.</summary>
    private const string SampleInvoice =
        "<!DOCTYPE html><html lang=\"pl\"><head><meta charset=\"utf-8\"><title>Faktura VAT</title></head><body><main>" +
        "<h1>Faktura VAT 1/2026 (wzór)</h1><p>Sprzedawca: Firma przykładowa</p><p>Nabywca: Klient przykładowy</p>" +
        "<table><tr><th>Nazwa</th><th>Ilość</th><th>Cena netto</th><th>VAT</th><th>Wartość brutto</th></tr>" +
        "<tr><td>Usługa przykładowa</td><td>1</td><td>100,00</td><td>23%</td><td>123,00</td></tr></table>" +
        "</main></body></html>";

    /// <summary>
    /// The saved invoice appearance (copy label and footer note) on the sample invoice page, as a
    /// print job in the same shape as an invoice print.
    /// </summary>
    public static async Task<object> TemplatePreview(InvoiceTemplateSettings settings, PrintJobStore jobs, CancellationToken ct)
    {
        var appearance = await settings.GetAsync(ct);
        var job = jobs.Add("Podgląd wyglądu faktury", InvoiceTemplateSettings.Apply(SampleInvoice, appearance));
        return new { printJob = job.Id, title = job.Title, html = job.Html, format = appearance.Format };
    }
}
