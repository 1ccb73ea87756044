namespace RalroRen.Web.Schema;

/// <summary>
/// Outcome of one upgrade run; Resumed marks continuing an interrupted run.
/// </summary>
internal sealed record SchemaCheckpointResult(
	int Applied,
	int Confirmed,
	bool Resumed,
	string Checkpoint)
{
	internal SchemaCheckpointResult(SchemaCheckpointIntent intent, bool resumed)
		: this(intent.Applied, intent.Confirmed, resumed, intent.Checkpoint) { }
}

/// <summary>
/// The checkpoint a run stands on: its journal id, the source hash it was prepared from, the
/// statements applied and the statements confirmed in the database.
/// </summary>
internal sealed record SchemaCheckpointIntent(string Checkpoint, string SourceHash, int Applied, int Confirmed)
{
	internal static SchemaCheckpointIntent Prepare(string checkpoint, string sourceHash, int applied, int confirmed)
		=> new(checkpoint, sourceHash, applied, confirmed);
}
