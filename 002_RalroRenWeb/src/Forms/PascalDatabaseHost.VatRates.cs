using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost
{
    private async ValueTask<object?> ReadVatAsync(string name, IReadOnlyList<object?> args)
    {
        var (country, _, _, _, _, _) = SourceVatPublishDates.Arguments(
            DateTime.Today, name, args);
        var service = new VatRateService(Http!);
        var effects = HttpEffects!;
        // The HTTP position counter advances on every call so each request gets its own slot.
        int position = context.SourceHttpPosition++;
        // GetVatRejestry yields the registry values and any other name the available rates as
        // text; either way the caller gets a Pascal string list.
        var rates = name == "GetVatRejestry"
            ? (await service.ReadRegistryAsync(country, cancellationToken)).Select(row => row.Value)
            : (await service.ReadAvailableAsync(country, cancellationToken)).Select(row => row.ToString());
        var list = new PascalStringList();
        list.SetItems(rates);
        return list;
    }
}
