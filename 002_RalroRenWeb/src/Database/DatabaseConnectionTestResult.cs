/*
 * Immutable record holding a success flag, database name, server version, table count and elapsed
 * milliseconds.
 */
using System.Text.Json;

namespace RalroRen.Web.Database;

public sealed record DatabaseConnectionTestResult(bool Success, string Database, string ServerVersion, int TableCount, long ElapsedMs);
