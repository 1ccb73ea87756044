namespace RalroRen.Web.Rag;

using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Programs;
using MySqlConnector;

/// <summary>An unexecuted proposal emitted by a model or a repair pipeline.</summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record AssistantSourceProposal(RagScope Scope, JsonElement Arguments);
