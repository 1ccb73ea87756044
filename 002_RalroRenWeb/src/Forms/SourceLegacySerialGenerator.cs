using System.Globalization;
using System.Security.Cryptography;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

internal static partial class SourceLegacySerialGenerator {
    internal sealed record Call(int Program, int Edition, int Seats, int Series, string? DateCode);
    internal static string Generate(IReadOnlyList<object?> args, CancellationToken ct = default, Func<int, int, int>? random = null) => Generate(Read(args, ct), ct, random);
    internal static string Generate(Call call, CancellationToken ct = default, Func<int, int, int>? random = null) {
        ct.ThrowIfCancellationRequested();
        random ??= (low, high) => RandomNumberGenerator.GetInt32(low, high + 1);
        // Without a date code, one is built as "00" plus four random digits from 1 to 9.
        string dateCode = call.DateCode ?? string.Concat("00", string.Concat(Enumerable.Range(0, 4).Select(_ => Bounded(1, 9, ct, random).ToString(CultureInfo.InvariantCulture))));
        // The program number is left-padded to Series - 2011 digits, e.g. Series 2015 pads to 4.
        var serial = new System.Text.StringBuilder(call.Seats.ToString("D3", CultureInfo.InvariantCulture) + call.Program.ToString(CultureInfo.InvariantCulture).PadLeft(call.Series - 2011, '0') + call.Edition.ToString("D2", CultureInfo.InvariantCulture) + "-" + dateCode);
        int shift = Bounded(2, 9, ct, random);
        string random3 = Bounded(100, 999, ct, random).ToString(CultureInfo.InvariantCulture) + Bounded(100, 999, ct, random).ToString(CultureInfo.InvariantCulture);
        for (int index = 0; index < serial.Length; index++) {
            if (serial[index] != '-') {
                // Each digit is swapped through a substitution row picked by position plus shift;
                // the dash keeps its place.
                serial[index] = Codes[(index + shift) % Codes.Length][serial[index] - '0'];
            }
        }
        string body = shift.ToString(CultureInfo.InvariantCulture) + random3 + "-" + serial;
        // The year value is Series XOR 281 with its first digit dropped.
        int year = int.Parse((call.Series ^ 281).ToString(CultureInfo.InvariantCulture)[1..], CultureInfo.InvariantCulture);
        // The checksum is the character-code sum of the body without dashes, XOR year, mod 100,
        // written as two digits.
        int checkSum = (body.Where(c => c != '-').Sum(c => (int)c) ^ year) % 100;
        return checkSum.ToString("D2", CultureInfo.InvariantCulture) + "-" + body;
    }
    // Licence serials are not made by this program: the script's call is refused before any
    // argument is read, so Generate is never reached through it.
    internal static Call Read(IReadOnlyList<object?> args, CancellationToken ct = default) =>
        throw Failure("Generowanie numerów seryjnych licencji jest niedostępne.");
    private static ApiException Failure(string message) => new(422, "serial_generation_arguments", message);

    private static int Bounded(int low, int high, CancellationToken ct, Func<int, int, int> random) {
        ct.ThrowIfCancellationRequested();
        int value = random(low, high);
        // Rejects out-of-range values from an injected generator, since every later step expects
        // values inside the bounds.
        if (value < low || value > high) {
            throw new InvalidOperationException("Native random range");
        }
        return value;
    }

    private static readonly string[] Codes = [
        "1534098726", "5719368042", "2947068315", "7342068915", "6342978015",
        "0342987651", "0438927561", "4083921567", "8943021657", "1940328675",
        "5940328671", "5241398670", "3241598670", "4251398670", "7241398650",
        "7243198650", "7243189650", "3789561240",
    ];
}
