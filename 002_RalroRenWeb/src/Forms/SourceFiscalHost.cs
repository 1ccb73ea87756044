/*
 * Helpers for fiscal calls made from source programs. They recognise the cart-receipt call site,
 * check the configured device protocol and build the ELZAB sale confirmation question.
 */
namespace RalroRen.Web.Forms;

using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;

internal static class SourceFiscalHost
{
    /// <summary>
    /// A null site gives false. Unit and routine names are compared without regard to case.
    /// </summary>
    internal static bool IsCartReceiptCall(PascalHostCallSite? site) =>
        site is not null && site.UnitName.Equals("dk_sprzedaz", StringComparison.OrdinalIgnoreCase) &&
        site.Routine.Equals("SzybkiparagonFak", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Settings are read synchronously. With saleAvailable, a fiscal protocol returns 0, an empty
    /// protocol asks for configuration and any other protocol throws UnsupportedSaleProtocol.
    /// Otherwise an empty protocol returns -4 and any configured one throws a 422.
    /// </summary>
    internal static int ConnectionState(IConfiguration? configuration, System.Threading.CancellationToken ct, bool saleAvailable = false)
    {
        if (configuration is null) throw new ApiException(422, "source_fiscal_settings", "Brak ustawień stanowiska fiskalnego.");
        var status = new DeviceSettings(configuration).GetAsync(ct).GetAwaiter().GetResult();
        if (saleAvailable)
        {
            if (DevicePreferenceValue.IsFiscalProtocol(status.Protocol)) return 0;
            if (status.Protocol.Length == 0) throw new ApiException(422, "source_fiscal_settings", "Skonfiguruj drukarkę fiskalną w Ustawieniach → Urządzenia przed fiskalizacją.");
            throw FiscalService.UnsupportedSaleProtocol(status);
        }
        if (status.Protocol.Length == 0) return -4;
        throw new ApiException(422, "source_fiscal_receipt", "Ta akcja nie obsługuje fiskalizacji na skonfigurowanej drukarce. Dokument pozostaje zachowany.");
    }

    /// <summary>
    /// The printer endpoint is embedded in the question text, and the call site is tagged
    /// "$host"/"elzab-sale".
    /// </summary>
    internal static NativeSourceQuestion ElzabSaleConfirmation(DevicePreferenceValue settings) =>
        NativeSourceQuestion.Read(["Potwierdź, że drukarka ELZAB (" + settings.Endpoint + ") ma ustawioną walutę PLN i nie ma otwartego paragonu. Inicjalizacja biblioteki może anulować otwarty paragon. Kontynuować?", "Fiskalizacja ELZAB", 36], new("$host", "elzab-sale", 0, 0));
}
