/*
 * Declares immutable records that carry a SQL workbench session's status and a query's outcome;
 * they only hold data and run no queries themselves.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace RalroRen.Web.Tools;

public sealed record SqlWorkbenchStatus(
    string Database,
    string ConnectionId,
    string SessionKey,
    bool CanWrite,
    bool Capturing,
    IReadOnlyList<string> Tables);

public sealed record SqlQueryColumn(string Name, string Type);

/// <summary>
/// Cell values are kept as strings, nested as a list of rows that each hold a list of cells.
/// </summary>
public sealed record SqlQueryResult(
    string Database,
    IReadOnlyList<SqlQueryColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    long AffectedRows,
    bool HasMore,
    int TruncatedCells,
    double DurationMs,
    bool SchemaChanged);
