/*
 * Immutable records that describe buttons with their menu items, plus Pascal routine and hook
 * signatures with their parameters. They carry data only, with defaults set on init-only
 * properties, and ArgumentCount is derived from the parameter list.
 */
namespace RalroRen.Web.Pascal;

public sealed record PascalButton(string Name, string Caption, string Handler)
{
    public bool XmlField { get; init; }
    public IReadOnlyList<PascalButtonItem> Items { get; init; } = Array.Empty<PascalButtonItem>();
    public string Parent { get; init; } = "pnlBtnLeft";
    public int Width { get; init; } = 100;
    /// <summary>
    /// Null unless set in an initializer, unlike Width, which defaults to 100.
    /// </summary>
    public int? Height { get; init; }
    public int Left { get; init; }
    public int Top { get; init; }
    public int ImageIndex { get; init; } = -1;
    public string Hint { get; init; } = "";
}

public sealed record PascalButtonItem(int Index, string Caption, string Handler)
{
    /// <summary>
    /// Items start visible and enabled unless an initializer overrides them.
    /// </summary>
    public bool Visible { get; init; } = true;
    public bool Enabled { get; init; } = true;
}

public sealed record PascalParameterSignature(string Name, string Type, bool ReadOnly, bool ByReference = false)
{
}

public sealed record PascalRoutineDefinition(
    string Name,
    string UnitName,
    string ReturnType,
    IReadOnlyList<PascalParameterSignature> Parameters,
    int Line,
    bool BodyParsed)
{
}

public sealed record PascalHookSignature(
    string Name,
    string UnitName,
    string ReturnType,
    IReadOnlyList<PascalParameterSignature> Parameters)
{
    /// <summary>
    /// Read from Parameters on each access, so it always equals that list's count.
    /// </summary>
    public int ArgumentCount => Parameters.Count;
    public int Line { get; init; }
    /// <summary>
    /// Has no default, so it stays null unless an initializer sets it.
    /// </summary>
    public string SourcePath { get; init; }
}
