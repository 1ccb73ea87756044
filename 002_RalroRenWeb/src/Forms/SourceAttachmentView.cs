/*
 * Queues requests to open attachments for the current record and reads them back. Each Emit call
 * reads the JSON array stored in the context's host values under Effect, checks the IDs, appends
 * one command and writes the whole array back. Read is the matching decoder, and both use the same
 * serializer options so the stored text round-trips.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceAttachmentView
{
    internal const string Effect = "ui:ViewAttachments";
    internal static string Emit(PascalExecutionContext context, XmlForm form, string id)
    {
        // A blank ID or "0" means there is nothing to open, so the call returns without queuing or
        // throwing.
        if (string.IsNullOrWhiteSpace(id) || id == "0") return "";
        // NumberStyles.None rejects signs and surrounding whitespace, so "-5" and " 5" both fail
        // here with a 422.
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var attachment) ||
            attachment <= 0) throw new ApiException(422, "attachment_identifier", "RunViewAttachment wymaga dodatniego ID załącznika.");
        // The owning record must already have a positive numeric ID, which means it has been
        // saved.
        if (!long.TryParse(context.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out var owner) || owner <= 0)
            throw new ApiException(422, "attachment_owner_unsaved", "Zapisz rekord przed otwarciem jego załącznika.");
        var commands = Read(context).ToList();
        // At most eight commands are kept per context, so a ninth call throws instead of adding
        // one.
        if (commands.Count >= 8) throw new ApiException(422, "attachment_view_limit", "Jedna operacja może otworzyć najwyżej osiem załączników.");
        // The ID is reformatted from the parsed number, so "007" is stored as "7".
        commands.Add(new SourceAttachmentViewCommand(Guid.NewGuid().ToString("N"), attachment.ToString(CultureInfo.InvariantCulture),
            new AttachmentTarget(form.Module, form.Key, context.RecordId)));
        context.HostValues[Effect] = JsonSerializer.Serialize(commands, Json);
        return "";
    }
    /// <summary>
    /// A stored JSON null gives an empty list.
    /// </summary>
    internal static IReadOnlyList<SourceAttachmentViewCommand> Read(PascalExecutionContext context) =>
        context.HostValues.TryGetValue(Effect, out var raw)
            ? JsonSerializer.Deserialize<SourceAttachmentViewCommand[]>(raw, Json) ?? []
            : [];

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
