using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;

namespace RalroRen.Web.Forms;

/// <summary>
/// Reads the weight from the scale on the COM port of the device settings (PobierzWage). The scale
/// is asked with ENQ and answers with a line of ASCII text holding the weight, for example
/// "  1.250 kg\r\n"; the first number in the line is the weight in kilograms.
/// </summary>
internal static partial class SourceScale
{
    private static readonly byte[] Request = [0x05];

    /// <param name="exchange">Sends the request to the port and returns the scale's answer; the
    /// serial port itself when null.</param>
    internal static decimal Read(DevicePreferenceValue settings, CancellationToken ct,
        Func<int, byte[], CancellationToken, byte[]>? exchange = null)
    {
        if (settings.ScalePort == 0)
            throw new ApiException(422, "scale_missing", "Waga nie jest skonfigurowana. Podaj port COM wagi w ustawieniach urządzeń.");
        var answer = Encoding.ASCII.GetString((exchange ?? Exchange)(settings.ScalePort, Request, ct));
        var weight = Weight().Match(answer);
        if (!weight.Success)
            throw new ApiException(422, "scale_answer", "Waga nie podała poprawnego odczytu. Sprawdź, czy ładunek jest ustabilizowany.");
        return decimal.Parse(weight.Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture);
    }

    /// <summary>One line from the port: read until CR or LF, for at most two seconds.</summary>
    private static byte[] Exchange(int port, byte[] request, CancellationToken ct)
    {
        using var serial = new Win32ComPort(port, false);
        serial.Write(request, ct);
        var answer = new List<byte>();
        var buffer = new byte[64];
        var until = DateTime.UtcNow.AddSeconds(2);
        while (DateTime.UtcNow < until && !answer.Any(value => value is 0x0D or 0x0A) && answer.Count < 256)
            answer.AddRange(buffer.Take(serial.Read(buffer, ct)));
        if (answer.Count == 0)
            throw new ApiException(422, "scale_timeout", $"Waga na porcie COM{port} nie odpowiada.");
        return answer.ToArray();
    }

    [GeneratedRegex(@"-?\d+(?:[.,]\d+)?")]
    private static partial Regex Weight();
}
