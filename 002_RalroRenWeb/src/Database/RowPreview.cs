using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

/// <summary>
/// One page of rows read from a table, a list or a child table: column names, raw cell values
/// and, for list pages, what the list view shows over them (display texts, warnings, thumbnails,
/// counters, the source rows of the page).
/// </summary>
public sealed record RowPreview(
    string Table,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    int Limit,
    int Offset,
    bool HasMore = false)
{
    /// <summary>Result of an ad-hoc query: every row read, with no table and no paging.</summary>
    public RowPreview(IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<object?>> rows)
        : this("", columns, rows, rows.Count, 0) { }

    /// <summary>Shown captions of columns renamed by a show= projection, by column name.</summary>
    public IReadOnlyDictionary<string, string> ColumnAliases { get; init; } = new Dictionary<string, string>();

    /// <summary>Per-column problems found while presenting the page; the rows are still shown.</summary>
    public IReadOnlyDictionary<string, string> ColumnWarnings { get; init; } = new Dictionary<string, string>();

    /// <summary>Display texts of the cells whose shown text differs from the stored value.</summary>
    public IReadOnlyList<NavigationCellText> CellText { get; init; } = [];

    /// <summary>Thumbnail tickets of image columns, by row index.</summary>
    public IReadOnlyList<ThumbnailCell> ImageCells { get; init; } = [];

    internal IReadOnlyList<NativeListCellFailure> NativeCellFailures { get; init; } = [];

    /// <summary>Footer sums of the table, when the definition asks for them.</summary>
    public SourceTableSummary? TableSummary { get; init; }

    /// <summary>Footer values of a list page, by column.</summary>
    public IReadOnlyDictionary<string, string>? Summary { get; init; }

    /// <summary>Columns whose values came back as binary data and are not shown as text.</summary>
    public IReadOnlySet<string> BinaryColumns { get; init; } = new HashSet<string>();

    /// <summary>Column that holds the record id when it is not "id".</summary>
    public string? RecordIdColumn { get; init; }

    /// <summary>Row keys of a source list page, in row order.</summary>
    internal IReadOnlyList<SourceListRow>? SourceRows { get; init; }

    /// <summary>Ticket of the cell snapshot published for this page of a source list.</summary>
    public string? SourceCellPage { get; init; }

    /// <summary>Mark colours (fscolor) of the page's rows.</summary>
    public IReadOnlyList<NavigationRowColor>? RowColors { get; init; }

    /// <summary>Rows that are new since the counter's last visit.</summary>
    public NavigationCounterRows? CounterRows { get; init; }

    /// <summary>Relations the list can be searched through; each has one local key or a foreign column.</summary>
    public IReadOnlyList<NavigationSearchRelation>? SearchRelations { get; init; }

    /// <summary>Whether the numeric search box is cleared after a search (kursor_szukaj).</summary>
    public bool ClearNumericSearch { get; init; }

    /// <summary>Category panel of a settings list.</summary>
    internal SettingsListCategories? SettingsCategories { get; init; }
}

/// <summary>A thumbnail of one image column in one row; the ticket is null when the row has no image.</summary>
public sealed record ThumbnailCell(int Row, string Column, string? Ticket);
