/*
 * Models one node of the navigation tree sent to the browser, with child nodes nested in Children
 * to form the tree. The positional parameters carry the node's identity, fields, defaults,
 * conditions and children, and init-only properties add metadata that is set only when an object
 * initializer supplies it. The JsonIgnore attributes decide what reaches the client: some
 * properties are always left out, and others are left out only when they hold null or their
 * default. DeveloperOnly and DownloadKsefAttachments are not stored; they are computed from other
 * members each time they are read.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Navigation;

/// <summary>Describes one legacy tree node and its browser-supported metadata.</summary>
public sealed record NavigationItem(
	string Module,
	string Menu,
	string Name,
	string Caption,
	string Table,
	string Variant,
	string FormKey,
	bool NavigateOnly,
	bool Supported,
	string? UnsupportedReason,
	IReadOnlyList<NavigationField> Fields,
	IReadOnlyDictionary<string, string> Defaults,
	IReadOnlyList<NavigationCondition> Conditions,
	IReadOnlyList<string> Warnings,
	IReadOnlyList<NavigationItem> Children,
	string Where = "")
{
	/// <summary>
	/// Redeclaring the positional Where parameter as a property lets JsonIgnore apply to it, so the
	/// filter text is kept out of JSON; it keeps the constructor value, which defaults to "".
	/// </summary>
	[JsonIgnore] public string Where { get; init; } = Where;
	[JsonIgnore] public SourceBookmark? Bookmark { get; init; }
	[JsonIgnore] internal string? SourceFingerprint { get; init; }
	/// <summary>
	/// System.Text.Json writes only public properties by default, so this internal value is not
	/// serialized even though it has no JsonIgnore.
	/// </summary>
	internal string? SourceMenuId { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool OpenAtLogin { get; init; }
	/// <summary>
	/// Computed on every read by scanning Conditions, so it becomes true as soon as any condition
	/// requires a developer; a false value is omitted from JSON.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool DeveloperOnly => Conditions.Any(NavigationConditions.RequiresDeveloper);
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int NewRecordCount { get; init; }
	/// <summary>
	/// Null is omitted from JSON but false is written, so the client can tell an unchecked table
	/// (no property) apart from a table known to be unavailable (false).
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? TableAvailable { get; init; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? TableKind { get; init; }
	[JsonIgnore] public XmlDefinitionDiagnostic? XmlSource { get; init; }
	[JsonIgnore] public SourceFormVariant? VariantSelector { get; init; }
	[JsonIgnore] public string VariantJoin { get; init; } = "";

	public string? LegacyKey { get; init; }

	public bool HasCalendar { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? DefaultPlanningView { get; init; }

	public string ViewKind { get; init; } = "list";

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public NavigationDashboard? Dashboard { get; init; }

	public bool Sortable { get; init; } = true;

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool OnlyModal { get; init; }

	public bool SearchEnabled { get; init; } = true;

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool DownloadAttachments { get; init; }

	/// <summary>
	/// The table and variant checks use ordinal, case-sensitive ==, so a table named "DK_FAKTURY"
	/// yields false even when DownloadAttachments is true.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool DownloadKsefAttachments => DownloadAttachments && Table == "dk_faktury" && Variant == "idsprzedazowa";

	public bool AdvancedSearch { get; init; } = true;

	[JsonIgnore]
	internal IReadOnlyList<SourceRelationSearch> SearchRelationSources { get; init; } =
		Array.Empty<SourceRelationSearch>();

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool HasGantt { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool ForceGantt { get; init; }

	/// <summary>Gets the pool-relative shell window size.</summary>
	public SourceWindowSize WindowSize { get; init; }

	/// <summary>Indicates that at least one legacy default used runtime syntax unsupported by the browser shell.</summary>
	public bool HasUnsupportedDefaults { get; init; }

	/// <summary>Indicates syntax the legacy parser treats as a defect rather than a runtime operator.</summary>
	public bool HasMalformedDefaults { get; init; }

	/// <summary>
	/// Used when no initializer sets Actions, so a node offers all four actions unless they are
	/// replaced explicitly.
	/// </summary>
	public IReadOnlyList<string> Actions { get; init; } =
		["add", "edit", "delete", "print"];

	[JsonIgnore] public IReadOnlyList<SourceListButton> SourceButtons { get; init; } = Array.Empty<SourceListButton>();

	[JsonIgnore] public IReadOnlyList<SourceNavigationMap> SourceMaps { get; init; } = Array.Empty<SourceNavigationMap>();
	[JsonIgnore] public SourceReadTableQuery? FilterQuery { get; init; }
	/// <summary>
	/// Each instance gets its own new empty dictionary, so nodes never share default filter
	/// attributes.
	/// </summary>
	[JsonIgnore] public IReadOnlyDictionary<string, string> FilterAttributes { get; init; } =
		new Dictionary<string, string>();
	public IReadOnlyDictionary<string, NavigationButtonPresentation> Buttons { get; init; } =
		new Dictionary<string, NavigationButtonPresentation>();
	[JsonIgnore] public LegacyInvoiceListPlan? InvoiceList { get; init; }
	[JsonIgnore] public SourceNavigationProjection? SourceProjection { get; init; }

	[JsonIgnore] public IReadOnlyList<NavigationScriptReference> ListScripts { get; init; } =
		Array.Empty<NavigationScriptReference>();
	[JsonIgnore] internal SourceTableImport? ImportSupport { get; init; }
	[JsonIgnore] public IReadOnlyList<string> ListLifecycleDiagnostics { get; init; } = Array.Empty<string>();
	/// <summary>
	/// Declared nullable, but it defaults to "" and has no ignore condition, so it is always
	/// written to JSON, including when it is explicitly set to null.
	/// </summary>
	public string? GroupsSupport { get; init; } = "";
	/// <summary>
	/// Kept as the string "false" rather than a bool, so JSON carries a quoted string value.
	/// </summary>
	public string GroupsAddons { get; init; } = "false";
	public string? TableStyle { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public bool ForceSearchFocus { get; init; }

	public string? DeleteUnsupportedReason { get; init; }
	/// <summary>
	/// Internal, so it is not written to JSON.
	/// </summary>
	[JsonIgnore] internal bool AlternateOwnerDeletion { get; init; }
	public IReadOnlyList<NavigationPanelField> Panels { get; init; } = Array.Empty<NavigationPanelField>();
	public IReadOnlyList<NavigationRule> Rules { get; init; } = Array.Empty<NavigationRule>();
	public IReadOnlyList<NavigationContextAction> ContextMenu { get; init; } = Array.Empty<NavigationContextAction>();
	[JsonIgnore] public IReadOnlyList<NavigationContextAction> CellActions { get; init; } = Array.Empty<NavigationContextAction>();
	public IReadOnlyList<NavigationPrintTemplate> PrintTemplates { get; init; } = Array.Empty<NavigationPrintTemplate>();
}
