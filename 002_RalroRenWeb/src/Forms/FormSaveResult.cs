namespace RalroRen.Web.Forms;

using System.Text.Json.Serialization;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Tools;
/// <summary>
/// A deterministic result of submitting a web form. The command union carries
/// the exact programmable modal, close and foreign-record choices, while the
/// presentation flags remain for clients that still render from a flat shape.
/// </summary>
public sealed record FormSaveResult(bool Saved,
	bool Committed, string RecordId, string Version, string SessionId,
	IReadOnlyDictionary<string,string> Values, IReadOnlyList<HookRun> Hooks,
	IReadOnlyList<PascalMessage> Messages, IReadOnlyList<string> Diagnostics,
	IReadOnlyList<string> AfterErrors, IReadOnlyList<FormScriptButton> ScriptButtons)
{
	/// <summary>
	/// Set when the submission asks the client to start a new record after this result.
	/// </summary>
	public bool NewRecordRequested { get; init; }
	public FormOpenCommand OpenRequested { get; init; }
	/// <summary>
	/// Omitted from the JSON when no plan was built, so clients see the key only when a warehouse
	/// foreign-key plan applies.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public AdministrationPlan? WarehouseForeignKeyPlan { get; init; }
	/// <summary>CanSave is retained as an AfterSave outcome.</summary>
	public bool CanSave=>AfterErrors.Count==0;
	public bool CloseRequested { get; init; }
	/// <summary>
	/// Null means the close question was not answered, separate from an explicit refusal.
	/// </summary>
	public bool? CloseAccepted { get; init; }
	public FormConfirmationCommand? ConfirmationRequested { get; init; }
	public FormSelectionCommand? SelectionRequested { get; init; }
	/// <summary>
	/// Defaults to empty rather than null, so clients can enumerate without a check.
	/// </summary>
	public IReadOnlyList<SourceBrowserDocument> ExternalUrls { get; init; }=[];
	public RelatedParentVersion? RelatedParent { get; init; }
	public SourcePrintDocument? PrintDocument { get; init; }
	/// <summary>
	/// Defaults to an empty map when the save produced no host effects.
	/// </summary>
	public IReadOnlyDictionary<string,string> HostEffects { get; init; }=new Dictionary<string,string>();
}
