/*
 * Holds a pair of integer identifiers as an immutable value.
 */
namespace RalroRen.Web.Database;

public readonly record struct LegacyRecordAuditIds(int Id1, int Id2);
