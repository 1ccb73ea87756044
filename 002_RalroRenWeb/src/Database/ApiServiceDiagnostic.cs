namespace RalroRen.Web.Database;

// Sanitized service-call timing recorded by the composite browser API.
public sealed record ApiServiceDiagnostic(
    string Service,
    string Stage,
    int Attempt,
    int? UpstreamStatus,
    string ResponseKind,
    string ContentKind,
    int ResponseBytes,
    double ElapsedSeconds,
    int? ProgramSeries);
