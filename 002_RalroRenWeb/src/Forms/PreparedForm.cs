namespace RalroRen.Web.Forms;
/// <summary>
/// A completely specified form definition ready for pure lifecycle commands.
/// This exists so verification and application code cannot silently rediscover
/// or synthesize entity state from different source filesystems.
/// </summary>
public sealed record PreparedForm(FormLifecyclePlan Plan,
	IReadOnlyList<LegacyFieldOptionsDefinition>? Options);
