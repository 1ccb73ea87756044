namespace RalroRen.Web.Forms;

/// <summary>Product purchased by the current customer.</summary>
/// <param name="Product">Human-readable product position.</param>
/// <param name="Name">Display name as supplied by the source workflow.</param>
/// <param name="Date">Source-formatted product date.</param>
/// <param name="Expiry">Source-formatted product expiration date.</param>
internal sealed record CallCenterPurchase(string Product, string Name, string Date, string Expiry);

/// <summary>Gross sales total for the current customer and currency.</summary>
/// <param name="Currency">Currency label.</param>
/// <param name="Gross">Gross sales amount.</param>
internal sealed record CallCenterTurnover(string Currency, decimal Gross);
