/*
 * Declares sending a draft by mail or SMS. Each call takes a beforeTransmit callback and a
 * cancellation token and yields a string.
 */
namespace RalroRen.Web.Tools;

internal interface IOutboundTransport
{
    Task<string> MailAsync(OutboundAccount account, AddonDraftPreview draft, string recipient,
        string messageId, Func<Task> beforeTransmit, CancellationToken ct);
    Task<string> SmsAsync(OutboundSms account, AddonDraftPreview draft, string recipient,
        Func<Task> beforeTransmit, CancellationToken ct);
}
