/*
 * Records carry a planner write command with an optional input token and answer, and its write
 * result with an optional navigation input, input token and form record.
 */
using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Navigation
{
    internal sealed record SourceResourcePlannerActionRequest(
        SourceResourcePlannerWrite Command,
        string? InputToken = null,
        string? Answer = null);

    internal sealed record SourceResourcePlannerActionResult(
        SourceResourcePlannerWriteResult Result,
        NavigationInput? Input = null,
        string? InputToken = null,
        FormRecord? Form = null);
}
