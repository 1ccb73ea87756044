/*
 * Pairs a table name with a read-only list of its column names.
 */
using System.Text.Json;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed record SourceExportColumns(string Table, IReadOnlyList<string> Columns);
