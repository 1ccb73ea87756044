/*
 * Checks a barcode label request, builds a layout in millimetres, and then either returns an
 * editing model or renders HTML copies and stores them as a print job. Prepare is the single entry
 * point and uses only the request and the job store.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Printing
{
    /// <summary>Etykieta kodu kreskowego jest edytowalnym układem mm renderowanym do dokumentu wydruku HTML.
    /// Backend nie sięga przy tym po bazę ani zamówienia.</summary>
    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    public sealed record BarcodeLabelRequest(string Value, int Copies = 1, decimal Width = 68m, decimal Height = 38m, AddressPrintLayout? Layout = null, bool Design = false);

    public sealed record BarcodeLabelResult(object? Design = null, SourcePrintDocument? PrintDocument = null);
    public static class BarcodeLabelPrinting
    {
        public static BarcodeLabelResult Prepare(BarcodeLabelRequest request, PrintJobStore jobs)
        {
            // Any of these failures gives a 400 ApiException: a null value, more than 2000
            // characters, a control character, copies outside 1–100, width outside 10–200, or
            // height outside 10–285.
            if (request.Value is null || request.Value.Length > 2000 || request.Value.Any(char.IsControl) ||
                request.Copies is < 1 or > 100 || request.Width is < 10 or > 200 || request.Height is < 10 or > 285)
                throw new ApiException(400, "barcode_label", "Sprawdź kod, rozmiar etykiety i liczbę kopii (1–100).");
            // For a 68×38 request, the default layout puts one code39 barcode at 2,2 with size
            // 64×34. A supplied layout is also validated against the requested size.
            AddressPrintLayout layout = request.Layout ?? new(
                request.Width, request.Height,
                [
                    new("barcode", "barcode", "barcode", 2, 2, request.Width - 4, request.Height - 4, 10, "", false, true, "code39")
                ]); layout.Validate(request.Width, request.Height);
            Dictionary<string, string> sample = new() { ["barcode"] = request.Value };
            // Design mode returns the layout with the value as sample data and a "transient"
            // revision, and no job is stored.
            if (request.Design)
                return new(Design: new { Layout = layout, Sample = sample, Fields = new[] { "barcode", "text" }, BarcodeImages = new Dictionary<string, string>(), Revision = "transient" });
            // The single sample row is rendered request.Copies times.
            string html = AddressPrintLayout.Render(layout, [sample], false, 1, 0, request.Copies);
            // The job keeps the layout's page size, and its id, title and HTML are returned as an
            // html print document.
            PrintJob job = jobs.Add("Kody kreskowe", html, false, layout.Width, layout.Height);
            return new(PrintDocument: new(job.Id, job.Title, job.Html, "html", [], []));
        }
    }
}
