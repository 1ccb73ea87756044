using System.Xml.Linq;
using System.Text.Json.Serialization;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// One page of a form's data source, rendered as a window of selectable rows.
/// Columns names the window's columns in the query's own order.
/// </summary>
public sealed record FormSelectionPage(
    IReadOnlyList<string> Columns,
    IReadOnlyList<FormSelectionRow> Rows,
    int Offset,
    bool HasMore)
{
    /// <summary>
    /// Whether this part has the generic result-window search box.
    /// </summary>
    public bool SearchEnabled { get; init; } = true;

    /// <summary>
    /// The picker's visible columns, in Columns' order, with whether each can be searched.
    /// </summary>
    public IReadOnlyList<FormSelectionColumn> ColumnFields
    {
        // There is no initializer, so this stays null unless set by WithPickerFields or an
        // initializer, and it is serialized even when null.
        get => field;
        init => field = value;
    }

    /// <summary>
    /// Written only when true; a false value is left out of the response.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool LabelSheet { get; init; }

    /// <summary>
    /// File-cell delete versions. Absent from the response when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string> AttachmentDeleteVersions { get; init; } = null!;

    /// <summary>
    /// The window size read from the query or picker. Null leaves the size unset.
    /// </summary>
    public int? Width { get; init; }
    public int? Height { get; init; }

    /// <summary>
    /// Optional column widths, aligned to the picker's visible columns. Nulls retain the
    /// automatic width for that column.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int?> ColumnWidths { get; init; } = null!;

    internal FormSelectionPage WithPickerColumnWidths(IEnumerable<SourceFieldPicker.Column> visibleColumns)
    {
        int?[] widths = visibleColumns.Select(column => column.Width).ToArray();
        // Widths are attached only when at least one column has one, so [null, 120, null] is kept,
        // while [null, null] leaves ColumnWidths null and the field is left out of the response.
        return widths.Any(width => width is not null)
            ? this with { ColumnWidths = widths }
            : this;
    }

    public FormSelectionPage WithSourceSize(XElement query)
    {
        // No picker selector is passed, so only the query decides the size.
        SourceWindowSize size = SourceWindowSize.Read(query, null);
        return this with { Width = size.Width, Height = size.Height };
    }

    public FormSelectionPage WithPickerSize(XElement query, XElement selector)
    {
        SourceWindowSize size = SourceWindowSize.ReadPicker(query, selector);
        return this with { Width = size.Width, Height = size.Height };
    }

    internal FormSelectionPage WithPickerFields(SourceFieldPicker.Query query, IReadOnlyList<SourceFieldPicker.Column> columns)
    {
        // These are positions in the full column list, hidden columns included, so the index below
        // is taken before filtering to visible columns.
        HashSet<int> searchable = SourceFieldPicker.SearchColumns(columns, query.Table).ToHashSet();
        return this with
        {
            ColumnFields = columns
                .Select((column, index) => new { column, index })
                .Where(item => item.column.Visible)
                .Select(item => FormSelectionColumn.FromSource(
                        item.column.Table + "." + item.column.Name,
                        item.column.Source,
                        searchable.Contains(item.index)
                            && SourceColumnPolicy.Searchable(item.column.Source),
                        null))
                .ToArray()
        };
    }

    /// <summary>
    /// The part's image cells. Absent from the response when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ThumbnailCell> ImageCells { get; init; } = null!;

    /// <summary>
    /// The part's tabs and active tab. Empty by default.
    /// </summary>
    public IReadOnlyList<FormSelectionTab> Tabs { get; init; } = Array.Empty<FormSelectionTab>();
    public int ActiveTab { get; init; }

    /// <summary>
    /// The picker's data fingerprint, or null.
    /// </summary>
    public string Fingerprint { get; init; } = null!;

    /// <summary>
    /// Written only when true; a false value is left out of the response.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool JoinedRows { get; init; }
}

/// <summary>
/// Raised to carry a chosen selection out of the call that makes it, for the form's edit field.
/// </summary>
internal sealed class NativeFormSelection(NativeSourceSelection selection) : Exception
{
    internal NativeSourceSelection Selection { get; } = selection;
}
