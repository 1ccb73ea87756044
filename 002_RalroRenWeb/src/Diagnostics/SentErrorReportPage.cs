namespace RalroRen.Web.Diagnostics;

/// <summary>One page of sent error reports. <paramref name="HasMore"/> says whether more rows
/// remain to request. <paramref name="Total"/> and <paramref name="Completed"/> are report
/// counts, <paramref name="Scope"/> is a display label, and <paramref name="StatusesAvailable"/>
/// says whether the entries carry statuses.</summary>
public sealed record SentErrorReportPage(
    IReadOnlyList<SentErrorReport> Entries,
    bool HasMore,
    int Total,
    int Completed,
    string Scope,
    bool StatusesAvailable);
