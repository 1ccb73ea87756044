namespace RalroRen.Web;

/// <summary>
/// A barcode printed from the tools menu: the encoded value and how many copies.
/// </summary>
public sealed record BarcodePrintRequest(string Value, int Copies = 1);
