namespace RalroRen.Desktop;

/// <summary>
/// One local service in the service status list. State is "running", "starting", "stopped",
/// "process" (a process without a confirmed TCP port) or "not_installed". Without endpoints given,
/// the service's own host and port are its only endpoint.
/// </summary>
public sealed record LocalServiceInstance(
    string Id,
    string Kind,
    string Name,
    string State,
    string? Host,
    int? Port,
    int? ProcessId,
    string Detail,
    IReadOnlyList<LocalServiceEndpoint>? Endpoints = null)
{
    public IReadOnlyList<LocalServiceEndpoint> Endpoints { get; init; } =
        Endpoints ?? (Host is not null && Port is int port ? [new LocalServiceEndpoint(Host, port)] : []);
}

public sealed record LocalServiceEndpoint(string Host, int Port);

/// <summary>
/// What /api/desktop/services-status answers: the services found at CapturedAt and the warnings
/// about what could not be read.
/// </summary>
public sealed record LocalServicesSnapshot(
    DateTimeOffset CapturedAt,
    IReadOnlyList<LocalServiceInstance> Services,
    IReadOnlyList<string> Warnings);
