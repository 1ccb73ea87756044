/*
 * Holds one source row: a table name and its string column values.
 */
namespace RalroRen.Web.Database;

public sealed record FirstRunSourceRow(string Table, IReadOnlyDictionary<string, string> Values);
