using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;

namespace RalroRen.Tests.Runtime;

// The devices window saves the fiscal printer, scanner and scale of this machine to one file;
// what is read back is checked again, so a damaged file never reaches a driver.
public sealed class DeviceSettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance writes into its own directory, and Dispose removes that directory with
    /// the file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"devices-{Guid.NewGuid():N}", "devices.json");

    public void Dispose()
    {
        if (Directory.Exists(Path.GetDirectoryName(_path))) Directory.Delete(Path.GetDirectoryName(_path)!, true);
    }

    private DeviceSettings Store() => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["DeviceSettingsPath"] = _path }).Build());

    [Fact]
    public async Task SavedSettingsAreReadBackAndADamagedFileIsRefused()
    {
        var saved = new DevicePreferenceValue { Protocol = "posnet", Endpoint = "COM3", ScalePort = 4, ScannerEnabled = true };

        await Store().SaveAsync(saved, default);
        Assert.Equal(saved, await Store().GetAsync(default));

        // The file is valid JSON but not a valid settings value. The read must throw
        // device_settings_read rather than return it.
        await File.WriteAllTextAsync(_path, "{\"protocol\":\"posnet\",\"rowLength\":500}");
        Assert.Equal("device_settings_read", (await Assert.ThrowsAsync<ApiException>(() => Store().GetAsync(default))).Code);
    }

    /// <summary>
    /// These cases cover the printer sharing the scale's port, an endpoint whose port is not a
    /// number, and a serial port given a port suffix.
    /// </summary>
    [Theory]
    [InlineData("COM3", 3, "scale_printer_port")]
    [InlineData("drukarka:1001x", 0, "printer_endpoint")]
    [InlineData("COM3:1001", 0, "printer_endpoint")]
    public async Task APrinterAddressMustBeUsableAndApartFromTheScale(string endpoint, int scalePort, string code)
    {
        var error = await Assert.ThrowsAsync<ApiException>(() =>
            Store().SaveAsync(new DevicePreferenceValue { Protocol = "thermal", Endpoint = endpoint, ScalePort = scalePort }, default));

        Assert.Equal(code, error.Code);
        // Validation runs before anything is written, so a refused save leaves no file behind.
        Assert.False(File.Exists(_path));
    }
}
