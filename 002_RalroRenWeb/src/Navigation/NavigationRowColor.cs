namespace RalroRen.Web.Navigation;

/// <summary>
/// The colour mark of one row of a list page: Row is the position in the page's rows, Color the
/// #rrggbb colour and Caption the name of the mark shown as its hint.
/// </summary>
public sealed record NavigationRowColor(int Row, string Color, string Caption);
