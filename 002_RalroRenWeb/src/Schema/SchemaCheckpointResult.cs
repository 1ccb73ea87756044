namespace RalroRen.Web.Schema;

/// <summary>
/// Outcome of one upgrade run; Resumed marks continuing an interrupted run.
/// </summary>
internal sealed record SchemaCheckpointResult(
	int Applied,
	int Confirmed,
	bool Resumed,
	string Checkpoint);
