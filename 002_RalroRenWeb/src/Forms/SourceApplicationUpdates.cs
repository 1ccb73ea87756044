/*
 * Records application-update window requests as a JSON list stored in the execution context's host
 * values under the Effect key. Dialog and Download each append one command with a fresh token, and
 * Read decodes the list back. Each append reads, extends and re-serializes the whole list, and a
 * list that already holds eight commands is rejected.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Globalization;
using System.Text.Json;

namespace RalroRen.Web.Forms;

internal static class SourceApplicationUpdates
{
    internal const string Effect = "ui:ApplicationUpdates";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal static void Dialog(PascalExecutionContext context) => Emit(context, "all", false);

    internal static int Download(PascalExecutionContext context, object value)
    {
        decimal channel;
        // A nil argument means channel 0, and text such as "1" converts to 1, which becomes
        // "beta".
        try { channel = value is PascalNil ? decimal.Zero : Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        { throw new ApiException(422, "application_update_channel", "UpdateApplication wymaga kanału 0 (oficjalny) lub 1 (beta)."); }
        // Only the values 0 and 1 pass, so 1.0 is accepted as 1 while 0.5 or 2 is rejected.
        if (channel is not (0 or 1))
            throw new ApiException(422, "application_update_channel", "Ten aktualizator obsługuje kanał 0 (oficjalny) i 1 (beta).");
        Emit(context, channel == 1 ? "beta" : "stable", true);
        return 0;
    }

    private static void Emit(PascalExecutionContext context, string channel, bool download)
    {
        var commands = Read(context).ToList();
        // The count is checked before adding, so the ninth request fails and the stored list stays
        // at eight.
        if (commands.Count >= 8)
            throw new ApiException(422, "application_update_limit", "Jedna operacja może zgłosić najwyżej osiem okien aktualizacji.");
        // The token is the GUID as 32 hex digits without dashes.
        commands.Add(new(Guid.NewGuid().ToString("N"), channel, download));
        context.HostValues[Effect] = JsonSerializer.Serialize(commands, Json);
    }

    internal static IReadOnlyList<SourceApplicationUpdateCommand> Read(PascalExecutionContext context)
        => context.HostValues.TryGetValue(Effect, out var value)
            ? JsonSerializer.Deserialize<SourceApplicationUpdateCommand[]>(value, Json) ?? []
            : [];
}

public sealed record SourceApplicationUpdateCommand(string Token, string Channel, bool Download);
