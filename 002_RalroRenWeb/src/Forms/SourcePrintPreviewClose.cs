/*
 * Stores a print-preview-close request as a JSON command under a fixed key in the context's
 * HostValues; each call reads the previous command and stores its revision plus one, so the first
 * call stores revision 1.
 */
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourcePrintPreviewClose
{
    internal const string Effect = "ui:PrintPreviewClose";
    private static readonly JsonSerializerOptions Json = new(
        JsonSerializerDefaults.Web);

    internal sealed record Command(string Owner, long Revision);

    internal static object? Request(PascalExecutionContext context)
    {
        var previous = Read(context);
        // Refuses further requests once the stored revision reaches the fixed ceiling.
        if (previous?.Revision >= 9007199254740990L)
            throw new ApiException(422, "print_close_limit", "Otwórz formularz ponownie przed kolejną operacją podglądu.");
        context.HostValues[Effect] = JsonSerializer.Serialize(new Command(
            SourceNoModalRefresh.Owner(context), (previous?.Revision ?? 0) + 1), Json);
        return PascalNil.Instance;
    }

    /// <summary>
    /// Returns null when no request has been stored in this context.
    /// </summary>
    internal static Command? Read(PascalExecutionContext context) =>
        context.HostValues.TryGetValue(Effect, out string? value)
            ? JsonSerializer.Deserialize<Command>(value, Json) : null;
}
