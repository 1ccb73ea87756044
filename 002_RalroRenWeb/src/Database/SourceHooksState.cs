/*
 * Records pairing an optional program id with a connection, and local attachment paths.
 */
namespace RalroRen.Web.Database;

internal sealed record SharedDatabaseConnection(int? ProgramId, DbConnectionRequest Connection);

internal sealed record SourceLocalAttachment(string Mode, string Table, string Owner, string Path);
