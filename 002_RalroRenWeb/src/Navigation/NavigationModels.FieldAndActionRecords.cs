namespace RalroRen.Web.Navigation;


using RalroRen.Web.Diagnostics;

using RalroRen.Web.Forms;

using RalroRen.Web.Programs;

using System.Text.Json.Serialization;

/// <summary>Describes a top-level navigation group.</summary>
public sealed record NavigationModule(string Key, string Caption);

/// <summary>Describes an ordered set of modules, groups, and programs in one UI column.</summary>
public sealed record NavigationColumn(
	int Index,
	string Title,
	IReadOnlyList<NavigationModule> Modules,
	IReadOnlyList<NavigationItem> Items)
{

	/// <summary>Gets the flat list of programs in this column.</summary>
	public IReadOnlyList<NavigationItem> Programs =>
		Modules
			.SelectMany(module => Items.Where(node =>
				string.Equals(node.Module, module.Key, StringComparison.OrdinalIgnoreCase)))
			.SelectMany(programs)
			.Where(item => item.Supported && !item.NavigateOnly)
			.ToList();

	/// <summary>
	/// Yields the item itself first, then recursively every descendant whose Name equals "program",
	/// so nested programs are flattened depth-first under their parent; children with any other
	/// name, and their subtrees, are skipped.
	/// </summary>
	private static IEnumerable<NavigationItem> programs(NavigationItem item) =>
		new[] { item }.Concat(children(item, "program").SelectMany(programs));

	/// <summary>
	/// The type match is an exact, case-sensitive comparison, unlike the module key match above,
	/// which ignores case.
	/// </summary>
	private static IEnumerable<NavigationItem> children(NavigationItem item, string type)
	{
		// Materialized so each recursion level works on a fixed snapshot of matching children.
		var children = item.Children.Where(child => child.Name == type).ToList();
		return children;
	}
}

/// <summary>Represents a table field with legacy browser metadata.</summary>
public sealed record NavigationField(string Name, string? Label, string? DataType, string? Alignment, string? Width, string? SortText, bool? CharacterEntitled);

/// <summary>Represents a named field value used by a program, rule, or panel.</summary>
public sealed record NavigationPanelField(string Name, string? Value, string? LegacyName = null, string? StaticValue = null, string? KindKey = null);

/// <summary>Represents a conditional legacy rule that is retained for diagnostics and tooling.</summary>
public sealed record NavigationRule
{
	/// <summary>
	/// Null means no form-local transform was recorded, so OriginalLegacyConditions falls back to
	/// this rule itself.
	/// </summary>
	private NavigationRule? _originalLegacyConditions;

	public string? Variable { get; init; }

	public string? Label { get; init; }

	public string? Kind { get; init; }

	public string? DisableGrid { get; init; }

	public string? Script { get; init; }

	public string? Action { get; init; }

	/// <summary>Gets the rule disabled web validation requirement.</summary>
	public string? Required { get; init; }

	/// <summary>
	/// Kept as raw legacy text; nothing here parses it.
	/// </summary>
	public string? List { get; init; }

	/// <summary>Gets whether this retained rule retargets a second control.</summary>
	public bool Reverse { get; init; }

	/// <summary>Gets the exact legacy rule script text.</summary>
	public string? Text { get; init; }

	/// <summary>Gets dependent field assignments.</summary>
	public required IReadOnlyList<SourceRuleConsequence> Consequences { get; init; }

	/// <summary>Gets rendering actions.</summary>
	public required IReadOnlyList<SourceRuleAction> Actions { get; init; }

	/// <summary>Gets the original legacy conditions before form-local transforms were applied.</summary>
	public NavigationRule OriginalLegacyConditions =>
		_originalLegacyConditions ?? this;

	/// <summary>
	/// Passing null clears the stored original, so OriginalLegacyConditions reports this rule
	/// again; with-expressions copy the field, so later copies keep the same original.
	/// </summary>
	internal NavigationRule WithOriginalLegacyConditions(NavigationRule? value) =>
		this with { _originalLegacyConditions = value };

	/// <summary>Gets the legacy bracketed variable name for form metadata.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LegacyVariable { get; init; }

	/// <summary>Gets the legacy bracketed display label for form metadata.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LegacyLabel { get; init; }

	/// <summary>Feature players bind local field metadata even when the action is a form switch.</summary>
	[JsonIgnore]
	public NavigationRule? ConditionSource { get; init; }
}

/// <summary>Represents a UI action attached to a row, table, or form directive.</summary>
public sealed record NavigationContextAction(
	string Command,
	string Caption,
	string Action,
	string? Field,
	string? JsonAction,
	string? Color,
	string? Confirmation,
	string? Key,
	bool Default,
	string? Condition,
	string? PanelFields,
	string? PanelTitle,
	string? PanelOn,
	string? PanelFloat,
	IReadOnlyList<NavigationPanelField> Panels,
	string? PrintTemplate = null)
{

	/// <summary>Gets the direct-print action typed during JSON conversion.</summary>
	[JsonIgnore]
	public bool DirectPrint { get; init; }

	/// <summary>Gets the inline cell display behavior.</summary>
	[JsonIgnore]
	public string? DisplayMode { get; init; }

	/// <summary>Gets the prompt field retained from legacy syntax.</summary>
	[JsonIgnore]
	public string? PromptField { get; init; }

	/// <summary>Legacy row hover actions are shortcuts even without keys.</summary>
	[JsonIgnore]
	public bool RowHover { get; init; }
}

/// <summary>Describes a form window print actions.</summary>
public sealed record NavigationPrintTemplate(
	string DocumentKey,
	string Caption,
	string Name = "",
	string LegacyTable = "",
	string LegacyVariant = "dis",
	bool ReadOnlyPreview = true,
	IReadOnlyList<SourceProgramPrint>? SourcePrints = null) : IEquatable<NavigationPrintTemplate>
{
	/// <summary>Gets source-backed print markup.</summary>
	public IReadOnlyList<SourceProgramPrint> SourcePrints { get; init; } = SourcePrints ?? Array.Empty<SourceProgramPrint>();
}
