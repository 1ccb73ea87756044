namespace RalroRen.Web.Forms;

using RalroRen.Web.Printing;

/// <summary>
/// Represents the data and metadata for a single operator-campaign response.
/// </summary>
/// <param name="Title">Human-readable name of the campaign being worked.</param>
/// <param name="Queue">Clients the operator still needs to process.</param>
/// <param name="Next">Queue position inside the campaign.</param>
/// <param name="Client">Client currently driving the screen.</param>
/// <param name="Card">Header card for the selected client.</param>
/// <param name="Conversation">Script text for the selected client.</param>
/// <param name="History">History summary for the selected client.</param>
/// <param name="HistoryEntries">History entries for the selected client.</param>
/// <param name="HistoryHtml">HTML history widget for the selected client.</param>
/// <param name="Products">Products that can be opened from the call-center form.</param>
/// <param name="Product">Product shown by the most recent product-form action.</param>
/// <param name="OpenRequested">Client-side command asking to open a form.</param>
/// <param name="Customer">Customer shown for the selected client.</param>
/// <param name="MailDraft">Mail draft prepared for the operator to review before sending.</param>
/// <param name="CanSwitchClient">True when the operator can switch to another queued client.</param>
/// <param name="Notice">Operator-facing status sentence.</param>
/// <param name="CanAddHistory">True when the operator can add a history row.</param>
/// <param name="CanEditHistory">True when the selected history row can be edited.</param>
/// <param name="CanDeleteHistory">True when the selected history row can be deleted.</param>
/// <param name="CanPrintHistory">True when the selected history row can be printed.</param>
/// <param name="HistoryDelete">Selection metadata needed to delete the selected history row.</param>
/// <param name="PrintDocument">Print document payload for the selected history row.</param>
/// <param name="Operator">Current operator identity.</param>
/// <param name="ElapsedSeconds">Elapsed call timer shown in the call-center header.</param>
internal sealed record CallCenterCampaignResult(
    string Title,
    IReadOnlyList<CallCenterCampaignClient>? Queue = null,
    string? Next = null,
    CallCenterCampaignClient? Client = null,
    CallCenterCampaignCard? Card = null,
    string? Conversation = null,
    string? History = null,
    IReadOnlyList<CallCenterHistoryEntry>? HistoryEntries = null,
    string? HistoryHtml = null,
    IReadOnlyList<CallCenterProduct>? Products = null,
    CallCenterProductDetail? Product = null,
    FormOpenCommand? OpenRequested = null,
    CallCenterCustomer? Customer = null,
    CallCenterMailDraft? MailDraft = null,
    bool CanSwitchClient = false,
    string? Notice = null,
    bool CanAddHistory = false,
    bool CanEditHistory = false,
    bool CanDeleteHistory = false,
    bool CanPrintHistory = false,
    CallCenterHistoryDelete? HistoryDelete = null,
    SourcePrintDocument? PrintDocument = null,
    CallCenterOperator? Operator = null,
    long? ElapsedSeconds = null);
