using RalroRen.Web.Database;

namespace RalroRen.Web.Devices;

/// <summary>
/// Stand-in for the link to a BioSys time-clock reader. The reader is read through its vendor SDK,
/// a native Windows library in the configured SDK folder, which this program does not load: the
/// arguments are checked as the real link checks them, and the read then reports the reader as
/// unavailable, so the import stops before anything is written.
/// </summary>
public sealed class BioSysHostClient(DeviceSettings? settings = null)
{
    internal Task<IReadOnlyList<BioSysPunch>> ReadAsync(
        string sdkDirectory, string reader, string serial, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(reader) || string.IsNullOrWhiteSpace(serial))
            throw new ApiException(422, "biosys_reader", "Podaj adres i numer seryjny czytnika BioSys.")
            { IsValidation = true };
        if (string.IsNullOrWhiteSpace(sdkDirectory) || !Path.IsPathFullyQualified(sdkDirectory) ||
            !Directory.Exists(sdkDirectory))
            throw new ApiException(422, "biosys_sdk_directory", "Katalog SDK czytnika BioSys nie istnieje.")
            { IsValidation = true };
        throw new ApiException(503, "biosys_reader_unavailable",
            "Czytnik BioSys jest niedostępny: ta instalacja nie obsługuje SDK czytnika.");
    }
}
