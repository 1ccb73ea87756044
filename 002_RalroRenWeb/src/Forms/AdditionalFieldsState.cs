/*
 * Immutable records describing field definitions, name and caption pairs for panels, and a state
 * record that groups a table's fields with type names and limits.
 */
namespace RalroRen.Web.Forms;

public sealed record AdditionalFieldDefinition(string Id, string Name, string Column, string Type,
    string Default, int Order, int Height, bool Required, bool Visible, bool ColumnExists = true)
{
    public string? PanelName { get; init; }
}

public sealed record AdditionalFieldPanel(string Name, string Caption);

public sealed record AdditionalFieldsState(string Table, string Version, bool CanWrite,
    IReadOnlyList<AdditionalFieldDefinition> Fields, IReadOnlyList<string> Types)
{
    /// <summary>
    /// Defaults to 100 unless an object initializer sets it.
    /// </summary>
    public int MaximumFields { get; init; } = 100;
    public bool SupportsPanelPlacement { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null.
    /// </summary>
    public IReadOnlyList<AdditionalFieldPanel> Panels { get; init; } = [];
}
