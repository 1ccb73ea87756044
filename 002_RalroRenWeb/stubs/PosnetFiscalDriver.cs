// Stand-in for the POSNET fiscal printer driver (the protocol of a fiscal device, which cannot be
// had here). It is not the protocol: it holds only the members the fiscal code calls and reports
// the device unavailable on every call, so a POSNET setting fails with a clear message instead of
// talking to a printer. It sits in the web project so that it compiles with the fiscal files it
// serves (Excluded.props can leave it out with them).
using RalroRen.Web.Database;

namespace RalroRen.Web.Devices;

public sealed class PosnetFiscalDriver(IPosnetTransport? transport) : IFiscalDriver, IFiscalDrawerDriver
{
    private static ApiException Unavailable() => new(503, "fiscal_posnet_unavailable",
        "Sterownik drukarki fiskalnej POSNET nie jest dostępny w tej instalacji.", null);

    public Task<FiscalConnectionInfo> ConnectAsync(DevicePreferenceValue settings) => throw Unavailable();

    public Task<string> PrintTestAsync(DevicePreferenceValue settings, decimal vatRate) => throw Unavailable();

    public Task OpenDrawerAsync(DevicePreferenceValue settings) => throw Unavailable();

    public ValueTask DisposeAsync() => transport?.DisposeAsync() ?? ValueTask.CompletedTask;
}
