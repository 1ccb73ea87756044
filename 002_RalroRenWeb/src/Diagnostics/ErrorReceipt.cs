/*
 * Two immutable records: a receipt id with a persisted flag, and a directory paired with an
 * incident.
 */
namespace RalroRen.Web.Diagnostics;

public sealed record ErrorReceipt(string Id, bool Persisted);
public sealed record ErrorJournalNotice(string Directory, ErrorIncident Incident);
