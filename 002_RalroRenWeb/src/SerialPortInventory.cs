using System.Globalization;
using System.IO.Ports;

namespace RalroRen.Web;

/// <summary>
/// The COM port numbers of this machine, in order, as the device settings and the fiscal device
/// search take them. Names that are not COMn (other systems' device paths) are left out.
/// </summary>
internal static class SerialPortInventory
{
    public static IReadOnlyList<int> Read()
    {
        string[] names;
        try { names = SerialPort.GetPortNames(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // A machine whose ports can't be listed offers none.
            return [];
        }
        return names
            .Select(name => name.Trim())
            .Where(name => name.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
            .Select(name => int.TryParse(name.AsSpan(3), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0)
            .Where(number => number > 0)
            .Distinct()
            .Order()
            .ToArray();
    }
}
