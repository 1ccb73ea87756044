namespace RalroRen.Web.Printing;

public static partial class UtilityPrinting
{
    /// <summary>
    /// The barcode of the tools menu: the default Code 39 label of the label printing, with the
    /// requested number of copies in one print job.
    /// </summary>
    public static SourcePrintDocument? Barcode(BarcodePrintRequest request, PrintJobStore jobs) =>
        BarcodeLabelPrinting.Prepare(new BarcodeLabelRequest(request.Value, request.Copies), jobs).PrintDocument;
}
