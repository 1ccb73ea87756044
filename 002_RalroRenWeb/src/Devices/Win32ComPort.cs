using System.IO.Ports;
using RalroRen.Web.Database;

namespace RalroRen.Web.Devices;

/// <summary>
/// The serial port of a fiscal printer, 9600 baud, 8 data bits, no parity, one stop bit. Reads
/// wait at most a short while and then return 0, so the caller can check its token and read again.
/// </summary>
internal sealed class Win32ComPort : IDisposable
{
    private readonly SerialPort _port;

    internal Win32ComPort(int number, bool handshake)
    {
        // COM1 is /dev/ttyS0 where the system has no COM names.
        var name = OperatingSystem.IsWindows()
            ? "COM" + number.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "/dev/ttyS" + (number - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        _port = new SerialPort(name, 9600, Parity.None, 8, StopBits.One)
        {
            Handshake = handshake ? Handshake.RequestToSend : Handshake.None,
            ReadTimeout = 200,
            WriteTimeout = 5000,
        };
        try { _port.Open(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            _port.Dispose();
            throw new ApiException(422, "fiscal_port",
                $"Nie można otworzyć portu COM{number}. Sprawdź, czy drukarka jest podłączona i czy port nie jest zajęty.", exception);
        }
    }

    internal void Write(byte[] data, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try { _port.Write(data, 0, data.Length); }
        catch (TimeoutException exception)
        {
            throw new ApiException(422, "fiscal_port_timeout", "Drukarka nie przyjęła danych przez port szeregowy.", exception);
        }
    }

    internal int Read(byte[] buffer, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try { return _port.Read(buffer, 0, buffer.Length); }
        catch (TimeoutException) { return 0; }
    }

    public void Dispose() => _port.Dispose();
}
