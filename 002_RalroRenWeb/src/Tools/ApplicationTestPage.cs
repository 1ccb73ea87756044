namespace RalroRen.Web.Tools;

/// <summary>One page read from a durable test replay.</summary>
public sealed record ApplicationTestPage(
    string? Id,
    string State,
    int Files,
    int ProcessedFiles,
    int Total,
    IReadOnlyDictionary<string, int> Counts,
    int Offset,
    IReadOnlyList<ApplicationFunctionTest> Items,
    IReadOnlyList<string> Checks,
    string? ReportPath,
    string? Failure)
{
    /// <summary>Number of rows that ended in an error.</summary>
    public int ErrorTotal { get; init; }

    /// <summary>Rows whose function completed but no verified output supports its result.</summary>
    public int UnverifiedTotal { get; init; }

    /// <summary>Rows whose catalogued behavior has no automated adapter yet.</summary>
    public int MissingAdapterTotal { get; init; }

    /// <summary>Whether every cataloged function has an independently covered row.</summary>
    public bool CoverageComplete { get; init; }

    /// <summary>Which immutable operation the page describes.</summary>
    public string Operation { get; init; } = "test";

    /// <summary>Signed repository evidence supplied by a visual update event.</summary>
    public ApplicationCatalogUpdate? CatalogUpdate { get; init; }

    /// <summary>True only when an interactive page may offer its report directory.</summary>
    public bool CanOpenReportDirectory { get; init; }

    /// <summary>Immutable CSV slice containing only error rows.</summary>
    public string? ErrorReportPath =>
        ReportPath is null ? null : Path.Combine(Path.GetDirectoryName(ReportPath)!, "latest-errors.csv");
}
