using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>One compile-time structural button slot projected from an enumerated selector.</summary>
public sealed record FormScriptButtonItem(int Index, string? Caption, bool Supported, bool Enabled,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>Compile-time object method dispatched by the inert click action.</summary>
    public string? ObjectAction { get; init; }
}

/// <summary>One structural button projected by the platform-free Pascal compiler.</summary>
public sealed record FormScriptButton(string Name, string? Caption, bool Supported,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>Compile-time object method dispatched by the inert click action.</summary>
    public string? ObjectAction { get; init; }
    /// <summary>Pascal form-local interface expression (or name) controlling paint/click.</summary>
    public string? DynamicVisibility { get; init; }
    /// <summary>
    /// Defaults describe a plain visible, enabled button with a primary action; a compiled source
    /// changes them only through init.
    /// </summary>
    public bool HasPrimaryAction { get; init; } = true;
    public bool Enabled { get; init; } = true;
    public bool Visible { get; init; } = true;
    /// <summary>
    /// Defaults to empty, not null, so a missing hint is told apart from one cleared to null.
    /// </summary>
    public string? Hint { get; init; } = "";
    /// <summary>Original control identity supplied by the pass-one class catalog.</summary>
    public string? Parent { get; init; } = "pnlBtnLeft";
    /// <summary>Original client geometry recovered from the Pascal source.</summary>
    public int Width { get; init; } = 100;
    /// <summary>
    /// Null means no height was given, unlike Width, which falls back to 100.
    /// </summary>
    public int? Height { get; init; }
    /// <summary>
    /// Left and Top default to zero when the source gives no position.
    /// </summary>
    public int Left { get; init; }
    public int Top { get; init; }
    /// <summary>
    /// -1 means no image is assigned.
    /// </summary>
    public int ImageIndex { get; init; } = -1;
    /// <summary>Compile-time enumerated button elements.</summary>
    public IReadOnlyList<FormScriptButtonItem> Items { get; init; } =
        Array.Empty<FormScriptButtonItem>();
}
