/*
 * Bundles a scope, an upload identifier and a selection into one immutable record.
 */
namespace RalroRen.Web.Creator;

public sealed record CreatorProposalRequest(string Scope, string UploadId, CreatorSelection Selection);
