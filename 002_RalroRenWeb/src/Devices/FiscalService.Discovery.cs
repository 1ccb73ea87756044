using System.Net.Sockets;
using RalroRen.Web.Database;

namespace RalroRen.Web.Devices;

public sealed partial class FiscalService
{
    private static readonly string[] DiscoveryProtocols = ["thermal", "novitus-xml"];

    /// <summary>
    /// Asks the printers that can name themselves (the requested protocol, or each such protocol)
    /// at the requested endpoint, or else at every serial port but the scale's. Each attempt gets
    /// 3 seconds and the whole search 60; the first printer that answers is returned.
    /// </summary>
    private async Task<FiscalDiscoveryResult> DiscoverCoreAsync(
        FiscalDiscoveryRequest request,
        IReadOnlyList<int> ports,
        int configuredScalePort,
        CancellationToken ct)
    {
        if (request is null || request.Protocol != "" && !DevicePreferenceValue.IsFiscalProtocol(request.Protocol))
            throw new ApiException(400, "fiscal_discovery", "Wybierz obsługiwany protokół drukarki lub pozostaw go pusty.");
        if (request.Endpoint != "") FiscalEndpoint.Parse(request.Endpoint);
        var protocols = request.Protocol == "" ? DiscoveryProtocols : [request.Protocol];
        var scale = request.ScalePort != 0 ? request.ScalePort : configuredScalePort;
        var endpoints = request.Endpoint != ""
            ? [request.Endpoint]
            : ports.Where(port => port != scale).Select(port => "COM" + port).ToArray();
        await _gate.WaitAsync(ct);
        try
        {
            using var _ = await ProcessLockAsync(ct);
            using var search = CancellationTokenSource.CreateLinkedTokenSource(ct);
            search.CancelAfter(TimeSpan.FromSeconds(60));
            var checkedPorts = 0;
            foreach (var endpoint in endpoints)
            {
                if (search.IsCancellationRequested) break;
                checkedPorts++;
                foreach (var protocol in protocols)
                {
                    var driver = _factory.Create(protocol);
                    try
                    {
                        if (driver is not IFiscalDiscoveryDriver discovery) continue;
                        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(search.Token);
                        attempt.CancelAfter(TimeSpan.FromSeconds(3));
                        var identity = await discovery.IdentifyAsync(endpoint, attempt.Token);
                        return new(new(protocol, endpoint, identity), checkedPorts);
                    }
                    // A port without a printer, a busy port or a silent device only moves the
                    // search on; the caller's own cancellation ends it.
                    catch (Exception exception) when (!ct.IsCancellationRequested && exception is ApiException
                        or IOException or TimeoutException or OperationCanceledException or SocketException
                        or UnauthorizedAccessException)
                    { }
                    finally { await driver.DisposeAsync(); }
                }
            }
            ct.ThrowIfCancellationRequested();
            return new(null, checkedPorts, search.IsCancellationRequested);
        }
        finally { _gate.Release(); }
    }
}
