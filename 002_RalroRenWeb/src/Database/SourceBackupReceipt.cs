/*
 * Immutable record pairing a source backup's state and file name with an error code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalroRen.Web.Database;

internal sealed record SourceBackupReceipt(string State, string File, string ErrorCode);
