/*
 * Carries raw bytes to and from a fiscal printer over either a serial COM port or a TCP socket,
 * chosen by whether the parsed address names a COM port. OpenAsync builds the wire and logs the
 * opening. Callers then interleave WriteAsync with ReadByteAsync, which hands out one byte at a
 * time from a shared 1024-byte buffer and refills it from whichever transport is open. Dispose
 * releases the open transport and logs the close.
 */
using System.Net.Sockets;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Devices;

internal sealed class FiscalWire : IDisposable
{
    private readonly TcpClient? _tcp;
    private readonly NetworkStream? _stream;
    private readonly Win32ComPort? _com;
    private readonly byte[] _buffer = new byte[1024];
    /// <summary>
    /// _position is the next unread index and _length the count of valid bytes; when they are equal
    /// the buffer is used up.
    /// </summary>
    private int _position;
    private int _length;

    private FiscalWire(TcpClient tcp)
    {
        _tcp = tcp;
        _stream = tcp.GetStream();
    }

    private FiscalWire(Win32ComPort com) => _com = com;

    internal static async Task<FiscalWire> OpenAsync(string address, CancellationToken ct = default)
    {
        var endpoint = FiscalEndpoint.Parse(address);
        FiscalDiagnosticLog.Transport("open_transport", endpoint);
        if (endpoint.ComPort is { } comPort)
        {
            var port = await Task.Run(() => new Win32ComPort(comPort, false), ct);
            var win32Wire = new FiscalWire(port);
            FiscalDiagnosticLog.Record("transport_open", "");
            return win32Wire;
        }

        var tcp = new TcpClient { NoDelay = true };
        // The linked token ends the connect on either caller cancellation or a 5-second timeout.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await tcp.ConnectAsync(endpoint.Host, endpoint.Port, deadline.Token);
            FiscalDiagnosticLog.Record("transport_open", "");
            return new FiscalWire(tcp);
        }
        catch
        {
            // The caller never receives the wire on failure, so the socket is released here.
            tcp.Dispose();
            throw;
        }
    }

    internal async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        if (_com is not null)
        {
            await Task.Run(() => _com.Write(data, ct), ct);
            return;
        }

        await _stream!.WriteAsync(data, ct);
    }

    internal async ValueTask<byte> ReadByteAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // A COM read of zero bytes just loops and reads again, while on TCP it throws. For
        // example, after a 300-byte chunk, the 301st call finds _position equal to 300 and
        // refills.
        while (_position == _length)
        {
            _position = 0;
            var length = _com is not null
                ? await Task.Run(() => _com.Read(_buffer, ct), ct)
                : await _stream!.ReadAsync(_buffer, ct);
            _length = length;
            if (_length == 0 && _com is null)
                throw new ApiException(422, "fiscal_disconnected", "Drukarka zamknęła połączenie przed potwierdzeniem polecenia.");
            if (_length > 0)
                FiscalDiagnosticLog.Record("rx_chunk", FormattableString.Invariant($"bytes={_length}"));
        }
        return _buffer[_position++];
    }

    internal static System.Text.Encoding Windows1250 { get; } =
        System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1250)!;

    public void Dispose()
    {
        _tcp?.Dispose();
        _com?.Dispose();
        FiscalDiagnosticLog.Record("transport_closed", "");
    }
}
