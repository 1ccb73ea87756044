/*
 * Request carrying the profile name, database and optional profile id.
 */
using System.Text.Json;

namespace RalroRen.Web.Database;

public sealed record ProfileNamePreviewRequest(string Name, string Database, long? ProfileId = null);
