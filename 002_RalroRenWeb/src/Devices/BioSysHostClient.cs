using System.Globalization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Devices;

/// <summary>
/// Stand-in for the link to a BioSys time-clock reader. The reader is read through its vendor SDK,
/// a native Windows library in the configured SDK folder, which this program does not load: the
/// arguments are checked as the real link checks them, and the reader's whole memory is then read
/// from the plain file <c>odbicia.txt</c> in the SDK folder, one punch a line, oldest first:
/// <c>yyyy-MM-dd HH:mm;enrollment;direction;verification</c> (local time to the minute, then the
/// device's integer codes), e.g. <c>2026-03-02 07:58;101;0;1</c>; empty lines are skipped. Without
/// that file the reader is reported unavailable, so the import stops before anything is written.
/// </summary>
public sealed class BioSysHostClient(DeviceSettings? settings = null)
{
    internal const string PunchFile = "odbicia.txt";

    internal async Task<IReadOnlyList<BioSysPunch>> ReadAsync(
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
        var path = Path.Combine(sdkDirectory, PunchFile);
        if (!File.Exists(path))
            throw new ApiException(503, "biosys_reader_unavailable",
                "Czytnik BioSys jest niedostępny: ta instalacja nie obsługuje SDK czytnika.");
        var punches = new List<BioSysPunch>();
        var lines = await File.ReadAllLinesAsync(path, ct);
        for (var index = 0; index < lines.Length; index++)
        {
            if (string.IsNullOrWhiteSpace(lines[index])) continue;
            var fields = lines[index].Split(';', StringSplitOptions.TrimEntries);
            if (fields.Length != 4 ||
                !DateTime.TryParseExact(fields[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var time) ||
                !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var enrollment) ||
                !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var direction) ||
                !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var verification))
                throw new ApiException(422, "biosys_reader_file",
                    $"Wiersz {index + 1} pliku {PunchFile} czytnika BioSys nie ma postaci „rrrr-mm-dd gg:mm;karta;kierunek;weryfikacja”.")
                { IsValidation = true };
            punches.Add(new(time, enrollment, direction, verification));
        }
        return punches;
    }
}
