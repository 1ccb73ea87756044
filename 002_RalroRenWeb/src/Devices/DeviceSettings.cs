/*
 * Keeps device preferences (fiscal printer protocol and endpoint, receipt row layout,
 * keyboard-scanner framing and scale COM port) in a small JSON file and checks them on each read
 * and write. DevicePreferenceValue.Validate enforces ranges and uses FiscalEndpoint.Parse to
 * require a COM port or host:port that does not share a COM port with the scale. DeviceSettings
 * serializes file access through one semaphore. Saves validate first, then go through AtomicJson,
 * which writes a temporary file and moves it over the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;

namespace RalroRen.Web.Devices;

/// <summary>
/// Unknown property names make deserialization fail, which GetAsync reports as unreadable settings.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DevicePreferenceValue
{
    /// <summary>
    /// An empty protocol means no printer is set up; Validate accepts it unless requirePrinter is
    /// true.
    /// </summary>
    public string Protocol { get; init; } = "";
    public string Endpoint { get; init; } = "";
    public int RowLength { get; init; } = 30;
    public int QuantityDecimals { get; init; } = 2;
    public bool AutoDisconnect { get; init; } = true;
    public bool ScannerEnabled { get; init; }
    public int ScannerPrefix { get; init; } = 42;
    public int ScannerSuffix { get; init; } = 13;
    public int ScalePort { get; init; }

    public void Validate(bool requirePrinter = false)
    {
        // Any of these range violations raises the same general device_settings error. The more
        // specific checks below run only after these pass.
        if (Protocol != "" && !IsFiscalProtocol(Protocol)
            || RowLength is < 10 or > 80
            || QuantityDecimals is < 0 or > 3
            || ScannerPrefix is < 0 or > 126
            || ScannerSuffix is not (9 or 13)
            || Endpoint is null || Endpoint.Length > 200)
            throw new ApiException(400, "device_settings", "Wybierz obsługiwany protokół, 10–80 znaków w wierszu, 0–3 miejsca ilości i sufiks Enter (13) lub Tab (9).");
        // The printable-prefix rule applies only while the scanner is enabled, so a disabled
        // scanner may keep a prefix below 32.
        if (ScannerEnabled && ScannerPrefix < 32)
            throw new ApiException(400, "scanner_prefix", "Czytnik klawiaturowy musi mieć widoczny prefiks ASCII 32–126, np. * (42), aby odróżnić skan od wpisywania.");
        if (requirePrinter && Protocol == "") throw new ApiException(400, "printer_missing", "Wybierz protokół drukarki.");
        if (ScalePort is < 0 or > 256) throw new ApiException(400, "scale_port", "Podaj numer portu COM wagi od 1 do 256. Wpisz 0, aby wyłączyć wagę.");
        // The endpoint is parsed when either a protocol or an endpoint is filled in. For example,
        // protocol "posnet", endpoint "COM3" and ScalePort 3 fail with scale_printer_port.
        if (Protocol != "" || Endpoint.Length > 0)
        {
            var printer = FiscalEndpoint.Parse(Endpoint);
            if (ScalePort != 0 && printer.ComPort == ScalePort)
                throw new ApiException(400, "scale_printer_port", "Waga i drukarka fiskalna wymagają osobnych portów COM.");
        }
    }
    internal static bool IsFiscalProtocol(string value) => value is "elzab" or "posnet" or "thermal" or "novitus-xml";
}

public sealed record FiscalEndpoint(int? ComPort, string Host, int Port)
{
    /// <summary>
    /// Matches case-insensitively and rejects leading zeros. "com7" gives 7, while "COM300" matches
    /// the pattern but fails the 256 limit and gives null.
    /// </summary>
    internal static int? ParseComPort(string value)
    {
        var match = System.Text.RegularExpressions.Regex.Match(value, @"^COM([1-9][0-9]{0,2})$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return match.Success && int.TryParse(match.Groups[1].Value, out var port) && port <= 256 ? port : null;
    }

    public static FiscalEndpoint Parse(string value)
    {
        if (ParseComPort(value) is { } port) return new(port, null, 0);
        var separator = value.LastIndexOf(':');
        if (separator > 0 && int.TryParse(value[(separator + 1)..], out var tcpPort) && tcpPort is > 0 and <= 65535)
        {
            var host = value[..separator];
            // Rejects COM-style hosts such as "COM300", which would otherwise pass as DNS names;
            // only DNS names and IPv4 addresses are accepted.
            var isCom = System.Text.RegularExpressions.Regex.IsMatch(host, @"^COM[0-9]+$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!isCom && System.Uri.CheckHostName(host) is System.UriHostNameType.Dns or System.UriHostNameType.IPv4)
                return new(null, host, tcpPort);
        }
        throw new ApiException(400, "printer_endpoint", "Podaj COM1…COM256 albo adres drukarki z portem, np. 192.168.1.50:1001.");
    }
}

public sealed class DeviceSettings
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; AtomicJson writes with the
    /// same options.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;

    public DeviceSettings(IConfiguration configuration) =>
        _path = Path.GetFullPath(configuration["DeviceSettingsPath"] ?? ProductIdentity.LocalPath("devices.json"));

    public async Task<DevicePreferenceValue> GetAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!File.Exists(_path)) return new();
            // Files over 8 KiB are rejected before reading, the same way as a parse failure.
            if (new FileInfo(_path).Length > 8 * 1024) throw new JsonException();
            var value = JsonSerializer.Deserialize<DevicePreferenceValue>(await File.ReadAllTextAsync(_path, ct), JsonOptions)
                ?? throw new JsonException();
            // A file that parses but breaks a rule is reported through the catch below as
            // unreadable, not as the specific validation error.
            value.Validate();
            return value;
        }
        catch (Exception ex) when (ex is ApiException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Cancellation is not in the filter, so it propagates unchanged.
            throw new ApiException(422, "device_settings_read", "Nie udało się odczytać ustawień urządzeń. Zapisz poprawione ustawienia ponownie.");
        }
        finally { _gate.Release(); }
    }

    public async Task<DevicePreferenceValue> SaveAsync(DevicePreferenceValue value, CancellationToken ct)
    {
        // Validating before taking the gate keeps the specific error codes and never waits for
        // invalid input.
        value.Validate();
        await _gate.WaitAsync(ct);
        try
        {
            await AtomicJson.WriteAsync(_path, value, ct);
            return value;
        }
        finally { _gate.Release(); }
    }
}

internal static class AtomicJson
{
    public static async Task WriteAsync<T>(string path, T value, CancellationToken ct)
    {
        // The temp file sits beside the target, so the move stays within one directory.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // WriteThrough together with Flush(true) pushes the data to disk before the rename.
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, value, DeviceSettings.JsonOptions, ct);
                await stream.FlushAsync(ct);
                stream.Flush(true);
            }
            // A cancelled save stops before the move, leaving the old file; the finally block
            // removes the temp file.
            ct.ThrowIfCancellationRequested();
            File.Move(temp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ApiException(422, "device_file_write", "Nie udało się zapisać pliku urządzeń. Sprawdź dostęp do folderu ustawień.");
        }
        finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
