namespace RalroRen.Web.Tools;

/// <summary>
/// One stored form-section split, PUT to /api/settings/local/layout-splits. Key names the layout,
/// Value holds its widths (null stores an empty entry), and IfMissing keeps an existing entry
/// untouched, so a default never overwrites a width the user has already chosen.
/// </summary>
public sealed record LocalLayoutSplitUpdate(string Key, double[]? Value, bool IfMissing = false);
