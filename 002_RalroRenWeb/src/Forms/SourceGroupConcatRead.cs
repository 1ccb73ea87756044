using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

// Refuses group lists read from a truncated or incompletely diagnosed result.
internal static class SourceGroupConcatRead
{
    internal const string TruncatedCode = "sql_result_truncated";
    internal const string IncompleteCode = "sql_warning_diagnostics_incomplete";

    /// <summary>
    /// Both truncated results and incomplete warning diagnostics count as integrity failures, so
    /// the group list is not used.
    /// </summary>
    internal static bool RefusesIncompleteResult(string? code) =>
        MySqlReadDiagnostics.IsIntegrityFailure(code);
}
