
/*
 * Immutable record holding one page of issue items with run identity, paging totals, counts,
 * warnings and report path.
 */
namespace RalroRen.Web.Tools;

public sealed record ApplicationIssuesPage(
    string RunId,
    DateTimeOffset? At,
    bool Complete,
    int Total,
    int Offset,
    IReadOnlyDictionary<string, int> Counts,
    IReadOnlyList<ApplicationIssue> Items,
    IReadOnlyList<string> Warnings,
    string ReportPath)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an object initializer and is false
    /// otherwise.
    /// </summary>
    public bool TestComplete { get; init; }
}
