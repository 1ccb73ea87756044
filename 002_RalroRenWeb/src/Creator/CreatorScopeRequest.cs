/*
 * Wraps a single scope string in an immutable record with value-based equality.
 */
namespace RalroRen.Web.Creator;

public sealed record CreatorScopeRequest(string Scope);
