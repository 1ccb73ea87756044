/*
 * Saves a simple assistant document from a chat draft and supplies the types used around chat
 * tools and form replies. SaveSimpleDocument looks up the document kind and opens the draft in a
 * form. It then hands off to ContinueOpening with a callback that finishes the opening, if one is
 * still pending, and passes the result to CreateSimpleDocument. CreateSimpleDocument either closes
 * the form and explains why nothing was saved, or saves through SaveAssistantForm and turns the
 * outcome into a DocumentWrite.
 */
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using ModelContextProtocol;
using RalroRen.Web.Forms;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.AI;

namespace RalroRen.Web.Rag;

public sealed partial class WorkspaceAssistant
{
    /// <summary>
    /// Matches past-tense and passive verb forms anywhere in a text. Each pattern here uses
    /// NonBacktracking, so matching time stays linear in the input length.
    /// </summary>
    private static readonly Regex UnconfirmedSave = new(
        @"\b(?:zapisa(?:łem|łam|no)|zapisuj[ęe]|został(?:a|y|o)? zapisan[yae]|utworzy(?:łem|łam)|utworzono)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly string[] DeveloperProviders = ["ollama", "av4", "openai"];

    internal sealed record ContractChoice(string Id, string Title, string Detail, string Date);

    /// <summary>
    /// Anchored with ^, so it matches only when the command opens the message. The optional
    /// politeness, immediacy, indirect-object and target words must appear in this fixed order,
    /// followed by the noun.
    /// </summary>
    private static readonly Regex AddTask = new(
        @"^\s*(?:prosz[eę]\s*,?\s*)?(?:od\s+razu\s+)?(?:dodaj|utw[oó]rz|zapisz|stw[oó]rz|za[łl][oó][żz]|o\s+(?:dodanie|utworzenie|zapisanie))\s+(?:mi\s+)?(?:od\s+razu\s+)?(?:do\s+bazy\s+)?(?:nowe\s+)?zadani[ea]\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Unlike AddTask, this pattern is not anchored, so any matching phrase anywhere in the message
    /// counts.
    /// </summary>
    private static readonly Regex PreviewTask = new(
        @"\b(?:bez\s+(?:zapisu|zapisywania)|nie\s+(?:zapisuj|dodawaj)|tylko\s+(?:jako\s+)?(?:szkic|podgl[aą]d|propozycj[eę])|po\s+(?:(?:moim|mojej)\s+)?(?:potwierdzeniu|akceptacji|zatwierdzeniu))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Same structure as AddTask, with one extra verb in the alternation and a two-word noun phrase
    /// at the end.
    /// </summary>
    private static readonly Regex AddProduction = new(
        @"^\s*(?:prosz[eę]\s*,?\s*)?(?:od\s+razu\s+)?(?:dodaj|utw[oó]rz|zapisz|stw[oó]rz|za[łl][oó][żz]|wystaw)\s+(?:mi\s+)?(?:od\s+razu\s+)?(?:do\s+bazy\s+)?(?:nowe\s+)?(?:zleceni[ea]\s+produkcyjn[ea]|zleceni[ea]\s+produkcji)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// The values the form accepted, the names it rejected and the contact id, carried with the
    /// opened form record.
    /// </summary>
    private sealed record DraftOpening(
        FormRecord Record,
        Dictionary<string, string> Values,
        List<string> Rejected,
        string? VerifiedContactId)
    {
        /// <summary>
        /// A delegate cannot be written as JSON, so this member is excluded when the record is
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public Func<FormRecord, CancellationToken, Task<DraftOpening>>? CompleteOpening { get; init; }
    }

    /// <summary>
    /// Exposes a protocol Tool as an AIFunction, taking its name, description and input schema
    /// directly from the tool.
    /// </summary>
    private sealed class AssistantChatTool(Tool tool, Func<JsonElement, CancellationToken, ValueTask<object?>> invoke) : AIFunction
    {
        public override string Name => tool.Name;
        /// <summary>
        /// A tool without a description reports an empty string rather than null.
        /// </summary>
        public override string Description => tool.Description ?? string.Empty;
        public override JsonElement JsonSchema => tool.InputSchema;

        /// <summary>
        /// The chat arguments are serialized into one JsonElement before the delegate runs.
        /// </summary>
        protected override ValueTask<object?> InvokeCoreAsync(
            AIFunctionArguments arguments,
            CancellationToken cancellationToken) =>
            invoke(JsonSerializer.SerializeToElement(arguments), cancellationToken);
    }

    private sealed record AssistantFormInteraction(
        string Token,
        FormConfirmationCommand Question,
        FormSelectionCommand Selection);

    private sealed class PendingFormReply
    {
        public PendingFormReply(
            RagScope scope,
            string owner,
            FormRecord record,
            FormSelectionCommand selection,
            Func<AssistantFormReply, Task<DocumentWrite>> resume,
            string table)
        {
            Scope = scope;
            Owner = owner;
            Record = record;
            Selection = selection;
            Resume = resume;
            Table = table;
            // Each pending reply expires five minutes after it is created, measured in UTC.
            Expires = DateTimeOffset.UtcNow.AddMinutes(5);
        }

        internal RagScope Scope { get; }
        internal string Owner { get; }
        internal FormRecord Record { get; }
        internal FormSelectionCommand Selection { get; }
        internal Func<AssistantFormReply, Task<DocumentWrite>> Resume { get; set; }
        internal string Table { get; }
        internal DateTimeOffset Expires { get; set; }
        internal AssistantFormReply? Answer { get; set; }
        internal TaskCompletionSource<DocumentWrite>? Result { get; set; }
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed partial record SourceRequest(
        string Module,
        string? Menu,
        string? Item,
        string? Query,
        int? Limit,
        int? Offset,
        string? RecordId,
        string? Mode,
        Dictionary<string, string>? Values,
        Guid? RequestId,
        string? Version);

    private async Task<DocumentWrite> SaveSimpleDocument(
        RagScope scope,
        AssistantDocuments.Draft draft,
        CancellationToken ct,
        string owner = "chat")
    {
        // The kind supplies the Table used while the form waits for a reply and the Caption used
        // in result messages.
        var kind = AssistantDocuments.Get(draft.Kind);
        var opening = await OpenDraft(scope, draft, null, ct);
        // A form that asks a question while opening waits for the user's answer; the draft is
        // copied into the form once it has opened, and the document is then created from it.
        return await ContinueOpening(scope, owner, opening.Record, kind.Table, async record =>
            await CreateSimpleDocument(
                scope,
                owner,
                opening.CompleteOpening is null ? opening : await opening.CompleteOpening(record, CancellationToken.None),
                kind,
                CancellationToken.None));
    }

    /// <summary>
    /// A draft whose values the form did not accept is not saved, so nothing the user asked for is
    /// silently dropped; the form session is closed instead.
    /// </summary>
    private async Task<DocumentWrite> CreateSimpleDocument(
        RagScope scope,
        string owner,
        DraftOpening opening,
        AssistantDocuments.Kind kind,
        CancellationToken ct)
    {
        var record = opening.Record;
        // Saving is refused if any value was rejected, or if the record cannot be saved, is
        // read-only or has no session. The rejection message takes priority over the locked
        // message.
        if (opening.Rejected.Count > 0 || !record.CanSave || record.ReadOnly || record.SessionId is null)
        {
            await CloseAssistantForm(record);
            return new DocumentWrite(null, opening.Rejected.Count > 0
                ? $"Nie zapisano dokumentu „{kind.Caption}”. Formularz nie przyjął: {string.Join(", ", opening.Rejected)}."
                : $"Nie zapisano: formularz „{kind.Caption}” jest zablokowany.");
        }
        // The outcome is mapped in three ways. A result that is both saved and committed, with a
        // RecordId other than "0", counts as success. Any other result with a real id counts as
        // uncertain and sets the flag to true. For example, Saved true with Committed false and id
        // "17" is uncertain. A RecordId of "0" means the form refused the save.
        return await SaveAssistantForm(scope, owner, record,
            new(opening.Values, record.Version, record.SessionId, true) { CompleteClose = true },
            result => result is { Saved: true, Committed: true } && result.RecordId != "0"
                ? new DocumentWrite(result.RecordId, $"Zapisano: {kind.Caption} {result.RecordId}.",
                    false, null, null, result.Messages)
                : result.RecordId != "0"
                    ? new DocumentWrite(null, "Wynik zapisu jest niepewny. Sprawdź listę przed ponowieniem.",
                        true, null, null, result.Messages)
                    : new DocumentWrite(null, $"Formularz „{kind.Caption}” odmówił zapisu.",
                        false, null, null, result.Messages),
            ct);
    }
}
